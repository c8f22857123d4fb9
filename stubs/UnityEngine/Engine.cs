// Stand-in for Unity's player loop, MonoBehaviour messages, coroutines, Time and Input (Unity can't be had
// here). The host drives it: Engine.Step runs one frame; Input.Hold puts keys down for the next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Behaviour : Component
{
    private bool isEnabled = true;
    public bool enabled
    {
        get => isEnabled;
        // Each change of enabled only calls Wake here, which sends OnEnable once at most and never
        // OnDisable; Unity sends OnDisable on each disable and OnEnable on each re-enable.
        set { isEnabled = value; Engine.Wake(gameObject); }
    }
    public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, onEnabled, started;
    internal readonly List<Coroutine> coroutines = new();

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        // This stub starts the routine even on an inactive object, where Unity logs an error and
        // starts nothing.
        Coroutine c = new(routine);
        coroutines.Add(c);
        Engine.Resume(this, c);
        return c;
    }

    public void StopCoroutine(Coroutine routine) => coroutines.Remove(routine);
    public void StopAllCoroutines() => coroutines.Clear();
}

public sealed class Coroutine
{
    internal readonly IEnumerator routine;
    internal float resumeAt;
    internal Coroutine(IEnumerator routine) { this.routine = routine; }
}

public sealed class WaitForSeconds
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Input
{
    private static readonly HashSet<KeyCode> next = new();
    internal static HashSet<KeyCode> down = new();

    /// Host side: the keys are held down during the next frame.
    public static void Hold(params KeyCode[] keys) => next.UnionWith(keys);
    public static bool GetKey(KeyCode key) => down.Contains(key);
    /// <summary>
    /// Same as GetKey here: true on every frame the key is held, where Unity's GetKeyDown is true
    /// only on the frame the key went down.
    /// </summary>
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);

    internal static void NextFrame()
    {
        down = new HashSet<KeyCode>(next);
        next.Clear();
    }
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
}

/// The host's side of the engine: the scene's root objects and the frame step.
public static class Engine
{
    internal static readonly List<GameObject> roots = new();
    private static readonly List<(Object Target, float At)> doomed = new();
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    /// Every live object in the scene, parents before children.
    public static IEnumerable<GameObject> AllObjects() => roots.ToList().SelectMany(r => Walk(r.transform));

    private static IEnumerable<GameObject> Walk(Transform t) =>
        new[] { t.gameObject }.Concat(t.children.ToList().SelectMany(Walk));

    /// Runs one frame: Start for new behaviours, Update on each (by execution order), coroutines, then
    /// the destroys that are due.
    public static void Step(float deltaTime = 1f / 60f)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.frameCount++;
        Input.NextFrame();
        List<MonoBehaviour> live = AllObjects().Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.enabled)
            .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
        foreach (MonoBehaviour b in live.Where(b => !b.started))
        {
            b.started = true;
            if (Call(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
        }
        // Only Update is sent each frame; Unity also sends FixedUpdate and LateUpdate, which this
        // stub never calls.
        foreach (MonoBehaviour b in live)
            if (b.isActiveAndEnabled && !b.destroyed) Call(b, "Update");
        foreach (MonoBehaviour b in live)
            foreach (Coroutine c in b.coroutines.ToList())
                if (b.isActiveAndEnabled && !b.destroyed && Time.time >= c.resumeAt) Resume(b, c);
        foreach (var d in doomed.Where(d => d.At <= Time.time).ToList())
        {
            doomed.Remove(d);
            DestroyNow(d.Target);
        }
    }

    /// Runs frames for the given time.
    public static void Run(float seconds, float deltaTime = 1f / 60f)
    {
        for (float t = 0f; t < seconds; t += deltaTime) Step(deltaTime);
    }

    /// Destroys every object not kept with DontDestroyOnLoad, as loading another scene does.
    public static void UnloadScene()
    {
        foreach (GameObject root in roots.Where(r => !r.persistent).ToList()) DestroyNow(root);
    }

    internal static void ScheduleDestroy(Object target, float delay)
    {
        if (!ReferenceEquals(target, null)) doomed.Add((target, Time.time + Math.Max(0f, delay)));
    }

    private static void DestroyNow(Object target)
    {
        // Destroying sends no OnDisable or OnDestroy here, though Unity sends OnDestroy to the
        // behaviours it destroys.
        if (target == null) return;
        if (target is Component c && c is not Transform)
        {
            c.destroyed = true;
            c.gameObject.components.Remove(c);
            return;
        }
        GameObject go = target as GameObject ?? ((Component)target).gameObject;
        foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
        foreach (Component part in go.components) part.destroyed = true;
        if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
        roots.Remove(go);
        go.destroyed = true;
    }

    /// Awake and OnEnable for the behaviours under an object that has become active.
    internal static void Wake(GameObject go)
    {
        if (!go.activeInHierarchy) return;
        foreach (GameObject g in Walk(go.transform).ToList())
            foreach (MonoBehaviour b in g.components.OfType<MonoBehaviour>().ToList())
            {
                if (!g.activeInHierarchy || b.destroyed) continue;
                if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
                if (b.enabled && !b.onEnabled) { b.onEnabled = true; Call(b, "OnEnable"); }
            }
    }

    internal static void Resume(MonoBehaviour owner, Coroutine c)
    {
        bool more;
        try { more = c.routine.MoveNext(); }
        catch (Exception e) { Report(owner, "coroutine", e); more = false; }
        if (!more) { owner.coroutines.Remove(c); return; }
        c.resumeAt = c.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : Time.time;
    }

    private static object Call(MonoBehaviour b, string message)
    {
        Type type = b.GetType();
        if (!messages.TryGetValue((type, message), out MethodInfo method))
        {
            for (Type t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, message)] = method;
        }
        if (method == null) return null;
        try { return method.Invoke(b, null); }
        catch (TargetInvocationException e) { Report(b, message, e.InnerException); return null; }
    }

    // As in Unity, an exception in one behaviour is logged and the frame goes on.
    private static void Report(MonoBehaviour b, string where, Exception e) =>
        Console.WriteLine($"[Error  :   Unity] {b.GetType().Name}.{where} on '{b.name}': {e}");
}
