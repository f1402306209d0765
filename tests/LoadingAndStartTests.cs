/*
 * Checks what loading the plug-in and starting a run set up. A config file holding only some keys
 * gets the rest written with defaults and descriptions while keeping the value it had, and the
 * catalog fills. Every network message can be sent. Once the run has started, the core, the
 * player, money and the monster directors are in their starting state.
 */
using System.IO;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2BaseDefense;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadingAndStartTests : HostTest
    {
        [Fact]
        public void LoadingBindsTheConfigRegistersEveryMessageAndFillsTheCatalog()
        {
            Directory.CreateDirectory(ConfigDir);
            // A partial file holding only StartingMoney, which must survive loading.
            File.WriteAllText(ConfigFile, "[1. General]\nStartingMoney = 350\n");

            LoadPlugin();

            // Read after loading to show that the missing sections, keys and descriptions were
            // written.
            string cfg = File.ReadAllText(ConfigFile);
            Assert.Contains("[3. Controls]", cfg);
            Assert.Contains("WavesToWin = 15", cfg);
            Assert.Contains("BuildMenuKey = B", cfg);
            Assert.Contains("## Количество волн для победы.", cfg);
            Assert.Equal(350, BaseDefensePlugin.StartingMoney.Value);
            Assert.Equal(15, BaseDefensePlugin.MaxWavesToWin.Value);
            Assert.Equal(22, BuildableCatalog.Definitions.Count);

            INetMessage[] all =
            {
                new NetRequestPlaceStructure(), new NetRequestDemolishStructure(), new NetRequestUpgradeStructure(), new NetRequestToggleDoor(),
                new NetRequestStartNextWave(), new NetRequestRestartMatch(), new NetRequestCorePulse(), new NetRequestGlobalRepairAll(),
                new NetSyncCoreAndWaveState(), new NetSyncStructureMetadata(), new NetSyncStructureUpgrade(), new NetSyncDoorState(),
                new NetSyncLobbyConfig(), new NetSyncPlayerRespawnTimer(), new NetSyncGameOverStats(), new NetSyncHighlightedEnemies(),
                new NetSyncCorePulseEffect(), new NetSyncMortarShellVisual()
            };
            // No assertion follows: the test expects each of the 18 messages to be sent without
            // throwing.
            foreach (var message in all) message.Send(NetworkDestination.Clients);
        }

        [Fact]
        public void TheMatchStartsWithTheCoreAtTheCentreAndThePlayerBesideIt()
        {
            LoadPlugin();
            Driver.StartRun(1);
            // The manager starts on the stage's first frame, then waits its 2.5 s.
            Driver.Wait(2.6f);

            GameObject core = Manager.EnergyCoreBodyObject;
            Assert.NotNull(core);
            // The core stands at the origin, with the player 6.5 m from it in the horizontal
            // plane.
            Assert.Equal(Vector3.zero, core.transform.position);
            CharacterBody player = Local.GetBody();
            Vector3 offset = player.transform.position - core.transform.position;
            Assert.Equal(6.5f, new Vector2(offset.x, offset.z).magnitude, 3);
            Assert.Equal(200u, Local.money);
            // Every CombatDirector is disabled and holds no credit, so vanilla spawning has
            // nothing to spend during preparation.
            Assert.All(World.FindAll<CombatDirector>(), d => Assert.False(d.enabled));
            Assert.All(World.FindAll<CombatDirector>(), d => Assert.Equal(0f, d.monsterCredit));
            Assert.True(ChatHas("[ФАЗА ПОДГОТОВКИ]"));
        }
    }
}
