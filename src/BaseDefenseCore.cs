
/*
 * Declares the building categories and an identifier for each buildable structure.
 * BuildingServerManager looks up each identifier's definition, and the category decides which
 * build limits apply.
 */
namespace RoR2BaseDefense
{
    /// <summary>
    /// Категории строительных элементов
    /// </summary>
    public enum BuildCategory
    {
        /// <summary>
        /// CanPlayerBuild lets this category skip both the per-type limit and the turret limit.
        /// </summary>
        BlocksAndTraps,
        /// <summary>
        /// Every structure in this category also counts toward the player-wide total turret limit.
        /// </summary>
        Turrets,
        Stations,
        GlobalRepair
    }

    /// <summary>
    /// Уникальные идентификаторы компонентов строительства
    /// </summary>
    public enum BuildableId
    {
        /// <summary>
        /// These values are keys for BuildableCatalog.GetDef and are sent to clients in
        /// NetSyncStructureMetadata.
        /// </summary>
        LightBarricade,     // 0
        HeavyBlock,         // 1
        MachineGunTurret,   // 2
        RocketTurret,       // 3
        LaserTurret,        // 4
        TeslaTurret,        // 5
        FlameTurret,        // 6
        DroneStation,       // 7
        MoneyGenerator,     // 8
        HealStation,        // 9
        WallBlock,          // 10
        RampBlock,          // 11
        WindowBlock,        // 12
        DoorBlock,          // 13
        LongWallBlock,      // 14
        SpikePlatform,      // 15
        SpringTrap,         // 16
        RepairStation,      // 17
        Ramp60Block,        // 18
        HighWallBlock,      // 19
        PillarBlock,        // 20
        MortarTurret        // 21
    }
}
