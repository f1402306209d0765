using BepInEx.Configuration;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using R2API.Networking.Interfaces;
using R2API;
using KinematicCharacterController;
using MonoMod.RuntimeDetour;
using TMPro;

namespace RoR2BaseDefense
{
    public enum WaveMutatorType
    {
        None,
        AerialAssault,
        EliteVanguard,
        Siege
    }
}
