// Stand-in for UnityEngine's Object, GameObject, Component and Transform (Unity can't be had here):
// a plain object hierarchy with Unity's "destroyed objects equal null" rule.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) { this.order = order; }
    public int order { get; }
}

public class Object
{
    private string objectName = "";
    internal bool destroyed;

    public virtual string name { get => objectName; set => objectName = value; }
    public HideFlags hideFlags { get; set; }

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) => Engine.ScheduleDestroy(obj, t);
    /// <summary>
    /// Given a child object or one of its components, this marks the whole root as persistent;
    /// Unity keeps only root objects this way and logs a warning for anything else.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go != null) go.transform.root.gameObject.persistent = true;
    }

    private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

    public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !IsNull(o);
    /// <summary>
    /// Equals compares references only, so a destroyed object does not Equal null here, unlike
    /// Unity, whose Equals follows the same destroyed-equals-null rule as ==.
    /// </summary>
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    /// <summary>
    /// Gives the bare name, unlike Unity's Object.ToString, which adds the type in parentheses.
    /// </summary>
    public override string ToString() => name;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool persistent;
    private bool activeSelf = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        Engine.roots.Add(this);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        activeSelf = value;
        Engine.Wake(this);
    }

    public bool CompareTag(string value) => tag == value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        Component c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        components.Add(c);
        Engine.Wake(this);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in components)
            if (c is T t && !c.destroyed) return t;
        return default;
    }

    public T[] GetComponents<T>() => Collect<T>(false, true).ToArray();

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = transform; t != null; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
        return default;
    }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive)
    {
        List<T> all = Collect<T>(true, includeInactive);
        return all.Count > 0 ? all[0] : default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect<T>(true, includeInactive).ToArray();

    private List<T> Collect<T>(bool children, bool includeInactive)
    {
        List<T> found = new();
        if (!includeInactive && !activeInHierarchy) return found;
        foreach (Component c in components)
            if (c is T t && !c.destroyed) found.Add(t);
        if (children)
            foreach (Transform child in transform.children)
                found.AddRange(child.gameObject.Collect<T>(true, includeInactive));
        return found;
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        GameObject go = new(type.ToString());
        go.AddComponent<MeshRenderer>();
        // No MeshFilter is added, and every type but Capsule and Sphere gets a BoxCollider, unlike
        // Unity, where Cylinder has a CapsuleCollider and Plane and Quad have a MeshCollider.
        switch (type)
        {
            case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
            case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
            default: go.AddComponent<BoxCollider>(); break;
        }
        return go;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public string tag { get => gameObject.tag; set => gameObject.tag = value; }
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public bool CompareTag(string value) => gameObject.CompareTag(value);
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Transform : Component
{
    private Transform parentTransform;
    internal readonly List<Transform> children = new();

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent { get => parentTransform; set => SetParent(value, true); }
    public Transform root => parentTransform == null ? this : parentTransform.root;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    public Vector3 position
    {
        get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    /// <summary>
    /// Only this transform's own localScale is applied, not its parents', unlike Unity, which uses
    /// the full world matrix.
    /// </summary>
    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(localScale, p);
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 local = Quaternion.Inverse(rotation) * (p - position);
        return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
    }

    public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
    {
        rotation = newRotation;
        position = newPosition;
    }

    public void SetParent(Transform newParent) => SetParent(newParent, true);
    /// <summary>
    /// Only world position and rotation are kept; unlike Unity, localScale is not adjusted to keep
    /// the world scale.
    /// </summary>
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        if (parentTransform != null) parentTransform.children.Remove(this);
        else Engine.roots.Remove(gameObject);
        parentTransform = newParent;
        if (newParent != null) newParent.children.Add(this);
        else Engine.roots.Add(gameObject);
        if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
        Engine.Wake(gameObject);
    }

    /// Finds a descendant by a path of names such as "Head/Eyes".
    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
        {
            t = t.children.Find(c => c.name == part);
            if (t == null) return null;
        }
        return t;
    }
}
