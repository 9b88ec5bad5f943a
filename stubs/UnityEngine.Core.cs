// Stand-in for the Unity engine (UnityEngine): objects, components, the frame loop and cloning. Not the engine itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using UnityEngine.SceneManagement;

namespace UnityEngine;

// ---- objects ---------------------------------------------------------------------------------

public class Object
{
    internal bool dead;
    internal readonly int id;   // creation order, which breaks ties in the frame loop
    private string objName = "";

    public Object() { id = Engine.Register(this); }

    // A component's name is its GameObject's.
    public string name { get => NameHolder.objName; set => NameHolder.objName = value ?? ""; }
    internal virtual Object NameHolder => this;

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, position, rotation);
    public static void Destroy(Object obj, float t = 0f) => Engine.RequestDestroy(obj, t);
    /// <summary>
    /// Unity moves the object into a separate DontDestroyOnLoad scene; this stub leaves it where it
    /// is.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }   // there is only one scene here

    // A destroyed object compares equal to null, as in Unity.
    internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.dead;
    public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    /// <summary>
    /// Unity's Equals treats a destroyed object as equal to null, just as == does. This one
    /// compares references only, so a destroyed object's Equals(null) is false here.
    /// </summary>
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => id;
    public override string ToString() => $"{name} ({GetType().FullName})";
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrderAttribute : Attribute
{
    public DefaultExecutionOrderAttribute(int order) { this.order = order; }
    public int order { get; }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new List<Component>();
    internal bool active = true;
    internal bool asset;   // on the root of a hierarchy given to Engine.MakeAsset

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
    }

    public Transform transform { get; }
    public bool activeSelf => active;

    public bool activeInHierarchy
    {
        get
        {
            for (Transform t = transform; t is not null; t = t.par) if (!t.gameObject.active) return false;
            return true;
        }
    }

    internal bool IsAsset => transform.root.gameObject.asset;
    public Scene scene => IsAsset ? default : new Scene(true, "SampleScene");

    public void SetActive(bool value)
    {
        if (active == value) return;
        active = value;
        Engine.RefreshTree(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        var c = (Component)Activator.CreateInstance(componentType, true);
        Attach(c);
        if (c is MonoBehaviour b) Engine.Refresh(b);
        return c;
    }

    internal void Attach(Component c)
    {
        c.go = this;
        comps.Add(c);
        if (c is MonoBehaviour b) Engine.behaviours.Add(b);
    }

    public T GetComponent<T>()
    {
        foreach (Component c in comps) if (c is T t) return t;
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        T[] all = GetComponentsInChildren<T>(includeInactive);
        return all.Length > 0 ? all[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(transform, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !t.gameObject.activeInHierarchy) return;   // its children are inactive too
        foreach (Component c in t.gameObject.comps) if (c is T x) found.Add(x);
        foreach (Transform k in t.kids) Collect(k, includeInactive, found);
    }
}

public class Component : Object
{
    internal GameObject go;

    public GameObject gameObject => go;
    public Transform transform => go?.transform;
    internal override Object NameHolder => go ?? (Object)this;

    public T GetComponent<T>() => go.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) { component = go.GetComponent<T>(); return component != null; }
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t is not null; t = t.par)
        {
            if (!t.gameObject.activeInHierarchy) continue;   // Unity skips inactive objects here
            T c = t.gameObject.GetComponent<T>();
            if (c != null) return c;
        }
        return default;
    }
}

public class Behaviour : Component
{
    private bool isEnabled = true;

    public bool enabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value) return;
            isEnabled = value;
            if (this is MonoBehaviour b) Engine.Refresh(b);
        }
    }
}

public class MonoBehaviour : Behaviour
{
    // Lifecycle state; not copied by Instantiate.
    [NonSerialized] internal bool awoken, running, started;
}

// ---- time, randomness, lookups ---------------------------------------------------------------

