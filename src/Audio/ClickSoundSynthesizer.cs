using System;
using System.IO;
using System.Text;

namespace YargDrumClickTrack.Audio;

/// <summary>Built-in metronome click voices.</summary>
public enum ClickSoundPreset
{
    StageWoodblock,
    DigitalIEM,
    Cowbell,
    RimClick
}

/// <summary>
/// Measure, Strong and Weak are 0, 1 and 2, and these values are XORed into the noise seeds, so
/// reordering them changes every noise layer. Every switch treats any value other than Measure or
/// Strong as Weak.
/// </summary>
public enum ClickAccent
{
    Measure,
    Strong,
    Weak
}

/// <summary>Procedural click tones rendered at a fixed 48 kHz and encoded as mono 16-bit WAV.</summary>
public static class ClickSoundSynthesizer
{
    public const int SampleRate = 48_000;

    public static byte[] GenerateWav(ClickSoundPreset preset, ClickAccent accent) =>
        EncodePcm16Wav(GenerateSamples(preset, accent), SampleRate);

    /// <summary>
    /// Values outside the enum, such as a cast integer, fall back to the woodblock voice.
    /// </summary>
    public static float[] GenerateSamples(ClickSoundPreset preset, ClickAccent accent) => preset switch
    {
        ClickSoundPreset.StageWoodblock => SynthesizeStageWoodblock(accent),
        ClickSoundPreset.DigitalIEM     => SynthesizeDigitalIEM(accent),
        ClickSoundPreset.Cowbell        => SynthesizeCowbell(accent),
        ClickSoundPreset.RimClick       => SynthesizeRimClick(accent),
        _                               => SynthesizeStageWoodblock(accent)
    };

    private static float[] SynthesizeStageWoodblock(ClickAccent accent)
    {
        double durationSec = accent switch { ClickAccent.Measure => 0.064, ClickAccent.Strong => 0.054, _ => 0.036 };
        double fundamentalHz = accent switch { ClickAccent.Measure => 1567.98, ClickAccent.Strong => 1046.50, _ => 783.99 };
        double bodyMs = accent switch { ClickAccent.Measure => 15.0, ClickAccent.Strong => 12.5, _ => 7.5 };
        double noiseAmount = accent switch { ClickAccent.Measure => 0.45, ClickAccent.Strong => 0.40, _ => 0.32 };
        double loudnessMaximizeDrive = accent switch { ClickAccent.Measure => 3.6, ClickAccent.Strong => 3.2, _ => 2.4 };
        // Normalization sets the loudest sample to exactly this value, so each accent ends with a
        // peak of 0.995, 0.92 or 0.72.
        double targetPeak = accent switch { ClickAccent.Measure => 0.995, ClickAccent.Strong => 0.92, _ => 0.72 };

        // The cast truncates, so 64 ms gives about 3072 samples.
        var sampleCount = (int)(durationSec * SampleRate);
        var buffer = new float[sampleCount];
        // Beater noise is seeded per accent so renders are deterministic.
        var noiseRandom = new Random(1464815428 ^ (int)accent);
        double noiseState = 0.0;
        double noisePreviousState = 0.0;
        double hpState = 0.0;
        // 0.3 ms is 14.4 samples. Because the ramp starts at i = 0, the first sample of every
        // voice is zero before processing.
        double attackRampSamples = SampleRate * 0.0003;
        for (var i = 0; i < sampleCount; i++)
        {
            double seconds = (double)i / SampleRate;
            double milliseconds = seconds * 1000.0;
            double attack = i < attackRampSamples ? i / attackRampSamples : 1.0;

            // Body pitch sweeps down slightly as the mallet feel settles after the initial strike.
            double pitchSweepMultiplier = 1.0 + 0.09 * Math.Exp(-milliseconds / 0.9);
            // The multiplier starts at 1.09 and is down to about 1.01 after 2 ms (0.09 ·
            // e^(-2/0.9) ≈ 0.0097).
            double fundamentalPhase = 2.0 * Math.PI * fundamentalHz * pitchSweepMultiplier * seconds;

            // Inharmonic partials at non-integer ratios of the fundamental give the click a wooden character.
            double partial2Phase = 2.0 * Math.PI * (fundamentalHz * 2.756) * seconds;
            double partial3Phase = 2.0 * Math.PI * (fundamentalHz * 4.18) * seconds;

            // Partials die away faster than the fundamental, leaving a short inharmonic ring rather than a steady pitch.
            double fundamentalEnvelope = Math.Exp(-Math.Pow(milliseconds / bodyMs, 1.35));
            double partial2Envelope = Math.Exp(-milliseconds / (bodyMs * 0.48));
            double partial3Envelope = Math.Exp(-milliseconds / (bodyMs * 0.26));

            double body = 1.00 * Math.Sin(fundamentalPhase) * fundamentalEnvelope
                          + 0.42 * Math.Sin(partial2Phase) * partial2Envelope
                          + 0.22 * Math.Sin(partial3Phase) * partial3Envelope;

            // First-order high-pass on smoothed white noise so the beater "knock" only carries the high frequencies.
            double whiteNoise = noiseRandom.NextDouble() * 2.0 - 1.0;
            // One-pole low-pass that moves 38% of the way toward each new random value, which
            // softens the grain before the high-pass.
            noiseState += 0.38 * (whiteNoise - noiseState);
            // First-order high-pass: the output follows changes in noiseState and keeps 0.85 of
            // its previous value each sample. noisePreviousState must be updated after this line,
            // not before.
            double highPassNoise = 0.85 * (hpState + noiseState - noisePreviousState);
            noisePreviousState = noiseState;
            hpState = highPassNoise;

            // With a 1.35 ms time constant the knock is down to about 2.5% after 5 ms.
            double knockDecay = Math.Exp(-milliseconds / 1.35);

            // Final mix: the body dominates; the noise layer is a short top-end dab.
            double voice = attack * (body + noiseAmount * highPassNoise * knockDecay);
            buffer[i] = (float)voice;
        }

        ApplyLoudnessMaximizeEndFadeAndNormalize(buffer, loudnessMaximizeDrive, targetPeak);
        return buffer;
    }

