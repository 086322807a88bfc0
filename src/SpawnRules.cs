/*
 * Computes per-moon spawn weights for the mod's creatures and, on the server while the ship is
 * landed, rewrites the live rarity of their entries on the current level. Rarities turns a config
 * line into weights per moon type over the defaults table, and Curve gives a time-of-day
 * multiplier built from straight segments. Update records each entry's baseline the first time it
 * sees it, then sets it to zero or back to that baseline on each tick. Restore must run on leaving
 * or switching moon so baselines are written back before the cache is cleared. The Rend guarantee
 * runs at the end of every tick.
 */
using System.Collections.Generic;
using BepInEx;
using LethalLib.Modules;
using static LethalLib.Modules.Levels;
using Unity.Netcode;
using UnityEngine;

namespace TrueTerrorInside
{
    // The per-moon, time-of-day spawn rules. A creature's weight on a moon comes from the defaults
    // below, overridden per moon by a "Moon=weight,Moon=weight" config line.
    //
    // While the ship is landed, each Update (every half second) adjusts the rarity of the TTI
    // entries on the current level: caps (MaxAtOnce), the once-per-day creatures and the Grinner's
    // morning hold all set it to zero, otherwise the recorded baseline applies.
    public class SpawnRules : MonoBehaviour
    {
        // Moons in table order; the columns of Defaults follow this order.
        public static readonly string[] Moons =
            {"Experimentation", "Assurance", "Vow", "Offense", "March", "Adamance", "Rend", "Dine", "Titan", "Artifice", "Embrion", "Modded"};

        /// <summary>
        /// Keys must match the Moons entries exactly, because Rarities looks up each Moons name
        /// here. The default comparer is case-sensitive, so "rend" in a config line is ignored with
        /// a warning.
        /// </summary>
        static readonly Dictionary<string, LevelTypes> MoonType = new Dictionary<string, LevelTypes>
        {
            {"Experimentation", LevelTypes.ExperimentationLevel}, {"Assurance", LevelTypes.AssuranceLevel},
            {"Vow", LevelTypes.VowLevel}, {"Offense", LevelTypes.OffenseLevel}, {"March", LevelTypes.MarchLevel},
            {"Adamance", LevelTypes.AdamanceLevel}, {"Rend", LevelTypes.RendLevel}, {"Dine", LevelTypes.DineLevel},
            {"Titan", LevelTypes.TitanLevel}, {"Artifice", LevelTypes.ArtificeLevel},
            {"Embrion", LevelTypes.EmbrionLevel}, {"Modded", LevelTypes.Modded}
        };

        // The default weights per creature and moon.
        public static readonly Dictionary<string, int[]> Defaults = new Dictionary<string, int[]>
        {
            //                               Exp As Vo Of Ma Ad Re Di Ti Ar Em Mo
            {"Pianist",   new[] {15, 15, 15, 25, 25, 25, 300, 30, 30, 35, 35, 25}},
            {"Wick",      new[] {20, 20, 70, 25, 70, 70,  25, 25, 25, 30, 30, 25}},
            {"Caregiver", new[] {10, 10, 10, 20, 20, 20,  30, 30, 30, 30, 30, 20}},
            {"Grinner",   new[] {10, 10,  4,  4,  4,  4,  39, 39, 39, 52, 52, 20}},
            {"GutterWisp",new[] {10, 10, 10, 10, 10, 10,  20, 20, 20, 10, 10, 10}},
            {"Pratfall",  new[] {20, 20, 20, 20, 20, 20,  20, 20, 20, 20, 20, 20}}
        };

        // Grinner arrives at 11:30 AM and is at full chance by 3:30 PM (local planet time).
        const float GrinnerFrom = 11.5f, GrinnerFull = 15.5f;

        /// <summary>
        /// For Pratfall this yields "Experimentation=20,Assurance=20,...,Modded=20". An unknown
        /// creature name throws from the dictionary lookup.
        /// </summary>
        public static string DefaultString(string creature)
        {
            var w = Defaults[creature];
            var parts = new List<string>();
            for (int i = 0; i < Moons.Length; i++) parts.Add(Moons[i] + "=" + w[i]);
            return string.Join(",", parts);
        }

        // Pianist guarantee on Rend: at this hour, if one hasn't spawned today, one spawns at a
        // free vent in the facility.
        const float RendGuaranteeHour = 10f;