public static class Time
{
    public static double timeAsDouble { get; internal set; }
    public static float time => (float)timeAsDouble;
    public static float deltaTime { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Random
{
    /// <summary>
    /// Unlike Unity's Random, which can be seeded through InitState, this generator takes no seed,
    /// so two runs do not draw the same numbers.
    /// </summary>
    private static readonly System.Random rng = new System.Random();

    public static float value => (float)(rng.Next(0, 16777217) / 16777216.0);   // 0..1, both ends included
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.all.Where(o => !o.dead).OfType<T>().ToArray();
}

// ---- the frame loop (stand-in only) ----------------------------------------------------------

public static class Engine
{
    internal static readonly List<Object> all = new List<Object>();
    internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    private static readonly List<KeyValuePair<Object, double>> doomed = new List<KeyValuePair<Object, double>>();
    private static int nextId;

    /// <summary>
    /// Only these messages are ever sent. Unity also calls FixedUpdate and steps physics and
    /// coroutines each frame, which this loop never does.
    /// </summary>
    private const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, LateUpdate = 4, OnDisable = 5, OnDestroy = 6;
    private static readonly string[] Messages = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
    private static readonly Dictionary<Type, MethodInfo[]> methods = new Dictionary<Type, MethodInfo[]>();
    private static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

    internal static int Register(Object o)
    {
        all.Add(o);
        return ++nextId;
    }

    public static void Frame(float deltaTime = 1f / 60f)
    {
        Time.deltaTime = deltaTime;
        Time.timeAsDouble += deltaTime;
        Time.frameCount++;

        // Behaviours added during this frame are not in the snapshot, so they start next frame.
        List<MonoBehaviour> list = behaviours.Where(b => !b.dead && !b.gameObject.IsAsset).ToList();
        list.Sort((a, b) => a.id == b.id ? 0 : OrderOf(a) != OrderOf(b) ? OrderOf(a).CompareTo(OrderOf(b)) : a.id.CompareTo(b.id));
        foreach (MonoBehaviour b in list)
            if (!b.dead && b.running && !b.started) { b.started = true; Send(b, Start); }
        foreach (MonoBehaviour b in list) if (!b.dead && b.running && b.started) Send(b, Update);
        foreach (MonoBehaviour b in list) if (!b.dead && b.running && b.started) Send(b, LateUpdate);

        for (int i = 0; i < doomed.Count; i++)
        {
            // A request made while destroying (from OnDestroy) lands at the end and is reached too.
            if (doomed[i].Value > Time.timeAsDouble + 1e-6) continue;
            Object o = doomed[i].Key;
            doomed.RemoveAt(i--);
            DestroyNow(o);
        }
        all.RemoveAll(o => o.dead);
        behaviours.RemoveAll(b => b.dead);
    }

    public static void Reset()
    {
        // Destroyed with their messages, so singletons cleared in OnDestroy are cleared.
        foreach (GameObject go in all.OfType<GameObject>().Where(g => !g.dead && g.transform.par is null).ToList()) DestroyNow(go);
        foreach (Object o in all) o.dead = true;
        all.Clear();
        behaviours.Clear();
        doomed.Clear();
        Time.timeAsDouble = 0;
        Time.deltaTime = 0f;
        Time.frameCount = 0;
    }

    // A loaded prefab: outside any scene, never updated, but still found by FindObjectsOfTypeAll.
    public static void MakeAsset(GameObject go)
    {
        go.transform.SetParent(null, true);
        go.asset = true;
    }

    // ---- messages ----

    private static int OrderOf(MonoBehaviour b)
    {
        Type t = b.GetType();
        if (!orders.TryGetValue(t, out int order))
            orders[t] = order = t.GetCustomAttribute<DefaultExecutionOrderAttribute>(false)?.order ?? 0;
        return order;
    }

    private static void Send(MonoBehaviour b, int message)
    {
        Type type = b.GetType();
        if (!methods.TryGetValue(type, out MethodInfo[] found))
        {
            // Private methods of base classes count too; the most derived one wins.
            found = new MethodInfo[Messages.Length];
            for (Type t = type; t != typeof(MonoBehaviour); t = t.BaseType)
                for (int i = 0; i < found.Length; i++)
                    found[i] ??= t.GetMethod(Messages[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[type] = found;
        }
        if (found[message] == null) return;
        // Unity logs a throwing message and carries on with the frame.
        try { found[message].Invoke(b, null); }
        catch (TargetInvocationException e) { Console.Error.WriteLine($"{Messages[message]} of {b}: {e.InnerException}"); }
    }

    // Brings one behaviour's Awake/OnEnable/OnDisable state in line with its object and flag.
    internal static void Refresh(MonoBehaviour b)
    {
        if (b.dead || b.gameObject.IsAsset) return;
        if (b.gameObject.activeInHierarchy && !b.awoken) { b.awoken = true; Send(b, Awake); }
        bool want = !b.dead && b.enabled && b.gameObject.activeInHierarchy;
        if (want == b.running) return;
        b.running = want;
        Send(b, want ? OnEnable : OnDisable);
    }

    internal static void RefreshTree(GameObject go)
    {
        foreach (GameObject g in Tree(go))
            foreach (Component c in g.comps.ToArray())
                if (c is MonoBehaviour b) Refresh(b);
    }

    private static List<GameObject> Tree(GameObject go)
    {
        var list = new List<GameObject> { go };
        for (int i = 0; i < list.Count; i++) list.AddRange(list[i].transform.kids.Select(k => k.gameObject));
        return list;
    }

    // ---- destruction ----

    internal static void RequestDestroy(Object o, float delay)
    {
        if (!Object.IsNull(o)) doomed.Add(new KeyValuePair<Object, double>(o, Time.timeAsDouble + Math.Max(0f, delay)));
    }

    private static void DestroyNow(Object o)
    {
        if (Object.IsNull(o)) return;
        switch (o)
        {
            case Transform:
                Console.Error.WriteLine($"Destroying the Transform component is not allowed ({o}).");
                return;
            case GameObject go:
                List<GameObject> tree = Tree(go);
                List<MonoBehaviour> inTree = tree.SelectMany(g => g.comps.OfType<MonoBehaviour>()).ToList();
                foreach (MonoBehaviour b in inTree) if (b.running) { b.running = false; Send(b, OnDisable); }
                foreach (MonoBehaviour b in inTree) if (b.awoken && !b.dead) Send(b, OnDestroy);
                go.transform.Detach();
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.comps) c.dead = true;
                    g.dead = true;
                }
                return;
            case Component c:
                if (c is MonoBehaviour mb)
                {
                    if (mb.running) { mb.running = false; Send(mb, OnDisable); }
                    if (mb.awoken) Send(mb, OnDestroy);
                }
                c.go.comps.Remove(c);
                c.dead = true;
                return;
            default:
                o.dead = true;
                return;
        }
    }

    // ---- cloning ----
    //
    // As Unity's Instantiate: the whole hierarchy under the original's GameObject, each component
    // with its serialized fields; references into the copied hierarchy point at the copies.

    internal static Object Clone(Object original, Vector3 position, Quaternion rotation)
    {
        if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original as GameObject ?? (original as Component)?.go;
        // Only hierarchies are copied here; nothing instantiates a mesh or a material.
        if (source is null) throw new NotSupportedException($"Instantiate of a {original.GetType().Name} is not supported by this stand-in.");

        var map = new Dictionary<Object, Object>();
        var pairs = new List<KeyValuePair<Component, Component>>();
        GameObject root = CloneTree(source.transform, null, map, pairs);
        root.name = source.name + "(Clone)";
        root.transform.lp = position;
        root.transform.lr = Quaternion.Normalize(rotation);
        foreach (KeyValuePair<Component, Component> p in pairs) CopyFields(p.Key, p.Value, map, 0);
        RefreshTree(root);
        return map[original];
    }

    private static GameObject CloneTree(Transform t, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
    {
        GameObject source = t.gameObject;
        var go = new GameObject(source.name) { active = source.active };
        Transform ct = go.transform;
        map[source] = go;
        map[t] = ct;
        ct.lp = t.lp;
        ct.lr = t.lr;
        ct.ls = t.ls;
        if (parent is not null) { ct.par = parent; parent.kids.Add(ct); }
        foreach (Component c in source.comps)
        {
            if (c is Transform) continue;
            var copy = (Component)Activator.CreateInstance(c.GetType(), true);   // field initialisers run
            go.Attach(copy);
            map[c] = copy;
            pairs.Add(new KeyValuePair<Component, Component>(c, copy));
        }
        foreach (Transform k in t.kids) CloneTree(k, ct, map, pairs);
        return go;
    }

    // Built-in engine types copy all their state; others only public and [SerializeField] fields
    // of types Unity serializes. [NonSerialized] is never copied.
    private static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
    {
        for (Type t = source.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
        {
            bool builtIn = t.Assembly == typeof(Object).Assembly && t.Namespace != null && t.Namespace.StartsWith("UnityEngine");
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsNotSerialized) continue;
                if (!builtIn && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || !Serialized(f.FieldType))) continue;
                f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
            }
        }
    }

    private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
    {
        switch (v)
        {
            case null:
                return null;
            case Object o:
                return map.TryGetValue(o, out Object copy) ? copy : o;
            case Array a when a.Rank == 1:
                var array = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < array.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                return array;
            case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var newList = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in list) newList.Add(CopyValue(e, map, depth));
                return newList;
        }
        Type t = v.GetType();
        // Plain [Serializable] classes are copied member by member; Unity stops at depth 10.
        if (!t.IsClass || depth >= 10 || !Plain(t)) return v;
        object clone = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true)
            : FormatterServices.GetUninitializedObject(t);
        CopyFields(v, clone, map, depth + 1);
        return clone;
    }

    private static bool Serialized(Type t) =>
        t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
        || (t.IsArray && t.GetArrayRank() == 1 && Serialized(t.GetElementType()))
        || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serialized(t.GetGenericArguments()[0]))
        || (t.IsValueType && t.Namespace == "UnityEngine") || Plain(t);

    // [Serializable] types of the engine, game or plug-in; not the runtime's own types.
    private static bool Plain(Type t) =>
        (t.Attributes & TypeAttributes.Serializable) != 0 && !typeof(Object).IsAssignableFrom(t)
        && !typeof(Delegate).IsAssignableFrom(t) && !t.IsAbstract && t.Namespace?.StartsWith("System") != true;
}
