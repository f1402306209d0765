/*
 * Runs a server-side wave-defense match around a summoned energy core. Start waits 2.5 s, then
 * silences the game's own combat directors, finds a central ground point, spawns the core there
 * and rings the players around it. WaveLoopCoroutine then alternates between a preparation phase,
 * which waits for TriggerStartNextWave, and a combat phase, which rolls a mutator and enemy
 * archetypes, summons the enemies on a ring around the center and waits until the tracked enemy
 * list is empty before paying money and dropping items. FixedUpdate refreshes the last-five
 * highlight and pushes HUD state to the static ClientHudState and to clients every 0.2 s. The
 * global death hook ends the match when the core dies, counts player deaths and kills, pays kill
 * bounties and schedules respawns, and per-player statistics keyed by master net id are sent out
 * when the match ends.
 */
using System.Collections;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;

namespace RoR2BaseDefense
{
    /// <summary>
    /// Nearly all logic runs only while NetworkServer.active; Awake and OnDestroy run everywhere,
    /// and each public entry point checks the server flag itself.
    /// </summary>
    public class BaseDefenseManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only when it still points at this object, so
        /// a newer manager that has already taken the slot keeps it.
        /// </summary>
        public static BaseDefenseManager Instance { get; private set; }

        /// <summary>
        /// Null until SpawnEnergyCore succeeds. The pulse, HUD values, between-wave healing, drop
        /// positions and the loss check all test this reference before using it.
        /// </summary>
        public GameObject EnergyCoreBodyObject { get; private set; }
        /// <summary>
        /// Added to the core body in SpawnEnergyCore; BroadcastHudState reads the current and
        /// maximum shield, recharge timer and broken flag from it.
        /// </summary>
        public CoreShieldController CoreShield { get; private set; }

        /// <summary>
        /// Incremented only when a wave actually starts, so during a preparation phase it still
        /// holds the number of the last wave, and 0 before the first.
        /// </summary>
        public int CurrentWave = 0;
        /// <summary>
        /// This class only reads the list, in FindNearestStructure, and skips null, core and dead
        /// entries there.
        /// </summary>
        public List<BuildableStructure> ActiveStructures = new List<BuildableStructure>();

        /// <summary>
        /// True from the moment a manual start is consumed until the tracked enemy list empties;
        /// TriggerStartNextWave refuses to latch while it is true.
        /// </summary>
        public bool IsWaveActive = false;
        /// <summary>
        /// Read from config on every access, so the loop condition and HUD always use the current
        /// setting.
        /// </summary>
        public int MaxWaves => BaseDefensePlugin.MaxWavesToWin.Value;
        /// <summary>
        /// Set once, either on core death or after the last wave; after that the coroutines stop,
        /// the death hook ignores events and public actions return early.
        /// </summary>
        public bool IsMatchEnded = false;

        /// <summary>
        /// Seconds of cooldown after a pulse; the timer below counts down to 0 in FixedUpdate, and
        /// a pulse is only allowed at exactly 0.
        /// </summary>
        public const float CorePulseCooldownDuration = 90f;
        public float CorePulseCooldownTimer = 0f;

        /// <summary>
        /// Latch written by TriggerStartNextWave and polled by WaveLoopCoroutine, which clears it
        /// at the start of every preparation phase so an earlier press cannot skip one.
        /// </summary>
        private bool manualWaveStartTriggered = false;
        /// <summary>
        /// Starts true so the HUD shows the waiting state before the wave loop begins.
        /// </summary>
        public bool WaitingForManualStart = true;

        /// <summary>
        /// Masters summoned for the current wave. Entries are pruned when dead or bodiless; an
        /// empty list is what ends the combat phase.
        /// </summary>
        private List<CharacterMaster> aliveWaveEnemies = new List<CharacterMaster>();
        /// <summary>
        /// Tracks whether the last-five highlight is on, so the chat announcement is sent once per
        /// highlight period instead of every tick.
        /// </summary>
        private bool lastFiveHighlightActive = false;
        /// <summary>
        /// True while SpawnWaveEnemiesCoroutine is still summoning, which keeps the first few
        /// spawned enemies from counting as the last five.
        /// </summary>
        private bool waveSpawnInProgress = false;

        /// <summary>
        /// Created lazily by GetOrCreateStats; keyed by the master's network id rather than the
        /// master reference.
        /// </summary>
        private Dictionary<NetworkInstanceId, PlayerMatchStats> playerStats = new Dictionary<NetworkInstanceId, PlayerMatchStats>();
        /// <summary>
        /// Holds players whose respawn countdown is running, so a second death report during the
        /// countdown does not start another coroutine.
        /// </summary>
        private HashSet<NetworkInstanceId> currentlyRespawningPlayers = new HashSet<NetworkInstanceId>();
        /// <summary>
        /// Stays Vector3.zero until Start computes it; enemy spawn ring, respawn area and fallback
        /// drop position all use it.
        /// </summary>
        private Vector3 mapCenterPosition = Vector3.zero;

        /// <summary>
        /// Bodies that have already had a position indicator requested; cleared when the highlight
        /// turns off, so a later highlight period requests again.
        /// </summary>
        private HashSet<CharacterBody> serverWallhackIndicatedBodies = new HashSet<CharacterBody>();
        /// <summary>
        /// Starts at 0, so the first server FixedUpdate runs the periodic work at once; afterwards
        /// it is reset to 0.2 s each time it runs out.
        /// </summary>
        private float hudSyncTimer = 0f;

        /// <summary>
        /// Rolled at the start of each wave's spawning and reset to None at the start and end of
        /// every preparation phase.
        /// </summary>
        public WaveMutatorType ActiveWaveMutator = WaveMutatorType.None;

