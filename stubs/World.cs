// Stand-in engine loop for the plug-in's host: it keeps the one world of this process, runs the
// behaviours' messages and coroutines frame by frame and carries out destruction. It is a plain
// replacement written for this project, not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, double at)> destroyQueue = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        internal static Action pendingSceneLoad;
        private static double now;

        public static IEnumerable<GameObject> AllObjects => objects.Where(o => !o.isDestroyed).ToList();
        public static IEnumerable<T> FindAll<T>() => objects.ToList().Where(o => !o.isDestroyed).SelectMany(o => o.GetComponents<T>());

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Added(Component c)
        {
            if (!(c is Behaviour b) || c.gameObject.isAsset) return;
            behaviours.Add(b);
            if (c.gameObject.activeInHierarchy)
            {
                EnsureAwake(b);
                if (b.isActiveAndEnabled) Call(b, "OnEnable");
            }
        }

        internal static void EnsureAwake(Behaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Call(b, "Awake");
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (methodCache.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            methodCache[(type, name)] = m;
            return m;
        }

        /// <summary>Runs a message by name, private ones too; an exception is logged, as the engine does.</summary>
        internal static object Call(Behaviour b, string message)
        {
            MethodInfo m = Find(b.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine($"[Error  : Unity Log] {e.InnerException?.GetType().Name}: {e.InnerException?.Message} ({b.GetType().Name}.{message})\n{e.InnerException?.StackTrace}");
                return null;
            }
        }

        /// <summary>One engine frame: pending Starts, FixedUpdate, Update, coroutines, OnGUI, destruction.</summary>
        public static void Step()
        {
            // Each frame advances the clock by exactly fixedDeltaTime and runs FixedUpdate once.
            // Unity's frames vary in length and run FixedUpdate zero or more times per frame, as
            // the fixed clock requires.
            now += Time.fixedDeltaTime;
            Time.time = (float)now;
            Time.deltaTime = Time.fixedDeltaTime;
            Input.BeginFrame();

            foreach (var b in Snapshot())
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                if (Call(b, "Start") is IEnumerator routine && b is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            foreach (var b in Snapshot()) if (b.started && b.isActiveAndEnabled) Call(b, "FixedUpdate");
            foreach (var b in Snapshot()) if (b.started && b.isActiveAndEnabled) Call(b, "Update");
            foreach (var c in coroutines.ToList()) Advance(c);
            coroutines.RemoveAll(c => c.done);

            GUI.BeginFrame();
            // As the engine calls OnGUI once per input event and once more to draw, a click is
            // handled in a pass of its own, so the drawn frame shows what it changed.
            if (Input.clickThisFrame)
            {
                foreach (var b in Snapshot()) if (b.started && b.isActiveAndEnabled) Call(b, "OnGUI");
                GUI.BeginFrame();
            }
            foreach (var b in Snapshot()) if (b.started && b.isActiveAndEnabled) Call(b, "OnGUI");
            GUI.EndFrame();
            Input.EndFrame();

            FlushDestroyed(false);
            if (pendingSceneLoad != null)
            {
                var load = pendingSceneLoad;
                pendingSceneLoad = null;
                load();
            }
        }

        private static List<Behaviour> Snapshot()
        {
            behaviours.RemoveAll(b => b.isDestroyed);
            return behaviours.ToList();
        }

        // ---------------- Coroutines ----------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        private static void Advance(Coroutine c)
        {
            if (c.done) return;
            if (c.owner.isDestroyed || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
            if (c.waitFor != null && !c.waitFor.done) return;
            c.waitFor = null;
            if (now + 1e-4 < c.waitUntil) return;
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"[Error  : Unity Log] {e.GetType().Name}: {e.Message} (coroutine of {c.owner.GetType().Name})\n{e.StackTrace}");
                    c.done = true;
                    return;
                }
                if (!more) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: c.waitUntil = now + w.seconds; return;
                    case Coroutine inner: if (!inner.done) { c.waitFor = inner; return; } continue;
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    default: return;
                }
            }
            c.done = true;
        }

        // ---------------- Destruction ----------------

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (ReferenceEquals(obj, null) || obj.isDestroyed) return;
            if (obj is Transform) throw new InvalidOperationException("Can't destroy Transform component");
            destroyQueue.Add((obj, now + Math.Max(0f, delay)));
        }

        /// <summary>Destroys what is due (or, with all, everything queued).</summary>
        internal static void FlushDestroyed(bool all)
        {
            while (true)
            {
                var due = destroyQueue.Where(d => all || d.at <= now + 1e-4).ToList();
                if (due.Count == 0) return;
                foreach (var d in due) destroyQueue.Remove(d);
                foreach (var d in due) DestroyNow(d.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.isDestroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) if (!(c is Transform)) DestroyComponent(c);
                go.isDestroyed = true;
                go.transform.isDestroyed = true;
                go.transform.parentField?.children.Remove(go.transform);
                objects.Remove(go);
            }
            else if (obj is Component comp) DestroyComponent(comp);
            else obj.isDestroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.isDestroyed) return;
            if (c is Behaviour b && b.awoken)
            {
                if (b.isActiveAndEnabled) Call(b, "OnDisable");
                Call(b, "OnDestroy");
            }
            c.isDestroyed = true;
            c.gameObject.components.Remove(c);
        }

        // ---------------- Scenes and reset ----------------

        /// <summary>Unloads the scene: every root object not kept across loads is destroyed at once.</summary>
        internal static void UnloadScene()
        {
            foreach (var go in objects.ToList())
                if (!go.isDestroyed && go.transform.parent == null && !go.persistent) DestroyNow(go);
            FlushDestroyed(true);
        }

        internal static void Reset()
        {
            foreach (var go in objects.ToList()) if (!go.isDestroyed && go.transform.parent == null) DestroyNow(go);
            FlushDestroyed(true);
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            pendingSceneLoad = null;
            now = 0;
            Time.time = 0f;
        }

        // ---------------- Instantiate ----------------

        internal static GameObject Clone(GameObject original, Transform parent)
        {
            // Here (Clone) is added only when neither the new parent nor the original's parent is
            // set. Unity's Instantiate adds it to the root copy even when a parent is given.
            var copy = new GameObject(original.name + (parent == null && original.transform.parent == null ? "(Clone)" : ""));
            copy.layer = original.layer;
            copy.activeSelfField = original.activeSelfField;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var c in original.components.ToList())
            {
                if (c is Transform || c.isDestroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                // Every instance field, private ones included, is copied as it stands, so
                // references to objects inside the original's hierarchy still point there. Unity's
                // Instantiate copies serialized fields and remaps such references onto the clone's
                // own objects.
                for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.DeclaringType != typeof(Behaviour)) f.SetValue(n, f.GetValue(c));
                n.gameObjectField = copy;
                copy.components.Add(n);
                Added(n);
            }
            foreach (Transform child in original.transform.children.ToList()) Clone(child.gameObject, copy.transform);
            return copy;
        }
    }
}
