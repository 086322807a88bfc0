/*
 * Darkens the player's view by moving a fade amount toward a target each frame and scaling the
 * screen image's colour by it. FadeTo creates one persistent fade object on first use and only
 * sets the target, the speed and the death timer. Update advances the amount and calls Apply,
 * which is where the colour gets written. When no screen image exists, OnGUI draws a black overlay
 * instead.
 */
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace TrueTerrorInside
{
    /// <summary>
    /// Your screen fade - tints HUD.playerScreenTexture.
    /// FadeTo only changes the target; the actual alpha/colour lives here and is the ONLY thing that writes it,
    /// applied every frame in Update. Falls back to a full-screen overlay when the screen image is missing.
    /// </summary>
    public class TTIScreen : MonoBehaviour
    {
        static TTIScreen inst;
        Texture2D tex;
        /// <summary>
        /// rate is in alpha units per second; deadSince is -1 while no death timer is running.
        /// </summary>
        float alpha, target, rate = 1f, deadSince = -1f;
        Graphic screen; Color screenBase = Color.white;
        bool tinted, warned;

        public static void FadeTo(float a, float seconds)
        {
            if (inst == null)
            {
                var go = new GameObject("TTIScreenFade"); DontDestroyOnLoad(go); inst = go.AddComponent<TTIScreen>();
            }
            if (Plugin.Cfg.DebugLogging.Value)
            {
                var st = new StackTrace(1, false); string who = "";
                for (int i = 0; i < Mathf.Min(3, st.FrameCount); i++)
                { MethodBase m = st.GetFrame(i).GetMethod(); who += (i > 0 ? " < " : "") + (m != null ? m.DeclaringType?.Name + "." + m.Name : "?"); }
                Plugin.Logger.LogInfo($"[TTIScreen] FadeTo({a:0.00}, {seconds:0.00}s) at t={UnityEngine.Time.time:0.00} from {who}; was alpha {(inst != null ? inst.alpha : 0f):0.00}");
            }
            inst.target = Mathf.Clamp01(a);
            // A 2 second fade gives a rate of 0.5 per second; 0.01 seconds or less gives 1000,
            // which finishes within one frame.
            inst.rate = seconds <= 0.01f ? 1000f : 1f / seconds;
            inst.deadSince = -1f;
        }

        public static string State() => inst == null ? "no fade object" : $"alpha {inst.alpha:0.00} -> {inst.target:0.00}, screen {(inst.screen != null ? inst.screen.color.ToString() : "none")}";

        public static void Clear()
        {
            if (inst != null) { inst.target = 0f; inst.alpha = 0f; inst.Apply(); }
        }

        Graphic Screen()
        {
            // The image is cached, and its colour is saved as the base on the first lookup, so
            // tints scale from that saved colour.
            if (screen != null) return screen;
            var hud = HUDManager.Instance;
            if (hud != null && hud.playerScreenTexture != null) { screen = hud.playerScreenTexture; screenBase = screen.color; }
            else if (!warned) { warned = true; Plugin.Logger.LogWarning("[TTIScreen] player screen image not found; using a full-screen overlay (covers the HUD)"); }
            return screen;
        }

        void Update()
        {
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (target > 0f && (player == null || player.isPlayerDead)) // a held fade has to lift once you are back in your own (dead-spectated) view
            {
                if (deadSince < 0f) deadSince = Time.time;
                // After 1.2 seconds without a live player, the fade is released at 1/1.5 per
                // second, so full darkness lifts in 1.5 seconds.
                if (Time.time - deadSince > 1.2f) { target = 0f; rate = 1f / 1.5f; }
            }
            else deadSince = -1f;
            alpha = Mathf.MoveTowards(alpha, target, rate * Time.deltaTime);
            Apply();
        }

        void Apply()
        {
            var s = Screen();
            if (s == null) return;
            if (alpha > 0.001f)
            {
                // With alpha 0.75, k is 0.25, so a white base becomes 0.25 grey and its own alpha
                // is kept. The tinted flag lets the base colour be written back once when alpha
                // reaches zero.
                float k = 1f - alpha;
                s.color = new Color(screenBase.r * k, screenBase.g * k, screenBase.b * k, screenBase.a);
                tinted = true;
            }
            else if (tinted) { s.color = screenBase; tinted = false; }
        }

        void OnGUI()
        {
            if (alpha <= 0.001f || screen != null) return; // no full-screen veil when the screen texture owns the look
            if (tex == null) { tex = new Texture2D(1, 1); tex.SetPixel(0, 0, Color.black); tex.Apply(); }
            GUI.depth = -10000;
            // The alpha in GUI.color sets how opaque the black texture is drawn. The previous GUI
            // colour is put back afterwards.
            Color prev = GUI.color; GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height), tex);
            GUI.color = prev;
        }
    }
}
