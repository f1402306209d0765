/*
 * Registers each custom network message type with R2API's NetworkingAPI so peers can send and
 * handle them. This must run on host and clients alike before any of these messages is sent.
 */
using R2API.Networking;

namespace RoR2BaseDefense
{
    public static class NetworkMessages
    {
        public static void RegisterMessages()
        {
            NetworkingAPI.RegisterMessageType<NetRequestPlaceStructure>();
            NetworkingAPI.RegisterMessageType<NetRequestDemolishStructure>();
            NetworkingAPI.RegisterMessageType<NetRequestUpgradeStructure>();
            NetworkingAPI.RegisterMessageType<NetRequestToggleDoor>();
            NetworkingAPI.RegisterMessageType<NetRequestStartNextWave>();
            NetworkingAPI.RegisterMessageType<NetRequestRestartMatch>();
            NetworkingAPI.RegisterMessageType<NetRequestCorePulse>();
            NetworkingAPI.RegisterMessageType<NetRequestGlobalRepairAll>();

            NetworkingAPI.RegisterMessageType<NetSyncCoreAndWaveState>();
            NetworkingAPI.RegisterMessageType<NetSyncStructureMetadata>();
            NetworkingAPI.RegisterMessageType<NetSyncStructureUpgrade>();
            NetworkingAPI.RegisterMessageType<NetSyncDoorState>();
            // The lobby configurator sends this message to clients, so it has to be registered
            // before the host changes settings.
            NetworkingAPI.RegisterMessageType<NetSyncLobbyConfig>();
            NetworkingAPI.RegisterMessageType<NetSyncPlayerRespawnTimer>();
            NetworkingAPI.RegisterMessageType<NetSyncGameOverStats>();

            NetworkingAPI.RegisterMessageType<NetSyncHighlightedEnemies>();
            NetworkingAPI.RegisterMessageType<NetSyncCorePulseEffect>();
            NetworkingAPI.RegisterMessageType<NetSyncMortarShellVisual>();
        }
    }
}