    private static float[] SynthesizeDigitalIEM(ClickAccent accent)
    {
        double durationSec = accent switch { ClickAccent.Measure => 0.056, ClickAccent.Strong => 0.048, _ => 0.032 };
        double startFrequencyHz = accent switch { ClickAccent.Measure => 1760.0, ClickAccent.Strong => 1174.66, _ => 880.0 };
        double sweepDepthHz = accent switch { ClickAccent.Measure => 560.0, ClickAccent.Strong => 400.0, _ => 250.0 };
        double bodyMs = accent switch { ClickAccent.Measure => 12.5, ClickAccent.Strong => 10.5, _ => 6.5 };
        double loudnessMaximizeDrive = accent switch { ClickAccent.Measure => 3.5, ClickAccent.Strong => 3.1, _ => 2.3 };
        double targetPeak = accent switch { ClickAccent.Measure => 0.995, ClickAccent.Strong => 0.92, _ => 0.72 };

        var sampleCount = (int)(durationSec * SampleRate);
        var buffer = new float[sampleCount];
        double phase = 0.0;
        double attackRampSamples = SampleRate * 0.00025;
        for (var i = 0; i < sampleCount; i++)
        {
            double seconds = (double)i / SampleRate;
            double milliseconds = seconds * 1000.0;
            double attack = i < attackRampSamples ? i / attackRampSamples : 1.0;

            // Pitch sweeps down from above the start frequency; the upper harmonics decay first (phase * 2 in
            // 3.5 ms, phase * 3 in 2.2 ms) so the tone reads as a clean blip over a dominant sine.
            double currentFrequency = startFrequencyHz + sweepDepthHz * Math.Exp(-milliseconds / 1.1);
            // Adding to the phase each sample makes currentFrequency the pitch actually heard
            // while it changes. At the first sample the Measure accent runs at 1760 + 560 = 2320
            // Hz.
            phase += 2.0 * Math.PI * currentFrequency / SampleRate;

            // At milliseconds = bodyMs the envelope is e^-1 ≈ 0.37. The 1.35 power makes it fall
            // faster after that point than a plain exponential.
            double envelope = Math.Exp(-Math.Pow(milliseconds / bodyMs, 1.35));
            double tone = Math.Sin(phase)
                          + 0.28 * Math.Sin(phase * 2.0) * Math.Exp(-milliseconds / 3.5)
                          + 0.12 * Math.Sin(phase * 3.0) * Math.Exp(-milliseconds / 2.2);

            buffer[i] = (float)(attack * envelope * tone);
        }

        ApplyLoudnessMaximizeEndFadeAndNormalize(buffer, loudnessMaximizeDrive, targetPeak);
        return buffer;
    }

