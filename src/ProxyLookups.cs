using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ScopePartitioningLibrary;

/// <summary>
/// Swapped in where the game asks a component or object for its player avatar or
/// tumble: those lookups are where a proxy becomes a player.
/// </summary>
public static partial class ProxyLookups
{
	internal static int Rewrites { get; private set; }

	/// <summary>
	/// Each wrapper takes the original receiver as its first argument, so a rewritten call consumes
	/// the same stack values as the lookup it replaces.
	/// </summary>
	public static T? InParentC<T>(Component c) where T : Component =>
		Resolve(c.GetComponentInParent<T>(), c.gameObject);
	public static T? InParentCI<T>(Component c, bool includeInactive) where T : Component =>
		Resolve(c.GetComponentInParent<T>(includeInactive), c.gameObject);
	public static T? InParentG<T>(GameObject g) where T : Component =>
		Resolve(g.GetComponentInParent<T>(), g);
	public static T? InParentGI<T>(GameObject g, bool includeInactive) where T : Component =>
		Resolve(g.GetComponentInParent<T>(includeInactive), g);
	public static T? GetC<T>(Component c) where T : Component =>
		Resolve(c.GetComponent<T>(), c.gameObject);
	public static T? GetG<T>(GameObject g) where T : Component =>
		Resolve(g.GetComponent<T>(), g);

	/// The game's own result when there is one; else, for an object of a live proxy, its avatar or tumble.
	private static T? Resolve<T>(T? found, GameObject owner) where T : Component
	{
		if (found != null)
			return found;
		var proxy = ProxyRegistry.ByObject(owner);
		if (proxy == null)
			return null;
		if (typeof(T) == typeof(PlayerAvatar))
			return proxy.Avatar as T;
		return typeof(T) == typeof(PlayerTumble) ? proxy.Parts?.Tumble as T : null;
	}

	internal static readonly List<MethodBase> Targets = new();
	private static readonly System.Type[] Mapped = { typeof(PlayerTumble), typeof(PlayerAvatar) };

	/// Works out whether a generic lookup should be redirected, and to which
	/// wrapper.
	internal static MethodInfo? WrapperFor(MethodInfo m)
	{
		if (m == null || !m.IsGenericMethod)
			return null;
		var args = m.GetGenericArguments();
		if (args.Length != 1 || System.Array.IndexOf(Mapped, args[0]) < 0)
			return null;
		var onObject = m.DeclaringType == typeof(GameObject);
		if (!onObject && m.DeclaringType != typeof(Component))
			return null;
		var argsCount = m.GetParameters().Length;
		var name = m.Name switch
		{
			"GetComponentInParent" => onObject
				? (argsCount == 0 ? "InParentG" : "InParentGI")
				: (argsCount == 0 ? "InParentC" : "InParentCI"),
			"GetComponent" when argsCount == 0 => onObject ? "GetG" : "GetC",
			_ => null,
		};
		if (name == null)
			return null;
		return AccessTools.Method(typeof(ProxyLookups), name)!.MakeGenericMethod(args[0]);
	}

	internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions)
	{
		foreach (var inst in instructions)
		{
			if ((inst.opcode == OpCodes.Call || inst.opcode == OpCodes.Callvirt)
				&& inst.operand is MethodInfo m)
			{
				var wrapper = WrapperFor(m);
				if (wrapper != null)
				{
					// Callvirt becomes Call because the wrapper is static.
					inst.opcode = OpCodes.Call;
					inst.operand = wrapper;
					// Counts rewrites across every method passed through here.
					Rewrites++;
				}
			}
			yield return inst;
		}
	}
}
