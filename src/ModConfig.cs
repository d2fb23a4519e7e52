/*
 * Binds the plug-in's seven settings once, in the constructor, and exposes each as a read-only
 * entry field for the rest of the mod to read. Five are bound straight on the player's ConfigFile,
 * in the General and Verses sections. SkaldOn and MaxVerseLength go through the SyncedConfig's
 * Bind instead. Each entry starts at the default given here until a stored value replaces it.
 */
using BepInEx.Configuration;
using PeldeBex.Core;

namespace PeldeBex.Skald
{
    /// <summary>
    /// The settings. SkaldOn and MaxVerseLength are the server's to set, so they are bound through
    /// SyncedConfig; the rest are each player's own.
    /// </summary>
    internal sealed class ModConfig
    {
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<bool> DebugLogging;
        public readonly ConfigEntry<bool> SkaldOn;
        public readonly ConfigEntry<int> MaxVerseLength;
        public readonly ConfigEntry<bool> Speak;
        public readonly ConfigEntry<bool> OnlyMine;
        public readonly ConfigEntry<string> Sound;

        public ModConfig(ConfigFile config, SyncedConfig synced)
        {
            Enabled = config.Bind("General", "Enabled", true,
                "Off: no patches and no RPCs; verse signs read [skald] like any sign. Read at start.");
            DebugLogging = config.Bind("General", "DebugLogging", false,
                "Log what happens to each verse.");
            SkaldOn = synced.Bind("Verses", "SkaldOn", true,
                "Whether verses are written and shown. A server's value applies to everyone on it.");
            // The default is VerseText.MaxTotalChars, the top of the range the description names.
            // The description text is built from the same two constants, so it follows them if
            // they change.
            MaxVerseLength = synced.Bind("Verses", "MaxVerseLength", VerseText.MaxTotalChars,
                "The most characters a verse may have, " + VerseText.MinTotalChars + " to " + VerseText.MaxTotalChars
                + ". A server's value applies to everyone on it.");
            Speak = config.Bind("Verses", "Speak", true,
                "Nearby verse signs say their lines as chat bubbles.");
            OnlyMine = config.Bind("Verses", "OnlyMine", false,
                "Yours only: show and speak only the verses you wrote.");
            Sound = config.Bind("Verses", "Sound", "sfx_skald_verse",
                "The sound played with each spoken line; empty for none.");
        }
    }
}
