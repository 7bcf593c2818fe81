// Plain stand-in for the Unity engine: objects, components, maths and the clock, without rendering.
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;
    public virtual string name { get; set; }
    public static bool operator ==(Object a, Object b) => a?.destroyed != false ? b?.destroyed != false : b?.destroyed == false && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    /// <summary>
    /// Destroy takes effect at once here, detaching the object and calling OnDestroy; Unity defers
    /// destruction to the end of the frame.
    /// </summary>
    public static void Destroy(Object o) { if (o != null) { o.destroyed = true; o.OnDestroyed(); } }
    public static void DestroyImmediate(Object o) => Destroy(o);
    public static void DontDestroyOnLoad(Object o) { }
    internal virtual void OnDestroyed() { }
    public static GameObject Instantiate(GameObject original) => Copy(original, null);
    static GameObject Copy(GameObject source, Transform parent)
    {
        var copy = new GameObject(source.name);
        Transform from = source.transform, to = copy.transform;
        to.parent = parent; to.localPosition = from.localPosition; to.localRotation = from.localRotation; to.localScale = from.localScale;
        // Copies are shallow MemberwiseClones, so their fields still point at the source's
        // objects, and no Awake runs on them; Unity remaps references inside the copied hierarchy
        // and calls Awake.
        foreach (var component in source.components.Skip(1)) copy.components.Add(component.CopyTo(copy));
        foreach (var child in from.children) Copy(child.gameObject, to);
        return copy;
    }
}

public class GameObject : Object
{
    internal readonly List<Component> components = new();
    public bool activeInHierarchy = true;
    public Transform transform => (Transform)components[0];
    public GameObject(string name = "GameObject") { this.name = name; components.Add(new Transform { gameObject = this }); }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    /// <summary>
    /// includeInactive and activeInHierarchy are ignored, so inactive children are always searched,
    /// unlike Unity's default.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>().FirstOrDefault();
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type);
        component.gameObject = this;
        components.Add(component);
        // Only Awake runs here; Unity also calls OnEnable, and Start before the first Update.
        component.Call("Awake");
        return component;
    }
    internal override void OnDestroyed()
    {
        transform.parent = null;
        foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
        foreach (var component in components.ToArray()) Destroy(component);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    /// <summary>
    /// A missing method is skipped silently; Unity's default SendMessage logs an error when no
    /// component receives it.
    /// </summary>
    public void SendMessage(string methodName) { foreach (var component in gameObject.components.ToArray()) component.Call(methodName); }
    internal void Call(string methodName) => GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    internal Component CopyTo(GameObject owner) { var copy = (Component)MemberwiseClone(); copy.gameObject = owner; return copy; }
    internal override void OnDestroyed() { if (gameObject.components.Remove(this)) Call("OnDestroy"); }
}

public class Behaviour : Component { public bool enabled = true; }
public class MonoBehaviour : Behaviour { }

public class Transform : Component
{
    Transform parentTransform;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition, localScale = Vector3.one;
    public Quaternion localRotation = Quaternion.identity;
    public Transform parent { get => parentTransform; set { parentTransform?.children.Remove(this); (parentTransform = value)?.children.Add(this); } }
    public Vector3 position
    {
        // Parent scale is left out when composing positions, unlike Unity, so a scaled root does
        // not spread its children apart.
        get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
        set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
    }
    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
}

public enum HumanBodyBones
{
    Hips, Spine, Chest, UpperChest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm,
    LeftHand, RightHand, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, LeftToes, RightToes
}

public struct SkeletonBone { public string name; public Quaternion rotation; }
public struct HumanBone { public string humanName, boneName; }
public struct HumanDescription { public SkeletonBone[] skeleton; public HumanBone[] human; }

public class Avatar : Object
{
    public bool isValid, isHuman;
    public HumanDescription humanDescription;
}

public class Animator : Behaviour
{
    public Avatar avatar;
    public Transform GetBoneTransform(HumanBodyBones humanBone)
    {
        var boneName = avatar?.humanDescription.human.FirstOrDefault(bone => bone.humanName == humanBone.ToString()).boneName;
        return boneName == null ? null : gameObject.GetComponentsInChildren<Transform>().FirstOrDefault(bone => bone.name == boneName);
    }
}

public class Renderer : Behaviour
{
    public Material sharedMaterial;
    public Bounds bounds;
    public bool receiveShadows;
    public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
}

public class SkinnedMeshRenderer : Renderer { public bool updateWhenOffscreen; }

/// <summary>
/// Find always returns a new shader here; Unity returns null for an unknown name.
/// </summary>
public class Shader : Object { public static Shader Find(string name) => new Shader { name = name }; }
public class Texture : Object { }

public class Material : Object
{
    public Shader shader;
    Dictionary<string, object> properties = new();
    HashSet<string> keywords = new();
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source) { name = source.name; shader = source.shader; CopyPropertiesFromMaterial(source); }
    public void CopyPropertiesFromMaterial(Material source) { properties = new(source.properties); keywords = new(source.keywords); }
    T Get<T>(string key, T fallback) => properties.TryGetValue(key, out var value) ? (T)value : fallback;
    public Texture GetTexture(string name) => Get<Texture>(name, null);
    public Vector2 GetTextureScale(string name) => Get(name + "_Scale", Vector2.one);
    public Vector2 GetTextureOffset(string name) => Get(name + "_Offset", Vector2.zero);
    public Color GetColor(string name) => Get(name, Color.black);
    public void SetTexture(string name, Texture value) => properties[name] = value;
    public void SetTextureScale(string name, Vector2 value) => properties[name + "_Scale"] = value;
    public void SetTextureOffset(string name, Vector2 value) => properties[name + "_Offset"] = value;
    public void SetColor(string name, Color value) => properties[name] = value;
    public void SetFloat(string name, float value) => properties[name] = value;
    public void SetVector(string name, Vector4 value) => properties[name] = value;
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
}

public struct Bounds
{
    public Vector3 min, max;
    public void Encapsulate(Bounds bounds) { min = Vector3.Min(min, bounds.min); max = Vector3.Max(max, bounds.max); }
}

public struct Vector2 { public float x, y; public static readonly Vector2 zero = new(), one = new() { x = 1, y = 1 }; }
public struct Vector4 { public float x, y, z, w; }

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static readonly Vector3 zero = new(), one = new(1, 1, 1), up = new(0, 1, 0);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
    public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
        return new Vector3(r.x, r.y, r.z);
    }
    /// <summary>
    /// Math.Abs makes q and -q compare equal; Unity's operator compares the raw dot product.
    /// </summary>
    public static bool operator ==(Quaternion a, Quaternion b) => Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
}

public static class Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static readonly Color white = new(1, 1, 1, 1), black = new(0, 0, 0, 1);
}

public static class Time
{
    static readonly Stopwatch clock = Stopwatch.StartNew();
    public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
}
