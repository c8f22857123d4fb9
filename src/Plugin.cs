/*
 * Starts the library from BepInEx and builds, moves and retires proxy players that the game's code
 * treats as real players. Awake reads the config and, when enabled, installs scope overrides,
 * scans for player lookups, applies the patches, marks the library active, starts listening on the
 * network, creates the driver and logs a report. ProxyBuilder turns a ProxyPlayer into a hidden
 * object tree of the game's player components, wiring their private fields by name through a
 * cached reflection setter. ProxyDriver is one persistent object that places every registered
 * proxy each frame and, four times a second, refreshes navmesh and room data and re-announces
 * proxies to enemies. ProxyEnemies feeds the wanted proxies to spawned enemies and to the per-step
 * logic of their vision and on-screen coroutines.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace ScopePartitioningLibrary;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
	public const string Guid = "ScopePartitioningLibrary";
	public const string Name = "ScopePartitioningLibrary";
	public const string Version = "1.0.0";

	/// <summary>
	/// Assigned at the start of Awake; ProxyBuilder, ProxyEnemies and Info all write through it, so
	/// they need Awake to have run first.
	/// </summary>
	internal static ManualLogSource Log { get; private set; } = null!;

	/// True once the patches are installed. Mods using the library wait for this
	/// before asking where a player should live.
	public static bool Active { get; private set; }

	private ConfigEntry<bool> enabledSetting = null!;
	private ConfigEntry<bool> logReport = null!;
	private ConfigEntry<bool> logUnscoped = null!;
	/// <summary>
	/// Static so that Info can read it from static code; it stays null until Awake binds it.
	/// </summary>
	internal static ConfigEntry<bool> Verbose = null!;
	private ConfigEntry<string> overrides = null!;

	/// Like Log.LogInfo, but only while VerboseLog is on. Chatter a user is asked
	/// to read comes through here.
	internal static void Info(string line)
	{
		// Before Awake binds Verbose, calls are dropped quietly instead of throwing.
		if (Verbose != null && Verbose.Value)
			Log.LogInfo(line);
	}

	private void Awake()
	{
		Log = Logger;
		enabledSetting = Config.Bind("General", "Enabled", true,
			"Turns the library on. Off: nothing is patched, and mods that use it get real players only (restart to apply).");
		overrides = Config.Bind("Scopes", "Overrides", "",
			"Moves game classes or methods to another scope: 'Class=Scope' or 'Class.Method=Scope', separated by ';'. "
			+ "Scope names: None, Enemies, Hazards, Valuables, NPCs, Items, LevelFlow, CameraAndUI, VoiceAndEyes, Network, Mods (join several with '|'). "
			+ "Example: 'RockSlide=None; ShopKeeper=NPCs|Enemies' (restart to apply).");
		logReport = Config.Bind("Report", "LogFullReport", false,
			"Also writes every player lookup the library found, with its scope, to LogOutput.log at startup (a few hundred lines; the one-line summary is always written).");
		Verbose = Config.Bind("Debug", "VerboseLog", false,
			"Logs proxies being created and removed, enemies first seeing them, and calls dropped on them (LogOutput.log).");
		// DebugProxy binds its entries before the Enabled check, so they exist in the config file
		// even when the library is switched off.
		DebugProxy.Bind(Config);
		logUnscoped = Config.Bind("Report", "IncludeUnscoped", true,
			"The report also lists lookups left in scope None (unpatched), so new ones after a game update are easy to spot.");

		// Switched off: Awake returns before any patch, so Active stays false and no driver or
		// network listener is created.
		if (!enabledSetting.Value)
		{
			Log.LogInfo($"{Name} {Version} is switched off in the config: nothing patched.");
			return;
		}

		// Any exception from the steps below is caught here and logged once; the steps run in
		// order, and Active becomes true only after every PatchAll call has returned.
		try
		{
			// Overrides are registered before Discovery.Scan and Patcher.Apply run; bad entries
			// come back as warnings through the callback.
			ScopeRules.SetOverrides(overrides.Value, message => Log.LogWarning($"[Scopes] {message}"));
			var discovery = Discovery.Scan(message => Log.LogWarning(message));
			// One Harmony instance, named by the plugin Guid, owns every patch installed here.
			var harmony = new Harmony(Guid);
			Patcher.Apply(harmony, discovery, message => Log.LogWarning(message));
			// PatchAll with a type applies only the Harmony attributes declared on that type.
			harmony.PatchAll(typeof(ProxyPatches));
			harmony.PatchAll(typeof(ProxyTumbleIgnore));
			harmony.PatchAll(typeof(ProxyEnemies.CoroutineKeys));
			Active = true;
			ProxyNetwork.Listen();
			ProxyDriver.Ensure();

			// The report is built from the scan result together with the rewrite and failure lists
			// that Patcher kept while applying.
			ScopeReport.Set(discovery, Patcher.Rewrites, Patcher.Failures);
			Log.LogInfo(ScopeReport.Summary());
			if (logReport.Value)
				Log.LogInfo(ScopeReport.Full(logUnscoped.Value));
		}
		catch (System.Exception e)
		{
			Log.LogError($"{Name} failed to start; the game runs unmodified by it. {e}");
		}
	}
}

/// Turns a ProxyPlayer into a complete player: the avatar the AI and every grab
/// tool sees, the tumble body, eyes and everything the moving code reads.
internal static class ProxyBuilder
{
	/// <summary>
	/// Shared parent for every proxy root and trigger, created on the first Build and kept
	/// afterwards.
	/// </summary>
	private static GameObject? holder;
	/// <summary>
	/// Holds "Type.field" names already warned about, so each missing field is logged once per
	/// session.
	/// </summary>
	private static readonly HashSet<string> missing = new();
	/// <summary>
	/// Caches field lookups by runtime type and name; a null result is cached as well, so a missing
	/// field is searched for only once.
	/// </summary>
	private static readonly Dictionary<(System.Type, string), System.Reflection.FieldInfo?> fields = new();

	internal static ProxyPlayer? Build(ProxySettings s, int id)
	{
		try
		{
			if (holder == null)
				holder = new GameObject("ScopePartitioningLibrary Proxies");

			// An empty name becomes "Proxy"; RemoveDelay is clamped, so -2 becomes 0;
			// OwnVisionPoint is true only when the settings supply a VisionPoint.
			var proxy = new ProxyPlayer
			{
				ViewId = id,
				Name = string.IsNullOrEmpty(s.Name) ? "Proxy" : s.Name,
				Anchor = s.Anchor,
				Body = s.Body,
				RemoveDelay = Mathf.Max(0f, s.RemoveDelay),
				FeetOffset = s.FeetOffset,
				EyeHeight = s.EyeHeight,
				OwnVisionPoint = s.VisionPoint != null,
			};
			proxy.SetScopesSilently(s.Scopes);
			// Hit colliders come from the settings when given, else from every collider under the
			// body including inactive ones, else an empty array.
			proxy.hitColliders = s.HitColliders ?? (s.Body != null ? s.Body.GetComponentsInChildren<Collider>(true) : new Collider[0]);
			proxy.InitHealth(s.MaxHealth);

			var root = new GameObject($"Proxy {proxy.Name} ({id})");
			// Creating the root inactive defers Awake and OnEnable of the game components added
			// below, so they do not run while their fields are still unset.
			root.SetActive(false);
			root.transform.SetParent(holder!.transform, false);
			var parts = new ProxyBuilder.Parts { Root = root };
			proxy.Parts = parts;

			var view = root.AddComponent<PhotonView>();
			// The view reports the proxy's id, the same number later passed to enemies through
			// PlayerAdded and PlayerRemoved.
			Set(view, "viewIdField", id);

			var health = root.AddComponent<PlayerHealth>();
			var vision = root.AddComponent<PlayerVisionTarget>();
			var tumble = root.AddComponent<PlayerTumble>();
			var grabber = root.AddComponent<PhysGrabber>();
			var rooms = root.AddComponent<RoomVolumeCheck>();
			var avatar = root.AddComponent<PlayerAvatar>();

			parts.Health = health;
			parts.Tumble = tumble;
			parts.Rooms = rooms;

			// An Eye child is always built; when a custom vision point exists, Place copies that
			// point's position into it each frame.
			var eye = Child(root.transform, "Eye");
			parts.Eye = eye;
			parts.CustomEye = s.VisionPoint;
			parts.Camera = Child(root.transform, "Camera");
			var localCamera = parts.Camera.gameObject.AddComponent<PlayerLocalCamera>();
			parts.Visuals = Child(root.transform, "Visuals");
			var visuals = parts.Visuals.gameObject.AddComponent<PlayerAvatarVisuals>();
			var headLook = Child(parts.Visuals, "Head Look At");
			var jawTop = Child(parts.Visuals, "Jaw Top");
			var jawBottom = Child(parts.Visuals, "Jaw Bottom");
			var headTop = Child(parts.Visuals, "Head Top");

			// The proxy's VisionPoint is always the built Eye, never the custom transform.
			proxy.VisionPoint = eye;
			proxy.Avatar = avatar;

			avatar.photonView = view;
			avatar.playerHealth = health;
			avatar.PlayerVisionTarget = vision;
			avatar.physGrabber = grabber;
			avatar.localCamera = localCamera;
			avatar.playerAvatarVisuals = visuals;
			avatar.RoomVolumeCheck = rooms;
			Set(avatar, "tumble", tumble);
			Set(avatar, "playerName", proxy.Name);
			// The id gives each proxy a distinct steamID, for example id 5 gives "PROXY5".
			Set(avatar, "steamID", "PROXY" + id);
			Set(avatar, "isLocal", false);
			Set(avatar, "isDisabled", false);
			Set(avatar, "deadSet", false);
			// The avatar counts as tumbling only when the proxy has a physical body.
			Set(avatar, "isTumbling", s.Body != null);
			Set(avatar, "isGrounded", true);

			Set(health, "playerAvatar", avatar);
			Set(health, "photonView", view);
			// Called only after playerAvatar and photonView are set, so the health component is
			// fully wired when its values are written.
			WriteHealth(proxy);

			vision.VisionTransform = eye;
			Set(vision, "PlayerAvatar", avatar);
			Set(vision, "PhotonView", view);

			tumble.playerAvatar = avatar;
			Set(tumble, "photonView", view);
			Set(tumble, "setup", true);
			if (s.Body != null)
			{
				Set(tumble, "physGrabObject", s.Body);
				// The tumble's rigidbody is the body's rb field, or when that is null the
				// Rigidbody found on the body object.
				Set(tumble, "rb", s.Body.rb != null ? s.Body.rb : s.Body.GetComponent<Rigidbody>());
				Set(tumble, "isTumbling", true);
				// Without the includeInactive flag, only active colliders under the body are
				// collected here.
				tumble.colliders = s.Body.GetComponentsInChildren<Collider>();
			}
			else
			{
				// Without a body of its own, the proxy gets a kinematic stand-in.
				var body = new GameObject("Stand-in Body");
				body.transform.SetParent(root.transform, false);
				var rbObject = body.AddComponent<Rigidbody>();
				// Kinematic and gravity-free, so physics never moves it; Place sets its position
				// each frame.
				rbObject.isKinematic = true;
				rbObject.useGravity = false;
				var standIn = body.AddComponent<PhysGrabObject>();
				Set(standIn, "rb", rbObject);
				parts.StandIn = standIn;
				Set(tumble, "physGrabObject", standIn);
				Set(tumble, "rb", rbObject);
				tumble.colliders = new Collider[0];
			}

			Set(grabber, "playerAvatar", avatar);
			Set(grabber, "photonView", view);

			// A fresh list, which SlowUpdate clears and refills on every slow tick.
			rooms.CurrentRooms = new List<RoomVolume>();
			Set(rooms, "player", avatar);

			Set(localCamera, "playerAvatar", avatar);
			visuals.playerAvatar = avatar;
			visuals.headLookAtTransform = headLook;
			visuals.attachPointJawTop = jawTop;
			visuals.attachPointJawBottom = jawBottom;
			visuals.attachPointTopHeadMiddle = headTop;

			// The trigger sits on the same layer as the local player's trigger.
			var trigger = new GameObject($"Proxy {proxy.Name} ({id}) Player Trigger");
			// Parented to the holder rather than to the inactive root, so the trigger can be
			// active on its own; Destroy therefore removes it separately.
			trigger.transform.SetParent(holder!.transform, false);
			trigger.layer = PlayerTriggerLayer();
			var triggerCollider = trigger.AddComponent<SphereCollider>();
			triggerCollider.isTrigger = true;
			triggerCollider.radius = 0.45f;
			trigger.AddComponent<PlayerTrigger>().PlayerAvatar = avatar;
			parts.Trigger = trigger;

			// Places the proxy at once so it starts at its anchor; Place does nothing when there
			// is no anchor.
			ProxyDriver.Place(proxy);
			return proxy;
		}
		catch (System.Exception e)
		{
			Plugin.Log.LogError($"Building proxy '{s.Name}' (ID {id}) failed: {e}");
			return null;
		}
	}

	/// Mirrors the proxy's own health into the game's health component.
	internal static void WriteHealth(ProxyPlayer proxy)
	{
		// Does nothing until Build has assigned Parts and the health component.
		if (proxy.Parts?.Health == null)
			return;
		Set(proxy.Parts.Health, "maxHealth", proxy.MaxHealth);
		Set(proxy.Parts.Health, "health", proxy.Health);
	}

	/// Down for good: disabled, off a tumble, no health and no trigger.
	internal static void MarkDead(ProxyPlayer proxy)
	{
		// Only flags and the trigger change: the root and its components stay in place until
		// Destroy.
		if (proxy.Avatar == null)
			return;
		Set(proxy.Avatar, "isDisabled", true);
		Set(proxy.Avatar, "deadSet", true);
		Set(proxy.Avatar, "isTumbling", false);
		if (proxy.Parts?.Tumble != null)
			Set(proxy.Parts.Tumble, "isTumbling", false);
		if (proxy.Parts?.Health != null)
			Set(proxy.Parts.Health, "health", 0);
		if (proxy.Parts?.Trigger != null)
			proxy.Parts.Trigger.SetActive(false);
	}

	internal static void Destroy(ProxyPlayer proxy)
	{
		// Root and trigger are destroyed separately because the trigger hangs under the shared
		// holder, not under the root.
		if (proxy.Parts?.Root != null)
			Object.Destroy(proxy.Parts.Root);
		if (proxy.Parts?.Trigger != null)
			Object.Destroy(proxy.Parts.Trigger);
		// Object.Destroy takes effect only at the end of the frame; clearing Root makes the proxy
		// look gone at once to Place and to ProxyDriver's check.
		if (proxy.Parts != null)
			proxy.Parts.Root = null;
	}

	/// <summary>
	/// Search order: the local player's trigger among its children, then anywhere under its root
	/// object, then the "Triggers" layer, then "Player", else layer 0.
	/// </summary>
	private static int PlayerTriggerLayer()
	{
		var local = PlayerAvatar.instance;
		var player = local != null ? local.GetComponentInChildren<PlayerTrigger>(true) : null;
		if (player == null && local != null)
			player = local.transform.root.GetComponentInChildren<PlayerTrigger>(true);
		if (player != null)
			return player.gameObject.layer;
		var named = LayerMask.NameToLayer("Triggers");
		if (named < 0)
			named = LayerMask.NameToLayer("Player");
		return named >= 0 ? named : 0;
	}

	private static Transform Child(Transform parent, string name)
	{
		var child = new GameObject(name).transform;
		// Passing false keeps the child at local zero, exactly on its parent.
		child.SetParent(parent, false);
		return child;
	}

	/// Sets a private field by name. Game internals change between versions, so a
	/// missing field is reported once and skipped rather than crashing the build.
	internal static void Set(object target, string field, object? value)
	{
		if (target == null)
			return;
		var type = target.GetType();
		// The key uses the runtime type, so the same field name on two different component types
		// is cached twice.
		if (!fields.TryGetValue((type, field), out var info))
			fields[(type, field)] = info = AccessTools.Field(type, field);
		if (info == null)
		{
			if (missing.Add($"{type.Name}.{field}"))
				Plugin.Log.LogWarning($"Proxy builder: {type.Name}.{field} not found in this game version; skipped.");
			return;
		}
		// A value of the wrong type makes SetValue throw; inside Build that lands in its catch and
		// the proxy is not returned.
		info.SetValue(target, value);
	}

	/// <summary>
	/// Keeps every object Build made, so Place, WriteHealth, MarkDead and Destroy can reach them
	/// later.
	/// </summary>
	internal sealed class Parts
	{
		public GameObject? Root;
		public Transform? Eye;
		public Transform? CustomEye;
		public Transform? Camera;
		public Transform? Visuals;
		public PlayerHealth? Health;
		public PlayerTumble? Tumble;
		public RoomVolumeCheck? Rooms;
		public PhysGrabObject? StandIn;
		public GameObject? Trigger;
	}
}

/// Everything proxies need each frame, done once here.
[DefaultExecutionOrder(-1000)]
internal sealed class ProxyDriver : MonoBehaviour
{
	/// <summary>
	/// Set once by Ensure; later calls see it and return, so only one driver runs.
	/// </summary>
	private static ProxyDriver? instance;
	private float nextSlow;
	/// <summary>
	/// 0.25 seconds, so slow work happens about four times a second.
	/// </summary>
	private const float SlowEvery = 0.25f;

	internal static void Ensure()
	{
		if (instance != null)
			return;
		var holder = new GameObject("ScopePartitioningLibrary Proxy Driver");
		// DontDestroyOnLoad keeps the driver across scene loads, and HideAndDontSave keeps it out
		// of the hierarchy and out of saved scenes.
		DontDestroyOnLoad(holder);
		holder.hideFlags = HideFlags.HideAndDontSave;
		instance = holder.AddComponent<ProxyDriver>();
	}

	private void Update()
	{
		// Network and debug ticks run every frame, even while no proxy exists.
		ProxyNetwork.Tick();
		DebugProxy.Tick();
		if (ProxyRegistry.Count == 0)
			return;
		// Example: at Time.time 10.3 with nextSlow 10.25 this frame is slow, and the next slow
		// frame comes at or after 10.55.
		var slow = Time.time >= nextSlow;
		if (slow)
			nextSlow = Time.time + SlowEvery;

		// Work on a copy: proxies may be removed while iterating.
		work.Clear();
		work.AddRange(ProxyRegistry.All);
		foreach (var proxy in work)
		{
			// Every removal also drops the proxy's lastFeet entry, so the velocity map only holds
			// proxies still being placed.
			if (proxy.Avatar == null || proxy.Parts?.Root == null)
			{
				lastFeet.Remove(proxy);
				proxy.Destroy();
				continue;
			}
			// A negative RemoveAt means no removal is scheduled.
			if (proxy.RemoveAt >= 0f && Time.time >= proxy.RemoveAt)
			{
				lastFeet.Remove(proxy);
				proxy.Destroy();
				continue;
			}
			// Without an anchor the proxy is neither placed nor slow-updated.
			if (proxy.Anchor == null)
			{
				// The anchor is gone: stop being a player.
				if (proxy.Alive)
					proxy.RemoveLocal();
				continue;
			}
			Place(proxy);
			if (slow)
				SlowUpdate(proxy);
		}
		// Enemies are re-synced only on slow frames, after all proxies have been placed.
		if (slow)
			ProxyEnemies.Sync();
	}

	internal static void Place(ProxyPlayer proxy)
	{
		if (proxy.Anchor == null || proxy.Parts?.Root == null)
			return;
		// Feet follow the anchor plus a fixed world-space offset; rotation keeps only the anchor's
		// heading on the ground plane.
		var feet = proxy.Anchor.position + proxy.FeetOffset;
		var flat = proxy.Anchor.forward;
		flat.y = 0f;
		// A flat forward shorter than 0.01, as when the anchor faces straight up or down, gives no
		// heading, so identity is used.
		var rotation = flat.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flat.normalized, Vector3.up) : Quaternion.identity;
		proxy.Parts.Root.transform.SetPositionAndRotation(feet, rotation);

		// Example: with no custom eye and EyeHeight 1.5, the eye sits 1.5 units above the feet.
		var eye = proxy.Parts.CustomEye != null ? proxy.Parts.CustomEye.position : feet + Vector3.up * proxy.EyeHeight;
		if (proxy.Parts.Eye != null)
			proxy.Parts.Eye.position = eye;
		// Camera and Visuals are used without null checks and rely on Build having created them.
		proxy.Parts.Camera.SetPositionAndRotation(eye, rotation);
		var visuals = proxy.Parts.Visuals;
		visuals.SetPositionAndRotation(feet, rotation);
		// Head points sit relative to the eye: look target 0.5 ahead, jaw top 0.08 down and 0.08
		// ahead, jaw bottom 0.14 down, head top 0.12 up.
		SetChild(visuals, "Head Look At", eye + rotation * Vector3.forward * 0.5f);
		SetChild(visuals, "Jaw Top", eye - Vector3.up * 0.08f + rotation * Vector3.forward * 0.08f);
		SetChild(visuals, "Jaw Bottom", eye - Vector3.up * 0.14f + rotation * Vector3.forward * 0.08f);
		SetChild(visuals, "Head Top", eye + Vector3.up * 0.12f);

		if (proxy.Parts.Trigger != null)
			proxy.Parts.Trigger.transform.position = proxy.Body != null ? proxy.Body.centerPoint : feet + Vector3.up * (proxy.EyeHeight * 0.5f);

		// The stand-in follows the feet.
		if (proxy.Parts.StandIn != null)
		{
			var center = feet + Vector3.up * (proxy.EyeHeight * 0.5f);
			proxy.Parts.StandIn.transform.position = center;
			proxy.Parts.StandIn.centerPoint = center;
		}

		// Velocity from the body when there is one, else from how far the feet moved.
		var velocity = Vector3.zero;
		var owned = proxy.Body != null ? proxy.Body.rb : null;
		if (owned != null)
			velocity = owned.linearVelocity;
		else if (lastFeet.TryGetValue(proxy, out var before) && Time.deltaTime > 0.00001f)
			velocity = (feet - before) / Time.deltaTime;
		lastFeet[proxy] = feet;
		ProxyBuilder.Set(proxy.Avatar, "rbVelocity", velocity);
		ProxyBuilder.Set(proxy.Avatar, "rbVelocityRaw", velocity);
		// Moving means a speed above 0.1 units per second, since the check compares squared
		// magnitude with 0.01.
		ProxyBuilder.Set(proxy.Avatar, "isMoving", velocity.sqrMagnitude > 0.01f);

		// A living proxy with a body keeps tumbling.
		if (proxy.Alive && proxy.Body != null)
		{
			// Dead proxies skip this, so the false values written by MarkDead remain.
			ProxyBuilder.Set(proxy.Avatar, "isTumbling", true);
			ProxyBuilder.Set(proxy.Parts.Tumble, "isTumbling", true);
		}
	}

	private static void SetChild(Transform parent, string name, Vector3 at)
	{
		// Find looks only at direct children by name; a missing child is ignored.
		var child = parent.Find(name);
		if (child != null)
			child.position = at;
	}

	/// Bits that are not per-frame: the navmesh sample and the rooms.
	private static void SlowUpdate(ProxyPlayer proxy)
	{
		// Uses the root position that Place set earlier in this frame.
		var feet = proxy.Parts!.Root!.transform.position;
		// Searches within 3 units on all areas; on a miss the last navmesh position and its timer
		// are left unchanged.
		if (NavMesh.SamplePosition(feet, out var hit, 3f, -1))
		{
			ProxyBuilder.Set(proxy.Avatar, "LastNavmeshPosition", hit.position);
			ProxyBuilder.Set(proxy.Avatar, "LastNavMeshPositionTimer", 0f);
		}

		var rooms = proxy.Parts.Rooms;
		if (rooms == null)
			return;
		// Rooms are worked out from scratch on each slow tick.
		rooms.CurrentRooms.Clear();
		var truck = false;
		var extraction = false;
		// A 0.25-radius sphere half a unit above the feet, on all layers and including triggers;
		// at most 16 colliders fit the buffer and the rest are not seen.
		var count = Physics.OverlapSphereNonAlloc(feet + Vector3.up * 0.5f, 0.25f, overlap, ~0, QueryTriggerInteraction.Collide);
		for (var i = 0; i < count; i++)
		{
			var room = overlap[i] != null ? overlap[i].GetComponentInParent<RoomVolume>() : null;
			// Several colliders can belong to one RoomVolume, so each room is added once.
			if (room == null || rooms.CurrentRooms.Contains(room))
				continue;
			rooms.CurrentRooms.Add(room);
			// Truck or extraction is true if any overlapped room has that flag.
			truck |= room.Truck;
			extraction |= room.Extraction;
		}
		ProxyBuilder.Set(rooms, "inTruck", truck);
		ProxyBuilder.Set(rooms, "inExtractionPoint", extraction);
	}

	/// <summary>
	/// Static buffers shared across frames, reused rather than reallocated each time.
	/// </summary>
	private static readonly List<ProxyPlayer> work = new();
	private static readonly Collider[] overlap = new Collider[16];
	private static readonly Dictionary<ProxyPlayer, Vector3> lastFeet = new();
}

internal static class ProxyEnemies
{
	/// <summary>
	/// Yields the first Enemy, including inactive ones, under each spawned parent, skipping null
	/// parents; yields nothing when there is no director or spawn list.
	/// </summary>
	private static IEnumerable<Enemy> Enemies()
	{
		var director = EnemyDirector.instance;
		if (director == null || director.enemiesSpawned == null)
			yield break;
		foreach (var parent in director.enemiesSpawned)
		{
			if (parent == null)
				continue;
			var enemy = parent.GetComponentInChildren<Enemy>(true);
			if (enemy != null)
				yield return enemy;
		}
	}

	/// <summary>
	/// Only living proxies with an avatar and the Enemies scope bit are shown to enemies.
	/// </summary>
	private static bool Wanted(ProxyPlayer proxy) =>
		proxy != null && proxy.Alive && proxy.Avatar != null
		&& (proxy.Scopes & PlayerScope.Enemies) != 0;

	/// Tells every enemy about every wanted proxy.
	internal static void Sync()
	{
		if (ProxyRegistry.Count == 0)
			return;
		// Each slow tick calls PlayerAdded for every enemy and wanted proxy pair again, not only
		// for new ones.
		foreach (var enemy in Enemies())
			foreach (var proxy in ProxyRegistry.All)
				if (Wanted(proxy))
				{
					// Each call has its own try, so one failing enemy does not stop the rest.
					try { enemy.PlayerAdded(proxy.ViewId); }
					catch (System.Exception e) { Plugin.Log.LogWarning($"Adding proxy {proxy.ViewId} to {enemy.name} failed: {e.Message}"); }
				}
	}

	internal static void Removed(int viewId)
	{
		// Sent to every enemy, whatever the proxy's scopes were.
		foreach (var enemy in Enemies())
		{
			try { enemy.PlayerRemoved(viewId); }
			catch (System.Exception e) { Plugin.Log.LogWarning($"Removing proxy {viewId} from {enemy.name} failed: {e.Message}"); }
		}
	}

	/// Enemy Vision and OnScreen coroutines work through per-player entries, so
	/// every wanted proxy is added before each step of those coroutines.
	[HarmonyPatch]
	internal static class CoroutineKeys
	{
		private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
		{
			// Takes the nested types of EnemyVision and EnemyOnScreen whose names start with
			// "<Vision>d__" or "<Logic>d__" and patches their MoveNext, the method that runs each
			// step of a coroutine.
			foreach (var outer in new[] { typeof(EnemyVision), typeof(EnemyOnScreen) })
				foreach (var nested in outer.GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
					if (nested.Name.StartsWith("<Vision>d__") || nested.Name.StartsWith("<Logic>d__"))
					{
						var method = AccessTools.Method(nested, "MoveNext");
						if (method != null)
							yield return method;
					}
		}

		private static void Prefix(object __instance)
		{
			if (ProxyRegistry.Count == 0 || __instance == null)
				return;
			// The "<>4__this" field holds the owning component; when it is missing, enemy is null
			// and neither branch runs.
			var enemy = AccessTools.Field(__instance.GetType(), "<>4__this")?.GetValue(__instance);
			foreach (var proxy in ProxyRegistry.All)
				if (Wanted(proxy))
				{
					if (enemy is EnemyVision vision)
						vision.PlayerAdded(proxy.ViewId);
					else if (enemy is EnemyOnScreen onScreen)
						onScreen.PlayerAdded(proxy.ViewId);
				}
		}
	}
}
