using System;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2BaseDefense;
using StandIn;
using Xunit;

// The host's world is global state, so tests never run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Each test starts from a fresh world with its own config folder.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "bdtest-" + Guid.NewGuid().ToString("N"));
        protected string ConfigFile => Path.Combine(ConfigDir, BaseDefensePlugin.PluginGUID + ".cfg");

        protected HostTest()
        {
            Driver.Reset();
            Paths.ConfigPath = ConfigDir;
            UnityEngine.Random.InitState(1234);
        }

        /// <summary>The plug-in as the loader creates it, then the lobby.</summary>
        protected BaseDefensePlugin LoadPlugin()
        {
            var plugin = Driver.LoadPlugin<BaseDefensePlugin>();
            Driver.OpenLobby();
            Driver.Step();
            return plugin;
        }

        /// <summary>The plug-in, the lobby, then the run; 3 s later the match has started.</summary>
        protected void StartMatch(int players = 1)
        {
            LoadPlugin();
            Driver.StartRun(players);
            Driver.Wait(3f);
        }

        protected static BaseDefenseManager Manager => BaseDefenseManager.Instance;
        protected static CharacterMaster Local => Driver.LocalMaster;
        protected static bool ChatHas(string text) => Driver.ChatLog.Any(l => l.Contains(text));

        public void Dispose()
        {
            Driver.Reset();
            try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
        }
    }
}