    private static float[] SynthesizeCowbell(ClickAccent accent)
    {
        double durationSec = accent switch { ClickAccent.Measure => 0.080, ClickAccent.Strong => 0.065, _ => 0.038 };
        // The high tone is about 1.5 times the low tone for every accent, and Strong's high tone
        // equals Measure's low tone. Weak sits above both, so it is the highest-pitched accent.
        double lowFrequencyHz = accent switch { ClickAccent.Measure => 845.0, ClickAccent.Strong => 562.0, _ => 1640.0 };
        double highFrequencyHz = accent switch { ClickAccent.Measure => 1268.0, ClickAccent.Strong => 845.0, _ => 2475.0 };
        double bodyMs = accent switch { ClickAccent.Measure => 22.0, ClickAccent.Strong => 17.5, _ => 8.5 };
        double loudnessMaximizeDrive = accent switch { ClickAccent.Measure => 3.8, ClickAccent.Strong => 3.4, _ => 2.5 };
        double targetPeak = accent switch { ClickAccent.Measure => 0.995, ClickAccent.Strong => 0.92, _ => 0.72 };

        var sampleCount = (int)(durationSec * SampleRate);
        var buffer = new float[sampleCount];
        // The seed fixes the noise per accent, so every render of the same preset and accent is
        // identical.
        var noiseRandom = new Random(1129273154 ^ (int)accent);
        // For Measure the extra partial sits at 1268 × 2.13 ≈ 2701 Hz.
        double metalWobbleRatio = 2.13;
        double attackRampSamples = SampleRate * 0.00025;
        for (var i = 0; i < sampleCount; i++)
        {
            double seconds = (double)i / SampleRate;
            double milliseconds = seconds * 1000.0;
            double attack = i < attackRampSamples ? i / attackRampSamples : 1.0;

            // Two saturated tones give the metallic "clang" of a struck bell; a short extra partial above the
            // high tone and a burst of noise add the strike.
            double tone1 = Math.Tanh(1.9 * Math.Sin(2.0 * Math.PI * lowFrequencyHz * seconds));
            double tone2 = Math.Tanh(1.9 * Math.Sin(2.0 * Math.PI * highFrequencyHz * seconds));
            double wobble = 0.28 * Math.Sin(2.0 * Math.PI * (highFrequencyHz * metalWobbleRatio) * seconds) * Math.Exp(-milliseconds / 5.5);
            double metalNoise = (noiseRandom.NextDouble() * 2.0 - 1.0) * 0.35 * Math.Exp(-milliseconds / 1.0);

            double envelope = Math.Exp(-Math.Pow(milliseconds / bodyMs, 1.35));
            // wobble and metalNoise are added outside the body envelope and decay on their own,
            // shorter time constants.
            double voice = (0.58 * tone1 + 0.42 * tone2) * envelope + wobble + metalNoise;
            buffer[i] = (float)(attack * voice);
        }

        ApplyLoudnessMaximizeEndFadeAndNormalize(buffer, loudnessMaximizeDrive, targetPeak);
        return buffer;
    }