        SelectableLevel level;
        bool grinnerGated = false;     // last applied gate state, to log transitions
        /// <summary>
        /// Set once the Rend check has been settled for the current landing, so it never spawns
        /// twice.
        /// </summary>
        bool rendDone = false;
        /// <summary>
        /// Countdown in seconds until the next full rule pass.
        /// </summary>
        float tick = 0f;

        /// <summary>
        /// Maps a clock hour onto the curve's 0..1 day over 18 hours: 11.5 gives 5.5/18 ≈ 0.306, 12
        /// gives 0.333 and 15.5 gives 0.528.
        /// </summary>
        static float T(float hour) => (hour - 6f) / 18f;

        // Parses a "moon=weight,moon=weight" config line over the defaults; moons not mentioned
        // keep their default. Unknown names are logged. The result: moon type -> weight.
        public static Dictionary<LevelTypes, int> Rarities(string creature, string configured)
        {
            Dictionary<LevelTypes, int> rarities = new Dictionary<LevelTypes, int>();
            int[] defaults = Defaults[creature];
            // Every moon is seeded with its default first, which is how unmentioned moons keep
            // theirs.
            for (int i = 0; i < Moons.Length; i++) rarities[MoonType[Moons[i]]] = defaults[i];
            // A null line becomes empty, and its single empty part is skipped below.
            foreach (var part in (configured ?? "").Split(','))
            {
                var kv = part.Split('=');
                // Parts without exactly one '=' are skipped silently, such as "Rend" or
                // "Rend=1=2".
                if (kv.Length != 2) continue;
                string moon = kv[0].Trim();
                if (!MoonType.TryGetValue(moon, out LevelTypes type) || !int.TryParse(kv[1].Trim(), out int w))
                {
                    // Unknown moons and non-numeric weights warn, for example "Rend=abc". An empty
                    // name, as in "=5", is dropped silently.
                    if (moon.Length > 0) Plugin.Logger.LogWarning($"[Spawn] {creature}: ignored '{part.Trim()}' in SpawnWeightsPerMoon");
                    continue;
                }
                // Negative weights clamp to 0, and a later entry for the same moon overwrites an
                // earlier one.
                rarities[type] = Mathf.Max(0, w);
            }
            return rarities;
        }

        // The weight curve of a creature over the day (0 = 6 AM, 1 = midnight):
        //  - Grinner: none before 11:30 AM, full chance from 3:30 PM (linear between)
        public static AnimationCurve Curve(string creature)
        {
            switch (creature)
            {
                case "Grinner":
                    // Zero until 0.0005 of the day (about 32 game seconds) before 11:30, then a
                    // step to 0.1, rising linearly to 1. At 1:30 PM (t ≈ 0.417, halfway between
                    // the two times) the weight is 0.55.
                    return Linear((0f, 0f), (T(GrinnerFrom) - 0.0005f, 0f), (T(GrinnerFrom), 0.1f), (T(GrinnerFull), 1f), (1f, 1f));
                case "Wick":
                    // Most likely of all at 12:00 PM noon.
                    return Linear((0f, 0.7f), (T(12f), 1f), (1f, 0.8f));
                case "Caregiver":
                    // Gets likelier as the day goes.
                    return Linear((0f, 0.4f), (1f, 1f));
                default:
                    return Linear((0f, 1f), (1f, 1f));
            }
        }

        /// <summary>
        /// Each tangent is set to the slope of its neighbouring segment so the curve's Hermite
        /// interpolation draws straight lines. End keys get 0 on their outer side. The 0.00001
        /// floor avoids dividing by zero when two points share a time.
        /// </summary>
        static AnimationCurve Linear(params (float t, float w)[] pts)
        {
            var keys = new Keyframe[pts.Length];
            for (int i = 0; i < pts.Length; i++) keys[i] = new Keyframe(pts[i].t, pts[i].w);
            var c = new AnimationCurve(keys);
            for (int i = 0; i < keys.Length; i++)
            {
                float inTan = i > 0 ? (pts[i].w - pts[i - 1].w) / Mathf.Max(0.00001f, pts[i].t - pts[i - 1].t) : 0f;
                float outTan = i + 1 < pts.Length ? (pts[i + 1].w - pts[i].w) / Mathf.Max(0.00001f, pts[i + 1].t - pts[i].t) : 0f;
                // Keyframe is a struct and keys returns a copy, so the edited key must be written
                // back with MoveKey.
                var k = c.keys[i]; k.inTangent = inTan; k.outTangent = outTan; c.MoveKey(i, k);
            }
            return c;
        }

