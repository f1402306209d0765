using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using RoR2.ContentManagement;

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
