/*
 * Turns a monster kill into a short cause-of-death sentence and shows it in two places. Kind
 * classifies a kill from its cause, whether a body spawned and the body's velocity, and KindId and
 * KindName convert that kind to and from an index into KindNames. On the dying client,
 * PickIfKilled draws a random variant index, or returns -1 to skip. Apply then resolves the tag,
 * kind and variant through Line, puts the line at the top of that player's notes, and starts a
 * coroutine on a lazily created Runner to label the body. Two static dictionaries keyed by player
 * client id hold the last report time and the note currently inserted.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TrueTerrorInside;

//  Tells dead (and spectating) players what killed them. When the local player is the one that died,
// this client picks one line from its monster's pool and passes the chosen variant on. Applying it
// writes that line into the end-of-round notes and, once the body exists, onto the dead body's scan
// node. Everybody resolves the same variant, so all players see the same line.
public static class TTIDeathCause
{
    //  tag -> kind -> variants.
    private static readonly Dictionary<string, Dictionary<string, string[]>> Lines = new()
    {
        ["Pianist"] = new()
        {
            ["charge"] = new[]
            {
                "Run down by a screaming Pianist.",
                "Head swapped for a piano key.",
                "Caught the Pianist's last crescendo.",
            },
        },
        ["Wick"] = new()
        {
            ["wrap"] = new[]
            {
                "Wrapped up in a Wick's wings.",
                "Their light went out inside the wings.",
                "Kept their flashlight on for a Wick.",
                "Crushed in a Wick's wings.",
            },
        },
        ["Caregiver"] = new()
        {
            ["hug"] = new[]
            {
                "Hugged to pieces by a Caregiver.",
                "Burst in a Caregiver's embrace.",
                "Comforted to death.",
            },
        },
        ["Grinner"] = new()
        {
            ["swallow"] = new[]
            {
                "Swallowed whole by a Grinner.",
                "Went down a Grinner's throat.",
            },
            ["slam"] = new[]
            {
                "Flattened by a Grinner's slam.",
                "Pounded into the floor by a Grinner.",
            },
            ["charge"] = new[]
            {
                "Trampled by a charging Grinner.",
                "Mowed down by a Grinner's charge.",
            },
        },
        ["GutterWisp"] = new()
        {
            ["shred"] = new[]
            {
                "Took the bait. Clawed apart at a vent.",
                "Shredded by a Gutter Wisp.",
                "Too weak to drag, so it shredded them.",
            },
            ["drain"] = new[]
            {
                "Soul drained in the vents.",
            },
        },
        ["Pratfall"] = new()
        {
            ["eyes"] = new[]
            {
                "Took a pratfall. The needle took the brain.",
                "The punchline went in through the second eye.",
                "Pratfall laughed between the eye and the brain.",
            },
            ["rush"] = new[]
            {
                "Skewered by a charging Pratfall.",
                "Pratfall came running, needle first.",
            },
            ["egg"] = new[]
            {
                "Blown up by one of Pratfall's pranks.",
            },
        },
    };

    //  Kind ids, so a kill kind can travel as a number.
    private static readonly string[] KindNames =
    {
        "charge", "wrap", "hug", "swallow", "slam", "shred", "drain", "eyes", "rush", "egg",
    };

    //  Which way a monster killed, from the cause of death, whether a body spawned and how it flew.
    public static string Kind(string tag, CauseOfDeath cause, bool spawnBody, Vector3 bodyVelocity) => tag switch
    {
        "Pianist" => "charge",
        "Wick" => "wrap",
        "Caregiver" => "hug",
        "Grinner" when cause != CauseOfDeath.Crushing => "charge",
        "Grinner" when spawnBody => "slam",
        "Grinner" => "swallow",
        "GutterWisp" => cause == CauseOfDeath.Suffocation ? "drain" : "shred",
        "Pratfall" when cause == CauseOfDeath.Blast => "egg",
        "Pratfall" when bodyVelocity.y > 1f => "rush",
        "Pratfall" => "eyes",
        _ => "",
    };

    /// <summary>
    /// Returns -1 for any kind not in KindNames, including the empty string that Kind gives for an
    /// unknown tag. KindName maps such out-of-range ids back to "".
    /// </summary>
    public static int KindId(string kind) => System.Array.IndexOf(KindNames, kind);
    public static string KindName(int id) => id < 0 || id >= KindNames.Length ? "" : KindNames[id];

    //  The variants for a monster's kill kind; an unknown kind falls back to the monster's first pool.
    private static string[] Variants(string tag, string kind)
    {
        // An unknown tag yields null, which makes Line return null and Apply skip the report.
        if (!Lines.TryGetValue(tag, out var kinds)) return null;
        // A kind the tag lacks, such as "slam" for Pianist, falls back to whichever pool the tag's
        // dictionary enumerates first rather than failing.
        return kinds.TryGetValue(kind, out var v) ? v : FirstKind(kinds);
    }

    private static string[] FirstKind(Dictionary<string, string[]> kinds)
    {
        foreach (var v in kinds.Values) return v;
        return null;
    }

    //  The line a given variant resolves to, the same on every client.
    public static string Line(string tag, string kind, int variant)
    {
        var pool = Variants(tag, kind);
        // Mathf.Abs plus modulo keeps any non-negative variant in range, so an out-of-range index
        // still resolves. For example, variant 5 on the three Caregiver lines gives 5 % 3 = 2,
        // which is "Comforted to death.".
        return pool == null || pool.Length == 0 ? null : pool[Mathf.Abs(variant) % pool.Length];
    }

    //  When each player last reported a death, so a death is only reported once.
    private static readonly Dictionary<int, float> reportedAt = new();

    //  The line each dead player's notes carry, so re-reporting replaces it instead of stacking.
    private static readonly Dictionary<int, string> noteOf = new();

    public static int PickIfKilled(PlayerControllerB p, string tag, string kind)
    {
        // A variant is picked only for the local player's own controller, and only once it is
        // dead. Every other case returns -1 to mean there is nothing to report.
        if (p == null || GameNetworkManager.Instance?.localPlayerController != p || !p.isPlayerDead) return -1;
        var id = (int)p.playerClientId;
        // A second report for the same client id within 60 real-time seconds is dropped. For
        // example, a report at 100s blocks one at 130s, but one at 161s goes through.
        // realtimeSinceStartup ignores time scale.
        if (reportedAt.TryGetValue(id, out var t) && Time.realtimeSinceStartup - t < 60f) return -1;

        // The timestamp is stored before the pool lookup, so even a tag with no lines blocks
        // re-reports for the whole window.
        reportedAt[id] = Time.realtimeSinceStartup;
        var pool = Variants(tag, kind);
        // The integer overload of Random.Range excludes its upper bound, so v runs from 0 to
        // Length-1. With no pool it falls back to 0, which Apply later skips because Line returns
        // null.
        var v = pool == null || pool.Length == 0 ? 0 : Random.Range(0, pool.Length);
        Log($"this client was killed by {tag} ({kind}); variant {v}: \"{Line(tag, kind, v)}\" -> sending to everyone");
        return v;
    }

    //  Put the line into the notes, then paint it onto the body's scan node once the body exists.
    public static void Apply(int playerId, string tag, string kind, int variant)
    {
        var line = Line(tag, kind, variant);
        var round = StartOfRound.Instance;
        // playerId indexes allPlayerScripts directly, so it must be a client id within that array.
        // Any failed check logs and returns before the notes or the body are touched.
        if (line == null || round == null || round.allPlayerScripts == null ||
            playerId < 0 || playerId >= round.allPlayerScripts.Length)
        { Log($"Apply skipped (player {playerId}, {tag}/{kind}, line {(line == null ? "none" : "ok")})"); return; }

        var p = round.allPlayerScripts[playerId];

        //  The end-of-round notes list the same sentence. Insert it at the top (not Add to the bottom)
        // so it shows before the other notes, and remember the exact line so a second report replaces it
        // rather than stacking up duplicates.
        if (round.gameStats != null && round.gameStats.allPlayerStats != null && playerId < round.gameStats.allPlayerStats.Length)
        {
            var notes = round.gameStats.allPlayerStats[playerId].playerNotes;
            if (noteOf.TryGetValue(playerId, out var old)) notes.Remove(old);
            notes.Insert(0, line);
            noteOf[playerId] = line;
        }
        Log($"{p.playerUsername} (player {playerId}): cause of death \"{line}\" ({tag}/{kind}); added to the end-of-round notes, waiting for the body's scan node");
        // The "Cause of death: " prefix is added only here, so the notes carry the bare line while
        // the scan label carries the prefixed one. The coroutine runs on the persistent Runner,
        // not on a scene object.
        Runner.Get().StartCoroutine(SetScanText(p, "Cause of death: " + line));
    }

    private static IEnumerator SetScanText(PlayerControllerB p, string text)
    {
        // Polls once per frame for up to 6 seconds of scaled game time until the player is dead
        // and has a body. Kills that spawn no body simply run out the timer.
        var until = Time.time + 6f;
        while (Time.time < until && (p == null || !p.isPlayerDead || p.deadBody == null)) yield return null;
        // After the wait, only a missing player or a missing body ends the coroutine. A body that
        // exists is labelled even if isPlayerDead never became true.
        if (p == null || p.deadBody == null) { Log("no body to label (none spawned, e.g. Caregiver hug / Grinner swallow): notes only"); yield break; }
        yield return null; // wait one more frame before looking for the scan node
        // Takes the first ScanNodeProperties found on the body or its children. Only its subText
        // changes, so the existing header stays.
        var scan = p.deadBody.GetComponentInChildren<ScanNodeProperties>();
        if (scan == null) { Log(p.playerUsername + "'s body has no scan node"); yield break; }
        scan.subText = text;
        Log(p.playerUsername + "'s body scan now reads \"" + scan.headerText + "\" / \"" + text + "\"");
    }

    /// <summary>
    /// The DebugLogging config entry is read on every call, so messages follow its current value.
    /// </summary>
    private static void Log(string msg) { if (Plugin.Cfg.DebugLogging.Value) Plugin.Logger.LogInfo("[DeathCause] " + msg); }

    //  A hidden host that survives scene loads and runs the scan-label coroutines.
    private class Runner : MonoBehaviour
    {
        private static Runner inst;
        public static Runner Get()
        {
            // Unity's overloaded null check also treats a destroyed Runner as null, so a destroyed
            // host is recreated on the next Get.
            if (inst != null) return inst;
            var go = new GameObject("TTI_DeathCause");
            Object.DontDestroyOnLoad(go);
            // HideAndDontSave keeps the host out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad above keeps it alive across scene changes.
            go.hideFlags = HideFlags.HideAndDontSave;
            inst = go.AddComponent<Runner>();
            return inst;
        }
    }
}
