/*
 * Holds the editable look of a ghostly aura as plain serializable data, along with a set of
 * built-in looks. AuraLook groups one section per part: a BodyLook for the model's material, seven
 * ParticleLook slots, and a FogLook, LightLook, FlickerLook and LodLook. AuraLabFile wraps an
 * array of such looks, the name of the active one and a help text. Colours and vectors are stored
 * as text, and AuraParse turns them into Unity Color and Vector3 values, falling back to a value
 * the caller supplies. AuraPresets builds each built-in look as new objects on every call, so a
 * caller can change one look without touching another.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TrueTerrorInside
{
    // ---------- the settings file ----------

    [Serializable]
    public class AuraLook
    {
        /// <summary>
        /// Each section field below starts with its own new instance, so a look built in code that
        /// sets only some sections still holds default objects, not null, in the others. The
        /// default of AuraLabFile.active, "current", is the name of the first look in
        /// AuraPresets.All.
        /// </summary>
        public string name = "unnamed";
        public string note = "";
        public BodyLook body = new();
        public ParticleLook mist = new();
        public ParticleLook wisps = new();
        public ParticleLook trail = new();
        public ParticleLook tether = new();
        public ParticleLook burst = new();
        public ParticleLook smoke = new();
        public ParticleLook streaks = new();
        public FogLook fog = new();
        public LightLook light = new();
        public FlickerLook flicker = new();
        public LodLook lod = new();
    }

    /// <summary>
    /// The knobs split by mode. litTint, emission, emissionStrength and cut act on the lit
    /// material, and the rest feed the ghost pass. A default BodyLook is lit, with a white tint, no
    /// glow and no cut.
    /// </summary>
    [Serializable]
    public class BodyLook
    {
        // lit   = the model's own HDRP/Lit material
        // overlay = lit + a ghost pass on top (rim, darkening)
        // ghost = the ghost material only (transparent)
        [Tooltip("lit = the model's own HDRP/Lit material; overlay = lit + a ghost pass on top (rim, darkening); ghost = the ghost material only (transparent)")]
        public string mode = "lit";

        // lit-mode knobs (work on the body's own material, not the ghost one)
        public string litTint = "#FFFFFF";   // multiplies the body's own base colour
        /// <summary>
        /// A blank string makes AuraParse.Col return its fallback, so both "" and whitespace reach
        /// the caller's fallback colour.
        /// </summary>
        public string emission = "";         // glow colour; "" = none
        public float emissionStrength = 0f;
        public float cut = 0f;               // cut the tail away, 0..1

        // ghost-mode knobs
        public string blend = "alpha";       // alpha | additive | premultiplied
        /// <summary>
        /// Read as #RRGGBBAA: the alpha byte E6 is 230/255, about 0.9 opacity.
        /// </summary>
        public string color = "#05070DE6";
        public float texture = 0.3f;         // 0 = flat silhouette, 1 = full detail texture
        public string rimColor = "#6F9BFF";
        public float rimPower = 3f;
        public float rimIntensity = 0f;
        public float edgeFade = 0f;
        /// <summary>
        /// Both ends default to 0. The presets that fade set fadeEnd above fadeStart, for example
        /// 0.05 to 0.75 in cold-spectre.
        /// </summary>
        public float fadeStart = 0f;         // local Y where the body starts to dissolve
        public float fadeEnd = 0f;
        public bool fadeInvert = false;      // true = dissolve the top of the model instead of the bottom
        public float fadeNoise = 0.3f;       // how ragged the dissolve edge is
        public float fadeRadius = 0f;        // 0 = vertical fade only
        public float fadeRadiusSoft = 0.12f;
        public float dissolve = 0f;          // extra noise dissolve of the lower part
        public float dissolveScale = 3f;
        public float dissolveSpeed = 0.3f;
        public float dissolveSoft = 0.15f;
        public float rimFadeStart = 25f;     // the rim glow only appears within this range of the camera (m)...
        public float rimFadeEnd = 40f;       // ...and is gone by this distance
        public float shimmer = 0f;           // 0..1: heat-haze wobble of what is seen through the body
        public float shimmerScale = 6f;
        public float reveal = 0f;            // extra opacity from the player's own light on the body
    }

    [Serializable]
    public class ParticleLook
    {
        /// <summary>
        /// Because keep defaults to true, a ParticleLook that sets only keep matches the bundle, as
        /// AuraPresets.Keep does. A look that overrides a system must set keep = false, and the
        /// remaining fields then describe that system.
        /// </summary>
        public bool keep = true;             // true = leave the bundle's own settings of this system
        public bool on = true;
        public string material = "smoke";    // smoke | streak
        public string blend = "alpha";       // alpha | additive | premultiplied (like the ghost's blend knob)
        public string color = "#05070DD0";
        public float sizeMin = 0.5f;
        public float sizeMax = 1f;
        public float lifeMin = 1.5f;
        public float lifeMax = 2.5f;
        /// <summary>
        /// Every burst slot in the presets sets rate 0 and leaves ratePerMetre at 0, so those slots
        /// have no steady emission from either knob.
        /// </summary>
        public float rate = 10f;             // particles per second (flat rate, 0 = off)
        public float ratePerMetre = 0f;      // extra particles per metre the target moved (0 = off)
        /// <summary>
        /// The number alive settles near rate times life. For example, low-shroud's mist runs 110
        /// per second with up to 2.2 s of life, about 242 alive, just under its max of 260.
        /// </summary>
        public int max = 60;
        public float speedMin = 0f;          // start speed: random between min and max
        public float speedMax = 0.1f;
        public float rise = 0.1f;            // start speed added vertically
        public float noise = 0.5f;           // how much the particles wander while alive
        /// <summary>
        /// Here -1 is the marker for keeping the bundle's value for height, radius and stretchY, so
        /// that exact value cannot serve as a real setting.
        /// </summary>
        public float height = -1f;           // spawn at this local Y (-1 = keep)
        public float radius = -1f;           // spawn this far sideways in local space (-1 = keep)
        public float stretchY = -1f;         // vertical stretch of each particle (-1 = keep, 1 = round)
        /// <summary>
        /// The only values used here are "tail" and the empty string.
        /// </summary>
        public string follow = "";           // tail | "" (world space)
        public float soft = 0.4f;            // fade out against the level geometry behind (0 = hard disc)
        public float nearStart = 0.3f;       // camera fade-in: nothing closer than nearStart m, full at nearEnd
        public float nearEnd = 1.2f;
        public float erode = 0f;
        public float reveal = 0f;            // let the player's own light reveal them (stronger = earlier)
        public float stretch = 0f;           // streaks: stretch along the motion
        public float density = 1.8f;         // mist/smoke: density of every particle
    }

    [Serializable]
    public class FogLook
    {
        public bool keep = true;
        public bool on = true;
        public string color = "#0D1224";
        /// <summary>
        /// For comparison, low-shroud uses 0.25 and fog-only uses 0.3, both heavier than the 0.6
        /// default.
        /// </summary>
        public float meanFreePath = 0.6f;    // how far it looks through; smaller = heavier fog
        /// <summary>
        /// Uses the comma form that AuraParse.Vec reads. Any text without exactly three numbers
        /// makes Vec return its fallback instead of a partial size.
        /// </summary>
        public string size = "2,1.9,2";      // box width, height, depth (metres)
        public float height = 0.4f;          // center lifted this far above the target's centre line
        /// <summary>
        /// Same three-number form as size. Presets that leave it unset, such as black-void, keep
        /// this default.
        /// </summary>
        public string scroll = "0.03,0.12,0.02";
    }

    [Serializable]
    public class LightLook
    {
        public bool keep = true;
        public bool on = true;
        public string color = "#0D1224";
        public float intensity = 1f;
        public float range = 5f;
    }

    [Serializable]
    public class FlickerLook
    {
        public float body = 0f;              // 0..1: extra body opacity lost during the cycle (0 = steady, 1 = flickers to gone)
        public float speed = 3f;             // flickers per second
        /// <summary>
        /// The presets use only these three values. A default FlickerLook is perlin with no body
        /// flicker, so it dims only the light.
        /// </summary>
        public string style = "perlin";      // perlin | strobe | off
        public float light = 0.15f;          // light intensity lost during the cycle
    }

    [Serializable]
    public class LodLook
    {
        /// <summary>
        /// By default the three distances rise from near to far to cull: 12, 35, 55.
        /// </summary>
        public float near = 12f;
        public float far = 35f;
        public float cull = 55f;
        public float minFraction = 0.3f;
        public float offscreenFraction = 0.15f;
    }

    [Serializable]
    public class AuraLabFile
    {
        public string help = "TrueTerrorInside aura lab (Debug builds). Edit and save: the game re-reads "
            + "this file about once a second and re-applies the current preset to every live aura. "
            + "PageDown / PageUp = next / previous preset, Home = display Wisp (Shift+Home = bring it in "
            + "front of you), End = auras off/on (cost check), Insert = lab HUD. Colours #RRGGBBAA, vectors "
            + "\"x,y,z\". keep=true = the bundle's own setting. A fresh copy of the defaults is written to "
            + "TTI-aura-lab.defaults.json at every launch.";
        /// <summary>
        /// Names the look to use. The default matches AuraPresets.Current, the first entry returned
        /// by All.
        /// </summary>
        public string active = "current";
        /// <summary>
        /// Starts as an empty array rather than null, so a new AuraLabFile can be iterated without
        /// a null check.
        /// </summary>
        public AuraLook[] presets = new AuraLook[0];
    }

    public static class AuraParse
    {
        /// <summary>
        /// Blank input returns the fallback at once. Otherwise the text is trimmed and given a
        /// leading # if it lacks one, so "05070DE6" and " #05070DE6 " parse alike.
        /// ColorUtility.TryParseHtmlString accepts forms such as #RGB, #RRGGBB and #RRGGBBAA, with
        /// alpha 1 when none is given, and anything it rejects also yields the fallback.
        /// </summary>
        public static Color Col(string s, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            s = s.Trim();
            // Because # is added to any text without one, a colour name such as "red" becomes
            // "#red", which fails to parse and returns the fallback.
            if (!s.StartsWith("#")) s = "#" + s;
            return ColorUtility.TryParseHtmlString(s, out Color c) ? c : fallback;
        }

        /// <summary>
        /// Splits on commas and needs exactly three parts. Each part is parsed with the invariant
        /// culture, so a dot is the decimal mark whatever the system locale is; "2,1.9,2" gives (2,
        /// 1.9, 2). A decimal comma such as "1,9,2,0" yields four parts and returns the fallback.
        /// </summary>
        public static Vector3 Vec(string s, Vector3 fallback)
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            var parts = s.Split(',');
            if (parts.Length != 3) return fallback;
            Vector3 v = default;
            for (int i = 0; i < 3; i++)
            {
                // One bad component returns the whole fallback, never a vector with some
                // components filled in.
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                    return fallback;
                // The Vector3 indexer maps 0, 1 and 2 to x, y and z.
                v[i] = f;
            }
            return v;
        }
    }

    // ---------- the built-in experiments ----------

    public static class AuraPresets
    {
        /// <summary>
        /// Off clears keep as well as on, so the slot is overridden and switched off rather than
        /// left to the bundle. Keep sets only keep, and its other fields stay at the class
        /// defaults.
        /// </summary>
        static ParticleLook Off() => new ParticleLook { keep = false, on = false };
        static ParticleLook Keep() => new ParticleLook { keep = true };

        /// <summary>
        /// Returns nine new looks on each call, in a fixed order that starts with current. Shipped
        /// is not a separate entry, because it is the low-shroud look, second in the list.
        /// </summary>
        public static AuraLook[] All() => new[]
        {
            Current(), LowShroud(), BlackVoid(), ColdSpectre(), Shimmer(), FlickerSilhouette(), SmokeWraith(), DrownedLantern(), FogOnly()
        };

        /// <summary>
        /// Every bundle-backed particle slot, the fog and the light are kept. Only smoke and
        /// streaks are switched off.
        /// </summary>
        static AuraLook Current() => new AuraLook
        {
            name = "current", note = "The old look (bundle values): 420-particle mist, wisps, trail, tether, fog box, 12 lm glow. Cost baseline.",
            body = new BodyLook { mode = "lit" },
            mist = Keep(), wisps = Keep(), trail = Keep(), tether = Keep(), burst = Keep(),
            smoke = Off(), streaks = Off(),
            fog = new FogLook { keep = true }, light = new LightLook { keep = true },
            flicker = new FlickerLook { style = "perlin", speed = 3f, body = 0f, light = 0.15f }
        };

        // the shipped look: the lit body with the tail cut away, a dark smoke shroud and a black fog box
        public static AuraLook Shipped() => LowShroud();

        /// <summary>
        /// Three smoke layers differ by where they spawn. Mist follows the tail. Smoke sits at
        /// height 0.45 with stretchY 1.8. The streaks slot uses the smoke material here and sits at
        /// 0.04 with stretchY 0.3, flattened to a floor pool. Because the mode is lit, cut 0.55 and
        /// the grey tint do the work, and the ghost knobs stay at their defaults.
        /// </summary>
        static AuraLook LowShroud() => new AuraLook
        {
            name = "low-shroud", note = "Lit body (black-void tint) with the tail cut away (body.cut); double smoke: tail cloud, body shroud, floor pool; black fog box.",
            body = new BodyLook { mode = "lit", litTint = "#B3B3B3", cut = 0.55f },
            mist = new ParticleLook { keep = false, material = "smoke", color = "#030409FF", sizeMin = 0.7f, sizeMax = 1.3f, lifeMin = 1.4f, lifeMax = 2.2f, rate = 110f, ratePerMetre = 4f, max = 260, speedMin = 0f, speedMax = 0.05f, rise = 0.06f, noise = 0.35f, radius = 0.35f, stretchY = 1.6f, follow = "tail", soft = 0.2f, erode = 0.2f, density = 3.5f },
            smoke = new ParticleLook { keep = false, material = "smoke", color = "#030409B0", sizeMin = 0.9f, sizeMax = 1.5f, lifeMin = 2f, lifeMax = 3f, rate = 45f, ratePerMetre = 2f, max = 140, speedMin = 0f, speedMax = 0.05f, rise = 0.1f, noise = 0.4f, height = 0.45f, radius = 0.6f, stretchY = 1.8f, soft = 0.3f, erode = 0.4f, density = 2f },
            streaks = new ParticleLook { keep = false, material = "smoke", color = "#020306F0", sizeMin = 0.8f, sizeMax = 1.4f, lifeMin = 2f, lifeMax = 3f, rate = 30f, ratePerMetre = 3f, max = 90, speedMin = 0f, speedMax = 0.04f, rise = 0.02f, noise = 0.3f, height = 0.04f, radius = 0.7f, stretchY = 0.3f, soft = 0.15f, erode = 0.3f, density = 3f },
            wisps = Off(), trail = Keep(), tether = Keep(), burst = Keep(),
            fog = new FogLook { keep = false, on = true, color = "#000000", meanFreePath = 0.25f, size = "1.8,2.0,1.8", height = 0.45f, scroll = "0.03,0.12,0.02" },
            light = new LightLook { keep = true },
            flicker = new FlickerLook { style = "perlin", speed = 3f, body = 0f, light = 0.15f }
        };

        /// <summary>
        /// Fields left unset keep the class defaults: fog.scroll stays 0.03,0.12,0.02 and
        /// smoke.density stays 1.8. The tether emits 0.5 per second with at most 2.8 s of life, so
        /// only one or two puffs (0.5 × 2.8 = 1.4) are alive, far under its max of 70.
        /// </summary>
        static AuraLook BlackVoid() => new AuraLook
        {
            name = "black-void", note = "Lit body darkened toward the tail by an overlay; ~50 soft black smoke puffs ride the tail; denser black fog box; no glow.",
            body = new BodyLook { mode = "overlay", litTint = "#B3B3B3", blend = "alpha", color = "#000000FF", texture = 0f, rimIntensity = 0f, fadeStart = 0.25f, fadeEnd = 1.1f, fadeInvert = true, fadeNoise = 0.5f, dissolveScale = 4f, dissolveSpeed = 0.4f },
            mist = Off(), wisps = Off(), trail = Off(), tether = new ParticleLook { keep = false, material = "smoke", color = "#000000B0", sizeMin = 0.35f, sizeMax = 0.6f, lifeMin = 1.8f, lifeMax = 2.8f, rate = 0.5f, max = 70, rise = 0.04f, soft = 0.3f, erode = 0.6f },
            burst = new ParticleLook { keep = false, material = "smoke", color = "#000000E0", sizeMin = 0.6f, sizeMax = 1.2f, lifeMin = 0.8f, lifeMax = 1.6f, rate = 0f, max = 50, speedMin = 1.5f, speedMax = 4f, rise = 0f, noise = 0.6f, soft = 0.5f, erode = 0.5f },
            smoke = new ParticleLook { keep = false, material = "smoke", color = "#010102F0", sizeMin = 0.45f, sizeMax = 0.85f, lifeMin = 1.4f, lifeMax = 2.2f, rate = 22f, ratePerMetre = 3f, max = 55, speedMin = 0f, speedMax = 0.06f, rise = 0.12f, noise = 0.4f, height = 0.12f, radius = 0.3f, stretchY = 1.6f, follow = "tail", soft = 0.4f, erode = 0.7f },
            streaks = Off(),
            fog = new FogLook { keep = false, on = true, color = "#020203", meanFreePath = 0.45f, size = "1.6,1.2,1.6", height = 0.22f },
            light = new LightLook { keep = false, on = false },
            flicker = new FlickerLook { style = "off" }
        };

        /// <summary>
        /// The body alpha D9 is 217/255, about 0.85, which matches the 85 % in the note. The
        /// streaks slot uses the streak material with additive blend and stretch 2.5. The fog is
        /// overridden and switched off rather than kept.
        /// </summary>
        static AuraLook ColdSpectre() => new AuraLook
        {
            name = "cold-spectre", note = "Ghost body: dark, 85 % opaque, cold rim glow, tail dissolves in noise; thin trailing streaks; faint cold light. Flashlight shows its texture.",
            body = new BodyLook { mode = "ghost", blend = "alpha", color = "#03050AD9", texture = 0.35f, rimColor = "#8FB8FF", rimPower = 3.2f, rimIntensity = 1.1f, edgeFade = 0.2f, fadeStart = 0.05f, fadeEnd = 0.75f, fadeNoise = 0.6f, dissolve = 0.05f, dissolveScale = 5f, dissolveSpeed = 0.5f, dissolveSoft = 0.12f, reveal = 1f },
            mist = Off(), wisps = Off(), trail = Off(), tether = Off(), smoke = Off(),
            burst = new ParticleLook { keep = false, material = "smoke", blend = "additive", color = "#6F8FCC60", sizeMin = 0.4f, sizeMax = 0.9f, lifeMin = 0.6f, lifeMax = 1.2f, rate = 0f, max = 40, speedMin = 1.5f, speedMax = 4f, rise = 0f, soft = 0.4f, erode = 0.6f },
            streaks = new ParticleLook { keep = false, material = "streak", blend = "additive", color = "#7FA0E040", sizeMin = 0.1f, sizeMax = 0.22f, lifeMin = 0.6f, lifeMax = 1.2f, rate = 6f, ratePerMetre = 4f, max = 40, speedMin = 0.05f, speedMax = 0.25f, rise = 0.35f, noise = 0.3f, height = 0.35f, radius = 0.35f, follow = "tail", soft = 0.3f, stretch = 2.5f },
            fog = new FogLook { keep = false, on = false },
            light = new LightLook { keep = false, on = true, color = "#9DB8FF", intensity = 2f, range = 4f },
            flicker = new FlickerLook { style = "perlin", speed = 2f, body = 0.08f, light = 0.3f }
        };

        /// <summary>
        /// The body alpha 14 hex is 20/255, about 0.08, so the body is nearly clear. Shimmer 0.025
        /// and reveal 1.6 carry most of what is seen.
        /// </summary>
        static AuraLook Shimmer() => new AuraLook
        {
            name = "shimmer", note = "Almost invisible: the body only bends what is behind it (refraction shimmer) with a faint edge; the flashlight reveals it. No particles, fog or light.",
            body = new BodyLook { mode = "ghost", blend = "alpha", color = "#0A0D1414", texture = 0.2f, rimColor = "#A0B4D0", rimPower = 4f, rimIntensity = 0.25f, fadeStart = 0f, fadeEnd = 0.6f, fadeNoise = 0.4f, shimmer = 0.025f, shimmerScale = 7f, reveal = 1.6f },
            mist = Off(), wisps = Off(), trail = Off(), tether = Off(), smoke = Off(), streaks = Off(),
            burst = new ParticleLook { keep = false, material = "smoke", color = "#10141C80", sizeMin = 0.4f, sizeMax = 0.9f, lifeMin = 0.6f, lifeMax = 1.2f, rate = 0f, max = 30, speedMin = 1.5f, speedMax = 3.5f, rise = 0f, soft = 0.4f, erode = 0.7f },
            fog = new FogLook { keep = false, on = false },
            light = new LightLook { keep = false, on = false },
            flicker = new FlickerLook { style = "off" }
        };

        /// <summary>
        /// A strobe speed of 0.8 is less than one flicker per second. With body and light both at
        /// 1, both can drop out completely in each cycle.
        /// </summary>
        static AuraLook FlickerSilhouette() => new AuraLook
        {
            name = "flicker-silhouette", note = "Flat black silhouette with a thin cold rim that blinks out at random for a few frames; the light stutters with it. No particles.",
            body = new BodyLook { mode = "ghost", blend = "alpha", color = "#000000F5", texture = 0.05f, rimColor = "#5C7AA8", rimPower = 5f, rimIntensity = 0.5f, fadeStart = 0f, fadeEnd = 0.35f, fadeNoise = 0.3f, reveal = 0.4f },
            mist = Off(), wisps = Off(), trail = Off(), tether = Off(), smoke = Off(), streaks = Off(),
            burst = new ParticleLook { keep = false, material = "smoke", color = "#000000E0", sizeMin = 0.5f, sizeMax = 1f, lifeMin = 0.5f, lifeMax = 1f, rate = 0f, max = 30, speedMin = 1.5f, speedMax = 4f, rise = 0f, soft = 0.4f, erode = 0.6f },
            fog = new FogLook { keep = false, on = false },
            light = new LightLook { keep = false, on = true, color = "#6F8FCC", intensity = 1.5f, range = 4f },
            flicker = new FlickerLook { style = "strobe", speed = 0.8f, body = 1f, light = 1f }
        };

        /// <summary>
        /// The flicker leaves light unset, so it keeps the 0.15 default even though this look
        /// switches the light off.
        /// </summary>
        static AuraLook SmokeWraith() => new AuraLook
        {
            name = "smoke-wraith", note = "Ghost body with its texture, lower half dissolving into holes; dark smoke pours off the tail, dark wisps trail behind; faint rim.",
            body = new BodyLook { mode = "ghost", blend = "alpha", color = "#06080CF2", texture = 0.6f, rimColor = "#40506A", rimPower = 3f, rimIntensity = 0.35f, fadeStart = 0.1f, fadeEnd = 1f, fadeNoise = 0.8f, dissolve = 0.12f, dissolveScale = 6f, dissolveSpeed = 0.7f, dissolveSoft = 0.1f, reveal = 1.2f },
            mist = Off(), wisps = Off(), trail = Off(), tether = Off(),
            burst = new ParticleLook { keep = false, material = "smoke", color = "#020305E0", sizeMin = 0.6f, sizeMax = 1.2f, lifeMin = 0.8f, lifeMax = 1.6f, rate = 0f, max = 50, speedMin = 1.5f, speedMax = 4f, rise = 0f, soft = 0.5f, erode = 0.5f },
            smoke = new ParticleLook { keep = false, material = "smoke", color = "#020304D8", sizeMin = 0.35f, sizeMax = 0.7f, lifeMin = 1.2f, lifeMax = 2f, rate = 18f, ratePerMetre = 2f, max = 45, speedMin = 0f, speedMax = 0.05f, rise = 0.25f, noise = 0.6f, height = 0.1f, radius = 0.2f, stretchY = 1.2f, follow = "tail", soft = 0.4f, erode = 0.8f },
            streaks = new ParticleLook { keep = false, material = "streak", color = "#03040690", sizeMin = 0.12f, sizeMax = 0.25f, lifeMin = 0.8f, lifeMax = 1.4f, rate = 4f, ratePerMetre = 5f, max = 40, speedMin = 0.05f, speedMax = 0.2f, rise = 0.15f, noise = 0.5f, height = 0.3f, radius = 0.4f, soft = 0.3f, stretch = 2.5f },
            fog = new FogLook { keep = false, on = false },
            light = new LightLook { keep = false, on = false },
            flicker = new FlickerLook { style = "perlin", speed = 1.5f, body = 0.1f }
        };

        /// <summary>
        /// This is the only preset that overrides the wisps slot, with tiny motes of size 0.05 to
        /// 0.12. At 10 per second and up to 3 s of life, about 30 are alive, right at the cap of
        /// 30.
        /// </summary>
        static AuraLook DrownedLantern() => new AuraLook
        {
            name = "drowned-lantern", note = "Dark ghost body with a sickly teal rim and wispy edges, tail fading; a few small additive motes; faint teal light that breathes.",
            body = new BodyLook { mode = "ghost", blend = "alpha", color = "#020606E0", texture = 0.4f, rimColor = "#3FBFA6", rimPower = 2.6f, rimIntensity = 0.7f, edgeFade = 0.45f, fadeStart = 0f, fadeEnd = 0.9f, fadeNoise = 0.5f, dissolveScale = 4f, reveal = 0.8f },
            mist = Off(), trail = Off(), tether = Off(), smoke = Off(),
            wisps = new ParticleLook { keep = false, material = "smoke", blend = "additive", color = "#3FBFA630", sizeMin = 0.05f, sizeMax = 0.12f, lifeMin = 1.5f, lifeMax = 3f, rate = 10f, max = 30, speedMin = 0f, speedMax = 0.05f, rise = 0.15f, noise = 0.6f, height = 0.5f, radius = 0.6f, stretchY = 1.8f, soft = 0.1f },
            burst = new ParticleLook { keep = false, material = "smoke", blend = "additive", color = "#3FBFA650", sizeMin = 0.3f, sizeMax = 0.7f, lifeMin = 0.6f, lifeMax = 1.2f, rate = 0f, max = 40, speedMin = 1.5f, speedMax = 4f, rise = 0f, soft = 0.4f, erode = 0.6f },
            streaks = Off(),
            fog = new FogLook { keep = false, on = false },
            light = new LightLook { keep = false, on = true, color = "#3FBFA6", intensity = 3f, range = 4.5f },
            flicker = new FlickerLook { style = "perlin", speed = 0.7f, body = 0.15f, light = 0.5f }
        };

        /// <summary>
        /// Burst is the only particle slot not switched off, and its rate of 0 gives no steady
        /// emission. The fog box, 1.4 × 1.3 × 1.4 (about 2.5 cubic units), is the smallest of the
        /// presets, against about 3.1 for black-void, and it scrolls faster at 0.05,0.2,0.03.
        /// </summary>
        static AuraLook FogOnly() => new AuraLook
        {
            name = "fog-only", note = "No particles at all: lit dark body, tail darkened by an overlay, and only the volumetric fog box (smaller, denser, black) for the shroud.",
            body = new BodyLook { mode = "overlay", blend = "alpha", color = "#000000FF", texture = 0f, fadeStart = 0.2f, fadeEnd = 0.9f, fadeInvert = true, fadeNoise = 0.5f },
            mist = Off(), wisps = Off(), trail = Off(), tether = Off(), smoke = Off(), streaks = Off(),
            burst = new ParticleLook { keep = false, material = "smoke", color = "#000000E0", sizeMin = 0.6f, sizeMax = 1.2f, lifeMin = 0.8f, lifeMax = 1.6f, rate = 0f, max = 40, speedMin = 1.5f, speedMax = 4f, rise = 0f, soft = 0.5f, erode = 0.5f },
            fog = new FogLook { keep = false, on = true, color = "#010102", meanFreePath = 0.3f, size = "1.4,1.3,1.4", height = 0.25f, scroll = "0.05,0.2,0.03" },
            light = new LightLook { keep = false, on = false },
            flicker = new FlickerLook { style = "off" }
        };
    }
}
