/*
 * Draws a one-eyed darkness overlay, and builds small props and a face decal from Unity primitives
 * and the game's blood decal. TTIHalfBlind is a persistent singleton created on the first Set
 * call. Update fades a shared alpha and switches the overlay off when the round or the local
 * player goes away. LateUpdate puts that alpha on a canvas group placed under the HUD's report
 * canvas, and OnGUI draws the same picture with IMGUI only while that placement is missing.
 * PratfallFx keeps three lit materials and one grin texture in static fields, builds each on first
 * use and shares them among all props. PaintGrin is a coroutine that the caller must start; it
 * waits for a dead body before projecting the grin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace TrueTerrorInside
{
    /// <summary>
    /// Darkens the right part of the screen with a torn edge, as if one eye were blind.
    /// Fades in when switched on and out when switched off or when the round ends.
    /// </summary>
    public class TTIHalfBlind : MonoBehaviour
    {
        /// <summary>
        /// Created by Set and read by the static On and Set members; there is at most one overlay
        /// at a time.
        /// </summary>
        private static TTIHalfBlind inst;
        private Texture2D black, edge;
        /// <summary>
        /// Current opacity from 0 to 1. Both draw paths use it, so the fade looks the same
        /// whichever one is active.
        /// </summary>
        private float alpha;
        private bool on;
        /// <summary>
        /// Time.time of the last Set call. It gives the ship-phase check in Update a three-second
        /// grace after switching.
        /// </summary>
        private float since;
        private RectTransform ui;
        private RawImage uiBlack, uiEdge;
        private CanvasGroup uiGroup;
        /// <summary>
        /// Set once HUD placement has failed for good. EnsureUi then stops retrying every frame,
        /// and OnGUI keeps drawing.
        /// </summary>
        private bool uiFailed;

        /// <summary>Whether the overlay is currently switched on.</summary>
        public static bool On { get { return inst != null && inst.on; } }

        /// <summary>
        /// Builds the host object on first use; DontDestroyOnLoad keeps it, and its fade, across
        /// scene loads. Calling Set again with the same value still restarts the grace timer.
        /// </summary>
        public static void Set(bool v)
        {
            if (inst == null)
            {
                var g = new GameObject("TTIHalfBlind");
                DontDestroyOnLoad(g);
                inst = g.AddComponent<TTIHalfBlind>();
            }
            inst.on = v;
            inst.since = Time.time;
            Plugin.Logger.LogInfo("[Pratfall] one-eye overlay " + (v ? "ON" : "off"));
        }

        private void Update()
        {
            if (on)
            {
                var round = StartOfRound.Instance;
                var plr = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                // Switches off when there is no round or local player, when that player is dead,
                // or when the ship phase is reached more than 3 s after switching on. The grace
                // lets Set(true) stick even if it is called while inShipPhase is still true.
                if (round == null || plr == null || plr.isPlayerDead ||
                    (Time.time - since > 3f && round.inShipPhase))
                    Set(false); // the round ended around us
            }
            // Fades in at 6 per second (0 to 1 in about 0.17 s) and out at 1.5 per second (about
            // 0.67 s).
            alpha = Mathf.MoveTowards(alpha, on ? 1f : 0f, Time.deltaTime * (on ? 6f : 1.5f));
        }

        private void MakeTextures()
        {
            if (black == null)
            {
                // A single black pixel that both draw paths stretch over the dark part.
                black = new Texture2D(1, 1);
                black.SetPixel(0, 0, Color.black);
                black.Apply();
            }
            if (edge == null)
            {
                edge = new Texture2D(128, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                // A fixed seed makes the torn noise come out the same every time the texture is
                // built.
                var rng = new System.Random(3);
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        // Opaque on the left, gone by the right edge, with
                        // torn-looking noise on the transition.
                        float t = 1f - x / 127f;
                        // Smoothstep of a left-to-right ramp: x=0 gives 1, x=127 gives 0, and x=64
                        // gives about 0.5.
                        t = t * t * (3f - 2f * t);
                        // jag lies in [-0.09, 0.09] and is weighted by 1-|2t-1|, which is 1 at
                        // t=0.5 and 0 at either end. So t=0.5 gives alpha 0.5±0.09, while fully
                        // opaque and fully clear columns stay untouched.
                        float jag = (float)rng.NextDouble() * 0.18f - 0.09f;
                        edge.SetPixel(x, y, new Color(0.02f, 0f, 0f, Mathf.Clamp01(t + jag * (1f - Mathf.Abs(2f * t - 1f)))));
                    }
                edge.Apply();
            }
        }

        // A full-height UGUI image under the overlay root, stretched between the given
        // horizontal anchors.
        private RawImage Img(string name, Texture tex, float x0, float x1)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Gives the child the same layer as the overlay root, which itself took the canvas
            // root's layer.
            go.layer = ui.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.SetParent(ui, false);
            rt.anchorMin = new Vector2(x0, 0f);
            rt.anchorMax = new Vector2(x1, 1f);
            // Zero offsets make the rect fill exactly its anchor range, e.g. 55.5% to 105% of the
            // screen width for the black panel.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var img = go.AddComponent<RawImage>();
            img.texture = tex;
            // Not a raycast target, so clicks pass through the overlay to the UI below it.
            img.raycastTarget = false;
            return img;
        }

        // A full-screen rect on the root canvas of the day report, placed just before the
        // report's top-level ancestor so the report draws over it.
        private bool EnsureUi()
        {
            // Once the rect exists, later calls return at once.
            if (ui != null) return true;
            if (uiFailed) return false;
            try
            {
                var hud = HUDManager.Instance;
                // Returns without setting uiFailed, so placement is tried again next frame until
                // the HUD exists.
                if (hud == null || hud.endgameStatsAnimator == null) return false;
                Transform screen = hud.endgameStatsAnimator.transform;
                Canvas canvas = screen.GetComponentInParent<Canvas>();
                if (canvas == null)
                {
                    uiFailed = true;
                    Plugin.Logger.LogInfo("[Pratfall] one-eye overlay: the report has no canvas, drawing on top instead");
                    return false;
                }
                Transform root = canvas.rootCanvas.transform;
                while (screen.parent != null && screen.parent != root) screen = screen.parent;
                MakeTextures();
                var go = new GameObject("TTIHalfBlindUI", typeof(RectTransform));
                go.layer = root.gameObject.layer;
                ui = (RectTransform)go.transform;
                ui.SetParent(root, false);
                ui.anchorMin = Vector2.zero;
                ui.anchorMax = Vector2.one;
                ui.offsetMin = ui.offsetMax = Vector2.zero;
                // Takes the report ancestor's index and pushes that ancestor one place later. UGUI
                // draws later siblings on top, so the report covers the overlay.
                ui.SetSiblingIndex(screen.GetSiblingIndex());
                uiGroup = go.AddComponent<CanvasGroup>();
                uiGroup.blocksRaycasts = false;
                uiGroup.interactable = false;
                // Starts invisible; LateUpdate sets the real alpha.
                uiGroup.alpha = 0f;
                // The black panel reaches 5% past the right edge, so the sideways sway never
                // uncovers that edge.
                uiBlack = Img("Black", black, 0.555f, 1.05f);
                // The edge strip spans 40% to 56% and overlaps the black panel by half a percent,
                // so no seam shows.
                uiEdge = Img("Edge", edge, 0.4f, 0.56f);
                // A uvRect with x=1 and width -1 mirrors the texture. Its opaque left column lands
                // against the black panel and fades out leftward.
                uiEdge.uvRect = new Rect(1f, 0f, -1f, 1f);
                Plugin.Logger.LogInfo(string.Format(
                    "[Pratfall] one-eye overlay: on the HUD canvas '{0}' under '{1}' (child {2} of {3}), the day report draws over it",
                    root.name, screen.name, ui.GetSiblingIndex(), root.childCount));
                return true;
            }
            catch (Exception ex)
            {
                uiFailed = true;
                // Drops the partial reference, because OnGUI draws only while ui is null.
                ui = null;
                Plugin.Logger.LogWarning("[Pratfall] one-eye overlay: HUD placement failed, drawing on top instead: " + ex.Message);
                return false;
            }
        }

        private void LateUpdate()
        {
            // Alpha below 0.001 counts as faded out; the canvas group is hidden but kept for
            // reuse.
            if (alpha <= 0.001f)
            {
                if (uiGroup != null && uiGroup.alpha != 0f) uiGroup.alpha = 0f;
                return;
            }
            // Placement is only attempted while visible, so nothing is built before the first
            // fade-in.
            if (!EnsureUi()) return;
            uiGroup.alpha = alpha;
            // Sways by ±0.6% of the width, with a period of 2π/1.3, about 4.8 s.
            ui.anchoredPosition = new Vector2(
                -Mathf.Sin(Time.time * 1.3f) * ui.rect.width * 0.006f, 0f);
        }

        // Fallback when the overlay could not be placed on the HUD: draw it on top with IMGUI.
        private void OnGUI()
        {
            // Draws only while visible and while no HUD rect exists.
            if (alpha <= 0.001f || ui != null) return;
            MakeTextures();
            // A low GUI.depth draws this over OnGUI content that has a higher depth.
            GUI.depth = -9000;
            Color keep = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            float s = Screen.width, h = Screen.height;
            float sway = Mathf.Sin(Time.time * 1.3f) * s * 0.006f;
            // The left edge moves with the sway, and the width grows by the same amount, so the
            // right edge always stays at Screen.width.
            GUI.DrawTexture(new Rect(s * 0.56f - sway, 0f, s * 0.44f + sway, h), black);
            // Placed 1 px to the right so it overlaps the black rect. It uses the same mirrored
            // coordinates as the HUD path.
            GUI.DrawTextureWithTexCoords(new Rect(s * 0.40f - sway + 1f, 0f, s * 0.16f, h), edge, new Rect(1f, 0f, -1f, 1f));
            // Restores the colour so later IMGUI drawing is not tinted.
            GUI.color = keep;
        }
    }

    /// <summary>
    /// Shared helpers for the Pratfall effects: cached materials, collider-less primitives
    /// and the props and decals built from them.
    /// </summary>
    public static class PratfallFx
    {
        /// <summary>
        /// Built on first use by Lit, then shared by every prop.
        /// </summary>
        private static Material steel, red, white;
        private static Texture2D grinTex;

        /// <summary>Offset of the needle from the hand along its local x axis, in metres at scale 1.</summary>
        public const float NeedlePalm = 0.016f;

        /// <summary>
        /// Returns the cached material if it exists. Otherwise it builds one on HDRP/Lit, or on
        /// Standard when HDRP/Lit cannot be found, and sets the colour under both shaders' names.
        /// </summary>
        private static Material Lit(ref Material cache, Color c, float metal, float smooth, Color? emit = null)
        {
            if (cache != null) return cache;
            var m = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("Standard"));
            m.SetColor("_BaseColor", c);
            m.color = c; // the Standard fallback too
            // The property checks skip settings the chosen shader does not have.
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (emit.HasValue && m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", emit.Value);
            cache = m;
            return m;
        }

        /// <summary>
        /// Fully metallic and very smooth, with a faint emissive colour where the shader supports
        /// one.
        /// </summary>
        public static Material Steel { get { return Lit(ref steel, new Color(0.85f, 0.86f, 0.9f), 1f, 0.95f, new Color(0.02f, 0.02f, 0.025f)); } }
        public static Material Red { get { return Lit(ref red, new Color(0.75f, 0.04f, 0.05f), 0f, 0.85f); } }
        public static Material White { get { return Lit(ref white, new Color(0.9f, 0.88f, 0.8f), 0f, 0.7f); } }

        /// <summary>A primitive with its collider removed and shadows off.</summary>
        public static GameObject Prim(PrimitiveType t, string name, Transform parent, Material m)
        {
            // Built-in primitives come with a collider. Destroy removes it at the end of the
            // frame, so props never take part in physics after that.
            var go = GameObject.CreatePrimitive(t);
            go.name = name;
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            if (parent != null) go.transform.SetParent(parent, false);
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>Sets the local scale so the transform has the given size in world units,
        /// whatever the parent's own scale.</summary>
        public static void WorldSize(Transform t, Vector3 size)
        {
            // Divides the wanted world size by the parent's absolute lossy scale on each axis. For
            // example, with a parent at scale 2, a 0.022 m size becomes a local 0.011. The 1e-5
            // floor keeps a zero scale from dividing by zero.
            Vector3 ps = t.parent != null ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(size.x / Mathf.Max(1e-5f, Mathf.Abs(ps.x)),
                                       size.y / Mathf.Max(1e-5f, Mathf.Abs(ps.y)),
                                       size.z / Mathf.Max(1e-5f, Mathf.Abs(ps.z)));
        }

        /// <summary>A syringe held in the hand, to <paramref name="scale"/>.</summary>
        public static GameObject Needle(Transform hand, float scale)
        {
            var root = new GameObject("PratfallNeedle").transform;
            root.SetParent(hand, false);
            // inv turns world metres into hand-local units, using only the hand's y scale. A hand
            // at scale 0.5 gives inv 2, so the -0.032·scale local offset comes out as 0.016·scale
            // metres.
            float hs = hand.lossyScale.y, inv = 1f / Mathf.Max(1e-5f, Mathf.Abs(hs));
            root.localPosition = new Vector3(-NeedlePalm * scale * inv, 0f, 0f);
            var barrel = Prim(PrimitiveType.Cylinder, "Barrel", root, White).transform;
            // A Unity cylinder is 2 units tall at scale 1, so the barrel is 0.07 m and spans about
            // 0.0025 to 0.0725 m. The 0.17 m shaft, centred at 0.1575, starts right where the
            // barrel ends.
            barrel.localPosition = new Vector3(0f, 0.0375f * scale * inv, 0f);
            WorldSize(barrel, new Vector3(0.022f, 0.035f, 0.022f) * scale);
            var shaft = Prim(PrimitiveType.Cylinder, "Shaft", root, Steel).transform;
            shaft.localPosition = new Vector3(0f, 0.1575f * scale * inv, 0f);
            WorldSize(shaft, new Vector3(0.0045f, 0.085f, 0.0045f) * scale);
            return root.gameObject;
        }

        /// <summary>A red balloon on a string, held in the hand, to <paramref name="scale"/>.</summary>
        public static GameObject Balloon(Transform hand, float scale)
        {
            var root = new GameObject("PratfallBalloon").transform;
            root.SetParent(hand, false);
            float inv = 1f / Mathf.Max(1e-5f, Mathf.Abs(hand.lossyScale.y));
            var strFig = Prim(PrimitiveType.Cylinder, "String", root, White).transform;
            // The string is 0.26 m long (the cylinder is twice its y scale), from 0.04 to 0.30 m
            // above the hand.
            strFig.localPosition = new Vector3(0f, 0.17f * scale * inv, 0f);
            WorldSize(strFig, new Vector3(0.003f, 0.13f, 0.003f) * scale);
            var balloon = Prim(PrimitiveType.Sphere, "Balloon", root, Red).transform;
            // The sphere is 1 unit across at scale 1, so the balloon spans 0.275 to 0.525 m and
            // overlaps the string's top end by 0.025 m.
            balloon.localPosition = new Vector3(0f, 0.4f * scale * inv, 0f);
            WorldSize(balloon, new Vector3(0.21f, 0.25f, 0.21f) * scale);
            return root.gameObject;
        }

        /// <summary>A thin steel wire across the path at ankle height, in world space, reaching
        /// to the nearest walls on either side (at most 2.5 m each way). Its direction is
        /// across the horizontal part of <paramref name="pathDir"/>.</summary>
        public static GameObject Wire(Vector3 at, Vector3 pathDir)
        {
            pathDir.y = 0f;
            // A vertical or zero direction falls back to world forward, so the cross product below
            // never collapses to zero.
            if (pathDir.sqrMagnitude < 1e-4f) pathDir = Vector3.forward;
            // A horizontal unit vector perpendicular to the path; each raycast below follows one
            // of its two directions.
            Vector3 across = Vector3.Cross(Vector3.up, pathDir.normalized);
            float left = 2.5f, right = 2.5f;
            // Without a round, -1 lets the rays hit every layer.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            Vector3 origin = at + Vector3.up * 0.14f;
            if (Physics.Raycast(origin, across, out var hit, 2.5f, mask, QueryTriggerInteraction.Ignore))
                left = hit.distance;
            if (Physics.Raycast(origin, -across, out var hit2, 2.5f, mask, QueryTriggerInteraction.Ignore))
                right = hit2.distance;
            // Each end stops at the wall it hit, or 2.5 m out if nothing was hit. For example, a
            // wall 1.2 m away on one side and none on the other gives a 3.7 m wire.
            Vector3 a = origin + across * left, b = origin - across * right;
            var wire = Prim(PrimitiveType.Cylinder, "PratfallWire", null, Steel).transform;
            wire.position = (a + b) * 0.5f;
            // The cylinder's axis is its local y, so it is turned onto the wire's direction.
            wire.rotation = Quaternion.FromToRotation(Vector3.up, (a - b).normalized);
            // Half the length, because the cylinder is 2 units tall; 3.7 m of wire gives a y scale
            // of 1.85. With no parent, localScale is the world scale.
            wire.localScale = new Vector3(0.006f, (a - b).magnitude * 0.5f, 0.006f);
            return wire.gameObject;
        }

        // ---- Grin: a red arc across a dead body's face ----------------------------------

        // A red smile arc on a transparent background.
        private static Texture2D GrinTexture()
        {
            // Built once and cached for every later grin.
            if (grinTex != null) return grinTex;
            var tex = new Texture2D(256, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // A fixed seed places the drips the same way every time.
            var rng = new System.Random(65);
            var px = new Color[256 * 128];
            var red = new Color(0.32f, 0.015f, 0.02f, 1f);
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 256; x++)
                {
                    // The outer ellipse is centred at (128,92) with radii 110×70, and the inner
                    // one at (128,108) with radii 104×58. Row 0 is the bottom in Unity textures.
                    float dx = (x - 128f) / 110f, dy = (y - 92f) / 70f;
                    float idx = (x - 128f) / 104f, idy = (y - 108f) / 58f;
                    // A crescent: inside the outer ellipse, below row 92 and outside the inner
                    // ellipse. At the centre column it is red from row 23 to 49, and near x=20 it
                    // is a thin band around rows 79–91, so the tips rise.
                    bool mouth = dx * dx + dy * dy < 1f && y < 92 && idx * idx + idy * idy > 1f;
                    // Transparent pixels keep the same red RGB, so texture filtering at the border
                    // only changes alpha.
                    px[y * 256 + x] = mouth ? red : new Color(red.r, red.g, red.b, 0f);
                }
            // a few drips running down from the arc
            for (int cut = 0; cut < 9; cut++)
            {
                // Drips start at columns 40 to 215, run 12 to 37 rows and are 2 to 4 pixels wide.
                int cx = 40 + rng.Next(176), len = 12 + rng.Next(26), wide = 2 + rng.Next(3);
                float u = (cx - 128f) / 110f;
                if (u * u >= 1f) continue;
                // The lower edge of the outer ellipse at that column, 3 rows up into the red band;
                // cx=128 gives 92-70+3=25.
                int topY = (int)(92f - 70f * Mathf.Sqrt(1f - u * u)) + 3;
                // Runs the drip downward for len rows and stops at row 0; topY 25 with len 30 ends
                // at row 0.
                for (int y = topY; y > topY - len && y >= 0; y--)
                    for (int x = cx - wide / 2; x <= cx + wide / 2; x++)
                        if (x >= 0 && x < 256) px[y * 256 + x] = red;
                // A blob twice as wide, over four rows around the drip's end.
                for (int y = topY - len - 2; y <= topY - len + 1; y++)
                    for (int x = cx - wide; x <= cx + wide; x++)
                        if (x >= 0 && x < 256 && y >= 0) px[y * 256 + x] = red;
            }
            // One SetPixels call and one Apply upload the whole image at once.
            tex.SetPixels(px);
            tex.Apply();
            grinTex = tex;
            return tex;
        }

        /// <summary>Waits up to five seconds for the player's dead body, then projects the grin
        /// on its head from <paramref name="faceDir"/>, using a copy of the game's blood decal
        /// with the grin texture.</summary>
        public static IEnumerator PaintGrin(PlayerControllerB p, Vector3 faceDir, Action<string> log)
        {
            float wait = 0f;
            // Yields one frame per pass and adds up frame time, giving up after about five
            // seconds.
            while (p.deadBody == null && wait < 5f) { wait += Time.deltaTime; yield return null; }
            DeadBodyInfo dbi = p.deadBody;
            if (dbi == null) { log("GRIN: no body to paint"); yield break; }
            Transform head = null;
            // Searches inactive children too and takes the first bone named spine.004 or
            // containing "head", in hierarchy order.
            foreach (var t in dbi.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (n == "spine.004" || n.Contains("head")) { head = t; break; }
            }
            if (head == null && dbi.bodyParts != null && dbi.bodyParts.Length > 0)
                head = dbi.bodyParts[0].transform;
            StartOfRound round = StartOfRound.Instance;
            if (head == null || round == null || round.playerBloodPrefab == null)
            {
                log("GRIN: no head (" + (head != null) + ") or blood prefab");
                yield break;
            }
            Vector3 localDir = head.InverseTransformDirection(faceDir.normalized);
            // Made a child of the head, so the decal moves with the body.
            GameObject dec = UnityEngine.Object.Instantiate(round.playerBloodPrefab, head);
            dec.name = "PratfallGrin";
            Component dp = null;
            // Finds the projector by type name and sets it through reflection, so the code needs
            // no compile-time reference to that component type.
            foreach (var c in dec.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name == "DecalProjector") { dp = c; break; }
            if (dp == null)
            {
                log("GRIN: blood prefab has no DecalProjector");
                UnityEngine.Object.Destroy(dec);
                yield break;
            }
            // Own copy of the material, with the grin texture and a white tint.
            var matProp = dp.GetType().GetProperty("material");
            var bloodMat = matProp != null ? matProp.GetValue(dp) as Material : null;
            if (bloodMat != null)
            {
                var m = new Material(bloodMat);
                m.name = "PratfallGrinDecal";
                if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", GrinTexture());
                // A white tint lets the grin texture show in its own colour.
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                matProp.SetValue(dp, m);
            }
            var tr = dec.transform;
            Vector3 worldDir = head.TransformDirection(localDir);
            // Placed 0.35 m out from the head along the face direction, and 2 cm up.
            tr.position = head.position + worldDir * 0.35f + Vector3.up * 0.02f;
            // When the face points within about 26° of straight up or down (dot above 0.9), world
            // up cannot serve as the up vector. The player's backward direction, flattened across
            // the face direction, is used instead.
            Vector3 down = Mathf.Abs(Vector3.Dot(worldDir, Vector3.up)) > 0.9f
                ? Vector3.ProjectOnPlane(-p.transform.forward, worldDir)
                : Vector3.up;
            // Project back towards the face.
            tr.rotation = Quaternion.LookRotation(-worldDir, down.sqrMagnitude > 1e-4f ? down : Vector3.forward);
            var sizeProp = dp.GetType().GetProperty("size");
            if (sizeProp != null)
                sizeProp.SetValue(dp, new Vector3(1f, 0.55f, 1f));
            // Sets the world size whatever the head bone's own scale is.
            WorldSize(tr, new Vector3(0.34f, 0.34f, 0.7f));
            // Activates the copy, in case the prefab is stored inactive.
            dec.SetActive(true);
            log("GRIN painted on " + p.playerUsername + "'s face (head bone " + head.name + ")");
        }

    }
}
