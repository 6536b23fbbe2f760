// Stand-in for the Unity engine (UnityEngine): the engine's part that the host drives. It keeps the live objects,
// runs the lifecycle messages in Unity's order ([DefaultExecutionOrder], Awake/OnEnable/Start/Update/...),
// clones prefabs, runs coroutines and carries out destroys at the end of a frame. EngineHost is not Unity API:
// it is the host's handle (Reset, Step).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        private static readonly List<Object> s_objects = new List<Object>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<string, MethodInfo> s_messages = new Dictionary<string, MethodInfo>();
        private static long s_serial;

        internal static long NextSerial() { return ++s_serial; }
        internal static void Register(Object o) { s_objects.Add(o); }

        /// <summary>Drops every object, coroutine and scene listener, and sets the clock to zero.</summary>
        public static void Reset()
        {
            foreach (Object o in s_objects) o.m_destroyed = true;
            s_objects.Clear();
            s_pendingDestroy.Clear();
            s_coroutines.Clear();
            SceneManagement.SceneManager.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
        }

        /// <summary>One frame: FixedUpdate, Start of new components, Update, coroutines, LateUpdate, pending destroys.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            // FixedUpdate is sent exactly once per Step, whatever deltaTime is, whereas Unity runs
            // it zero or more times per frame to keep pace with its fixed timestep.
            Broadcast("FixedUpdate");
            foreach (MonoBehaviour mb in Live())
            {
                if (mb.m_started || mb.m_destroyed || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                mb.m_started = true;
                Send(mb, "Start");
            }
            Broadcast("Update");
            foreach (Coroutine co in new List<Coroutine>(s_coroutines))
            {
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { s_coroutines.Remove(co); continue; }
                if (Time.frameCount >= co.resumeFrame && Time.time >= co.resumeTime && !Advance(co)) s_coroutines.Remove(co);
            }
            Broadcast("LateUpdate");
            while (s_pendingDestroy.Count > 0)
            {
                Object o = s_pendingDestroy[0];
                s_pendingDestroy.RemoveAt(0);
                DestroyNow(o);
            }
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in Live())
            {
                if (mb.m_started && !mb.m_destroyed && mb.enabled && mb.gameObject.activeInHierarchy) Send(mb, message);
            }
        }

        // Scripts of active objects, ordered by [DefaultExecutionOrder], then by creation.
        private static List<MonoBehaviour> Live()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (Object o in s_objects)
            {
                GameObject go = o as GameObject;
                if (go == null || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components) if (c is MonoBehaviour) list.Add((MonoBehaviour)c);
            }
            Sort(list);
            return list;
        }

        private static void Sort<T>(List<T> list) where T : Component
        {
            list.Sort((a, b) => Order(a) != Order(b) ? Order(a).CompareTo(Order(b)) : a.m_serial.CompareTo(b.m_serial));
        }

        private static int Order(Component c)
        {
            DefaultExecutionOrder attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(c.GetType(), typeof(DefaultExecutionOrder), true);
            return attr == null ? 0 : attr.order;
        }

        /// <summary>Calls a message by name on the most derived type that declares it (any access).</summary>
        public static void Send(Component c, string message, params object[] args)
        {
            if (!(c is MonoBehaviour) || c.m_destroyed) return;
            string key = c.GetType().FullName + ":" + message + ":" + args.Length;
            MethodInfo method;
            if (!s_messages.TryGetValue(key, out method))
            {
                for (Type t = c.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (m.Name == message && m.GetParameters().Length == args.Length) { method = m; break; }
                    }
                }
                s_messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(c, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void SendToTree(GameObject root, string message)
        {
            foreach (Component c in Collect(root, typeof(MonoBehaviour), true, false))
            {
                if (c.m_awoken && c.gameObject.activeInHierarchy) Send(c, message);
            }
        }

        // Awake (once) and OnEnable for the scripts that have just become active.
        internal static void Activate(GameObject root)
        {
            List<Component> list = Collect(root, typeof(MonoBehaviour), false, false);
            Sort(list);
            foreach (Component c in list) Activate(c);
        }

        internal static void Activate(Component c)
        {
            if (c.m_destroyed || !c.gameObject.activeInHierarchy) return;
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                Send(c, "Awake");
            }
            Behaviour b = c as Behaviour;
            if (b != null && b.enabled && !c.m_destroyed && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }

        // Components of a type in a hierarchy, depth first, self included.
        internal static List<Component> Collect(GameObject root, Type type, bool includeInactive, bool firstOnly)
        {
            List<Component> found = new List<Component>();
            Stack<Transform> stack = new Stack<Transform>();
            stack.Push(root.transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t.m_destroyed || (!includeInactive && !t.gameObject.activeInHierarchy)) continue;
                foreach (Component c in t.gameObject.m_components)
                {
                    if (!c.m_destroyed && type.IsInstanceOfType(c))
                    {
                        found.Add(c);
                        if (firstOnly) return found;
                    }
                }
                for (int i = t.Children.Count - 1; i >= 0; i--) stack.Push(t.Children[i]);
            }
            return found;
        }

        internal static T[] FindAll<T>(bool activeOnly) where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in s_objects)
            {
                GameObject go = o as GameObject;
                if (go == null) { if (o is T) found.Add((T)o); continue; }
                if (activeOnly && !go.activeInHierarchy) continue;
                if (go is T) found.Add(go as T);
                foreach (Component c in go.m_components) if (!c.m_destroyed && c is T) found.Add(c as T);
            }
            return found.ToArray();
        }

        internal static void QueueDestroy(Object o)
        {
            if (!ReferenceEquals(o, null) && !o.m_destroyed && !s_pendingDestroy.Contains(o)) s_pendingDestroy.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_destroyed) return;
            GameObject go = o as GameObject;
            Component comp = o as Component;
            if (go != null)
            {
                List<Component> all = Collect(go, typeof(Component), true, false);
                // Scripts get OnDestroy but no OnDisable, both here and for a single component
                // below, whereas Unity first sends OnDisable to the enabled scripts of an active
                // object it destroys.
                foreach (Component c in all) if (c.m_awoken) Send(c, "OnDestroy");
                go.transform.AttachQuietly(null);
                foreach (Component c in all)
                {
                    c.m_destroyed = true;
                    c.gameObject.m_destroyed = true;
                    s_objects.Remove(c.gameObject);
                }
            }
            else if (comp != null)
            {
                if (comp.m_awoken) Send(comp, "OnDestroy");
                comp.m_destroyed = true;
                comp.gameObject.m_components.Remove(comp);
            }
            else
            {
                o.m_destroyed = true;
                s_objects.Remove(o);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { owner = owner, routine = routine };
            if (Advance(co)) s_coroutines.Add(co);
            return co;
        }

        private static bool Advance(Coroutine co)
        {
            if (!co.routine.MoveNext()) return false;
            // Only WaitForSeconds sets a time to wait for; any other yielded value, a Coroutine
            // included, resumes on the next frame, whereas Unity makes a routine that yields a
            // Coroutine wait until that one finishes.
            WaitForSeconds wait = co.routine.Current as WaitForSeconds;
            co.resumeFrame = Time.frameCount + 1;
            co.resumeTime = wait != null ? Time.time + wait.m_Seconds : 0f;
            return true;
        }

        // Instantiate: clones the hierarchy and its components, pointing references inside it at the clones.
        internal static T Clone<T>(T original, Transform parent) where T : Object
        {
            ScriptableObject so = original as ScriptableObject;
            if (so != null)
            {
                ScriptableObject copy = (ScriptableObject)Activator.CreateInstance(so.GetType());
                CopyFields(so, copy, new Dictionary<object, object>());
                copy.name = so.name + "(Clone)";
                Register(copy);
                return (T)(Object)copy;
            }
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<object, object> map = new Dictionary<object, object>();
            GameObject root = CloneTree(source, parent, map);
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
            {
                Behaviour b = pair.Key as Behaviour;
                if (b != null) ((Behaviour)pair.Value).m_enabled = b.m_enabled;
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            }
            root.name = source.name + "(Clone)";
            root.SetActiveQuietly(source.activeSelf);
            if (root.activeInHierarchy) Activate(root);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            GameObject go = new GameObject(source.name);
            go.SetActiveQuietly(false);
            go.m_inScene = true;
            go.layer = source.layer;
            go.transform.AttachQuietly(parent);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source.m_components)
            {
                if (!(c is Transform) && !c.m_destroyed) map[c] = go.AddComponentQuietly(c.GetType());
            }
            foreach (Transform child in source.transform.Children)
            {
                GameObject clone = CloneTree(child.gameObject, go.transform, map);
                clone.SetActiveQuietly(child.gameObject.activeSelf);
            }
            return go;
        }

        private static readonly object s_notSerialized = new object();

        // Unity copies serialized fields: public ones. Serializable classes are copied by value.
        private static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                // Only public instance fields are copied; Unity's Instantiate also copies private
                // fields marked [SerializeField], which are not copied here.
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public))
                {
                    if (f.IsInitOnly) continue;
                    object value = CopyValue(f.GetValue(source), map);
                    if (value != s_notSerialized) f.SetValue(target, value);
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType) return value;
            object mapped;
            if (value is Object) return map.TryGetValue(value, out mapped) ? mapped : value;
            Array array = value as Array;
            if (array != null)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (value is Delegate || (type.Namespace ?? string.Empty).StartsWith("System")) return s_notSerialized;
            // An object of a class without [Serializable] is shared by reference between the
            // original and the clone; Unity does not serialize such fields, so its clone never
            // holds the original's object.
            if (!type.IsDefined(typeof(SerializableAttribute), false)) return value;
            if (map.TryGetValue(value, out mapped)) return mapped;
            object clone = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            map[value] = clone;
            CopyFields(value, clone, map);
            return clone;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int resumeFrame;
        internal float resumeTime;
    }

    /// <summary>
    /// Unity's LogType also has Assert and Warning, and there the values run Error 0, Assert 1,
    /// Warning 2, Log 3, Exception 4; here Log is 1 and Exception is 2, so cast numbers do not
    /// match.
    /// </summary>
    public enum LogType { Error, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string condition, LogType type)
        {
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine(condition);
            LogCallback handler = logMessageReceived;
            // The stack trace handed to listeners is always an empty string here, whereas Unity
            // passes the logging call's stack trace.
            if (handler != null) handler(condition, string.Empty, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Application.Raise(Convert.ToString(message), LogType.Log); }
        public static void LogError(object message) { Application.Raise(Convert.ToString(message), LogType.Error); }
        public static void LogException(Exception exception) { Application.Raise(exception.ToString(), LogType.Exception); }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, so any other name gives -1; Unity reads the
        /// layer names set in the project's settings.
        /// </summary>
        private static readonly string[] s_layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "NoCol", "Interactable",
            "AgentBody", "AgentMeleeWeapon", "ColOnlyHead", "ExternalCamOnly", "Environment", "HandTrigger"
        };
        public static int NameToLayer(string layerName) { return Array.IndexOf(s_layers, layerName); }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return EngineHost.FindAll<T>(false); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
        internal bool m_valid;
        public bool IsValid() { return m_valid; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        internal static void Clear() { sceneLoaded = null; }

        /// <summary>
        /// Only sceneLoaded is raised, at once and with a Scene whose IsValid() is false, and no
        /// objects are unloaded; Unity completes the load in a later frame, unloads the current
        /// scene in Single mode, and passes a valid Scene.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            Action<Scene, LoadSceneMode> handler = sceneLoaded;
            if (handler != null) handler(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
