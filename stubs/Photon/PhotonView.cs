// Stand-in for Photon's PhotonView (Photon can't be had here).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Pun;

public class PhotonView : MonoBehaviour
{
    private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();

    public int viewIdField;

    public int ViewID
    {
        get => viewIdField;
        set
        {
            viewIdField = value;
            views[value] = this;
        }
    }

    // The registered view, or null when there is none or it was destroyed.
    public static PhotonView Find(int viewID)
    {
        if (views.TryGetValue(viewID, out PhotonView view) && view != null)
            return view;
        return null;
    }

    // Both overloads are patched with Harmony, so they are never inlined into their callers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        RunLocally(methodName, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC(string methodName, Photon.Realtime.Player targetPlayer, params object[] parameters)
    {
        RunLocally(methodName, parameters);
    }

    // Runs the method on every MonoBehaviour of this view's GameObject that has one with this name
    // and parameter count.
    private void RunLocally(string methodName, object[] parameters)
    {
        object[] args = parameters ?? Array.Empty<object>();
        foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>())
        {
            if (behaviour == null)
                continue;
            MethodInfo method = FindMethod(behaviour.GetType(), methodName, args.Length);
            if (method != null)
                method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, args, null);
        }
    }

    private static MethodInfo FindMethod(Type type, string name, int parameterCount)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        // Walks up the base classes too, since their private methods are not listed on the subclass.
        for (Type t = type; t != null; t = t.BaseType)
        {
            foreach (MethodInfo method in t.GetMethods(flags))
            {
                if (method.Name == name && method.GetParameters().Length == parameterCount)
                    return method;
            }
        }
        return null;
    }
}
