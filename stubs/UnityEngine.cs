// Stand-in for the Unity engine: a plain world of GameObjects and components with only the members the mod, the example
// and the tests call. Engine.Step is the host's frame loop; nothing here renders, plays sound or simulates physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Num = System.Numerics;

namespace UnityEngine
{
public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

public class Object
{
    public string name; public HideFlags hideFlags; internal bool destroyed;
    public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
    public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);
    /// <summary>Copies as Unity does: public fields, serializable values deep, references into the copied hierarchy pointed at their copies.</summary>
    public static T Instantiate<T>(T original) where T : Object
    {
        var map = new Dictionary<Object, Object>(); var root = original is Component c ? c.gameObject : original as GameObject;
        if (root is null) map[original] = (Object)Activator.CreateInstance(original.GetType(), true); else Clone(root, null, map);
        foreach (var pair in map) if (!(pair.Key is GameObject)) CopyFields(pair.Key, pair.Value, map);
        if (root is null) map[original].name += "(Clone)"; else Engine.Wake((GameObject)map[root]);
        return (T)map[original];
    }
    static void Clone(GameObject original, Transform parent, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(parent ? original.name : original.name + "(Clone)") { activeSelf = original.activeSelf }; map[original] = copy; map[original.transform] = copy.transform;
        copy.transform.SetParent(parent, false);
        foreach (var c in original.components.Skip(1)) map[c] = copy.Add(c.GetType());
        foreach (var child in original.transform.children) Clone(child.gameObject, copy.transform, map);
    }
    static void CopyFields(object from, object to, Dictionary<Object, Object> map) { foreach (var f in from.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) f.SetValue(to, Copy(f.GetValue(from), map)); }
    static object Copy(object value, Dictionary<Object, Object> map)
    {
        if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
        if (value is Array a) { var r = Array.CreateInstance(a.GetType().GetElementType(), a.Length); for (var i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i), map), i); return r; }
        if (value is IList l) { var r = (IList)Activator.CreateInstance(l.GetType()); foreach (var x in l) r.Add(Copy(x, map)); return r; }
        if (value == null || !value.GetType().IsClass || !value.GetType().IsDefined(typeof(SerializableAttribute), false) || value is string) return value;
        var s = Activator.CreateInstance(value.GetType()); CopyFields(value, s, map); return s;
    }
    /// <summary>
    /// Unlike Unity, which defers destruction until after the current frame's Update loop, this
    /// stub destroys at once. OnDestroy runs and the object tests false before Destroy returns.
    /// </summary>
    public static void Destroy(Object o)
    {
        if (!o) return;
        if (o is GameObject g)
        {
            g.transform.SetParent(null, false); Engine.objects.Remove(g);
            foreach (var child in g.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var c in g.components.Skip(1).ToArray()) Destroy(c);
        }
        else if (o is Component c) { if (c is MonoBehaviour m && m.awoken) Engine.Send(m, "OnDestroy"); c.gameObject.components.Remove(c); }
        o.destroyed = true;
    }
}

public class ScriptableObject : Object { }

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    public GameObject(string name = "New Game Object") { this.name = name; Add(typeof(Transform)); Engine.objects.Add(this); }
    public Transform transform => (Transform)components[0];
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Unlike Unity, which sends OnEnable or OnDisable when activation changes, this stub only
    /// sends Awake to components not yet woken.
    /// </summary>
    public void SetActive(bool value) { activeSelf = value; Engine.Wake(this); }
    internal Component Add(Type type) { var c = (Component)Activator.CreateInstance(type, true); c.gameObject = this; components.Add(c); return c; }
    public T AddComponent<T>() where T : Component { var c = (T)Add(typeof(T)); Engine.Wake(this); return c; }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => includeInactive || activeInHierarchy ? components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray() : new T[0];
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component { public bool enabled = true; }

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started;
    public void StartCoroutine(IEnumerator routine) => Engine.Run(this, routine);
}

public class Transform : Component
{
    public Vector3 localPosition; public Quaternion localRotation = Quaternion.identity;
    internal readonly List<Transform> children = new List<Transform>();
    public Transform parent { get; private set; }
    public Vector3 position { get => parent ? parent.position + parent.rotation * localPosition : localPosition; set => localPosition = parent ? Quaternion.Inverse(parent.rotation) * (value - parent.position) : value; }
    public Quaternion rotation { get => parent ? parent.rotation * localRotation : localRotation; set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value; }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public void SetParent(Transform p, bool worldPositionStays)
    {
        var (pos, rot) = (position, rotation);
        parent?.children.Remove(this); parent = p; p?.children.Add(this);
        if (worldPositionStays) { position = pos; rotation = rot; }
    }
    public bool IsChildOf(Transform t) { for (var x = this; x; x = x.parent) if (x == t) return true; return false; }
}

