/*
 * Gives each buildable base structure its runtime behaviour: door animation, pulsing station
 * radius rings and turret aiming on every peer, plus a timed attack or support action on the
 * server. Awake adds the instance to BaseDefenseManager.Instance.ActiveStructures and OnDestroy
 * removes it; the repair pulse walks that shared list. Update drives the visuals from cached child
 * transforms found under "CustomStructureVisual". FixedUpdate counts down actionTimer on the
 * server only, and ExecuteCustomAction then dispatches on Id to one action method and sets that
 * type's next delay. Door state is changed on the server by ServerToggleDoor, which applies it
 * locally and sends NetSyncDoorState to clients. Assets and materials live in static fields that
 * every instance shares.
 */
using EntityStates;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2BaseDefense
{
    public class BuildableStructure : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance. PulseRepairStructuresOnly sets it to true only while its heal
        /// loop runs and clears it in a finally block.
        /// </summary>
        public static bool AllowStructureHeal;

        public BuildableId Id;
        /// <summary>
        /// Starts at 1, and every scaling formula below uses UpgradeLevel - 1. Level 1 therefore
        /// gets the plain config or base values, and each higher level adds one fixed step.
        /// </summary>
        public int UpgradeLevel = 1;
        public bool IsRadiusRingVisible = true;
        public bool IsEnergyCore = false;
        public int OriginalCost;
        public bool IsDoorOpen = false;
        /// <summary>
        /// CheckAndLaunchSpringTrap lowers this by one for each trigger tick, however many enemies
        /// that tick launches. When it reaches zero the trap kills or destroys itself.
        /// </summary>
        public int SpringUsesRemaining = 5;

        /// <summary>
        /// Seconds until the next server action. It starts at zero, so the first action runs on the
        /// first server physics tick. Each branch of ExecuteCustomAction then reloads it.
        /// </summary>
        private float actionTimer;
        /// <summary>
        /// Runs from 0 (closed) to 1 (open). Update moves it toward IsDoorOpen every frame, so the
        /// animation plays on every peer that receives the door state.
        /// </summary>
        private float doorOpenProgress;
        private Transform cachedLeftDoorLeaf;
        private Transform cachedRightDoorLeaf;
        private Transform cachedDoorLock;
        private Renderer cachedDoorStatusLight;
        /// <summary>
        /// Static, so all doors share one green material and one cyan material.
        /// EnsureVanillaAssetsLoaded creates both the first time any structure wakes.
        /// </summary>
        private static Material doorOpenGreenMat;
        private static Material doorClosedCyanMat;
        private GameObject cachedRadiusRingRoot;
        private Renderer[] cachedRadiusRingRenderers;
        private Color cachedThemeColor = Color.cyan;
        /// <summary>
        /// Created lazily and reused for every ring renderer. It sets colours per renderer without
        /// changing the shared ring material.
        /// </summary>
        private MaterialPropertyBlock radiusPropBlock;

        public NetworkInstanceId OwnerMasterNetId;
        public CharacterMaster OwnerMaster;
        public CharacterBody Body;

        private Transform cachedRotatingHead;
        private Transform cachedMuzzlePoint;
        private Transform cachedGatlingBarrels;
        /// <summary>
        /// Written both by the 0.25 s search in UpdateTurretHeadRotation and by each fire method.
        /// The head turns toward whichever target was chosen last.
        /// </summary>
        private Transform currentAimTargetTransform;
        private float targetSearchTimer;
        private GameObject activeFlamethrowerVfxInstance;

        private static GameObject rocketProjectilePrefab;
        private static GameObject laserHitEffectPrefab;
        private static GameObject mageFlamethrowerEffectPrefab;

        private List<CharacterMaster> spawnedDrones = new List<CharacterMaster>();

        /// <summary>
        /// Body is fetched first because almost every other method returns early or falls back when
        /// it is null.
        /// </summary>
        private void Awake()
        {
            Body = GetComponent<CharacterBody>();

            // The Contains check keeps the structure from being listed twice. That matters because
            // the repair loop would otherwise heal it twice per pulse.
            if (BaseDefenseManager.Instance != null && !BaseDefenseManager.Instance.ActiveStructures.Contains(this))
            {
                BaseDefenseManager.Instance.ActiveStructures.Add(this);
            }

            // Runs on every Awake, but each static asset is loaded only while its field is still
            // null.
            EnsureVanillaAssetsLoaded();
        }

        private void OnDestroy()
        {
            // The flamethrower effect is parented to the muzzle. It is destroyed here so no
            // orphaned effect remains.
            if (activeFlamethrowerVfxInstance != null)
            {
                Destroy(activeFlamethrowerVfxInstance);
            }

            if (BaseDefenseManager.Instance != null)
            {
                BaseDefenseManager.Instance.ActiveStructures.Remove(this);
            }
        }

        /// <summary>
        /// Loads are synchronous through WaitForCompletion, so the first structure to wake pays the
        /// loading cost. Later instances reuse the cached static references.
        /// </summary>
        private static void EnsureVanillaAssetsLoaded()
        {
            if (rocketProjectilePrefab == null)
            {
                rocketProjectilePrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/MissileProjectile.prefab").WaitForCompletion();
            }

            if (laserHitEffectPrefab == null)
            {
                laserHitEffectPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Golem/HitsparkGolemLaser.prefab").WaitForCompletion();
            }

            if (mageFlamethrowerEffectPrefab == null)
            {
                // The flamethrower effect load is wrapped so that a failure leaves the prefab null
                // instead of breaking Awake. FireArtificerFlamethrowerStream then fires without
                // visuals.
                try
                {
                    mageFlamethrowerEffectPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mage/MageFlamethrowerEffect.prefab").WaitForCompletion();
                }
                catch { /* ignore missing flamethrower vfx loading */ }
            }

            if (doorOpenGreenMat == null)
            {
                doorOpenGreenMat = VanillaVisualBuilder.CreateGlowingMaterial(new Color(0.15f, 1.0f, 0.35f), 2.5f);
            }

            if (doorClosedCyanMat == null)
            {
                doorClosedCyanMat = VanillaVisualBuilder.CreateGlowingMaterial(new Color(0.25f, 0.78f, 0.88f), 2.0f);
            }
        }

        /// <summary>
        /// Selects the four station types that pulse a radius ring in Update. An energy core never
        /// counts, whatever its Id.
        /// </summary>
        public bool IsStationWithRadius()
        {
            return !IsEnergyCore && (Id == BuildableId.HealStation || Id == BuildableId.RepairStation || Id == BuildableId.MoneyGenerator || Id == BuildableId.DroneStation);
        }

        /// <summary>
        /// Selects the six turret types whose heads aim in Update. An energy core is again
        /// excluded.
        /// </summary>
        public bool IsCombatTurret()
        {
            return !IsEnergyCore && (Id == BuildableId.MachineGunTurret || Id == BuildableId.FlameTurret || Id == BuildableId.TeslaTurret ||
                   Id == BuildableId.RocketTurret || Id == BuildableId.MortarTurret || Id == BuildableId.LaserTurret);
        }

        /// <summary>
        /// The ring is cached before the flag flips, so a toggle made before the first Update still
        /// reaches the ring object.
        /// </summary>
        public void ToggleStationRadiusRingVisibility()
        {
            CacheStationRingIfNeeded();
            IsRadiusRingVisible = !IsRadiusRingVisible;

            if (cachedRadiusRingRoot != null)
            {
                cachedRadiusRingRoot.SetActive(IsRadiusRingVisible);
            }
        }

        private void CacheStationRingIfNeeded()
        {
            // It returns early only after the ring has been found. While the ring child is
            // missing, the hierarchy search repeats on every call, which means every frame from
            // Update.
            if (cachedRadiusRingRoot != null)
            {
                return;
            }

            Transform visual = transform.Find("CustomStructureVisual");
            if (visual != null)
            {
                Transform ring = visual.Find("StationRadiusRingRoot");
                if (ring != null)
                {
                    cachedRadiusRingRoot = ring.gameObject;
                    cachedRadiusRingRenderers = cachedRadiusRingRoot.GetComponentsInChildren<Renderer>(true);
                    var def = BuildableCatalog.GetDef(Id);
                    // The catalog theme colour tints the pulse. It stays cyan when no definition
                    // exists for this Id.
                    if (def != null) cachedThemeColor = def.ThemeColor;
                }
            }
        }

        /// <summary>
        /// The muzzle and barrel-cluster children are looked up only once the rotating head exists.
        /// Either can stay null, and callers check before using them.
        /// </summary>
        private void CacheTurretHeadIfNeeded()
        {
            if (cachedRotatingHead != null)
            {
                return;
            }

            Transform visual = transform.Find("CustomStructureVisual");
            if (visual != null)
            {
                cachedRotatingHead = visual.Find("TurretRotatingHead");
                if (cachedRotatingHead != null)
                {
                    cachedMuzzlePoint = cachedRotatingHead.Find("TurretMuzzlePoint");
                    cachedGatlingBarrels = cachedRotatingHead.Find("GatlingBarrelCluster");
                }
            }
        }

        /// <summary>
        /// Falls back in order: the muzzle child, then the body core, then the transform root. The
        /// last two add fallbackUpOffset upward so shots do not start at ground level.
        /// </summary>
        private Vector3 GetMuzzleWorldPosition(float fallbackUpOffset = 1.6f)
        {
            CacheTurretHeadIfNeeded();
            if (cachedMuzzlePoint != null)
            {
                return cachedMuzzlePoint.position;
            }
            if (Body != null)
            {
                return Body.corePosition + Vector3.up * fallbackUpOffset;
            }
            return transform.position + Vector3.up * fallbackUpOffset;
        }

        /// <summary>
        /// The energy core uses its own linear price. Other structures scale from their catalog
        /// cost, with 50 used when no definition exists.
        /// </summary>
        public int GetUpgradeCost()
        {
            if (IsEnergyCore)
            {
                // For example, level 1 costs 120 and level 3 costs 120 + 2 × 75 = 270.
                return 120 + ((UpgradeLevel - 1) * 75);
            }

            BuildableDef def = BuildableCatalog.GetDef(Id);
            int baseCost = def != null ? def.Cost : 50;
            // For example, a catalog cost of 50 at level 2 gives 50 × 1.10 = 55. A cost of 20 at
            // level 1 gives 13, which the floor raises to 15.
            return Mathf.Max(15, Mathf.RoundToInt(baseCost * (0.65f + ((UpgradeLevel - 1) * 0.45f))));
        }

        /// <summary>
        /// Builds one rich-text line from several parts joined by " | ", each pairing a current
        /// value with its next-level increment. It returns an empty string when there is no body,
        /// or no catalog definition for a non-core structure.
        /// </summary>
        public string GetUpgradePreviewDescription()
        {
            if (Body == null)
            {
                return "";
            }

            // The core shows health, shield and armor. Shield comes from ClientHudState rather
            // than the body, and the armor increment is the fixed +3 written in the string.
            if (IsEnergyCore)
            {
                float maxHp = Mathf.CeilToInt(Body.maxHealth);
                float nextHpBonus = BaseDefensePlugin.CoreHealthPerUpgrade.Value;
                float armor = Mathf.RoundToInt(Body.armor);
                float maxShield = Mathf.CeilToInt(ClientHudState.CoreMaxShield);
                float nextShieldBonus = BaseDefensePlugin.CoreShieldPerUpgrade.Value;
                return $"Макс. HP: <color=#FFFFFF>{maxHp}</color> <color=#44FF66>+{nextHpBonus}</color>  |  " +
                       $"Щит: <color=#FFFFFF>{maxShield}</color> <color=#33DDFF>+{nextShieldBonus}</color>  |  " +
                       $"Броня: <color=#FFFFFF>{armor}</color> <color=#44FF66>+3</color>";
            }

            BuildableDef def = BuildableCatalog.GetDef(Id);
            if (def == null)
            {
                return "";
            }

            float curHp = Mathf.CeilToInt(Body.maxHealth);
            float nextHp = def.UpgradeHealthBonus;
            float curArmor = Mathf.RoundToInt(Body.armor);
            float nextArmor = def.UpgradeArmorBonus;

            var lines = new List<string>
            {
                $"HP: <color=#FFFFFF>{curHp}</color> <color=#44FF66>+{nextHp:0}</color>",
                $"Броня: <color=#FFFFFF>{curArmor}</color> <color=#44FF66>+{nextArmor:0}</color>"
            };

            // DroneStation skips the generic damage line because its damage step is shown in its
            // own case below, for the drones it spawns.
            if (def.UpgradeDamageBonus > 0f && Id != BuildableId.DroneStation)
            {
                float curDmg = Body.damage;
                float nextDmg = def.UpgradeDamageBonus;
                lines.Add($"Урон: <color=#FFFFFF>{curDmg:0.#}</color> <color=#FFCC44>+{nextDmg:0.#}</color>");
            }

            switch (Id)
            {
                case BuildableId.SpringTrap:
                    lines.Add($"Заряды: <color=#FFFFFF>{SpringUsesRemaining}</color> <color=#44FF66>+2</color>");
                    break;
                case BuildableId.HealStation:
                    // Uses the same formula as PulseHealPlayersOnly, times 100 for display. For
                    // example, a config of 0.03 at level 3 reads 0.03 + 0.03 = 6%/s.
                    float curHeal = (BaseDefensePlugin.HealStationPercentPerSec.Value + ((UpgradeLevel - 1) * 0.015f)) * 100;
                    lines.Add($"Лечение игроков: <color=#FFFFFF>{curHeal:0.#}%/с</color> <color=#44FF66>+1.5%/с</color>");
                    break;
                case BuildableId.RepairStation:
                    float curRepair = (BaseDefensePlugin.RepairStationPercentPerSec.Value + ((UpgradeLevel - 1) * 0.010f)) * 100;
                    lines.Add($"Ремонт базы: <color=#FFFFFF>{curRepair:0.#}%/с</color> <color=#33DDFF>+1.0%/с</color>");
                    break;
                case BuildableId.MoneyGenerator:
                    // Mirrors DistributeGeneratorGold, but without its Max(1, …) floor.
                    int curGold = BaseDefensePlugin.MoneyGenTickAmount.Value + ((UpgradeLevel - 1) * 3);
                    lines.Add($"Доход: <color=#FFFFFF>{curGold}$</color> <color=#FFEE44>+3$/тик</color>");
                    break;
                case BuildableId.DroneStation:
                    // Mirrors the stats MaintainDroneSquad assigns. For example, at level 3 drones
                    // get DroneMaxHealth + 50 health and 12 + 8 = 20 damage.
                    float curDroneHp = BaseDefensePlugin.DroneMaxHealth.Value + ((UpgradeLevel - 1) * 25.0f);
                    float curDroneDmg = 12.0f + ((UpgradeLevel - 1) * 4.0f);
                    lines.Add($"Дроны HP: <color=#FFFFFF>{curDroneHp:0}</color> <color=#44FF66>+25</color>, Урон: <color=#FFFFFF>{curDroneDmg:0}</color> <color=#FFCC44>+4</color>");
                    break;
            }

            return string.Join("  |  ", lines);
        }

        public void ServerToggleDoor()
        {
            // Only the server changes door state, and only for doors. Clients receive it through
            // the message below.
            if (!NetworkServer.active || Id != BuildableId.DoorBlock)
            {
                return;
            }

            IsDoorOpen = !IsDoorOpen;
            ApplyDoorStateVisualAndCollider(IsDoorOpen);

            // The body's network id tells clients which door to update. Without a NetworkIdentity
            // the server changes state locally and no message is sent.
            if (Body != null && Body.TryGetComponent(out NetworkIdentity ni))
            {
                new NetSyncDoorState(ni.netId, IsDoorOpen).Send(R2API.Networking.NetworkDestination.Clients);
            }
        }

        /// <summary>
        /// Used both by the server toggle and when a client receives the sync message. Writing
        /// IsDoorOpen here is what makes Update animate the leaves on that peer.
        /// </summary>
        public void ApplyDoorStateVisualAndCollider(bool open)
        {
            IsDoorOpen = open;
            Transform blocker = transform.Find("DoorWorldBlocker");

            if (blocker != null && blocker.TryGetComponent(out BoxCollider col))
            {
                // An open door disables the blocking collider so characters can pass; a closed
                // door enables it again.
                col.enabled = !open;
            }

            CacheDoorPartsIfNeeded();

            if (cachedDoorStatusLight != null)
            {
                cachedDoorStatusLight.sharedMaterial = open ? doorOpenGreenMat : doorClosedCyanMat;
            }
        }

        private void CacheDoorPartsIfNeeded()
        {
            // Skips the lookup only when both leaves are cached. Otherwise it searches again on
            // each call, including every frame from Update.
            if (cachedLeftDoorLeaf != null && cachedRightDoorLeaf != null)
            {
                return;
            }

            Transform visual = transform.Find("CustomStructureVisual");
            if (visual != null)
            {
                cachedLeftDoorLeaf = visual.Find("DoorLeftLeaf");
                cachedRightDoorLeaf = visual.Find("DoorRightLeaf");
                cachedDoorLock = visual.Find("DoorCenterLock");
                Transform statusLightXf = visual.Find("DoorStatusLight");
                if (statusLightXf != null)
                {
                    cachedDoorStatusLight = statusLightXf.GetComponent<Renderer>();
                }
            }
        }

        private void Update()
        {
            // The door block animates every frame on every peer, whether server or client.
            if (!IsEnergyCore && Id == BuildableId.DoorBlock)
            {
                CacheDoorPartsIfNeeded();

                float targetProgress = IsDoorOpen ? 1.0f : 0.0f;
                // At 3.2 units per second, a full open or close from 0 to 1 takes about 0.31 s. A
                // toggle during motion reverses from the current progress.
                doorOpenProgress = Mathf.MoveTowards(doorOpenProgress, targetProgress, Time.deltaTime * 3.2f);

                // SmoothStep eases the linear progress at both ends, so the leaves start and stop
                // gently.
                float t = Mathf.SmoothStep(0f, 1f, doorOpenProgress);

                if (cachedLeftDoorLeaf != null)
                {
                    // Each leaf slides outward from ±0.60 to ±1.28 while shrinking to 0.42 of its
                    // width, which reads as folding aside. The height is held at 1.4.
                    float lx = Mathf.Lerp(-0.60f, -1.28f, t);
                    float lscale = Mathf.Lerp(1.0f, 0.42f, t);
                    cachedLeftDoorLeaf.localPosition = new Vector3(lx, 1.4f, 0f);
                    cachedLeftDoorLeaf.localScale = new Vector3(lscale, 1f, 1f);
                }

                if (cachedRightDoorLeaf != null)
                {
                    float rx = Mathf.Lerp(0.60f, 1.28f, t);
                    float rscale = Mathf.Lerp(1.0f, 0.42f, t);
                    cachedRightDoorLeaf.localPosition = new Vector3(rx, 1.4f, 0f);
                    cachedRightDoorLeaf.localScale = new Vector3(rscale, 1f, 1f);
                }

                if (cachedDoorLock != null)
                {
                    // The centre lock rises from 1.4 to 2.82 and turns 90° about Y as the door
                    // opens.
                    float lockY = Mathf.Lerp(1.4f, 2.82f, t);
                    float lockRotY = Mathf.Lerp(0f, 90f, t);
                    cachedDoorLock.localPosition = new Vector3(0f, lockY, 0f);
                    cachedDoorLock.localRotation = Quaternion.Euler(90f, lockRotY, 0f);
                }
            }

            if (IsStationWithRadius())
            {
                CacheStationRingIfNeeded();

                // The pulse is skipped while the ring is hidden or has no renderers, so the toggle
                // also stops the per-frame property writes.
                if (cachedRadiusRingRoot != null && IsRadiusRingVisible && cachedRadiusRingRenderers != null && cachedRadiusRingRenderers.Length > 0)
                {
                    if (radiusPropBlock == null)
                    {
                        radiusPropBlock = new MaterialPropertyBlock();
                    }

                    // Sine with a period of about 3 s (2π / 2.1). pulseAlpha swings between 0.14
                    // and 0.30, which blends a dark base toward the theme colour and scales the
                    // emission.
                    float pulseAlpha = 0.14f + (0.16f * (0.5f + 0.5f * Mathf.Sin(Time.time * 2.1f)));
                    Color ringColor = Color.Lerp(new Color(0.08f, 0.10f, 0.13f), cachedThemeColor, pulseAlpha);
                    Color emitColor = cachedThemeColor * (pulseAlpha * 1.35f);

                    foreach (Renderer rend in cachedRadiusRingRenderers)
                    {
                        if (rend == null)
                        {
                            continue;
                        }

                        // The existing block is read first so that other properties on the
                        // renderer survive. Only _Color and _EmColor are overwritten.
                        rend.GetPropertyBlock(radiusPropBlock);
                        radiusPropBlock.SetColor("_Color", ringColor);
                        radiusPropBlock.SetColor("_EmColor", emitColor);
                        rend.SetPropertyBlock(radiusPropBlock);
                    }
                }
            }

            // Heads keep aiming only while the turret is alive. A dead turret's head stays at its
            // last rotation.
            if (IsCombatTurret() && Body != null && Body.healthComponent != null && Body.healthComponent.alive)
            {
                UpdateTurretHeadRotation();
            }
        }

        /// <summary>
        /// Ranges the head-aiming search uses. The fire methods pass the same numbers directly, and
        /// MachineGunTurret takes the 55 default.
        /// </summary>
        private float GetTurretMaxRange()
        {
            return Id switch
            {
                BuildableId.FlameTurret => 21f,
                BuildableId.TeslaTurret => 32f,
                BuildableId.RocketTurret => 65f,
                BuildableId.MortarTurret => 95f,
                BuildableId.LaserTurret => 80f,
                _ => 55f
            };
        }

        private void UpdateTurretHeadRotation()
        {
            CacheTurretHeadIfNeeded();
            if (cachedRotatingHead == null)
            {
                return;
            }

            // The target is re-searched every 0.25 s rather than every frame. Between searches the
            // head tracks the transform it last stored.
            targetSearchTimer -= Time.deltaTime;
            if (targetSearchTimer <= 0f)
            {
                targetSearchTimer = 0.25f;
                bool isMortar = (Id == BuildableId.MortarTurret);
                // The mortar searches without line of sight, matching its arcing shot, and the
                // laser prefers the enemy with the most health.
                HurtBox bestTarget = FindBestEnemyTarget(GetTurretMaxRange(), prioritizeHighHp: (Id == BuildableId.LaserTurret), requireLoS: !isMortar);
                currentAimTargetTransform = bestTarget != null ? bestTarget.transform : null;
            }

            if (currentAimTargetTransform != null)
            {
                Vector3 dirToTarget = currentAimTargetTransform.position - cachedRotatingHead.position;
                // Very close targets (squared distance up to 0.05) are ignored, which avoids a
                // near-zero LookRotation direction.
                if (dirToTarget.sqrMagnitude > 0.05f)
                {
                    Quaternion lookWorldRot = Quaternion.LookRotation(dirToTarget.normalized, Vector3.up);
                    // Converts the world look rotation into the structure's local space, because
                    // the head rotation is set as a local rotation.
                    Quaternion localTargetRot = Quaternion.Inverse(transform.rotation) * lookWorldRot;
                    Vector3 euler = localTargetRot.eulerAngles;

                    float pitchX = euler.x;
                    // Euler angles come back in 0–360. For example, 350 becomes -10, so the clamp
                    // to the -32…28 range acts on signed pitch.
                    if (pitchX > 180f) pitchX -= 360f;
                    // Tesla and mortar heads turn only in yaw, with pitch forced to 0. The others
                    // pitch within the clamp.
                    pitchX = (Id == BuildableId.TeslaTurret || Id == BuildableId.MortarTurret) ? 0f : Mathf.Clamp(pitchX, -32f, 28f);

                    Quaternion clampedLocalRot = Quaternion.Euler(pitchX, euler.y, 0f);
                    // Slerp at 10 × deltaTime gives a frame-rate dependent ease toward the target
                    // rather than a snap.
                    cachedRotatingHead.localRotation = Quaternion.Slerp(cachedRotatingHead.localRotation, clampedLocalRot, Time.deltaTime * 10f);
                }

                if (cachedGatlingBarrels != null)
                {
                    // 540°/s is one and a half barrel revolutions per second, and the barrels spin
                    // only while a target exists.
                    cachedGatlingBarrels.Rotate(0f, 0f, 540f * Time.deltaTime, Space.Self);
                }
            }
            else
            {
                // When a flame turret loses its target, its effect is removed here too, on peers
                // where the server fire method does not run.
                if (Id == BuildableId.FlameTurret)
                {
                    if (activeFlamethrowerVfxInstance != null)
                    {
                        Destroy(activeFlamethrowerVfxInstance);
                    }
                }
            }
        }

        private void FixedUpdate()
        {
            // Dead or bodiless structures do nothing at all, neither input nor server action.
            if (Body == null || Body.healthComponent == null || !Body.healthComponent.alive)
            {
                return;
            }

            // Every structure except a non-core MachineGunTurret has primary-skill input held
            // released each physics tick. The others attack only through ExecuteCustomAction,
            // which has no MachineGunTurret case.
            if (IsEnergyCore || Id != BuildableId.MachineGunTurret)
            {
                if (Body.inputBank != null)
                {
                    Body.inputBank.skill1.PushState(false);
                }
            }

            // Input is handled on all peers, but the timed actions below, such as damage, gold and
            // spawns, run only on the server and never for the core.
            if (!NetworkServer.active || IsEnergyCore)
            {
                return;
            }

            actionTimer -= Time.fixedDeltaTime;
            if (actionTimer <= 0f)
            {
                ExecuteCustomAction();
            }
        }

        /// <summary>
        /// Each case sets the next delay before calling its action. An action can then override the
        /// timer, as the spring trap does after a launch. Types without a case just wait 1 s.
        /// </summary>
        private void ExecuteCustomAction()
        {
            switch (Id)
            {
                case BuildableId.RocketTurret:
                    actionTimer = 2.10f;
                    FireHomingRocket();
                    break;
                case BuildableId.MortarTurret:
                    actionTimer = 3.00f;
                    FireMortarCannonballArc();
                    break;
                case BuildableId.LaserTurret:
                    actionTimer = 1.50f;
                    FireHighPowerLaser();
                    break;
                case BuildableId.TeslaTurret:
                    actionTimer = 1.15f;
                    FireBouncingLightning();
                    break;
                case BuildableId.FlameTurret:
                    actionTimer = 0.18f;
                    FireArtificerFlamethrowerStream();
                    break;
                case BuildableId.DroneStation:
                    actionTimer = 10.0f;
                    MaintainDroneSquad();
                    break;
                case BuildableId.MoneyGenerator:
                    actionTimer = 2.00f;
                    DistributeGeneratorGold();
                    break;
                case BuildableId.HealStation:
                    actionTimer = 0.50f;
                    PulseHealPlayersOnly();
                    break;
                case BuildableId.RepairStation:
                    actionTimer = 1.00f;
                    PulseRepairStructuresOnly();
                    break;
                case BuildableId.SpikePlatform:
                    actionTimer = 0.50f;
                    DamageEnemiesOnSpikePlatform();
                    break;
                case BuildableId.SpringTrap:
                    actionTimer = 0.25f;
                    CheckAndLaunchSpringTrap();
                    break;
                default:
                    actionTimer = 1.00f;
                    break;
            }
        }

        private HurtBox FindBestEnemyTarget(float maxRange, bool prioritizeHighHp = false, bool requireLoS = true)
        {
            if (Body == null)
            {
                return null;
            }

            // Searches for enemies of the player team from 1.4 above the core, sorted nearest
            // first. filterByLoS follows requireLoS.
            BullseyeSearch search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(TeamIndex.Player),
                searchOrigin = Body.corePosition + Vector3.up * 1.4f,
                maxDistanceFilter = maxRange,
                filterByLoS = requireLoS,
                sortMode = BullseyeSearch.SortMode.Distance
            };

            search.RefreshCandidates();
            var results = search.GetResults().ToList();

            if (results.Count == 0)
            {
                return null;
            }

            // With prioritizeHighHp, the distance order is discarded and the result with the
            // highest absolute current health wins. Results without a health component are
            // skipped.
            if (prioritizeHighHp)
            {
                return results.Where(h => h != null && h.healthComponent != null)
                              .OrderByDescending(h => h.healthComponent.health)
                              .FirstOrDefault();
            }

            return results.FirstOrDefault();
        }

        /// <summary>
        /// Picks the nearest enemy within 95 with no line-of-sight check, then sends a shell whose
        /// flight time depends on distance.
        /// </summary>
        private void FireMortarCannonballArc()
        {
            HurtBox target = FindBestEnemyTarget(95f, prioritizeHighHp: false, requireLoS: false);
            if (target == null)
            {
                return;
            }

            currentAimTargetTransform = target.transform;

            Vector3 muzzlePos = GetMuzzleWorldPosition(2.2f);
            Vector3 targetPosition = target.transform.position;

            // Casts down from 2 above the target for up to 25 units to aim at the ground under it.
            // Without a hit, the shell aims at the target's own position.
            if (Physics.Raycast(targetPosition + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 25.0f, LayerIndex.world.mask))
            {
                targetPosition = hit.point;
            }

            // Travel time is distance / 36, clamped to 0.7–1.65 s. For example, 45 units gives
            // 1.25 s, and 20 units gives 0.56, which rises to 0.7.
            float dynamicTravelTime = Mathf.Clamp(Vector3.Distance(muzzlePos, targetPosition) / 36.0f, 0.7f, 1.65f);
            float shellDamage = Body.damage * 4.2f;

            // The server spawns the damaging shell and then tells clients to draw the same arc
            // with the same endpoints and duration.
            MortarShellFlightController.SpawnShell(muzzlePos, targetPosition, dynamicTravelTime, gameObject, shellDamage, Body.RollCrit(), true);
            new NetSyncMortarShellVisual(muzzlePos, targetPosition, dynamicTravelTime).Send(R2API.Networking.NetworkDestination.Clients);
        }

        /// <summary>
        /// Fires the cached missile prefab at the nearest visible enemy within 65, with that enemy
        /// set as the projectile target. Nothing fires if the prefab failed to load.
        /// </summary>
        private void FireHomingRocket()
        {
            HurtBox target = FindBestEnemyTarget(65f, prioritizeHighHp: false, requireLoS: true);
            if (target == null || rocketProjectilePrefab == null)
            {
                return;
            }

            currentAimTargetTransform = target.transform;
            Vector3 muzzlePos = GetMuzzleWorldPosition(1.6f);
            Vector3 fireDir = (target.transform.position - muzzlePos).normalized;
            FireProjectileInfo info = new FireProjectileInfo
            {
                projectilePrefab = rocketProjectilePrefab,
                position = muzzlePos,
                rotation = Util.QuaternionSafeLookRotation(fireDir),
                owner = gameObject,
                damage = Body.damage * 3.5f,
                force = 120f,
                crit = Body.RollCrit(),
                target = target.gameObject
            };
            ProjectileManager.instance.FireProjectile(info);
        }

        /// <summary>
        /// A zero-spread single bullet of 4.8× body damage that slows on hit, aimed at the
        /// highest-health visible enemy within 80.
        /// </summary>
        private void FireHighPowerLaser()
        {
            HurtBox target = FindBestEnemyTarget(80f, prioritizeHighHp: true, requireLoS: true);
            if (target == null)
            {
                return;
            }

            currentAimTargetTransform = target.transform;

            Vector3 muzzlePos = GetMuzzleWorldPosition(1.5f);
            Vector3 fireDir = (target.transform.position - muzzlePos).normalized;

            // The tracer is loaded through LegacyResourcesAPI on every shot. The hit effect uses
            // the prefab cached at startup.
            GameObject vanillaTracerPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/TracerGolem");
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = muzzlePos,
                aimVector = fireDir,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = Body.damage * 4.8f,
                force = 1200f,
                tracerEffectPrefab = vanillaTracerPrefab,
                hitEffectPrefab = laserHitEffectPrefab,
                isCrit = Body.RollCrit(),
                radius = 0.65f,
                maxDistance = 85f,
                stopperMask = LayerIndex.world.mask,
                damageType = DamageType.SlowOnHit
            }.Fire();
        }

        /// <summary>
        /// A lightning orb starting from the muzzle that hits the chosen enemy and then bounces up
        /// to 4 more times within 20 units, at 1.9× damage each hit.
        /// </summary>
        private void FireBouncingLightning()
        {
            HurtBox target = FindBestEnemyTarget(32f, prioritizeHighHp: false, requireLoS: true);
            if (target == null || target.healthComponent == null)
            {
                return;
            }

            currentAimTargetTransform = target.transform;

            Vector3 muzzlePos = GetMuzzleWorldPosition(2.4f);
            LightningOrb orb = new LightningOrb
            {
                origin = muzzlePos,
                damageValue = Body.damage * 1.9f,
                isCrit = Body.RollCrit(),
                bouncesRemaining = 4,
                bouncedObjects = new List<HealthComponent>(),
                search = new BullseyeSearch(),
                teamIndex = TeamIndex.Player,
                attacker = gameObject,
                procCoefficient = 0.75f,
                target = target,
                lightningType = LightningOrb.LightningType.Ukulele,
                range = 20f,
                damageColorIndex = DamageColorIndex.Item
            };
            OrbManager.instance.AddOrb(orb);
        }

        /// <summary>
        /// Runs every 0.18 s, so each call is one small hit of 0.42× damage. Losing the target
        /// removes the stream effect.
        /// </summary>
        private void FireArtificerFlamethrowerStream()
        {
            HurtBox target = FindBestEnemyTarget(21f, prioritizeHighHp: false, requireLoS: true);
            if (target == null)
            {
                if (activeFlamethrowerVfxInstance != null)
                {
                    Destroy(activeFlamethrowerVfxInstance);
                }
                return;
            }

            currentAimTargetTransform = target.transform;
            CacheTurretHeadIfNeeded();

            Vector3 muzzlePos = GetMuzzleWorldPosition(1.3f);
            Vector3 fireDir = (target.transform.position - muzzlePos).normalized;

            // The effect is created once under the muzzle and then only re-aimed on later shots.
            // Without a muzzle child or loaded prefab, damage is still applied.
            if (mageFlamethrowerEffectPrefab != null && cachedMuzzlePoint != null)
            {
                if (activeFlamethrowerVfxInstance == null)
                {
                    activeFlamethrowerVfxInstance = Instantiate(mageFlamethrowerEffectPrefab, cachedMuzzlePoint);
                    activeFlamethrowerVfxInstance.transform.localPosition = Vector3.zero;
                    activeFlamethrowerVfxInstance.transform.localRotation = Quaternion.identity;
                }

                activeFlamethrowerVfxInstance.transform.rotation = Util.QuaternionSafeLookRotation(fireDir);
            }

            // Each shot has a 45% chance to ignite, drawn independently per call, and uses a wide
            // 1.45 radius so the stream hits within a cone-like volume.
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = muzzlePos,
                aimVector = fireDir,
                minSpread = 0f,
                maxSpread = 2.5f,
                bulletCount = 1,
                damage = Body.damage * 0.42f,
                force = 45f,
                isCrit = Body.RollCrit(),
                radius = 1.45f,
                maxDistance = 21f,
                stopperMask = LayerIndex.world.mask,
                smartCollision = true,
                procCoefficient = 0.35f,
                damageType = (UnityEngine.Random.value <= 0.45f) ? DamageType.IgniteOnHit : DamageType.Generic,
                damageColorIndex = DamageColorIndex.Default
            }.Fire();
        }

        /// <summary>
        /// Every 0.5 s it deals an unfalloffed bleeding blast of 0.85× damage in a 2.6 radius just
        /// above the platform. It never crits and applies no knockback.
        /// </summary>
        private void DamageEnemiesOnSpikePlatform()
        {
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = TeamIndex.Player,
                position = transform.position + Vector3.up * 0.6f,
                radius = 2.6f,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = Body.damage * 0.85f,
                baseForce = 0f,
                crit = false,
                damageType = DamageType.BleedOnHit,
                procCoefficient = 0.3f
            }.Fire();
        }

        private void CheckAndLaunchSpringTrap()
        {
            // Triggers on any enemy within 2.5 of the pad, with no line-of-sight check, and checks
            // every 0.25 s.
            BullseyeSearch search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(TeamIndex.Player),
                searchOrigin = transform.position + Vector3.up * 0.5f,
                maxDistanceFilter = 2.5f,
                filterByLoS = false
            };
            search.RefreshCandidates();

            List<HurtBox> results = search.GetResults().ToList();
            if (results.Count == 0)
            {
                return;
            }

            bool hitAnything = false;
            foreach (HurtBox hb in results)
            {
                if (hb != null && hb.healthComponent != null && hb.healthComponent.body != null)
                {
                    CharacterBody victimBody = hb.healthComponent.body;
                    if (victimBody.characterMotor != null)
                    {
                        // Characters with a motor are forced off the ground briefly before their
                        // velocity is set. Without that, the upward velocity may not lift them off
                        // the ground.
                        victimBody.characterMotor.Motor.ForceUnground(0.1f);
                        // Mostly vertical at 42, with up to ±6 sideways in X and Z so stacked
                        // enemies scatter.
                        victimBody.characterMotor.velocity = new Vector3(
                            UnityEngine.Random.Range(-6f, 6f),
                            42f,
                            UnityEngine.Random.Range(-6f, 6f)
                        );
                        hitAnything = true;
                    }
                    else if (victimBody.rigidbody != null)
                    {
                        // Rigidbody-driven enemies get a straight 38 upward instead.
                        victimBody.rigidbody.velocity = new Vector3(0f, 38f, 0f);
                        hitAnything = true;
                    }
                }
            }

            if (hitAnything)
            {
                // One charge is spent per trigger tick, not per enemy, and the 1.4 s delay
                // replaces the 0.25 s set by ExecuteCustomAction.
                SpringUsesRemaining--;
                actionTimer = 1.4f; // Cooldown between launches

                EffectManager.SimpleEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniRecycleEffect"), transform.position + Vector3.up * 0.5f, Quaternion.identity, true);

                // At zero charges the trap removes itself: through its master when it has one,
                // otherwise by destroying the networked object directly.
                if (SpringUsesRemaining <= 0)
                {
                    if (Body.master != null)
                    {
                        Body.master.TrueKill();
                    }
                    else
                    {
                        NetworkServer.Destroy(gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Runs every 10 s and summons at most one drone per call. A full squad therefore rebuilds
        /// at one drone every 10 s.
        /// </summary>
        private void MaintainDroneSquad()
        {
            // Removes drones that are gone, have no body, or are dead, so they no longer count
            // against the cap.
            spawnedDrones.RemoveAll(d => d == null || !d.hasBody || !d.GetBody().healthComponent.alive);
            if (spawnedDrones.Count >= BaseDefensePlugin.MaxDronesPerStation.Value)
            {
                return;
            }

            // The drone master prefab is loaded synchronously on each call that reaches this
            // point, unlike the prefabs cached at startup.
            GameObject droneMasterPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Drones/Drone1Master.prefab").WaitForCompletion();
            if (droneMasterPrefab == null)
            {
                return;
            }

            // Spawns 2.4 above the station with up to 1.5 units of random offset on the player
            // team. ignoreTeamMemberLimit keeps the spawn from being refused by the team member
            // limit.
            MasterSummon summon = new MasterSummon
            {
                masterPrefab = droneMasterPrefab,
                position = transform.position + (Vector3.up * 2.4f) + UnityEngine.Random.insideUnitSphere * 1.5f,
                rotation = Quaternion.identity,
                summonerBodyObject = gameObject,
                teamIndexOverride = TeamIndex.Player,
                ignoreTeamMemberLimit = true
            };

            CharacterMaster droneMaster = summon.Perform();
            if (droneMaster != null)
            {
                // Removing the master when its body dies keeps dead drones from lingering and lets
                // the pruning step above drop them.
                droneMaster.destroyOnBodyDeath = true;
                // The marker goes on both the master and the body, with a check each time so a
                // second copy is never added.
                if (droneMaster.gameObject.GetComponent<SpawnedByDroneStationMarker>() == null)
                {
                    droneMaster.gameObject.AddComponent<SpawnedByDroneStationMarker>();
                }
                
                spawnedDrones.Add(droneMaster);

                CharacterBody droneBody = droneMaster.GetBody();
                if (droneBody != null)
                {
                    if (droneBody.gameObject.GetComponent<SpawnedByDroneStationMarker>() == null)
                    {
                        droneBody.gameObject.AddComponent<SpawnedByDroneStationMarker>();
                    }

                    // The body's death state is replaced with GenericCharacterDeath.
                    if (droneBody.TryGetComponent(out CharacterDeathBehavior droneDeath))
                    {
                        droneDeath.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
                    }

                    // Level scaling is zeroed so the station level alone sets drone stats. For
                    // example, at level 2 a drone has DroneMaxHealth + 25 health and 16 damage.
                    droneBody.baseMaxHealth = BaseDefensePlugin.DroneMaxHealth.Value + ((UpgradeLevel - 1) * 25.0f);
                    droneBody.levelMaxHealth = 0f;
                    droneBody.baseDamage = 12.0f + ((UpgradeLevel - 1) * 4.0f);
                    droneBody.levelDamage = 0f;
                    droneBody.RecalculateStats();
                    // RecalculateStats must run first so maxHealth reflects the new base values.
                    // Health is then filled so the drone starts at full health.
                    droneBody.healthComponent.health = droneBody.maxHealth;
                }
            }
        }

        private void DistributeGeneratorGold()
        {
            // The Max floor keeps each payout at least 1 even if the config is zero or negative.
            // For example, 5 at level 2 pays 8 gold every 2 s.
            uint goldAmount = (uint)Mathf.Max(1, BaseDefensePlugin.MoneyGenTickAmount.Value + ((UpgradeLevel - 1) * 3));
            float sqrRange = 64f;

            foreach (var controller in PlayerCharacterMasterController.instances)
            {
                if (controller != null && controller.master != null && controller.master.hasBody)
                {
                    CharacterBody playerBody = controller.master.GetBody();
                    if (playerBody != null && playerBody.healthComponent != null && playerBody.healthComponent.alive)
                    {
                        float sqrDist = (playerBody.corePosition - transform.position).sqrMagnitude;
                        // The comparison is against the squared distance, so a player collects
                        // gold only within 8 units of the generator.
                        if (sqrDist <= sqrRange)
                        {
                            controller.master.GiveMoney(goldAmount);
                            // Each payout is also recorded with the manager when one exists, using
                            // the same amount cast back to int.
                            BaseDefenseManager.Instance?.RecordPlayerMoneyEarned(controller.master, (int)goldAmount);
                        }
                    }
                }
            }
        }

        private void PulseHealPlayersOnly()
        {
            float range = 12f;
            // The per-second rate is halved because this runs every 0.5 s. For example, 0.05 at
            // level 1 heals 2.5% of max health per pulse.
            float healFraction = (BaseDefensePlugin.HealStationPercentPerSec.Value + ((UpgradeLevel - 1) * 0.015f)) * 0.5f;

            foreach (var controller in PlayerCharacterMasterController.instances)
            {
                if (controller != null && controller.master != null && controller.master.hasBody)
                {
                    CharacterBody playerBody = controller.master.GetBody();
                    if (playerBody != null && playerBody.healthComponent != null && playerBody.healthComponent.alive)
                    {
                        float sqrDist = (playerBody.corePosition - transform.position).sqrMagnitude;
                        // Only living players within 12 units are healed, compared by squared
                        // distance (144).
                        if (sqrDist <= range * range)
                        {
                            playerBody.healthComponent.HealFraction(healFraction, default);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs every 1 s, so the per-second repair rate is applied unchanged each pulse. It heals
        /// other living, damaged structures within 14.
        /// </summary>
        private void PulseRepairStructuresOnly()
        {
            if (BaseDefenseManager.Instance == null)
            {
                return;
            }

            float range = 14f;
            float healFraction = BaseDefensePlugin.RepairStationPercentPerSec.Value + ((UpgradeLevel - 1) * 0.010f);

            // The flag is raised around the loop and cleared in finally, so it can never stay set
            // if a heal throws.
            AllowStructureHeal = true;
            try
            {
                foreach (BuildableStructure buildable in BaseDefenseManager.Instance.ActiveStructures)
                {
                    // The station skips itself and the energy core, and skips structures already
                    // at full health before the range check.
                    if (buildable == null || buildable == this || buildable.IsEnergyCore) continue;
                    if (buildable.Body == null) continue;
                    HealthComponent hpComponent = buildable.Body.healthComponent;
                    if (hpComponent == null || !hpComponent.alive || hpComponent.health >= hpComponent.fullHealth) continue;

                    float sqrDist = (buildable.Body.corePosition - transform.position).sqrMagnitude;
                    if (sqrDist <= range * range)
                    {
                        hpComponent.HealFraction(healFraction, default);
                    }
                }
            }
            finally
            {
                AllowStructureHeal = false;
            }
        }
    }
}
