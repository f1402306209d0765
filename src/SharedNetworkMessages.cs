/*
 * Defines four R2API INetMessage payloads. Each one writes its fields in a fixed order in
 * Serialize and reads them back in the same order in Deserialize, and OnReceived applies the
 * values on the receiving machine. The core/wave and respawn messages overwrite ClientHudState,
 * and the game-over message hands itself to GameOverStatsUI. The structure message attaches or
 * updates a BuildableStructure on a networked body and rebuilds its visuals. Any new field must go
 * at the same position in both Serialize and Deserialize, or every later field is read from the
 * wrong bytes.
 */
using R2API.Networking.Interfaces;
using UnityEngine.Networking;
using UnityEngine;
using RoR2;

namespace RoR2BaseDefense
{
    /// <summary>
    /// Сетевое сообщение для синхронизации Энергетического ядра и волн
    /// </summary>
    public struct NetSyncCoreAndWaveState : INetMessage
    {
        public int CurrentWave;
        public int MaxWaves;
        public int AliveEnemiesCount;
        public bool IsWaveActive;
        public bool WaitingForManualStart;

        public float CoreHealth;
        public float CoreMaxHealth;
        public float CoreShield;
        public float CoreMaxShield;
        public float ShieldRechargeTimer;
        public bool IsShieldBroken;
        /// <summary>
        /// The mutator is sent as an int and cast back to WaveMutatorType on receipt. The cast does
        /// not check that the value is a defined member.
        /// </summary>
        public int ActiveMutatorInt;
        
        public float CorePulseCooldownTimer;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(CurrentWave);
            writer.Write(MaxWaves);
            writer.Write(AliveEnemiesCount);
            writer.Write(IsWaveActive);
            writer.Write(WaitingForManualStart);
            writer.Write(CoreHealth);
            writer.Write(CoreMaxHealth);
            writer.Write(CoreShield);
            writer.Write(CoreMaxShield);
            writer.Write(ShieldRechargeTimer);
            writer.Write(IsShieldBroken);
            writer.Write(ActiveMutatorInt);
            writer.Write(CorePulseCooldownTimer);
        }

