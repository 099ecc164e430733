// Plain stand-in for the game engine: the internal object registry, message dispatch by name,
// destruction and cloning behind Object/GameObject, for building and testing the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        static readonly List<Object> s_all = new List<Object>();
        static readonly List<KeyValuePair<Object, double>> s_pendingDestroy = new List<KeyValuePair<Object, double>>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        internal static readonly HashSet<Component> s_awoken = new HashSet<Component>();
        internal static readonly HashSet<Behaviour> s_started = new HashSet<Behaviour>();
        internal static int s_frameDepth;   // > 0 while Host.Step runs
        internal static readonly List<BoxCollider> s_boxes = new List<BoxCollider>();   // for the physics queries
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();

        internal static void Register(Object o) => s_all.Add(o);

        /// <summary>Live objects in creation order; safe to iterate while objects are added or destroyed.</summary>
        internal static IEnumerable<Object> Live()
        {
            int n = s_all.Count;
            for (int i = 0; i < n && i < s_all.Count; i++)
            {
                Object o = s_all[i];
                if (!o.m_destroyed) yield return o;
            }
        }
        internal static List<Object> Snapshot()
        {
            var l = new List<Object>(s_all.Count);
            foreach (Object o in s_all) if (!o.m_destroyed) l.Add(o);
            return l;
        }

        internal static bool InScene(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.m_gameObject != null && c.m_gameObject.activeInHierarchy;
            return true;
        }

        // ---- messages ----

        internal static MethodInfo Find(Type t, string message)
        {
            if (!s_methods.TryGetValue(t, out var map)) s_methods[t] = map = new Dictionary<string, MethodInfo>();
            if (map.TryGetValue(message, out MethodInfo m)) return m;
            m = null;
            for (Type k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(Object); k = k.BaseType)
            {
                foreach (MethodInfo mi in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (mi.Name != message || mi.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = mi.GetParameters();
                    // Only parameterless methods are found, apart from one-parameter OnCollision*
                    // messages, so a message such as OnTriggerEnter(Collider), which Unity calls
                    // with its argument, is never found or called here.
                    if (ps.Length == 0 || (ps.Length == 1 && message.StartsWith("OnCollision"))) { m = mi; break; }
                }
                if (m != null) break;
            }
            map[message] = m;
            return m;
        }

        internal static bool Has(Object o, string message) => Find(o.GetType(), message) != null;

        /// <summary>Calls the named message if the object's class declares it; exceptions are logged, as the engine does.</summary>
        internal static void Message(Object o, string message, object arg = null)
        {
            MethodInfo m = Find(o.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(o, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Host.Report(e.InnerException ?? e, o);
            }
        }

        // ---- life cycle ----

        internal static void Attach(GameObject go, Component c)
        {
            c.m_gameObject = go;
            go.m_components.Add(c);
            Index(c);
            if (go.activeInHierarchy) Wake(c);
        }

        static void Wake(Component c)
        {
            if (c.m_destroyed) return;
            if (s_awoken.Add(c)) Message(c, "Awake");
            if (c is Behaviour b && b.enabled && !c.m_destroyed && c.m_gameObject.activeInHierarchy) Message(c, "OnEnable");
        }

        internal static void EnabledChanged(Behaviour b, bool on)
        {
            if (b.m_destroyed || b.m_gameObject == null || !b.m_gameObject.activeInHierarchy || !s_awoken.Contains(b)) return;
            Message(b, on ? "OnEnable" : "OnDisable");
        }

        internal static void ActivationChanged(GameObject go, bool now)
        {
            var list = new List<Component>();
            go.GetComponentsInChildren(true, list);
            foreach (Component c in list)
            {
                if (now) { if (c.m_gameObject.activeInHierarchy) Wake(c); }
                else if (c is Behaviour b && b.enabled && s_awoken.Contains(c)) Message(c, "OnDisable");
            }
        }

        internal static void Destroy(Object o, float delay)
        {
            if (o.m_destroyed) return;
            // Outside Host.Step a Destroy with no delay happens at once, as DestroyImmediate
            // would; Unity always defers Object.Destroy until after the current Update loop.
            if (s_frameDepth == 0 && delay <= 0f) { DestroyNow(o); return; }
            s_pendingDestroy.Add(new KeyValuePair<Object, double>(o, Time.s_time + Math.Max(0f, delay)));
        }

        /// <summary>Runs the destructions whose time has come (end of a frame phase).</summary>
        internal static void FlushDestroy()
        {
            if (s_pendingDestroy.Count == 0) return;
            var due = new List<Object>();
            for (int i = s_pendingDestroy.Count - 1; i >= 0; i--)
            {
                if (s_pendingDestroy[i].Value <= Time.s_time + 1e-9)
                {
                    due.Add(s_pendingDestroy[i].Key);
                    s_pendingDestroy.RemoveAt(i);
                }
            }
            for (int i = due.Count - 1; i >= 0; i--) DestroyNow(due[i]);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_destroyed) return;
            if (o is GameObject go)
            {
                for (int i = go.transform.childCount - 1; i >= 0; i--) DestroyNow(go.transform.GetChild(i).gameObject);
                bool active = go.activeInHierarchy;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (active && c is Behaviour b && b.enabled && s_awoken.Contains(c)) Message(c, "OnDisable");
                    if (s_awoken.Contains(c)) Message(c, "OnDestroy");
                    Forget(c);
                }
                Transform p = go.transform.parent;
                if (p != null) p.m_children.Remove(go.transform);
                go.m_destroyed = true;
            }
            else if (o is Transform t)
            {
                // Destroying a Transform takes its whole GameObject with it here; Unity refuses to
                // destroy a Transform component, logs an error and leaves the object alone.
                DestroyNow(t.gameObject);
            }
            else if (o is Component c)
            {
                if (c.m_gameObject != null && c.m_gameObject.activeInHierarchy && c is Behaviour b && b.enabled && s_awoken.Contains(c)) Message(c, "OnDisable");
                if (s_awoken.Contains(c)) Message(c, "OnDestroy");
                c.m_gameObject?.m_components.Remove(c);
                Forget(c);
            }
            else
            {
                Message(o, "OnDisable");
                Message(o, "OnDestroy");
                o.m_destroyed = true;
            }
        }

        static void Index(Component c)
        {
            if (c is BoxCollider b) s_boxes.Add(b);
            else if (c is Rigidbody r) s_bodies.Add(r);
        }

        static void Forget(Component c)
        {
            c.m_destroyed = true;
            if (c is BoxCollider box) s_boxes.Remove(box);
            else if (c is Rigidbody body) s_bodies.Remove(body);
            s_awoken.Remove(c);
            if (c is Behaviour b) s_started.Remove(b);
        }

        /// <summary>Drops destroyed objects from the registry.</summary>
        internal static void Compact() => s_all.RemoveAll(o => o.m_destroyed);

        internal static void DestroyAll()
        {
            s_pendingDestroy.Clear();
            foreach (Object o in Snapshot())
                if (o is GameObject g && g.transform.parent == null) DestroyNow(g);
            foreach (Object o in Snapshot()) DestroyNow(o);
            s_all.Clear();
            s_awoken.Clear();
            s_started.Clear();
            s_boxes.Clear();
            s_bodies.Clear();
        }

        // ---- Instantiate: a fresh object of each type that gets the original's serialized fields (public ones and
        // [SerializeField] ones, plain classes, arrays and lists copied deeply); references into the copied
        // hierarchy point at the copies. Other fields keep what the constructor gave them, as in the engine.

        internal static Object Clone(Object original, Transform parent, bool worldStays = false)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy0 = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy0;
                CopyFields(original, copy0, map);
                copy0.name = original.name + "(Clone)";
                return copy0;
            }
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyTree(srcGo, map, pairs, true);
            root.name = srcGo.name + "(Clone)";
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            if (parent != null) root.transform.SetParent(parent, worldStays);
            // the copy wakes up once it is complete and placed, like a fresh object
            root.SetActiveSilently(srcGo.activeSelf);
            if (root.activeInHierarchy) ActivationChanged(root, true);
            return original is GameObject ? root : map[original] as Object;
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs, bool isRoot)
        {
            var go = new GameObject(src.name);
            go.SetActiveSilently(false);
            go.layer = src.layer; go.tag = src.tag;
            map[src] = go; map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = go;
                go.m_components.Add(copy);
                Index(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            for (int i = 0; i < src.transform.childCount; i++)
            {
                GameObject child = CopyTree(src.transform.GetChild(i).gameObject, map, pairs, false);
                child.transform.SetParent(go.transform, false);
            }
            if (!isRoot) go.SetActiveSilently(src.activeSelf);
            return go;
        }

        static readonly Assembly s_engine = typeof(Engine).Assembly;

        // the engine's own components keep all their state; a script keeps its public and [SerializeField] fields
        static bool Serialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsNotSerialized) return false;
            if (f.DeclaringType.Assembly == s_engine) return f.DeclaringType != typeof(Object) && f.DeclaringType != typeof(Component);
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f) || !Copyable(f.FieldType)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        // dictionaries, sets, delegates and other framework objects are not serialized
        static bool Copyable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return Copyable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(t.GetGenericArguments()[0]);
            if (t.Namespace != null && t.Namespace.StartsWith("System") && !t.IsPrimitive) return false;
            // Any concrete plain class or struct counts as serialized here, with or without
            // [System.Serializable]; Unity serializes such fields only when the type carries that
            // attribute, so a clone here may copy fields that Unity would leave at their
            // constructor values.
            return !t.IsInterface && !t.IsAbstract || typeof(Object).IsAssignableFrom(t);
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out object done)) return done;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (v is Object) return v;                       // outside the copied hierarchy: shared
            if (t.IsValueType)
            {
                if (t.Assembly == s_engine) return v;
                object boxed = Activator.CreateInstance(t);  // a script's struct: its serialized fields
                CopyFields(v, boxed, map);
                return boxed;
            }
            if (v is Array a)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = copy;
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                map[v] = copy;
                foreach (object e in (IList)v) copy.Add(CopyValue(e, map));
                return copy;
            }
            object shell = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            map[v] = shell;
            CopyFields(v, shell, map);
            return shell;
        }
    }
}
