
namespace RoR2BaseDefense
{
    /// <summary>
    /// Per-player match totals. DeathsCount starts at zero explicitly; the other counters rely on
    /// default zero values.
    /// </summary>
    public class PlayerMatchStats
    {
        public int Kills;
        public float DamageDealt;
        public int StructuresBuilt;
        public int StructuresDemolished;
        public int TotalMoneyEarned;
        public int DeathsCount = 0;
    }
}
