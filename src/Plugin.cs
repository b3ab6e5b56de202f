/*
 * Sets up the plug-in when Awake runs. It binds three config entries, builds the ModifierState
 * from the profile-id entry, and creates the ClickAudioEngine from the preset and volume entries.
 * It then connects preset changes and the settings-menu volume callback to the engine, and finally
 * applies the assembly's Harmony patches. The static properties hand the log, state and engine to
 * the playback patch, which returns early while the state or engine is null. OnDestroy disposes
 * the engine.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using YargDrumClickTrack.Audio;
using YargDrumClickTrack.Patches;

namespace YargDrumClickTrack
{
    /// <summary>The class BepInEx starts: binds the config, creates the state and engine, applies the patches.</summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "YargDrumClickTrack";
        public const string PluginName = "Drum Click Track";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// This is static so that the static SavePluginConfig can reach it. Before Awake it is
        /// null, and saving then does nothing.
        /// </summary>
        private static ConfigFile _configFile;

        public static ManualLogSource Log { get; private set; }
        public static ModifierState ModifierState { get; private set; }
        public static ClickAudioEngine AudioEngine { get; private set; }

        private void Awake()
        {
            Log = Logger;
            _configFile = Config;

            var volume = Config.Bind("Audio", "ClickTrackVolume", 1.0f, "Volume of the click track, 0 to 1.");
            var preset = Config.Bind("Audio", "ClickSoundPreset", ClickSoundPreset.StageWoodblock,
                "Synthesized click voice: StageWoodblock, DigitalIEM, Cowbell or RimClick.");
            var enabledProfiles = Config.Bind("Modifier", "EnabledProfiles", string.Empty,
                "Comma-separated ids of the profiles with the Drum Click Track modifier on.");

            ModifierState = new ModifierState(enabledProfiles);

            // Custom click files go in a Sounds folder beside this DLL.
            string soundDir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Sounds");
            AudioEngine = new ClickAudioEngine(Log, soundDir, preset.Value, volume.Value);
            // A preset change made in the config reaches the running engine at once. Volume is not
            // wired this way; it is pushed from the settings callback below, which updates both
            // the entry and the engine.
            preset.SettingChanged += (_, _) => AudioEngine.Preset = preset.Value;

            SettingsIntegration.Initialize(volume.Value, v =>
            {
                volume.Value = v;
                AudioEngine.Volume = v;
            });

            // Patching happens after the state and engine exist, so patched code finds them
            // already set.
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        public static void SavePluginConfig() => _configFile?.Save();

        private void OnDestroy() => AudioEngine?.Dispose();
    }
}