public class Rigidbody : Component { public bool isKinematic, useGravity = true; }

/// <summary>A sphere of the given radius around its transform; a trigger sends OnTriggerStay for each collider overlapping it.</summary>
public class Collider : Behaviour
{
    public bool isTrigger; public float radius = .05f;
    public Rigidbody attachedRigidbody { get { for (var t = transform; t; t = t.parent) if (t.GetComponent<Rigidbody>() is Rigidbody r) return r; return null; } }
}

public class Renderer : Behaviour
{
    readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    /// <summary>
    /// Unlike Unity, where SetPropertyBlock replaces the renderer's whole block, this stub merges
    /// the given floats into the stored ones. Values set earlier and absent from the new block
    /// survive.
    /// </summary>
    public void SetPropertyBlock(MaterialPropertyBlock properties) { foreach (var p in properties.floats) block.floats[p.Key] = p.Value; }
    public void GetPropertyBlock(MaterialPropertyBlock properties) { foreach (var p in block.floats) properties.floats[p.Key] = p.Value; }
}

public class MaterialPropertyBlock
{
    internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
    public void SetFloat(string name, float value) => floats[name] = value;
    public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
}

public class AudioClip : Object
{
    float[] data;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, data = new float[lengthSamples * channels] };
    public bool SetData(float[] values, int offsetSamples) { Array.Copy(values, 0, data, offsetSamples, Math.Min(values.Length, data.Length - offsetSamples)); return true; }
    public bool GetData(float[] values, int offsetSamples) { Array.Copy(data, offsetSamples, values, 0, Math.Min(values.Length, data.Length - offsetSamples)); return true; }
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 one => new Vector2(1, 1);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    internal Vector3(Num.Vector3 v) : this(v.X, v.Y, v.Z) { }
    internal Num.Vector3 Sys => new Num.Vector3(x, y, z);
    public static Vector3 zero => default;
    public static Vector3 up => new Vector3(0, 1, 0);
    public static Vector3 forward => new Vector3(0, 0, 1);
    public float magnitude => Sys.Length();
    public Vector3 normalized => new Vector3(Num.Vector3.Normalize(Sys));
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.Sys + b.Sys);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.Sys - b.Sys);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.Sys * d);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static float Dot(Vector3 a, Vector3 b) => Num.Vector3.Dot(a.Sys, b.Sys);
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(Num.Vector3.Cross(a.Sys, b.Sys));
}

public struct Quaternion
{
    public float x, y, z, w;
    Quaternion(Num.Quaternion q) { x = q.X; y = q.Y; z = q.Z; w = q.W; }
    Num.Quaternion Sys => new Num.Quaternion(x, y, z, w);
    public static Quaternion identity => new Quaternion(Num.Quaternion.Identity);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.Sys * b.Sys);
    public static Vector3 operator *(Quaternion q, Vector3 v) => new Vector3(Num.Vector3.Transform(v.Sys, q.Sys));
    public static Quaternion Inverse(Quaternion q) => new Quaternion(Num.Quaternion.Inverse(q.Sys));
    public static Quaternion Euler(float x, float y, float z) => new Quaternion(Num.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        var z = forward.normalized; var x = Vector3.Cross(upwards, z).normalized; var y = Vector3.Cross(z, x);
        return new Quaternion(Num.Quaternion.CreateFromRotationMatrix(new Num.Matrix4x4(x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, 0, 0, 0, 1)));
    }
}

public static class Mathf
{
    public const float Deg2Rad = (float)(Math.PI / 180);
    public static float Abs(float f) => Math.Abs(f);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float DeltaAngle(float current, float target) { var d = (target - current) % 360f; if (d < 0) d += 360f; return d > 180f ? d - 360f : d; }
}

public static class Time { public static float time, deltaTime; }

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogError(object message) => Console.WriteLine("Error: " + message);
}

public static class Physics
{
    internal static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
    public static void IgnoreCollision(Collider a, Collider b, bool ignore) { ignored.Remove((b, a)); if (ignore) ignored.Add((a, b)); else ignored.Remove((a, b)); }
    public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b)) || ignored.Contains((b, a));
}

