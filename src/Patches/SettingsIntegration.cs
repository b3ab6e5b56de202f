/*
 * Adds a Click Track Volume entry to the game's settings by inserting metadata into private lists
 * and answering lookups for its name. Initialize builds the VolumeSetting, whose change callback
 * forwards the value and plays a throttled preview click, and then runs the three injection steps.
 * SettingsManagerPatches reruns those steps after settings load and serves the setting from
 * GetSettingByName. LocalizationManagerPatches adds the text keys again after a language loads.
 * Static flags make the tab and quick-settings injections happen once, while the localization keys
 * are written on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using YARG.Gameplay.HUD;
using YARG.Localization;
using YARG.Menu.Settings;
using YARG.Settings;
using YARG.Settings.Metadata;
using YARG.Settings.Types;

namespace YargDrumClickTrack.Patches
{
    /// <summary>
    /// Integrates the "Click Track Volume" setting into YARG's Sound tab and pause Quick Settings.
    /// </summary>
    internal static class SettingsIntegration
    {
        public const string ClickTrackVolumeSettingName = "ClickTrackVolume";

        /// <summary>
        /// Null until Initialize runs. While it is null, the GetSettingByName prefix lets the
        /// game's own lookup run.
        /// </summary>
        public static VolumeSetting ClickTrackVolumeSetting { get; private set; }

        private static readonly FieldInfo MetadataTabSettingsField =
            AccessTools.Field(typeof(MetadataTab), "_settings");
        private static readonly FieldInfo QuickSettingsSoundListField =
            AccessTools.Field(typeof(YARG.Gameplay.HUD.QuickSettings), "_soundSettings");
        private static readonly FieldInfo LocalizationMapField =
            AccessTools.Field(typeof(LocalizationManager), "_localizationMap");

        /// <summary>
        /// Set once the entry is present, whether it was added here or already found, so later
        /// calls return at once. A failed attempt leaves the flag false so the step can be retried.
        /// </summary>
        private static bool _soundTabInjected;
        private static bool _quickSettingsInjected;
        /// <summary>
        /// Wall-clock milliseconds of the last preview click, used to keep previews at least 220 ms
        /// apart.
        /// </summary>
        private static long _lastPreviewTickMs;

        public static void Initialize(float initialVolume, Action<float> onVolumeChanged)
        {
            // onVolumeChanged runs before the preview, so whatever it updates is in place when the
            // preview click plays.
            ClickTrackVolumeSetting = new VolumeSetting(initialVolume, (v) =>
            {
                onVolumeChanged(v);
                TryPlaySettingsPreview();
            });

            EnsureInjectedIntoSoundTab();
            EnsureInjectedIntoQuickSettings();
            InjectLocalizationKeys();
        }

        public static void EnsureInjectedIntoSoundTab()
        {
            if (_soundTabInjected)
            {
                return;
            }

            try
            {
                if (SettingsManager.GetTabByName("Sound") is not MetadataTab soundTab)
                {
                    return;
                }

                if (MetadataTabSettingsField == null)
                {
                    return;
                }

                if (MetadataTabSettingsField.GetValue(soundTab) is not List<AbstractMetadata> settingsMetadata)
                {
                    return;
                }

                // Looking up the name first avoids inserting a duplicate when the entry is already
                // in the list.
                for (int i = 0; i < settingsMetadata.Count; i++)
                {
                    if (settingsMetadata[i] is FieldMetadata field && field.FieldName == ClickTrackVolumeSettingName)
                    {
                        _soundTabInjected = true;
                        return;
                    }
                }

                int insertIndex = -1;
                // The loop keeps the last match, so the entry lands after whichever of
                // VocalsVolume and DrumsVolume comes later. For example, DrumsVolume at 3 and
                // VocalsVolume at 5 give index 6.
                for (int i = 0; i < settingsMetadata.Count; i++)
                {
                    if (settingsMetadata[i] is FieldMetadata field)
                    {
                        if (field.FieldName == "VocalsVolume" || field.FieldName == "DrumsVolume")
                        {
                            insertIndex = i + 1;
                        }
                    }
                }

                var clickTrackMeta = new FieldMetadata(ClickTrackVolumeSettingName);

                // A found index plus one is at most Count. A value of -1 means neither setting was
                // found, so the entry is appended.
                if (insertIndex >= 0 && insertIndex <= settingsMetadata.Count)
                {
                    settingsMetadata.Insert(insertIndex, clickTrackMeta);
                }
                else
                {
                    settingsMetadata.Add(clickTrackMeta);
                }

                _soundTabInjected = true;
                Plugin.Log?.LogInfo("Registered 'Click Track Volume' in Settings -> Sound -> Volume.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"Failed to inject ClickTrackVolume into Sound settings tab: {ex}");
            }
        }

        public static void EnsureInjectedIntoQuickSettings()
        {
            if (_quickSettingsInjected)
            {
                return;
            }

            try
            {
                // The field is read as a static member, with null passed as the target.
                if (QuickSettingsSoundListField?.GetValue(null) is not List<string> soundList)
                {
                    return;
                }

                if (soundList.Contains(ClickTrackVolumeSettingName))
                {
                    _quickSettingsInjected = true;
                    return;
                }

                // Places the entry right after VocalsVolume, or at the end when that name is
                // absent.
                int idx = soundList.IndexOf("VocalsVolume");
                if (idx >= 0)
                {
                    soundList.Insert(idx + 1, ClickTrackVolumeSettingName);
                }
                else
                {
                    soundList.Add(ClickTrackVolumeSettingName);
                }

                _quickSettingsInjected = true;
                Plugin.Log?.LogInfo("Registered 'Click Track' in Pause Quick Settings -> Audio.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"Failed to inject ClickTrackVolume into QuickSettings: {ex}");
            }
        }

        public static void InjectLocalizationKeys()
        {
            try
            {
                // Writing through the indexer overwrites the same four keys on repeat calls
                // instead of throwing on duplicates.
                if (LocalizationMapField?.GetValue(null) is not Dictionary<string, string> map)
                {
                    return;
                }

                map["Settings.Setting.ClickTrackVolume.Name"] = "Click Track Volume";
                map["Settings.Setting.ClickTrackVolume.PauseName"] = "Click Track";
                map["Settings.Setting.ClickTrackVolume.Description"] = "Adjusts the volume of the on-stage drum click track modifier.";
                map["Enum.Modifier.DrumClickTrack"] = "Drum Click Track";
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"Failed to inject ClickTrack localization keys: {ex}");
            }
        }

        private static void TryPlaySettingsPreview()
        {
            try
            {
                // Previews play only while the settings menu object is active in the hierarchy.
                var menu = SettingsMenu.Instance;
                if (menu == null || !menu.gameObject.activeInHierarchy)
                {
                    return;
                }

                // Example: a change at 1000 ms after one at 900 ms is skipped because 100 < 220. A
                // change at 1200 ms plays and becomes the new reference time.
                long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                if (now - _lastPreviewTickMs < 220)
                {
                    return;
                }

                _lastPreviewTickMs = now;
                // The preview uses the measure accent.
                Plugin.AudioEngine?.PlayClick(Audio.ClickAccent.Measure);
            }
            catch
            {
                // Ignore UI / timing issues when probing for the settings scene.
            }
        }
    }

    [HarmonyPatch(typeof(SettingsManager))]
    internal static class SettingsManagerPatches
    {
        /// <summary>
        /// Returning false skips the original method and returns the plugin's setting for its name.
        /// Any other name, or a call before Initialize, runs the game's own lookup.
        /// </summary>
        [HarmonyPatch(nameof(SettingsManager.GetSettingByName))]
        [HarmonyPrefix]
        private static bool GetSettingByName_Prefix(string name, ref ISettingType __result)
        {
            if (name == SettingsIntegration.ClickTrackVolumeSettingName && SettingsIntegration.ClickTrackVolumeSetting != null)
            {
                __result = SettingsIntegration.ClickTrackVolumeSetting;
                return false;
            }

            return true;
        }

        [HarmonyPatch(nameof(SettingsManager.LoadSettings))]
        [HarmonyPostfix]
        private static void LoadSettings_Postfix()
        {
            // Reruns the injections after the game loads settings. Once the tab and quick-settings
            // steps have succeeded, their flags turn them into no-ops.
            SettingsIntegration.EnsureInjectedIntoSoundTab();
            SettingsIntegration.EnsureInjectedIntoQuickSettings();
            SettingsIntegration.InjectLocalizationKeys();
        }

        [HarmonyPatch(nameof(SettingsManager.SaveSettings))]
        [HarmonyPostfix]
        private static void SaveSettings_Postfix()
        {
            // Saves the plugin's own config each time the game saves its settings.
            Plugin.SavePluginConfig();
        }
    }

    [HarmonyPatch(typeof(LocalizationManager))]
    internal static class LocalizationManagerPatches
    {
        [HarmonyPatch("TryParseAndLoadLanguage")]
        [HarmonyPostfix]
        private static void TryParseAndLoadLanguage_Postfix()
        {
            // Adds the click track keys to the map again after each language is parsed and loaded.
            SettingsIntegration.InjectLocalizationKeys();
        }
    }
}
