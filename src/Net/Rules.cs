using MavicDrone.Net;
using MavicDrone.Settings;

using UnityEngine;

namespace MavicDrone.Net;

/// <summary>
/// What the shared rules say right now. One answer for the whole game.
/// It comes out as nothing unless someone asked for it, so solo play
/// gets the same game it always got.
/// </summary>
internal static class Rules
{
	// What the host told this client to play by.
	static RuleSet _received;
	/// <summary>
	/// Negative until the first ruleset arrives.
	/// </summary>
	static float _receivedAt = -1f;
	/// <summary>
	/// Starts dirty so the host's first read of Current builds the cache.
	/// </summary>
	static bool _hostDirty = true;

    /// <summary>When this level's drone last went off the board. Negative is
    /// a drone that has never flown, so the clock starts as "ready".</summary>
    public static float LastDespawnTime = -1000f;
    /// <summary>Ground-station reloads used this level.</summary>
    public static int ReloadsUsed;
    /// <summary>Whether the free load has been used this level. Resets with the level.</summary>
    public static bool FreeLoadUsed;
    /// <summary>A spawn request in flight that the host hasn't answered yet.
    /// Counted here so launching twice quickly can't get two drones past a
    /// one-per-scene rule. Cleared when the host sends its answer.</summary>
    static int _pendingSpawns;
    /// <summary>A host's own setting changed. Only ever matters on the host.</summary>
    public static void HostChanged() { _hostDirty = true; MavicNet.SendRulesSoon(); }

	public static void OnReceived(RuleSet r)
	{
		// A null ruleset is ignored, so a client keeps the rules it already had rather than
		// falling back to unlimited.
		if (r == null) return;
		// Only the first ruleset of a session is logged. OnSessionChanged nulls _received, so the
		// next session logs again.
		bool first = _received == null;
		_received = r;
		// A fresh ruleset from the host is the host's word on what a spawn
		// cost, so any marker we counted for a request it has already
		// answered would otherwise sit there and silently shrink the count.
		_pendingSpawns = 0;
		_receivedAt = Time.time;
		if (first)
			Log.Msg($"Fusion host rules received: battery {r.BatteryMinutes} min, range {r.MaxRange} m, reloads {(r.ReloadNearPilot ? r.Reloads.ToString() : "off")}.");
	}
	/// <summary>
	/// A client plays by its own settings until the new host's rules arrive, and the host rebuilds
	/// its cache on the next read.
	/// </summary>
	public static void OnSessionChanged() { _received = null; _hostDirty = true; }

	/// <summary>The rules in force, or null when the mod is free to do as it likes.</summary>
	public static RuleSet Current
	{
		get
		{
			// Outside a session there are no shared rules, so every property below falls back to
			// the pilot's own settings.
			if (!MavicNet.InSession) return null;
			if (MavicNet.IsHost)
			{
				// With host rules off, the host itself flies unlimited.
				if (!S.HostRules) return null;
				// Rebuilt only when a setting changes. Building it every
				// frame hands every rule a fresh allocation to chase.
				if (_hostDirty || _hostCache == null)
				{
					_hostCache = RuleSet.FromHostSettings();
					_hostDirty = false;
				}
				return _hostCache;
			}
			// Null until the first ruleset arrives, so a client that has just joined plays by its
			// own settings in the meantime.
			return _received;
		}
	}
	static RuleSet _hostCache;

	/// <summary>
	/// True on the host too whenever its own rules are switched on.
	/// </summary>
	public static bool Limited => Current != null;

	/// <summary>Flight battery length in minutes.</summary>
	public static float BatteryMinutes => Current?.BatteryMinutes ?? S.BatteryMinutes;

	/// <summary>Whether the battery runs out at all.</summary>
	public static bool BatteryOn => Current != null || S.BatteryEnabled;

	/// <summary>The allowed radius in metres. The pilot's own setting when unlimited.</summary>
	public static float SignalRange => Current == null ? S.SignalRange : Mathf.Min(S.SignalRange, Current.MaxRange);

	/// <summary>Ceiling in metres. The pilot's own setting when unlimited.</summary>
	public static float MaxAltitude => Current == null ? S.MaxAltitude : Mathf.Min(S.MaxAltitude, Current.MaxAltitude);

	/// <summary>How many grenades can be loaded at once. The pilot's own setting when unlimited.</summary>
	public static int Capacity => Current == null ? S.Capacity : Mathf.Min(S.Capacity, Current.MaxSlots);

