// Stand-in for the hook namespaces (On.*) generated for the game: for each game method the
// plug-in hooks, an orig_X and hook_X delegate and a static event. The game class runs that method
// of its own through the chain of subscribers (the last subscribed outermost), with its plain
// behaviour as orig. A plain replacement; the real hook generator is not rebuilt here.
using System;
using System.Collections;
using System.Collections.Generic;

namespace StandIn
{
    /// <summary>The subscribers of one hooked method.</summary>
    public sealed class HookList<THook> where THook : Delegate
    {
        internal readonly List<THook> hooks = new List<THook>();
        internal void Add(THook h) => hooks.Add(h);
        internal void Remove(THook h) => hooks.Remove(h);

        /// <summary>Folds the chain: each subscriber wraps the one before it, the plain method innermost.</summary>
        internal TOrig Chain<TOrig>(TOrig plain, Func<THook, TOrig, TOrig> wrap)
        {
            TOrig f = plain;
            foreach (THook h in hooks.ToArray()) f = wrap(h, f);
            return f;
        }
    }

    internal static class Hooks
    {
        internal static void ResetAll()
        {
            On.RoR2.UI.CharacterSelectController.awake.hooks.Clear();
            On.RoR2.UI.AllyCardManager.onEnable.hooks.Clear();
            On.RoR2.Stage.start.hooks.Clear();
            On.RoR2.SceneDirector.start.hooks.Clear();
            On.RoR2.CombatDirector.onEnable.hooks.Clear();
            On.RoR2.CharacterDeathBehavior.onDeath.hooks.Clear();
            On.RoR2.PlayerCharacterMasterController.awake.hooks.Clear();
            On.RoR2.PlayerCharacterMasterController.pollButtonInput.hooks.Clear();
            On.RoR2.Run.beginGameOver.hooks.Clear();
            On.RoR2.HealthComponent.heal.hooks.Clear();
            On.RoR2.HealthComponent.takeDamage.hooks.Clear();
        }
    }
}

namespace On.RoR2.UI
{
    public static class CharacterSelectController
    {
        public delegate void orig_Awake(global::RoR2.UI.CharacterSelectController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.CharacterSelectController self);
        internal static readonly StandIn.HookList<hook_Awake> awake = new StandIn.HookList<hook_Awake>();
        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }
        internal static void Run(global::RoR2.UI.CharacterSelectController self, orig_Awake plain)
            => awake.Chain(plain, (h, inner) => s => h(inner, s))(self);
    }

    public static class AllyCardManager
    {
        public delegate void orig_OnEnable(global::RoR2.UI.AllyCardManager self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.UI.AllyCardManager self);
        internal static readonly StandIn.HookList<hook_OnEnable> onEnable = new StandIn.HookList<hook_OnEnable>();
        public static event hook_OnEnable OnEnable { add => onEnable.Add(value); remove => onEnable.Remove(value); }
        internal static void Run(global::RoR2.UI.AllyCardManager self, orig_OnEnable plain)
            => onEnable.Chain(plain, (h, inner) => s => h(inner, s))(self);
    }
}

namespace On.RoR2
{
    public static class Stage
    {
        public delegate IEnumerator orig_Start(global::RoR2.Stage self);
        public delegate IEnumerator hook_Start(orig_Start orig, global::RoR2.Stage self);
        internal static readonly StandIn.HookList<hook_Start> start = new StandIn.HookList<hook_Start>();
        public static event hook_Start Start { add => start.Add(value); remove => start.Remove(value); }
        internal static IEnumerator Run(global::RoR2.Stage self, orig_Start plain)
            => start.Chain(plain, (h, inner) => s => h(inner, s))(self);
    }

    public static class SceneDirector
    {
        public delegate void orig_Start(global::RoR2.SceneDirector self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.SceneDirector self);
        internal static readonly StandIn.HookList<hook_Start> start = new StandIn.HookList<hook_Start>();
        public static event hook_Start Start { add => start.Add(value); remove => start.Remove(value); }
        internal static void Run(global::RoR2.SceneDirector self, orig_Start plain)
            => start.Chain(plain, (h, inner) => s => h(inner, s))(self);
    }

