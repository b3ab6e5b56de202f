/*
 * Plays short click sounds through BASS at three accent levels and keeps one BASS sample handle
 * for each accent. ReloadSamples frees the current handles and then loads each accent. It uses a
 * custom file from the configured folder when one exists, and otherwise WAV bytes built by
 * ClickSoundSynthesizer for the current preset. PlayClick picks the handle for an accent and gets
 * a channel from it. It scales the volume exponentially and by the game's metronome multiplier,
 * routes the channel to the configured output and starts it. One lock guards the handles, preset,
 * volume and disposed flag. If the device was not ready earlier, samples load on the first click,
 * and Dispose frees them for good.
 */
using System;
using System.IO;
using BepInEx.Logging;
using ManagedBass;
using YARG.Core.Audio;
using YARG.Settings;
using YARG.Settings.Types;

namespace YargDrumClickTrack.Audio
{
    public sealed class ClickAudioEngine : IDisposable
    {
        /// <summary>
        /// Passed to BASS as the most simultaneous playbacks per sample. With
        /// SampleOverrideLongestPlaying, a ninth overlapping click takes over the channel that has
        /// played longest.
        /// </summary>
        private const int MaxPolyphony = 8;
        private readonly ManualLogSource _logger;
        private readonly string _customSoundDir;

        /// <summary>
        /// BASS sample handles, where 0 means not loaded. ReloadSamples sets all three and
        /// FreeSamplesLocked zeroes all three, both under _lock.
        /// </summary>
        private int _measureSample;
        private int _strongSample;
        private int _weakSample;
        private ClickSoundPreset _preset;
        private bool _disposed;
        /// <summary>
        /// Guards every mutable field. Methods whose names end in Locked expect the caller to
        /// already hold it.
        /// </summary>
        private readonly object _lock = new();

        private float _volume = 1.0f;

        public ClickAudioEngine(ManualLogSource logger, string customSoundDir, ClickSoundPreset preset, float initialVolume = 1.0f)
        {
            _logger = logger;
            _customSoundDir = customSoundDir;
            _preset = preset;
            // The starting volume is clamped to 0..1, the same range the Volume setter keeps.
            _volume = Clamp01(initialVolume);
        }

        public float Volume
        {
            get { lock (_lock) return _volume; }
            set { lock (_lock) _volume = Clamp01(value); }
        }

        public ClickSoundPreset Preset
        {
            get { lock (_lock) return _preset; }
            set
            {
                // The compare and store happen under the lock, but the reload runs after the lock
                // is released because ReloadSamples takes the lock itself. Assigning the current
                // preset again skips the reload, so files on disk are not read again.
                bool changed;
                lock (_lock)
                {
                    changed = _preset != value;
                    _preset = value;
                }

                if (changed)
                {
                    ReloadSamples();
                }
            }
        }

        public bool IsLoaded
        {
            // True only when all three handles are nonzero, so a partial load reports false.
            get { lock (_lock) return _measureSample != 0 && _strongSample != 0 && _weakSample != 0; }
        }

        /// <summary>
        /// Can be called repeatedly. Existing handles are freed first, so each call starts from an
        /// empty set.
        /// </summary>
        public void ReloadSamples()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                // Because freeing comes before the device check, a reload while no device is ready
                // leaves all three handles at 0. PlayClick then retries the load later.
                FreeSamplesLocked();

                // A negative Bass.CurrentDevice means BASS has no current device yet, so a sample
                // load would fail.
                if (Bass.CurrentDevice < 0)
                {
                    _logger.LogDebug("BASS audio device not ready yet; deferring click sample load.");
                    return;
                }

                _measureSample = LoadAccentSampleLocked(ClickAccent.Measure, "click_measure");
                _strongSample = LoadAccentSampleLocked(ClickAccent.Strong, "click_strong");
                _weakSample = LoadAccentSampleLocked(ClickAccent.Weak, "click_weak");