/// <summary>Unity's serializer writes public fields only; System.Text.Json does the work.</summary>
public static class JsonUtility
{
    static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { t => { foreach (var p in t.Properties.Where(p => !(p.AttributeProvider is FieldInfo)).ToList()) t.Properties.Remove(p); } } } };
    /// <summary>
    /// Unlike Unity's JsonUtility, which also writes private SerializeField fields and cannot
    /// handle dictionaries, this stub writes public fields only. System.Text.Json here does
    /// serialize dictionary fields.
    /// </summary>
    public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
}

public class WaitForSeconds { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

public abstract class CustomYieldInstruction { public abstract bool keepWaiting { get; } }

/// <summary>The host's side of the engine: sends the messages that Unity sends, and steps frames.</summary>
public static class Engine
{
    internal static readonly List<GameObject> objects = new List<GameObject>();
    class Routine { public MonoBehaviour owner; public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>(); public Func<bool> wait; }
    static readonly List<Routine> routines = new List<Routine>();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

    public static void Reset() { objects.Clear(); routines.Clear(); Physics.ignored.Clear(); Time.time = 0; }

    /// <summary>Steps frames of 1/60 s each.</summary>
    public static void Step(int frames = 1)
    {
        for (var frame = 0; frame < frames; frame++)
        {
            Time.deltaTime = 1f / 60; Time.time += Time.deltaTime;
            var waiting = routines.ToArray();
            // Unlike Unity, which runs FixedUpdate and trigger messages before Update, this stub
            // runs no FixedUpdate and checks triggers after Update.
            var all = objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).ToArray();
            foreach (var m in Live(all)) if (!m.started) { m.started = true; Run(m, Send(m, "Start") as IEnumerator); }
            foreach (var m in Live(all)) Send(m, "Update");
            var colliders = all.OfType<Collider>().ToArray();
            foreach (var t in colliders) if (t && t.enabled && t.isTrigger)
                foreach (var c in colliders) if (c && c != t && c.enabled && Vector3.Distance(c.transform.position, t.transform.position) <= c.radius + t.radius)
                    foreach (var m in Live(t.gameObject.components.ToArray())) Send(m, "OnTriggerStay", c);
            foreach (var r in waiting) if (!Advance(r)) routines.Remove(r);
            foreach (var m in Live(all)) Send(m, "LateUpdate");
        }
    }
    static IEnumerable<MonoBehaviour> Live(Component[] all) => all.OfType<MonoBehaviour>().Where(m => m && m.enabled && m.gameObject.activeInHierarchy);

    internal static void Wake(GameObject g)
    {
        if (!g.activeInHierarchy) return;
        foreach (var m in g.components.OfType<MonoBehaviour>().ToArray()) if (!m.awoken) { m.awoken = true; Send(m, "Awake"); }
        foreach (var child in g.transform.children.ToArray()) Wake(child.gameObject);
    }

    /// <summary>Calls the message by name, public or not, declared on the class or a base.</summary>
    internal static object Send(object target, string message, params object[] args)
    {
        if (!messages.TryGetValue((target.GetType(), message), out var method))
        {
            for (var t = target.GetType(); method == null && t != null; t = t.BaseType) method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args.Select(a => a.GetType()).ToArray(), null);
            messages[(target.GetType(), message)] = method;
        }
        return method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
    }

    internal static void Run(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine == null) return;
        var r = new Routine { owner = owner }; r.stack.Push(routine);
        if (Advance(r)) routines.Add(r);
    }
    /// <summary>Runs a coroutine to its next wait; false once it ends or its owner is destroyed.</summary>
    static bool Advance(Routine r)
    {
        if (!r.owner) return false;
        if (r.wait != null && r.wait()) return true;
        r.wait = null;
        while (r.stack.Count > 0)
        {
            var top = r.stack.Peek();
            if (!top.MoveNext()) { r.stack.Pop(); continue; }
            switch (top.Current)
            {
                case IEnumerator nested: r.stack.Push(nested); break;
                case WaitForSeconds w: var until = Time.time + w.seconds; r.wait = () => Time.time < until; return true;
                case CustomYieldInstruction c: if (c.keepWaiting) { r.wait = () => c.keepWaiting; return true; } break;
                default: return true;
            }
        }
        return false;
    }
}
}
