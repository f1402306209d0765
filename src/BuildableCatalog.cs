/*
 * Keeps a static, in-memory table of every buildable structure: its category, display text, cost,
 * health, damage, armor, upgrade increments, per-player limit and icon source. InitCatalog fills
 * the shared Definitions list from literals and plugin config entries, and UpdateFromConfig later
 * rewrites the config-driven fields on those same objects in place. GetDef looks an entry up by
 * id, and GetOrLoadIcon lazily resolves each entry's icon through Addressables, caching the result
 * on the definition. InitCatalog has to run first: on an empty list GetDef returns null and
 * UpdateFromConfig has nothing to update.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoR2BaseDefense
{
    /// <summary>
    /// Mutable record describing one buildable kind. Instances live in BuildableCatalog.Definitions
    /// and are handed out by reference, so changes made by UpdateFromConfig or by icon caching are
    /// seen by every holder of the same object.
    /// </summary>
    public class BuildableDef
    {
        /// <summary>
        /// Lookup key used by GetDef and by the switch in UpdateFromConfig.
        /// </summary>
        public BuildableId Id;
        public BuildCategory Category;
        public string Name;
        public string ShortDesc;
        /// <summary>
        /// Read from config when the entry is created and read again on every UpdateFromConfig
        /// call, so it tracks config changes without rebuilding the catalog.
        /// </summary>
        public int Cost;
        /// <summary>
        /// Turrets take this from config, and UpdateFromConfig refreshes it for them. Blocks, traps
        /// and stations use a fixed literal that UpdateFromConfig never changes.
        /// </summary>
        public float MaxHealth;
        /// <summary>
        /// Entries that never assign it keep the float default 0. That covers every wall, ramp,
        /// door and block, plus the heal, repair and money stations.
        /// </summary>
        public float BaseDamage;
        public float BaseArmor;
        /// <summary>
        /// Every block and trap entry sets this to 0. Turrets all share LimitPerTurretType, and
        /// each station reads its own limit entry from config.
        /// </summary>
        public int MaxLimitPerPlayer;
        /// <summary>
        /// Set to true exactly for the entries in the BlocksAndTraps category, so in this catalog
        /// it always agrees with Category.
        /// </summary>
        public bool IsBlockOrTrap;
        /// <summary>
        /// Addressables key that GetOrLoadIcon passes to LoadAssetAsync. If the key fails to load,
        /// ThemeColor is used for the icon instead.
        /// </summary>
        public string IconAddress;
        /// <summary>
        /// Tints the entry and also fills the solid fallback icon when the addressable icon cannot
        /// be loaded.
        /// </summary>
        public Color ThemeColor;
        /// <summary>
        /// Null until the first GetOrLoadIcon call, then holds either the loaded texture or the
        /// generated fallback. Nothing here clears it, so a fallback is kept for the life of this
        /// definition object.
        /// </summary>
        public Texture2D CachedIcon;

        /// <summary>
        /// The three upgrade increments are plain literals per entry and are not refreshed by
        /// UpdateFromConfig. Fields an entry leaves out stay 0, so walls have no damage increment.
        /// </summary>
        public float UpgradeHealthBonus;
        public float UpgradeDamageBonus;
        public float UpgradeArmorBonus;
    }

    /// <summary>
    /// All state lives in the static Definitions list. Methods here read or mutate that list and
    /// its entries; nothing is copied per caller.
    /// </summary>
    public static class BuildableCatalog
    {
        /// <summary>
        /// Public and mutable. The order of the Add calls in InitCatalog is the list order, and
        /// because GetDef takes the first match, an id added twice would hide its later entry.
        /// </summary>
        public static List<BuildableDef> Definitions = new List<BuildableDef>();

        /// <summary>
        /// Rebuilds the whole catalog from scratch. Each config entry's Value is read at call time,
        /// so the plugin's config must already be bound before this runs.
        /// </summary>
        public static void InitCatalog()
        {
            // Clearing first lets InitCatalog be called more than once without duplicating
            // entries. The old definition objects, and any icons cached on them, are dropped from
            // the list; references held elsewhere keep pointing at those old objects.
            Definitions.Clear();

            // Start of the twelve BlocksAndTraps entries. For each, only Cost comes from config;
            // health, armor and upgrade values are literals, and the limit is 0.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.LightBarricade,
                Category = BuildCategory.BlocksAndTraps,
                Name = "Низкая Баррикада",
                ShortDesc = "Преграда по пояс: задерживает врагов, но позволяет стрелять поверх неё",
                Cost = BaseDefensePlugin.CostLightBarricade.Value,
                MaxHealth = 850f,
                BaseArmor = 10f,
                UpgradeHealthBonus = 340f,
                UpgradeArmorBonus = 4f,
                MaxLimitPerPlayer = 0,
                IsBlockOrTrap = true,
                IconAddress = "RoR2/Base/ArmorPlate/texRepulsionArmorPlateIcon.png",
                ThemeColor = new Color(0.55f, 0.65f, 0.75f)
            });

            // Standard wall. Compared with the low barricade it has higher literal health and
            // armor: 1400 against 850 health, and 15 against 10 armor.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.WallBlock,
                Category = BuildCategory.BlocksAndTraps,
                Name = "Крепкая Стена",
                ShortDesc = "Стандартная стена для перекрытия коридоров",
                Cost = BaseDefensePlugin.CostWallBlock.Value,
                MaxHealth = 1400f,
                BaseArmor = 15f,
                UpgradeHealthBonus = 550f,
                UpgradeArmorBonus = 5f,
                MaxLimitPerPlayer = 0,
                IsBlockOrTrap = true,
                IconAddress = "RoR2/Base/Buckler/texRoseBucklerIcon.png",
                ThemeColor = new Color(0.45f, 0.55f, 0.68f)
            });

            // Tall wall with 2400 health and 22 armor. Its upgrade adds 900 health, the largest
            // health increment among the walls.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.HighWallBlock,
                Category = BuildCategory.BlocksAndTraps,
                Name = "Высокая Стена",
                ShortDesc = "Двухуровневая 6-метровая стена: защищает базу от высоких монстров и прыгунов",
                Cost = BaseDefensePlugin.CostHighWallBlock.Value,
                MaxHealth = 2400f,
                BaseArmor = 22f,
                UpgradeHealthBonus = 900f,
                UpgradeArmorBonus = 7f,
                MaxLimitPerPlayer = 0,
                IsBlockOrTrap = true,
                IconAddress = "RoR2/Base/ShieldOnly/texShieldBugIcon.png",
                ThemeColor = new Color(0.38f, 0.52f, 0.70f)
            });

            // Long wall sits between the standard and tall walls on health (2200) and armor (20).
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.LongWallBlock,
                Category = BuildCategory.BlocksAndTraps,
                Name = "Длинная Стена",
                ShortDesc = "Широкая 7-метровая крепостная стена для быстрой застройки периметра",
                Cost = BaseDefensePlugin.CostLongWallBlock.Value,
                MaxHealth = 2200f,
                BaseArmor = 20f,
                UpgradeHealthBonus = 850f,
                UpgradeArmorBonus = 6f,
                MaxLimitPerPlayer = 0,
                IsBlockOrTrap = true,
                IconAddress = "RoR2/Base/BarrierOnOverheal/texAegisIcon.png",
                ThemeColor = new Color(0.40f, 0.50f, 0.62f)
            });

            // Pillar has lower health than the tall and long walls but higher armor (25) than any
            // wall.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.PillarBlock,
                Category = BuildCategory.BlocksAndTraps,
                Name = "Колонна",
                ShortDesc = "Высокая бронированная опорная колонна для углов стен и установки турелей сверху",
                Cost = BaseDefensePlugin.CostPillarBlock.Value,
                MaxHealth = 1750f,
                BaseArmor = 25f,
                UpgradeHealthBonus = 680f,
                UpgradeArmorBonus = 7f,
                MaxLimitPerPlayer = 0,
                IsBlockOrTrap = true,
                IconAddress = "RoR2/Base/BossDamageBonus/texAPRoundsIcon.png",
                ThemeColor = new Color(0.50f, 0.58f, 0.66f)
            });

            // Window wall. Its stats sit slightly below the standard wall: 1250 health against
            // 1400, with the same 15 armor.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.WindowBlock,
                Category = BuildCategory.BlocksAndTraps,
                Name = "Стена с Бойницей (Окно)",
                ShortDesc = "Блокирует проход монстрам, но имеет центральное окно для прострела",
                Cost = BaseDefensePlugin.CostWindowBlock.Value,
                MaxHealth = 1250f,
                BaseArmor = 15f,
                UpgradeHealthBonus = 500f,
                UpgradeArmorBonus = 5f,
                MaxLimitPerPlayer = 0,
                IsBlockOrTrap = true,
                IconAddress = "RoR2/Base/CritGlasses/texGlassesIcon.png",
                ThemeColor = new Color(0.50f, 0.68f, 0.82f)
            });

            // The description embeds the interact key's config value as text at build time.
            // UpdateFromConfig does not rebuild strings, so a changed key shows only after
            // InitCatalog runs again.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.DoorBlock,
                Category = BuildCategory.BlocksAndTraps,
                Name = "Функциональная Дверь",
                ShortDesc = $"Открывается и закрывается игроками по кнопке [{BaseDefensePlugin.InteractDoorKey.Value}]",
                Cost = BaseDefensePlugin.CostDoorBlock.Value,
                MaxHealth = 1600f,
                BaseArmor = 20f,
                UpgradeHealthBonus = 640f,
                UpgradeArmorBonus = 6f,
                MaxLimitPerPlayer = 0,
                IsBlockOrTrap = true,
                IconAddress = "RoR2/Base/TreasureCache/texRustedKeyIcon.png",
                ThemeColor = new Color(0.25f, 0.78f, 0.88f)
            });

            // The two ramps differ in angle. The 30° ramp is slightly weaker than the 60° one:
            // 1200 against 1350 health, and 15 against 18 armor.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.RampBlock,
                Category = BuildCategory.BlocksAndTraps,
                Name = "Уклон (Рампа 30°)",
                ShortDesc = "Пологий пандус 30° для плавного подъема на стены и возвышенности",
                Cost = BaseDefensePlugin.CostRampBlock.Value,
                MaxHealth = 1200f,
                BaseArmor = 15f,
                UpgradeHealthBonus = 480f,
                UpgradeArmorBonus = 5f,
                MaxLimitPerPlayer = 0,
                IsBlockOrTrap = true,
                IconAddress = "RoR2/Base/Feather/texFeatherIcon.png",
                ThemeColor = new Color(0.60f, 0.65f, 0.55f)
            });

            // The steep ramp has its own cost entry in config, separate from the 30° ramp.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.Ramp60Block,
                Category = BuildCategory.BlocksAndTraps,
                Name = "Крутая Рампа (60°)",
                ShortDesc = "Крутой штурмовой подъем под углом 60° для выхода на высокие стены и башни",
                Cost = BaseDefensePlugin.CostRamp60Block.Value,
                MaxHealth = 1350f,
                BaseArmor = 18f,
                UpgradeHealthBonus = 520f,
                UpgradeArmorBonus = 5f,
                MaxLimitPerPlayer = 0,
                IsBlockOrTrap = true,
                IconAddress = "RoR2/Base/Hoof/texPaulHoofIcon.png",
                ThemeColor = new Color(0.55f, 0.68f, 0.52f)
            });

            // Heavy block has the highest literal health (2800) and armor (35) in the catalog,
            // with upgrade increments of 1100 health and 10 armor.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.HeavyBlock,
                Category = BuildCategory.BlocksAndTraps,
                Name = "Силовой Блок-Бастион",
                ShortDesc = "Массивный бронированный куб с огромным запасом прочности против Титанов",
                Cost = BaseDefensePlugin.CostHeavyBlock.Value,
                MaxHealth = 2800f,
                BaseArmor = 35f,
                UpgradeHealthBonus = 1100f,
                UpgradeArmorBonus = 10f,
                MaxLimitPerPlayer = 0,
                IsBlockOrTrap = true,
                IconAddress = "RoR2/Base/Knurl/texKnurlIcon.png",
                ThemeColor = new Color(0.35f, 0.50f, 0.85f)
            });

            // First block or trap with a nonzero BaseDamage and UpgradeDamageBonus; the spring
            // trap below is the only other one.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.SpikePlatform,
                Category = BuildCategory.BlocksAndTraps,
                Name = "Шипастая Платформа",
                ShortDesc = "Мало ХП, но наносит периодический урон и кровотечение врагам, стоящим на ней",
                Cost = BaseDefensePlugin.CostSpikePlatform.Value,
                MaxHealth = 380f,
                BaseDamage = 18f,
                BaseArmor = 5f,
                UpgradeHealthBonus = 160f,
                UpgradeDamageBonus = 8f,
                UpgradeArmorBonus = 3f,
                MaxLimitPerPlayer = 0,
                IsBlockOrTrap = true,
                IconAddress = "RoR2/Base/BleedOnHit/texTriTipIcon.png",
                ThemeColor = new Color(0.85f, 0.25f, 0.25f)
            });

            // Spring trap stats are low like the spike platform's: 420 health and 15 damage, with
            // damage rising by 6 per upgrade.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.SpringTrap,
                Category = BuildCategory.BlocksAndTraps,
                Name = "Пружинная Установка (5x)",
                ShortDesc = "5 раз высоко подбрасывает наступивших врагов в воздух, после чего разрушается",
                Cost = BaseDefensePlugin.CostSpringTrap.Value,
                MaxHealth = 420f,
                BaseDamage = 15f,
                BaseArmor = 5f,
                UpgradeHealthBonus = 180f,
                UpgradeDamageBonus = 6f,
                UpgradeArmorBonus = 3f,
                MaxLimitPerPlayer = 0,
                IsBlockOrTrap = true,
                IconAddress = "RoR2/Base/JumpBoost/texWaxQuailIcon.png",
                ThemeColor = new Color(0.95f, 0.65f, 0.15f)
            });

            // Start of the six Turrets entries. Health, damage and armor all come from config
            // here, and every turret shares the single LimitPerTurretType entry, unlike stations.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.MachineGunTurret,
                Category = BuildCategory.Turrets,
                Name = "Пулеметная Турель",
                ShortDesc = "Скорострельная шестиствольная турель базовой огневой поддержки",
                Cost = BaseDefensePlugin.CostMachineGunTurret.Value,
                MaxHealth = BaseDefensePlugin.TurretMGHealth.Value,
                BaseDamage = BaseDefensePlugin.TurretMGDamage.Value,
                BaseArmor = BaseDefensePlugin.TurretMGArmor.Value,
                UpgradeHealthBonus = 180f,
                UpgradeDamageBonus = 5f,
                UpgradeArmorBonus = 4f,
                MaxLimitPerPlayer = BaseDefensePlugin.LimitPerTurretType.Value,
                IsBlockOrTrap = false,
                IconAddress = "RoR2/Base/Syringe/texSyringeIcon.png",
                ThemeColor = new Color(0.25f, 0.9f, 0.4f)
            });

            // Flame turret has the largest health increment among turrets (260) and the same
            // damage increment (5) as the machine gun.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.FlameTurret,
                Category = BuildCategory.Turrets,
                Name = "Турель-Огнемет",
                ShortDesc = "Выпускает струю пламени Изобретательницы (Flamethrower), сжигая группы врагов",
                Cost = BaseDefensePlugin.CostFlameTurret.Value,
                MaxHealth = BaseDefensePlugin.TurretFlameHealth.Value,
                BaseDamage = BaseDefensePlugin.TurretFlameDamage.Value,
                BaseArmor = BaseDefensePlugin.TurretFlameArmor.Value,
                UpgradeHealthBonus = 260f,
                UpgradeDamageBonus = 5f,
                UpgradeArmorBonus = 6f,
                MaxLimitPerPlayer = BaseDefensePlugin.LimitPerTurretType.Value,
                IsBlockOrTrap = false,
                IconAddress = "RoR2/Base/IgniteOnKill/texGasolineIcon.png",
                ThemeColor = new Color(1.0f, 0.42f, 0.08f)
            });

            // Tesla turret follows the same pattern: config-driven base stats with literal upgrade
            // increments.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.TeslaTurret,
                Category = BuildCategory.Turrets,
                Name = "Электро-Турель (Дуга)",
                ShortDesc = "Стреляет только цепным разрядом, отскакивающим по 5 врагам",
                Cost = BaseDefensePlugin.CostTeslaTurret.Value,
                MaxHealth = BaseDefensePlugin.TurretTeslaHealth.Value,
                BaseDamage = BaseDefensePlugin.TurretTeslaDamage.Value,
                BaseArmor = BaseDefensePlugin.TurretTeslaArmor.Value,
                UpgradeHealthBonus = 190f,
                UpgradeDamageBonus = 6f,
                UpgradeArmorBonus = 4f,
                MaxLimitPerPlayer = BaseDefensePlugin.LimitPerTurretType.Value,
                IsBlockOrTrap = false,
                IconAddress = "RoR2/Base/ChainLightning/texUkuleleIcon.png",
                ThemeColor = new Color(0.15f, 0.85f, 1.0f)
            });

            // Rocket turret adds 8 damage per upgrade, between the tesla's 6 and the laser's 10.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.RocketTurret,
                Category = BuildCategory.Turrets,
                Name = "Ракетная Турель",
                ShortDesc = "Стреляет только самонаводящимися ракетами с взрывным AoE-уроном",
                Cost = BaseDefensePlugin.CostRocketTurret.Value,
                MaxHealth = BaseDefensePlugin.TurretRocketHealth.Value,
                BaseDamage = BaseDefensePlugin.TurretRocketDamage.Value,
                BaseArmor = BaseDefensePlugin.TurretRocketArmor.Value,
                UpgradeHealthBonus = 210f,
                UpgradeDamageBonus = 8f,
                UpgradeArmorBonus = 5f,
                MaxLimitPerPlayer = BaseDefensePlugin.LimitPerTurretType.Value,
                IsBlockOrTrap = false,
                IconAddress = "RoR2/Base/Missile/texAtgMissileIcon.png",
                ThemeColor = new Color(0.95f, 0.75f, 0.18f)
            });

            // Mortar has the largest damage increment of any entry (12). In this list it comes
            // before the laser, while UpdateFromConfig handles it after the laser; the order there
            // has no effect.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.MortarTurret,
                Category = BuildCategory.Turrets,
                Name = "Артиллерийская Мортира",
                ShortDesc = "Каждые 3 сек запускает пушечное ядро по высокой навесной дуге с мощным взрывом при падении",
                Cost = BaseDefensePlugin.CostMortarTurret.Value,
                MaxHealth = BaseDefensePlugin.TurretMortarHealth.Value,
                BaseDamage = BaseDefensePlugin.TurretMortarDamage.Value,
                BaseArmor = BaseDefensePlugin.TurretMortarArmor.Value,
                UpgradeHealthBonus = 230f,
                UpgradeDamageBonus = 12f,
                UpgradeArmorBonus = 5f,
                MaxLimitPerPlayer = BaseDefensePlugin.LimitPerTurretType.Value,
                IsBlockOrTrap = false,
                IconAddress = "RoR2/Base/Behemoth/texBehemothIcon.png",
                ThemeColor = new Color(1.0f, 0.55f, 0.12f)
            });

            // Laser turret is the last of the six turret entries.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.LaserTurret,
                Category = BuildCategory.Turrets,
                Name = "Лазерная Турель",
                ShortDesc = "Стреляет только мощным энергетическим лучом по самым толстым врагам",
                Cost = BaseDefensePlugin.CostLaserTurret.Value,
                MaxHealth = BaseDefensePlugin.TurretLaserHealth.Value,
                BaseDamage = BaseDefensePlugin.TurretLaserDamage.Value,
                BaseArmor = BaseDefensePlugin.TurretLaserArmor.Value,
                UpgradeHealthBonus = 200f,
                UpgradeDamageBonus = 10f,
                UpgradeArmorBonus = 4f,
                MaxLimitPerPlayer = BaseDefensePlugin.LimitPerTurretType.Value,
                IsBlockOrTrap = false,
                IconAddress = "RoR2/Base/LaserTurbine/texLaserTurbineIcon.png",
                ThemeColor = new Color(1.0f, 0.18f, 0.35f)
            });

            // Start of the four Stations entries. Health and armor are literals; cost and limit
            // come from separate config entries per station.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.HealStation,
                Category = BuildCategory.Stations,
                Name = "Хил-Станция (Игроки)",
                ShortDesc = "Аура 12м: регенерирует здоровье ТОЛЬКО игрокам (не лечит постройки)",
                Cost = BaseDefensePlugin.CostHealStation.Value,
                MaxHealth = 550f,
                BaseArmor = 15f,
                UpgradeHealthBonus = 220f,
                UpgradeArmorBonus = 5f,
                MaxLimitPerPlayer = BaseDefensePlugin.LimitHealStation.Value,
                IsBlockOrTrap = false,
                IconAddress = "RoR2/Base/Mushroom/texMushroomIcon.png",
                ThemeColor = new Color(0.2f, 1.0f, 0.45f)
            });

            // Repair station has the same literal health, armor and upgrade values as the heal
            // station; only cost, limit, icon and color differ.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.RepairStation,
                Category = BuildCategory.Stations,
                Name = "Ремонтная Станция (База)",
                ShortDesc = "Аура 14м: плавно чинит укрепительные блоки и турели (не лечит игроков)",
                Cost = BaseDefensePlugin.CostRepairStation.Value,
                MaxHealth = 550f,
                BaseArmor = 15f,
                UpgradeHealthBonus = 220f,
                UpgradeArmorBonus = 5f,
                MaxLimitPerPlayer = BaseDefensePlugin.LimitRepairStation.Value,
                IsBlockOrTrap = false,
                IconAddress = "RoR2/Base/Medkit/texMedkitIcon.png",
                ThemeColor = new Color(0.2f, 0.68f, 1.0f)
            });

            // Money generator uses the lowest station stats: 420 health, 5 armor and a 3-armor
            // upgrade.
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.MoneyGenerator,
                Category = BuildCategory.Stations,
                Name = "Денежный Генератор",
                ShortDesc = "Выдает золото игрокам, которые стоят внутри рабочей зоны (8м)",
                Cost = BaseDefensePlugin.CostMoneyGen.Value,
                MaxHealth = 420f,
                BaseArmor = 5f,
                UpgradeHealthBonus = 170f,
                UpgradeArmorBonus = 3f,
                MaxLimitPerPlayer = BaseDefensePlugin.LimitMoneyGenerator.Value,
                IsBlockOrTrap = false,
                IconAddress = "RoR2/Base/BonusGoldPackOnKill/texTomeIcon.png",
                ThemeColor = new Color(1.0f, 0.85f, 0.15f)
            });

            // Drone station is the only station with a BaseDamage (12) and a damage increment (5).
            Definitions.Add(new BuildableDef
            {
                Id = BuildableId.DroneStation,
                Category = BuildCategory.Stations,
                Name = "Дрон-Станция",
                ShortDesc = "Каждые 10 сек выпускает боевого дрона с малым запасом ХП (до 3 шт.)",
                Cost = BaseDefensePlugin.CostDroneStation.Value,
                MaxHealth = 600f,
                BaseDamage = 12f,
                BaseArmor = 15f,
                UpgradeHealthBonus = 240f,
                UpgradeDamageBonus = 5f,
                UpgradeArmorBonus = 5f,
                MaxLimitPerPlayer = BaseDefensePlugin.LimitDroneStation.Value,
                IsBlockOrTrap = false,
                IconAddress = "RoR2/Base/DroneBackup/texStrikeDroneIcon.png",
                ThemeColor = new Color(0.35f, 0.75f, 0.95f)
            });
        }

        /// <summary>
        /// Mutates the existing definition objects rather than rebuilding them. References obtained
        /// earlier from GetDef stay valid, and any cached icons are kept. Names, descriptions,
        /// upgrade values, and the literal health and armor of blocks and stations are left as they
        /// are.
        /// </summary>
        public static void UpdateFromConfig()
        {
            // Walks every current entry. On an empty list, for example before InitCatalog, the
            // loop does nothing.
            foreach (var b in Definitions)
            {
                // Ids with no case here are left unchanged. Each case reads the same config
                // entries InitCatalog used for that id, so both methods must be edited together
                // when an entry gains a config source.
                switch (b.Id)
                {
                    // Block and trap cases refresh only Cost; the limit stays at the 0 that
                    // InitCatalog set.
                    case BuildableId.LightBarricade: b.Cost = BaseDefensePlugin.CostLightBarricade.Value; break;
                    case BuildableId.WallBlock: b.Cost = BaseDefensePlugin.CostWallBlock.Value; break;
                    case BuildableId.HighWallBlock: b.Cost = BaseDefensePlugin.CostHighWallBlock.Value; break;
                    case BuildableId.LongWallBlock: b.Cost = BaseDefensePlugin.CostLongWallBlock.Value; break;
                    case BuildableId.PillarBlock: b.Cost = BaseDefensePlugin.CostPillarBlock.Value; break;
                    case BuildableId.WindowBlock: b.Cost = BaseDefensePlugin.CostWindowBlock.Value; break;
                    case BuildableId.DoorBlock: b.Cost = BaseDefensePlugin.CostDoorBlock.Value; break;
                    case BuildableId.RampBlock: b.Cost = BaseDefensePlugin.CostRampBlock.Value; break;
                    case BuildableId.Ramp60Block: b.Cost = BaseDefensePlugin.CostRamp60Block.Value; break;
                    case BuildableId.HeavyBlock: b.Cost = BaseDefensePlugin.CostHeavyBlock.Value; break;
                    case BuildableId.SpikePlatform: b.Cost = BaseDefensePlugin.CostSpikePlatform.Value; break;
                    case BuildableId.SpringTrap: b.Cost = BaseDefensePlugin.CostSpringTrap.Value; break;
                    
                    // Turret cases refresh every config-driven field: cost, health, damage, armor
                    // and the shared per-type limit.
                    case BuildableId.MachineGunTurret: 
                        b.Cost = BaseDefensePlugin.CostMachineGunTurret.Value;
                        b.MaxHealth = BaseDefensePlugin.TurretMGHealth.Value;
                        b.BaseDamage = BaseDefensePlugin.TurretMGDamage.Value;
                        b.BaseArmor = BaseDefensePlugin.TurretMGArmor.Value;
                        b.MaxLimitPerPlayer = BaseDefensePlugin.LimitPerTurretType.Value;
                        break;
                    case BuildableId.FlameTurret: 
                        b.Cost = BaseDefensePlugin.CostFlameTurret.Value;
                        b.MaxHealth = BaseDefensePlugin.TurretFlameHealth.Value;
                        b.BaseDamage = BaseDefensePlugin.TurretFlameDamage.Value;
                        b.BaseArmor = BaseDefensePlugin.TurretFlameArmor.Value;
                        b.MaxLimitPerPlayer = BaseDefensePlugin.LimitPerTurretType.Value;
                        break;
                    case BuildableId.TeslaTurret: 
                        b.Cost = BaseDefensePlugin.CostTeslaTurret.Value;
                        b.MaxHealth = BaseDefensePlugin.TurretTeslaHealth.Value;
                        b.BaseDamage = BaseDefensePlugin.TurretTeslaDamage.Value;
                        b.BaseArmor = BaseDefensePlugin.TurretTeslaArmor.Value;
                        b.MaxLimitPerPlayer = BaseDefensePlugin.LimitPerTurretType.Value;
                        break;
                    case BuildableId.RocketTurret: 
                        b.Cost = BaseDefensePlugin.CostRocketTurret.Value;
                        b.MaxHealth = BaseDefensePlugin.TurretRocketHealth.Value;
                        b.BaseDamage = BaseDefensePlugin.TurretRocketDamage.Value;
                        b.BaseArmor = BaseDefensePlugin.TurretRocketArmor.Value;
                        b.MaxLimitPerPlayer = BaseDefensePlugin.LimitPerTurretType.Value;
                        break;
                    case BuildableId.LaserTurret: 
                        b.Cost = BaseDefensePlugin.CostLaserTurret.Value;
                        b.MaxHealth = BaseDefensePlugin.TurretLaserHealth.Value;
                        b.BaseDamage = BaseDefensePlugin.TurretLaserDamage.Value;
                        b.BaseArmor = BaseDefensePlugin.TurretLaserArmor.Value;
                        b.MaxLimitPerPlayer = BaseDefensePlugin.LimitPerTurretType.Value;
                        break;
                    case BuildableId.MortarTurret: 
                        b.Cost = BaseDefensePlugin.CostMortarTurret.Value;
                        b.MaxHealth = BaseDefensePlugin.TurretMortarHealth.Value;
                        b.BaseDamage = BaseDefensePlugin.TurretMortarDamage.Value;
                        b.BaseArmor = BaseDefensePlugin.TurretMortarArmor.Value;
                        b.MaxLimitPerPlayer = BaseDefensePlugin.LimitPerTurretType.Value;
                        break;
                    
                    // Station cases refresh cost and limit only, matching the fields InitCatalog
                    // reads from config for stations.
                    case BuildableId.HealStation: 
                        b.Cost = BaseDefensePlugin.CostHealStation.Value;
                        b.MaxLimitPerPlayer = BaseDefensePlugin.LimitHealStation.Value;
                        break;
                    case BuildableId.RepairStation: 
                        b.Cost = BaseDefensePlugin.CostRepairStation.Value;
                        b.MaxLimitPerPlayer = BaseDefensePlugin.LimitRepairStation.Value;
                        break;
                    case BuildableId.MoneyGenerator: 
                        b.Cost = BaseDefensePlugin.CostMoneyGen.Value;
                        b.MaxLimitPerPlayer = BaseDefensePlugin.LimitMoneyGenerator.Value;
                        break;
                    case BuildableId.DroneStation: 
                        b.Cost = BaseDefensePlugin.CostDroneStation.Value;
                        b.MaxLimitPerPlayer = BaseDefensePlugin.LimitDroneStation.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Linear search with List.Find. It returns the first entry whose Id matches, or null when
        /// none does, for instance before InitCatalog or for an id not in the list. Callers must
        /// handle the null.
        /// </summary>
        public static BuildableDef GetDef(BuildableId id)
        {
            return Definitions.Find(d => d.Id == id);
        }

        /// <summary>
        /// def must not be null, since its fields are read immediately. The first call per
        /// definition does the loading; later calls return the cached texture, whether that is the
        /// real icon or the fallback.
        /// </summary>
        public static Texture2D GetOrLoadIcon(BuildableDef def)
        {
            // Cache hit. This also means a failed load is never retried for this object, because
            // the fallback is cached too.
            if (def.CachedIcon != null) return def.CachedIcon;

            try
            {
                // WaitForCompletion blocks the calling thread until the addressable load finishes,
                // so the first call for each icon can stall the caller.
                var tex = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Texture2D>(def.IconAddress).WaitForCompletion();
                // A load that finishes with no texture is treated like a failure and falls through
                // to the fallback below.
                if (tex != null)
                {
                    def.CachedIcon = tex;
                    return tex;
                }
            }
            catch { }

            // Builds a 32×32 solid square. The pixel array holds 32 × 32 = 1024 entries, and every
            // one is set to ThemeColor. For the laser turret, that gives a flat pink-red square.
            Texture2D fallback = new Texture2D(32, 32);
            Color[] pixels = new Color[32 * 32];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = def.ThemeColor;
            fallback.SetPixels(pixels);
            // Apply pushes the SetPixels changes to the texture; without it the new pixels would
            // not be used when the texture is drawn.
            fallback.Apply();
            // The fallback is cached so later calls skip both the addressable load and the pixel
            // fill.
            def.CachedIcon = fallback;
            return fallback;
        }
    }
}
