using System;
using HarmonyLib;

namespace PeldeBex.Skald.Patches
{
    /// <summary>
    /// Joins the verse RPCs to the game's session: registered once the routed RPC is made, a
    /// leaving peer's rate limit forgotten, and the Skald's state cleared when the session ends.
    /// </summary>
    internal static class NetworkPatches
    {
        internal static readonly Type[] All = { typeof(SessionStarted), typeof(PeerLeft), typeof(SessionEnded) };

        // The game makes the session's routed RPC as its ZNet wakes.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class SessionStarted
        {
            private static void Postfix() { Net.Register(); }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class PeerLeft
        {
            private static void Prefix(ZNetPeer peer) { Net.ForgetPeer(peer.m_uid); }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class SessionEnded
        {
            private static void Postfix() { SkaldControl.WorldEnded(); }
        }
    }
}
