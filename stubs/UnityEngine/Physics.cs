// Stand-in for Unity's physics queries, colliders, rigidbodies, layers, cameras, renderers and the navmesh
// (Unity can't be had here): rays and sphere overlaps against sphere, capsule and box colliders; no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

public struct RaycastHit
{
    public Collider collider { get; internal set; }
    public float distance { get; internal set; }
    public Vector3 point { get; internal set; }
    public Transform transform => collider.attachedRigidbody != null ? collider.attachedRigidbody.transform : collider.transform;
}

public struct LayerMask
{
    private static readonly string[] names = new string[32];
    static LayerMask()
    {
        names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
        names[8] = "Player"; names[9] = "PhysGrabObject"; names[10] = "Enemy"; names[11] = "Triggers";
    }

    public int value { get; set; }
    public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
    public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new() { value = value };
}

public class Rigidbody : Component
{
    public float mass { get; set; } = 1f;
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public Vector3 linearVelocity { get; set; }
    public Vector3 angularVelocity { get; set; }

    /// <summary>
    /// Velocity changes at once, even on a kinematic body, and torque is divided by mass; Unity
    /// applies forces in its next physics step, ignores them on kinematic bodies and uses the
    /// inertia tensor for torque.
    /// </summary>
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => linearVelocity += Change(force, mode);
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angularVelocity += Change(torque, mode);

    private Vector3 Change(Vector3 f, ForceMode mode) => mode switch
    {
        ForceMode.Impulse => f / mass,
        ForceMode.VelocityChange => f,
        ForceMode.Acceleration => f * Time.deltaTime,
        _ => f * Time.deltaTime / mass,
    };
}

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Vector3 center { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

    /// The distance along a unit ray to this collider, or null when it misses.
    internal abstract float? Ray(Vector3 origin, Vector3 direction);
    /// The point of this collider nearest to p (p itself when inside).
    internal abstract Vector3 Closest(Vector3 p);

    // Shapes are worked in the collider's own frame: rotated, not scaled.
    protected Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - transform.position) - center;
    protected Vector3 ToWorld(Vector3 p) => transform.position + transform.rotation * (p + center);
    protected Vector3 DirToLocal(Vector3 d) => Quaternion.Inverse(transform.rotation) * d;

    protected static float? RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
    {
        Vector3 m = o - c;
        float b = Vector3.Dot(m, d), k = Vector3.Dot(m, m) - r * r;
        // A ray whose origin is inside gives a hit at distance 0, here and in the capsule and box
        // shapes; Unity's raycasts do not hit a collider the ray starts inside.
        if (k <= 0f) return 0f;
        float disc = b * b - k;
        if (b > 0f || disc < 0f) return null;
        return -b - MathF.Sqrt(disc);
    }
}

public class SphereCollider : Collider
{
    public float radius { get; set; } = 0.5f;
    internal override float? Ray(Vector3 o, Vector3 d) => RaySphere(ToLocal(o), DirToLocal(d), Vector3.zero, radius);
    internal override Vector3 Closest(Vector3 p)
    {
        Vector3 l = ToLocal(p);
        return l.magnitude <= radius ? p : ToWorld(l.normalized * radius);
    }
}

/// Upright along its own y axis.
public class CapsuleCollider : Collider
{
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    private float Half => MathF.Max(0f, height / 2f - radius);

    private Vector3 OnAxis(Vector3 local) => new(0f, Math.Clamp(local.y, -Half, Half), 0f);

    internal override float? Ray(Vector3 o, Vector3 d)
    {
        Vector3 lo = ToLocal(o), ld = DirToLocal(d);
        float? best = null;
        void Take(float? t) { if (t.HasValue && (!best.HasValue || t < best)) best = t; }
        Take(RaySphere(lo, ld, new Vector3(0f, Half, 0f), radius));
        Take(RaySphere(lo, ld, new Vector3(0f, -Half, 0f), radius));
        // The side: a circle in x and z, kept where y lies between the two end spheres.
        float a = ld.x * ld.x + ld.z * ld.z, b = lo.x * ld.x + lo.z * ld.z, c = lo.x * lo.x + lo.z * lo.z - radius * radius;
        if (c <= 0f && Math.Abs(lo.y) <= Half) return 0f;
        if (a > 1e-8f && b * b - a * c >= 0f)
        {
            float t = (-b - MathF.Sqrt(b * b - a * c)) / a;
            if (t >= 0f && Math.Abs(lo.y + ld.y * t) <= Half) Take(t);
        }
        return best;
    }

    internal override Vector3 Closest(Vector3 p)
    {
        Vector3 l = ToLocal(p), axis = OnAxis(l), off = l - axis;
        return off.magnitude <= radius ? p : ToWorld(axis + off.normalized * radius);
    }
}

public class BoxCollider : Collider
{
    public Vector3 size { get; set; } = Vector3.one;

    internal override float? Ray(Vector3 o, Vector3 d)
    {
        Vector3 lo = ToLocal(o), ld = DirToLocal(d), h = size / 2f;
        float near = 0f, far = float.MaxValue;
        float[] po = { lo.x, lo.y, lo.z }, pd = { ld.x, ld.y, ld.z }, ph = { h.x, h.y, h.z };
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(pd[i]) < 1e-8f)
            {
                if (Math.Abs(po[i]) > ph[i]) return null;
                continue;
            }
            float t1 = (-ph[i] - po[i]) / pd[i], t2 = (ph[i] - po[i]) / pd[i];
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            if (near > far) return null;
        }
        return near;
    }

    internal override Vector3 Closest(Vector3 p)
    {
        Vector3 l = ToLocal(p), h = size / 2f;
        return ToWorld(new Vector3(Math.Clamp(l.x, -h.x, h.x), Math.Clamp(l.y, -h.y, h.y), Math.Clamp(l.z, -h.z, h.z)));
    }
}

public static class Physics
{
    private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers) =>
        Engine.AllObjects().Where(g => g.activeInHierarchy && (layerMask & 1 << g.layer) != 0)
            .SelectMany(g => g.GetComponents<Collider>())
            .Where(c => c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

    /// <summary>
    /// The default mask ~0 includes the Ignore Raycast layer, unlike Unity's Raycast, whose default
    /// mask leaves that layer out.
    /// </summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 d = direction.normalized;
        List<RaycastHit> hits = new();
        foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            if (c.Ray(origin, d) is float t && t <= maxDistance)
                hits.Add(new RaycastHit { collider = c, distance = t, point = origin + d * t });
        return hits.ToArray();
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
        return hits.Length > 0;
    }

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Candidates(layerMask, queryTriggerInteraction).Where(c => (c.Closest(position) - position).magnitude <= radius).ToArray();

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
        int count = Math.Min(found.Length, results.Length);
        Array.Copy(found, results, count);
        return count;
    }
}

public class Camera : Behaviour
{
    /// The camera on the active object tagged MainCamera.
    public static Camera main => Engine.AllObjects().Where(g => g.activeInHierarchy && g.CompareTag("MainCamera"))
        .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null);
}

public class Material
{
    public Color color { get; set; } = new(1f, 1f, 1f);
}

public class Renderer : Component
{
    private Material own;
    public Material material { get => own ??= new Material(); set => own = value; }
}

public class MeshRenderer : Renderer { }
