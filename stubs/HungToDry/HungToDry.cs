// Stand-in for the HungToDry plug-in: registers under its plug-in id and answers IsWrapped from the
// players it was told to wrap. Not the mod.
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;

namespace HungToDry
{
    [BepInPlugin("SampleAuthor.HungToDry", "HungToDry", "1.19.0")]
    public class HungToDryPlugin : BaseUnityPlugin { }

    public static class HungToDryAPI
    {
        private static readonly HashSet<PlayerControllerB> wrapped = new HashSet<PlayerControllerB>();
        public static void SetWrapped(PlayerControllerB player, bool on) { if (on) wrapped.Add(player); else wrapped.Remove(player); }
        public static bool IsWrapped(PlayerControllerB player) => wrapped.Contains(player);
    }
}
