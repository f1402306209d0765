/*
 * Defines the network messages for base-defense actions and state, each a struct whose Serialize
 * writes its fields and whose Deserialize reads them back in the same order and with the same
 * types. Request messages carry network ids, usually of a player's CharacterMaster and a target
 * body. On arrival they return unless NetworkServer.active is true, resolve the ids with
 * Util.FindNetworkObject, and pass the resolved components to BuildingServerManager, a
 * BuildableStructure or BaseDefenseManager.Instance. Sync messages apply state on the receiving
 * side: most return when NetworkServer.active is true, so only pure clients act on them.
 * NetSyncStructureUpgrade and NetSyncDoorState have no such check and apply on every receiver,
 * host included.
 */
using System.Collections.Generic;
using RoR2;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2BaseDefense
{
    /// <summary>
    /// Asks the server to place a structure for a given builder at a given position and rotation;
    /// the buildable id travels as an int and is cast back to BuildableId on arrival.
    /// </summary>
    public struct NetRequestPlaceStructure : INetMessage
    {
        /// <summary>
        /// Network id of the builder's CharacterMaster, resolved back to an object only on the
        /// server in OnReceived.
        /// </summary>
        public NetworkInstanceId BuilderMasterNetId;
        /// <summary>
        /// BuildableId stored as its integer value; the cast back accepts any int, including one
        /// that matches no named BuildableId member.
        /// </summary>
        public int BuildableIdInt;
        public Vector3 Position;
        public Quaternion Rotation;

        public NetRequestPlaceStructure(NetworkInstanceId builderMasterNetId, BuildableId id, Vector3 pos, Quaternion rot)
        {
            BuilderMasterNetId = builderMasterNetId;
            BuildableIdInt = (int)id;
            Position = pos;
            Rotation = rot;
        }

        /// <summary>
        /// The write order here (id, int, Vector3, Quaternion) is the wire layout; Deserialize must
        /// read in the same order, or every later field is misread.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(BuilderMasterNetId);
            writer.Write(BuildableIdInt);
            writer.Write(Position);
            writer.Write(Rotation);
        }

        public void Deserialize(NetworkReader reader)
        {
            BuilderMasterNetId = reader.ReadNetworkId();
            BuildableIdInt = reader.ReadInt32();
            Position = reader.ReadVector3();
            Rotation = reader.ReadQuaternion();
        }

        /// <summary>
        /// Handled only on the server; if the id no longer resolves, or the object has no
        /// CharacterMaster, the request is dropped without any reply.
        /// </summary>
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            GameObject masterObj = Util.FindNetworkObject(BuilderMasterNetId);
            if (masterObj != null && masterObj.TryGetComponent(out CharacterMaster master))
            {
                // This handler only resolves the builder and restores the enum; everything else
                // about the placement is left to ServerPlaceStructure.
                BuildingServerManager.ServerPlaceStructure(master, (BuildableId)BuildableIdInt, Position, Rotation);
            }
        }
    }

    /// <summary>
    /// Asks the server to demolish a structure, naming the requesting player's master and the
    /// structure's body by network id.
    /// </summary>
    public struct NetRequestDemolishStructure : INetMessage
    {
        public NetworkInstanceId PlayerMasterNetId;
        public NetworkInstanceId TargetBodyNetId;

        public NetRequestDemolishStructure(NetworkInstanceId playerMasterNetId, NetworkInstanceId targetBodyNetId)
        {
            PlayerMasterNetId = playerMasterNetId;
            TargetBodyNetId = targetBodyNetId;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(PlayerMasterNetId);
            writer.Write(TargetBodyNetId);
        }

        public void Deserialize(NetworkReader reader)
        {
            PlayerMasterNetId = reader.ReadNetworkId();
            TargetBodyNetId = reader.ReadNetworkId();
        }

        /// <summary>
        /// Both ids must resolve, and the objects must carry a CharacterMaster and a
        /// BuildableStructure respectively; a miss at any step drops the request silently.
        /// </summary>
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            GameObject playerObj = Util.FindNetworkObject(PlayerMasterNetId);
            GameObject targetObj = Util.FindNetworkObject(TargetBodyNetId);

            if (playerObj != null && targetObj != null)
            {
                CharacterMaster playerMaster = playerObj.GetComponent<CharacterMaster>();
                BuildableStructure structure = targetObj.GetComponent<BuildableStructure>();
                if (playerMaster != null && structure != null)
                {
                    BuildingServerManager.ServerDemolishStructure(playerMaster, structure);
                }
            }
        }
    }

    /// <summary>
    /// Same payload and lookup as the demolish request; only the final call differs, sending the
    /// resolved pair to ServerUpgradeStructure.
    /// </summary>
    public struct NetRequestUpgradeStructure : INetMessage
    {
        public NetworkInstanceId PlayerMasterNetId;
        public NetworkInstanceId TargetBodyNetId;

        public NetRequestUpgradeStructure(NetworkInstanceId playerMasterNetId, NetworkInstanceId targetBodyNetId)
        {
            PlayerMasterNetId = playerMasterNetId;
            TargetBodyNetId = targetBodyNetId;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(PlayerMasterNetId);
            writer.Write(TargetBodyNetId);
        }

        public void Deserialize(NetworkReader reader)
        {
            PlayerMasterNetId = reader.ReadNetworkId();
            TargetBodyNetId = reader.ReadNetworkId();
        }

        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            GameObject playerObj = Util.FindNetworkObject(PlayerMasterNetId);
            GameObject targetObj = Util.FindNetworkObject(TargetBodyNetId);

            if (playerObj != null && targetObj != null)
            {
                CharacterMaster playerMaster = playerObj.GetComponent<CharacterMaster>();
                BuildableStructure structure = targetObj.GetComponent<BuildableStructure>();
                if (playerMaster != null && structure != null)
                {
                    BuildingServerManager.ServerUpgradeStructure(playerMaster, structure);
                }
            }
        }
    }

    /// <summary>
    /// Has no payload: the message type alone tells the server to fire the core pulse, and it is
    /// ignored when BaseDefenseManager.Instance is null.
    /// </summary>
    public struct NetRequestCorePulse : INetMessage
    {
        public void Serialize(NetworkWriter writer) { }
        public void Deserialize(NetworkReader reader) { }
        public void OnReceived()
        {
            if (NetworkServer.active && BaseDefenseManager.Instance != null)
            {
                BaseDefenseManager.Instance.ServerTriggerCorePulse();
            }
        }
    }

    /// <summary>
    /// Carries the centre and radius of a core pulse so receivers can draw its visual.
    /// </summary>
    public struct NetSyncCorePulseEffect : INetMessage
    {
        public Vector3 Center;
        public float Radius;

        public NetSyncCorePulseEffect(Vector3 center, float radius)
        {
            Center = center;
            Radius = radius;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(Center);
            writer.Write(Radius);
        }

        public void Deserialize(NetworkReader reader)
        {
            Center = reader.ReadVector3();
            Radius = reader.ReadSingle();
        }

        public void OnReceived()
        {
            // Returns on any server, including a host, so only pure clients spawn the pulse visual
            // here.
            if (NetworkServer.active) return;
            CorePulseVisualEffect.SpawnPulseVisual(Center, Radius);
        }
    }

    /// <summary>
    /// Carries a mortar shell's start point, target point and flight time so clients can draw the
    /// shell's flight.
    /// </summary>
    public struct NetSyncMortarShellVisual : INetMessage
    {
        public Vector3 StartPos;
        public Vector3 TargetPos;
        public float FlightDuration;

        public NetSyncMortarShellVisual(Vector3 start, Vector3 target, float duration)
        {
            StartPos = start;
            TargetPos = target;
            FlightDuration = duration;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(StartPos);
            writer.Write(TargetPos);
            writer.Write(FlightDuration);
        }

        public void Deserialize(NetworkReader reader)
        {
            StartPos = reader.ReadVector3();
            TargetPos = reader.ReadVector3();
            FlightDuration = reader.ReadSingle();
        }

        public void OnReceived()
        {
            if (NetworkServer.active) return;
            // The shell is built from the three synced values alone; the remaining arguments are
            // fixed at null, zero and false.
            MortarShellFlightController.SpawnShell(StartPos, TargetPos, FlightDuration, null, 0f, false, false);
        }
    }

    /// <summary>
    /// Asks the server to repair all structures by a fraction chosen on the sending side.
    /// </summary>
    public struct NetRequestGlobalRepairAll : INetMessage
    {
        public NetworkInstanceId PlayerMasterNetId;
        /// <summary>
        /// Passed unchanged to ServerGlobalRepairAllStructures; this message applies no range check
        /// to it.
        /// </summary>
        public float RepairFraction;

        public NetRequestGlobalRepairAll(NetworkInstanceId playerMasterNetId, float repairFraction)
        {
            PlayerMasterNetId = playerMasterNetId;
            RepairFraction = repairFraction;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(PlayerMasterNetId);
            writer.Write(RepairFraction);
        }

        public void Deserialize(NetworkReader reader)
        {
            PlayerMasterNetId = reader.ReadNetworkId();
            RepairFraction = reader.ReadSingle();
        }

        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            GameObject playerObj = Util.FindNetworkObject(PlayerMasterNetId);
            if (playerObj != null && playerObj.TryGetComponent(out CharacterMaster master))
            {
                BuildingServerManager.ServerGlobalRepairAllStructures(master, RepairFraction);
            }
        }
    }

    /// <summary>
    /// Sends the enemy bodies to highlight on the HUD as a length-prefixed list of network ids.
    /// </summary>
    public struct NetSyncHighlightedEnemies : INetMessage
    {
        public List<NetworkInstanceId> EnemyBodyNetIds;

        public NetSyncHighlightedEnemies(List<NetworkInstanceId> ids)
        {
            // A null argument becomes an empty list, so a constructed message always has a list.
            EnemyBodyNetIds = ids ?? new List<NetworkInstanceId>();
        }

        public void Serialize(NetworkWriter writer)
        {
            // A default-constructed struct skips the constructor and keeps a null list; counting
            // it as zero means only the prefix is written, e.g. null writes a single int 0 and no
            // ids.
            int count = EnemyBodyNetIds != null ? EnemyBodyNetIds.Count : 0;
            writer.Write(count);
            for (int i = 0; i < count; i++)
            {
                writer.Write(EnemyBodyNetIds[i]);
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            // Rebuilds the list from the count prefix: a count of 3 reads exactly three ids, and a
            // count of 0 gives an empty, non-null list.
            int count = reader.ReadInt32();
            EnemyBodyNetIds = new List<NetworkInstanceId>(count);
            for (int i = 0; i < count; i++)
            {
                EnemyBodyNetIds.Add(reader.ReadNetworkId());
            }
        }

        /// <summary>
        /// Applied only on non-server peers, and the raw ids are passed on rather than resolved
        /// objects.
        /// </summary>
        public void OnReceived()
        {
            if (NetworkServer.active) return;
            ClientHudState.ApplyHighlightedEnemies(EnemyBodyNetIds);
        }
    }

    /// <summary>
    /// Pushes a structure's new upgrade level, total invested cost, base stats and spring uses to
    /// receivers, which overwrite their local copies.
    /// </summary>
    public struct NetSyncStructureUpgrade : INetMessage
    {
        public NetworkInstanceId StructureBodyNetId;
        public int NewUpgradeLevel;
        /// <summary>
        /// Holds the total invested cost and is stored into OriginalCost on arrival.
        /// </summary>
        public int TotalInvestedCost;
        public float NewBaseMaxHealth;
        public float NewBaseDamage;
        public float NewBaseArmor;
        public int SpringUsesRemaining;

        public NetSyncStructureUpgrade(
            NetworkInstanceId bodyNetId,
            int level,
            int totalCost,
            float maxHp,
            float dmg,
            float armor,
            int springUses)
        {
            StructureBodyNetId = bodyNetId;
            NewUpgradeLevel = level;
            TotalInvestedCost = totalCost;
            NewBaseMaxHealth = maxHp;
            NewBaseDamage = dmg;
            NewBaseArmor = armor;
            SpringUsesRemaining = springUses;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(StructureBodyNetId);
            writer.Write(NewUpgradeLevel);
            writer.Write(TotalInvestedCost);
            writer.Write(NewBaseMaxHealth);
            writer.Write(NewBaseDamage);
            writer.Write(NewBaseArmor);
            writer.Write(SpringUsesRemaining);
        }

        public void Deserialize(NetworkReader reader)
        {
            StructureBodyNetId = reader.ReadNetworkId();
            NewUpgradeLevel = reader.ReadInt32();
            TotalInvestedCost = reader.ReadInt32();
            NewBaseMaxHealth = reader.ReadSingle();
            NewBaseDamage = reader.ReadSingle();
            NewBaseArmor = reader.ReadSingle();
            SpringUsesRemaining = reader.ReadInt32();
        }

        /// <summary>
        /// Has no server check, so it also runs on a host; the BuildableStructure fields and the
        /// CharacterBody stats are applied independently, each skipped if its component is absent.
        /// </summary>
        public void OnReceived()
        {
            GameObject targetObj = Util.FindNetworkObject(StructureBodyNetId);
            if (targetObj == null) return;

            if (targetObj.TryGetComponent(out BuildableStructure structure))
            {
                structure.UpgradeLevel = NewUpgradeLevel;
                structure.OriginalCost = TotalInvestedCost;
                structure.SpringUsesRemaining = SpringUsesRemaining;
            }

            if (targetObj.TryGetComponent(out CharacterBody body))
            {
                body.baseMaxHealth = NewBaseMaxHealth;
                body.baseDamage = NewBaseDamage;
                body.baseArmor = NewBaseArmor;
                // Zeroing the per-level growth fields makes RecalculateStats use the synced base
                // values alone, without adding growth for the body's level.
                body.levelMaxHealth = 0f;
                body.levelDamage = 0f;
                body.levelArmor = 0f;
                // Must follow the field writes so derived stats such as max health, damage and
                // armor pick up the new base values.
                body.RecalculateStats();
            }
        }
    }

    /// <summary>
    /// Asks the server to toggle a door structure identified by its body network id.
    /// </summary>
    public struct NetRequestToggleDoor : INetMessage
    {
        public NetworkInstanceId DoorBodyNetId;

        public NetRequestToggleDoor(NetworkInstanceId doorBodyNetId)
        {
            DoorBodyNetId = doorBodyNetId;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(DoorBodyNetId);
        }

        public void Deserialize(NetworkReader reader)
        {
            DoorBodyNetId = reader.ReadNetworkId();
        }

        public void OnReceived()
        {
            // Only the server toggles; an unresolved id or an object without BuildableStructure
            // drops the request.
            if (!NetworkServer.active) return;
            GameObject doorObj = Util.FindNetworkObject(DoorBodyNetId);
            if (doorObj != null && doorObj.TryGetComponent(out BuildableStructure structure))
            {
                structure.ServerToggleDoor();
            }
        }
    }

    /// <summary>
    /// Tells receivers whether a door is open so its visual and collider can be set to match.
    /// </summary>
    public struct NetSyncDoorState : INetMessage
    {
        public NetworkInstanceId DoorBodyNetId;
        public bool IsOpen;

        public NetSyncDoorState(NetworkInstanceId netId, bool isOpen)
        {
            DoorBodyNetId = netId;
            IsOpen = isOpen;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(DoorBodyNetId);
            writer.Write(IsOpen);
        }

        public void Deserialize(NetworkReader reader)
        {
            DoorBodyNetId = reader.ReadNetworkId();
            IsOpen = reader.ReadBoolean();
        }

        /// <summary>
        /// Runs on every receiver, host included; an unresolved id or an object without
        /// BuildableStructure leaves the door as it is.
        /// </summary>
        public void OnReceived()
        {
            GameObject doorObj = Util.FindNetworkObject(DoorBodyNetId);
            if (doorObj != null && doorObj.TryGetComponent(out BuildableStructure structure))
            {
                structure.ApplyDoorStateVisualAndCollider(IsOpen);
            }
        }
    }

    /// <summary>
    /// No payload; asks the server to start the next wave and is ignored when
    /// BaseDefenseManager.Instance is null.
    /// </summary>
    public struct NetRequestStartNextWave : INetMessage
    {
        public void Serialize(NetworkWriter writer) { }
        public void Deserialize(NetworkReader reader) { }
        public void OnReceived()
        {
            if (NetworkServer.active && BaseDefenseManager.Instance != null)
            {
                BaseDefenseManager.Instance.TriggerStartNextWave();
            }
        }
    }

    /// <summary>
    /// No payload; asks the server to restart the match, with the same server and instance checks
    /// as the other empty requests.
    /// </summary>
    public struct NetRequestRestartMatch : INetMessage
    {
        public void Serialize(NetworkWriter writer) { }
        public void Deserialize(NetworkReader reader) { }
        public void OnReceived()
        {
            if (NetworkServer.active && BaseDefenseManager.Instance != null)
            {
                BaseDefenseManager.Instance.ServerRestartMatch();
            }
        }
    }
}