                // Each accent loads on its own, so some handles can be valid while others stay 0.
                // The warning covers that mixed case.
                if (_measureSample != 0 && _strongSample != 0 && _weakSample != 0)
                {
                    _logger.LogInfo($"Loaded drum click track samples (preset: {_preset}).");
                }
                else
                {
                    _logger.LogWarning($"One or more click track samples failed to load (BASS error: {Bass.LastError}).");
                }
            }
        }

        /// <summary>
        /// Reads the handle and volume under the lock, then does the channel work outside it. A
        /// zero handle or a zero channel ends the call without playing anything.
        /// </summary>
        public void PlayClick(ClickAccent accent)
        {
            int sample;
            float userVolume;

            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                userVolume = _volume;
                // Near-silent volumes return early instead of starting an inaudible channel.
                if (userVolume <= 0.0001f)
                {
                    return;
                }

                // Only the measure handle is checked as the sign of a load, and this retries a
                // load that was deferred for an unready device. ReloadSamples takes the same lock
                // again, which a C# lock allows for the thread that owns it.
                if (_measureSample == 0)
                {
                    ReloadSamples();
                }

                // Any accent value outside the three known ones falls back to the strong sample.
                sample = accent switch
                {
                    ClickAccent.Measure => _measureSample,
                    ClickAccent.Strong => _strongSample,
                    ClickAccent.Weak => _weakSample,
                    _ => _strongSample
                };
            }

            if (sample == 0)
            {
                return;
            }

            // With the second argument false, BASS may return an existing channel of this sample
            // when all eight are busy, following the override flag the sample was loaded with.
            var channel = Bass.SampleGetChannel(sample, false);
            if (channel == 0)
            {
                return;
            }

            // Example: a user volume of 0.5 gives 2^0.5 − 1 ≈ 0.414. A metronome multiplier of 0.8
            // below then brings it to about 0.331.
            double playbackVol = ExponentialVolume(userVolume);

            // Apply in-game click track volume adjustments
            try {
                double inGameVolume = YARG.Core.Audio.GlobalAudioHandler.GetVolumeMultiplier(YARG.Core.Audio.SongStem.Metronome);
                // A multiplier of zero or less is ignored rather than muting the click.
                if (inGameVolume > 0.0) {
                    playbackVol *= inGameVolume;
                }
            } catch {
                // Keep the user volume alone if the handler is unavailable
            }

            Bass.ChannelSetAttribute(channel, ChannelAttribute.Volume, (float) playbackVol);
            ApplyOutputChannelRouting(channel);
            // playRestart true starts a reused channel from the beginning instead of resuming it.
            Bass.ChannelPlay(channel, playRestart: true);
        }

        /// <summary>
        /// Custom files come first. Extensions are tried in the listed order and the first file
        /// BASS loads is used. A file that exists but fails to load moves on to the next extension,
        /// and synthesized audio is used only after all of them fail. Expects _lock to be held
        /// because it reads _preset.
        /// </summary>
        private int LoadAccentSampleLocked(ClickAccent accent, string customBaseName)
        {
            if (!string.IsNullOrEmpty(_customSoundDir) && Directory.Exists(_customSoundDir))
            {
                string[] extensions = { ".wav", ".ogg", ".opus", ".mp3" };
                foreach (var ext in extensions)
                {
                    string filePath = Path.Combine(_customSoundDir, customBaseName + ext);
                    if (File.Exists(filePath))
                    {
                        int customSampleHandle = Bass.SampleLoad(filePath, 0, 0, MaxPolyphony, BassFlags.SampleOverrideLongestPlaying);
                        if (customSampleHandle != 0)
                        {
                            _logger.LogInfo($"Using custom click sample for {accent}: {filePath}");
                            return customSampleHandle;
                        }
                        else
                        {
                            _logger.LogWarning($"Failed to load custom click file '{filePath}': {Bass.LastError}. Falling back to synthesized audio.");
                        }
                    }
                }
            }

            // The synthesized bytes are loaded from memory using their full length. A 0 handle is
            // returned as it is, which leaves that accent silent until the next reload.
            var wavBytes = ClickSoundSynthesizer.GenerateWav(_preset, accent);
            int sampleHandle = Bass.SampleLoad(wavBytes, 0, wavBytes.Length, MaxPolyphony, BassFlags.SampleOverrideLongestPlaying);
            if (sampleHandle == 0)
            {
                _logger.LogError($"Failed to load synthesized {accent} sample into BASS: {Bass.LastError}");
            }
            return sampleHandle;
        }

        private static void ApplyOutputChannelRouting(int channel)
        {
            try
            {
                var settings = SettingsManager.Settings;
                if (settings == null) return;

                // The metronome-specific output channel takes priority. A missing or negative
                // value falls back to the default output channel, and a negative result there
                // leaves routing unchanged.
                int outChannel = settings.OutputChannelMetronome?.Value ?? -1;
                if (outChannel < 0) outChannel = settings.OutputChannelDefault?.Value ?? -1;

                // Output channels 1–30 map to speaker pairs (n+1)/2, shifted into the flag bits
                // from bit 24. Channels 1 and 2 give 1, channels 3 and 4 give 2. The mask covers
                // all four pair bits, as ChannelFlags changes only the masked ones.
                if (outChannel >= 1 && outChannel <= 30)
                {
                    var flags = (BassFlags)((outChannel + 1) / 2 << 24);
                    Bass.ChannelFlags(channel, flags, (BassFlags)(0xF << 24));
                }
            }
            catch
            {
                // Settings unavailable; retain existing BASS global output route.
            }
        }

        /// <summary>
        /// Maps a linear 0..1 slider value onto a curve that gives 0 at 0 and 1 at 1 but is quieter
        /// in between. Inputs outside the range are clamped first, so 1.5 acts as 1.
        /// </summary>
        public static double ExponentialVolume(double volume)
        {
            double v = Math.Max(0, Math.Min(1, volume));
            return Math.Pow(2, v) - 1;
        }

        private static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        /// <summary>
        /// Each handle is freed only if it is nonzero and is then zeroed, so a repeated call does
        /// nothing more. The caller must hold _lock.
        /// </summary>
        private void FreeSamplesLocked()
        {
            if (_measureSample != 0)
            {
                Bass.SampleFree(_measureSample);
                _measureSample = 0;
            }

            if (_strongSample != 0)
            {
                Bass.SampleFree(_strongSample);
                _strongSample = 0;
            }

            if (_weakSample != 0)
            {
                Bass.SampleFree(_weakSample);
                _weakSample = 0;
            }
        }

        /// <summary>
        /// After disposal, ReloadSamples and PlayClick return at once, so the handles stay freed. A
        /// second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                FreeSamplesLocked();
            }
        }
    }
}
