using System.IO;
using System.Linq;
using ManagedBass;
using Xunit;
using YARG.Core.Audio;
using YARG.Settings;
using YARG.Settings.Types;
using YargDrumClickTrack.Audio;

namespace YargDrumClickTrack.Tests
{
    public class AudioTests
    {
        /// <summary>
        /// The tests place custom sound files in a Sounds folder beside the plug-in assembly, then
        /// call ReloadSamples so the engine reads them.
        /// </summary>
        private static readonly string SoundsDir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Sounds");

        /// <summary>
        /// Reading TestGame.Plugin runs the one-time game start before any test body, however the
        /// tests are ordered.
        /// </summary>
        public AudioTests() => _ = TestGame.Plugin;

        /// <summary>
        /// Writes the files and reloads the samples, then runs the test. The finally block deletes
        /// the whole folder and reloads again, so later tests hear the synthesized clicks even when
        /// the test fails.
        /// </summary>
        private static void WithSoundFiles(System.Action run, params (string Name, byte[] Data)[] files)
        {
            Directory.CreateDirectory(SoundsDir);
            try
            {
                foreach (var (name, data) in files)
                {
                    File.WriteAllBytes(Path.Combine(SoundsDir, name), data);
                }

                // Without this reload, the engine would keep the samples it loaded before the
                // files existed.
                Plugin.AudioEngine.ReloadSamples();
                run();
            }
            finally
            {
                Directory.Delete(SoundsDir, true);
                Plugin.AudioEngine.ReloadSamples();
            }
        }

        [Fact]
        public void CustomSoundFilesWinOverSynthesizedOnes()
        {
            // The custom measure file holds a synthesized cowbell weak click, so its content
            // differs from the default measure sound. The play line must name the file, while the
            // strong accent, which has no file, still plays from memory.
            WithSoundFiles(() =>
            {
                var plays = TestGame.Plays(() =>
                {
                    Plugin.AudioEngine.PlayClick(ClickAccent.Measure);
                    Plugin.AudioEngine.PlayClick(ClickAccent.Strong);
                });

                Assert.Contains("'click_measure.wav'", plays[0]);
                Assert.Contains("'memory'", plays[1]);
            }, ("click_measure.wav", ClickSoundSynthesizer.GenerateWav(ClickSoundPreset.Cowbell, ClickAccent.Weak)));
        }

        [Fact]
        public void ARefusedCustomFileFallsThroughToTheNextExtensionThenToSynthesis()
        {
            // The 64 zero bytes are a file the engine refuses. The ogg bytes begin with the Ogg
            // signature and are accepted. So the strong accent skips its .wav and plays the .ogg.
            // The weak accent's refused .mp3 leaves it on the synthesized sound.
            var junk = new byte[64];
            var ogg = System.Text.Encoding.ASCII.GetBytes("OggS").Concat(new byte[60]).ToArray();
            WithSoundFiles(() =>
            {
                var plays = TestGame.Plays(() =>
                {
                    Plugin.AudioEngine.PlayClick(ClickAccent.Strong);
                    Plugin.AudioEngine.PlayClick(ClickAccent.Weak);
                });

                Assert.Contains("'click_strong.ogg'", plays[0]);
                Assert.Contains("'memory'", plays[1]);
            }, ("click_strong.wav", junk), ("click_strong.ogg", ogg), ("click_weak.mp3", junk));
        }

        [Fact]
        public void PlayedVolumeIsTheCurvedUserVolumeTimesTheMetronomeVolume()
        {
            var setting = (VolumeSetting)SettingsManager.GetSettingByName("ClickTrackVolume");
            try
            {
                setting.Value = 0.5f;
                GlobalAudioHandler.SetVolumeMultiplier(SongStem.Metronome, 0.5);
                // The two assertions fit together. A user volume of 0.5 alone plays at 0.4142, and
                // multiplying by the metronome's 0.5 gives 0.2071.
                Assert.Contains("volume 0.2071,", Assert.Single(TestGame.Plays(() => Plugin.AudioEngine.PlayClick(ClickAccent.Weak))));

                // A multiplier of zero is ignored, leaving the user volume alone.
                GlobalAudioHandler.SetVolumeMultiplier(SongStem.Metronome, 0);
                Assert.Contains("volume 0.4142,", Assert.Single(TestGame.Plays(() => Plugin.AudioEngine.PlayClick(ClickAccent.Weak))));

                setting.Value = 0f;
                // At a user volume of 0 the click is not played at all, rather than played
                // silently.
                Assert.Empty(TestGame.Plays(() => Plugin.AudioEngine.PlayClick(ClickAccent.Weak)));
            }
            finally
            {
                setting.Value = 1f;
                GlobalAudioHandler.SetVolumeMultiplier(SongStem.Metronome, 1);
            }
        }

        [Fact]
        public void SamplesRequestedBeforeTheDeviceIsReadyLoadAtTheFirstClickAfter()
        {
            try
            {
                // With the device freed, ReloadSamples cannot load anything. IsLoaded stays false
                // and the first click plays nothing.
                Bass.Free();
                Plugin.AudioEngine.ReloadSamples();
                Assert.False(Plugin.AudioEngine.IsLoaded);
                Assert.Empty(TestGame.Plays(() => Plugin.AudioEngine.PlayClick(ClickAccent.Measure)));

                Bass.Init();
                // Once the device exists, the next click loads the samples and plays.
                Assert.Single(TestGame.Plays(() => Plugin.AudioEngine.PlayClick(ClickAccent.Measure)));
                Assert.True(Plugin.AudioEngine.IsLoaded);
            }
            finally
            {
                // Re-initialising in finally leaves a device for the tests that run afterwards.
                Bass.Init();
            }
        }

        /// <summary>
        /// A metronome channel of 3 expects flags 0x02 even though the default is unset. A default
        /// channel of 1 alone expects 0x01. Neither set expects 0x00.
        /// </summary>
        [Theory]
        [InlineData(3, -1, "0x02")]
        [InlineData(-1, 1, "0x01")]
        [InlineData(-1, -1, "0x00")]
        public void ClicksAreRoutedToTheSpeakerPairOfTheMetronomeOrElseTheDefaultOutputChannel(int metronome, int defaultChannel, string speakerBits)
        {
            var settings = SettingsManager.Settings;
            try
            {
                settings.OutputChannelMetronome.Value = metronome;
                settings.OutputChannelDefault.Value = defaultChannel;

                Assert.Contains($"flags {speakerBits}", Assert.Single(TestGame.Plays(() => Plugin.AudioEngine.PlayClick(ClickAccent.Strong))));
            }
            finally
            {
                settings.OutputChannelMetronome.Value = -1;
                settings.OutputChannelDefault.Value = -1;
            }
        }
    }
}
