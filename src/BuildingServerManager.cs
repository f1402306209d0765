/*
 * Server-side rules for player-built structures: counting a player's live structures against
 * limits, pricing and applying a base-wide repair, and placing, upgrading and demolishing
 * structures while charging or refunding money. Each query and action reads
 * BaseDefenseManager.Instance.ActiveStructures, and the actions return early unless a network
 * server is active. Placement summons an engineer turret master, rewrites its body stats from the
 * catalog definition and attaches a BuildableStructure. Upgrade and demolish then work on that
 * component. Every heal here is bracketed by setting the static
 * BuildableStructure.AllowStructureHeal to true and then back to false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using RoR2;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;

namespace RoR2BaseDefense
{
    public static class BuildingServerManager
    {
        /// <summary>
        /// Counts live structures of one type owned by the given master net id. The energy core and
        /// null or dead structures are skipped, so a destroyed structure frees its slot. Returns 0
        /// when no manager exists.
        /// </summary>
        public static int GetPlayerStructureCount(NetworkInstanceId ownerNetId, BuildableId id)
        {
            if (BaseDefenseManager.Instance == null) return 0;
            int count = 0;
            foreach (var s in BaseDefenseManager.Instance.ActiveStructures)
            {
                if (s != null && !s.IsEnergyCore && s.Body != null && s.Body.healthComponent != null && s.Body.healthComponent.alive)
                {
                    if (s.OwnerMasterNetId == ownerNetId && s.Id == id)
                        count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts every live turret-category structure the player owns by looking up each one's
        /// definition; a structure whose definition is missing is not counted.
        /// </summary>
        public static int GetPlayerTotalTurretsCount(NetworkInstanceId ownerNetId)
        {
            if (BaseDefenseManager.Instance == null) return 0;
            int count = 0;
            foreach (var s in BaseDefenseManager.Instance.ActiveStructures)
            {
                if (s != null && !s.IsEnergyCore && s.Body != null && s.Body.healthComponent != null && s.Body.healthComponent.alive)
                {
                    if (s.OwnerMasterNetId == ownerNetId)
                    {
                        BuildableDef def = BuildableCatalog.GetDef(s.Id);
                        if (def != null && def.Category == BuildCategory.Turrets)
                        {
                            count++;
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Sums fullHealth minus health over live non-core structures and reports how many
        /// contributed. A gap of 0.5 HP or less counts as undamaged, so tiny float leftovers add
        /// neither HP nor a count.
        /// </summary>
        public static float CalculateTotalMissingStructuresHealth(out int damagedStructuresCount)
        {
            damagedStructuresCount = 0;
            if (BaseDefenseManager.Instance == null) return 0f;
            float totalMissing = 0f;
            foreach (var s in BaseDefenseManager.Instance.ActiveStructures)
            {
                if (s == null || s.IsEnergyCore || s.Body == null || s.Body.healthComponent == null || !s.Body.healthComponent.alive) continue;
                float missing = s.Body.healthComponent.fullHealth - s.Body.healthComponent.health;
                if (missing > 0.5f)
                {
                    totalMissing += missing;
                    damagedStructuresCount++;
                }
            }
            return totalMissing;
        }

        /// <summary>
        /// The price is 4% of the HP actually restored, rounded up, with a minimum of 1. For
        /// example, 1000 missing HP at fraction 0.5 repairs 500 HP, and 500 × 0.04 = 20. At
        /// fraction 1.0, 10 HP gives 0.4, which rounds up to 1. The method returns 0 when 0.5 HP or
        /// less would be repaired.
        /// </summary>
        public static int CalculateGlobalRepairCost(float totalMissingHp, float fractionToRepair)
        {
            float repairedHp = totalMissingHp * Mathf.Clamp01(fractionToRepair);
            if (repairedHp <= 0.5f) return 0;
            return Mathf.Max(1, Mathf.CeilToInt(repairedHp * 0.04f));
        }

        public static void ServerGlobalRepairAllStructures(CharacterMaster payerMaster, float repairFraction)
        {
            if (!NetworkServer.active || payerMaster == null || BaseDefenseManager.Instance == null) return;
            // Repairs are refused while a wave is running.
            if (BaseDefenseManager.Instance.IsWaveActive) return;

            repairFraction = Mathf.Clamp01(repairFraction);
            if (repairFraction <= 0.001f) return;

            float totalMissing = CalculateTotalMissingStructuresHealth(out int damagedCount);
            if (totalMissing <= 0.5f || damagedCount == 0) return;

            int cost = CalculateGlobalRepairCost(totalMissing, repairFraction);
            // The whole price is charged once, before any healing; if the player can't afford it,
            // nothing is healed.
            if (payerMaster.money < cost) return;

            payerMaster.money -= (uint)cost;

            // The heal gate is opened for the loop and closed in finally, so an exception during
            // healing cannot leave structure healing allowed.
            BuildableStructure.AllowStructureHeal = true;
            try
            {
                foreach (var s in BaseDefenseManager.Instance.ActiveStructures)
                {
                    if (s == null || s.IsEnergyCore || s.Body == null || s.Body.healthComponent == null || !s.Body.healthComponent.alive) continue;
                    float missing = s.Body.healthComponent.fullHealth - s.Body.healthComponent.health;
                    if (missing > 0.5f)
                    {
                        // Each structure regains the same fraction of its own missing HP, matching
                        // how the cost was derived from the total. The 0.5 threshold mirrors
                        // CalculateTotalMissingStructuresHealth.
                        s.Body.healthComponent.Heal(missing * repairFraction, default, true);
                    }
                }
            }
            finally
            {
                BuildableStructure.AllowStructureHeal = false;
            }

            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color=#44FF88>[ОБЩЕЕ ВОССТАНОВЛЕНИЕ] Все постройки на базе ({damagedCount} шт.) отремонтированы на {Mathf.RoundToInt(repairFraction * 100f)}% от потерянного здоровья (оплачено {cost}$)!</color>"
            });
        }

        /// <summary>
        /// Checks run in this order. A null definition fails. Blocks and traps, and definitions
        /// whose limit is 0 or less, are unlimited. Otherwise the per-type limit is checked, and
        /// turrets are also checked against the configured player-wide turret limit. reason stays
        /// empty whenever no limit message applies.
        /// </summary>
        public static bool CanPlayerBuild(NetworkInstanceId ownerNetId, BuildableDef def, out string reason)
        {
            reason = string.Empty;
            if (def == null) return false;
            if (def.Category == BuildCategory.BlocksAndTraps || def.MaxLimitPerPlayer <= 0) return true;

            int currentStructCount = GetPlayerStructureCount(ownerNetId, def.Id);
            if (currentStructCount >= def.MaxLimitPerPlayer)
            {
                reason = $"Достигнут лимит «{def.Name}» ({currentStructCount}/{def.MaxLimitPerPlayer})! Снесите старую постройку [{BaseDefensePlugin.DemolishKey.Value}], чтобы освободить слот.";
                return false;
            }

            if (def.Category == BuildCategory.Turrets)
            {
                int totalTurretsCount = GetPlayerTotalTurretsCount(ownerNetId);
                int limitValue = BaseDefensePlugin.LimitTotalTurretsPerPlayer.Value;
                if (totalTurretsCount >= limitValue)
                {
                    reason = $"Достигнут общий лимит боевых турелей ({totalTurretsCount}/{limitValue})!";
                    return false;
                }
            }
            return true;
        }

        public static void ServerPlaceStructure(CharacterMaster builderMaster, BuildableId id, Vector3 pos, Quaternion rot)
        {
            if (!NetworkServer.active || builderMaster == null) return;

            BuildableDef def = BuildableCatalog.GetDef(id);
            if (def == null) return;

            // Ownership is keyed by the builder master's network id, the same value the counting
            // methods compare against.
            NetworkInstanceId ownerNetId = builderMaster.GetComponent<NetworkIdentity>().netId;
            if (!CanPlayerBuild(ownerNetId, def, out string reason))
            {
                // Limit failures are broadcast to the whole chat and cost nothing, since money is
                // checked only afterwards.
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#FF6644>[ЛИМИТ СТРОЙКИ] " + reason + "</color>" });
                return;
            }

            if (builderMaster.money < def.Cost) return;
            builderMaster.money -= (uint)def.Cost;

            // WaitForCompletion loads the turret master prefab synchronously, blocking until the
            // asset is ready.
            GameObject masterPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/EngiTurretMaster.prefab").WaitForCompletion();
            if (masterPrefab == null) return;

            // The structure is summoned on the player team, with the team member limit ignored so
            // the number of structures is not capped by it.
            var summon = new MasterSummon
            {
                masterPrefab = masterPrefab,
                position = pos,
                rotation = rot,
                summonerBodyObject = builderMaster.GetBodyObject(),
                teamIndexOverride = TeamIndex.Player,
                ignoreTeamMemberLimit = true
            };

            CharacterMaster structMaster = summon.Perform();
            if (structMaster == null) return;

            if (structMaster.inventory != null)
            {
                // Clears whatever the new master's inventory holds, so the structure's stats come
                // only from the definition.
                structMaster.inventory.CleanInventory();
            }

            CharacterBody structBody = structMaster.GetBody();
            if (structBody != null)
            {
                structBody.baseNameToken = def.Name;
                structBody.baseMaxHealth = def.MaxHealth;
                // Per-level growth and regen are zeroed so stats stay at the definition's values
                // regardless of level.
                structBody.levelMaxHealth = 0f;
                structBody.baseDamage = def.BaseDamage;
                structBody.levelDamage = 0f;
                structBody.baseArmor = def.BaseArmor;
                structBody.levelArmor = 0f;
                structBody.baseRegen = 0f;
                structBody.levelRegen = 0f;
                // RecalculateStats must run before health is set, otherwise health would be filled
                // to the prefab's old maximum instead of def.MaxHealth.
                structBody.RecalculateStats();
                structBody.healthComponent.health = structBody.maxHealth;

                // Only the machine gun turret keeps the vanilla gun; every other type has it
                // disabled before custom visuals and colliders are applied.
                bool disableVanillaGun = (id != BuildableId.MachineGunTurret);
                VanillaVisualBuilder.StripTurretMechanicsAndHideMesh(structBody.gameObject, disableVanillaGun);
                VanillaVisualBuilder.ApplyStructureVisualsAndColliders(structBody.gameObject, def, pos, rot);

                // The counting, repair, upgrade and demolish methods all read the fields set here.
                // UpgradeLevel starts at 1, and OriginalCost starts at the build price and later
                // accumulates upgrade spending for refunds.
                BuildableStructure comp = structBody.gameObject.AddComponent<BuildableStructure>();
                comp.Id = id;
                comp.IsEnergyCore = false;
                comp.UpgradeLevel = 1;
                comp.OriginalCost = def.Cost;
                comp.OwnerMaster = builderMaster;
                comp.OwnerMasterNetId = ownerNetId;
                comp.Body = structBody;

                BaseDefenseManager.Instance?.RecordStructureBuilt(builderMaster);

                NetworkIdentity structIdentity = structBody.GetComponent<NetworkIdentity>();
                if (structIdentity != null)
                {
                    // Clients receive the structure's net id, owner, type, cost and transform.
                    new NetSyncStructureMetadata(structIdentity.netId, ownerNetId, id, def.Cost, pos, rot, false).Send(NetworkDestination.Clients);
                }
            }
        }

        /// <summary>
        /// Charges GetUpgradeCost, raises the level and adds the price to OriginalCost, so a later
        /// demolish refunds part of the upgrades too. Dead structures cannot be upgraded.
        /// </summary>
        public static void ServerUpgradeStructure(CharacterMaster playerMaster, BuildableStructure structure)
        {
            if (!NetworkServer.active || playerMaster == null || structure == null || structure.Body == null) return;
            if (structure.Body.healthComponent == null || !structure.Body.healthComponent.alive) return;

            int upgradeCost = structure.GetUpgradeCost();
            if (playerMaster.money < upgradeCost) return;

            playerMaster.money -= (uint)upgradeCost;
            structure.UpgradeLevel++;
            structure.OriginalCost += upgradeCost;

            CharacterBody body = structure.Body;
            float healBonusFill = 0f;

            if (structure.IsEnergyCore)
            {
                // The core gains configured health and 3 armor per upgrade, plus bonus shield
                // through CoreShield when one exists.
                healBonusFill = BaseDefensePlugin.CoreHealthPerUpgrade.Value;
                body.baseMaxHealth += healBonusFill;
                body.baseArmor += 3f;
                body.levelMaxHealth = 0f;
                body.RecalculateStats();

                if (BaseDefenseManager.Instance != null && BaseDefenseManager.Instance.CoreShield != null)
                {
                    BaseDefenseManager.Instance.CoreShield.AddBonusShieldFromUpgrade(BaseDefensePlugin.CoreShieldPerUpgrade.Value);
                }
            }
            else
            {
                BuildableDef def = BuildableCatalog.GetDef(structure.Id);
                if (def != null)
                {
                    healBonusFill = def.UpgradeHealthBonus;
                    body.baseMaxHealth += def.UpgradeHealthBonus;
                    body.baseDamage += def.UpgradeDamageBonus;
                    body.baseArmor += def.UpgradeArmorBonus;
                    body.levelMaxHealth = 0f;
                    body.levelDamage = 0f;
                    body.levelArmor = 0f;
                    body.RecalculateStats();

                    if (structure.Id == BuildableId.SpringTrap)
                    {
                        // A spring trap gets two extra uses per upgrade.
                        structure.SpringUsesRemaining += 2;
                    }
                }
            }

            // Heals by exactly the max health that was added, so an upgrade does not show up as
            // missing HP. For example, 500/500 HP plus a bonus of 100 ends at 600/600.
            if (healBonusFill > 0f)
            {
                BuildableStructure.AllowStructureHeal = true;
                body.healthComponent.Heal(healBonusFill, default, true);
                BuildableStructure.AllowStructureHeal = false;
            }

            EffectManager.SimpleEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/LevelUpEffect"), body.corePosition, Quaternion.identity, true);

            if (body.TryGetComponent(out NetworkIdentity identity))
            {
                // Clients receive the new level, the new cost total, the base stats and the
                // remaining spring uses.
                new NetSyncStructureUpgrade(identity.netId, structure.UpgradeLevel, structure.OriginalCost, body.baseMaxHealth, body.baseDamage, body.baseArmor, structure.SpringUsesRemaining).Send(NetworkDestination.Clients);
            }
        }

        public static void ServerDemolishStructure(CharacterMaster playerMaster, BuildableStructure structure)
        {
            if (!NetworkServer.active || playerMaster == null || structure == null || structure.Body == null) return;
            if (structure.IsEnergyCore) return;

            // The refund is OriginalCost times the configured percentage, rounded. For example, a
            // 100 build upgraded for 50 gives 150, and at 0.5 that refunds 75. The energy core can
            // never be demolished.
            uint refund = (uint)Mathf.RoundToInt(structure.OriginalCost * BaseDefensePlugin.RefundPercentage.Value);
            playerMaster.GiveMoney(refund);

            BaseDefenseManager.Instance?.RecordStructureDemolished(playerMaster);

            if (BaseDefenseManager.Instance != null)
            {
                // The structure leaves ActiveStructures before it is killed, so counts and repairs
                // stop seeing it right away.
                BaseDefenseManager.Instance.ActiveStructures.Remove(structure);
            }

            EffectManager.SimpleEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniRecycleEffect"), structure.Body.corePosition, Quaternion.identity, true);

            if (structure.Body.master != null)
            {
                // The master is killed and then destroyed 0.1 s later; a body without a master is
                // destroyed directly over the network.
                structure.Body.master.TrueKill();
                UnityEngine.Object.Destroy(structure.Body.master.gameObject, 0.1f);
            }
            else
            {
                NetworkServer.Destroy(structure.Body.gameObject);
            }
        }
    }
}
