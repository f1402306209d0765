// Stand-in for the game's run, stage, directors, items, pickups, effects and chat (RoR2), with
// plain host behaviour only. Written from the plug-in's calls; the real game is not rebuilt here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;

namespace RoR2
{
    public class GameEndingDef { public string cachedName; }
    public class SceneDef { public string cachedName; }
    public class SpawnCard { }

    public static class SceneCatalog
    {
        public static SceneDef mostRecentSceneDef { get; internal set; }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        public List<PickupIndex> availableBossDropList = new List<PickupIndex>();
        public bool isGameOverServer { get; private set; }

        private void Awake()
        {
            instance = this;
            RoR2Content.Load();
            foreach (ItemDef def in ItemCatalog.all)
            {
                var list = def.tier switch
                {
                    ItemTier.Tier1 => availableTier1DropList,
                    ItemTier.Tier2 => availableTier2DropList,
                    ItemTier.Tier3 => availableTier3DropList,
                    ItemTier.Boss => availableBossDropList,
                    _ => null
                };
                list?.Add(PickupCatalog.FindPickupIndex(def.itemIndex));
            }
        }

        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>Loads the stage again at the end of this frame.</summary>
        public void AdvanceStage(SceneDef nextScene) => World.pendingSceneLoad = () => Driver.LoadStage(nextScene);

        public void BeginGameOver(GameEndingDef gameEndingDef)
            => On.RoR2.Run.RunBeginGameOver(this, gameEndingDef, (self, def) => self.isGameOverServer = true);
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
        private IEnumerator Start() => On.RoR2.Stage.Run(this, self => PlainStart());
        private static IEnumerator PlainStart() { yield break; }
    }

    public class SceneDirector : MonoBehaviour
    {
        public SpawnCard teleporterSpawnCard;
        public int interactableCredit;
        private void Start() => On.RoR2.SceneDirector.Run(this, self =>
        {
            // The teleporter is a plain object at one fixed spot and interactableCredit buys
            // nothing, while the game spends that credit spawning interactables.
            if (self.teleporterSpawnCard != null) new GameObject("Teleporter").transform.position = new Vector3(30f, 0f, 30f);
        });
    }

    public class CombatDirector : MonoBehaviour
    {
        public static readonly List<CombatDirector> instancesList = new List<CombatDirector>();
        public float monsterCredit;
        private void OnEnable() => On.RoR2.CombatDirector.Run(this, self => instancesList.Add(self));
        private void OnDisable() => instancesList.Remove(this);
    }

    public enum HullClassification { Human, Golem, BeetleQueen }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public Navigation.NodeGraph groundNodes;
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    /// <summary>The navigation types, reached as Navigation.NodeGraph from the RoR2 namespace.</summary>
    public static class Navigation
    {
        public class NodeGraph
        {
            public struct NodeIndex
            {
                public readonly int nodeIndex;
                public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
            }

            internal readonly List<Vector3> nodes = new List<Vector3>();
            public int GetNodeCount() => nodes.Count;

            public bool GetNodePosition(NodeIndex index, out Vector3 position)
            {
                bool ok = index.nodeIndex >= 0 && index.nodeIndex < nodes.Count;
                position = ok ? nodes[index.nodeIndex] : Vector3.zero;
                return ok;
            }

