/*
 * Decides whether creatures should leave a player alone, using the other mod's wrapped-player
 * query found by reflection. Resolve runs once, lazily, on the first call to Spared or Tick, and
 * caches a delegate; while that delegate is null every check answers false. Spared stamps each
 * client id with the time it was last seen wrapped and measures the grace from that stamp. Tick
 * must therefore run regularly to keep the stamps fresh. Any exception from the query switches the
 * feature off for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;

namespace TrueTerrorInside;

/// <summary>
/// Compatibility with the Hung to Dry mod: creatures leave wrapped
/// players alone, and for a while after they are cut down.
///
/// The mod's public HungToDry.HungToDryAPI.IsWrapped is reached with
/// reflection once. Without Hung to Dry, or with a build that does not
/// expose the API, this is a no-op and creatures behave exactly as before.
/// </summary>
internal static class HungToDryCompat
{
    /// <summary>
    /// Looked up as a key in Chainloader.PluginInfos, so it must match the other mod's plugin id
    /// exactly.
    /// </summary>
    public const string Guid = "SampleAuthor.HungToDry";

    /// <summary>
    /// How long after being cut down a player is still left alone.
    /// </summary>
    private const float GraceSeconds = 10f;

    /// <summary>
    /// Set before lookup, so a missing mod or failed lookup is not retried on later calls.
    /// </summary>
    private static bool resolved;
    private static Func<PlayerControllerB, bool> isWrapped;
    /// <summary>
    /// Maps playerClientId to the Time.time when that player was last seen wrapped. Entries go when
    /// the grace ends, the player dies, or the ship phase clears them.
    /// </summary>
    private static readonly Dictionary<ulong, float> lastWrapped = new();

    /// <summary>
    /// Whether a creature should lay off this player for now: they are
    /// wrapped right now, or were a moment ago. The grace ends outright
    /// if they die, and on its own after ten seconds. Always false when
    /// Hung to Dry is not available.
    /// </summary>
    public static bool Spared(PlayerControllerB p)
    {
        if (p == null) return false;
        if (!resolved) Resolve();
        if (isWrapped == null) return false;
        bool now;
        try { now = isWrapped(p); }
        catch (Exception e)
        {
            // Turn it off rather than break anything.
            isWrapped = null;
            lastWrapped.Clear();
            Plugin.Logger.LogWarning(
                "[HungToDry] IsWrapped threw, compatibility turned off for this session: "
                + e.GetType().Name + ": " + e.Message);
            return false;
        }
        if (now)
        {
            if (!lastWrapped.ContainsKey(p.playerClientId)
                && Plugin.Cfg.DebugLogging.Value)
                Plugin.Logger.LogInfo($"[HungToDry] {p.playerUsername}#{p.playerClientId} is wrapped: every creature leaves them alone");
            // Restamping on every wrapped sighting makes the grace count from the last moment
            // wrapped, not the first.
            lastWrapped[p.playerClientId] = Time.time;
            return true;
        }
        if (!lastWrapped.TryGetValue(p.playerClientId, out float freedAt)) return false;
        // Example: last seen wrapped at 100 s, so at 109.9 s the player is spared and at 110 s
        // they are not. A stamp ahead of the current time ends the grace instead of stretching it.
        if (!p.isPlayerDead && Time.time >= freedAt && Time.time - freedAt < GraceSeconds) return true;
        // Reached on death, expiry or a future stamp; dropping the entry lets the next wrapped
        // sighting log again.
        lastWrapped.Remove(p.playerClientId);
        if (Plugin.Cfg.DebugLogging.Value)
            Plugin.Logger.LogInfo($"[HungToDry] {p.playerUsername}#{p.playerClientId} is no longer spared ({(p.isPlayerDead ? "dead" : $"freed {GraceSeconds:0} s ago")})");
        return false;
    }

    /// <summary>
    /// Refreshes the grace window for every living, controlled player
    /// Hung to Dry reports as wrapped. In the ship the records are cleared.
    /// </summary>
    public static void Tick(StartOfRound sor)
    {
        if (!resolved) Resolve();
        if (isWrapped == null) return;
        // Nobody is ever wrapped in the ship.
        if (sor.inShipPhase) { if (lastWrapped.Count > 0) lastWrapped.Clear(); return; }
        // Spared is called only for its side effect of refreshing stamps; its result is ignored.
        foreach (var p in sor.allPlayerScripts)
            if (p != null && p.isPlayerControlled && !p.isPlayerDead) Spared(p);
    }

    private static void Resolve()
    {
        resolved = true;
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info == null) return;
            var asm = info.Instance != null ? info.Instance.GetType().Assembly : null;
            var api = asm?.GetType("HungToDry.HungToDryAPI", throwOnError: false);
            // Only a public type with a public static IsWrapped taking exactly one
            // PlayerControllerB matches; a non-bool return is rejected below.
            var m = api != null && api.IsPublic
                ? api.GetMethod("IsWrapped", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(PlayerControllerB) }, null)
                : null;
            if (m == null || m.ReturnType != typeof(bool))
            {
                Plugin.Logger.LogInfo(
                    $"[HungToDry] Hung to Dry {info.Metadata?.Version} is installed but has no public "
                    + "HungToDryAPI.IsWrapped (needs 1.19.0 or newer): no compatibility, creatures "
                    + "treat wrapped players like anyone else.");
                return;
            }
            // A bound delegate avoids reflective invocation on every check.
            isWrapped = (Func<PlayerControllerB, bool>)Delegate.CreateDelegate(
                typeof(Func<PlayerControllerB, bool>), m);
            Plugin.Logger.LogInfo(
                $"[HungToDry] Hung to Dry {info.Metadata?.Version} found: creatures leave wrapped "
                + $"players alone, and for {GraceSeconds:0} s after they are cut down.");
        }
        catch (Exception e)
        {
            // Failing to resolve must not throw into unrelated mods.
            isWrapped = null;
            Plugin.Logger.LogWarning(
                "[HungToDry] could not set up compatibility (" + e.GetType().Name + ": " + e.Message
                + "); creatures behave as without it.");
        }
    }
}
