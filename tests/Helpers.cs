using System;
using System.IO;
using HarmonyLib;
using PeldeBex.Skald.Example;
using UnityEngine;
using Xunit;

// The plug-in's state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldeBex.Skald.Tests
{
    /// <summary>Loads the plug-in as the example does, into a folder of its own for the .cfg file.</summary>
    internal static class Boot
    {
        internal static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "skald-tests-" + Guid.NewGuid().ToString("N"));
        private static bool _loaded;

        /// <summary>Loaded once with every patch group, and again after a test loaded it otherwise.</summary>
        internal static void Ensure()
        {
            if (!_loaded) Load(false);
        }

        /// <summary>Takes every patch off, then loads the plug-in; returns what it logged.</summary>
        internal static string Load(bool headless, string configDir = null)
        {
            new Harmony("tests").UnpatchAll();
            Application.isBatchMode = headless;
            try { return Logged(() => PluginHost.Load(configDir ?? ConfigDir)); }
            finally
            {
                Application.isBatchMode = false;
                _loaded = !headless && configDir == null;
            }
        }

        /// <summary>Whatever the plug-in's log printed while the action ran.</summary>
        internal static string Logged(Action action)
        {
            TextWriter old = System.Console.Out;
            var text = new StringWriter();
            System.Console.SetOut(text);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return text.ToString();
        }
    }

    /// <summary>A test in a new session of the example's world, with the settings at their defaults.</summary>
    public abstract class InWorld : IDisposable
    {
        protected readonly World World;

        protected InWorld() : this(true) { }

        protected InWorld(bool server)
        {
            Boot.Ensure();
            ModConfig cfg = Plugin.Cfg;
            cfg.SkaldOn.Value = cfg.Speak.Value = true;
            cfg.OnlyMine.Value = cfg.DebugLogging.Value = false;
            cfg.MaxVerseLength.Value = VerseText.MaxTotalChars;
            cfg.Sound.Value = Example.World.VerseSound;
            World = World.Start(server, "Ragnhild");
        }

        protected Sign Sign { get { return World.Sign; } }

        /// <summary>The verse, written by the local player as the editor's Save would.</summary>
        protected void Write(params string[] lines)
        {
            Assert.Equal("result=Ok sent=False", SkaldControl.Submit(Sign, lines));
        }

        public void Dispose() { World.Dispose(); }
    }
}
