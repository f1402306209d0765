/*
 * Copies the host's match configuration to clients as one message holding a flat snapshot of the
 * base-defense settings. CreateFromCurrentConfig reads each BaseDefensePlugin entry into a field,
 * Serialize writes the fields in a fixed order, and Deserialize reads them back in that order with
 * matching types. On a pure client, OnReceived writes each field into the matching
 * BaseDefensePlugin entry and then calls RefreshPricesInCatalog. A new setting has to be added in
 * the same position in all four places, or every later field is read from the wrong bytes.
 */
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace RoR2BaseDefense
{
    /// <summary>
    /// Snapshot of 41 settings: one bool, 15 ints and 25 floats; with NetworkWriter's fixed-width
    /// writes that is 1 + 15×4 + 25×4 = 161 bytes of field data.
    /// </summary>
    public struct NetSyncLobbyConfig : INetMessage
    {
        /// <summary>
        /// Match-level settings: whether the mode is on, the wave count needed to win, and the
        /// starting and per-wave money.
        /// </summary>
        public bool EnableMode;
        public int MaxWavesToWin;
        public int StartingMoney;
        public int BaseWaveMoneyReward;

        /// <summary>
        /// Core stat settings, all sent as floats.
        /// </summary>
        public float CoreBaseHealth;
        public float CoreHealthPerUpgrade;
        public float CoreBaseShield;
        public float CoreShieldPerUpgrade;
        public float CoreShieldRechargeDelay;

        /// <summary>
        /// Global modifiers for enemy damage to structures per wave and the refund percentage, sent
        /// as floats.
        /// </summary>
        public float EnemyStructureDamagePerWave;
        public float RefundPercentage;

        /// <summary>
        /// Build limits, one int per category.
        /// </summary>
        public int LimitHealStation;
        public int LimitMoneyGenerator;
        public int LimitRepairStation;
        public int LimitDroneStation;
        public int LimitPerTurretType;
        public int LimitTotalTurretsPerPlayer;

        /// <summary>
        /// Each turret type has the same four fields in the same order, an int cost followed by
        /// float damage, health and armor; Serialize, Deserialize and OnReceived repeat that
        /// pattern six times.
        /// </summary>
        public int CostMachineGunTurret;
        public float TurretMGDamage;
        public float TurretMGHealth;
        public float TurretMGArmor;

        public int CostFlameTurret;
        public float TurretFlameDamage;
        public float TurretFlameHealth;
        public float TurretFlameArmor;

        public int CostTeslaTurret;
        public float TurretTeslaDamage;
        public float TurretTeslaHealth;
        public float TurretTeslaArmor;

        public int CostRocketTurret;
        public float TurretRocketDamage;
        public float TurretRocketHealth;
        public float TurretRocketArmor;

        public int CostMortarTurret;
        public float TurretMortarDamage;
        public float TurretMortarHealth;
        public float TurretMortarArmor;

        public int CostLaserTurret;
        public float TurretLaserDamage;
        public float TurretLaserHealth;
        public float TurretLaserArmor;

        /// <summary>
        /// Builds the snapshot on whichever peer calls it by reading each entry's current Value;
        /// nothing is validated or clamped here.
        /// </summary>
        public static NetSyncLobbyConfig CreateFromCurrentConfig()
        {
            // Every field is assigned here; a field left out of this initializer would be sent
            // with its default value, false or 0.
            return new NetSyncLobbyConfig
            {
                EnableMode = BaseDefensePlugin.EnableMode.Value,
                MaxWavesToWin = BaseDefensePlugin.MaxWavesToWin.Value,
                StartingMoney = BaseDefensePlugin.StartingMoney.Value,
                BaseWaveMoneyReward = BaseDefensePlugin.BaseWaveMoneyReward.Value,

                CoreBaseHealth = BaseDefensePlugin.CoreBaseHealth.Value,
                CoreHealthPerUpgrade = BaseDefensePlugin.CoreHealthPerUpgrade.Value,
                CoreBaseShield = BaseDefensePlugin.CoreBaseShield.Value,
                CoreShieldPerUpgrade = BaseDefensePlugin.CoreShieldPerUpgrade.Value,
                CoreShieldRechargeDelay = BaseDefensePlugin.CoreShieldRechargeDelay.Value,

                EnemyStructureDamagePerWave = BaseDefensePlugin.EnemyStructureDamagePerWave.Value,
                RefundPercentage = BaseDefensePlugin.RefundPercentage.Value,

                LimitHealStation = BaseDefensePlugin.LimitHealStation.Value,
                LimitMoneyGenerator = BaseDefensePlugin.LimitMoneyGenerator.Value,
                LimitRepairStation = BaseDefensePlugin.LimitRepairStation.Value,
                LimitDroneStation = BaseDefensePlugin.LimitDroneStation.Value,
                LimitPerTurretType = BaseDefensePlugin.LimitPerTurretType.Value,
                LimitTotalTurretsPerPlayer = BaseDefensePlugin.LimitTotalTurretsPerPlayer.Value,

                CostMachineGunTurret = BaseDefensePlugin.CostMachineGunTurret.Value,
                TurretMGDamage = BaseDefensePlugin.TurretMGDamage.Value,
                TurretMGHealth = BaseDefensePlugin.TurretMGHealth.Value,
                TurretMGArmor = BaseDefensePlugin.TurretMGArmor.Value,

                CostFlameTurret = BaseDefensePlugin.CostFlameTurret.Value,
                TurretFlameDamage = BaseDefensePlugin.TurretFlameDamage.Value,
                TurretFlameHealth = BaseDefensePlugin.TurretFlameHealth.Value,
                TurretFlameArmor = BaseDefensePlugin.TurretFlameArmor.Value,

                CostTeslaTurret = BaseDefensePlugin.CostTeslaTurret.Value,
                TurretTeslaDamage = BaseDefensePlugin.TurretTeslaDamage.Value,
                TurretTeslaHealth = BaseDefensePlugin.TurretTeslaHealth.Value,
                TurretTeslaArmor = BaseDefensePlugin.TurretTeslaArmor.Value,

                CostRocketTurret = BaseDefensePlugin.CostRocketTurret.Value,
                TurretRocketDamage = BaseDefensePlugin.TurretRocketDamage.Value,
                TurretRocketHealth = BaseDefensePlugin.TurretRocketHealth.Value,
                TurretRocketArmor = BaseDefensePlugin.TurretRocketArmor.Value,

                CostMortarTurret = BaseDefensePlugin.CostMortarTurret.Value,
                TurretMortarDamage = BaseDefensePlugin.TurretMortarDamage.Value,
                TurretMortarHealth = BaseDefensePlugin.TurretMortarHealth.Value,
                TurretMortarArmor = BaseDefensePlugin.TurretMortarArmor.Value,

                CostLaserTurret = BaseDefensePlugin.CostLaserTurret.Value,
                TurretLaserDamage = BaseDefensePlugin.TurretLaserDamage.Value,
                TurretLaserHealth = BaseDefensePlugin.TurretLaserHealth.Value,
                TurretLaserArmor = BaseDefensePlugin.TurretLaserArmor.Value
            };
        }

        /// <summary>
        /// The write order is the wire layout and must stay identical to the read order in
        /// Deserialize, field by field and type by type.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            // The single bool goes first as one byte, so every int and float after it starts one
            // byte further in.
            writer.Write(EnableMode);
            writer.Write(MaxWavesToWin);
            writer.Write(StartingMoney);
            writer.Write(BaseWaveMoneyReward);

            writer.Write(CoreBaseHealth);
            writer.Write(CoreHealthPerUpgrade);
            writer.Write(CoreBaseShield);
            writer.Write(CoreShieldPerUpgrade);
            writer.Write(CoreShieldRechargeDelay);

            writer.Write(EnemyStructureDamagePerWave);
            writer.Write(RefundPercentage);

            writer.Write(LimitHealStation);
            writer.Write(LimitMoneyGenerator);
            writer.Write(LimitRepairStation);
            writer.Write(LimitDroneStation);
            writer.Write(LimitPerTurretType);
            writer.Write(LimitTotalTurretsPerPlayer);

            // Turret groups begin here, each written as cost, damage, health, armor, matching the
            // field layout.
            writer.Write(CostMachineGunTurret);
            writer.Write(TurretMGDamage);
            writer.Write(TurretMGHealth);
            writer.Write(TurretMGArmor);

            writer.Write(CostFlameTurret);
            writer.Write(TurretFlameDamage);
            writer.Write(TurretFlameHealth);
            writer.Write(TurretFlameArmor);

            writer.Write(CostTeslaTurret);
            writer.Write(TurretTeslaDamage);
            writer.Write(TurretTeslaHealth);
            writer.Write(TurretTeslaArmor);

            writer.Write(CostRocketTurret);
            writer.Write(TurretRocketDamage);
            writer.Write(TurretRocketHealth);
            writer.Write(TurretRocketArmor);

            writer.Write(CostMortarTurret);
            writer.Write(TurretMortarDamage);
            writer.Write(TurretMortarHealth);
            writer.Write(TurretMortarArmor);

            writer.Write(CostLaserTurret);
            writer.Write(TurretLaserDamage);
            writer.Write(TurretLaserHealth);
            writer.Write(TurretLaserArmor);
        }

        /// <summary>
        /// Reads in exactly the order and types Serialize wrote; reading an int where a float was
        /// written takes the same four bytes and does not fail, so a mismatch shows up as wrong
        /// values rather than an error.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            // Must be read first and as a bool, since the following ReadInt32 calls assume the
            // reader sits one byte in.
            EnableMode = reader.ReadBoolean();
            MaxWavesToWin = reader.ReadInt32();
            StartingMoney = reader.ReadInt32();
            BaseWaveMoneyReward = reader.ReadInt32();

            CoreBaseHealth = reader.ReadSingle();
            CoreHealthPerUpgrade = reader.ReadSingle();
            CoreBaseShield = reader.ReadSingle();
            CoreShieldPerUpgrade = reader.ReadSingle();
            CoreShieldRechargeDelay = reader.ReadSingle();

            EnemyStructureDamagePerWave = reader.ReadSingle();
            RefundPercentage = reader.ReadSingle();

            LimitHealStation = reader.ReadInt32();
            LimitMoneyGenerator = reader.ReadInt32();
            LimitRepairStation = reader.ReadInt32();
            LimitDroneStation = reader.ReadInt32();
            LimitPerTurretType = reader.ReadInt32();
            LimitTotalTurretsPerPlayer = reader.ReadInt32();

            // Six turret groups follow, each an Int32 cost and then three Singles.
            CostMachineGunTurret = reader.ReadInt32();
            TurretMGDamage = reader.ReadSingle();
            TurretMGHealth = reader.ReadSingle();
            TurretMGArmor = reader.ReadSingle();

            CostFlameTurret = reader.ReadInt32();
            TurretFlameDamage = reader.ReadSingle();
            TurretFlameHealth = reader.ReadSingle();
            TurretFlameArmor = reader.ReadSingle();

            CostTeslaTurret = reader.ReadInt32();
            TurretTeslaDamage = reader.ReadSingle();
            TurretTeslaHealth = reader.ReadSingle();
            TurretTeslaArmor = reader.ReadSingle();

            CostRocketTurret = reader.ReadInt32();
            TurretRocketDamage = reader.ReadSingle();
            TurretRocketHealth = reader.ReadSingle();
            TurretRocketArmor = reader.ReadSingle();

            CostMortarTurret = reader.ReadInt32();
            TurretMortarDamage = reader.ReadSingle();
            TurretMortarHealth = reader.ReadSingle();
            TurretMortarArmor = reader.ReadSingle();

            CostLaserTurret = reader.ReadInt32();
            TurretLaserDamage = reader.ReadSingle();
            TurretLaserHealth = reader.ReadSingle();
            TurretLaserArmor = reader.ReadSingle();
        }

        /// <summary>
        /// Applies the snapshot only on pure clients; the server, host included, returns at once
        /// and keeps its own values.
        /// </summary>
        public void OnReceived()
        {
            if (NetworkServer.active) return;

            // Overwrites each local setting with the received value, so later client-side reads of
            // these entries see the host's configuration.
            BaseDefensePlugin.EnableMode.Value = EnableMode;
            BaseDefensePlugin.MaxWavesToWin.Value = MaxWavesToWin;
            BaseDefensePlugin.StartingMoney.Value = StartingMoney;
            BaseDefensePlugin.BaseWaveMoneyReward.Value = BaseWaveMoneyReward;

            BaseDefensePlugin.CoreBaseHealth.Value = CoreBaseHealth;
            BaseDefensePlugin.CoreHealthPerUpgrade.Value = CoreHealthPerUpgrade;
            BaseDefensePlugin.CoreBaseShield.Value = CoreBaseShield;
            BaseDefensePlugin.CoreShieldPerUpgrade.Value = CoreShieldPerUpgrade;
            BaseDefensePlugin.CoreShieldRechargeDelay.Value = CoreShieldRechargeDelay;

            BaseDefensePlugin.EnemyStructureDamagePerWave.Value = EnemyStructureDamagePerWave;
            BaseDefensePlugin.RefundPercentage.Value = RefundPercentage;

            BaseDefensePlugin.LimitHealStation.Value = LimitHealStation;
            BaseDefensePlugin.LimitMoneyGenerator.Value = LimitMoneyGenerator;
            BaseDefensePlugin.LimitRepairStation.Value = LimitRepairStation;
            BaseDefensePlugin.LimitDroneStation.Value = LimitDroneStation;
            BaseDefensePlugin.LimitPerTurretType.Value = LimitPerTurretType;
            BaseDefensePlugin.LimitTotalTurretsPerPlayer.Value = LimitTotalTurretsPerPlayer;

            BaseDefensePlugin.CostMachineGunTurret.Value = CostMachineGunTurret;
            BaseDefensePlugin.TurretMGDamage.Value = TurretMGDamage;
            BaseDefensePlugin.TurretMGHealth.Value = TurretMGHealth;
            BaseDefensePlugin.TurretMGArmor.Value = TurretMGArmor;

            BaseDefensePlugin.CostFlameTurret.Value = CostFlameTurret;
            BaseDefensePlugin.TurretFlameDamage.Value = TurretFlameDamage;
            BaseDefensePlugin.TurretFlameHealth.Value = TurretFlameHealth;
            BaseDefensePlugin.TurretFlameArmor.Value = TurretFlameArmor;

            BaseDefensePlugin.CostTeslaTurret.Value = CostTeslaTurret;
            BaseDefensePlugin.TurretTeslaDamage.Value = TurretTeslaDamage;
            BaseDefensePlugin.TurretTeslaHealth.Value = TurretTeslaHealth;
            BaseDefensePlugin.TurretTeslaArmor.Value = TurretTeslaArmor;

            BaseDefensePlugin.CostRocketTurret.Value = CostRocketTurret;
            BaseDefensePlugin.TurretRocketDamage.Value = TurretRocketDamage;
            BaseDefensePlugin.TurretRocketHealth.Value = TurretRocketHealth;
            BaseDefensePlugin.TurretRocketArmor.Value = TurretRocketArmor;

            BaseDefensePlugin.CostMortarTurret.Value = CostMortarTurret;
            BaseDefensePlugin.TurretMortarDamage.Value = TurretMortarDamage;
            BaseDefensePlugin.TurretMortarHealth.Value = TurretMortarHealth;
            BaseDefensePlugin.TurretMortarArmor.Value = TurretMortarArmor;

            BaseDefensePlugin.CostLaserTurret.Value = CostLaserTurret;
            BaseDefensePlugin.TurretLaserDamage.Value = TurretLaserDamage;
            BaseDefensePlugin.TurretLaserHealth.Value = TurretLaserHealth;
            BaseDefensePlugin.TurretLaserArmor.Value = TurretLaserArmor;

            // Called once, after every entry is written, so the refresh sees all received costs
            // together, e.g. a new CostLaserTurret and CostMortarTurret reach the catalog in this
            // single call.
            BaseDefensePlugin.RefreshPricesInCatalog();
        }
    }
}