        /// <summary>
        /// The reads must mirror Serialize exactly. For example, swapping the IsWaveActive and
        /// WaitingForManualStart reads would silently exchange their meanings, because both are
        /// bools of the same size.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            CurrentWave = reader.ReadInt32();
            MaxWaves = reader.ReadInt32();
            AliveEnemiesCount = reader.ReadInt32();
            IsWaveActive = reader.ReadBoolean();
            WaitingForManualStart = reader.ReadBoolean();
            CoreHealth = reader.ReadSingle();
            CoreMaxHealth = reader.ReadSingle();
            CoreShield = reader.ReadSingle();
            CoreMaxShield = reader.ReadSingle();
            ShieldRechargeTimer = reader.ReadSingle();
            IsShieldBroken = reader.ReadBoolean();
            ActiveMutatorInt = reader.ReadInt32();
            CorePulseCooldownTimer = reader.ReadSingle();
        }

        /// <summary>
        /// Values are copied with no clamping, so the HUD shows exactly what was sent, even health
        /// above max.
        /// </summary>
        public void OnReceived()
        {
            ClientHudState.CurrentWave = CurrentWave;
            ClientHudState.MaxWaves = MaxWaves;
            ClientHudState.AliveEnemiesCount = AliveEnemiesCount;
            ClientHudState.IsWaveActive = IsWaveActive;
            ClientHudState.WaitingForManualStart = WaitingForManualStart;
            ClientHudState.CoreHealth = CoreHealth;
            ClientHudState.CoreMaxHealth = CoreMaxHealth;
            ClientHudState.CoreShield = CoreShield;
            ClientHudState.CoreMaxShield = CoreMaxShield;
            ClientHudState.ShieldRechargeTimer = ShieldRechargeTimer;
            ClientHudState.IsShieldBroken = IsShieldBroken;
            ClientHudState.ActiveMutator = (WaveMutatorType)ActiveMutatorInt;
            ClientHudState.CorePulseCooldownTimer = CorePulseCooldownTimer;
        }
    }

    /// <summary>
    /// Сетевое сообщение для синхронизации ID построек и ресурсов всем клиентам
    /// </summary>
    public struct NetSyncStructureMetadata : INetMessage
    {
        public NetworkInstanceId StructureBodyNetId;
        public NetworkInstanceId OwnerMasterNetId;
        public int BuildableIdInt;
        public int OriginalCost;
        public Vector3 ExactPosition;
        public Quaternion ExactRotation;
        public bool IsEnergyCore;

        /// <summary>
        /// The constructor takes the BuildableId enum but stores it as an int for the wire. isCore
        /// defaults to false, which selects the structure branch in OnReceived.
        /// </summary>
        public NetSyncStructureMetadata(NetworkInstanceId bodyNetId, NetworkInstanceId ownerNetId, BuildableId id, int cost, Vector3 pos, Quaternion rot, bool isCore = false)
        {
            StructureBodyNetId = bodyNetId;
            OwnerMasterNetId = ownerNetId;
            BuildableIdInt = (int)id;
            OriginalCost = cost;
            ExactPosition = pos;
            ExactRotation = rot;
            IsEnergyCore = isCore;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(StructureBodyNetId);
            writer.Write(OwnerMasterNetId);
            writer.Write(BuildableIdInt);
            writer.Write(OriginalCost);
            writer.Write(ExactPosition);
            writer.Write(ExactRotation);
            writer.Write(IsEnergyCore);
        }

        public void Deserialize(NetworkReader reader)
        {
            StructureBodyNetId = reader.ReadNetworkId();
            OwnerMasterNetId = reader.ReadNetworkId();
            BuildableIdInt = reader.ReadInt32();
            OriginalCost = reader.ReadInt32();
            ExactPosition = reader.ReadVector3();
            ExactRotation = reader.ReadQuaternion();
            IsEnergyCore = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            // If the body has not spawned on this client yet, the message is dropped and nothing
            // retries it.
            GameObject bodyObj = Util.FindNetworkObject(StructureBodyNetId);
            if (bodyObj == null) return;
            // An id with no catalog entry is dropped too, before any component is added.
            if (!IsEnergyCore && BuildableCatalog.GetDef((BuildableId)BuildableIdInt) == null) return;

            // An existing component is reused, so a repeated message updates the structure rather
            // than adding a second one.
            BuildableStructure structComp = bodyObj.GetComponent<BuildableStructure>();
            if (structComp == null)
            {
                structComp = bodyObj.AddComponent<BuildableStructure>();
            }

            if (IsEnergyCore)
            {
                // The core branch leaves Id and the owner fields untouched and sets UpgradeLevel
                // to 1.
                structComp.IsEnergyCore = true;
                structComp.OriginalCost = OriginalCost;
                structComp.UpgradeLevel = 1;
                structComp.Body = bodyObj.GetComponent<CharacterBody>();
                if (structComp.Body != null)
                {
                    structComp.Body.baseNameToken = "ЭНЕРГЕТИЧЕСКОЕ ЯДРО";
                    // With per-level health gain and regen set to zero, the core's health does not
                    // grow with level and it does not heal on its own.
                    structComp.Body.levelMaxHealth = 0f;
                    structComp.Body.levelRegen = 0f;
                    structComp.Body.baseRegen = 0f;
                }
                // For the core, the turret mechanics are stripped and the mesh is hidden before
                // the core visuals are applied.
                VanillaVisualBuilder.StripTurretMechanicsAndHideMesh(bodyObj, true);
                VanillaVisualBuilder.ApplyEnergyCoreVisuals(bodyObj);
            }
            else
            {
                BuildableId id = (BuildableId)BuildableIdInt;
                BuildableDef def = BuildableCatalog.GetDef(id);
                if (def == null) return;

                structComp.Id = id;
                structComp.IsEnergyCore = false;
                structComp.OriginalCost = OriginalCost;
                structComp.OwnerMasterNetId = OwnerMasterNetId;
                structComp.UpgradeLevel = 1;

                // If the owner master is not found here, OwnerMaster keeps its previous value,
                // while OwnerMasterNetId is still stored.
                GameObject ownerObj = Util.FindNetworkObject(OwnerMasterNetId);
                if (ownerObj != null)
                {
                    structComp.OwnerMaster = ownerObj.GetComponent<CharacterMaster>();
                }

                // Structures also get per-level damage and armor zeroed, which the core branch
                // does not do.
                CharacterBody body = bodyObj.GetComponent<CharacterBody>();
                if (body != null)
                {
                    structComp.Body = body;
                    body.baseNameToken = def.Name;
                    body.levelMaxHealth = 0f;
                    body.levelDamage = 0f;
                    body.levelArmor = 0f;
                    body.baseRegen = 0f;
                    body.levelRegen = 0f;
                }

                // Остановка механики турели; меш скрывается у всех построек, кроме пулемётной турели
                VanillaVisualBuilder.StripTurretMechanicsAndHideMesh(bodyObj, id != BuildableId.MachineGunTurret);
                // ExactPosition and ExactRotation are used only here, to place the structure's
                // visuals and colliders.
                VanillaVisualBuilder.ApplyStructureVisualsAndColliders(bodyObj, def, ExactPosition, ExactRotation);
            }
        }
    }

    /// <summary>
    /// Сетевое сообщение для синхронизации таймера возрождения игрока
    /// </summary>
    public struct NetSyncPlayerRespawnTimer : INetMessage
    {
        public NetworkInstanceId PlayerMasterNetId;
        public float RemainingSeconds;

        public NetSyncPlayerRespawnTimer(NetworkInstanceId masterNetId, float remaining)
        {
            PlayerMasterNetId = masterNetId;
            RemainingSeconds = remaining;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(PlayerMasterNetId);
            writer.Write(RemainingSeconds);
        }

        public void Deserialize(NetworkReader reader)
        {
            PlayerMasterNetId = reader.ReadNetworkId();
            RemainingSeconds = reader.ReadSingle();
        }

        /// <summary>
        /// The message's master id is stored as given, whoever it belongs to. Readers can compare
        /// it with the local master before showing the timer.
        /// </summary>
        public void OnReceived()
        {
            ClientHudState.LocalRespawnMasterNetId = PlayerMasterNetId;
            ClientHudState.LocalRespawnTimer = RemainingSeconds;
        }
    }

    /// <summary>
    /// Сетевое сообщение с итоговой статистикой игрока по завершении матча (победа или поражение)
    /// </summary>
    public struct NetSyncGameOverStats : INetMessage
    {
        public NetworkInstanceId TargetMasterNetId;
        public bool IsVictory;
        public int ReachedWave;
        public int Kills;
        public float DamageDealt;
        public int StructuresBuilt;
        public int StructuresDemolished;
        public int TotalMoneyEarned;
        public int DeathsCount;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(TargetMasterNetId);
            writer.Write(IsVictory);
            writer.Write(ReachedWave);
            writer.Write(Kills);
            writer.Write(DamageDealt);
            writer.Write(StructuresBuilt);
            writer.Write(StructuresDemolished);
            writer.Write(TotalMoneyEarned);
            writer.Write(DeathsCount);
        }

        public void Deserialize(NetworkReader reader)
        {
            TargetMasterNetId = reader.ReadNetworkId();
            IsVictory = reader.ReadBoolean();
            ReachedWave = reader.ReadInt32();
            Kills = reader.ReadInt32();
            DamageDealt = reader.ReadSingle();
            StructuresBuilt = reader.ReadInt32();
            StructuresDemolished = reader.ReadInt32();
            TotalMoneyEarned = reader.ReadInt32();
            DeathsCount = reader.ReadInt32();
        }

        public void OnReceived()
        {
            // The struct is passed by value. GameOverStatsUI keeps it only if TargetMasterNetId
            // belongs to a local player.
            GameOverStatsUI.ReceiveStatsPacket(this);
        }
    }
}
