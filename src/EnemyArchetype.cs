using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using RoR2;
using RoR2.Networking;
using R2API;
using MonoMod.RuntimeDetour;
using TMPro;

namespace RoR2BaseDefense
{
    public enum EnemyArchetype
    {
        Swarm,
        Titan,
        Demolition,
        Basic,
        Destroyer
    }
}