        /// <summary>
        /// Runs on server and clients alike, wiping static HUD state so values from a previous
        /// match are not shown before the first sync arrives.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            GameOverStatsUI.ResetState();
            ClientHudState.HighlightedEnemyBodyNetIds.Clear();
            ClientHudState.ActiveMutator = WaveMutatorType.None;
            ClientHudState.CorePulseCooldownTimer = 0f;
        }

        /// <summary>
        /// Removing the handler is harmless on clients, where Start never added it; without it the
        /// static event would keep calling a destroyed manager.
        /// </summary>
        private void OnDestroy()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeathGlobal;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Clients leave at once; everything below runs only on the server and only once.
        /// </summary>
        private IEnumerator Start()
        {
            if (!NetworkServer.active) yield break;

            // Setup happens 2.5 s after start; players whose body does not exist at that moment
            // still get starting money but are not moved.
            yield return new WaitForSeconds(2.5f);

            // Sends a snapshot of the current config to clients before anything else is set up.
            NetSyncLobbyConfig.CreateFromCurrentConfig().Send(NetworkDestination.Clients);

            DisableVanillaDirectors();

            // The center must be known before the core spawn, the teleport and any enemy spawn,
            // all of which place things relative to it.
            mapCenterPosition = FindPlayableMapCenter();

            SpawnEnergyCore(mapCenterPosition);
            TeleportPlayersAroundCore(mapCenterPosition);

            // Subscribed only after the core exists, so the loss check always has
            // EnergyCoreBodyObject to compare against.
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeathGlobal;

            // The wave loop is started last, once core, players and death hook are in place.
            StartCoroutine(WaveLoopCoroutine());
        }

        private void FixedUpdate()
        {
            // Timers and syncing are server-only; clients only receive the results.
            if (!NetworkServer.active) return;

            // Counts down in fixed steps and clamps at 0, e.g. 0.01 s left with a 0.02 s step
            // gives 0, which is the value ServerTriggerCorePulse requires.
            if (CorePulseCooldownTimer > 0f)
            {
                CorePulseCooldownTimer = Mathf.Max(0f, CorePulseCooldownTimer - Time.fixedDeltaTime);
            }

            hudSyncTimer -= Time.fixedDeltaTime;
            // Runs five times per second of fixed time. Directors are disabled again each time so
            // any created after Start are caught, and the highlight is refreshed before the
            // broadcast so the alive count sent matches the pruned list.
            if (hudSyncTimer <= 0f)
            {
                hudSyncTimer = 0.2f;
                DisableVanillaDirectors();
                CheckAndUpdateLastFiveEnemiesHighlight();
                BroadcastHudState();
            }
        }

        /// <summary>
        /// Once a wave has finished spawning and is down to 1–5 living enemies, their body net ids
        /// are sent to all clients and each body gets a position indicator. The indicator is
        /// requested once per body; the set is cleared when the highlight ends.
        /// </summary>
        private void CheckAndUpdateLastFiveEnemiesHighlight()
        {
            // Dead, bodiless and destroyed masters are pruned first, so the count below only
            // includes living enemies.
            aliveWaveEnemies.RemoveAll(m => m == null || !m.hasBody || m.GetBody().healthComponent == null || !m.GetBody().healthComponent.alive);

            // A count of 0 does not trigger the highlight, so an emptied wave goes to the clearing
            // branch. While enemies are still spawning, the first few are not the last five.
            bool triggerHighlight = IsWaveActive && !waveSpawnInProgress && aliveWaveEnemies.Count > 0 && aliveWaveEnemies.Count <= 5;

            if (triggerHighlight)
            {
                // The full id list is rebuilt every run and sent whole, so clients replace their
                // set rather than patching it.
                List<NetworkInstanceId> bodyNetIds = new List<NetworkInstanceId>();
                foreach (var enemy in aliveWaveEnemies)
                {
                    CharacterBody body = enemy.GetBody();
                    if (body == null) continue;

                    // A body without a NetworkIdentity still gets its indicator but cannot be
                    // named to clients.
                    if (body.TryGetComponent(out NetworkIdentity identity))
                    {
                        bodyNetIds.Add(identity.netId);
                    }

                    // The set ensures the indicator is requested only once per body during a
                    // highlight period, even though this runs every 0.2 s.
                    if (!serverWallhackIndicatedBodies.Contains(body) && body.teamComponent != null)
                    {
                        serverWallhackIndicatedBodies.Add(body);
                        body.teamComponent.RequestDefaultIndicator(LegacyResourcesAPI.Load<GameObject>("Prefabs/PositionIndicators/PoiPositionIndicator"));
                    }
                }

                // The announcement goes out only on the switch from off to on, using the count at
                // that moment.
                if (!lastFiveHighlightActive)
                {
                    lastFiveHighlightActive = true;
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                    {
                        baseToken = $"<color=#FF5555>[СКАНЕР ЯДРА] Осталось всего {aliveWaveEnemies.Count} врагов! Последние цели подсвечены сквозь стены!</color>"
                    });
                }

                // The server applies the list to its own HUD state as well as sending it, so a
                // hosting player sees it too.
                ClientHudState.ApplyHighlightedEnemies(bodyNetIds);
                new NetSyncHighlightedEnemies(bodyNetIds).Send(NetworkDestination.Clients);
            }
            else
            {
                // Clearing is only sent when a highlight was on or the local set is non-empty, so
                // idle ticks send nothing.
                if (lastFiveHighlightActive || ClientHudState.HighlightedEnemyBodyNetIds.Count > 0)
                {
                    lastFiveHighlightActive = false;
                    serverWallhackIndicatedBodies.Clear();
                    ClientHudState.ApplyHighlightedEnemies(new List<NetworkInstanceId>());
                    new NetSyncHighlightedEnemies(new List<NetworkInstanceId>()).Send(NetworkDestination.Clients);
                }
            }
        }

        public void ServerTriggerCorePulse()
        {
            // No-op on clients, after the match ends, without a core, or while the cooldown is
            // still running.
            if (!NetworkServer.active || IsMatchEnded || EnergyCoreBodyObject == null) return;
            if (CorePulseCooldownTimer > 0f) return;

            // The 90 s cooldown starts here; the HUD broadcast at the end of this method sends the
            // full value right away.
            CorePulseCooldownTimer = CorePulseCooldownDuration;
            // The pulse origin is 1.6 m above the core's transform position; all distances and
            // knockback directions are measured from it.
            Vector3 corePos = EnergyCoreBodyObject.transform.position + Vector3.up * 1.6f;
            float explosionRadius = 40f;

            // The pulse visual is spawned on the server and sent to clients separately, alongside
            // the networked explosion effect below.
            CorePulseVisualEffect.SpawnPulseVisual(corePos, explosionRadius);
            new NetSyncCorePulseEffect(corePos, explosionRadius).Send(NetworkDestination.Clients);

            GameObject explosionVfx = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFX");
            if (explosionVfx != null)
            {
                EffectManager.SpawnEffect(explosionVfx, new EffectData { origin = corePos, scale = 6f }, true);
            }

            // Finds hurt boxes of teams hostile to the player team within 40 m of the origin,
            // ignoring line of sight, nearest first.
            BullseyeSearch search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(TeamIndex.Player),
                searchOrigin = corePos,
                maxDistanceFilter = explosionRadius,
                filterByLoS = false,
                sortMode = BullseyeSearch.SortMode.Distance
            };
            search.RefreshCandidates();

            // One health component can own several hurt boxes; the set makes each target take
            // damage and count once.
            HashSet<HealthComponent> hitSet = new HashSet<HealthComponent>();
            int hitCount = 0;

            foreach (var hurtBox in search.GetResults())
            {
                if (hurtBox == null || hurtBox.healthComponent == null || !hurtBox.healthComponent.alive) continue;
                if (hitSet.Contains(hurtBox.healthComponent)) continue;

                hitSet.Add(hurtBox.healthComponent);
                CharacterBody victimBody = hurtBox.healthComponent.body;
                Vector3 victimPos = victimBody != null ? victimBody.corePosition : hurtBox.transform.position;

                // Knockback is horizontal; a victim within 0.1 m of the origin (squared length
                // under 0.01) gets the forward direction instead of a zero vector.
                Vector3 knockbackDir = victimPos - corePos;
                knockbackDir.y = 0f;
                if (knockbackDir.sqrMagnitude < 0.01f) knockbackDir = Vector3.forward;
                knockbackDir.Normalize();

                // A unit horizontal direction plus 0.35 up, renormalized and scaled to 1600: for a
                // victim due east, (1, 0.35, 0) has length about 1.06, giving roughly (1511, 529,
                // 0).
                Vector3 totalKnockbackForce = (knockbackDir + Vector3.up * 0.35f).normalized * 1600f;

                // Flat 30 damage credited to the core, with a 1 s stun and proc coefficient 0, so
                // it triggers no on-hit proc chains.
                DamageInfo damageInfo = new DamageInfo
                {
                    attacker = EnergyCoreBodyObject,
                    inflictor = EnergyCoreBodyObject,
                    damage = 30f,
                    force = totalKnockbackForce,
                    position = victimPos,
                    crit = false,
                    damageColorIndex = DamageColorIndex.Bleed,
                    damageType = DamageType.Stun1s,
                    procCoefficient = 0f
                };

                hurtBox.healthComponent.TakeDamage(damageInfo);

                // After the damage, motor-driven bodies are briefly ungrounded and their velocity
                // replaced with 16 outward plus 7.5 up; rigidbody bodies instead receive a
                // velocity change of 14 outward plus 6 up.
                if (victimBody != null && victimBody.characterMotor != null)
                {
                    victimBody.characterMotor.Motor.ForceUnground(0.1f);
                    victimBody.characterMotor.velocity = knockbackDir * 16f + Vector3.up * 7.5f;
                }
                else if (victimBody != null && victimBody.rigidbody != null)
                {
                    victimBody.rigidbody.AddForce(knockbackDir * 14f + Vector3.up * 6f, ForceMode.VelocityChange);
                }
                // Counts distinct living targets handled, which the chat message reports.
                hitCount++;
            }

            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color=#33EEFF>[ИМПУЛЬС ЯДРА] Выпущена энергетическая волна (40м)! Отброшено и поражено врагов: <b>{hitCount}</b> (30 ед. урона)!</color>"
            });
            // Broadcast immediately so the new cooldown reaches the HUD without waiting for the
            // next 0.2 s tick.
            BroadcastHudState();
        }

        /// <summary>
        /// Returns null only for a null master; otherwise reads the master's NetworkIdentity id and
        /// creates a zeroed entry the first time it is seen.
        /// </summary>
        private PlayerMatchStats GetOrCreateStats(CharacterMaster master)
        {
            if (master == null) return null;
            NetworkInstanceId netId = master.GetComponent<NetworkIdentity>().netId;
            if (!playerStats.TryGetValue(netId, out PlayerMatchStats stat))
            {
                stat = new PlayerMatchStats();
                playerStats[netId] = stat;
            }
            return stat;
        }

        /// <summary>
        /// Each Record method adds to the caller's entry and silently does nothing for a null
        /// master.
        /// </summary>
        public void RecordPlayerDamage(CharacterMaster playerMaster, float dmg)
        {
            var stat = GetOrCreateStats(playerMaster);
            if (stat != null) stat.DamageDealt += dmg;
        }

        public void RecordStructureBuilt(CharacterMaster playerMaster)
        {
            var stat = GetOrCreateStats(playerMaster);
            if (stat != null) stat.StructuresBuilt++;
        }

        public void RecordStructureDemolished(CharacterMaster playerMaster)
        {
            var stat = GetOrCreateStats(playerMaster);
            if (stat != null) stat.StructuresDemolished++;
        }

        public void RecordPlayerMoneyEarned(CharacterMaster playerMaster, int amount)
        {
            var stat = GetOrCreateStats(playerMaster);
            if (stat != null) stat.TotalMoneyEarned += amount;
        }

        /// <summary>
        /// Only latches during a preparation phase; WaveLoopCoroutine sees the flag on its next
        /// frame and starts the wave.
        /// </summary>
        public void TriggerStartNextWave()
        {
            if (!NetworkServer.active || IsMatchEnded) return;
            if (WaitingForManualStart && !IsWaveActive)
            {
                manualWaveStartTriggered = true;
            }
        }

        /// <summary>
        /// Server-only; clears the game-over display state on this machine, then asks the run to
        /// advance to the scene def most recently loaded.
        /// </summary>
        public void ServerRestartMatch()
        {
            if (!NetworkServer.active) return;
            GameOverStatsUI.ResetState();
            if (Run.instance != null && SceneCatalog.mostRecentSceneDef != null)
            {
                Run.instance.AdvanceStage(SceneCatalog.mostRecentSceneDef);
            }
        }

        private void BroadcastHudState()
        {
            // Defaults come from config, so with no core the HUD shows 0 health and shield against
            // the configured maximums.
            float currentCoreHp = 0f;
            float maxCoreHp = BaseDefensePlugin.CoreBaseHealth.Value;
            float currentCoreShield = 0f;
            float maxCoreShield = BaseDefensePlugin.CoreBaseShield.Value;
            float currentRechargeTimer = 0f;
            bool isShieldBroken = false;

            // Live values replace the defaults only for the parts that exist: health needs a
            // HealthComponent, shield needs CoreShield.
            if (EnergyCoreBodyObject != null)
            {
                HealthComponent ch = EnergyCoreBodyObject.GetComponent<HealthComponent>();
                if (ch != null)
                {
                    currentCoreHp = ch.health;
                    maxCoreHp = ch.fullHealth;
                }
                if (CoreShield != null)
                {
                    currentCoreShield = CoreShield.CurrentCustomShield;
                    maxCoreShield = CoreShield.MaxCustomShield;
                    currentRechargeTimer = CoreShield.RechargeTimer;
                    isShieldBroken = CoreShield.IsBroken;
                }
            }

            // The server writes the same values into its own static HUD state so a hosting player
            // sees them without a network round trip.
            ClientHudState.CurrentWave = CurrentWave;
            ClientHudState.MaxWaves = MaxWaves;
            ClientHudState.AliveEnemiesCount = aliveWaveEnemies.Count;
            ClientHudState.IsWaveActive = IsWaveActive;
            ClientHudState.WaitingForManualStart = WaitingForManualStart;
            ClientHudState.CoreHealth = currentCoreHp;
            ClientHudState.CoreMaxHealth = maxCoreHp;
            ClientHudState.CoreShield = currentCoreShield;
            ClientHudState.CoreMaxShield = maxCoreShield;
            ClientHudState.ShieldRechargeTimer = currentRechargeTimer;
            ClientHudState.IsShieldBroken = isShieldBroken;
            ClientHudState.ActiveMutator = ActiveWaveMutator;
            ClientHudState.CorePulseCooldownTimer = CorePulseCooldownTimer;

            // The message carries the same values as above; the mutator travels as its integer
            // value.
            new NetSyncCoreAndWaveState
            {
                CurrentWave = CurrentWave,
                MaxWaves = MaxWaves,
                AliveEnemiesCount = aliveWaveEnemies.Count,
                IsWaveActive = IsWaveActive,
                WaitingForManualStart = WaitingForManualStart,
                CoreHealth = currentCoreHp,
                CoreMaxHealth = maxCoreHp,
                CoreShield = currentCoreShield,
                CoreMaxShield = maxCoreShield,
                ShieldRechargeTimer = currentRechargeTimer,
                IsShieldBroken = isShieldBroken,
                ActiveMutatorInt = (int)ActiveWaveMutator,
                CorePulseCooldownTimer = CorePulseCooldownTimer
            }.Send(NetworkDestination.Clients);
        }

        /// <summary>
        /// Iterates a copy of instancesList, so changes to the list while directors are disabled do
        /// not disturb the loop; credit is zeroed as well as the component disabled.
        /// </summary>
        private void DisableVanillaDirectors()
        {
            List<CombatDirector> dirs = new List<CombatDirector>(CombatDirector.instancesList);
            foreach (var dir in dirs)
            {
                if (dir != null)
                {
                    dir.monsterCredit = 0f;
                    dir.enabled = false;
                }
            }
        }

        /// <summary>
        /// Averages every ground node, snaps the average to the nearest node usable by the Golem
        /// hull, then casts down to world geometry. Example: nodes at (0,0,0), (10,0,0) and
        /// (20,10,0) average to (10,3.3,0); the nearest node (10,0,0) is the start of a ray from
        /// (10,8,0) down 30 m.
        /// </summary>
        private Vector3 FindPlayableMapCenter()
        {
            Navigation.NodeGraph graph = SceneInfo.instance != null ? SceneInfo.instance.groundNodes : null;
            if (graph != null && graph.GetNodeCount() > 0)
            {
                int count = graph.GetNodeCount();
                Vector3 sum = Vector3.zero;
                for (int i = 0; i < count; i++)
                {
                    graph.GetNodePosition(new Navigation.NodeGraph.NodeIndex(i), out Vector3 p);
                    sum += p;
                }
                Vector3 averageCenter = sum / count;
                Navigation.NodeGraph.NodeIndex closest = graph.FindClosestNode(averageCenter, HullClassification.Golem);
                // If the ray misses, the node position itself is used; with no node graph, no
                // nodes, or no valid closest node, the result is the world origin.
                if (graph.GetNodePosition(closest, out Vector3 cp))
                {
                    if (Physics.Raycast(cp + Vector3.up * 8f, Vector3.down, out RaycastHit rh, 30f, LayerIndex.world.mask))
                        return rh.point;
                    return cp;
                }
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Summons a turret master on the player team as the core, bypassing the team member limit;
        /// nothing is set up if the summon or its body is missing.
        /// </summary>
        private void SpawnEnergyCore(Vector3 position)
        {
            GameObject masterPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/EngiTurretMaster.prefab").WaitForCompletion();
            CharacterMaster coreMaster = new MasterSummon
            {
                masterPrefab = masterPrefab,
                position = position,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Player,
                ignoreTeamMemberLimit = true
            }.Perform();

            if (coreMaster != null)
            {
                CharacterBody body = coreMaster.GetBody();
                if (body != null)
                {
                    EnergyCoreBodyObject = body.gameObject;
                    body.baseNameToken = "ЭНЕРГЕТИЧЕСКОЕ ЯДРО";
                    // Health comes from config with no level growth, no regeneration and a flat 15
                    // armor, so the core does not scale with run level.
                    body.baseMaxHealth = BaseDefensePlugin.CoreBaseHealth.Value;
                    body.levelMaxHealth = 0f;
                    body.baseRegen = 0f;
                    body.levelRegen = 0f;
                    body.baseArmor = 15f;
                    body.levelArmor = 0f;

                    // Stats are recalculated before health is set, so the core starts at the new
                    // maximum rather than the prefab's.
                    body.RecalculateStats();
                    body.healthComponent.health = body.maxHealth;

                    CoreShield = body.gameObject.AddComponent<CoreShieldController>();
                    CoreShield.Init(BaseDefensePlugin.CoreBaseShield.Value, BaseDefensePlugin.CoreShieldRechargeDelay.Value);

                    // The core is tagged as a structure with IsEnergyCore set, which
                    // FindNearestStructure uses to skip it.
                    BuildableStructure structure = body.gameObject.AddComponent<BuildableStructure>();
                    structure.IsEnergyCore = true;
                    structure.OriginalCost = 200;
                    structure.Body = body;
                    structure.UpgradeLevel = 1;

                    // The turret's own mechanics and mesh are stripped before the core visuals are
                    // applied to the same object.
                    VanillaVisualBuilder.StripTurretMechanicsAndHideMesh(body.gameObject, disableVanillaGun: true);
                    VanillaVisualBuilder.ApplyEnergyCoreVisuals(body.gameObject);

                    // The metadata message is only sent when the body has a network id for clients
                    // to match it against.
                    NetworkIdentity id = body.GetComponent<NetworkIdentity>();
                    if (id != null)
                    {
                        new NetSyncStructureMetadata(id.netId, NetworkInstanceId.Invalid, BuildableId.LightBarricade, 200, position, Quaternion.identity, true).Send(NetworkDestination.Clients);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites each player's money with the starting amount and records that amount as
        /// earned. Bodies are placed on a 6.5 m circle, 2 m above the center, at even angles: with
        /// 4 players, 0°, 90°, 180° and 270°.
        /// </summary>
        private void TeleportPlayersAroundCore(Vector3 center)
        {
            int totalPlayers = PlayerCharacterMasterController.instances.Count;
            int playerIndex = 0;
            foreach (var pComp in PlayerCharacterMasterController.instances)
            {
                if (pComp.master != null)
                {
                    pComp.master.money = (uint)BaseDefensePlugin.StartingMoney.Value;
                    RecordPlayerMoneyEarned(pComp.master, BaseDefensePlugin.StartingMoney.Value);

                    CharacterBody pb = pComp.master.GetBody();
                    if (pb != null)
                    {
                        // The spacing divides by every controller, but playerIndex only advances
                        // for players that have a body, so a bodiless player leaves an unused slot
                        // at the end.
                        float rad = (playerIndex * (360f / Mathf.Max(1, totalPlayers))) * Mathf.Deg2Rad;
                        Vector3 targetPos = center + new Vector3(Mathf.Cos(rad) * 6.5f, 2.0f, Mathf.Sin(rad) * 6.5f);
                        TeleportHelper.TeleportBody(pb, targetPos);
                        playerIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// Repeats preparation and combat phases until CurrentWave reaches MaxWaves; a MaxWaves of
        /// 0 or less skips the loop and declares victory at once.
        /// </summary>
        private IEnumerator WaveLoopCoroutine()
        {
            while (CurrentWave < MaxWaves && !IsMatchEnded)
            {
                // Each preparation phase resets the wave flags and the latch, and the highlight
                // call clears anything left from the previous wave.
                IsWaveActive = false;
                WaitingForManualStart = true;
                manualWaveStartTriggered = false;
                ActiveWaveMutator = WaveMutatorType.None;

                CheckAndUpdateLastFiveEnemiesHighlight();

                int nextWaveNum = CurrentWave + 1;
                // Warns in advance when the coming wave is a multiple of 10, which is when a
                // Destroyer is added.
                string bossWarning = (nextWaveNum % 10 == 0) ? " <color=#FF3333><b>[ВНИМАНИЕ: СЛЕДУЮЩАЯ ВОЛНА — БОСС «УНИЧТОЖИТЕЛЬ»!]</b></color>" : "";

                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = $"<color=#FFEE44>[ФАЗА ПОДГОТОВКИ] Постройте/почините оборону [{BaseDefensePlugin.ToggleBuildMenuKey.Value}] и прокачайте постройки [{BaseDefensePlugin.UpgradeStructureKey.Value}]! Нажмите [{BaseDefensePlugin.StartNextWaveKey.Value}] для старта Волны {nextWaveNum}/{MaxWaves}.{bossWarning}</color>"
                });

                // Polls the latch once per frame; a match ending during the wait leaves the
                // coroutine.
                while (!manualWaveStartTriggered && !IsMatchEnded)
                {
                    yield return null;
                }

                if (IsMatchEnded) yield break;

                WaitingForManualStart = false;
                // The wave number is raised before healing, so HealCoreBetweenWaves sees 1 for the
                // first wave and skips it.
                CurrentWave++;
                IsWaveActive = true;

                HealCoreBetweenWaves();

                // The flag brackets the whole spawn coroutine so the highlight cannot trigger
                // while enemies are still being added.
                waveSpawnInProgress = true;
                yield return StartCoroutine(SpawnWaveEnemiesCoroutine(CurrentWave));
                waveSpawnInProgress = false;

                // Polls every 0.5 s; the wave ends only when every tracked master is gone or dead.
                while (aliveWaveEnemies.Count > 0 && !IsMatchEnded)
                {
                    aliveWaveEnemies.RemoveAll(m => m == null || !m.hasBody || !m.GetBody().healthComponent.alive);
                    yield return new WaitForSeconds(0.5f);
                }

                if (IsMatchEnded) yield break;

                // Rewards come after the highlight is cleared and the mutator reset.
                IsWaveActive = false;
                ActiveWaveMutator = WaveMutatorType.None;
                CheckAndUpdateLastFiveEnemiesHighlight();

                RewardPlayersAfterWave(CurrentWave);
                SpawnWaveItemDropsFromCore(CurrentWave);
            }

            // Reached only when the loop ran out of waves without a loss.
            if (!IsMatchEnded)
            {
                IsMatchEnded = true;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = $"<color=#00FF66>[ПОБЕДА!] Все {MaxWaves} волн успешно отражены! Энергетическое Ядро в безопасности!</color>"
                });
                BroadcastFinalStatsToAllPlayers(true);
            }
        }

        private void HealCoreBetweenWaves()
        {
            // Skips the first wave, missing cores and a fraction of 0 or less; the fraction is of
            // full health.
            if (EnergyCoreBodyObject == null || CurrentWave <= 1) return;
            float healFraction = BaseDefensePlugin.CoreHealBetweenWavesFraction.Value;
            if (healFraction <= 0f) return;

            CharacterBody coreBody = EnergyCoreBodyObject.GetComponent<CharacterBody>();
            if (coreBody != null && coreBody.healthComponent != null)
            {
                // The static flag is raised only around this one heal call and lowered again right
                // after.
                BuildableStructure.AllowStructureHeal = true;
                coreBody.healthComponent.HealFraction(healFraction, default(ProcChainMask));
                BuildableStructure.AllowStructureHeal = false;
            }
        }

        private void RewardPlayersAfterWave(int clearedWave)
        {
            // Reward is the configured base plus 30 per cleared wave: with a base of 100, clearing
            // wave 4 pays 220 to each player.
            uint reward = (uint)(BaseDefensePlugin.BaseWaveMoneyReward.Value + (clearedWave * 30));
            foreach (var pController in PlayerCharacterMasterController.instances)
            {
                if (pController.master != null)
                {
                    pController.master.GiveMoney(reward);
                    RecordPlayerMoneyEarned(pController.master, (int)reward);
                }
            }
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color=#55FF55>[ВОЛНА {clearedWave} ЗАЧИЩЕНА!] Каждый игрок получил +{reward}$ и награду предметами у Ядра!</color>"
            });
        }

        /// <summary>
        /// Items per player: 1 for waves 1–5, 2 for waves 6–20, 3 after. With 3 players after wave
        /// 7, 6 items are launched 60° apart with up to 12° of jitter, 8.5 outward and 15 up.
        /// </summary>
        private void SpawnWaveItemDropsFromCore(int clearedWave)
        {
            if (!NetworkServer.active || Run.instance == null) return;

            int activePlayersCount = Mathf.Max(1, PlayerCharacterMasterController.instances.Count);
            int perPlayer = clearedWave <= 5 ? 1 : (clearedWave <= 20 ? 2 : 3);
            int totalItems = activePlayersCount * perPlayer;

            // Drops leave 3.6 m above the core, or above the map center when the core is gone.
            Vector3 coreDropPos = (EnergyCoreBodyObject != null)
                ? EnergyCoreBodyObject.transform.position + Vector3.up * 3.6f
                : mapCenterPosition + Vector3.up * 3.6f;

            for (int i = 0; i < totalItems; i++)
            {
                PickupIndex picked = RollRandomRunItem();
                // A roll that yields no pickup is skipped, while the chat message still reports
                // the planned total.
                if (picked == PickupIndex.none) continue;

                float rad = (i * (360f / Mathf.Max(1, totalItems)) + UnityEngine.Random.Range(-12f, 12f)) * Mathf.Deg2Rad;
                Vector3 force = new Vector3(Mathf.Cos(rad) * 8.5f, 15f, Mathf.Sin(rad) * 8.5f);

                PickupDropletController.CreatePickupDroplet(picked, coreDropPos, force);
            }

            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color=#55EEFF>[ЯДРО] Выброшено предметов: {totalItems} шт. (по {perPlayer} на каждого игрока)!</color>"
            });
        }

        /// <summary>
        /// Launches one boss-tier item per player, counting at least 1, from 4 m above the core,
        /// evenly spread with up to 10° of jitter.
        /// </summary>
        private void SpawnYellowBossDropsFromCore()
        {
            if (!NetworkServer.active || Run.instance == null) return;

            int activePlayersCount = Mathf.Max(1, PlayerCharacterMasterController.instances.Count);
            Vector3 coreDropPos = (EnergyCoreBodyObject != null)
                ? EnergyCoreBodyObject.transform.position + Vector3.up * 4.0f
                : mapCenterPosition + Vector3.up * 4.0f;

            for (int i = 0; i < activePlayersCount; i++)
            {
                PickupIndex yellowItem = RollGuaranteedYellowBossItem();
                if (yellowItem == PickupIndex.none) continue;

                float rad = (i * (360f / Mathf.Max(1, activePlayersCount)) + UnityEngine.Random.Range(-10f, 10f)) * Mathf.Deg2Rad;
                Vector3 force = new Vector3(Mathf.Cos(rad) * 9f, 17f, Mathf.Sin(rad) * 9f);

                PickupDropletController.CreatePickupDroplet(yellowItem, coreDropPos, force);
            }

            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color=#FFEE00>[НАГРАДА ЗА УНИЧТОЖИТЕЛЯ!] У Энергетического Ядра выброшено {activePlayersCount} шт. ЖЕЛТЫХ (Босс) предметов!</color>"
            });
        }

        /// <summary>
        /// Prefers the run's available boss drop list; otherwise picks from a fixed item list with
        /// null entries removed; if that is empty, falls back to an ordinary random item.
        /// </summary>
        private PickupIndex RollGuaranteedYellowBossItem()
        {
            if (Run.instance != null && Run.instance.availableBossDropList != null && Run.instance.availableBossDropList.Count > 0)
            {
                return Run.instance.availableBossDropList[UnityEngine.Random.Range(0, Run.instance.availableBossDropList.Count)];
            }

            List<ItemDef> fallbackList = new List<ItemDef>
            {
                RoR2Content.Items.Knurl,
                RoR2Content.Items.BeetleGland,
                RoR2Content.Items.TitanGoldDuringTP,
                RoR2Content.Items.SprintWisp,
                RoR2Content.Items.SiphonOnLowHealth,
                RoR2Content.Items.FireballsOnHit,
                RoR2Content.Items.LightningStrikeOnHit,
                RoR2Content.Items.NovaOnLowHealth
            };
            fallbackList.RemoveAll(item => item == null);

            if (fallbackList.Count > 0)
                return PickupCatalog.FindPickupIndex(fallbackList[UnityEngine.Random.Range(0, fallbackList.Count)].itemIndex);

            return RollRandomRunItem();
        }

        /// <summary>
        /// A single draw selects the tier: below 0.65 tier 1 (65%), below 0.93 tier 2 (28%),
        /// otherwise tier 3 (7%). An empty tier falls through the chain, e.g. r = 0.5 with tier 1
        /// empty lands in tier 2.
        /// </summary>
        private PickupIndex RollRandomRunItem()
        {
            if (Run.instance == null) return PickupIndex.none;

            List<PickupIndex> activePool = null;
            float r = UnityEngine.Random.value;

            if (r < 0.65f && Run.instance.availableTier1DropList != null && Run.instance.availableTier1DropList.Count > 0)
                activePool = Run.instance.availableTier1DropList;
            else if (r < 0.93f && Run.instance.availableTier2DropList != null && Run.instance.availableTier2DropList.Count > 0)
                activePool = Run.instance.availableTier2DropList;
            else if (Run.instance.availableTier3DropList != null && Run.instance.availableTier3DropList.Count > 0)
                activePool = Run.instance.availableTier3DropList;

            // If nothing was chosen, tier 1 is tried once more; an empty or missing tier 1 then
            // gives PickupIndex.none.
            if (activePool == null || activePool.Count == 0)
            {
                if (Run.instance.availableTier1DropList != null) activePool = Run.instance.availableTier1DropList;
            }

            if (activePool != null && activePool.Count > 0)
                return activePool[UnityEngine.Random.Range(0, activePool.Count)];

            return PickupIndex.none;
        }

        /// <summary>
        /// 20% chance of a mutator; the integer Range excludes its upper bound, so the result is 1,
        /// 2 or 3 with equal odds, cast to WaveMutatorType.
        /// </summary>
        private WaveMutatorType RollWaveMutator()
        {
            if (UnityEngine.Random.value <= 0.20f)
            {
                return (WaveMutatorType)UnityEngine.Random.Range(1, 4);
            }
            return WaveMutatorType.None;
        }

        /// <summary>
        /// Values outside the three mutators, None included, get the no-mutator text.
        /// </summary>
        public static string GetMutatorDisplayName(WaveMutatorType mutator)
        {
            switch (mutator)
            {
                case WaveMutatorType.AerialAssault: return "ВОЗДУШНЫЙ НАЛЁТ (Все враги летающие)";
                case WaveMutatorType.EliteVanguard: return "ЭЛИТНЫЙ АВАНГАРД (Врагов x0.5, ВСЕ Элитные)";
                case WaveMutatorType.Siege: return "ОСАДА (Количество Титанов x1.5)";
                default: return "Без мутатора";
            }
        }

        private IEnumerator SpawnWaveEnemiesCoroutine(int wave)
        {
            // The mutator is broadcast before any enemy spawns so the HUD shows it from the start
            // of the wave.
            ActiveWaveMutator = RollWaveMutator();
            BroadcastHudState();

            if (ActiveWaveMutator != WaveMutatorType.None)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = $"<color=#FF44FF>⚡ [МУТАТОР ВОЛНЫ АКТИВИРОВАН]: <b>{GetMutatorDisplayName(ActiveWaveMutator)}</b>!</color>"
                });
            }

            int playerCount = Mathf.Max(1, PlayerCharacterMasterController.instances.Count);
            // Rolls scale with wave and players: (10 + 5w) × (1 + 0.35 × (p − 1)). Wave 3 with 2
            // players gives 25 × 1.35 = 33.75, rounded to 34; Elite Vanguard halves that to 17,
            // never below 3.
            int spawnRollCount = Mathf.RoundToInt((10 + wave * 5) * (1f + (playerCount - 1) * 0.35f));
            if (ActiveWaveMutator == WaveMutatorType.EliteVanguard)
            {
                spawnRollCount = Mathf.Max(3, Mathf.RoundToInt(spawnRollCount * 0.5f));
            }

            List<EnemyArchetype> pendingSpawns = new List<EnemyArchetype>();
            // These counters only feed the composition message; Destroyer is counted separately
            // below.
            int countSwarm = 0, countBasic = 0, countDemo = 0, countTitan = 0, countDestroyer = 0;

            // Each roll is one archetype, not one enemy. A Swarm roll adds a group of 2–3 (1 under
            // Elite Vanguard), so the real total is usually higher.
            for (int i = 0; i < spawnRollCount; i++)
            {
                EnemyArchetype arch = ChooseWaveArchetype(wave);
                if (arch == EnemyArchetype.Swarm)
                {
                    // Range(2, 4) gives 2 or 3; halving under Elite Vanguard gives 1 in both
                    // cases.
                    int groupSize = UnityEngine.Random.Range(2, 4);
                    if (ActiveWaveMutator == WaveMutatorType.EliteVanguard) groupSize = Mathf.Max(1, groupSize / 2);

                    for (int s = 0; s < groupSize; s++)
                    {
                        pendingSpawns.Add(EnemyArchetype.Swarm);
                        countSwarm++;
                    }
                }
                else
                {
                    pendingSpawns.Add(arch);
                    if (arch == EnemyArchetype.Basic) countBasic++;
                    else if (arch == EnemyArchetype.Demolition) countDemo++;
                    else if (arch == EnemyArchetype.Titan) countTitan++;
                }
            }

            // Siege adds titans at the end of the list: 0 rolled counts as 2, targeting 3 and
            // adding 1; 4 rolled targets 6 and adds 2; at least 1 is always added.
            if (ActiveWaveMutator == WaveMutatorType.Siege)
            {
                int baseTitans = countTitan == 0 ? 2 : countTitan;
                int targetTitans = Mathf.CeilToInt(baseTitans * 1.5f);
                int extraToAdd = Mathf.Max(1, targetTitans - baseTitans);
                for (int e = 0; e < extraToAdd; e++)
                {
                    pendingSpawns.Add(EnemyArchetype.Titan);
                    countTitan++;
                }
            }

            // Every tenth wave appends one Destroyer, so it spawns after all other enemies.
            if (wave % 10 == 0)
            {
                pendingSpawns.Add(EnemyArchetype.Destroyer);
                countDestroyer = 1;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = $"<color=#FF2222>⚠ [ВНИМАНИЕ! БОСС-ВОЛНА {wave}] На поле боя выходит <b>УНИЧТОЖИТЕЛЬ</b> (Приоритет атаки: 80% Ядро / 20% Игроки)!</color>"
                });
            }

            string bossSuffix = (wave % 10 == 0) ? " [БОСС-ВОЛНА: УНИЧТОЖИТЕЛЬ!]" : "";
            // The announced total is the list length, which includes swarm groups and any added
            // titans and Destroyer.
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color=#FF6600>=== ВОЛНА {wave}/{MaxWaves}{bossSuffix} НАЧАЛАСЬ! Всего врагов: {pendingSpawns.Count} ===</color>"
            });

            string destroyerCompStr = (countDestroyer > 0) ? $" | <color=#FF3333>Уничтожитель: <b>{countDestroyer}</b></color>" : "";
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<color=#FFCC66>[СОСТАВ ВОЛНЫ] Рой: <b>{countSwarm}</b> | Обычные: <b>{countBasic}</b> | Демонтажники: <b>{countDemo}</b> | Титаны: <b>{countTitan}</b>{destroyerCompStr}</color>"
            });

            // Spawns are paced by max(0.22, 0.75 − 0.025w) seconds: 0.725 s in wave 1, 0.225 s in
            // wave 21 and 0.22 s from wave 22. A failed spawn still waits its delay.
            foreach (var arch in pendingSpawns)
            {
                if (IsMatchEnded) break;
                SpawnSingleWaveEnemy(arch, wave, ActiveWaveMutator);
                yield return new WaitForSeconds(Mathf.Max(0.22f, 0.75f - (wave * 0.025f)));
            }
        }

        /// <summary>
        /// Odds: 38% Swarm, 30% Basic, 18% Demolition from wave 2, and the rest Titan from wave 3.
        /// Wave 1 is 38% Swarm and 62% Basic; wave 2 is 38/44/18 with no Titan.
        /// </summary>
        private EnemyArchetype ChooseWaveArchetype(int wave)
        {
            float r = UnityEngine.Random.value;
            if (r < 0.38f) return EnemyArchetype.Swarm;
            if (r < 0.68f) return EnemyArchetype.Basic;
            if (r < 0.86f && wave >= 2) return EnemyArchetype.Demolition;
            return (wave < 3) ? EnemyArchetype.Basic : EnemyArchetype.Titan;
        }

        /// <summary>
        /// Picks one of seven boss masters with equal odds.
        /// </summary>
        private string GetRandomBossDestroyerAddress()
        {
            string[] bossPool = new string[]
            {
                "RoR2/Base/Titan/TitanMaster.prefab",
                "RoR2/Base/Titan/TitanGoldMaster.prefab",
                "RoR2/Base/Beetle/BeetleQueenMaster.prefab",
                "RoR2/Base/Vagrant/VagrantMaster.prefab",
                "RoR2/Base/ClayBoss/ClayBossMaster.prefab",
                "RoR2/Base/RoboBallBoss/RoboBallBossMaster.prefab",
                "RoR2/Base/MagmaWorm/MagmaWormMaster.prefab"
            };
            return bossPool[UnityEngine.Random.Range(0, bossPool.Length)];
        }

        /// <summary>
        /// Two separate draws: from wave 8, 35% Parent, then 45% of the remaining 65% Bruiser
        /// (about 29%), otherwise Golem; waves 6–7 are 45% Bruiser; earlier waves always Golem.
        /// </summary>
        private string GetHeavyNonBossTitanAddress(int wave)
        {
            if (wave >= 8 && UnityEngine.Random.value < 0.35f) return "RoR2/Base/Parent/ParentMaster.prefab";
            if (wave >= 6 && UnityEngine.Random.value < 0.45f) return "RoR2/Base/LemurianBruiser/LemurianBruiserMaster.prefab";
            return "RoR2/Base/Golem/GolemMaster.prefab";
        }

        /// <summary>
        /// Maps each archetype to a flying master; Swarm is Wisp when the draw exceeds 0.45 (55%)
        /// and Jellyfish otherwise, and Basic splits evenly between Wisp and Vulture.
        /// </summary>
        private string GetAerialEnemyAddress(EnemyArchetype archetype)
        {
            switch (archetype)
            {
                case EnemyArchetype.Swarm: return (UnityEngine.Random.value > 0.45f) ? "RoR2/Base/Wisp/WispMaster.prefab" : "RoR2/Base/Jellyfish/JellyfishMaster.prefab";
                case EnemyArchetype.Demolition: return "RoR2/Base/Vulture/VultureMaster.prefab";
                case EnemyArchetype.Titan: return "RoR2/Base/GreaterWisp/GreaterWispMaster.prefab";
                default: return (UnityEngine.Random.value > 0.5f) ? "RoR2/Base/Wisp/WispMaster.prefab" : "RoR2/Base/Vulture/VultureMaster.prefab";
            }
        }

        /// <summary>
        /// Picks one of four affix equipments with equal odds; if that def is null the enemy stays
        /// non-elite, with no second pick.
        /// </summary>
        private void ApplyRandomEliteAffix(Inventory inv)
        {
            if (inv == null) return;
            EquipmentDef[] eliteTypes = new EquipmentDef[]
            {
                RoR2Content.Equipment.AffixRed,
                RoR2Content.Equipment.AffixBlue,
                RoR2Content.Equipment.AffixWhite,
                RoR2Content.Equipment.AffixPoison
            };
            var chosen = eliteTypes[UnityEngine.Random.Range(0, eliteTypes.Length)];
            if (chosen != null) inv.SetEquipmentIndex(chosen.equipmentIndex);
        }

        /// <summary>
        /// The address is chosen in priority order: a Destroyer always comes from the boss pool,
        /// even under Aerial Assault; other archetypes use the aerial table under that mutator and
        /// the ground table otherwise.
        /// </summary>
        private void SpawnSingleWaveEnemy(EnemyArchetype archetype, int wave, WaveMutatorType mutator)
        {
            string prefabAddress;
            if (archetype == EnemyArchetype.Destroyer)
            {
                prefabAddress = GetRandomBossDestroyerAddress();
            }
            else if (mutator == WaveMutatorType.AerialAssault)
            {
                prefabAddress = GetAerialEnemyAddress(archetype);
            }
            else
            {
                switch (archetype)
                {
                    case EnemyArchetype.Swarm: prefabAddress = (UnityEngine.Random.value > 0.45f) ? "RoR2/Base/Beetle/BeetleMaster.prefab" : "RoR2/Base/Lemurian/LemurianMaster.prefab"; break;
                    // From wave 5, Demolition is Clay Bruiser half the time; otherwise a second
                    // draw splits evenly between Beetle Guard and Bison.
                    case EnemyArchetype.Demolition: prefabAddress = (wave >= 5 && UnityEngine.Random.value > 0.5f) ? "RoR2/Base/ClayBruiser/ClayBruiserMaster.prefab" : (UnityEngine.Random.value > 0.5f ? "RoR2/Base/Beetle/BeetleGuardMaster.prefab" : "RoR2/Base/Bison/BisonMaster.prefab"); break;
                    case EnemyArchetype.Titan: prefabAddress = GetHeavyNonBossTitanAddress(wave); break;
                    default: prefabAddress = (UnityEngine.Random.value > 0.5f) ? "RoR2/Base/Wisp/WispMaster.prefab" : "RoR2/Base/Imp/ImpMaster.prefab"; break;
                }
            }

            // The load blocks until complete; if it yields nothing, no enemy is spawned or
            // tracked, so the wave total shown in chat can exceed the real count.
            GameObject prefab = Addressables.LoadAssetAsync<GameObject>(prefabAddress).WaitForCompletion();
            if (prefab == null) return;

            // Aerial enemies start 6.5 m above the perimeter point; every spawn is raised another
            // 1 m.
            bool isAerialWave = mutator == WaveMutatorType.AerialAssault && archetype != EnemyArchetype.Destroyer;
            Vector3 spawnPos = FindPerimeterSpawnPoint(42f, 72f);
            if (isAerialWave) spawnPos += Vector3.up * 6.5f;

            CharacterMaster spawnedMaster = new MasterSummon
            {
                masterPrefab = prefab,
                position = spawnPos + Vector3.up * 1.0f,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true
            }.Perform();

            if (spawnedMaster != null)
            {
                // Base scaling is 2 health items per wave and round(1.2 × wave) damage items, at
                // least 1. At wave 10 a Titan gets 20 + 16 + 20 = 56 health and 12 damage items; a
                // Destroyer gets 20 + 25 + 30 = 75 health and 12 + 4 + 5 = 21 damage items.
                int hpItems = wave * 2;
                int dmgItems = Mathf.Max(1, Mathf.RoundToInt(wave * 1.2f));

                if (archetype == EnemyArchetype.Swarm) spawnedMaster.inventory.GiveItem(RoR2Content.Items.Hoof, 2);
                else if (archetype == EnemyArchetype.Titan)
                {
                    hpItems += 16 + (wave * 2);
                    spawnedMaster.inventory.GiveItem(RoR2Content.Items.ArmorPlate, 3);
                }
                else if (archetype == EnemyArchetype.Demolition) spawnedMaster.inventory.GiveItem(RoR2Content.Items.Syringe, 3);
                else if (archetype == EnemyArchetype.Destroyer)
                {
                    hpItems += 25 + (wave * 3);
                    dmgItems += 4 + (wave / 2);
                    spawnedMaster.inventory.GiveItem(RoR2Content.Items.AdaptiveArmor, 1);
                    spawnedMaster.inventory.GiveItem(RoR2Content.Items.ArmorPlate, 5);
                }

                // Elite Vanguard stacks an affix plus 10 health and 3 damage items on top of the
                // archetype bonuses.
                if (mutator == WaveMutatorType.EliteVanguard)
                {
                    ApplyRandomEliteAffix(spawnedMaster.inventory);
                    hpItems += 10;
                    dmgItems += 3;
                }

                spawnedMaster.inventory.GiveItem(RoR2Content.Items.BoostHp, hpItems);
                spawnedMaster.inventory.GiveItem(RoR2Content.Items.BoostDamage, dmgItems);

                CharacterBody spawnedBody = spawnedMaster.GetBody();
                if (spawnedBody != null)
                {
                    // Each tagged name is built from the current display name; Titans also lose
                    // 35% base move speed and Swarm enemies 35% base health, which
                    // RecalculateStats then applies.
                    if (archetype == EnemyArchetype.Destroyer)
                    {
                        spawnedBody.baseNameToken = "[УНИЧТОЖИТЕЛЬ] " + spawnedBody.GetDisplayName();
                    }
                    else
                    {
                        if (archetype == EnemyArchetype.Titan)
                        {
                            spawnedBody.baseMoveSpeed *= 0.65f;
                            spawnedBody.baseNameToken = "[ТИТАН] " + spawnedBody.GetDisplayName();
                        }
                        else if (archetype == EnemyArchetype.Demolition) spawnedBody.baseNameToken = "[ДЕМОНТАЖ] " + spawnedBody.GetDisplayName();
                        else if (archetype == EnemyArchetype.Swarm)
                        {
                            spawnedBody.baseMaxHealth *= 0.65f;
                            spawnedBody.baseNameToken = "[РОЙ] " + spawnedBody.GetDisplayName();
                        }
                    }
                    spawnedBody.RecalculateStats();
                }

                // The marker lets the death hook recognise a Destroyer kill; adding the master to
                // the list makes the wave wait for it.
                spawnedMaster.gameObject.AddComponent<WaveEnemyMarker>().Archetype = archetype;
                aliveWaveEnemies.Add(spawnedMaster);
            }
        }

        /// <summary>
        /// Picks a random direction and a radius uniformly between the bounds, lifts the point 4 m,
        /// then snaps it to the nearest Golem-hull ground node, which can lie nearer or farther
        /// than the ring; without a graph or node the raw point is returned.
        /// </summary>
        private Vector3 FindPerimeterSpawnPoint(float minRadius, float maxRadius)
        {
            Vector2 randomOffset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(minRadius, maxRadius);
            Vector3 rawTarget = mapCenterPosition + new Vector3(randomOffset.x, 4.0f, randomOffset.y);

            Navigation.NodeGraph graph = SceneInfo.instance != null ? SceneInfo.instance.groundNodes : null;
            if (graph != null)
            {
                Navigation.NodeGraph.NodeIndex nodeIdx = graph.FindClosestNode(rawTarget, HullClassification.Golem);
                if (graph.GetNodePosition(nodeIdx, out Vector3 navPos))
                    return navPos;
            }
            return rawTarget;
        }

        private void OnCharacterDeathGlobal(DamageReport report)
        {
            // Order matters: the core check comes first, then player deaths, then monster-team
            // deaths.
            if (!NetworkServer.active || report == null || IsMatchEnded) return;

            if (EnergyCoreBodyObject != null && report.victimBody != null && report.victimBody.gameObject == EnergyCoreBodyObject)
            {
                // IsMatchEnded is set before the kill loop, so any death events raised while it
                // runs are dropped by the guard above.
                IsMatchEnded = true;
                IsWaveActive = false;
                WaitingForManualStart = false;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#FF1111>[ПОРАЖЕНИЕ] Энергетическое Ядро уничтожено натиском врагов! Вывод итоговой статистики...</color>" });

                foreach (var enemy in aliveWaveEnemies)
                {
                    if (enemy != null && enemy.hasBody)
                        enemy.TrueKill();
                }
                aliveWaveEnemies.Clear();
                BroadcastFinalStatsToAllPlayers(false);
                return;
            }

            // A player death adds to their death count and starts a respawn countdown unless one
            // is already running for them.
            if (report.victimMaster != null && report.victimMaster.playerCharacterMasterController != null)
            {
                var pStat = GetOrCreateStats(report.victimMaster);
                if (pStat != null) pStat.DeathsCount++;

                NetworkInstanceId deadPlayerNetId = report.victimMaster.GetComponent<NetworkIdentity>().netId;
                if (!currentlyRespawningPlayers.Contains(deadPlayerNetId))
                {
                    StartCoroutine(RespawnPlayerAfterDelayCoroutine(report.victimMaster, deadPlayerNetId));
                }
            }
            else if (report.victimTeamIndex == TeamIndex.Monster)
            {
                if (report.victimMaster != null)
                {
                    // Any monster-team death carrying a Destroyer marker releases the boss drops.
                    WaveEnemyMarker marker = report.victimMaster.GetComponent<WaveEnemyMarker>();
                    if (marker != null && marker.Archetype == EnemyArchetype.Destroyer)
                    {
                        SpawnYellowBossDropsFromCore();
                    }
                }

                if (report.attackerMaster != null)
                {
                    // Kill credit goes to the attacking player, or, when the attacker is a
                    // structure with an owner, to that owner.
                    CharacterMaster owner = report.attackerMaster;
                    if (owner.playerCharacterMasterController == null && report.attackerBody != null)
                    {
                        BuildableStructure sb = report.attackerBody.GetComponent<BuildableStructure>();
                        if (sb != null && sb.OwnerMaster != null) owner = sb.OwnerMaster;
                    }

                    if (owner != null && owner.playerCharacterMasterController != null)
                    {
                        var pStat = GetOrCreateStats(owner);
                        if (pStat != null) pStat.Kills++;
                    }
                }

                // Every player gets max(3, 5 + CurrentWave) per monster-team death, tracked or
                // not: 9 each in wave 4.
                uint killBounty = (uint)Mathf.Max(3, 5 + CurrentWave);
                foreach (var pc in PlayerCharacterMasterController.instances)
                {
                    if (pc.master != null)
                    {
                        pc.master.GiveMoney(killBounty);
                        RecordPlayerMoneyEarned(pc.master, (int)killBounty);
                    }
                }
            }
        }

        /// <summary>
        /// The id is reserved for the whole countdown. The timer drops by 0.2 every 0.2 s and is
        /// sent each step, so a 5 s delay sends about 25 updates; the loop stops early if the
        /// master disappears or the match ends.
        /// </summary>
        private IEnumerator RespawnPlayerAfterDelayCoroutine(CharacterMaster playerMaster, NetworkInstanceId playerNetId)
        {
            currentlyRespawningPlayers.Add(playerNetId);
            float timer = BaseDefensePlugin.PlayerRespawnDelay.Value;

            while (timer > 0f && !IsMatchEnded)
            {
                if (playerMaster == null) break;

                // When the dying player is the host's own, its HUD state is written directly as
                // well.
                if (playerMaster.playerCharacterMasterController != null && playerMaster.playerCharacterMasterController.networkUser != null && playerMaster.playerCharacterMasterController.networkUser.isLocalPlayer)
                {
                    ClientHudState.LocalRespawnMasterNetId = playerNetId;
                    ClientHudState.LocalRespawnTimer = timer;
                }

                new NetSyncPlayerRespawnTimer(playerNetId, timer).Send(NetworkDestination.Clients);
                yield return new WaitForSeconds(0.2f);
                timer -= 0.2f;
            }

            // A final zero is sent in every case, including aborted countdowns, so client timers
            // do not stay stuck.
            new NetSyncPlayerRespawnTimer(playerNetId, 0f).Send(NetworkDestination.Clients);
            if (ClientHudState.LocalRespawnMasterNetId == playerNetId) ClientHudState.LocalRespawnTimer = 0f;

            if (!IsMatchEnded && playerMaster != null)
            {
                // The player is respawned only if still dead, at a random spot within 5 m on each
                // axis of the center, 2.5 m up.
                if (!playerMaster.hasBody || !playerMaster.GetBody().healthComponent.alive)
                {
                    Vector3 respawnPos = mapCenterPosition + new Vector3(UnityEngine.Random.Range(-5f, 5f), 2.5f, UnityEngine.Random.Range(-5f, 5f));
                    playerMaster.Respawn(respawnPos, Quaternion.identity, false);
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#66FFAA>[ВОЗРОЖДЕНИЕ] Защитник возрожден у Энергетического Ядра!</color>" });
                }
            }
            // The reservation is released on every path, so a later death can start a new
            // countdown.
            currentlyRespawningPlayers.Remove(playerNetId);
        }

        /// <summary>
        /// One packet per player, addressed by the master's net id in the packet; the server hands
        /// each to its own UI too, and GetOrCreateStats gives players with no recorded activity
        /// zeroed stats.
        /// </summary>
        private void BroadcastFinalStatsToAllPlayers(bool isVictory)
        {
            foreach (var pComp in PlayerCharacterMasterController.instances)
            {
                if (pComp != null && pComp.master != null)
                {
                    NetworkInstanceId netId = pComp.master.GetComponent<NetworkIdentity>().netId;
                    var stat = GetOrCreateStats(pComp.master);
                    NetSyncGameOverStats pkt = new NetSyncGameOverStats
                    {
                        TargetMasterNetId = netId,
                        IsVictory = isVictory,
                        ReachedWave = CurrentWave,
                        Kills = stat != null ? stat.Kills : 0,
                        DamageDealt = stat != null ? stat.DamageDealt : 0f,
                        StructuresBuilt = stat != null ? stat.StructuresBuilt : 0,
                        StructuresDemolished = stat != null ? stat.StructuresDemolished : 0,
                        TotalMoneyEarned = stat != null ? stat.TotalMoneyEarned : 0,
                        DeathsCount = stat != null ? stat.DeathsCount : 0
                    };
                    GameOverStatsUI.ReceiveStatsPacket(pkt);
                    pkt.Send(NetworkDestination.Clients);
                }
            }
        }

        /// <summary>
        /// Compares squared distances against maxRadius², so structures beyond the radius are never
        /// chosen; the strict comparison keeps the earlier entry on a tie. Returns the body object,
        /// or null.
        /// </summary>
        public GameObject FindNearestStructure(Vector3 fromPos, float maxRadius)
        {
            BuildableStructure closest = null;
            float minDist = maxRadius * maxRadius;
            foreach (var structure in ActiveStructures)
            {
                if (structure == null || structure.IsEnergyCore || structure.Body == null || !structure.Body.healthComponent.alive) continue;
                float d = (structure.Body.corePosition - fromPos).sqrMagnitude;
                if (d < minDist)
                {
                    minDist = d;
                    closest = structure;
                }
            }
            return closest != null ? closest.Body.gameObject : null;
        }

        /// <summary>
        /// Has no radius limit; returns the nearest living player body, or null when no player has
        /// a living body.
        /// </summary>
        public GameObject FindNearestPlayer(Vector3 fromPos)
        {
            GameObject target = null;
            float minD = float.MaxValue;
            foreach (var pComp in PlayerCharacterMasterController.instances)
            {
                if (pComp.master != null && pComp.master.hasBody)
                {
                    CharacterBody pb = pComp.master.GetBody();
                    if (pb != null && pb.healthComponent != null && pb.healthComponent.alive)
                    {
                        float d = (pb.corePosition - fromPos).sqrMagnitude;
                        if (d < minD)
                        {
                            minD = d;
                            target = pb.gameObject;
                        }
                    }
                }
            }
            return target;
        }
    }
}
