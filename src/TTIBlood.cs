/*
 * Places blood around a body through static helpers that each take their assets from
 * StartOfRound.Instance. Drop raycasts to the floor and adds one decal to a Pool owned by the
 * caller, trimming the oldest decals once the pool passes Max. Ring calls Drop once for the centre
 * and then count more times around it. Splash looks for a particle template only on its first
 * call, then spawns short-lived copies. GoreSound plays a clip on a source the caller provides.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueTerrorInside
{
    // Blood around a body: decals from the game's own player blood prefab on the floor
    // (pooled per body), bursts of the game's own blood splash particles (copied from a
    // player ragdoll), and the game's gore sound.
    public static class TTIBlood
    {
        public class Pool
        {
            /// <summary>
            /// Holds decals oldest first, since Drop appends and trims from index 0.
            /// </summary>
            public readonly List<GameObject> Decals = new();
            public int Max = 40;

            public void Clear()
            {
                // A decal destroyed elsewhere compares equal to null under Unity, so it is skipped
                // rather than destroyed twice.
                foreach (var d in Decals) if (d != null) Object.Destroy(d);
                Decals.Clear();
            }
        }

        /// <summary>
        /// These fields are static, so the search result is shared by every caller. searchedSplash
        /// is set before the search runs, so a search that finds nothing is never retried and
        /// splashes stay off for the rest of the session.
        /// </summary>
        static ParticleSystem splashTemplate;
        static bool searchedSplash;

        // A blood decal at the nearest floor under [from]; one decal per call (the caller
        // throttles by spacing). Returns false when there is no floor close by.
        public static bool Drop(Pool pool, Vector3 from, float scale = 1f)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.playerBloodPrefab == null) return false;

            // The ray starts 0.5 above from, so a point lying on the floor still hits it. With a
            // reach of 6, no floor is found if it lies more than 5.5 below from.
            if (!Physics.Raycast(from + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit,
                    6f, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                return false;

            GameObject go = Object.Instantiate(sor.playerBloodPrefab, sor.bloodObjectsContainer);
            Transform t = go.transform;
            t.rotation = Quaternion.LookRotation(Vector3.down, Vector3.up);   // decal faces down
            t.position = hit.point + Vector3.up * 0.45f;
            Vector3 e = t.localEulerAngles;
            e.z = UnityEngine.Random.Range(-180f, 180f);                       // random spin
            t.localEulerAngles = e;
            // With scale 1 the base size lies between 0.23 and 0.62, and x and y each vary by up
            // to ±0.1 from it. For example, a base of 0.4 gives 0.3 to 0.5 on each axis, while z
            // stays at 0.55.
            float s = UnityEngine.Random.Range(0.23f, 0.62f) * scale;
            t.localScale = new Vector3(s + UnityEngine.Random.Range(-0.1f, 0.1f),
                s + UnityEngine.Random.Range(-0.1f, 0.1f), 0.55f);
            go.SetActive(true);

            pool.Decals.Add(go);
            // A loop rather than a single removal, so if Max was lowered below the current count,
            // several of the oldest decals go in one call.
            while (pool.Decals.Count > pool.Max)
            {
                if (pool.Decals[0] != null) Object.Destroy(pool.Decals[0]);
                pool.Decals.RemoveAt(0);
            }
            return true;
        }

        // A pool of blood under the body: the centre, then decals ringing it out to [radius].
        public static void Ring(Pool pool, Vector3 center, int count, float radius, float scale = 1.3f)
        {
            // The centre decal is larger: with the default scale of 1.3 it gets 1.82.
            Drop(pool, center, scale * 1.4f);
            for (int i = 0; i < count; i++)
            {
                // Decal i takes slot i of count equal slices, plus up to 0.6 of a slice of jitter,
                // so no two share a slot. With count 4, the angles fall in quarter-turn slices 0
                // to 0.6, 1 to 1.6, and so on. A count of 0 or less skips the loop and leaves only
                // the centre.
                float ang = (i + UnityEngine.Random.value * 0.6f) / count * Mathf.PI * 2f;
                float dist = radius * UnityEngine.Random.Range(0.35f, 1f);
                Drop(pool, center + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist),
                    scale * UnityEngine.Random.Range(0.7f, 1.2f));
            }
        }

        // Bursts of the game's own blood splash particles at [pos]. Local,
        // non-looping copies; the caller throttles.
        public static void Splash(Vector3 pos, int bursts = 1)
        {
            if (!searchedSplash)
            {
                searchedSplash = true;
                // the template comes from a player ragdoll's own blood splash particle
                StartOfRound sor = StartOfRound.Instance;
                if (sor != null && sor.playerRagdolls != null)
                    foreach (var ragdollGo in sor.playerRagdolls)
                    {
                        // Entries in playerRagdolls may be null, so each is checked before
                        // GetComponent.
                        DeadBodyInfo dbi = ragdollGo != null ? ragdollGo.GetComponent<DeadBodyInfo>() : null;
                        if (dbi != null && dbi.bloodSplashParticle != null)
                        {
                            splashTemplate = dbi.bloodSplashParticle;
                            break;
                        }
                    }
                if (splashTemplate == null)
                    Plugin.Logger.LogWarning("[TTIBlood] no vanilla blood splash particle found on the player ragdolls; splashes are decals only.");
            }
            if (splashTemplate == null) return;

            for (int i = 0; i < bursts; i++)
            {
                GameObject go = Object.Instantiate(splashTemplate.gameObject, pos + UnityEngine.Random.insideUnitSphere * 0.25f,
                    UnityEngine.Random.rotation);
                go.SetActive(true);
                // every system in the hierarchy, non-looping
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    // ps.main returns a module handle whose setters act on the system itself, so
                    // the assignment takes effect without writing main back.
                    main.loop = false;
                    ps.Play();
                }
                // Each copy is removed after 5 s, whatever the particle lifetimes are.
                Object.Destroy(go, 5f);
            }
        }

        // the gore sound at the body (the game's own bloodGoreSFX clip)
        public static void GoreSound(AudioSource src, float vol = 1f)
        {
            // Plays nothing if there is no StartOfRound instance, no clip, or no source.
            AudioClip clip = StartOfRound.Instance != null ? StartOfRound.Instance.bloodGoreSFX : null;
            if (src != null && clip != null) src.PlayOneShot(clip, vol);
        }
    }
}
