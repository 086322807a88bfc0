/*
 * Gives a creature an atmosphere of particles, local volumetric fog and a glow light, and swaps
 * its body materials for tinted, cut, ghost or overlay copies. Attach finds the bundle's "Aura"
 * child and records the authored settings of each part, then applies a look. ApplyLook can run
 * again at any time, and each call starts from those recorded settings. Every frame, Update
 * publishes the camera reveal globals once across all instances. It re-derives a cost level from
 * distance and visibility every quarter second and emits tether particles along a navmesh path. It
 * then eases a fade and drives the light, the fog and the ghost shader parameters from it.
 * Materials this class creates are destroyed when they are replaced or when the component goes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using HDRP = UnityEngine.Rendering.HighDefinition;

namespace TrueTerrorInside
{
    /// <summary>
    /// The Itch's aura: the bundle's "Aura" child with its particle systems, a local volumetric fog and a
    /// glow light, plus the body's look (lit, ghost or overlay). Looks are applied at runtime, so the
    /// atmosphere can be tuned without a game restart.
    /// </summary>
    public class TTIAura : MonoBehaviour
    {
        /// <summary>Every instance in the scene; the debug panel and the lab loop all of them.</summary>
        public static readonly List<TTIAura> All = new List<TTIAura>();

        /// <summary>The look new instances start with; null is the shipped look.</summary>
        public static AuraLook Look;

        /// <summary>
        /// Reads "bundle" only before a look has been applied; Attach always applies one, so
        /// afterwards this is that look's name, or "OFF" while LabOff holds.
        /// </summary>
        public string LookName { get { return applied == null ? "bundle" : applied.name; } }
        /// <summary>
        /// The cost level last written by UpdateLod, between 0 and 1; it changes at most every
        /// quarter second.
        /// </summary>
        public float CurrentLod { get { return lod; } }
        /// <summary>
        /// Distance from the camera to the creature's mid-height point; it keeps its old value on
        /// ticks with no camera.
        /// </summary>
        public float CameraDistance { get { return camDist; } }

        /// <summary>
        /// Bookkeeping for one particle system. The fields ending in 0, plus mat, life, size,
        /// speed, noiseStr, col and max, hold the authored state captured in Add, so a keep look
        /// can restore it. rateBase and distBase hold the current look's rates before the cost
        /// level scales them.
        /// </summary>
        class Sys
        {
            public string name = "";
            public ParticleSystem ps;
            public ParticleSystemRenderer r;
            public bool looping;
            /// <summary>
            /// False keeps the system stopped and cleared; SetHidden and ApplyPS only restart
            /// systems that have this set.
            /// </summary>
            public bool on = true;
            /// <summary>
            /// Unscaled rates per second and per metre; UpdateLod writes them times lod into the
            /// emission module each tick.
            /// </summary>
            public float rateBase, distBase;
            public Material mat;
            public ParticleSystem.MinMaxCurve life;
            public ParticleSystem.MinMaxCurve size;
            public ParticleSystem.MinMaxCurve speed;
            public ParticleSystem.MinMaxCurve noiseStr;
            public ParticleSystem.MinMaxGradient col;
            public int max;
            public float rate0, dist0, radius0, vScale0, lScale0;
            public Vector3 shapeScale0, localPos0;
            public Transform parent0;
            public ParticleSystemRenderMode mode0;
            public bool velOn0, noiseOn0;
            public ParticleSystem.MinMaxCurve vx0, vy0, vz0;
            public ParticleSystemSimulationSpace velSpace0;
            /// <summary>
            /// Reused while labKind stays the same; an empty labKind means the system draws its mat
            /// (bundle or steam copy).
            /// </summary>
            public Material labMat;
            public string labKind = "";
        }

        /// <summary>
        /// Shared by every instance; steamSearched makes the resource scan run once per process,
        /// even when it finds nothing.
        /// </summary>
        static Material steamCache;
        static bool steamSearched;

        // the camera's reveal spot, published through global shader vectors so every ghost-body shader
        // can light up where the headlamp or a held flashlight points
        static readonly int RevealPos = Shader.PropertyToID("_TTIRevealPos");
        static readonly int RevealDir = Shader.PropertyToID("_TTIRevealDir");
        static readonly int RevealParams = Shader.PropertyToID("_TTIRevealParams");
        // the tail dissolve and the flicker, per ghost material
        static readonly int FadeOrigin = Shader.PropertyToID("_FadeOrigin");
        static readonly int FadeAxis = Shader.PropertyToID("_FadeAxis");
        static readonly int FlickerId = Shader.PropertyToID("_Flicker");
        /// <summary>
        /// Frame of the last publish, so several instances write the shader globals only once per
        /// frame.
        /// </summary>
        static int revealFrame = -1;
        /// <summary>
        /// The reveal's w component is 1 only while the local player is alive and either the helmet
        /// light is enabled or a held flashlight is in use. With no camera it returns early, but
        /// the frame is already marked, so no other instance retries that frame.
        /// </summary>
        static void UpdateReveal()
        {
            if (revealFrame == Time.frameCount)
            {
                return;
            }
            revealFrame = Time.frameCount;
            Camera c = Cam();
            if (c == null) return;
            bool live = false;
            // With no network manager the player is null and the reveal stays off.
            var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (p != null && !p.isPlayerDead)
            {
                if (p.helmetLight != null && p.helmetLight.enabled)
                {
                    live = true;
                }
                else if (p.currentlyHeldObjectServer is FlashlightItem f && f.isBeingUsed)
                {
                    live = true;
                }
            }
            Transform t = c.transform;
            Shader.SetGlobalVector(RevealPos, new Vector4(t.position.x, t.position.y, t.position.z, live ? 1f : 0f));
            Shader.SetGlobalVector(RevealDir, t.forward);
            // The third vector is the same fixed values on every call.
            Shader.SetGlobalVector(RevealParams, new Vector4(0.80f, 0.95f, 16f, 0f));
        }

        /// <summary>
        /// May be null; every use goes through a null check or ?.Invoke.
        /// </summary>
        Action<string> log;
        /// <summary>
        /// Each stays null when the Aura child has no particle system of that name.
        /// </summary>
        TTIAura.Sys mist, wisps, trail, burst, tether, smoke, streaks;
        readonly List<Sys> systems = new List<Sys>();
        /// <summary>
        /// Null means no tether; Die and SetTether (while hidden or fading out) clear it.
        /// </summary>
        Vector3? tetherTo;
        readonly NavMeshPath path = new NavMeshPath();
        float pathTimer;
        /// <summary>
        /// The last planned path; it is emptied whenever the tether is inactive.
        /// </summary>
        Vector3[] corners = new Vector3[0];
        /// <summary>
        /// tetherCarry keeps the fractional particle count between frames. tetherDensity is
        /// particles per metre per second, and tetherCap is the highest rate per second.
        /// </summary>
        float tetherCarry, tetherLen, tetherDensity = 1.1f;
        int tetherCap = 140;
        GameObject fog;
        HDRP.LocalVolumetricFog fogC;
        /// <summary>
        /// The authored fog parameters, the base each look builds its fog from.
        /// </summary>
        HDRP.LocalVolumetricFogArtistParameters fog0;
        Vector3 fogPos0;
        bool fogOn = true;
        Light glow;
        Color glowCol0;
        float glowRange0;
        /// <summary>
        /// glowBase is the authored intensity and glowMul the look's multiplier. glowBoost is a
        /// transient flare that Update decays at 1.5 per second.
        /// </summary>
        float glowBase, glowMul = 1f, glowBoost;
        bool glowOn = true;
        AuraLook applied;
        float flickerT;
        /// <summary>
        /// Eases toward fadeTarget, taking 0.4 s for a full rise and 2.5 s for a full fall.
        /// </summary>
        float fade = 1f;
        float fadeTarget = 1f;
        /// <summary>
        /// The creature height used to place mist, fog and the cost-test box; Attach may derive it
        /// from the mist's position.
        /// </summary>
        float h = 2.25f;
        bool hidden;
        Transform root;

        // ---- the ghost body ----
        Material ghostBase, smokeBase, streakBase, tailCutBase;
        /// <summary>
        /// bodies and bodyOrig are parallel arrays. bodyOrig holds each renderer's shipped
        /// materials, which every ApplyBody starts from.
        /// </summary>
        Renderer[] bodies = new Renderer[0];
        Material[][] bodyOrig = new Material[0][];
        Transform tail2, tail3, rootBone, chestBone, headBone;
        /// <summary>
        /// The ghost materials of the current look; Update writes the fade origin, the axis and the
        /// flicker into each one every frame.
        /// </summary>
        readonly List<Material> ghostLive = new List<Material>();
        /// <summary>
        /// owned lives until OnDestroy; bodyOwned is replaced and destroyed on each ApplyBody.
        /// </summary>
        readonly List<Material> owned = new List<Material>();
        readonly List<Material> bodyOwned = new List<Material>();
        /// <summary>
        /// Keyed by index into bodies; an entry is created once and then only enabled or disabled.
        /// </summary>
        readonly Dictionary<int, SkinnedMeshRenderer> overlays = new Dictionary<int, SkinnedMeshRenderer>();

        /// <summary>
        /// Returns null when the owner has no direct child named "Aura". The component goes on that
        /// child, so transform.position in UpdateTether is the Aura child's. Systems are captured
        /// before UseSteam, so the steam copy becomes each system's mat and keep looks restore it.
        /// The look is applied last, once the bodies and lab materials are known.
        /// </summary>
        public static TTIAura Attach(Component owner, Color tint, Action<string> log)
        {
            var aura = owner.transform.Find("Aura");
            if (aura == null) return null;
            var inst = aura.gameObject.AddComponent<TTIAura>();
            inst.log = log;
            inst.root = owner.transform;
            inst.mist = inst.Add(aura, "AuraMist", true);
            inst.wisps = inst.Add(aura, "AuraWisps", true);
            inst.trail = inst.Add(aura, "AuraTrail", true);
            inst.tether = inst.Add(aura, "AuraTether", false);
            inst.burst = inst.Add(aura, "AuraBurst", false);
            inst.smoke = inst.Add(aura, "AuraSmoke", true);
            inst.streaks = inst.Add(aura, "AuraStreaks", true);
            // The mist is taken to sit at 0.3 of the height: a mist at y 0.6 gives h 2.0, while a
            // mist at or below 0.1 keeps the 2.25 default.
            if (inst.mist != null && inst.mist.localPos0.y > 0.1f)
            {
                inst.h = inst.mist.localPos0.y / 0.3f;
            }
            var f = aura.Find("AuraFog");
            inst.fog = f == null ? null : f.gameObject;
            if (inst.fog != null)
            {
                inst.fogC = inst.fog.GetComponent<HDRP.LocalVolumetricFog>();
                if (inst.fogC != null)
                {
                    inst.fog0 = inst.fogC.parameters;
                }
                inst.fogPos0 = inst.fog.transform.localPosition;
            }
            inst.glow = Find<Light>(aura, "AuraGlow");
            inst.glowBase = inst.glow != null ? inst.glow.intensity : 0f;
            if (inst.glow != null)
            {
                inst.glowCol0 = inst.glow.color;
                inst.glowRange0 = inst.glow.range;
            }
            // Slots 0 to 2 of this renderer are the ghost, smoke and streak templates, and slot 3
            // is the tail cut. With fewer than three slots all three stay null, and the looks fall
            // back to the bundle mist and a lit body.
            var labMats = Find<MeshRenderer>(aura, "AuraLabMats");
            if (labMats != null)
            {
                var ms = labMats.sharedMaterials;
                if (ms.Length >= 3)
                {
                    inst.ghostBase = ms[0];
                    inst.smokeBase = ms[1];
                    inst.streakBase = ms[2];
                }
                if (ms.Length >= 4)
                {
                    inst.tailCutBase = ms[3];
                }
            }
            var model = owner.transform.Find("Model");
            if (model != null)
            {
                // Includes inactive children; each shipped material array is recorded once here.
                inst.bodies = model.GetComponentsInChildren<Renderer>(true);
                inst.bodyOrig = new Material[inst.bodies.Length][];
                for (int i = 0; i < inst.bodies.Length; i++)
                {
                    inst.bodyOrig[i] = inst.bodies[i].sharedMaterials;
                }
                inst.tail2 = Bone(model, "Tail2");
                inst.tail3 = Bone(model, "Tail3");
                inst.rootBone = Bone(model, "Root");
                inst.chestBone = Bone(model, "Chest");
                inst.headBone = Bone(model, "Head");
            }
            inst.UseSteam(tint);
            All.Add(inst);
            if (log != null)
            {
                log("AURA ready: mist " + (inst.mist != null) + ", wisps " + (inst.wisps != null)
                    + ", tether " + (inst.tether != null) + ", trail " + (inst.trail != null)
                    + ", burst " + (inst.burst != null) + ", smoke " + (inst.smoke != null)
                    + ", streaks " + (inst.streaks != null) + ", fog " + (inst.fog != null)
                    + ", glow " + (inst.glow != null) + " (" + inst.glowBase.ToString("0.00") + ")"
                    + ", lab materials " + (inst.ghostBase != null)
                    + ", body renderers " + inst.bodies.Length
                    + ", tail bones " + (inst.tail3 != null)
                    + ", height " + inst.h.ToString("0.00"));
            }
            // The static Look, when set, is the starting look for every new instance.
            inst.ApplyLook(Look ?? AuraPresets.Shipped());
            return inst;
        }

        /// <summary>
        /// Transform.Find with a plain name checks direct children only; returns null when the
        /// child or the component is absent.
        /// </summary>
        static T Find<T>(Transform root, string n) where T : Component
        {
            var t = root.Find(n);
            return t == null ? null : t.GetComponent<T>();
        }

        /// <summary>
        /// Depth-first search that checks t itself first and returns the first transform with that
        /// exact name, or null.
        /// </summary>
        static Transform Bone(Transform t, string n)
        {
            if (t.name == n)
            {
                return t;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                var r = Bone(t.GetChild(i), n);
                if (r != null)
                {
                    return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when there is no such child particle system; otherwise it snapshots the
        /// authored modules and renderer settings and registers the system.
        /// </summary>
        Sys Add(Transform root, string n, bool looping)
        {
            var ps = Find<ParticleSystem>(root, n);
            if (ps == null) return null;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            var s = new Sys
            {
                name = n,
                ps = ps,
                r = r,
                looping = looping,
                mat = r.sharedMaterial,
                life = ps.main.startLifetime,
                size = ps.main.startSize,
                speed = ps.main.startSpeed,
                col = ps.main.startColor,
                max = ps.main.maxParticles,
                rate0 = ps.emission.rateOverTimeMultiplier,
                dist0 = ps.emission.rateOverDistanceMultiplier,
                radius0 = ps.shape.radius,
                shapeScale0 = ps.shape.scale,
                localPos0 = ps.transform.localPosition,
                parent0 = ps.transform.parent,
                mode0 = r.renderMode,
                vScale0 = r.velocityScale,
                lScale0 = r.lengthScale,
                velOn0 = ps.velocityOverLifetime.enabled,
                vx0 = ps.velocityOverLifetime.x,
                vy0 = ps.velocityOverLifetime.y,
                vz0 = ps.velocityOverLifetime.z,
                velSpace0 = ps.velocityOverLifetime.space,
                noiseOn0 = ps.noise.enabled,
                noiseStr = ps.noise.strength,
                rateBase = ps.emission.rateOverTimeMultiplier,
                distBase = ps.emission.rateOverDistanceMultiplier
            };
            // A looping system with both authored rates at zero starts off. The non-looping burst
            // and tether stay on, since script emits them directly.
            s.on = !(s.rate0 <= 0f && s.dist0 <= 0f && looping);
            systems.Add(s);
            return s;
        }

        /// <summary>
        /// Borrows the vanilla steam valve's particle material for the breath systems as a per-instance
        /// copy tinted toward the bundle colours. An additive material is left alone, so the bundle's
        /// alpha-blend mist can stay dark.
        /// </summary>
        void UseSteam(Color tint)
        {
            // The scan takes the first loaded steam valve whose particle renderer has a material.
            if (!steamSearched)
            {
                steamSearched = true;
                foreach (var valve in Resources.FindObjectsOfTypeAll<SteamValveHazard>())
                {
                    if (valve == null || valve.valveSteamParticle == null)
                    {
                        continue;
                    }
                    var par = valve.valveSteamParticle.GetComponent<ParticleSystemRenderer>();
                    if (par != null && par.sharedMaterial != null)
                    {
                        steamCache = par.sharedMaterial;
                        break;
                    }
                }
            }
            if (steamCache == null)
            {
                log?.Invoke("AURA: no vanilla steam particle loaded, using the bundle mist material");
                return;
            }
            var blend = steamCache.HasProperty("_BlendMode") ? steamCache.GetFloat("_BlendMode") : -1f;
            var surface = steamCache.HasProperty("_SurfaceType") ? steamCache.GetFloat("_SurfaceType") : -1f;
            if (blend == 1f)
            {
                log?.Invoke("AURA: vanilla steam material '" + steamCache.name + "' is additive (blend " + blend
                    + ", surface " + surface + "): using the bundle's alpha-blend mist so it can be dark");
                return;
            }
            // A copy per instance, so the tint never touches the shared vanilla material; owned
            // destroys it with the component.
            var m = new Material(steamCache);
            m.name = steamCache.name + "_wisp";
            owned.Add(m);
            foreach (var prop in new[] { "_BaseColor", "_UnlitColor", "_Color", "_TintColor" })
            {
                if (!m.HasProperty(prop)) continue;
                var c = m.GetColor(prop);
                // Only RGB is tinted and alpha is kept: a tint of (0.5, 1, 1) halves the red
                // channel.
                m.SetColor(prop, new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a));
            }
            // Smoke and streaks keep their bundle materials.
            foreach (var s in new Sys[] { mist, wisps, trail, burst, tether })
            {
                if (s == null) continue;
                s.r.sharedMaterial = m;
                // Storing it in mat lets keep looks, and the fallback when lab materials are
                // absent, restore the steam copy.
                s.mat = m;
            }
            log?.Invoke("AURA: using vanilla steam material '" + steamCache.name + "' (shader "
                + steamCache.shader.name + ", blend " + blend + ", surface " + surface + "), tinted " + tint);
        }

        /// <summary>
        /// Does nothing when the state is unchanged. Stopping only halts emission, so live
        /// particles finish their lives. On show, only systems marked on resume.
        /// </summary>
        public void SetHidden(bool h)
        {
            if (hidden == h) return;
            hidden = h;
            foreach (var s in systems)
            {
                if (!s.looping) continue;
                if (h) s.ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                else if (s.on) s.ps.Play(true);
            }
            fadeTarget = h ? 0f : 1f;
        }

        /// <summary>
        /// Static and shared by all instances. ApplyLook swaps in OffLook, UpdateLod forces the
        /// cost level to 0, Update turns off the glow and fog, and Burst skips emitting. Looks pick
        /// up a change only on their next ApplyLook.
        /// </summary>
        public static bool LabOff;

        /// <summary>
        /// Times on the flickerT clock, used by the strobe style.
        /// </summary>
        float strobeNext, strobeEnd;

        /// <summary>Burst: emits a fixed count of burst particles (when that system is on) and flares
        /// the heat glow, which then decays back.</summary>
        public void Burst(int count, float glowFlare)
        {
            // The glow flare below still applies when the burst system is missing or off.
            if (burst != null && burst.on && !LabOff)
            {
                burst.ps.Emit(count);
            }
            // Max rather than a sum, so overlapping flares don't stack.
            glowBoost = Mathf.Max(glowBoost, glowFlare);
        }

        /// <summary>Death: the looping systems stop emitting, the tether drops, one burst flares and the
        /// aura fades out.</summary>
        public void Die()
        {
            // The flare lives in glowBoost, outside the fade, so it still shows while the aura
            // fades to zero.
            foreach (var s in systems)
            {
                if (s.looping)
                {
                    s.ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
            tetherTo = null;
            Burst(30, 1.5f);
            fadeTarget = 0f;
        }

        /// <summary>Called whenever the itch's destination changes: pass the floor point it is heading
        /// to, or null when it has nowhere to be. Ignored while the aura is hidden or fading out.</summary>
        public void SetTether(Vector3? ventFloor)
        {
            // fadeTarget at zero covers both hidden and dead, so no tether reappears after Die.
            if (hidden || fadeTarget <= 0f)
            {
                ventFloor = null;
            }
            tetherTo = ventFloor;
        }

        /// <summary>
        /// Replans every 0.75 s from the aura's position, snapped to the navmesh within 3 m. It
        /// then emits tether particles scattered along the path. Example: a 10 m path gives 8.5
        /// usable metres, which at density 1.1 is 9.35 per second. At dt 0.0167 with fade and lod
        /// at 1, that adds about 0.156 per frame, so one particle leaves roughly every six or seven
        /// frames.
        /// </summary>
        void UpdateTether(float dt)
        {
            if (tether == null || tetherTo == null || !tether.on)
            {
                corners = new Vector3[0];
                return;
            }
            pathTimer -= dt;
            if (pathTimer <= 0f)
            {
                pathTimer = 0.75f;
                var from = transform.position;
                if (NavMesh.SamplePosition(from, out var hit, 3f, NavMesh.AllAreas))
                {
                    from = hit.position;
                }
                // Partial paths are accepted; only an invalid path or a failed calculation falls
                // back to a straight line to the target.
                corners = NavMesh.CalculatePath(from, tetherTo.Value, NavMesh.AllAreas, path)
                    && path.status != NavMeshPathStatus.PathInvalid
                    ? path.corners : new[] { from, tetherTo.Value };
                tetherLen = 0f;
                for (int i = 1; i < corners.Length; i++)
                {
                    tetherLen += Vector3.Distance(corners[i - 1], corners[i]);
                }
            }
            // Paths under 2 m emit nothing.
            if (corners.Length < 2 || tetherLen < 2f) return;
            const float clear = 1.5f; // gap left at the start of the path
            float usable = tetherLen - clear;
            tetherCarry += Mathf.Min(usable * tetherDensity, tetherCap) * dt * fade * lod;
            // The whole part is emitted this frame and the remainder is carried forward.
            int n = (int)tetherCarry;
            tetherCarry -= n;
            var emit = new ParticleSystem.EmitParams();
            for (int k = 0; k < n; k++)
            {
                // A random distance along the path, uniform between the clear gap and the full
                // length.
                float want = clear + UnityEngine.Random.value * usable;
                float acc = 0f;
                for (int i = 1; i < corners.Length; i++)
                {
                    float seg = Vector3.Distance(corners[i - 1], corners[i]);
                    if (acc + seg >= want)
                    {
                        // The divisor floor avoids dividing by zero on zero-length segments.
                        var p = Vector3.Lerp(corners[i - 1], corners[i], (want - acc) / Mathf.Max(seg, 0.001f));
                        var jitter = UnityEngine.Random.insideUnitCircle * 0.35f;
                        // Scatter of up to 0.35 m horizontally and 0.15 to 0.7 m upward.
                        emit.position = p + new Vector3(jitter.x, UnityEngine.Random.Range(0.15f, 0.7f), jitter.y);
                        tether.ps.Emit(emit, 1);
                        break;
                    }
                    acc += seg;
                }
            }
        }

        /// <summary>Applies a composable look; null is the shipped look, and LabOff turns everything
        /// off. Logs what was applied.</summary>
        public void ApplyLook(AuraLook look)
        {
            AuraLook L = LabOff ? OffLook() : (look ?? AuraPresets.Shipped());
            applied = L;
            ApplyBody(L.body);
            ApplyPS(mist, L.mist);
            ApplyPS(wisps, L.wisps);
            ApplyPS(trail, L.trail);
            ApplyPS(tether, L.tether);
            ApplyPS(burst, L.burst);
            ApplyPS(smoke, L.smoke);
            ApplyPS(streaks, L.streaks);
            if (tether != null)
            {
                // Keep gives 1.1 per metre and 140 per second. Otherwise the look's rate is used,
                // capped at twice its max: a max of 100 allows 200 per second.
                tetherDensity = L.tether.keep ? 1.1f : L.tether.rate;
                tetherCap = L.tether.keep ? 140 : L.tether.max * 2;
            }
            if (fogC != null)
            {
                // Starting from fog0 on every call stops an earlier look's fog changes from
                // carrying over.
                var p = fog0;
                fogOn = true;
                fog.transform.localPosition = fogPos0;
                if (!L.fog.keep)
                {
                    fogOn = L.fog.on;
                    p.albedo = AuraParse.Col(L.fog.color, fog0.albedo);
                    // The mean free path has a 0.05 floor.
                    p.meanFreePath = Mathf.Max(0.05f, L.fog.meanFreePath);
                    p.size = AuraParse.Vec(L.fog.size, fog0.size);
                    p.textureScrollingSpeed = AuraParse.Vec(L.fog.scroll, fog0.textureScrollingSpeed);
                    // Fog height is a fraction of h: height 0.5 with h 2 puts the fog at y 1.
                    fog.transform.localPosition = new Vector3(fogPos0.x, h * L.fog.height, fogPos0.z);
                }
                fogC.parameters = p;
            }
            if (glow != null)
            {
                glowOn = true;
                glowMul = 1f;
                // Colour and range are reset to the captured values before the look may override
                // them.
                glow.color = glowCol0;
                glow.range = glowRange0;
                if (!L.light.keep)
                {
                    glowOn = L.light.on;
                    glowMul = L.light.intensity;
                    glow.color = AuraParse.Col(L.light.color, glowCol0);
                    glow.range = L.light.range;
                }
            }
            lodTimer = 0f; // re-derive the cost level against the new maxParticles right away
            log?.Invoke("AURA look '" + L.name + "': " + Describe());
        }

        /// <summary>
        /// A look named "bundle" with a lit body; every other part keeps the AuraLook defaults.
        /// </summary>
        static AuraLook BundleLook()
        {
            return new AuraLook { name = "bundle", body = new BodyLook { mode = "lit" } };
        }

        /// <summary>Everything off: no particles, fog, light or flicker, and the body lit.</summary>
        static AuraLook OffLook()
        {
            // One ParticleLook is shared by all seven systems, and ApplyPS only reads it; systems
            // with on false are stopped and cleared there.
            var dead = new ParticleLook { keep = false, on = false };
            return new AuraLook
            {
                name = "OFF",
                body = new BodyLook { mode = "lit" },
                mist = dead, wisps = dead, trail = dead, tether = dead,
                burst = dead, smoke = dead, streaks = dead,
                fog = new FogLook { keep = false, on = false },
                light = new LightLook { keep = false, on = false },
                flicker = new FlickerLook { style = "off" }
            };
        }

        /// <summary>One-line account of what the aura renders right now: the body mode, the systems
        /// still running with their budgets, the total particle budget, the fog and the light.</summary>
        public string Describe()
        {
            var sb = new StringBuilder();
            sb.Append("body " + (applied != null ? applied.body.mode : "?") + "; particles:");
            int total = 0;
            foreach (var s in systems)
            {
                if (!s.on) continue;
                int max = s.ps.main.maxParticles;
                total += max;
                sb.Append(" " + s.name.Replace("Aura", "") + "(max " + max + ", " + s.rateBase.ToString("0.#") + "/s"
                    + (s.distBase > 0f ? " +" + s.distBase.ToString("0.#") + "/m" : "") + ", "
                    + (s.labKind == "" ? "bundle mat" : s.labKind) + ")");
            }
            sb.Append(" = max " + total);
            sb.Append("; fog " + (fog != null && fogOn ? "on" : "off"));
            sb.Append("; light " + (glow != null && glowOn ? "on x" + glowMul.ToString("0.##") : "off"));
            return sb.ToString();
        }

        /// <summary>
        /// Every call first returns the system to its authored parent and position, which drops a
        /// previous look's follow bone. A keep look restores the snapshot, and any other look
        /// overwrites the modules from its values. The emission rate is not written here; UpdateLod
        /// writes it on the next tick.
        /// </summary>
        void ApplyPS(Sys s, ParticleLook L)
        {
            if (s == null) return;
            var ps = s.ps;
            var main = ps.main;
            var emission = ps.emission;
            var shape = ps.shape;
            var vel = ps.velocityOverLifetime;
            var noise = ps.noise;
            // per-look positioning starts from the bundle's authored placement
            ps.transform.SetParent(s.parent0, false);
            ps.transform.localPosition = s.localPos0;
            if (L.keep)
            {
                main.startLifetime = s.life;
                main.startSize = s.size;
                main.startSpeed = s.speed;
                main.startColor = s.col;
                main.maxParticles = s.max;
                s.rateBase = s.rate0;
                s.distBase = s.dist0;
                shape.radius = s.radius0;
                shape.scale = s.shapeScale0;
                vel.enabled = s.velOn0;
                if (s.velOn0)
                {
                    vel.x = s.vx0;
                    vel.y = s.vy0;
                    vel.z = s.vz0;
                    vel.space = s.velSpace0;
                }
                noise.enabled = s.noiseOn0;
                noise.strength = s.noiseStr;
                s.r.sharedMaterial = s.mat;
                s.r.renderMode = s.mode0;
                s.r.velocityScale = s.vScale0;
                s.r.lengthScale = s.lScale0;
                s.labKind = "";
                s.on = !(s.rate0 <= 0f && s.dist0 <= 0f && s.looping);
            }
            else
            {
                s.on = L.on;
                // Each max is raised to at least its min: lifeMin 3 with lifeMax 1 gives 3 to 3.
                main.startLifetime = new ParticleSystem.MinMaxCurve(L.lifeMin, Mathf.Max(L.lifeMin, L.lifeMax));
                main.startSize = new ParticleSystem.MinMaxCurve(L.sizeMin, Mathf.Max(L.sizeMin, L.sizeMax));
                main.startSpeed = new ParticleSystem.MinMaxCurve(L.speedMin, Mathf.Max(L.speedMin, L.speedMax));
                main.startColor = AuraParse.Col(L.color, Color.black);
                // The particle budget is clamped to 0 to 1000.
                main.maxParticles = Mathf.Clamp(L.max, 0, 1000);
                s.rateBase = Mathf.Max(0f, L.rate);
                s.distBase = Mathf.Max(0f, L.ratePerMetre);
                // The tether's rate over time stays zero; UpdateTether emits its particles by
                // hand, using tetherDensity.
                if (s == tether) s.rateBase = 0f; // the path emitter owns the tether's actual rate
                // A negative radius, or a stretchY of zero or less, leaves the shape module as it
                // stands.
                if (L.radius >= 0f)
                {
                    shape.radius = L.radius;
                }
                if (L.stretchY > 0f)
                {
                    shape.scale = new Vector3(1f, L.stretchY, 1f);
                }
                // Velocity is replaced in world space: a horizontal drift of ±0.05 and a vertical
                // speed from half to 1.5 times rise, so rise 0.4 gives 0.2 to 0.6 m/s.
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.World;
                vel.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
                vel.y = new ParticleSystem.MinMaxCurve(L.rise * 0.5f, L.rise * 1.5f);
                vel.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
                noise.enabled = L.noise > 0f;
                if (L.noise > 0f)
                {
                    noise.strength = L.noise;
                }
                // Height is a fraction of h; a negative value keeps the authored local position.
                if (L.height >= 0f)
                {
                    ps.transform.localPosition = new Vector3(s.localPos0.x, h * L.height, s.localPos0.z);
                }
                // "tail" prefers Tail2 and falls back to Tail3. An unknown name or a missing bone
                // keeps the aura placement, while a found bone takes the system with a zero
                // offset, overriding the height.
                var par = L.follow == "tail" ? (tail2 != null ? tail2 : tail3)
                    : L.follow == "chest" ? chestBone : L.follow == "head" ? headBone : null;
                if (par != null)
                {
                    ps.transform.SetParent(par, false);
                    ps.transform.localPosition = Vector3.zero;
                }
                // Any material name other than "bundle" or "streak" is treated as smoke.
                var kind = L.material == "bundle" ? ""
                    : L.material == "streak" ? "streak" : "smoke";
                var src = kind == "streak" ? streakBase : kind == "smoke" ? smokeBase : null;
                // A missing template means the bundle has no lab materials, so the system falls
                // back to its mat.
                if (src == null)
                {
                    s.r.sharedMaterial = s.mat;
                    s.labKind = "";
                    if (kind != "")
                    {
                        log?.Invoke("AURA: " + s.name + " wants the '" + kind + "' material but this bundle has no lab materials"
                            + " (rebuild the bundle): using the bundle mist");
                    }
                }
                else
                {
                    // one copy per system, rebuilt only when the material kind changes
                    if (s.labMat == null || s.labKind != kind)
                    {
                        if (s.labMat != null) { owned.Remove(s.labMat); Destroy(s.labMat); }
                        s.labMat = new Material(src);
                        s.labMat.name = s.name + "_" + kind;
                        owned.Add(s.labMat);
                    }
                    s.labKind = kind;
                    var m = s.labMat;
                    SetBlend(m, L.blend);
                    m.SetColor("_Color", Color.white);
                    m.SetFloat("_Soft", L.soft);
                    m.SetFloat("_NearStart", L.nearStart);
                    // The near end is kept at least 0.05 above the near start.
                    m.SetFloat("_NearEnd", Mathf.Max(L.nearStart + 0.05f, L.nearEnd));
                    m.SetFloat("_Erode", Mathf.Clamp01(L.erode));
                    m.SetFloat("_Reveal", L.reveal);
                    m.SetFloat("_TexBoost", L.density);
                    s.r.sharedMaterial = m;
                }
                // Without stretch, velocityScale and lengthScale keep their current values.
                s.r.renderMode = L.stretch > 0f ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
                if (L.stretch > 0f)
                {
                    s.r.lengthScale = L.stretch;
                    s.r.velocityScale = 0.5f;
                }
            }
            // Clearing removes live particles at once, so a switched-off system vanishes rather
            // than dying out.
            if (!s.on)
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            else if (s.looping && !hidden && fadeTarget > 0f && !ps.isPlaying)
            {
                ps.Play(true);
            }
        }

        /// <summary>
        /// Any other string, including null, gives alpha blending; _Mode records 0, 1 or 2.
        /// </summary>
        static void SetBlend(Material m, string blend)
        {
            // alpha (SrcAlpha / 1-SrcAlpha) / additive (SrcAlpha / One) / multiply (DstColor / Zero)
            int src = 5, dst = 10;
            float mode = 0f;
            if (blend == "additive") { src = 5; dst = 1; mode = 1f; }
            else if (blend == "multiply") { src = 2; dst = 0; mode = 2f; }
            m.SetFloat("_SrcBlend", src);
            m.SetFloat("_DstBlend", dst);
            m.SetFloat("_Mode", mode);
        }

        /// <summary>
        /// Every look builds its copies from the shipped materials, never from a previous look's
        /// copies. "ghost" replaces every slot, "overlay" adds a second skinned renderer, and any
        /// other mode stays lit. The old copies are destroyed only after the renderers have the new
        /// ones.
        /// </summary>
        void ApplyBody(BodyLook B)
        {
            // the previous look's copies are destroyed once the new ones are in place
            ghostLive.Clear();
            var prev = bodyOwned.ToArray();
            bodyOwned.Clear();
            string mode = B.mode;
            if (ghostBase == null && mode != "lit")
            {
                log?.Invoke("AURA: body mode '" + mode + "' needs the bundle's lab materials"
                    + " (rebuild the bundle): staying lit");
                mode = "lit";
            }
            var tint = AuraParse.Col(B.litTint, Color.white);
            // The cut applies to lit and overlay bodies only.
            bool cut = B.cut > 0f && mode != "ghost";
            // This check ignores the mode, so ghost mode also logs when the cut template is
            // absent.
            if (B.cut > 0f && tailCutBase == null)
            {
                log?.Invoke("AURA: body cut needs the bundle's tail-cut material"
                    + " (rebuild the bundle): no cut");
                cut = false;
            }
            // with no tint, emission or cut the shipped materials are used as they are
            bool identity = tint == Color.white && string.IsNullOrEmpty(B.emission) && !cut;
            for (int i = 0; i < bodies.Length; i++)
            {
                var shipped = bodyOrig[i];
                if (bodies[i] == null || shipped == null) continue;
                // the lit copies: the look's tint and emission, and the tail-cut material with its
                // alpha cutoff when the look cuts the body
                var lit = shipped;
                if (!identity)
                {
                    lit = new Material[shipped.Length];
                    for (int j = 0; j < shipped.Length; j++)
                    {
                        if (shipped[j] == null) continue;
                        // With a cut, every slot becomes a copy of the tail-cut template, named
                        // after the shipped slot.
                        var m = new Material(cut ? tailCutBase : shipped[j]);
                        m.name = shipped[j].name + (cut ? "_cut" : "_lab");
                        bodyOwned.Add(m);
                        if (cut)
                        {
                            m.SetFloat("_AlphaCutoff", Mathf.Clamp01(B.cut));
                            if (m.HasProperty("_AlphaCutoffShadow")) m.SetFloat("_AlphaCutoffShadow", Mathf.Clamp01(B.cut));
                            if (m.HasProperty("_AlphaCutoffPrepass")) m.SetFloat("_AlphaCutoffPrepass", Mathf.Clamp01(B.cut));
                        }
                        // The tint multiplies the shipped slot's base colour, not the template's.
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", shipped[j].GetColor("_BaseColor") * tint);
                        if (!string.IsNullOrEmpty(B.emission) && m.HasProperty("_EmissiveColor"))
                        {
                            // The parsed emission colour is scaled by emissionStrength; an
                            // unparsable string gives black.
                            m.SetColor("_EmissiveColor", AuraParse.Col(B.emission, Color.black) * B.emissionStrength);
                        }
                        lit[j] = m;
                    }
                }
                if (mode == "ghost")
                {
                    // Each slot gets its own ghost copy with the depth prepass allowed.
                    var g = new Material[shipped.Length];
                    for (int j = 0; j < shipped.Length; j++)
                    {
                        g[j] = Ghost(shipped[j], B, true);
                    }
                    bodies[i].sharedMaterials = g;
                }
                else if (mode == "overlay")
                {
                    // the body keeps its lit materials...
                    bodies[i].sharedMaterials = lit;
                    // ...while the ghost draws as a skinned overlay of the same mesh sharing its bones,
                    // so it deforms with the animation
                    var over = OverlayFor(i);
                    if (over != null)
                    {
                        // The overlay draws one ghost material built from the first shipped slot,
                        // without the prepass.
                        over.sharedMaterial = Ghost(shipped.Length > 0 ? shipped[0] : null, B, false);
                        over.enabled = true;
                    }
                }
                else
                {
                    bodies[i].sharedMaterials = lit;
                }
                // Overlays made by earlier looks remain but are disabled outside overlay mode.
                if (mode != "overlay" && overlays.TryGetValue(i, out var stale) && stale != null)
                {
                    stale.enabled = false;
                }
            }
            // Destroying last means no renderer points at a destroyed material during the swap.
            foreach (var p in prev)
            {
                if (p != null) Destroy(p);
            }
        }

        /// <summary>
        /// Made once per body index and cached. Only a SkinnedMeshRenderer with a mesh qualifies;
        /// otherwise it logs and returns null. The overlay is a sibling with the same local
        /// transform that shares the mesh, bones and root bone, so it deforms with the animation,
        /// and it casts no shadows.
        /// </summary>
        SkinnedMeshRenderer OverlayFor(int i)
        {
            if (overlays.TryGetValue(i, out var hit) && hit != null)
            {
                return hit;
            }
            var src = bodies[i] as SkinnedMeshRenderer;
            if (src == null || src.sharedMesh == null)
            {
                log?.Invoke("AURA: overlay needs a skinned body (" + bodies[i].name + " is not one)");
                return null;
            }
            var go = new GameObject("AuraOverlay");
            go.layer = src.gameObject.layer;
            go.transform.SetParent(src.transform.parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = src.sharedMesh;
            smr.bones = src.bones;
            smr.rootBone = src.rootBone;
            smr.localBounds = src.localBounds;
            smr.updateWhenOffscreen = src.updateWhenOffscreen;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            smr.receiveShadows = false;
            overlays[i] = smr;
            log?.Invoke("AURA: overlay renderer made for " + src.name + " (" + src.sharedMesh.subMeshCount
                + " submesh(es), " + src.bones.Length + " bones)");
            return smr;
        }

        /// <summary>
        /// Each call makes a fresh copy of ghostBase and registers it in bodyOwned and ghostLive.
        /// ApplyBody only calls this once ghostBase is known to exist. The body texture comes from
        /// _BaseColorMap when present, else _MainTex.
        /// </summary>
        Material Ghost(Material src, BodyLook B, bool prepass)
        {
            var m = new Material(ghostBase);
            m.name = "GhostBody_lab";
            bodyOwned.Add(m);
            if (src != null)
            {
                // the body's own texture and colour reach the ghost
                Texture tex = src.HasProperty("_BaseColorMap") ? src.GetTexture("_BaseColorMap")
                    : src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
                if (tex != null)
                {
                    m.SetTexture("_MainTex", tex);
                }
                if (src.HasProperty("_BaseColor")) m.SetColor("_TexTint", src.GetColor("_BaseColor"));
            }
            // a shimmering ghost blends as alpha and skips the depth prepass
            bool shimmerOn = B.shimmer > 0f;
            SetBlend(m, shimmerOn ? "alpha" : B.blend);
            // An empty or unparsable colour gives a dark, mostly opaque default.
            m.SetColor("_Color", AuraParse.Col(B.color, new Color(0.02f, 0.03f, 0.05f, 0.9f)));
            m.SetFloat("_TexAmount", Mathf.Clamp01(B.texture));
            m.SetColor("_RimColor", AuraParse.Col(B.rimColor, Color.white));
            m.SetFloat("_RimPower", B.rimPower);
            m.SetFloat("_RimIntensity", B.rimIntensity);
            m.SetFloat("_EdgeFade", Mathf.Clamp01(B.edgeFade));
            // equal fade ends mean no fade: they are pushed out of range instead
            bool fadeOn = !Mathf.Approximately(B.fadeStart, B.fadeEnd);
            // Equal ends become -100 and -99, and the fade noise is zeroed too.
            m.SetFloat("_FadeStart", fadeOn ? B.fadeStart : -100f);
            m.SetFloat("_FadeEnd", fadeOn ? B.fadeEnd : -99f);
            m.SetFloat("_FadeRadius", B.fadeRadius);
            m.SetFloat("_FadeRadiusSoft", B.fadeRadiusSoft);
            m.SetFloat("_FadeInvert", B.fadeInvert ? 1f : 0f);
            m.SetFloat("_FadeNoise", fadeOn ? B.fadeNoise : 0f);
            m.SetFloat("_Dissolve", Mathf.Clamp01(B.dissolve));
            m.SetFloat("_DissolveScale", B.dissolveScale);
            m.SetFloat("_DissolveSpeed", B.dissolveSpeed);
            m.SetFloat("_DissolveSoft", B.dissolveSoft);
            m.SetFloat("_Shimmer", B.shimmer);
            m.SetFloat("_ShimmerScale", B.shimmerScale);
            m.SetFloat("_Reveal", B.reveal);
            m.SetFloat("_DistFadeStart", B.rimFadeStart);
            m.SetFloat("_DistFadeEnd", B.rimFadeEnd);
            m.SetFloat("_Cull", 0f);
            m.SetFloat("_Flicker", 1f);
            // The depth prepass runs only when the caller allows it and shimmer is off.
            m.SetShaderPassEnabled("TransparentDepthPrepass", prepass && !shimmerOn);
            // 3000 is the start of Unity's transparent render queue.
            m.renderQueue = 3000;
            ghostLive.Add(m);
            return m;
        }

        /// <summary>
        /// Returns a multiplier from 0 to 1. For strobe, each time the clock passes strobeNext it
        /// schedules a dark window of 0.04 to 0.14 s and the next beat 0.25 to 2 s later, divided
        /// by speed (floored at 0.05). One beat in four is shortened to 0.15 of that gap. At speed
        /// 2, gaps run 0.125 to 1 s. "off" gives a steady 1, and any other style gives Perlin
        /// noise.
        /// </summary>
        float FlickerShape(FlickerLook F)
        {
            if (F.style == "strobe")
            {
                // beats, not noise: goes dark at strobeNext for a random slice, back on when it ends
                if (flickerT >= strobeNext)
                {
                    strobeEnd = flickerT + UnityEngine.Random.Range(0.04f, 0.14f);
                    strobeNext = flickerT + UnityEngine.Random.Range(0.25f, 2f)
                        / Mathf.Max(0.05f, F.speed)
                        * (UnityEngine.Random.value < 0.25f ? 0.15f : 1f);
                }
                return flickerT < strobeEnd ? 0f : 1f;
            }
            if (F.style == "off")
            {
                return 1f;
            }
            return Mathf.PerlinNoise(flickerT * F.speed, 0.3f);
        }

        /// <summary>
        /// Prefers the game's active camera, falling back to Camera.main.
        /// </summary>
        static Camera Cam()
        {
            var sor = StartOfRound.Instance;
            return sor != null && sor.activeCamera != null ? sor.activeCamera : Camera.main;
        }

        // cost LOD: every looping system's emission rate is scaled by (0 or minFraction..1) with camera
        // distance and an off-screen test, so a far or unseen itch costs little while a near one still
        // reads as a mist bank.
        float lod = 1f, lodPrev = 1f, lodTimer, camDist;
        /// <summary>
        /// True when the camera is at or past the look's cull distance; Update then turns off the
        /// glow and fog.
        /// </summary>
        bool culled;

        /// <summary>Set from outside to keep the aura's local fog off.</summary>
        public bool FogOff;
        /// <summary>
        /// Runs every 0.25 s; ApplyLook zeroes the timer to force a run on the next frame. Between
        /// near and far the level lerps from 1 to minFraction, and InverseLerp clamps beyond far.
        /// Example: near 10, far 30, minFraction 0.2 at 20 m gives t 0.5 and a level of 0.6. Past 4
        /// m the level is also capped at offscreenFraction when unseen.
        /// </summary>
        void UpdateLod(float dt)
        {
            lodTimer -= dt;
            if (lodTimer > 0f) return;
            lodTimer = 0.25f;
            var look = applied != null ? applied.lod : null;
            if (look == null) look = new LodLook();
            var cam = Cam();
            float want = 1f;
            culled = false;
            if (cam != null)
            {
                var heart = root.position + Vector3.up * (h * 0.5f);
                camDist = Vector3.Distance(cam.transform.position, heart);
                if (camDist >= look.cull)
                {
                    want = 0f;
                    culled = true;
                }
                else if (camDist > look.near)
                {
                    want = Mathf.Lerp(1f, look.minFraction,
                        Mathf.InverseLerp(look.near, Mathf.Max(look.near + 0.1f, look.far), camDist));
                }
                if (!culled && camDist > 4f)
                {
                    bool visible = GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(cam),
                        new Bounds(heart, new Vector3(3f, h + 1f, 3f)));
                    if (visible && StartOfRound.Instance != null
                        && Physics.Linecast(cam.transform.position, heart,
                            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    {
                        visible = false; // behind a wall: the frustum alone would keep it alive
                    }
                    if (!visible)
                    {
                        want = Mathf.Min(want, look.offscreenFraction);
                    }
                }
            }
            // LabOff zeroes the level, but culled still follows distance alone.
            if (LabOff) want = 0f;
            lodPrev = lod;
            lod = want;
            foreach (var s in systems)
            {
                if (!s.looping) continue;
                var em = s.ps.emission;
                // This is where a look's rates reach the emitters; the non-looping burst and
                // tether are skipped.
                em.rateOverTimeMultiplier = s.rateBase * lod;
                em.rateOverDistanceMultiplier = s.distBase * lod;
                // coming back in after a cull leaves a bare creature until the cloud refills, so a sharp
                // rise in LOD pops in part of what the lost rate would have produced
                if (s.on && !hidden && lod - lodPrev > 0.4f && s.rateBase > 0f)
                {
                    var life = s.ps.main.startLifetime;
                    // Constant lifetimes use the constant; other modes use the midpoint of
                    // constantMin and constantMax.
                    float l = life.mode == ParticleSystemCurveMode.Constant ? life.constant : (life.constantMin + life.constantMax) * 0.5f;
                    int pops = Mathf.Min((int)(s.rateBase * l * (lod - lodPrev) * 0.6f),
                        s.ps.main.maxParticles / 2 - s.ps.particleCount);
                    if (pops > 0)
                    {
                        s.ps.Emit(pops);
                    }
                }
            }
        }

        /// <summary>
        /// Order matters: the cost level is updated before the tether, which scales by it. Then
        /// come fade, flare decay and flicker, and only then the outputs. With no look, flicker is
        /// Perlin noise at speed 3, with light depth 0.15 and no body flicker.
        /// </summary>
        void Update()
        {
            float dt = Time.deltaTime;
            UpdateReveal();
            UpdateLod(dt);
            UpdateTether(dt);
            // The step is dt divided by the full-transition time, so a complete fade-out from 1
            // takes 2.5 s.
            fade = Mathf.MoveTowards(fade, fadeTarget, dt / (fadeTarget > fade ? 0.4f : 2.5f));
            glowBoost = Mathf.MoveTowards(glowBoost, 0f, dt * 1.5f);
            flickerT += dt;
            var F = applied != null ? applied.flicker : null;
            float flick = F != null ? FlickerShape(F) : Mathf.PerlinNoise(flickerT * 3f, 0.3f);
            float lf = F != null ? F.light : 0.15f;
            float bf = F != null ? F.body : 0f;
            if (glow != null)
            {
                // the look's flicker depth decides how much of the flicker reaches the light
                float mul = 1f - lf * (1f - flick);
                // The flare sits outside the fade: glowBase 2, glowMul 1, fade 0 and boost 1.5
                // give 3.
                glow.intensity = glowBase * glowMul * (fade * mul + glowBoost);
                glow.enabled = glowOn && !culled && !LabOff && glow.intensity > 0.01f;
            }
            if (fog != null)
            {
                // The fog stays while the fade is above 0.05, or during a flare above 0.2.
                bool want = fogOn && !FogOff && !culled && !LabOff && (fade > 0.05f || glowBoost > 0.2f);
                if (fog.activeSelf != want) fog.SetActive(want);
            }
            foreach (var kv in overlays)
            {
                var over = kv.Value;
                if (over == null || !over.enabled) continue;
                var src = bodies[kv.Key];
                // The overlay is hidden whenever its source body is destroyed, disabled, inactive
                // or forced off; it is written only on change.
                bool off = src == null || src.forceRenderingOff || !src.enabled
                    || !src.gameObject.activeInHierarchy;
                if (over.forceRenderingOff != off) over.forceRenderingOff = off;
            }
            if (ghostLive.Count > 0)
            {
                // the tail dissolve runs from a point past the tail tip toward the root bone; published
                // to every live ghost material of this instance
                Vector3 origin, axis;
                if (tail3 != null && tail2 != null && rootBone != null)
                {
                    // The origin is extrapolated one segment past Tail3: Tail2 at (0,0,-1) and
                    // Tail3 at (0,0,-2) give (0,0,-3), with the axis pointing toward the root
                    // bone.
                    origin = tail3.position + (tail3.position - tail2.position);
                    axis = (rootBone.position - origin).normalized;
                }
                else
                {
                    origin = root.position;
                    axis = root.up;
                }
                // The same dip formula as the light, with the look's body depth.
                float body = 1f - bf * (1f - flick);
                foreach (var m in ghostLive)
                {
                    if (m == null) continue;
                    m.SetVector(FadeOrigin, origin);
                    m.SetVector(FadeAxis, axis);
                    m.SetFloat(FlickerId, body);
                }
            }
        }

        /// <summary>Counts the live particles of every drawn system and adds their approximate screen
        /// coverage (viewport fraction per particle, capped at one) to <paramref name="coverage"/>.</summary>
        public int Measure(Camera cam, ParticleSystem.Particle[] buf, ref float coverage)
        {
            int n = 0;
            float tanHalf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = Mathf.Max(0.1f, cam.aspect);
            foreach (var s in systems)
            {
                if (s.r == null || !s.r.enabled || s.r.forceRenderingOff || s.ps.particleCount == 0) continue;
                int got = s.ps.GetParticles(buf);
                n += got;
                bool localSpace = s.ps.main.simulationSpace == ParticleSystemSimulationSpace.Local;
                for (int i = 0; i < got; i++)
                {
                    // Local-space particles are moved into world space before projecting.
                    Vector3 w = localSpace ? s.ps.transform.TransformPoint(buf[i].position) : buf[i].position;
                    Vector3 vp = cam.WorldToViewportPoint(w);
                    if (vp.z <= 0.05f || vp.x < -0.3f || vp.x > 1.3f || vp.y < -0.3f || vp.y > 1.3f) continue;
                    float uvRadius = buf[i].GetCurrentSize(s.ps) / (2f * tanHalf * vp.z);
                    coverage += Mathf.Min(1f, uvRadius * uvRadius / aspect); // a particle cannot cover more than the screen
                }
            }
            return n;
        }

        /// <summary>
        /// Removes the instance from All and destroys every material copy it created, both the
        /// permanent ones and the current look's.
        /// </summary>
        void OnDestroy()
        {
            All.Remove(this);
            foreach (var m in owned) if (m != null) Destroy(m);
            foreach (var m in bodyOwned) if (m != null) Destroy(m);
        }
    }
}
