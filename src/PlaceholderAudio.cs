/*
 * Builds sound cues in code as mono 44.1 kHz AudioClips, so no clip assets are loaded. Most public
 * methods pass a formula of time to Make, which samples it over the clip length, scales it so the
 * loudest sample is 0.9, and caches the clip by name; later calls with that name return the stored
 * clip. Most formulas sum Piano notes, each a decaying fundamental with faster-fading overtones,
 * and some add Noise. MashLoop fills its own buffer with timed, overlapping chords but normalizes
 * and caches the same way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueTerrorInside
{
    // Synthesizes our audio cues at runtime: no clip assets needed.
    // Piano: a struck note is bright and then decays into a soft body.
    public static class PlaceholderAudio
    {
        /// <summary>
        /// Clips by name; a cached clip that Unity has destroyed compares equal to null and is
        /// rebuilt.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// One seeded generator feeds every Noise call, so a clip's exact noise depends on which
        /// clips were built before it in the session.
        /// </summary>
        private static readonly System.Random rng = new System.Random(1234);

        const int Rate = 44100;

        static AudioClip Make(string name, float seconds, Func<float, float> f)
        {
            if (cache.TryGetValue(name, out AudioClip ex) && ex != null) return ex;
            // Rounding up keeps a partial last sample: 2.5 s gives 110250 samples.
            int n = Mathf.CeilToInt(seconds * Rate);
            float[] d = new float[n];
            float peak = 0f;
            for (int i = 0; i < n; i++)
            {
                d[i] = f(i / (float)Rate);
                peak = Mathf.Max(peak, Mathf.Abs(d[i]));
            }
            // Scaling by the peak leaves 10% headroom; an all-silent formula has peak 0 and is
            // stored unscaled, avoiding a divide by zero.
            if (peak > 0f)
                for (int i = 0; i < n; i++) d[i] = d[i] / peak * 0.9f;
            AudioClip c = AudioClip.Create(name, n, 1, Rate, false);
            c.SetData(d, 0);
            cache[name] = c;
            return c;
        }

        // One piano-ish note starting at t=0.
        static float Piano(float t, float freq, float decay)
        {
            // Overtones at 2, 3 and about 4 times the pitch fade 1.6, 2.2 and 3 times faster than
            // the fundamental, so the note starts bright and settles into its base tone.
            float env = Mathf.Exp(-t * decay);
            float s = Mathf.Sin(2f * Mathf.PI * freq * t) * env
                    + 0.5f * Mathf.Sin(2f * Mathf.PI * freq * 2f * t) * Mathf.Exp(-t * decay * 1.6f)
                    + 0.25f * Mathf.Sin(2f * Mathf.PI * freq * 3f * t) * Mathf.Exp(-t * decay * 2.2f)
                    + 0.12f * Mathf.Sin(2f * Mathf.PI * freq * 4.01f * t) * Mathf.Exp(-t * decay * 3f);
            // For the first 10 ms a 1800 Hz tone fading linearly to zero adds the strike; at t =
            // 0.005 it is at half strength.
            float click = t < 0.01f ? Mathf.Sin(2f * Mathf.PI * 1800f * t) * (1f - t / 0.01f) * 0.3f : 0f;
            return s + click;
        }

        static float Noise() => (float)(rng.NextDouble() * 2.0 - 1.0);

        // A single struck note by index, for the piano's own keys.
        public static AudioClip Note(int index)
        {
            float[] freqs = { 110f, 146.8f, 164.8f, 220f, 261.6f };
            // Any index maps onto the five pitches: 7 gives 7 % 5 = 2, 164.8 Hz, and -3 gives 3,
            // 220 Hz; the cache key keeps the raw index, so 7 and 2 are separate clips of one
            // pitch.
            float f = freqs[Mathf.Abs(index) % freqs.Length];
            return Make("tti_note_" + index, 4f, t => Piano(t, f, 1.1f));
        }

        // The warning: low gentle notes. Level 1 = a short dissonant pair,
        // level 2 = a longer cluster over a wavering low drone.
        public static AudioClip Warning(int level)
        {
            // Any level at or below 1, including 0 or negatives, picks the short clip; anything
            // higher picks the long one.
            if (level <= 1)
                return Make("tti_warn1", 2.5f, t =>
                    Piano(t, 98f, 1.4f) + Piano(t, 103f, 1.4f) * 0.8f);
            return Make("tti_warn2", 3.5f, t =>
            {
                float cluster = Piano(t, 130.8f, 0.6f) + Piano(t, 138.6f, 0.6f) + Piano(t, 146.8f, 0.6f) * 0.8f
                                + Piano(t, 92.5f, 0.6f);
                float drone = Mathf.Sin(2f * Mathf.PI * (60f + 25f * Mathf.Sin(t * 3f)) * t) * 0.25f * Mathf.Exp(-t * 0.8f);
                return cluster + drone;
            });
        }

        // A rising, then falling whine over noise.
        public static AudioClip Scream()
        {
            return Make("tti_scream", 2f, t =>
            {
                // Pitch climbs from 300 Hz to 1200 Hz by 0.6 s, holds, then drops 400 Hz to 800 Hz
                // between 1.2 s and 2 s.
                float freq = 300f + 900f * Mathf.Clamp01(t / 0.6f) - 400f * Mathf.Clamp01((t - 1.2f) / 0.8f);
                // A 0.1 s linear fade-in, full level, then a linear fade to zero over the last 0.4
                // s.
                float env = t < 0.1f ? t / 0.1f : (t > 1.6f ? Mathf.Max(0f, 1f - (t - 1.6f) / 0.4f) : 1f);
                float tone = Mathf.Sin(2f * Mathf.PI * freq * t) + 0.6f * Mathf.Sin(2f * Mathf.PI * freq * 1.5f * t + Mathf.Sin(t * 50f));
                return (tone * 0.7f + Noise() * 0.5f) * env;
            });
        }

        // A dense loop of overlapping random piano chords.
        public static AudioClip MashLoop()
        {
            // Make is bypassed because chords are written into one shared buffer, so the cache
            // check is repeated here.
            if (cache.TryGetValue("tti_mash", out AudioClip ex) && ex != null) return ex;
            float len = 3f;
            int n = Mathf.CeilToInt(len * Rate);
            float[] d = new float[n];
            // A fixed seed gives the same chord pattern every time the clip is built.
            System.Random r = new System.Random(99);
            float[] scale = { 55f, 61.7f, 65.4f, 73.4f, 82.4f, 98f, 110f, 123.5f, 138.6f, 155.6f,
                              174.6f, 196f, 233f, 261.6f, 311f, 370f };
            // Onsets fall 0.09 to 0.21 s apart, so each chord still rings when the next starts.
            for (float t0 = 0f; t0 < len; t0 += 0.09f + (float)r.NextDouble() * 0.12f)
            {
                int start = (int)(t0 * Rate);
                int chord = 2 + r.Next(3);
                float[] fr = new float[chord];
                for (int i = 0; i < chord; i++) fr[i] = scale[r.Next(scale.Length)];
                // Each chord rings at most 0.6 s and is cut at the buffer end; one starting at 2.8
                // s gets only 0.2 s.
                int span = Mathf.Min(n - start, (int)(0.6f * Rate));
                for (int i = 0; i < span; i++)
                {
                    float t = i / (float)Rate;
                    float s = 0f;
                    for (int j = 0; j < chord; j++) s += Piano(t, fr[j], 3.5f);
                    // Dividing by the chord size keeps a four-note chord about as loud as a
                    // two-note one before normalizing.
                    d[start + i] += s / chord;
                }
            }
            float peak = 0f;
            foreach (float v in d) peak = Mathf.Max(peak, Mathf.Abs(v));
            for (int i = 0; i < n; i++) d[i] = d[i] / peak * 0.9f;
            AudioClip c = AudioClip.Create("tti_mash", n, 1, Rate, false);
            c.SetData(d, 0);
            cache["tti_mash"] = c;
            return c;
        }

        // A short low stomp.
        public static AudioClip Stomp()
        {
            return Make("tti_stomp", 0.35f, t =>
                Mathf.Sin(2f * Mathf.PI * (70f - 40f * t) * t) * Mathf.Exp(-t * 14f)
                + Noise() * 0.2f * Mathf.Exp(-t * 40f));
        }

        // A sharp high piano note with a burst of noise.
        public static AudioClip Hurt()
        {
            return Make("tti_hurt", 0.5f, t =>
                Piano(t, 440f, 6f) * 0.6f + Noise() * 0.4f * Mathf.Exp(-t * 20f));
        }

        // Long low piano cluster with a noisy crash.
        public static AudioClip DeathCrash()
        {
            return Make("tti_death", 5f, t =>
            {
                float s = 0f;
                // Eleven low, close pitches are averaged so the sum stays in range before
                // normalizing.
                float[] fr = { 41.2f, 43.7f, 49f, 55f, 58.3f, 65.4f, 69.3f, 82.4f, 87.3f, 110f, 116.5f };
                foreach (float f in fr) s += Piano(t, f, 0.9f);
                return s / fr.Length + Noise() * 0.6f * Mathf.Exp(-t * 6f);
            });
        }

        // Noise thud + deep piano crunch.
        public static AudioClip KillHit()
        {
            return Make("tti_kill", 1.2f, t =>
            {
                return Noise() * Mathf.Exp(-t * 9f) + Piano(t, 36.7f, 2f) * 0.8f + Piano(t, 38.9f, 2f) * 0.8f;
            });
        }
    }
}
