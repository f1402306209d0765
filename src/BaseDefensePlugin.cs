/*
 * Runs a BepInEx plugin that turns runs into a base defense mode. Awake stores the static instance
 * and logger, binds every config entry, registers network messages, builds the buildable catalog
 * and installs MonoMod hooks, in that order. The config entries are static and stay null until
 * InitConfig runs, so it comes before the catalog and hook setup. Most hooks first check
 * EnableMode and fall through to vanilla when it is off. Together they remove vanilla teleporter
 * and monster spawning, create the mode's manager on stage start, hold off game over, and apply
 * server-side rules for damage and healing on structures and the core.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Utils;

namespace RoR2BaseDefense
{
    /// <summary>
    /// The compatibility attribute makes R2API require that every peer runs this mod at the same
    /// version, so a lobby with a mismatched or missing copy is rejected.
    /// </summary>
    [BepInDependency("com.bepis.r2api")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.networking")]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [R2API.Utils.NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public class BaseDefensePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.ralvelia.ror2basedefense";
        public const string PluginName = "RoR2 Base Defense Mode";
        public const string PluginVersion = "2.5.1";

        /// <summary>
        /// Set in Awake and null before it runs, so static callers that run earlier would see no
        /// instance.
        /// </summary>
        public static BaseDefensePlugin Instance { get; private set; }
        public static ManualLogSource ModLogger { get; private set; }

        // ==========================================
        // CONFIGURATION VARIABLES
        // ==========================================
        // 1. Game Settings
        public static ConfigEntry<bool> EnableMode;
        /// <summary>
        /// Every ConfigEntry field below is static and null until InitConfig binds it; reading
        /// .Value before Awake has run throws a NullReferenceException.
        /// </summary>
        public static ConfigEntry<int> MaxWavesToWin;
        public static ConfigEntry<int> StartingMoney;
        public static ConfigEntry<int> BaseWaveMoneyReward;
        public static ConfigEntry<float> CoreHealBetweenWavesFraction;
        public static ConfigEntry<float> PlayerRespawnDelay;

        // 2. Energy Core Progression
        public static ConfigEntry<float> CoreBaseHealth;
        public static ConfigEntry<float> CoreHealthPerUpgrade;
        public static ConfigEntry<float> CoreBaseShield;
        public static ConfigEntry<float> CoreShieldPerUpgrade;
        public static ConfigEntry<float> CoreShieldRechargeDelay;

        // 3. Controls
        public static ConfigEntry<KeyCode> ToggleBuildMenuKey;
        public static ConfigEntry<KeyCode> DemolishKey;
        public static ConfigEntry<KeyCode> UpgradeStructureKey;
        public static ConfigEntry<KeyCode> StartNextWaveKey;
        public static ConfigEntry<KeyCode> InteractDoorKey;
        public static ConfigEntry<KeyCode> CorePulseSkillKey;
        /// <summary>
        /// Bound under the "3. Controls" section, so the refund fraction appears there in the
        /// config file even though it is not a key binding.
        /// </summary>
        public static ConfigEntry<float> RefundPercentage;

        // 4. Build Limits
        public static ConfigEntry<int> LimitHealStation;
        public static ConfigEntry<int> LimitMoneyGenerator;
        public static ConfigEntry<int> LimitRepairStation;
        public static ConfigEntry<int> LimitDroneStation;
        public static ConfigEntry<int> LimitPerTurretType;
        public static ConfigEntry<int> LimitTotalTurretsPerPlayer;

        // 5. Balance
        public static ConfigEntry<float> EnemyStructureDamagePerWave;
        public static ConfigEntry<float> DemolitionDamageMultiplier;
        public static ConfigEntry<float> DroneMaxHealth;
        public static ConfigEntry<int> MaxDronesPerStation;
        public static ConfigEntry<int> MoneyGenTickAmount;
        public static ConfigEntry<float> HealStationPercentPerSec;
        public static ConfigEntry<float> RepairStationPercentPerSec;

        // 6. Base Costs
        public static ConfigEntry<int> CostLightBarricade;
        public static ConfigEntry<int> CostHeavyBlock;
        public static ConfigEntry<int> CostWallBlock;
        public static ConfigEntry<int> CostHighWallBlock;
        public static ConfigEntry<int> CostPillarBlock;
        public static ConfigEntry<int> CostRampBlock;
        public static ConfigEntry<int> CostRamp60Block;
        public static ConfigEntry<int> CostWindowBlock;
        public static ConfigEntry<int> CostDoorBlock;
        public static ConfigEntry<int> CostLongWallBlock;
        public static ConfigEntry<int> CostSpikePlatform;
        public static ConfigEntry<int> CostSpringTrap;
        public static ConfigEntry<int> CostMachineGunTurret;
        public static ConfigEntry<int> CostFlameTurret;
        public static ConfigEntry<int> CostTeslaTurret;
        public static ConfigEntry<int> CostRocketTurret;
        public static ConfigEntry<int> CostLaserTurret;
        public static ConfigEntry<int> CostMortarTurret;
        public static ConfigEntry<int> CostHealStation;
        public static ConfigEntry<int> CostMoneyGen;
        public static ConfigEntry<int> CostDroneStation;
        public static ConfigEntry<int> CostRepairStation;

        // 7. Turret Base Stats
        public static ConfigEntry<float> TurretMGDamage;
        public static ConfigEntry<float> TurretMGHealth;
        public static ConfigEntry<float> TurretMGArmor;

        public static ConfigEntry<float> TurretFlameDamage;
        public static ConfigEntry<float> TurretFlameHealth;
        public static ConfigEntry<float> TurretFlameArmor;

        public static ConfigEntry<float> TurretTeslaDamage;
        public static ConfigEntry<float> TurretTeslaHealth;
        public static ConfigEntry<float> TurretTeslaArmor;

        public static ConfigEntry<float> TurretRocketDamage;
        public static ConfigEntry<float> TurretRocketHealth;
        public static ConfigEntry<float> TurretRocketArmor;

        public static ConfigEntry<float> TurretLaserDamage;
        public static ConfigEntry<float> TurretLaserHealth;
        public static ConfigEntry<float> TurretLaserArmor;

        public static ConfigEntry<float> TurretMortarDamage;
        public static ConfigEntry<float> TurretMortarHealth;
        public static ConfigEntry<float> TurretMortarArmor;

        /// <summary>
        /// Order matters: Instance and ModLogger must exist before anything logs, and InitConfig
        /// must bind the entries before the catalog and hooks, which may read them.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            ModLogger = base.Logger;

            InitConfig();
            // Network messages are registered once here at load, before any stage starts and any
            // hook can send them.
            NetworkMessages.RegisterMessages();
            BuildableCatalog.InitCatalog();
            // Hooks are installed last so that no hooked game method can run mode code before
            // config and catalog are ready.
            HooksInit();

            ModLogger.LogInfo($"{PluginName} v{PluginVersion} успешно загружен!");
        }

        /// <summary>
        /// Config.Bind reads the stored value when the section and key already exist in the config
        /// file and writes the given default otherwise. The section and key strings are the
        /// identity of each entry, so renaming one creates a fresh entry with its default and
        /// leaves the player's old value behind.
        /// </summary>
        private void InitConfig()
        {
            // 1. Game Settings
            EnableMode = Config.Bind("1. General", "EnableBaseDefenseMode", true, "Включить режим Защиты Базы.");
            MaxWavesToWin = Config.Bind("1. General", "WavesToWin", 15, "Количество волн для победы.");
            StartingMoney = Config.Bind("1. General", "StartingMoney", 200, "Стартовое золото каждого игрока.");
            BaseWaveMoneyReward = Config.Bind("1. General", "BaseWaveMoneyReward", 85, "Базовая награда золотом за волну.");
            CoreHealBetweenWavesFraction = Config.Bind("1. General", "CoreHealBetweenWaves", 0.08f, "Доля восстановления ХП Ядра между волнами (0.08 = 8%).");
            PlayerRespawnDelay = Config.Bind("1. General", "PlayerRespawnSeconds", 10f, "Время возрождения игрока возле Ядра после смерти.");

            // 2. Energy Core Progression
            CoreBaseHealth = Config.Bind("2. Energy Core", "CoreBaseHealth", 3500f, "Базовое здоровье Энергетического Ядра.");
            CoreHealthPerUpgrade = Config.Bind("2. Energy Core", "CoreHealthPerUpgrade", 500f, "Прирост макс. здоровья Ядра за каждую прокачку.");
            CoreBaseShield = Config.Bind("2. Energy Core", "CoreBaseShield", 1500f, "Базовый дополнительный щит Ядра.");
            CoreShieldPerUpgrade = Config.Bind("2. Energy Core", "CoreShieldPerUpgrade", 250f, "Прирост макс. щита Ядра за каждую прокачку.");
            CoreShieldRechargeDelay = Config.Bind("2. Energy Core", "ShieldRechargeTime", 30f, "Время перезарядки пробитого щита (в секундах).");

            // 3. Controls
            ToggleBuildMenuKey = Config.Bind("3. Controls", "BuildMenuKey", KeyCode.B, "Кнопка открытия магазина строительства.");
            DemolishKey = Config.Bind("3. Controls", "DemolishKey", KeyCode.X, "Кнопка сноса постройки (возврат 50%).");
            UpgradeStructureKey = Config.Bind("3. Controls", "UpgradeKey", KeyCode.U, "Кнопка прокачки выбранной постройки за деньги.");
            StartNextWaveKey = Config.Bind("3. Controls", "StartWaveKey", KeyCode.G, "Кнопка запуска следующей волны.");
            InteractDoorKey = Config.Bind("3. Controls", "DoorToggleKey", KeyCode.F, "Кнопка открытия двери / переключения видимости радиуса станции.");
            CorePulseSkillKey = Config.Bind("3. Controls", "CorePulseKey", KeyCode.H, "Кнопка активации навыка Ядра «Импульс» (кд 90 сек).");
            RefundPercentage = Config.Bind("3. Controls", "RefundPercentage", 0.5f, "Процент возврата при сносе (0.5 = 50%).");

            // 4. Build Limits
            LimitHealStation = Config.Bind("4. Build Limits", "MaxHealStations", 2, "Максимум Хил-станций на игрока.");
            LimitMoneyGenerator = Config.Bind("4. Build Limits", "MaxMoneyGeneratorsV2", 1, "Максимум Денежных генераторов на игрока (по умолчанию 1).");
            LimitRepairStation = Config.Bind("4. Build Limits", "MaxRepairStations", 2, "Максимум Ремонтных станций на игрока.");
            LimitDroneStation = Config.Bind("4. Build Limits", "MaxDroneStations", 2, "Максимум Дрон-станций на игрока.");
            LimitPerTurretType = Config.Bind("4. Build Limits", "MaxPerTurretType", 4, "Максимум турелей одного вида на игрока.");
            LimitTotalTurretsPerPlayer = Config.Bind("4. Build Limits", "MaxTotalTurrets", 10, "Общий лимит боевых турелей на одного игрока.");

            // 5. Balance
            EnemyStructureDamagePerWave = Config.Bind("5. Balance", "EnemyStructureDamageBonusPerWave", 0f, "Не используется (урон и статы построек зависят от прокачки).");
            DemolitionDamageMultiplier = Config.Bind("5. Balance", "DemolitionDamageMultiplier", 2f, "Доп. множитель урона врагов класса 'Демонтаж' по постройкам.");
            DroneMaxHealth = Config.Bind("5. Balance", "SpawnedDroneHealth", 45f, "Базовое здоровье дронов Дрон-станции.");
            MaxDronesPerStation = Config.Bind("5. Balance", "MaxDronesPerStation", 3, "Максимум живых дронов от одной Дрон-станции.");
            MoneyGenTickAmount = Config.Bind("5. Balance", "MoneyGenAmountPerTick", 6, "Базовое золото за тик (2 сек) от Денежного генератора.");
            HealStationPercentPerSec = Config.Bind("5. Balance", "HealStationPercentPerSec", 0.06f, "Базовое исцеление игроков от Хил-станции в сек (0.06 = 6%).");
            RepairStationPercentPerSec = Config.Bind("5. Balance", "RepairStationPercentPerSec", 0.025f, "Базовое лечение построек от Ремонтной станции в сек (0.025 = 2.5%).");

            // 6. Base Costs
            CostLightBarricade = Config.Bind("6. Costs", "LightBarricadeCost", 20, "Цена: Низкая баррикада.");
            CostWallBlock = Config.Bind("6. Costs", "WallBlockCost", 30, "Цена: Стена.");
            CostHighWallBlock = Config.Bind("6. Costs", "HighWallBlockCost", 48, "Цена: Высокая стена.");
            CostPillarBlock = Config.Bind("6. Costs", "PillarBlockCost", 25, "Цена: Колонна.");
            CostRampBlock = Config.Bind("6. Costs", "RampBlockCost", 30, "Цена: Уклон (Рампа 30°).");
            CostRamp60Block = Config.Bind("6. Costs", "Ramp60BlockCost", 35, "Цена: Крутая Рампа (60°).");
            CostWindowBlock = Config.Bind("6. Costs", "WindowBlockCost", 35, "Цена: Стена с окном для стрельбы.");
            CostDoorBlock = Config.Bind("6. Costs", "DoorBlockCost", 45, "Цена: Функциональная дверь.");
            CostLongWallBlock = Config.Bind("6. Costs", "LongWallBlockCost", 55, "Цена: Длинная стена.");
            CostHeavyBlock = Config.Bind("6. Costs", "HeavyBlockCost", 65, "Цена: Силовой куб-бастион.");
            CostSpikePlatform = Config.Bind("6. Costs", "SpikePlatformCost", 45, "Цена: Шипастая платформа.");
            CostSpringTrap = Config.Bind("6. Costs", "SpringTrapCost", 40, "Цена: Пружинная установка (5 срабатываний).");
            CostMachineGunTurret = Config.Bind("6. Costs", "MachineGunTurretCost", 60, "Цена: Пулеметная турель.");
            CostFlameTurret = Config.Bind("6. Costs", "FlameTurretCost", 85, "Цена: Турель-огнемет.");
            CostTeslaTurret = Config.Bind("6. Costs", "TeslaTurretCost", 100, "Цена: Электро-турель.");
            CostRocketTurret = Config.Bind("6. Costs", "RocketTurretCost", 120, "Цена: Ракетная турель.");
            CostLaserTurret = Config.Bind("6. Costs", "LaserTurretCost", 150, "Цена: Лазерная турель.");
            CostMortarTurret = Config.Bind("6. Costs", "MortarTurretCost", 135, "Цена: Артиллерийская Мортира.");
            CostHealStation = Config.Bind("6. Costs", "HealStationCost", 90, "Цена: Хил-станция (только для игроков).");
            CostRepairStation = Config.Bind("6. Costs", "RepairStationCost", 95, "Цена: Ремонтная станция (только для построек).");
            CostMoneyGen = Config.Bind("6. Costs", "MoneyGeneratorCost", 110, "Цена: Денежный генератор.");
            CostDroneStation = Config.Bind("6. Costs", "DroneStationCost", 130, "Цена: Дрон-станция.");

            // 7. Turret Base Stats
            TurretMGDamage = Config.Bind("7. Turret Stats", "MGTurretBaseDamage", 14f, "Пулеметная турель: Базовый урон.");
            TurretMGHealth = Config.Bind("7. Turret Stats", "MGTurretBaseHealth", 480f, "Пулеметная турель: Базовое здоровье.");
            TurretMGArmor = Config.Bind("7. Turret Stats", "MGTurretBaseArmor", 10f, "Пулеметная турель: Базовая броня.");

            TurretFlameDamage = Config.Bind("7. Turret Stats", "FlameTurretBaseDamage", 14f, "Турель-огнемет: Базовый урон.");
            TurretFlameHealth = Config.Bind("7. Turret Stats", "FlameTurretBaseHealth", 700f, "Турель-огнемет: Базовое здоровье.");
            TurretFlameArmor = Config.Bind("7. Turret Stats", "FlameTurretBaseArmor", 20f, "Турель-огнемет: Базовая броня.");

            TurretTeslaDamage = Config.Bind("7. Turret Stats", "TeslaTurretBaseDamage", 17f, "Электро-турель: Базовый урон.");
            TurretTeslaHealth = Config.Bind("7. Turret Stats", "TeslaTurretBaseHealth", 500f, "Электро-турель: Базовое здоровье.");
            TurretTeslaArmor = Config.Bind("7. Turret Stats", "TeslaTurretBaseArmor", 10f, "Электро-турель: Базовая броня.");

            TurretRocketDamage = Config.Bind("7. Turret Stats", "RocketTurretBaseDamage", 22f, "Ракетная турель: Базовый урон.");
            TurretRocketHealth = Config.Bind("7. Turret Stats", "RocketTurretBaseHealth", 540f, "Ракетная турель: Базовое здоровье.");
            TurretRocketArmor = Config.Bind("7. Turret Stats", "RocketTurretBaseArmor", 15f, "Ракетная турель: Базовая броня.");

            TurretLaserDamage = Config.Bind("7. Turret Stats", "LaserTurretBaseDamage", 26f, "Лазерная турель: Базовый урон.");
            TurretLaserHealth = Config.Bind("7. Turret Stats", "LaserTurretBaseHealth", 500f, "Лазерная турель: Базовое здоровье.");
            TurretLaserArmor = Config.Bind("7. Turret Stats", "LaserTurretBaseArmor", 10f, "Лазерная турель: Базовая броня.");

            TurretMortarDamage = Config.Bind("7. Turret Stats", "MortarTurretBaseDamage", 34f, "Мортира: Базовый урон снаряда.");
            TurretMortarHealth = Config.Bind("7. Turret Stats", "MortarTurretBaseHealth", 580f, "Мортира: Базовое здоровье.");
            TurretMortarArmor = Config.Bind("7. Turret Stats", "MortarTurretBaseArmor", 18f, "Мортира: Базовая броня.");
        }

        /// <summary>
        /// Static so it can be called without going through Instance; it only forwards to the
        /// catalog so prices are re-read after config values change.
        /// </summary>
        public static void RefreshPricesInCatalog()
        {
            BuildableCatalog.UpdateFromConfig();
        }

        /// <summary>
        /// Each hook is a MonoMod On-hook lambda that receives orig, the game's own method; whether
        /// mode logic runs before or after calling orig decides if it can change inputs to the
        /// vanilla code or only adjust its results.
        /// </summary>
        private void HooksInit()
        {
            // Hook Character Select to inject the lobby configurator UI
            On.RoR2.UI.CharacterSelectController.Awake += (orig, self) =>
            {
                // orig runs first so the controller is fully set up before the lobby UI component
                // is attached to its object.
                orig(self);
                // The null check keeps a second LobbyConfiguratorUI from being added if Awake runs
                // again on the same object.
                if (self.gameObject.GetComponent<LobbyConfiguratorUI>() == null)
                {
                    self.gameObject.AddComponent<LobbyConfiguratorUI>();
                }
            };

            // Hook Stage Start to initialize Manager singleton
            On.RoR2.Stage.Start += (orig, self) =>
            {
                // orig returns the stage's start routine, which is returned unchanged so the stage
                // still starts as usual.
                var routine = orig(self);
                if (EnableMode.Value)
                {
                    // A manager is created only while Instance is null, so a stage start that
                    // finds an existing manager adds no second one.
                    if (BaseDefenseManager.Instance == null)
                    {
                        GameObject mgrObj = new GameObject("BaseDefenseManager_Singleton");
                        mgrObj.AddComponent<BaseDefenseManager>();
                    }
                }
                return routine;
            };

            // Hook SceneDirector Start to neutralize vanilla boss spawn
            On.RoR2.SceneDirector.Start += (orig, self) =>
            {
                if (EnableMode.Value)
                {
                    // Cleared before orig because orig is what spawns the stage, so the teleporter
                    // card must be gone by then or it is placed anyway.
                    self.teleporterSpawnCard = null;
                    // Keeps a quarter of the interactable budget, rounded to an int: a credit of
                    // 230 becomes 57.5, which rounds to 58.
                    self.interactableCredit = Mathf.RoundToInt(self.interactableCredit * 0.25f);
                }
                orig(self);
            };

            // Hook Combat Director enable to switch off vanilla monster spawning
            On.RoR2.CombatDirector.OnEnable += (orig, self) =>
            {
                // Runs after orig so vanilla enable code cannot restore credit; zero credit and a
                // disabled component together stop the director from spawning monsters.
                orig(self);
                if (EnableMode.Value && self != null)
                {
                    self.monsterCredit = 0f;
                    self.enabled = false;
                }
            };

            // Hook death behavior to cleanly eject networked drone entities without vanilla cash
            On.RoR2.CharacterDeathBehavior.OnDeath += (orig, self) =>
            {
                // Only drones carrying the drone station marker take this path; orig is never
                // called for them, so vanilla death handling and its rewards are skipped. On
                // clients the method returns without doing anything, and they see the server's
                // destroy and effect through replication.
                if (EnableMode.Value && self != null && self.GetComponent<SpawnedByDroneStationMarker>() != null)
                {
                    // Spawn a networked explosion effect on the server
                    if (NetworkServer.active)
                    {
                        // The effect is spawned on the server with transmit true, so it is sent to
                        // every client.
                        GameObject explodePrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFX");
                        if (explodePrefab != null)
                        {
                            EffectManager.SpawnEffect(explodePrefab, new EffectData
                            {
                                origin = self.transform.position,
                                scale = 1.5f
                            }, true);
                        }
                        CharacterBody body = self.GetComponent<CharacterBody>();
                        // The master is destroyed after a 0.05 second delay, while the body object
                        // is destroyed at once through NetworkServer.Destroy so the removal
                        // reaches every client.
                        if (body != null && body.master != null) UnityEngine.Object.Destroy(body.master.gameObject, 0.05f);
                        NetworkServer.Destroy(self.gameObject);
                    }
                    return;
                }
                orig(self);
            };

            // Hook PlayerCharacterMasterController awake to prevent game over and add the build controller
            On.RoR2.PlayerCharacterMasterController.Awake += (orig, self) =>
            {
                orig(self);
                // preventGameOver is set only when the mode is enabled, after orig has assigned
                // master.
                if (self.master != null && EnableMode.Value)
                {
                    self.master.preventGameOver = true;
                }

                // The build controller is added whether or not the mode is enabled, and the null
                // check stops duplicates on the same object.
                if (self.gameObject.GetComponent<PlayerBuildController>() == null)
                {
                    self.gameObject.AddComponent<PlayerBuildController>();
                }
            };

            // Hook AllyCardManager enable to kill default HUD overlapping interactions
            On.RoR2.UI.AllyCardManager.OnEnable += (orig, self) =>
            {
                orig(self);
                if (EnableMode.Value && self != null)
                {
                    // A CanvasGroup is reused if present and added otherwise; alpha 0 with
                    // raycasts and interaction off hides the ally cards while leaving the object
                    // active.
                    CanvasGroup group = self.GetComponent<CanvasGroup>();
                    if (group == null)
                    {
                        group = self.gameObject.AddComponent<CanvasGroup>();
                    }
                    group.alpha = 0f;
                    group.blocksRaycasts = false;
                    group.interactable = false;
                }
            };

            // Hook BeginGameOver to prevent premature host-side end game when all players down
            On.RoR2.Run.BeginGameOver += (orig, self, gameEndingDef) =>
            {
                // Game over is swallowed only while a manager exists and reports the match as not
                // ended; with no manager, or after the match ends, vanilla game over runs.
                if (EnableMode.Value && BaseDefenseManager.Instance != null && !BaseDefenseManager.Instance.IsMatchEnded)
                {
                    return;
                }
                orig(self, gameEndingDef);
            };

            // Hook player inputs poll to block combat skills while building
            On.RoR2.PlayerCharacterMasterController.PollButtonInput += (orig, self) =>
            {
                // orig runs first so it has already filled bodyInputs; pushing false afterwards
                // overrides this frame's presses of all four skill buttons.
                orig(self);
                if (!EnableMode.Value || self == null) return;

                var buildCtrl = self.GetComponent<PlayerBuildController>();
                // When the build controller wants combat skills blocked, every skill slot is
                // forced up, including ones the player is holding.
                if (buildCtrl != null && buildCtrl.ShouldBlockCombatSkills())
                {
                    if (self.bodyInputs != null)
                    {
                        self.bodyInputs.skill1.PushState(false);
                        self.bodyInputs.skill2.PushState(false);
                        self.bodyInputs.skill3.PushState(false);
                        self.bodyInputs.skill4.PushState(false);
                    }
                }
            };

            // Hook HealthComponent Heal and TakeDamage
            On.RoR2.HealthComponent.Heal += CustomHealHook;
            On.RoR2.HealthComponent.TakeDamage += CustomDamageHook;
        }

        /// <summary>
        /// Healing is refused for any object with a BuildableStructure while the mode is on;
        /// non-structures and disabled mode go straight to orig. Returning 0 reports that nothing
        /// was healed.
        /// </summary>
        private float CustomHealHook(On.RoR2.HealthComponent.orig_Heal orig, HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            if (EnableMode.Value && self != null && self.GetComponent<BuildableStructure>() != null)
            {
                // Structures refuse all healing unless the structure-heal flag is currently set,
                // so regen and other heal sources do nothing to them.
                if (!BuildableStructure.AllowStructureHeal)
                {
                    return 0f;
                }
            }
            return orig(self, amount, procChainMask, nonRegen);
        }

        private void CustomDamageHook(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Clients, null targets and null damage info skip all mode rules; damage rules are
            // decided only on the server.
            if (!NetworkServer.active || self == null || damageInfo == null)
            {
                orig(self, damageInfo);
                return;
            }

            if (EnableMode.Value)
            {
                BuildableStructure building = self.GetComponent<BuildableStructure>();
                CoreShieldController shield = self.GetComponent<CoreShieldController>();
                // A target counts as protected when it has a structure component, a core shield
                // component, or both.
                bool isProtectedStruct = building != null || shield != null;

                // TeamIndex.None matches neither Player nor Monster, so damage with no attacker and
                // no inflictor falls through every team check.
                TeamIndex attackerTeam = TeamIndex.None;
                CharacterBody attackerBody = null;
                CharacterMaster attackerMaster = null;

                // The attacker is preferred; the inflictor is used only for the team when there is
                // no attacker, so inflictor-only hits leave attackerBody and attackerMaster null
                // and never get stat tracking or the demolition bonus.
                if (damageInfo.attacker != null)
                {
                    attackerTeam = TeamComponent.GetObjectTeam(damageInfo.attacker);
                    attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                    if (attackerBody != null) attackerMaster = attackerBody.master;
                }
                else if (damageInfo.inflictor != null)
                {
                    attackerTeam = TeamComponent.GetObjectTeam(damageInfo.inflictor);
                }

                // Block player-team damage to structures and the core
                if (isProtectedStruct && attackerTeam == TeamIndex.Player)
                {
                    // The hit is zeroed and marked rejected but still passed to orig, so vanilla
                    // rejection handling runs instead of the call simply vanishing.
                    damageInfo.damage = 0f;
                    damageInfo.rejected = true;
                    orig(self, damageInfo);
                    return;
                }

                // Live Damage Statistics Tracking: Track damage dealt by players to wave's enemies
                if (attackerMaster != null && attackerMaster.playerCharacterMasterController != null && self.body != null && self.body.teamComponent.teamIndex == TeamIndex.Monster)
                {
                    BaseDefenseManager.Instance?.RecordPlayerDamage(attackerMaster, damageInfo.damage);
                }

                // Monster damage against structures; demolition enemies deal extra
                if (isProtectedStruct)
                {
                    // The second test uses the attacker body's own team component, which covers
                    // cases where GetObjectTeam on the attacker object does not report Monster.
                    if (attackerTeam == TeamIndex.Monster || (attackerBody != null && attackerBody.teamComponent.teamIndex == TeamIndex.Monster))
                    {
                        // Clears any rejection already set on this hit so monster damage to
                        // structures always reaches orig as a real hit.
                        damageInfo.rejected = false;
                        
                        if (attackerMaster != null)
                        {
                            var marker = attackerMaster.GetComponent<WaveEnemyMarker>();
                            if (marker != null && marker.Archetype == EnemyArchetype.Demolition)
                            {
                                // Apply custom multiplier only to structures (not to the Energy Core)
                                if (building != null && !building.IsEnergyCore)
                                {
                                    damageInfo.damage *= DemolitionDamageMultiplier.Value;
                                }
                            }
                        }
                    }
                }

                // Let the core shield process the incoming hit
                if (shield != null)
                {
                    // The shield sees the hit after the demolition multiplier and before orig, so
                    // it works with the final damage value.
                    shield.ProcessIncomingDamage(damageInfo);
                }
            }

            // Every path that reaches here, including those with mode disabled, hands the possibly
            // modified damage info to the vanilla method.
            orig(self, damageInfo);
        }
    }
}
