// Stand-in for the game's characters (RoR2): masters, bodies, health, teams, inventory and the
// death path, with plain host behaviour only. Written from the plug-in's calls; the real game is
// not rebuilt here.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player, Monster, Lunar, Void, Count }

    public struct TeamMask
    {
        private int bits;
        public bool HasTeam(TeamIndex team) => team >= 0 && (bits & (1 << (int)team)) != 0;
        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            var m = new TeamMask();
            for (var t = TeamIndex.Neutral; t < TeamIndex.Count; t++)
                if (t != team && t != TeamIndex.Neutral) m.bits |= 1 << (int)t;
            return m;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            if (gameObject == null) return TeamIndex.None;
            var tc = gameObject.GetComponent<TeamComponent>();
            if (tc != null) return tc.teamIndex;
            var master = gameObject.GetComponent<CharacterMaster>();
            return master != null ? master.teamIndex : TeamIndex.None;
        }

        /// <summary>Recorded in Driver.Indicators (nothing is drawn).</summary>
        public void RequestDefaultIndicator(GameObject indicatorPrefab) => Driver.Indicators.Add((gameObject, indicatorPrefab));
    }

    public enum DamageType : uint
    {
        Generic = 0, Stun1s = 1 << 0, IgniteOnHit = 1 << 1, SlowOnHit = 1 << 2, BleedOnHit = 1 << 3
    }

    public enum DamageColorIndex { Default, Bleed, Item }

    public struct ProcChainMask { }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public Vector3 force;
        public Vector3 position;
        public bool crit;
        public bool rejected;
        public DamageColorIndex damageColorIndex;
        public DamageType damageType;
        public float procCoefficient = 1f;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public CharacterMaster victimMaster;
        public TeamIndex victimTeamIndex;
        public CharacterBody attackerBody;
        public CharacterMaster attackerMaster;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            victimBody = victim.body;
            victimMaster = victimBody != null ? victimBody.master : null;
            victimTeamIndex = victimBody != null && victimBody.teamComponent != null ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attackerBody = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody != null ? attackerBody.master : null;
        }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal static void Died(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
        internal static void Reset() => onCharacterDeathGlobal = null;
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken;
        public float baseMaxHealth = 110f, levelMaxHealth = 33f;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseArmor, levelArmor;
        public float baseMoveSpeed = 7f;
        public float baseCrit = 1f;
        public float level = 1f;
        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float crit => baseCrit;
        public CharacterMaster master { get; internal set; }
        public HurtBox mainHurtBox { get; internal set; }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Vector3 corePosition => transform.position + Vector3.up;

        /// <summary>Stats from the base and level values; items change nothing here.</summary>
        public void RecalculateStats()
        {
            float extra = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * extra;
            damage = baseDamage + levelDamage * extra;
            armor = baseArmor + levelArmor * extra;
            var hc = healthComponent;
            if (hc != null && hc.health > maxHealth) hc.health = maxHealth;
        }

        /// <summary>
        /// Returns the token itself, while the game looks the token up in its language strings.
        /// </summary>
        public string GetDisplayName() => baseNameToken;
        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        private bool dead;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body != null ? body.maxHealth : 0f;
        public bool alive => !dead && health > 0f;

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
            => On.RoR2.HealthComponent.RunHeal(this, amount, procChainMask, nonRegen, PlainHeal);

        private static float PlainHeal(HealthComponent self, float amount, ProcChainMask mask, bool nonRegen)
        {
            if (!self.alive || amount <= 0f) return 0f;
            float before = self.health;
            self.health = Mathf.Min(self.fullHealth, self.health + amount);
            return self.health - before;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask, true);

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.RunTakeDamage(this, damageInfo, PlainTakeDamage);

        private static void PlainTakeDamage(HealthComponent self, DamageInfo info)
        {
            if (info == null || info.rejected || !self.alive) return;
            // Damage is subtracted as given, with no armor reduction and no crit multiplier, both
            // of which the game applies.
            self.health -= info.damage;
            if (self.health <= 0f) self.Die(info);
        }

        /// <summary>At zero the body dies: the global death event, the death behaviour, and the master if it goes with its body.</summary>
        internal void Die(DamageInfo info)
        {
            if (dead) return;
            health = 0f;
            dead = true;
            GlobalEventManager.Died(new DamageReport(info, this));
            var cdb = GetComponent<CharacterDeathBehavior>();
            if (cdb != null) cdb.OnDeath();
            else UnityEngine.Object.Destroy(gameObject);
            CharacterMaster master = body != null ? body.master : null;
            if (master != null && master.destroyOnBodyDeath) UnityEngine.Object.Destroy(master.gameObject);
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public SerializableEntityStateType deathState;
        /// <summary>
        /// The plain path destroys the body at once, while the game sets deathState on the body's
        /// state machine.
        /// </summary>
        public void OnDeath() => On.RoR2.CharacterDeathBehavior.Run(this, self => UnityEngine.Object.Destroy(self.gameObject));
    }

    public class CharacterMaster : MonoBehaviour
    {
        internal string bodyName = "Body";
        private CharacterBody bodyInstance;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        public uint money;
        public bool preventGameOver;
        public bool destroyOnBodyDeath;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public bool hasBody => bodyInstance != null;
        public CharacterBody GetBody() => bodyInstance;
        public GameObject GetBodyObject() => bodyInstance != null ? bodyInstance.gameObject : null;
        public void GiveMoney(uint amount) => money += amount;

        public void TrueKill()
        {
            if (bodyInstance != null && bodyInstance.healthComponent != null)
                bodyInstance.healthComponent.Die(new DamageInfo { position = bodyInstance.transform.position });
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (bodyInstance != null) World.DestroyNow(bodyInstance.gameObject);
            return SpawnBody(footPosition, rotation);
        }

        /// <summary>One plain body layout for every master.</summary>
        internal CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(bodyName);
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<TeamComponent>().teamIndex = teamIndex;
            var body = go.AddComponent<CharacterBody>();
            body.master = this;
            body.baseNameToken = bodyName;
            go.AddComponent<HealthComponent>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<KinematicCharacterMotor>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<CharacterDirection>();
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = Vector3.up;
            var skills = go.AddComponent<SkillLocator>();
            skills.primary = go.AddComponent<GenericSkill>();
            skills.secondary = go.AddComponent<GenericSkill>();
            go.AddComponent<EntityStateMachine>().customName = "Body";
            go.AddComponent<EntityStateMachine>().customName = "Weapon";
            go.AddComponent<CharacterDeathBehavior>();

            var model = new GameObject("mdl" + bodyName);
            model.transform.SetParent(go.transform, false);
            model.AddComponent<CharacterModel>();
            model.AddComponent<ModelSkinController>();
            model.AddComponent<MeshRenderer>();
            model.AddComponent<SkinnedMeshRenderer>();
            var hurt = new GameObject("HurtBox");
            hurt.transform.SetParent(model.transform, false);
            hurt.transform.localPosition = Vector3.up;
            var hb = hurt.AddComponent<HurtBox>();
            hb.healthComponent = go.GetComponent<HealthComponent>();
            hurt.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            body.mainHurtBox = hb;

            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            bodyInstance = body;
            return body;
        }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            if (itemDef == null || count <= 0) return;
            counts[itemDef.itemIndex] = GetItemCount(itemDef) + count;
        }
        public int GetItemCount(ItemDef itemDef) => itemDef != null && counts.TryGetValue(itemDef.itemIndex, out int n) ? n : 0;
        public void CleanInventory() { counts.Clear(); currentEquipmentIndex = EquipmentIndex.None; }
        public void SetEquipmentIndex(EquipmentIndex index) => currentEquipmentIndex = index;
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public GameObject summonerBodyObject;

        /// <summary>A master from the prefab (with its AI) and its body at the position.</summary>
        public CharacterMaster Perform()
        {
            // No copy of masterPrefab is made: a new master is built from the key with a fixed set
            // of components, while the game instantiates the prefab itself.
            string key = Assets.MasterKey(masterPrefab);
            if (key == null) return null;
            var go = new GameObject(key + "(Clone)");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            master.teamIndex = teamIndexOverride ?? TeamIndex.Monster;
            master.destroyOnBodyDeath = true;
            master.bodyName = key.EndsWith("Master") ? key.Substring(0, key.Length - 6) + "Body" : key + "Body";
            go.AddComponent<AIOwnership>();
            go.AddComponent<BaseAI>();
            go.AddComponent<AISkillDriver>();
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo { public Renderer renderer; }
        public struct LightInfo { public Light light; }
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public LightInfo[] baseLightInfos = Array.Empty<LightInfo>();
    }

    public class ModelSkinController : MonoBehaviour { }
    public class CharacterDirection : MonoBehaviour { }
    public class GenericSkill : MonoBehaviour { }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        private EntityState state;
        /// <summary>
        /// The state is only stored, so no state is entered or updated, while the game's machine
        /// switches to the state and runs it.
        /// </summary>
        public void SetNextState(EntityState newNextState) => state = newNextState;
    }

    public class InputBankTest : MonoBehaviour
    {
        public class ButtonState
        {
            public bool down;
            public void PushState(bool newState) => down = newState;
        }
        public ButtonState skill1 = new ButtonState(), skill2 = new ButtonState(), skill3 = new ButtonState(), skill4 = new ButtonState();
        /// <summary>The eyes: 1.5 m above the body's position.</summary>
        public Vector3 aimOrigin => transform.position + Vector3.up * 1.5f;
        public Vector3 aimDirection = Vector3.forward;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
    }

    public class Highlight : MonoBehaviour
    {
        public enum HighlightColor { interactive, teleporter, pickup }
        public Renderer targetRenderer;
        public float strength = 1f;
        public HighlightColor highlightColor;
        public bool isOn;
    }

    public class NetworkUser : MonoBehaviour
    {
        public bool isLocalPlayer;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public InputBankTest bodyInputs => master != null && master.GetBody() != null ? master.GetBody().inputBank : null;

        private void Awake() => On.RoR2.PlayerCharacterMasterController.RunAwake(this, s => { });
        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);
        private void Update() => On.RoR2.PlayerCharacterMasterController.RunPollButtonInput(this, PlainPollButtonInput);

        /// <summary>The local player's mouse buttons become the skill buttons.</summary>
        private static void PlainPollButtonInput(PlayerCharacterMasterController self)
        {
            var inputs = self.bodyInputs;
            if (inputs == null || self.networkUser == null || !self.networkUser.isLocalPlayer) return;
            // Only two skills are read, straight from the mouse buttons, while the game reads
            // bound input actions for all skills and movement.
            inputs.skill1.PushState(Input.GetMouseButton(0));
            inputs.skill2.PushState(Input.GetMouseButton(1));
        }
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition) => body.transform.position = targetFootPosition;
    }

    public static class Util
    {
        public static GameObject FindNetworkObject(NetworkInstanceId id)
            => NetworkIdentity.spawned.TryGetValue(id, out var ni) && ni != null ? ni.gameObject : null;

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
            => forward.sqrMagnitude < 1e-8f ? Quaternion.identity : Quaternion.LookRotation(forward);
    }
}

namespace RoR2.CharacterAI
{
    public class AIOwnership : MonoBehaviour { }
    public class AISkillDriver : MonoBehaviour { }

    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public HurtBox bestHurtBox;
            public void Reset() { gameObject = null; bestHurtBox = null; }
        }
        public Target currentEnemy = new Target();
        public AISkillDriver[] skillDrivers = Array.Empty<AISkillDriver>();
        public bool neverRetaliateFriendlies;
        public CharacterBody body { get { var m = GetComponent<CharacterMaster>(); return m != null ? m.GetBody() : null; } }
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public float ungroundedUntil;
        public void ForceUnground(float time = 0.1f) => ungroundedUntil = Time.time + time;
    }
}

namespace EntityStates
{
    public class EntityState { }
    public class Idle : EntityState { }
    public class GenericCharacterDeath : EntityState { }

    public struct SerializableEntityStateType
    {
        public Type stateType { get; }
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }
}
