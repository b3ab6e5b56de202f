/*
 * Shared setup for every test class. Each test constructor reads Plugin, which runs the Lazy start
 * the first time and reuses the result afterwards. Plays redirects Console.Out around an action
 * and keeps only the play lines. VolumeEntry and PresetEntry bind the plug-in's config by the same
 * section and key, so tests can read and set the plug-in's own entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ManagedBass;
using UnityEngine;
using Xunit;
using YARG.Core.Game;
using YARG.Localization;
using YARG.Player;
using YARG.Settings;
using YargDrumClickTrack;

// The plug-in's patches and static state are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YargDrumClickTrack.Tests
{
    /// <summary>The game's start, once per test process: BASS, two players, the plug-in, language, settings.</summary>
    internal static class TestGame
    {
        /// <summary>
        /// Fixed profile ids let the tests tell the two players apart by value.
        /// </summary>
        public static readonly Guid Player0 = new("00000000-0000-0000-0000-00000000000a");
        public static readonly Guid Player1 = new("00000000-0000-0000-0000-00000000000b");

        public static readonly string ConfigPath =
            Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", Plugin.PluginGuid + ".cfg");

        private static readonly Lazy<Plugin> Loaded = new(() =>
        {
            // Deleting any config file left from an earlier run makes the plug-in start from its
            // defaults.
            if (File.Exists(ConfigPath))
            {
                File.Delete(ConfigPath);
            }

            Bass.Init();
            PlayerContainer.AddPlayer(new YargProfile(Player0));
            PlayerContainer.AddPlayer(new YargProfile(Player1));
            var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            LocalizationManager.LoadLanguage("en-US");
            SettingsManager.LoadSettings();
            return plugin;
        });

        /// <summary>
        /// The Lazy body runs once per process, on the first read.
        /// </summary>
        public static Plugin Plugin => Loaded.Value;

        /// <summary>
        /// BepInEx's Bind returns the entry already bound under that section and key, and its
        /// default is then ignored.
        /// </summary>
        public static ConfigEntry<float> VolumeEntry => Plugin.Config.Bind("Audio", "ClickTrackVolume", 1f, null);

        public static ConfigEntry<Audio.ClickSoundPreset> PresetEntry =>
            Plugin.Config.Bind("Audio", "ClickSoundPreset", Audio.ClickSoundPreset.StageWoodblock, null);

        /// <summary>The lines that the stand-in BASS prints for each play while the action runs.</summary>
        public static List<string> Plays(Action action)
        {
            // Loading the plug-in before redirecting output keeps the start's console output out
            // of the captured lines.
            _ = Plugin;
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restoring in finally puts the console back even when the action throws.
                Console.SetOut(original);
            }

            // Only lines that start with "BASS play:" count as plays.
            return output.ToString().Split('\n').Where(line => line.StartsWith("BASS play:")).ToList();
        }
    }
}
