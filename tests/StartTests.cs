/*
 * Starts the plug-in through the test boot helper in three ways (normal, headless and disabled)
 * and checks the exact log text, which patch groups ended up applied, and the control flags. The
 * assertions match the wording returned by Boot.Load or Boot.Logged, including the padded level
 * column. The last test builds a patch group from two local patch classes to show that a failure
 * part-way through removes the patches already put in.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using PeldeBex.Core;
using PeldeBex.Skald.Example;
using Xunit;

namespace PeldeBex.Skald.Tests
{
    /// <summary>The plug-in's own start, as BepInEx runs it, and the core parts it rests on.</summary>
    public class StartTests
    {
        [Fact]
        public void TheStartAppliesItsPatchGroupsAndSaysItLoaded()
        {
            string log = Boot.Load(false);
            Assert.Contains("[Info   :PeldeBex Skald] PeldeBex Skald 0.1.0 loaded. Speaking on.", log);
            // A normal start must apply all three groups, and SkaldControl then reports itself
            // active, signs ready and speaking on.
            Assert.True(Plugin.Handshake.Applied && Plugin.Network.Applied && Plugin.Signs.Applied);
            Assert.True(SkaldControl.Active && SkaldControl.SignsReady && SkaldControl.SkaldOn);
        }

        [Fact]
        public void AHeadlessStartSkipsTheSignPatchesAndStillWritesVersesSentToIt()
        {
            // Headless skips the sign patches, yet the network path must still take writes, so the
            // rest of this test drives a write by RPC.
            string log = Boot.Load(true);
            Assert.Contains("PeldeBex Skald 0.1.0 loaded (headless, writing verses sent to it). Speaking on.", log);
            using (World world = World.Start(true, "Host"))
            {
                Assert.StartsWith("\"[skald]\"\n", world.Sign.GetHoverText());
                Player writer = world.Join(7001, "Orm", world.Sign.transform.position);
                NetTests.Validate(7001);
                // Peer 7001 joins at the sign's position and is validated before sending; the
                // answer must be Ok and the joined name becomes the author.
                NetTests.SendWrite(7001, world.Sign, "sent to a headless server");
                Assert.Equal(WriteResult.Ok, NetTests.AnswerTo(7001));
                Assert.Equal("Orm", SkaldControl.AuthorOf(world.Sign));
            }
        }

        [Fact]
        public void WithEnabledOffItSaysSoAndPatchesNothing()
        {
            string dir = Path.Combine(Boot.ConfigDir, "off");
            Directory.CreateDirectory(dir);
            // Written to a separate folder passed to Boot.Load, so only this start reads Enabled =
            // false.
            File.WriteAllText(Path.Combine(dir, "com.garletor.peldebex.skald.cfg"), "[General]\nEnabled = false\n");
            string log = Boot.Load(false, dir);
            Assert.Equal("[Info   :PeldeBex Skald] Disabled in config. No patches, no RPCs.", log.Trim());
            // No patched method may list any owner, so the disabled start applied no group at all.
            Assert.All(Harmony.GetAllPatchedMethods(), m => Assert.Empty(Harmony.GetPatchInfo(m).Owners));
        }

        [Fact]
        public void DebugLinesFollowTheSettingAtEachLine()
        {
            Boot.Ensure();
            // The setting changes between calls without a restart, so Log.Debug must read it on
            // each call; it is set back to false at the end.
            Plugin.Cfg.DebugLogging.Value = false;
            Assert.Equal("", Boot.Logged(() => Log.Debug("quiet")));
            Plugin.Cfg.DebugLogging.Value = true;
            Assert.Contains("[Debug  :PeldeBex Skald] heard", Boot.Logged(() => Log.Debug("heard")));
            Plugin.Cfg.DebugLogging.Value = false;
        }

        [HarmonyPatch(typeof(ZNet), "GetPeers")]
        private static class Fine
        {
            private static void Postfix() { }
        }

        [HarmonyPatch(typeof(ZNet), "NoSuchMethod")]
        private static class Broken
        {
            private static void Postfix() { }
        }

        [Fact]
        public void AGroupWithAFailingPatchTakesOffTheOnesAlreadyApplied()
        {
            Boot.Ensure();
            PatchGroup group = null;
            // Fine comes first in the array, so its GetPeers postfix goes in before Broken fails;
            // the group must then report not applied and log the error.
            string log = Boot.Logged(() => group = PatchGroup.Apply(Plugin.Mod, "a broken group", new[] { typeof(Fine), typeof(Broken) }));
            Assert.False(group.Applied);
            Assert.Contains("[Error  :PeldeBex Skald] Could not patch a broken group", log);
            // GetPeers may have no patch info at all, or have it with no postfixes; either way
            // Fine's postfix was removed.
            HarmonyLib.Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNet), "GetPeers"));
            Assert.True(info == null || info.Postfixes.Count == 0);
        }
    }
}
