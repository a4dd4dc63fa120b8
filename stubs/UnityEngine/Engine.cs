// Stand-in for the Unity engine: the player loop (messages, frames, invokes, coroutines, destroy) that
// the host drives. Not a Unity type; the host and the tests call it in place of the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<Object> _objects = new List<Object>();
        private static readonly HashSet<Component> _awoken = new HashSet<Component>();
        private static readonly HashSet<Component> _started = new HashSet<Component>();
        private static readonly List<(Object obj, float at)> _pendingDestroy = new List<(Object, float)>();
        private static readonly List<Invocation> _invokes = new List<Invocation>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        private sealed class Invocation { public MonoBehaviour Owner; public string Method; public float At, Repeat; }

        /// <summary>Called by a message that threw; the host logs it as Unity logs an exception.</summary>
        public static Action<Exception> OnException = e => Debug.LogException(e);

        internal static void Register(Object o) => _objects.Add(o);
        internal static void Forget(Object o) { _objects.Remove(o); if (o is Component c) { _awoken.Remove(c); _started.Remove(c); } }
        internal static bool Awoken(Component c) => _awoken.Contains(c);

        internal static IEnumerable<Object> Find(Type t, bool includeInactive)
        {
            foreach (var o in _objects.ToList())
            {
                if (o._destroyed || !t.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                    if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy)) continue;
                }
                yield return o;
            }
        }

        internal static IEnumerable<Component> Behaviours(GameObject g, bool children)
        {
            var list = new List<Component>(g._components);
            if (children) foreach (var ch in g.transform._children) list.AddRange(Behaviours(ch.gameObject, true));
            return list;
        }

        internal static void Activate(Component c)
        {
            if (c._destroyed) return;
            if (!_awoken.Contains(c))
            {
                _awoken.Add(c);
                Message(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c._destroyed) Message(c, "OnEnable");
        }

        /// <summary>Calls a Unity message (any access level) by name, if the component's type has it.</summary>
        public static void Message(Component c, string name, params object[] args)
        {
            if (c == null) return;
            var m = Method(c.GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(c, m.GetParameters().Length == 0 ? null : args);
                if (r is IEnumerator it && c is MonoBehaviour mb) StartCoroutine(mb, it);
            }
            catch (TargetInvocationException e) { OnException(e.InnerException ?? e); }
        }

        private static MethodInfo Method(Type t, string name)
        {
            if (_messages.TryGetValue((t, name), out var m)) return m;
            for (var x = t; x != null && m == null; x = x.BaseType)
                m = x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .Where(mi => mi.Name == name).OrderBy(mi => mi.GetParameters().Length).FirstOrDefault();
            return _messages[(t, name)] = m;
        }

        // ------------------------------------------------------------------ frames

        /// <summary>Runs one frame: Start for new behaviours, Update, invokes, coroutines, LateUpdate, deferred destroys.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            var live = Live();
            foreach (var c in live) if (!_started.Contains(c) && Alive(c)) { _started.Add(c); Message(c, "Start"); }
            // FixedUpdate runs exactly once per frame here, whatever dt and fixedDeltaTime are.
            // Unity instead runs it zero or more times per frame, so that fixed steps of
            // fixedDeltaTime keep pace with game time. As a result, physics-style code sees a
            // different number of steps per second than it would in Unity.
            foreach (var c in live) if (Alive(c)) Message(c, "FixedUpdate");
            foreach (var c in live) if (Alive(c)) Message(c, "Update");
            RunInvokes();
            RunCoroutines();
            foreach (var c in live) if (Alive(c)) Message(c, "LateUpdate");
            foreach (var d in _pendingDestroy.Where(p => p.at <= Time.time).ToList())
            {
                _pendingDestroy.Remove(d);
                d.obj.DestroyNow();
            }
        }

        /// <summary>Runs frames until the given number of seconds has passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            float end = Time.time + seconds - dt * 0.5f;
            while (Time.time < end) Frame(dt);
        }

        /// <summary>Quits the application: OnApplicationQuit, then every object is destroyed (OnDestroy runs).</summary>
        public static void Quit()
        {
            foreach (var c in Live()) Message(c, "OnApplicationQuit");
            foreach (var g in _objects.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) g.DestroyNow();
            foreach (var o in _objects.ToList()) o.DestroyNow();
            _pendingDestroy.Clear(); _invokes.Clear(); _coroutines.Clear();
        }

        private static List<MonoBehaviour> Live() => _objects.OfType<MonoBehaviour>().Where(Alive).ToList();
        private static bool Alive(Component c) => !c._destroyed && c is Behaviour b && b.isActiveAndEnabled && _awoken.Contains(c);

        internal static void DeferDestroy(Object o, float at)
            => _pendingDestroy.Add((o, at));

        // ------------------------------------------------------------------ invokes

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float repeat)
            => _invokes.Add(new Invocation { Owner = owner, Method = method, At = Time.time + delay, Repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour owner, string method)
            => _invokes.RemoveAll(i => i.Owner == (object)owner && (method == null || i.Method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method)
            => _invokes.Any(i => i.Owner == (object)owner && i.Method == method);

        private static void RunInvokes()
        {
            foreach (var i in _invokes.ToList())
            {
                if (i.Owner._destroyed) { _invokes.Remove(i); continue; }
                if (i.At > Time.time || !i.Owner.isActiveAndEnabled) continue;
                if (i.Repeat > 0f) i.At += i.Repeat; else _invokes.Remove(i);
                Message(i.Owner, i.Method);
            }
        }

        // ------------------------------------------------------------------ coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner };
            co.Stack.Push(routine);
            _coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutine(Coroutine co) { if (co != null) { co.Done = true; _coroutines.Remove(co); } }

        private static void RunCoroutines()
        {
            foreach (var co in _coroutines.ToList())
            {
                if (co.Done) continue;
                if (co.Owner._destroyed || !co.Owner.gameObject.activeInHierarchy) { StopCoroutine(co); continue; }
                if (co.WaitUntil > Time.time) continue;
                if (co.WaitFor != null && !co.WaitFor.Done) continue;
                Step(co);
            }
        }

        private static void Step(Coroutine co)
        {
            co.WaitUntil = 0f; co.WaitFor = null;
            while (co.Stack.Count > 0)
            {
                var it = co.Stack.Peek();
                bool more;
                try { more = it.MoveNext(); }
                catch (Exception e) { OnException(e); co.Done = true; _coroutines.Remove(co); return; }
                if (!more) { co.Stack.Pop(); continue; }
                switch (it.Current)
                {
                    case WaitForSeconds w: co.WaitUntil = Time.time + w.Seconds; return;
                    case Coroutine other: co.WaitFor = other; return;
                    case IEnumerator nested: co.Stack.Push(nested); continue;
                    default: return;
                }
            }
            co.Done = true;
            _coroutines.Remove(co);
        }

        // ------------------------------------------------------------------ instantiate

        internal static Object Clone(Object original, Transform parent, bool place, Vector3 pos, Quaternion rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = original.ShallowCopy();
                copy.Revive();
                copy.name = original.name + "(Clone)";
                Register(copy);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(src, map);
            root.name = src.name + "(Clone)";
            foreach (var kv in map) if (kv.Value is Component c && !(c is Transform)) Remap(c, map);
            if (parent != null) root.transform.SetParent(parent, place);
            if (place) root.transform.SetPositionAndRotation(pos, rot);
            else if (parent == null) root.transform.SetPositionAndRotation(src.transform.position, src.transform.rotation);
            foreach (var g in map.Values.OfType<GameObject>()) Register(g);
            foreach (var c in map.Values.OfType<Component>()) Register(c);
            foreach (var c in map.Values.OfType<Component>().ToList()) if (!(c is Transform) && c.gameObject.activeInHierarchy) Activate(c);
            return original is GameObject ? root : map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, false);
            if (src.transform is RectTransform rt) g.UseTransform(rt.CopyRect());
            g.layer = src.layer; g.tag = src.tag;
            if (!src.activeSelf) g.SetActive(false);
            map[src] = g; map[src.transform] = g.transform;
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var copy = (Component)c.ShallowCopy();
                copy._gameObject = g;
                g._components.Add(copy);
                map[c] = copy;
            }
            foreach (var ch in src.transform._children)
            {
                var cg = CopyTree(ch.gameObject, map);
                cg.transform.SetParent(g.transform, false);
            }
            return g;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Every instance field declared below Component is visited, whether public or private
            // and whether serialized or not, so references into the copied tree are redirected in
            // all of them. Unity's Instantiate carries over and remaps only serialized fields.
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                    else if (v is Array arr && !f.FieldType.GetElementType().IsPrimitive)
                    {
                        var a2 = (Array)arr.Clone();
                        for (int i = 0; i < a2.Length; i++) if (a2.GetValue(i) is Object e && map.TryGetValue(e, out var n)) a2.SetValue(n, i);
                        f.SetValue(c, a2);
                    }
                    else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var l2 = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in list) l2.Add(e is Object eo && map.TryGetValue(eo, out var n) ? n : e);
                        f.SetValue(c, l2);
                    }
                }
        }
    }

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// This is the float time widened to double, so it holds only float precision. In Unity,
        /// this time is kept as a true double.
        /// </summary>
        public static double timeAsDouble => time;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
    }
}
