/*
 * Holds the client's copy of the core, wave, mutator, enemy-highlight and respawn values for the
 * HUD, starting from default values until network messages overwrite them. NetSyncCoreAndWaveState
 * and NetSyncPlayerRespawnTimer write the plain fields directly. ApplyHighlightedEnemies replaces
 * the highlight list and turns on an outline for each listed enemy body that this client can
 * resolve. Nothing here is sent back to the server; readers see whatever the last received message
 * set.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using System.Collections.Generic;

namespace RoR2BaseDefense
{
    /// <summary>
    /// Клиентское состояние интерфейса Энергетического ядра, волн и респауна (синхронизируется с сервера)
    /// </summary>
    public static class ClientHudState
    {
        /// <summary>
        /// These defaults show only until the first NetSyncCoreAndWaveState arrives, because its
        /// OnReceived overwrites all thirteen of these fields at once.
        /// </summary>
        public static int CurrentWave = 0;
        public static int MaxWaves = 15;
        public static int AliveEnemiesCount = 0;
        public static bool IsWaveActive = false;
        public static bool WaitingForManualStart = true;
        public static float CoreHealth = 3500f;
        public static float CoreMaxHealth = 3500f;
        public static float CoreShield = 1500f;
        public static float CoreMaxShield = 1500f;
        public static float ShieldRechargeTimer = 0f;
        public static bool IsShieldBroken = false;
        public static WaveMutatorType ActiveMutator = WaveMutatorType.None;
        public static float CorePulseCooldownTimer = 0f;

        public static List<NetworkInstanceId> HighlightedEnemyBodyNetIds = new List<NetworkInstanceId>();

        /// <summary>
        /// LocalRespawnMasterNetId and LocalRespawnTimer are written together from the same
        /// NetSyncPlayerRespawnTimer message, so they always describe the same master.
        /// </summary>
        public static NetworkInstanceId LocalRespawnMasterNetId;

        public static void ApplyHighlightedEnemies(List<NetworkInstanceId> ids)
        {
            // A null argument becomes an empty list, so the loop and later readers never see null.
            // A non-null list is stored by reference, so the caller's list becomes the shared
            // state.
            HighlightedEnemyBodyNetIds = ids ?? new List<NetworkInstanceId>();

            foreach (NetworkInstanceId bodyNetId in HighlightedEnemyBodyNetIds)
            {
                // Ids with no matching object on this client are skipped, and nothing retries them
                // later.
                GameObject bodyObj = Util.FindNetworkObject(bodyNetId);
                if (bodyObj != null && bodyObj.TryGetComponent<CharacterBody>(out CharacterBody body))
                {
                    ModelLocator ml = body.modelLocator;
                    if (ml != null && ml.modelTransform != null)
                    {
                        // Only the first renderer found under the model gets the outline, so a
                        // body with several renderers is only partly highlighted.
                        Renderer render = ml.modelTransform.GetComponentInChildren<Renderer>();
                        if (render != null)
                        {
                            // An existing Highlight is reused, so calling again with the same id
                            // does not stack components.
                            RoR2.Highlight highlight = bodyObj.GetComponent<RoR2.Highlight>();
                            if (highlight == null)
                            {
                                highlight = bodyObj.AddComponent<RoR2.Highlight>();
                            }
                            highlight.targetRenderer = render;
                            highlight.strength = 1.0f;
                            highlight.highlightColor = RoR2.Highlight.HighlightColor.teleporter;
                            // This method only ever sets isOn to true. Bodies left out of a later
                            // list keep their outline.
                            highlight.isOn = true;
                        }
                    }
                }
            }
        }

        public static float LocalRespawnTimer = 0f;
    }
}
