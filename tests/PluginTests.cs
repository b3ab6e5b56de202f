/*
 * Checks the plug-in's setup and its outputs. The volume setting is served by name and matches its
 * config entry. Every preset and accent synthesizes a well-formed WAV at a fixed peak. Changing
 * the preset entry changes what plays. A settings save writes volume, preset and enabled profiles
 * to the config file, where a fresh ConfigFile can read them back. Each test that changes a value
 * restores it in finally.
 */
using System;
using System.Text;
using BepInEx.Configuration;
using Xunit;
using YARG.Settings;
using YARG.Settings.Types;
using YargDrumClickTrack.Audio;

namespace YargDrumClickTrack.Tests
{
    public class PluginTests
    {
        public PluginTests() => _ = TestGame.Plugin;

        [Fact]
        public void LoadedPluginServesItsVolumeSettingByName()
        {
            var setting = Assert.IsType<VolumeSetting>(SettingsManager.GetSettingByName("ClickTrackVolume"));

            // The setting starts from the value stored in the config entry.
            Assert.Equal(TestGame.VolumeEntry.Value, setting.Value);
        }

        [Fact]
        public void EveryVoiceAndAccentIsAMono16Bit48KHzWavEndingInSilence()
        {
            foreach (ClickSoundPreset preset in Enum.GetValues(typeof(ClickSoundPreset)))
            {
                // Target peaks as a fraction of full scale: measure 0.995, strong 0.92, weak 0.72.
                foreach (var (accent, peak) in new[] { (ClickAccent.Measure, 0.995), (ClickAccent.Strong, 0.92), (ClickAccent.Weak, 0.72) })
                {
                    var wav = ClickSoundSynthesizer.GenerateWav(preset, accent);

                    // The header is checked field by field at fixed offsets. The RIFF size counts
                    // everything after its own 8 bytes. The format is PCM (1) and mono (1) at 48
                    // kHz. The byte rate is 48000 × 1 channel × 2 bytes = 96000, with 16-bit
                    // samples. The data size is the length minus the 44-byte header.
                    Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
                    Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
                    Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
                    Assert.Equal(1, BitConverter.ToInt16(wav, 20));
                    Assert.Equal(1, BitConverter.ToInt16(wav, 22));
                    Assert.Equal(48_000, BitConverter.ToInt32(wav, 24));
                    Assert.Equal(96_000, BitConverter.ToInt32(wav, 28));
                    Assert.Equal(16, BitConverter.ToInt16(wav, 34));
                    Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
                    Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));

                    int maxAbs = 0;
                    // Scans every 16-bit sample after the header for the largest magnitude.
                    for (int i = 44; i < wav.Length; i += 2)
                    {
                        maxAbs = Math.Max(maxAbs, Math.Abs((int)BitConverter.ToInt16(wav, i)));
                    }

                    // For example, the weak accent's 0.72 × 32767 = 23592.24 rounds to 23592. The
                    // measured peak may be 23591 to 23593.
                    int expectedPeak = (int)Math.Round(peak * short.MaxValue);
                    Assert.InRange(maxAbs, expectedPeak - 1, expectedPeak + 1);
                    // The last sample must be exactly zero.
                    Assert.Equal(0, BitConverter.ToInt16(wav, wav.Length - 2));
                }
            }
        }

        [Fact]
        public void ChangingThePresetEntryPlaysTheNewVoice()
        {
            try
            {
                // The engine's preset must follow the config entry, and the next measure click
                // must have the Cowbell wav's size.
                TestGame.PresetEntry.Value = ClickSoundPreset.Cowbell;

                var plays = TestGame.Plays(() => Plugin.AudioEngine.PlayClick(ClickAccent.Measure));

                Assert.Equal(ClickSoundPreset.Cowbell, Plugin.AudioEngine.Preset);
                Assert.Contains($"({ClickSoundSynthesizer.GenerateWav(ClickSoundPreset.Cowbell, ClickAccent.Measure).Length} bytes)", Assert.Single(plays));
            }
            finally
            {
                TestGame.PresetEntry.Value = ClickSoundPreset.StageWoodblock;
            }
        }

        [Fact]
        public void SavedVolumeVoiceAndProfilesAreReadBackFromTheConfigFile()
        {
            var volume = (VolumeSetting)SettingsManager.GetSettingByName("ClickTrackVolume");
            try
            {
                volume.Value = 0.25f;
                TestGame.PresetEntry.Value = ClickSoundPreset.RimClick;
                Plugin.ModifierState.SetEnabledForProfile(TestGame.Player1, true);

                // After the save, a new ConfigFile opened on the same path must hold all three
                // changes.
                SettingsManager.SaveSettings();

                var reread = new ConfigFile(TestGame.ConfigPath);
                Assert.Equal(0.25f, reread.Bind("Audio", "ClickTrackVolume", 1f, null).Value);
                Assert.Equal(ClickSoundPreset.RimClick, reread.Bind("Audio", "ClickSoundPreset", ClickSoundPreset.StageWoodblock, null).Value);
                // A ModifierState built on the reread EnabledProfiles entry must see player 1
                // enabled and player 0 not.
                var state = new ModifierState(reread.Bind("Modifier", "EnabledProfiles", string.Empty, null));
                Assert.True(state.IsEnabledForProfile(TestGame.Player1));
                Assert.False(state.IsEnabledForProfile(TestGame.Player0));
            }
            finally
            {
                volume.Value = 1f;
                TestGame.PresetEntry.Value = ClickSoundPreset.StageWoodblock;
                Plugin.ModifierState.SetEnabledForProfile(TestGame.Player1, false);
            }
        }
    }
}