	/// <summary>True when loading doesn't take one: the pilot wants it and the host allows it.</summary>
	public static bool Infinite => S.InfiniteGrenades && (Current == null || Current.Infinite);

	/// <summary>Seconds between drops. The pilot's own setting when unlimited.</summary>
	public static float DropCooldown => Current == null ? S.DropCooldown : Mathf.Max(S.DropCooldown, Current.DropCooldown);

	/// <summary>The host's multiplier on grenade damage.</summary>
	public static float DamageMultiplier => S.ExplosionDamage * (Current?.Damage ?? 1f);

	/// <summary>The host's say-so wins: if they've switched player damage off, players aren't hurt.</summary>
	public static bool HurtPlayers => S.DamagePlayer && (Current?.HurtPlayers ?? true);
	/// <summary>The host's say-so wins: if they've switched shooting off, shots do no damage.</summary>
	public static bool Shootable => S.Shootable && (Current?.Shootable ?? true);
	/// <summary>
	/// These allow everything when no rules apply, and otherwise follow the host's flag alone.
	/// </summary>
	public static bool Previews => Current == null || Current.Previews;
	public static bool Thermal => S.Thermal && (Current == null || Current.Thermal);
	/// <summary>The host's say-so wins: if they've switched thermal off, nothing reaches the drone's toggle or the tablet.</summary>
	public static bool ThermalAllowed => Current == null || Current.Thermal;
	/// <summary>The host's say-so wins: if they've switched fire off, nothing passes its flag down.</summary>
	public static bool FireSpread => S.FireSpreads && (Current?.FireSpread ?? true);
	public static bool Targets => Current == null || Current.Targets;
	public static bool BigExplosions => Current == null || Current.BigExplosions;
	public static bool ModGrenades => Current == null || Current.ModGrenades;
	public static bool ReloadAllowed => Current == null || Current.ReloadNearPilot;
	/// <summary>
	/// With any rules in force a reload always needs the pilot nearby, whatever the local setting.
	/// </summary>
	public static bool ReloadNeedsPilot => Current != null || S.ReloadNeedsPlayer;
	/// <summary>
	/// A host value of zero or less means no cap, which reads as int.MaxValue. Example: Reloads 3
	/// with 5 used gives 0, never -2.
	/// </summary>
	public static int ReloadsLeft => Current != null && Current.Reloads > 0 ? Mathf.Max(0, Current.Reloads - ReloadsUsed) : int.MaxValue;
	/// <summary>
	/// Example: a 10 s cooldown, a despawn at 100 s and a time of 104 s leave 6 s. The -1000 start
	/// makes the wait zero unless the cooldown exceeds that gap.
	/// </summary>
	public static float RespawnWait => Current == null ? 0f : Mathf.Max(0f, Current.RespawnCooldown - (Time.time - LastDespawnTime));

	/// <summary>Whether the local player may fly the Mavic.</summary>
	public static bool CanFlyMavic => Current == null || Current.Allows(MavicNet.LocalPlatformId, RuleSet.MavicBit);

	/// <summary>The per-level count for the local player. int.MaxValue when
	/// nobody set one, so everything that reads this stays unchanged.</summary>
	public static int DronesLeft => Current == null || Current.DronesLeft(MavicNet.LocalPlatformId) == int.MaxValue ? int.MaxValue
		: Mathf.Max(0, Current.DronesLeft(MavicNet.LocalPlatformId) - _pendingSpawns);
    /// <summary>This player just spawned a drone. Host: the one place that
    /// actually knows, so it is told now. Everyone else: only this client
    /// sees it, so it asks, and the markers stay honest about a request the
    /// host refuses rather than counting one that was never granted.</summary>
    public static void OnSpawned()
    {
        // With no rules nothing is counted.
        if (Current == null) return;
        // The host counts straight into the pilot list and keeps no marker, so its DronesLeft
        // never subtracts a pending request.
        if (MavicNet.IsHost) { PilotList.CountSpawn(MavicNet.LocalPlatformId); return; }
        // The marker goes up before the request is sent, so a second launch that comes before the
        // host answers already sees one fewer drone. The next ruleset received clears it.
        _pendingSpawns++;
        MavicNet.SendSpawned();
    }
	public static bool CanFlyFpv => Current == null || Current.Allows(MavicNet.LocalPlatformId, RuleSet.FpvBit);
    public static void OnLevelLoaded()
    {
        // Per-level counters reset here. The despawn time goes back to -1000, so the first drone
        // of a level waits for no respawn.
        ReloadsUsed = 0;
        FreeLoadUsed = false;
        LastDespawnTime = -1000f;
    }
}
