/*
 * Tracks which players have entered the facility during a round, decides whether a creature's
 * effects reach a player, and relays sounds into walkie-talkies. A position counts as inside by
 * height alone (below y=-80), while a player's current state comes from isInsideFactory. Tick has
 * to run regularly to fill the set of players who went inside; it empties the set whenever the
 * ship is in its orbit phase, so WentInside and MayAffect remember only the current round.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;

namespace TrueTerrorInside
{
    public static class TTIPresence
    {
        /// <summary>Height below which a world position counts as inside the facility.</summary>
        public const float InsideY = -80f;

        /// <summary>Whether a world position lies inside the facility.</summary>
        public static bool InsidePos(Vector3 p) { return p.y < InsideY; }

        /// <summary>Distance within which a speaking walkie-talkie picks up our sound; the
        /// relayed volume falls to nothing at one and a half times this.</summary>
        public const float WalkieRange = 6f;

        /// <summary>Loudest volume of a relayed sound, before the caller's own volume.</summary>
        public const float WalkieMaxVolume = 0.6f;

        // Players who have been inside the facility this round.

        private static readonly HashSet<ulong> wentInside = new HashSet<ulong>();

        public static void Tick()
        {
            var round = StartOfRound.Instance;
            if (round == null) return;
            // Runs before the ship-phase check, so it is called in orbit too.
            HungToDryCompat.Tick(round);
            if (round.inShipPhase)
            {
                if (wentInside.Count > 0)
                {
                    wentInside.Clear();
                    Plugin.Logger.LogInfo("[Presence] in orbit: cleared who went inside today");
                }
                return;
            }
            foreach (var p in round.allPlayerScripts)
            {
                // HashSet.Add returns false for an id already present, so each player is logged at
                // most once per round; isPlayerControlled skips unused player slots.
                if (p != null && p.isPlayerControlled && p.isInsideFactory && wentInside.Add(p.playerClientId)
                    && Plugin.Cfg.DebugLogging.Value)
                    Plugin.Logger.LogInfo("[Presence] " + p.playerUsername + " went inside today");
            }
            // Clear the screen effect once the local player is outside.
            var plr = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Called on every tick while the local player is outside, not just once on leaving.
            if (plr != null && !plr.isInsideFactory) TTIScreen.Clear();
        }

        /// <summary>Whether this player is inside now or has been inside this round.</summary>
        public static bool WentInside(PlayerControllerB p)
        {
            return p != null && (p.isInsideFactory || wentInside.Contains(p.playerClientId));
        }

        /// <summary>Whether a creature at <paramref name="creaturePos"/> may affect this player.
        /// A creature outside affects anyone who has been inside this round; a creature inside
        /// affects living players who are inside now, and dead players whose body lies inside
        /// (or, without a body, who have been inside).</summary>
        public static bool MayAffect(PlayerControllerB p, Vector3 creaturePos)
        {
            if (p == null) return false;
            if (p.isPlayerDead)
            {
                // A dead player with a body is affected by an inside creature only if the body
                // lies inside. A creature at y=-100 reaches a body at y=-95 but not one at y=5.
                if (!InsidePos(creaturePos)) return WentInside(p);
                if (p.deadBody == null) return WentInside(p);
                return InsidePos(p.deadBody.transform.position);
            }
            if (!InsidePos(creaturePos)) return WentInside(p);
            // For a living player, an inside creature needs the player inside now, while an
            // outside creature needs the player to have gone inside this round.
            return p.isInsideFactory;
        }

        /// <summary>The local player, or the player they spectate while dead.</summary>
        public static PlayerControllerB Viewer()
        {
            var plr = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (plr == null) return null;
            // While dead and spectating, the spectated player counts as the viewer.
            if (plr.isPlayerDead && plr.spectatedPlayerScript != null) return plr.spectatedPlayerScript;
            return plr;
        }

        // ---- Relay: our own sounds, heard through the walkie-talkies ------------

        public static void RelayWalkie(AudioSource src, AudioClip clip, float vol)
        {
            if (src == null || clip == null) return;
            var all = WalkieTalkie.allWalkieTalkies;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                var h = all[i];
                if (h == null) continue;
                // A walkie counts as a speaker only while it is held, spoken into by the holder
                // and in use.
                if (h.playerHeldBy == null || !h.clientIsHoldingAndSpeakingIntoThis || !h.isBeingUsed) continue;
                float d = Vector3.Distance(h.transform.position, src.transform.position);
                if (d >= WalkieRange) continue;
                for (int j = 0; j < all.Count; j++)
                {
                    var l = all[j];
                    // Every other walkie that is in use, has a target source and lies inside the
                    // facility by height plays the clip.
                    if (j == i || l == null || !l.isBeingUsed || l.target == null) continue;
                    if (!InsidePos(l.transform.position)) continue;
                    // The volume falls linearly with the speaker's distance d: d=3 gives
                    // 0.6×(1-3/9)=0.4×vol, and d just under 6 gives about 0.2×vol. Each speaker in
                    // range adds its own play on every listener.
                    l.target.PlayOneShot(clip, Mathf.Lerp(WalkieMaxVolume, 0f, d / (WalkieRange * 1.5f)) * vol);
                }
            }
        }
    }
}