    public static class CombatDirector
    {
        public delegate void orig_OnEnable(global::RoR2.CombatDirector self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.CombatDirector self);
        internal static readonly StandIn.HookList<hook_OnEnable> onEnable = new StandIn.HookList<hook_OnEnable>();
        public static event hook_OnEnable OnEnable { add => onEnable.Add(value); remove => onEnable.Remove(value); }
        internal static void Run(global::RoR2.CombatDirector self, orig_OnEnable plain)
            => onEnable.Chain(plain, (h, inner) => s => h(inner, s))(self);
    }

    public static class CharacterDeathBehavior
    {
        public delegate void orig_OnDeath(global::RoR2.CharacterDeathBehavior self);
        public delegate void hook_OnDeath(orig_OnDeath orig, global::RoR2.CharacterDeathBehavior self);
        internal static readonly StandIn.HookList<hook_OnDeath> onDeath = new StandIn.HookList<hook_OnDeath>();
        public static event hook_OnDeath OnDeath { add => onDeath.Add(value); remove => onDeath.Remove(value); }
        internal static void Run(global::RoR2.CharacterDeathBehavior self, orig_OnDeath plain)
            => onDeath.Chain(plain, (h, inner) => s => h(inner, s))(self);
    }

    public static class PlayerCharacterMasterController
    {
        public delegate void orig_Awake(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.PlayerCharacterMasterController self);
        internal static readonly StandIn.HookList<hook_Awake> awake = new StandIn.HookList<hook_Awake>();
        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }
        internal static void RunAwake(global::RoR2.PlayerCharacterMasterController self, orig_Awake plain)
            => awake.Chain(plain, (h, inner) => s => h(inner, s))(self);

        public delegate void orig_PollButtonInput(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_PollButtonInput(orig_PollButtonInput orig, global::RoR2.PlayerCharacterMasterController self);
        internal static readonly StandIn.HookList<hook_PollButtonInput> pollButtonInput = new StandIn.HookList<hook_PollButtonInput>();
        public static event hook_PollButtonInput PollButtonInput { add => pollButtonInput.Add(value); remove => pollButtonInput.Remove(value); }
        internal static void RunPollButtonInput(global::RoR2.PlayerCharacterMasterController self, orig_PollButtonInput plain)
            => pollButtonInput.Chain(plain, (h, inner) => s => h(inner, s))(self);
    }

    public static class Run
    {
        public delegate void orig_BeginGameOver(global::RoR2.Run self, global::RoR2.GameEndingDef gameEndingDef);
        public delegate void hook_BeginGameOver(orig_BeginGameOver orig, global::RoR2.Run self, global::RoR2.GameEndingDef gameEndingDef);
        internal static readonly StandIn.HookList<hook_BeginGameOver> beginGameOver = new StandIn.HookList<hook_BeginGameOver>();
        public static event hook_BeginGameOver BeginGameOver { add => beginGameOver.Add(value); remove => beginGameOver.Remove(value); }
        internal static void RunBeginGameOver(global::RoR2.Run self, global::RoR2.GameEndingDef def, orig_BeginGameOver plain)
            => beginGameOver.Chain(plain, (h, inner) => (s, d) => h(inner, s, d))(self, def);
    }

    public static class HealthComponent
    {
        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        internal static readonly StandIn.HookList<hook_Heal> heal = new StandIn.HookList<hook_Heal>();
        public static event hook_Heal Heal { add => heal.Add(value); remove => heal.Remove(value); }
        internal static float RunHeal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask mask, bool nonRegen, orig_Heal plain)
            => heal.Chain(plain, (h, inner) => (s, a, m, n) => h(inner, s, a, m, n))(self, amount, mask, nonRegen);

        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        internal static readonly StandIn.HookList<hook_TakeDamage> takeDamage = new StandIn.HookList<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }
        internal static void RunTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo info, orig_TakeDamage plain)
            => takeDamage.Chain(plain, (h, inner) => (s, d) => h(inner, s, d))(self, info);
    }
}
