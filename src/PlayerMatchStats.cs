
/*
 * Plain per-player match counters with no logic of their own; every field starts at zero.
 */
namespace RoR2BaseDefense
{
    /// <summary>
    /// Per-player match totals.
    /// </summary>
    public class PlayerMatchStats
    {
        public int Kills;
        public float DamageDealt;
        public int StructuresBuilt;
        public int StructuresDemolished;
        public int TotalMoneyEarned;
        public int DeathsCount;
    }
}
