// The stand-in host's controls, for the example and the tests: reset the world, load the plug-in
// and the stages as the loader and the game would, step the engine, feed the input device, read
// the screen record and the chat. Part of the stand-in host; the real loader, game and engine are
// not rebuilt here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn
{
    /// <summary>Assets that live outside the world: prefabs by key, loaded once each.</summary>
    internal static class Assets
    {
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private static readonly HashSet<GameObject> masters = new HashSet<GameObject>();

        internal static GameObject Prefab(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (!prefabs.TryGetValue(key, out var go))
            {
                go = new GameObject(Path.GetFileNameWithoutExtension(key), true);
                prefabs[key] = go;
                if (key.EndsWith("Master.prefab")) masters.Add(go);
            }
            return go;
        }

        internal static string MasterKey(GameObject prefab) => prefab != null && masters.Contains(prefab) ? prefab.name : null;
    }

    public static class Driver
    {
        public static readonly List<string> ChatLog = new List<string>();
        public static readonly List<(string name, Vector3 at)> Effects = new List<(string, Vector3)>();
        public static readonly List<(GameObject body, GameObject prefab)> Indicators = new List<(GameObject, GameObject)>();
        /// <summary>Every message sent over the loopback network, as it was read back, with its destination.</summary>
        public static readonly List<(R2API.Networking.Interfaces.INetMessage message, R2API.Networking.NetworkDestination to)> Sent = new List<(R2API.Networking.Interfaces.INetMessage, R2API.Networking.NetworkDestination)>();
        /// <summary>Where chat lines go as they happen (the example prints them).</summary>
        public static TextWriter Output = TextWriter.Null;
        public static bool IsPureClient { get; private set; }
        private static Vector3? aimPoint;
        private static readonly SceneDef plainStage = new SceneDef { cachedName = "plainstage" };

        /// <summary>Resets the whole world and the host's state (tests).</summary>
        public static void Reset()
        {
            SetPureClient(false);
            World.Reset();
            Input.Reset();
            GUI.Reset();
            NetworkIdentity.Reset();
            R2API.Networking.NetworkingAPI.Reset();
            Hooks.ResetAll();
            GlobalEventManager.Reset();
            PlayerCharacterMasterController.instances.Clear();
            CombatDirector.instancesList.Clear();
            SceneCatalog.mostRecentSceneDef = null;
            ChatLog.Clear();
            Effects.Clear();
            Indicators.Clear();
            Sent.Clear();
            aimPoint = null;
        }

        /// <summary>As the loader does: a new object, kept across stages, with the plug-in added (its Awake runs).</summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            var go = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }

        /// <summary>The character-select lobby.</summary>
        public static void OpenLobby() => new GameObject("CharacterSelectUI").AddComponent<RoR2.UI.CharacterSelectController>();

        /// <summary>Leaves the lobby: the run and its first stage start with the players; player 1 is local.</summary>
        public static void StartRun(int players)
        {
            World.UnloadScene();
            var runObj = new GameObject("Run");
            UnityEngine.Object.DontDestroyOnLoad(runObj);
            runObj.AddComponent<Run>();
            for (int i = 0; i < Math.Max(1, players); i++)
            {
                var go = new GameObject("PlayerMaster" + (i + 1));
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<NetworkIdentity>();
                go.AddComponent<Inventory>();
                var master = go.AddComponent<CharacterMaster>();
                master.teamIndex = TeamIndex.Player;
                master.bodyName = "CommandoBody";
                var user = go.AddComponent<NetworkUser>();
                user.isLocalPlayer = i == 0;
                go.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            }
            LoadStage(plainStage);
        }

        /// <summary>The plain flat stage: ground, ground nodes, directors, the stage; every player gets a new body.</summary>
        internal static void LoadStage(SceneDef scene)
        {
            World.UnloadScene();
            SceneCatalog.mostRecentSceneDef = scene;
            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            var box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(300f, 1f, 300f);
            box.center = new Vector3(0f, -0.5f, 0f);
            var graph = new Navigation.NodeGraph();
            for (int x = -100; x <= 100; x += 10)
                for (int z = -100; z <= 100; z += 10) graph.nodes.Add(new Vector3(x, 0f, z));
            new GameObject("SceneInfo").AddComponent<SceneInfo>().groundNodes = graph;
            var sd = new GameObject("SceneDirector").AddComponent<SceneDirector>();
            sd.teleporterSpawnCard = new SpawnCard();
            sd.interactableCredit = 400;
            var directorObj = new GameObject("Director");
            directorObj.SetActive(false);
            directorObj.AddComponent<CombatDirector>().monsterCredit = 100f;
            directorObj.SetActive(true);
            new GameObject("HUD").AddComponent<RoR2.UI.AllyCardManager>();
            new GameObject("Stage").AddComponent<Stage>();
            int i = 0;
            foreach (var pc in PlayerCharacterMasterController.instances.ToList())
                pc.master.Respawn(new Vector3(3f * i++, 0f, -20f), Quaternion.identity);
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                var body = LocalMaster?.GetBody();
                if (aimPoint != null && body != null && body.inputBank != null)
                    body.inputBank.aimDirection = (aimPoint.Value - body.inputBank.aimOrigin).normalized;
                World.Step();
            }
        }

        public static void Wait(float seconds) => Step(Math.Max(1, (int)Math.Round(seconds / Time.fixedDeltaTime)));

        // ---------------- The input device ----------------

        public static void Press(KeyCode key) { Input.queuedDown.Add(key); Input.releaseAfterFrame.Add(key); }
        public static void Hold(KeyCode key) => Input.queuedDown.Add(key);
        public static void Release(KeyCode key) => Input.queuedUp.Add(key);

        public static void Click(float x, float y)
        {
            Input.pointer = new Vector2(x, y);
            Press(KeyCode.Mouse0);
        }

        /// <summary>Clicks the centre of the control drawn last whose text holds the given text; false when none does.</summary>
        public static bool Click(string text)
        {
            var rec = GUI.lastFrame.LastOrDefault(r => StripTags(r.Text).Contains(text));
            if (rec == null) return false;
            Click(rec.Rect.center.x, rec.Rect.center.y);
            return true;
        }

        public static void RightClick() => Press(KeyCode.Mouse1);
        /// <summary>The wheel, in notches; positive moves a list down.</summary>
        public static void Scroll(float notches) => Input.queuedScroll += notches * 0.1f;
        /// <summary>The local player looks at a world point.</summary>
        public static void Aim(Vector3 point) => aimPoint = point;

        // ---------------- What the host shows ----------------

        public static IReadOnlyList<GuiRecord> ScreenRecord => GUI.lastFrame;

        /// <summary>What the last frame drew, one control with text a line: its rect and its text, tags removed.</summary>
        public static string ScreenText()
        {
            var sb = new StringBuilder();
            foreach (var r in GUI.lastFrame.Where(r => StripTags(r.Text).Trim().Length > 0))
                sb.Append($"[{r.Rect.x:0} {r.Rect.y:0} {r.Rect.width:0} {r.Rect.height:0}] {StripTags(r.Text).Replace("\n", " / ")}\n");
            return sb.ToString();
        }

        public static string StripTags(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

        internal static void PostChat(string text)
        {
            ChatLog.Add(text);
            Output.WriteLine(StripTags(text));
        }

        /// <summary>Host or pure client; on a pure client the server is not active.</summary>
        public static void SetPureClient(bool pureClient)
        {
            IsPureClient = pureClient;
            NetworkServer.active = !pureClient;
            NetworkClient.active = true;
        }

        /// <summary>On a pure client, runs the action as the server (server active): what it sends to the clients arrives here as at a client.</summary>
        public static void AsServer(Action action)
        {
            bool before = NetworkServer.active;
            NetworkServer.active = true;
            try { action(); }
            finally { NetworkServer.active = before; }
        }

        public static CharacterMaster LocalMaster =>
            PlayerCharacterMasterController.instances.FirstOrDefault(p => p.networkUser != null && p.networkUser.isLocalPlayer)?.master;

        internal static void PlaceCameraAtLocalAim(Transform camera)
        {
            var body = LocalMaster?.GetBody();
            if (body == null || body.inputBank == null) return;
            camera.position = body.inputBank.aimOrigin;
            camera.rotation = Util.QuaternionSafeLookRotation(body.inputBank.aimDirection);
        }

        // ---------------- What the characters' own attacks would do ----------------

        /// <summary>Every living monster hits its AI's current target for the damage; returns the hits.</summary>
        public static int MonstersAttack(float damage)
        {
            int hits = 0;
            foreach (var ai in World.FindAll<BaseAI>().ToList())
            {
                CharacterBody body = ai.body;
                GameObject target = ai.currentEnemy?.gameObject;
                if (body == null || !body.healthComponent.alive || body.teamComponent.teamIndex != TeamIndex.Monster || target == null) continue;
                var hc = target.GetComponent<HealthComponent>();
                if (hc == null || !hc.alive) continue;
                hc.TakeDamage(new DamageInfo { attacker = body.gameObject, inflictor = body.gameObject, damage = damage, position = target.transform.position });
                hits++;
            }
            return hits;
        }

        /// <summary>The local player's weapon hits every living monster for the damage; returns the hits.</summary>
        public static int PlayerShoot(float damage)
        {
            var body = LocalMaster?.GetBody();
            if (body == null || !body.healthComponent.alive) return 0;
            var victims = World.FindAll<CharacterBody>().Where(b => b.teamComponent != null && b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive).ToList();
            foreach (var v in victims)
                v.healthComponent.TakeDamage(new DamageInfo { attacker = body.gameObject, inflictor = body.gameObject, damage = damage, position = v.transform.position });
            return victims.Count;
        }
    }
}
