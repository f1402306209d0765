/*
 * Tests the lobby configurator window, the config file, and each network message of the plug-in.
 * The configurator is worked through the Driver's recorded GUI: Row finds a label's record, and
 * Step clicks the stepper button sharing its rect's y. Each click is followed by a Step, so the
 * next lookup sees the redrawn window. Message tests switch the Driver to a pure client and use
 * FromServer to deliver a server-sent message there, or send requests to the server, then check
 * the state each one changes. A round-trip test fills every public field of every message and
 * compares what it reads back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2BaseDefense;
using StandIn;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    public class LobbyAndMessageTests : HostTest
    {
        // ---------------- The lobby configurator ----------------

        private static void OpenConfigurator()
        {
            // Opens the window from the lobby button; the Step lets it draw before its records are
            // read.
            Assert.True(Driver.Click("НАСТРОЙКИ ЗАЩИТЫ"));
            Driver.Step();
        }

        /// <summary>
        /// The last record drawn whose text contains the label.
        /// </summary>
        private static GuiRecord Row(string label) => Driver.ScreenRecord.Last(r => r.Text.Contains(label));

        /// <summary>Clicks a stepper button of the row with that label, as `click X Y` at its rect.</summary>
        private static void Step(string label, string button, int times = 1)
        {
            for (int i = 0; i < times; i++)
            {
                GuiRecord row = Row(label);
                // The row is looked up again on every pass because each click is followed by a
                // redraw. A button belongs to the row when its text matches exactly and its rect's
                // y equals the label's.
                GuiRecord b = Driver.ScreenRecord.Last(r => r.Text == button && r.Rect.y == row.Rect.y);
                Driver.Click(b.Rect.center.x, b.Rect.center.y);
                Driver.Step();
            }
        }

        private static void ClickText(string text)
        {
            Assert.True(Driver.Click(text));
            Driver.Step();
        }

        private static bool Shows(string text) => Driver.ScreenText().Contains(text);

        [Fact]
        public void TheHostTunesTheMatchInTheLobbyAndSavesItToTheClientsAndTheFile()
        {
            // Loading opens the lobby, where the button shows mode and version while the window
            // stays closed.
            LoadPlugin();
            Assert.True(Shows("⚙ НАСТРОЙКИ ЗАЩИТЫ БАЗЫ v2.5 [ВКЛ]"));
            Assert.False(Shows("КОНФИГУРАТОР"));
            OpenConfigurator();
            Assert.True(Shows("КОНФИГУРАТОР РЕЖИМА"));

            // 15 waves + 5 = 20, written straight to the config entry.
            Step("Количество волн для Победы:", "+5");
            Assert.True(Shows("20 волн"));
            Assert.Equal(20, BaseDefensePlugin.MaxWavesToWin.Value);

            // Two clicks turn the mode off and back on.
            ClickText("РЕЖИМ «ЗАЩИТА БАЗЫ» АКТИВЕН");
            Assert.True(Shows("[ВЫКЛ]"));
            ClickText("РЕЖИМ «ЗАЩИТА БАЗЫ» ОТКЛЮЧЕН");
            Assert.True(BaseDefensePlugin.EnableMode.Value);

            // The turret rows lie below the visible area until the list is scrolled.
            Assert.False(Shows("Пулеметная Турель — Цена постройки:"));
            // Scrolling by 10 brings the turret rows into view, and the Step redraws them.
            Driver.Scroll(10);
            Driver.Step();
            Step("Пулеметная Турель — Цена постройки:", "+25");
            Step("Пулеметная Турель — Базовый Урон:", "+5");
            // Stepper changes reach the catalog at once: cost 60 + 25 = 85, damage 14 + 5 = 19.
            Assert.Equal(85, BuildableCatalog.GetDef(BuildableId.MachineGunTurret).Cost);
            Assert.Equal(19f, BuildableCatalog.GetDef(BuildableId.MachineGunTurret).BaseDamage);

            // Cleared so that only the save's messages are counted.
            Driver.Sent.Clear();
            ClickText("СОХРАНИТЬ И ЗАКРЫТЬ");
            Assert.False(Shows("КОНФИГУРАТОР"));
            // Saving closes the window and sends exactly one lobby config, to the clients. It
            // carries the new values and the untouched 200 starting money.
            var sent = Assert.Single(Driver.Sent, s => s.message is NetSyncLobbyConfig);
            Assert.Equal(NetworkDestination.Clients, sent.to);
            var config = (NetSyncLobbyConfig)sent.message;
            Assert.Equal((20, 85, 19f, 200), (config.MaxWavesToWin, config.CostMachineGunTurret, config.TurretMGDamage, config.StartingMoney));

            // The X closes the window too, and syncs.
            OpenConfigurator();
            Driver.Sent.Clear();
            // The close button is the record containing X that is 32 wide.
            GuiRecord x = Driver.ScreenRecord.Last(r => r.Text.Contains("X") && r.Rect.width == 32f);
            Driver.Click(x.Rect.center.x, x.Rect.center.y);
            Driver.Step();
            Assert.False(Shows("КОНФИГУРАТОР"));
            Assert.Single(Driver.Sent, s => s.message is NetSyncLobbyConfig);

            // The file holds the saved values too.
            string cfg = File.ReadAllText(ConfigFile);
            Assert.Contains("WavesToWin = 20", cfg);
            Assert.Contains("MachineGunTurretCost = 85", cfg);
        }

        [Fact]
        public void SteppersClampToTheirBoundsAndRoundFloatsToTwoDecimals()
        {
            Directory.CreateDirectory(ConfigDir);
            // Values written outside their bounds: waves 3, starting money 1990, core health
            // 60000, and a refund of 0.337 with three decimals.
            File.WriteAllText(ConfigFile, "[1. General]\nWavesToWin = 3\nStartingMoney = 1990\n[2. Energy Core]\nCoreBaseHealth = 60000\n[3. Controls]\nRefundPercentage = 0.337\n");
            LoadPlugin();
            OpenConfigurator();

            // A value outside the bounds is pulled back in on the first click, either way.
            Step("Количество волн для Победы:", "+1");
            // 3 + 1 would be 4, but the result is pulled up to the lower bound 5; 60000 - 250
            // would be 59750, but is pulled down to the upper bound 50000.
            Assert.Equal(5, BaseDefensePlugin.MaxWavesToWin.Value);
            Step("Базовое здоровье Энергетического Ядра:", "-250");
            Assert.Equal(50000f, BaseDefensePlugin.CoreBaseHealth.Value);

            // Int steppers stop at both bounds.
            Step("Количество волн для Победы:", "-5");
            // At the lower bound, -5 leaves 5.
            Assert.Equal(5, BaseDefensePlugin.MaxWavesToWin.Value);
            Step("Стартовое золото каждого игрока:", "+100");
            // 1990 + 100 is clamped to 2000; 21 steps of -100 reach 0 after 20 and stay there.
            Assert.Equal(2000, BaseDefensePlugin.StartingMoney.Value);
            Step("Стартовое золото каждого игрока:", "-100", 21);
            Assert.Equal(0, BaseDefensePlugin.StartingMoney.Value);

            // Floats are rounded to 2 decimals, then clamped at both bounds.
            Step("Возврат денег при сносе", "-0.1");
            // 0.337 - 0.1 = 0.237 rounds to 0.24, then comes 0.14, then 0.04 is raised to the
            // lower bound 0.1.
            Assert.Equal(0.24f, BaseDefensePlugin.RefundPercentage.Value);
            Step("Возврат денег при сносе", "-0.1");
            Assert.Equal(0.14f, BaseDefensePlugin.RefundPercentage.Value);
            Step("Возврат денег при сносе", "-0.1");
            Assert.Equal(0.1f, BaseDefensePlugin.RefundPercentage.Value);
            Step("Возврат денег при сносе", "+0.1", 5);
            // Five +0.1 steps from 0.1 give 0.6, drawn as 0.6.
            Assert.Equal(0.6f, BaseDefensePlugin.RefundPercentage.Value);
            Assert.True(Shows("0.6 доля"));
            Step("Возврат денег при сносе", "+0.25", 2);
            // 0.6 + 0.25 = 0.85, then 1.1 is cut to the upper bound 1.
            Assert.Equal(1f, BaseDefensePlugin.RefundPercentage.Value);
            Step("Базовое здоровье Энергетического Ядра:", "+1000");
            // Core health at its upper bound doesn't move on +1000.
            Assert.Equal(50000f, BaseDefensePlugin.CoreBaseHealth.Value);
        }

        [Fact]
        public void ResetRestoresTheBalancedDefaults()
        {
            Directory.CreateDirectory(ConfigDir);
            // Non-default values across the sections, the mode off among them.
            File.WriteAllText(ConfigFile, "[1. General]\nEnableBaseDefenseMode = false\nWavesToWin = 40\nPlayerRespawnSeconds = 3\n" +
                "[2. Energy Core]\nShieldRechargeTime = 90\n[4. Build Limits]\nMaxTotalTurrets = 30\n" +
                "[5. Balance]\nEnemyStructureDamageBonusPerWave = 5\n[6. Costs]\nLaserTurretCost = 900\n[7. Turret Stats]\nMortarTurretBaseArmor = 150\n");
            LoadPlugin();
            // The file's cost reaches the catalog on load.
            Assert.Equal(900, BuildableCatalog.GetDef(BuildableId.LaserTurret).Cost);
            OpenConfigurator();

            ClickText("СБРОСИТЬ НА СТАНДАРТНЫЕ");

            Assert.True(BaseDefensePlugin.EnableMode.Value);
            // Each returns to its default: 15 waves, 10 s respawn, 30 s recharge, 10 turrets, no
            // per-wave bonus, laser cost 150 and mortar armor 18.
            Assert.Equal((15, 10f, 30f, 10, 0f, 150, 18f), (BaseDefensePlugin.MaxWavesToWin.Value, BaseDefensePlugin.PlayerRespawnDelay.Value,
                BaseDefensePlugin.CoreShieldRechargeDelay.Value, BaseDefensePlugin.LimitTotalTurretsPerPlayer.Value,
                BaseDefensePlugin.EnemyStructureDamagePerWave.Value, BaseDefensePlugin.CostLaserTurret.Value, BaseDefensePlugin.TurretMortarArmor.Value));
            Assert.Equal(150, BuildableCatalog.GetDef(BuildableId.LaserTurret).Cost);
            Assert.True(Shows("15 волн"));
            // Reset also saves the file.
            Assert.Contains("EnemyStructureDamageBonusPerWave = 0", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void APureClientSeesTheValuesButCannotChangeThem()
        {
            // Set before loading, so the plug-in starts as a pure client.
            Driver.SetPureClient(true);
            LoadPlugin();
            OpenConfigurator();
            Assert.True(Shows("15 волн"));
            Assert.True(Shows("РЕЖИМ «ЗАЩИТА БАЗЫ» АКТИВЕН"));
            // The values are shown, but no stepper buttons are drawn.
            Assert.False(Shows("+5"));

            // Clicks where the host's buttons are (the waves row's +5, the mode row, reset) change nothing.
            Driver.Click(1296, 383);
            Driver.Step();
            ClickText("РЕЖИМ «ЗАЩИТА БАЗЫ» АКТИВЕН");
            ClickText("СБРОСИТЬ НА СТАНДАРТНЫЕ");
            // Nothing changed.
            Assert.Equal(15, BaseDefensePlugin.MaxWavesToWin.Value);
            Assert.True(BaseDefensePlugin.EnableMode.Value);

            ClickText("СОХРАНИТЬ И ЗАКРЫТЬ");
            Assert.False(Shows("КОНФИГУРАТОР"));
            // Save only closes the window; a client sends no lobby config.
            Assert.DoesNotContain(Driver.Sent, s => s.message is NetSyncLobbyConfig);
        }

        // ---------------- The config file ----------------

        [Fact]
        public void ValuesEditedInTheConfigFileAreWhatTheMatchUses()
        {
            Directory.CreateDirectory(ConfigDir);
            // Changed waves, keys, starting money, turret limit and one cost.
            File.WriteAllText(ConfigFile, "[1. General]\nWavesToWin = 7\nStartingMoney = 480\n[3. Controls]\nBuildMenuKey = N\nStartWaveKey = J\n" +
                "[4. Build Limits]\nMaxTotalTurrets = 3\n[6. Costs]\nMachineGunTurretCost = 75\n");

            StartMatch();

            // The HUD shows 7 waves and names J as the start key.
            Assert.True(Shows("ФАЗА ПОДГОТОВКИ К ВОЛНЕ 1 / 7"));
            Assert.True(Shows("(Клавиша [J])"));
            Assert.Equal(480u, Local.money);
            // B, the default key, no longer opens the build menu; N does.
            Driver.Press(KeyCode.B);
            Driver.Step();
            Assert.False(Shows("КАТАЛОГ СТРОИТЕЛЬСТВА"));
            Driver.Press(KeyCode.N);
            Driver.Step();
            Assert.True(Shows("КАТАЛОГ СТРОИТЕЛЬСТВА"));
            // The turret count shows the limit of 3.
            Assert.True(Shows("ТУРЕЛИ (0/3)"));
            Assert.Equal(75, BuildableCatalog.GetDef(BuildableId.MachineGunTurret).Cost);

            // J starts the wave within 0.5 s.
            Driver.Press(KeyCode.J);
            Driver.Wait(0.5f);
            Assert.True(Manager.IsWaveActive);
        }

        // ---------------- Messages ----------------

        [Fact]
        public void AClientTakesTheHostsLobbyConfigAndAHostIgnoresItsOwn()
        {
            LoadPlugin();
            // A config built from the current values, then changed in the mode and in fields the
            // catalog follows.
            NetSyncLobbyConfig host = NetSyncLobbyConfig.CreateFromCurrentConfig();
            host.EnableMode = false;
            host.MaxWavesToWin = 30;
            host.CoreShieldRechargeDelay = 45f;
            host.LimitDroneStation = 5;
            host.CostRocketTurret = 140;
            host.TurretLaserArmor = 12f;

            // Sent while this process is the host: its own config stays at 15 waves and rocket
            // cost 120.
            host.Send(NetworkDestination.Clients);
            Assert.Equal(15, BaseDefensePlugin.MaxWavesToWin.Value);
            Assert.Equal(120, BuildableCatalog.GetDef(BuildableId.RocketTurret).Cost);

            Driver.SetPureClient(true);
            // On a pure client receiving it from the server, every value is taken over and the
            // catalog entries follow.
            Driver.AsServer(() => host.Send(NetworkDestination.Clients));
            Assert.False(BaseDefensePlugin.EnableMode.Value);
            Assert.Equal((30, 45f, 5, 12f), (BaseDefensePlugin.MaxWavesToWin.Value, BaseDefensePlugin.CoreShieldRechargeDelay.Value,
                BaseDefensePlugin.LimitDroneStation.Value, BaseDefensePlugin.TurretLaserArmor.Value));
            Assert.Equal(140, BuildableCatalog.GetDef(BuildableId.RocketTurret).Cost);
            Assert.Equal(5, BuildableCatalog.GetDef(BuildableId.DroneStation).MaxLimitPerPlayer);
            Assert.Equal(12f, BuildableCatalog.GetDef(BuildableId.LaserTurret).BaseArmor);
        }

        [Theory]
        [InlineData(typeof(NetRequestPlaceStructure))]
        [InlineData(typeof(NetRequestDemolishStructure))]
        [InlineData(typeof(NetRequestUpgradeStructure))]
        [InlineData(typeof(NetRequestToggleDoor))]
        [InlineData(typeof(NetRequestStartNextWave))]
        [InlineData(typeof(NetRequestRestartMatch))]
        [InlineData(typeof(NetRequestCorePulse))]
        [InlineData(typeof(NetRequestGlobalRepairAll))]
        [InlineData(typeof(NetSyncCoreAndWaveState))]
        [InlineData(typeof(NetSyncStructureMetadata))]
        [InlineData(typeof(NetSyncStructureUpgrade))]
        [InlineData(typeof(NetSyncDoorState))]
        [InlineData(typeof(NetSyncLobbyConfig))]
        [InlineData(typeof(NetSyncPlayerRespawnTimer))]
        [InlineData(typeof(NetSyncGameOverStats))]
        [InlineData(typeof(NetSyncHighlightedEnemies))]
        [InlineData(typeof(NetSyncCorePulseEffect))]
        [InlineData(typeof(NetSyncMortarShellVisual))]
        public void EveryMessageReadsBackFieldForFieldWhatItWrote(Type type)
        {
            // Every field gets its own value, so a swapped, skipped or mistyped field shows.
            object sent = Activator.CreateInstance(type);
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            int n = 1;
            // n starts at 1, and ValueFor adds 2 before each use, so fields get 3, 5, 7 and so on
            // in the order GetFields returns.
            foreach (FieldInfo f in fields) f.SetValue(sent, ValueFor(f.FieldType, ref n));

            // Serialized into a writer, then read into a fresh instance from the written bytes.
            var writer = new NetworkWriter();
            ((INetMessage)sent).Serialize(writer);
            var received = (INetMessage)Activator.CreateInstance(type);
            received.Deserialize(new NetworkReader(writer.ToArray()));

            foreach (FieldInfo f in fields)
            {
                object a = f.GetValue(sent), b = f.GetValue(received);
                // Lists are compared element by element; anything else is compared with Equals,
                // and a failure names the type, the field and both values.
                if (a is IEnumerable list) Assert.Equal(list.Cast<object>(), ((IEnumerable)b).Cast<object>());
                else Assert.True(Equals(a, b), $"{type.Name}.{f.Name}: wrote {a}, read {b}");
            }
        }

        /// <summary>
        /// Unsupported field types throw with the type's name, so a message with a new kind of
        /// field fails until this handles it.
        /// </summary>
        private static object ValueFor(Type t, ref int n)
        {
            // Odd numbers from 3. Floats add 0.25, which they hold exactly. Bools alternate (false
            // for 3, true for 5, false for 7) because n % 4 runs 3, 1, 3. Lists get two
            // consecutive ids.
            n += 2;
            if (t == typeof(int)) return n;
            if (t == typeof(float)) return n + 0.25f;
            if (t == typeof(bool)) return n % 4 == 1;
            if (t == typeof(NetworkInstanceId)) return new NetworkInstanceId((uint)n);
            if (t == typeof(Vector3)) return new Vector3(n, n + 0.5f, -n);
            if (t == typeof(Quaternion)) return new Quaternion(0.1f * n, 0.2f, 0.3f, 0.4f);
            if (t == typeof(List<NetworkInstanceId>)) return new List<NetworkInstanceId> { new NetworkInstanceId((uint)n), new NetworkInstanceId((uint)n + 1) };
            throw new NotSupportedException(t.Name);
        }

        // ---------------- The syncs a client acts on ----------------

        /// <summary>What the server sends to the clients, arriving at this pure client.</summary>
        private static void FromServer(INetMessage message) => Driver.AsServer(() => message.Send(NetworkDestination.Clients));

        /// <summary>
        /// The network id of the object's NetworkIdentity.
        /// </summary>
        private static NetworkInstanceId NetId(Component c) => c.GetComponent<NetworkIdentity>().netId;

        /// <summary>A bare networked body, as the server's turret master spawns it before any metadata.</summary>
        private static CharacterBody SpawnBody(Vector3 at, TeamIndex team = TeamIndex.Player) => new MasterSummon
        {
            masterPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/EngiTurretMaster.prefab").WaitForCompletion(),
            position = at,
            teamIndexOverride = team
        }.Perform().GetBody();

        [Fact]
        public void AClientTurnsBodiesIntoTheCoreAndStructuresThenUpgradesAndOpensTheDoor()
        {
            // The match is started as host, then switched to pure client so the syncs are handled
            // the client's way.
            StartMatch();
            Driver.SetPureClient(true);
            CharacterBody doorBody = SpawnBody(new Vector3(12f, 0f, 0f));
            CharacterBody coreBody = SpawnBody(new Vector3(-12f, 0f, 0f));

            // One body becomes a door owned by Local. The other, with no owner and the trailing
            // true, becomes the core even though its id names a barricade.
            FromServer(new NetSyncStructureMetadata(NetId(doorBody), NetId(Local), BuildableId.DoorBlock, 45, new Vector3(12f, 0f, 0f), Quaternion.identity));
            FromServer(new NetSyncStructureMetadata(NetId(coreBody), NetworkInstanceId.Invalid, BuildableId.LightBarricade, 200, new Vector3(-12f, 0f, 0f), Quaternion.identity, true));

            var door = doorBody.GetComponent<BuildableStructure>();
            Assert.Equal((BuildableId.DoorBlock, false, 45, 1), (door.Id, door.IsEnergyCore, door.OriginalCost, door.UpgradeLevel));
            Assert.Same(Local, door.OwnerMaster);
            // The body's name token and a DoorWorldBlocker child come from the door's metadata.
            Assert.Equal("Функциональная Дверь", doorBody.baseNameToken);
            Assert.NotNull(doorBody.transform.Find("DoorWorldBlocker"));
            var core = coreBody.GetComponent<BuildableStructure>();
            Assert.True(core.IsEnergyCore);
            Assert.Equal("ЭНЕРГЕТИЧЕСКОЕ ЯДРО", coreBody.baseNameToken);

            // The upgrade sync sets level, cost, max health, armor and spring uses on the client's
            // copy.
            FromServer(new NetSyncStructureUpgrade(NetId(doorBody), 3, 105, 2880f, 0f, 32f, 4));
            Assert.Equal((3, 105, 4), (door.UpgradeLevel, door.OriginalCost, door.SpringUsesRemaining));
            Assert.Equal((2880f, 32f), (doorBody.maxHealth, doorBody.armor));

            // An open door disables its blocker's collider.
            FromServer(new NetSyncDoorState(NetId(doorBody), true));
            Assert.True(door.IsDoorOpen);
            Assert.False(doorBody.transform.Find("DoorWorldBlocker").GetComponent<BoxCollider>().enabled);
        }

        [Fact]
        public void AClientFillsItsHudRespawnBannerStatsWindowAndHighlightsFromTheSyncs()
        {
            StartMatch();
            Driver.SetPureClient(true);
            CharacterBody monster = SpawnBody(new Vector3(30f, 0f, 0f), TeamIndex.Monster);

            // Wave 3 is waiting for a manual start, so the HUD shows the preparation for wave 4.
            FromServer(new NetSyncCoreAndWaveState
            {
                CurrentWave = 3, MaxWaves = 9, WaitingForManualStart = true, CoreHealth = 1234f, CoreMaxHealth = 5000f,
                CoreShield = 10f, CoreMaxShield = 700f
            });
            FromServer(new NetSyncPlayerRespawnTimer(NetId(Local), 7.5f));
            FromServer(new NetSyncHighlightedEnemies(new List<NetworkInstanceId> { NetId(monster) }));
            Driver.Step();

            Assert.True(Shows("ФАЗА ПОДГОТОВКИ К ВОЛНЕ 4 / 9"));
            Assert.True(Shows("ЯДРО HP: 1234 / 5000"));
            Assert.True(Shows("ЭНЕРГО-ЩИТ: 10 / 700"));
            Assert.True(Shows("Возрождение у Энергетического Ядра через: 7.5 сек"));
            // A highlighted monster gets its Highlight turned on.
            Assert.True(monster.GetComponent<Highlight>().isOn);

            FromServer(new NetSyncGameOverStats { TargetMasterNetId = NetId(Local), IsVictory = true, ReachedWave = 9, Kills = 42 });
            // A timer of 0 removes the respawn banner.
            FromServer(new NetSyncPlayerRespawnTimer(NetId(Local), 0f));
            Driver.Step();
            Assert.True(GameOverStatsUI.ShowStatsWindow);
            Assert.True(Shows("ПОБЕДА!"));
            Assert.False(Shows("Возрождение у"));
            // GameOverStatsUI's state is static, so it is cleared at the end of the test.
            GameOverStatsUI.ResetState();
        }

        [Fact]
        public void PulseAndMortarVisualsShowOnlyOnAPureClient()
        {
            LoadPlugin();
            // Counts the objects in the world with that name.
            int Count(string name) => World.FindAll<Transform>().Count(t => t.gameObject.name == name);
            var pulse = new NetSyncCorePulseEffect(new Vector3(0f, 1.6f, 0f), 40f);
            var shell = new NetSyncMortarShellVisual(new Vector3(0f, 2f, 0f), new Vector3(20f, 0f, 0f), 1f);

            // On the host, these sends create neither visual.
            pulse.Send(NetworkDestination.Clients);
            shell.Send(NetworkDestination.Clients);
            Assert.Equal((0, 0), (Count("CorePulseWaveVFX"), Count("BaseDefense_MortarCannonball")));

            Driver.SetPureClient(true);
            FromServer(pulse);
            FromServer(shell);
            // On a pure client, each arrives as one object.
            Assert.Equal((1, 1), (Count("CorePulseWaveVFX"), Count("BaseDefense_MortarCannonball")));
        }

        [Fact]
        public void MetadataIsDroppedForAnUnknownBodyOrId()
        {
            StartMatch();
            Driver.SetPureClient(true);
            CharacterBody body = SpawnBody(new Vector3(12f, 0f, 0f));
            int structures = Manager.ActiveStructures.Count;

            // An id that no object has, then a real body with a structure id outside the known
            // ones.
            FromServer(new NetSyncStructureMetadata(new NetworkInstanceId(9999), NetId(Local), BuildableId.WallBlock, 30, Vector3.zero, Quaternion.identity));
            FromServer(new NetSyncStructureMetadata(NetId(body), NetId(Local), (BuildableId)99, 30, Vector3.zero, Quaternion.identity));

            // Neither gets a BuildableStructure, and the active list keeps its count.
            Assert.Null(body.GetComponent<BuildableStructure>());
            Assert.Equal(structures, Manager.ActiveStructures.Count);
        }

        [Fact]
        public void GameOverStatsForAnotherPlayerAreIgnored()
        {
            StartMatch(2);
            Driver.SetPureClient(true);
            CharacterMaster other = PlayerCharacterMasterController.instances.Select(p => p.master).First(m => m != Local);

            FromServer(new NetSyncGameOverStats { TargetMasterNetId = NetId(other), IsVictory = true, Kills = 5 });
            Driver.Step();

            // Stats addressed to another master open no window.
            Assert.False(GameOverStatsUI.ShowStatsWindow);
            Assert.False(Shows("ПОБЕДА!"));
        }

        // ---------------- The requests the server acts on ----------------

        [Fact]
        public void TheServerActsOnEachRequestAndAClientIgnoresIt()
        {
            StartMatch();
            Driver.SetPureClient(true);
            // Money for every request that costs.
            Local.money = 5000;
            NetworkInstanceId me = NetId(Local);
            BuildableStructure door = null;

            // Arriving at a client (server inactive) the request does nothing; at the server it acts.
            void Request(INetMessage request, Func<object> state)
            {
                // The state is read before, after the copy arriving at the client, and after the
                // copy sent to the server; the first must leave it unchanged and the second must
                // change it.
                object before = state();
                FromServer(request);
                Driver.Wait(0.1f);
                Assert.Equal(before, state());
                request.Send(NetworkDestination.Server);
                Driver.Wait(0.1f);
                Assert.NotEqual(before, state());
            }

            // The place request's state also stores the new door for the later requests.
            Request(new NetRequestPlaceStructure(me, BuildableId.DoorBlock, new Vector3(12f, 0f, 0f), Quaternion.identity),
                () => (door = Manager.ActiveStructures.FirstOrDefault(s => s.Id == BuildableId.DoorBlock)) != null);
            NetworkInstanceId doorId = NetId(door.Body);
            Request(new NetRequestToggleDoor(doorId), () => door.IsDoorOpen);
            Request(new NetRequestUpgradeStructure(me, doorId), () => door.UpgradeLevel);
            // Damaged first, so the repair has health to restore.
            door.Body.healthComponent.TakeDamage(new DamageInfo { damage = 500f, position = door.transform.position });
            Request(new NetRequestGlobalRepairAll(me, 1f), () => door.Body.healthComponent.health);
            // Once demolished, the door reads as Unity's null.
            Request(new NetRequestDemolishStructure(me, doorId), () => door != null);
            Request(new NetRequestCorePulse(), () => Manager.CorePulseCooldownTimer > 0f);
            Request(new NetRequestStartNextWave(), () => Manager.IsWaveActive);
            BaseDefenseManager first = Manager;
            // Restarting replaces the manager, so Manager no longer equals the saved instance.
            Request(new NetRequestRestartMatch(), () => Manager == first);
        }
    }
}