    private static float[] SynthesizeRimClick(ClickAccent accent)
    {
        double durationSec = accent switch { ClickAccent.Measure => 0.060, ClickAccent.Strong => 0.050, _ => 0.032 };
        // Unlike the other voices, Weak here sits in pitch between Strong and Measure.
        double lowFrequencyHz = accent switch { ClickAccent.Measure => 1420.0, ClickAccent.Strong => 920.0, _ => 1180.0 };
        double highFrequencyHz = accent switch { ClickAccent.Measure => 2890.0, ClickAccent.Strong => 1940.0, _ => 2420.0 };
        double bodyMs = accent switch { ClickAccent.Measure => 14.0, ClickAccent.Strong => 11.5, _ => 6.5 };
        double loudnessMaximizeDrive = accent switch { ClickAccent.Measure => 4.0, ClickAccent.Strong => 3.5, _ => 2.6 };
        double targetPeak = accent switch { ClickAccent.Measure => 0.995, ClickAccent.Strong => 0.92, _ => 0.72 };

        var sampleCount = (int)(durationSec * SampleRate);
        var buffer = new float[sampleCount];
        var noiseRandom = new Random(1380535619 ^ (int)accent);
        double noiseState = 0.0;
        double attackRampSamples = SampleRate * 0.00022;
        for (var i = 0; i < sampleCount; i++)
        {
            double seconds = (double)i / SampleRate;
            double milliseconds = seconds * 1000.0;
            double attack = i < attackRampSamples ? i / attackRampSamples : 1.0;

            // A low tone under a bright high partial that decays faster than the body, so the attack
            // crackle sits on top of the pitch instead of smearing it.
            double toneLow = 0.75 * Math.Sin(2.0 * Math.PI * lowFrequencyHz * seconds) * Math.Exp(-Math.Pow(milliseconds / bodyMs, 1.35));
            double toneHigh = 0.50 * Math.Sin(2.0 * Math.PI * highFrequencyHz * seconds) * Math.Exp(-milliseconds / (bodyMs * 0.6));

            // Smoothed noise shaped by a fast decay, so only a brief crackle, not a sustained shaker.
            double rawNoise = noiseRandom.NextDouble() * 2.0 - 1.0;
            // A coefficient of 0.5 halves the distance to each new random value, a mild low-pass
            // that removes the harshest jumps between samples.
            noiseState += 0.5 * (rawNoise - noiseState);
            double crackle = 0.65 * noiseState * Math.Exp(-milliseconds / 1.8);

            double voice = toneLow + toneHigh + crackle;
            buffer[i] = (float)(attack * voice);
        }

        ApplyLoudnessMaximizeEndFadeAndNormalize(buffer, loudnessMaximizeDrive, targetPeak);
        return buffer;
    }

