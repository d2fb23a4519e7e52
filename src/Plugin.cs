/*
 * Loads the mod in two Unity steps: Awake builds its identity, its synced and local settings and
 * its logging, and Start then applies the patches in order. The handshake patches come first and
 * may fail with only a warning. The network patches decide whether Skald runs at all, and Active
 * is set only once they hold. The sign patches come last and only on a machine that draws
 * graphics. Update then drives the synced settings and the controls each frame, but only while
 * Active.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using PeldeBex.Core;
using PeldeBex.Skald.Patches;

namespace PeldeBex.Skald
{
    [BepInPlugin("com.garletor.peldebex.skald", "PeldeBex Skald", "0.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ModInfo Mod;
        internal static ModConfig Cfg;
        internal static SyncedConfig Synced;
        internal static PatchGroup Handshake;
        internal static PatchGroup Network;
        internal static PatchGroup Signs;

        /// <summary>
        /// Set true only after the network patches applied.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// Set true when the sign patches applied; they are skipped on a
        /// headless machine.
        /// </summary>
        internal static bool SignsReady { get; private set; }

        /// <summary>
        /// Whether verses are written and shown: the network patches applied
        /// and the setting is on.
        /// </summary>
        internal static bool SkaldOn { get { return Active && Cfg != null && Cfg.SkaldOn.Value; } }

        private void Awake()
        {
            Mod = new ModInfo(
                "com.garletor.peldebex.skald",
                "PeldeBex Skald",
                "0.1.0"
            );
            // Synced is built before Cfg because ModConfig takes it as an argument.
            Synced = new SyncedConfig(Mod, Config);
            Cfg = new ModConfig(Config, Synced);
            // The debug switch is passed as a lambda, so each log call reads the current setting
            // and a later change to it takes effect.
            Log.Init(Logger, () => Cfg.DebugLogging.Value);
        }

        private void Start()
        {
            if (!Cfg.Enabled.Value)
            {
                Log.Info("Disabled in config. No patches, no RPCs.");
                return;
            }

            VersionHandshake.InitOptional(Mod, Synced);

            Handshake = PatchGroup.Apply(Mod, "Handshake",
                VersionHandshake.PatchClasses);
            // A failed handshake patch does not stop loading; each player's own settings stay in
            // force instead.
            if (!Handshake.Applied)
            {
                Log.Warning("The version check could not be patched. Each player's "
                    + "own Skald settings apply.");
            }

            Network = PatchGroup.Apply(Mod, "the verse RPCs", NetworkPatches.All);
            // Returning here leaves Active false, so SkaldOn stays false and Update does nothing.
            if (!Network.Applied)
            {
                Log.Error("The network patches could not be applied. Skald stays off; "
                    + "verse signs read [skald] like any sign.");
                return;
            }

            Active = true;

            // Headless never shows signs: it only writes verses sent to it.
            bool headless = Application.isBatchMode
                || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            // Batch mode or a null graphics device counts as headless; SignsReady then stays
            // false.
            if (!headless)
            {
                Signs = PatchGroup.Apply(Mod, "verse signs", SignPatches.All);
                if (Signs.Applied)
                {
                    SignsReady = true;
                }
                else
                {
                    Log.Error("The sign patches could not be applied. No verses on this "
                        + "machine; verse signs read [skald] like any sign.");
                }
            }

            Log.Info(Mod.Name + " " + Mod.Version + " loaded"
                + (headless ? " (headless, writing verses sent to it)" : "")
                + ". Speaking " + (Cfg.Speak.Value ? "on" : "off") + ".");
        }

        private void Update()
        {
            if (!Active) return;
            // Unscaled time keeps these ticks to real seconds whatever Time.timeScale is.
            Synced.Tick(Time.unscaledTime);
            SkaldControl.Tick();
        }
    }
}