            public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification)
            {
                // hullClassification is not read, so any node counts for every hull, unlike the
                // game; an empty graph gives node index -1, which GetNodePosition then rejects.
                int best = -1;
                float bestD = float.MaxValue;
                for (int i = 0; i < nodes.Count; i++)
                {
                    float d = (nodes[i] - position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = i; }
                }
                return new NodeIndex(best);
            }
        }
    }

    public struct LayerIndex
    {
        public int intVal { get; }
        public int mask => 1 << intVal;
        private LayerIndex(int value) { intVal = value; }
        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex world = new LayerIndex(11);
    }

    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Boss, NoTier }

    public class ItemDef
    {
        public string name;
        public ItemIndex itemIndex;
        public ItemTier tier;
    }

    public class EquipmentDef
    {
        public string name;
        public EquipmentIndex equipmentIndex;
    }

    /// <summary>The host's item catalog: the items the plug-in names, and a few more of each tier.</summary>
    internal static class ItemCatalog
    {
        internal static readonly List<ItemDef> all = new List<ItemDef>();
        internal static ItemDef Make(string name, ItemTier tier)
        {
            var def = new ItemDef { name = name, tier = tier, itemIndex = (ItemIndex)all.Count };
            all.Add(def);
            return def;
        }
        static ItemCatalog()
        {
            for (int i = 0; i < 3; i++) { Make("Tier2Item" + i, ItemTier.Tier2); Make("Tier3Item" + i, ItemTier.Tier3); }
        }
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef Hoof = ItemCatalog.Make(nameof(Hoof), ItemTier.Tier1);
            public static readonly ItemDef ArmorPlate = ItemCatalog.Make(nameof(ArmorPlate), ItemTier.Tier1);
            public static readonly ItemDef Syringe = ItemCatalog.Make(nameof(Syringe), ItemTier.Tier1);
            public static readonly ItemDef AdaptiveArmor = ItemCatalog.Make(nameof(AdaptiveArmor), ItemTier.NoTier);
            public static readonly ItemDef BoostHp = ItemCatalog.Make(nameof(BoostHp), ItemTier.NoTier);
            public static readonly ItemDef BoostDamage = ItemCatalog.Make(nameof(BoostDamage), ItemTier.NoTier);
            public static readonly ItemDef Knurl = ItemCatalog.Make(nameof(Knurl), ItemTier.Boss);
            public static readonly ItemDef BeetleGland = ItemCatalog.Make(nameof(BeetleGland), ItemTier.Boss);
            public static readonly ItemDef TitanGoldDuringTP = ItemCatalog.Make(nameof(TitanGoldDuringTP), ItemTier.Boss);
            public static readonly ItemDef SprintWisp = ItemCatalog.Make(nameof(SprintWisp), ItemTier.Boss);
            public static readonly ItemDef SiphonOnLowHealth = ItemCatalog.Make(nameof(SiphonOnLowHealth), ItemTier.Boss);
            public static readonly ItemDef FireballsOnHit = ItemCatalog.Make(nameof(FireballsOnHit), ItemTier.Boss);
            public static readonly ItemDef LightningStrikeOnHit = ItemCatalog.Make(nameof(LightningStrikeOnHit), ItemTier.Boss);
            public static readonly ItemDef NovaOnLowHealth = ItemCatalog.Make(nameof(NovaOnLowHealth), ItemTier.Boss);
        }

        public static class Equipment
        {
            public static readonly EquipmentDef AffixRed = new EquipmentDef { name = nameof(AffixRed), equipmentIndex = (EquipmentIndex)0 };
            public static readonly EquipmentDef AffixBlue = new EquipmentDef { name = nameof(AffixBlue), equipmentIndex = (EquipmentIndex)1 };
            public static readonly EquipmentDef AffixWhite = new EquipmentDef { name = nameof(AffixWhite), equipmentIndex = (EquipmentIndex)2 };
            public static readonly EquipmentDef AffixPoison = new EquipmentDef { name = nameof(AffixPoison), equipmentIndex = (EquipmentIndex)3 };
        }

        /// <summary>Makes sure every named item is in the catalog before a run fills its lists.</summary>
        internal static void Load() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Items).TypeHandle);
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
    }

    public static class PickupCatalog
    {
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => itemIndex < 0 ? PickupIndex.none : new PickupIndex((int)itemIndex);
    }

    /// <summary>A droplet object in the world, flying with its velocity.</summary>
    public class PickupDropletController : MonoBehaviour
    {
        public PickupIndex pickupIndex;
        public Vector3 velocity;
        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
        {
            var go = new GameObject("PickupDroplet");
            go.transform.position = position;
            var d = go.AddComponent<PickupDropletController>();
            d.pickupIndex = pickupIndex;
            d.velocity = velocity;
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public float scale = 1f;
    }

    /// <summary>Effects are not shown; each is recorded in Driver.Effects.</summary>
    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
            => Driver.Effects.Add((effectPrefab != null ? effectPrefab.name : null, effectData.origin));
        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit)
            => Driver.Effects.Add((effectPrefab != null ? effectPrefab.name : null, hitPos));
        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
            => Driver.Effects.Add((effectPrefab != null ? effectPrefab.name : null, position));
    }

    public static class LegacyResourcesAPI
    {
        /// <summary>A placeholder object per path.</summary>
        public static T Load<T>(string path) where T : UnityEngine.Object
            => typeof(T) == typeof(GameObject) ? Assets.Prefab(path) as T : null;
    }

    public static class LegacyShaderAPI
    {
        public static Shader Find(string name) => Shader.Find(name);
    }

    public static class Chat
    {
        public class SimpleChatMessage
        {
            public string baseToken;
        }

        /// <summary>Printed as a chat line and kept in Driver.ChatLog.</summary>
        public static void SendBroadcastChat(SimpleChatMessage message) => Driver.PostChat(message.baseToken);
    }
}

namespace RoR2.UI
{
    public class CharacterSelectController : MonoBehaviour
    {
        private void Awake() => On.RoR2.UI.CharacterSelectController.Run(this, self => { });
    }

    public class AllyCardManager : MonoBehaviour
    {
        private void OnEnable() => On.RoR2.UI.AllyCardManager.Run(this, self => { });
    }
}
