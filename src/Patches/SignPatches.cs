using System;
using HarmonyLib;

namespace PeldeBex.Skald.Patches
{
    /// <summary>
    /// Joins verse signs to the game's signs: tracked as they wake, their label and hover text
    /// taken over, Use opening the verse editor, and the player's input held while it is open.
    /// </summary>
    internal static class SignPatches
    {
        internal static readonly Type[] All =
        {
            typeof(SignWakes), typeof(SignLabel), typeof(SignHover), typeof(SignUse), typeof(PlayerInput),
        };

        [HarmonyPatch(typeof(Sign), "Awake")]
        private static class SignWakes
        {
            private static void Postfix(Sign __instance) { SignVerses.Track(__instance); }
        }

        // Runs once the game has chosen the label; filter says whether it word-filters this sign.
        [HarmonyPatch(typeof(Sign), "SetLabel")]
        private static class SignLabel
        {
            private static void Postfix(Sign __instance, bool filter) { SignVerses.AfterPermission(__instance, filter); }
        }

        [HarmonyPatch(typeof(Sign), "GetHoverText")]
        private static class SignHover
        {
            private static void Postfix(Sign __instance, ref string __result)
            {
                __result = SignVerses.Hover(__instance, __result);
            }
        }

        // Alt+Use keeps the game's own sign text panel, so the sign's text can still be changed.
        [HarmonyPatch(typeof(Sign), "Interact")]
        private static class SignUse
        {
            private static bool Prefix(Sign __instance, bool hold, bool alt, ref bool __result)
            {
                if (hold || alt || !Plugin.SkaldOn || !SignVerses.IsVerseSign(__instance)) return true;
                __result = VerseEditor.Open(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class PlayerInput
        {
            private static void Postfix(ref bool __result)
            {
                if (VerseEditor.BlocksInput) __result = false;
            }
        }
    }
}