    /// <summary>
    /// Loudness-maximize the click, fade out its end and normalize its peak.
    ///
    /// 1. Saturate: <c>tanh(drive * x) / tanh(drive)</c> where <c>x</c> is the sample scaled so the peak is 1.0;
    ///    this lifts the quieter body relative to the attack while keeping the peak at 1.0.
    /// 2. Squared fade over the final samples (at most 96, at most a quarter of the buffer) to zero, so the
    ///    buffer does not end on a non-zero sample and pop.
    /// 3. Peak-normalize so the loudest sample lands exactly on <paramref name="targetPeak"/>.
    /// </summary>
    private static void ApplyLoudnessMaximizeEndFadeAndNormalize(float[] buffer, double drive, double targetPeak)
    {
        // RemoveDcOffset divides by the length, so an empty buffer would give a NaN mean.
        if (buffer.Length == 0)
        {
            return;
        }

        // tanh is symmetric around zero, so an offset would clip one polarity harder than the
        // other. The offset is therefore removed before the peak is measured.
        RemoveDcOffset(buffer);

        float sourcePeak = FindPeakAbs(buffer);
        // Skips near-silent buffers and zero drive, where tanh(drive) is zero and the division
        // would be by zero.
        if (sourcePeak > 1e-6f && drive > 0.0)
        {
            double scale = 1.0 / sourcePeak;
            double tanhDrive = Math.Tanh(drive);
            for (var i = 0; i < buffer.Length; i++)
            {
                double x = buffer[i] * scale;
                // Example with drive 3.6: a sample at half the peak becomes tanh(1.8) / tanh(3.6)
                // ≈ 0.947 / 0.999 ≈ 0.948, while the peak stays at 1.0.
                buffer[i] = (float)(Math.Tanh(drive * x) / tanhDrive);
            }
        }

        // Saturating an uneven waveform can shift its mean again, so the offset is removed a
        // second time. This can push the peak a little past 1.0, and the final normalization takes
        // that up.
        RemoveDcOffset(buffer);

        // Buffers shorter than four samples get no fade. Every preset here is long enough for the
        // full 96 samples, which is 2 ms at 48 kHz.
        int fadeSamples = Math.Min(buffer.Length / 4, 96);
        int fadeStart = buffer.Length - fadeSamples;
        for (var i = 0; i < fadeSamples; i++)
        {
            // At i = fadeSamples - 1 the factor is 0, so the last sample is always exactly zero
            // when a fade runs. The first faded sample keeps (95/96)² ≈ 0.98 of its level.
            float fade = 1f - (i + 1f) / fadeSamples;
            buffer[fadeStart + i] *= fade * fade;
        }

        // The peak is measured after the fade, so the result lands exactly on targetPeak.
        float maximizedPeak = FindPeakAbs(buffer);
        if (maximizedPeak > 1e-6f)
        {
            float normalizeGain = (float)(targetPeak / maximizedPeak);
            for (var i = 0; i < buffer.Length; i++)
            {
                buffer[i] *= normalizeGain;
            }
        }
    }

    /// <summary>Subtracts the buffer's mean so the signal has no DC offset.</summary>
    private static void RemoveDcOffset(float[] buffer)
    {
        double sum = 0.0;
        for (var i = 0; i < buffer.Length; i++)
        {
            sum += buffer[i];
        }

        float mean = (float)(sum / buffer.Length);
        for (var i = 0; i < buffer.Length; i++)
        {
            buffer[i] -= mean;
        }
    }

    private static float FindPeakAbs(float[] buffer)
    {
        float peak = 0f;
        for (var i = 0; i < buffer.Length; i++)
        {
            float magnitude = Math.Abs(buffer[i]);
            if (magnitude > peak)
            {
                peak = magnitude;
            }
        }

        return peak;
    }

    /// <summary>
    /// Samples are clamped, not rejected. sampleRate is written as given and is not checked.
    /// </summary>
    public static byte[] EncodePcm16Wav(float[] samples, int sampleRate)
    {
        const int BytesPerSample = 2;
        // 2 bytes per sample times one channel gives 96000 bytes per second at 48 kHz.
        int byteRate = sampleRate * BytesPerSample;
        const short blockAlign = BytesPerSample; // mono

        // This is int arithmetic, so more than int.MaxValue / 2 samples overflows the length.
        var dataLength = samples.Length * BytesPerSample;
        using var stream = new MemoryStream(44 + dataLength);
        // leaveOpen leaves the stream to the outer using, so disposing the writer does not close
        // it.
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
        {
            // BinaryWriter.Write(byte[]) writes the four bytes as they are. Write(string) would
            // add a length byte in front and break the chunk ID.
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after its own 8 bytes, i.e. 36 header bytes plus the
            // data. For example, 3072 samples give 36 + 6144 = 6180. BinaryWriter writes
            // little-endian, which RIFF requires.
            writer.Write(36 + dataLength);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16); // PCM fmt chunk size
            writer.Write((short)1); // PCM format
            writer.Write((short)1); // mono
            writer.Write(sampleRate);
            writer.Write(byteRate);
            writer.Write(blockAlign);
            writer.Write((short)16); // bits per sample
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataLength);

            for (var i = 0; i < samples.Length; i++)
            {
                // Clamp to [-1, 1], which maps to [-32767, 32767].
                var pcmSample = (short)Math.Round(Math.Max(-1f, Math.Min(1f, samples[i])) * short.MaxValue);
                writer.Write(pcmSample);
            }

            writer.Flush();
            return stream.ToArray();
        }
    }
}