        /// <summary>
        /// A type counts as the mod's only if it appears among Plugin.Types values.
        /// </summary>
        bool IsTTI(EnemyType t) => t != null && Plugin.Types.ContainsValue(t);

        void Update()
        {
            // This runs every frame, ahead of the half-second throttle.
            TTIPresence.Tick();
            tick -= Time.deltaTime;
            if (tick > 0f) return;
            tick = 0.5f;

            var rm = RoundManager.Instance;
            var s = StartOfRound.Instance;
            // Clients, and any moment outside a completed landing, count as not landed, so only
            // the server changes weights.
            bool landed = rm != null && s != null && rm.IsServer && rm.currentLevel != null && !s.inShipPhase && s.shipHasLanded;
            if (!landed)
            {
                // Restore clears level, so this fires once per departure.
                if (level != null) Restore("ship left");
                return;
            }
            if (level != rm.currentLevel)
            {
                // The old moon's baselines are restored before switching, and the per-day flags
                // rearm.
                Restore("new moon");
                level = rm.currentLevel;
                capped.Clear();
                grinnerGated = false;
                rendDone = false;
                Plugin.Logger.LogInfo($"[Spawn] Landed on {level.PlanetName}: TTI weights here {Describe(level)}; at once: {CapsText()}");
            }

            // normalizedTimeOfDay 0 is 6 AM, 0.5 is 3 PM and 1 is midnight (hour 24).
            float hour = 6f + TimeOfDay.Instance.normalizedTimeOfDay * 18f;

            // Grinner gate state change, mostly for the log.
            bool gated = hour < GrinnerFrom;
            if (gated != grinnerGated)
            {
                grinnerGated = gated;
                Plugin.Logger.LogInfo($"[Spawn] Grinner {(gated ? "held back until 11:30 AM" : "can spawn now (11:30 AM), full chance at 3:30 PM")} ({Clock(hour)})");
            }

            var counts = CountInside(rm);
            foreach (var entry in level.Enemies)
            {
                if (!IsTTI(entry.enemyType)) continue;
                // The baseline is taken once per entry per landing, before any zeroing, so later
                // ticks can always return to it.
                if (!baseRarity.ContainsKey(entry)) baseRarity[entry] = entry.rarity;
                string name = entry.enemyType.enemyName;
                int cap = Plugin.MaxAtOnce(name);
                int n = counts.TryGetValue(name, out int c) ? c : 0;
                // A cap of 0 or less means no limit. With cap 2, two living or vent-waiting ones
                // make it capped.
                bool atCap = cap > 0 && n >= cap;
                // Membership in capped tracks the last logged state, so each change is logged only
                // once.
                if (atCap != capped.Contains(name))
                {
                    if (atCap) capped.Add(name); else capped.Remove(name);
                    Plugin.Logger.LogInfo($"[Spawn] {name}: {(atCap ? "at its cap" : "below its cap again")} ({n}/{cap} inside) at {Clock(hour)}");
                }
                // GutterWisp and Pratfall spawn at most once per day.
                bool sabotaged = (name == "GutterWisp" || name == "Pratfall") && entry.enemyType.numberSpawned >= 1;
                bool none = atCap || sabotaged || (gated && name == "Grinner");
                // Weights drop to zero rather than being removed, so restoring the baseline
                // reopens spawning.
                entry.rarity = none ? 0 : baseRarity[entry];
            }
            RendGuarantee(rm, hour, capped.Contains("Pianist"));
        }

        // Living TTI enemies plus those still waiting in an occupied vent.
        Dictionary<string, int> CountInside(RoundManager rm)
        {
            // Names are counted by enemyName, so each cap applies per creature.
            var n = new Dictionary<string, int>();
            void Add(string k) { n[k] = n.TryGetValue(k, out int v) ? v + 1 : 1; }
            foreach (var e in rm.SpawnedEnemies)
                if (e != null && !e.isEnemyDead && IsTTI(e.enemyType)) Add(e.enemyType.enemyName);
            // Occupied vents hold spawns still on their way in, and counting them stops the cap
            // from being overshot by queued spawns.
            if (rm.allEnemyVents != null)
                foreach (var v in rm.allEnemyVents)
                    if (v != null && v.occupied && IsTTI(v.enemyType)) Add(v.enemyType.enemyName);
            return n;
        }

