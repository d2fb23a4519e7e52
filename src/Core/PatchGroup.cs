using System;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>
    /// Harmony patch classes applied as one: when one of them fails, the ones already applied are
    /// taken off again, so a part of the plug-in runs with all its patches or with none.
    /// </summary>
    public sealed class PatchGroup
    {
        private PatchGroup(bool applied) { Applied = applied; }

        public bool Applied { get; }

        public static PatchGroup Apply(ModInfo mod, string name, Type[] patchClasses)
        {
            // One Harmony id per group, so taking a group off leaves the others in place.
            var harmony = new Harmony(mod.Id + "." + name);
            try
            {
                foreach (Type patchClass in patchClasses) harmony.CreateClassProcessor(patchClass).Patch();
                Log.Debug("Patched " + name + ".");
                return new PatchGroup(true);
            }
            catch (Exception e)
            {
                harmony.UnpatchAll(harmony.Id);
                Log.Error("Could not patch " + name + ": " + (e.InnerException ?? e).Message);
                return new PatchGroup(false);
            }
        }
    }
}