        static string CapsText()
        {
            var l = new List<string>();
            foreach (var name in Defaults.Keys)
            {
                int c = Plugin.MaxAtOnce(name);
                l.Add(name + " " + (c > 0 ? c.ToString() : "no limit"));
            }
            return string.Join(", ", l);
        }

        // Rend's one-per-day guarantee: if the clock passes 10 AM and no Pianist has appeared,
        // one is dropped at a free vent somewhere in the facility. The flag rearms on the next landing.
        void RendGuarantee(RoundManager rm, float hour, bool pianistCap)
        {
            if (Plugin.Cfg.DebugNoNaturalSpawns.Value) return;   // guarantees are natural spawning, so they're off in debug mode
            // The moon check is a substring match on the planet name.
            if (rendDone || hour < RendGuaranteeHour || level == null || !level.PlanetName.Contains("Rend")) return;
            var pianist = Plugin.PianistType;
            // With no Pianist type or the creature disabled, the check is settled for this
            // landing.
            if (pianist == null || !Plugin.Cfg.PianistEnabled.Value) { rendDone = true; return; }
            if (pianist.numberSpawned > 0)
            {
                rendDone = true;
                Plugin.Logger.LogInfo("[Spawn] Rend: a Pianist already spawned today, no guarantee needed");
                return;
            }
            // At the cap, the guarantee waits.
            if (pianistCap) return;
            var vents = rm.allEnemyVents;
            // Missing vents leave rendDone unset, so the check runs again next tick.
            if (vents == null || vents.Length == 0) return;
            var free = new List<EnemyVent>();
            foreach (var v in vents) if (v != null && !v.occupied) free.Add(v);
            if (free.Count == 0) return;   // every vent busy right now; retry next tick
            // The int overload of Random.Range excludes its maximum, so any free vent can be
            // picked.
            var vent = free[Random.Range(0, free.Count)];
            // Without a floor node the vent's own position is used with a yaw of 0.
            Vector3 pos = vent.floorNode != null ? vent.floorNode.position : vent.transform.position;
            rm.SpawnEnemyGameObject(pos, vent.floorNode != null ? vent.floorNode.eulerAngles.y : 0f, -1, pianist);
            // The spawn is recorded on the type's daily tally.
            pianist.numberSpawned++;
            rendDone = true;
            Plugin.Logger.LogInfo($"[Spawn] Rend guarantee: no Pianist by {Clock(hour)}, spawned one at vent {pos}");
        }

        // Puts every weight back to its recorded baseline.
        void Restore(string why)
        {
            if (baseRarity.Count > 0)
            {
                // Null keys are skipped so one stale entry cannot stop the others from being
                // restored.
                foreach (var kv in baseRarity) if ((object)kv.Key != null) kv.Key.rarity = kv.Value;
                Plugin.Logger.LogInfo($"[Spawn] weights restored ({why})");
            }
            // Clearing the cache and level makes the next landing record fresh baselines.
            baseRarity.Clear();
            level = null;
        }

        string Describe(SelectableLevel l)
        {
            var parts = new List<string>();
            foreach (var e in l.Enemies)
                if (IsTTI(e.enemyType)) parts.Add($"{e.enemyType.enemyName} {(baseRarity.TryGetValue(e, out int b) ? b : e.rarity)}");
            return parts.Count > 0 ? string.Join(", ", parts) : "none";
        }

        static string Clock(float hour)
        {
            // Minutes are floored: 13.75 becomes 1:45 PM, 12 becomes 12:00 PM and 24 becomes 12:00
            // AM.
            int h = Mathf.FloorToInt(hour), m = Mathf.FloorToInt((hour - h) * 60f);
            int h12 = h % 12 == 0 ? 12 : h % 12;
            string ap = h < 12 || h == 24 ? "AM" : "PM";
            return $"{h12}:{m:00} {ap}";
        }

        // Baseline weight per entry, recorded the first time the entry is seen on the current moon.
        readonly Dictionary<SpawnableEnemyWithRarity, int> baseRarity = new Dictionary<SpawnableEnemyWithRarity, int>();
        /// <summary>
        /// Names currently at their cap. It feeds the transition log and the Pianist wait, and is
        /// cleared on each new moon.
        /// </summary>
        readonly HashSet<string> capped = new HashSet<string>();
    }
}
