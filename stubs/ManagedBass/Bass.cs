// Stand-in for ManagedBass, the .NET wrapper of the BASS audio library, which plays on a sound
// device that this machine lacks. It keeps samples and channels as BASS does and prints one line
// for each play instead of sounding it. Only the members that the plug-in, the example and the
// tests call; written from those callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ManagedBass
{
    [Flags]
    public enum BassFlags
    {
        Default = 0,
        SampleOverrideLongestPlaying = 0x10000,
        /// <summary>Speaker pair n (1 to 15) is n shifted left by 24; this is pair 1.</summary>
        SpeakerFront = 0x1000000
    }

    public enum ChannelAttribute
    {
        Volume = 2
    }

    public enum Errors
    {
        OK = 0,
        FileOpen = 2,
        Handle = 5,
        FileFormat = 41,
        Init = 8
    }

    public static class Bass
    {
        private sealed class Sample
        {
            public string Name;
            public int Size;
            public int Max;
            public BassFlags Flags;
            public readonly List<int> Channels = new();
        }

        private sealed class Channel
        {
            public int Sample;
            public float Volume = 1f;
            public BassFlags Flags;
        }

        private static readonly Dictionary<int, Sample> Samples = new();
        private static readonly Dictionary<int, Channel> Channels = new();
        private static int _nextHandle = 1;

        /// <summary>The device in use, -1 until Init.</summary>
        public static int CurrentDevice { get; private set; } = -1;

        public static Errors LastError { get; private set; }

        /// <summary>Device -1 is the default device, 1.</summary>
        public static bool Init(int device = -1)
        {
            CurrentDevice = device < 0 ? 1 : device;
            return Succeed();
        }

        /// <summary>Frees every sample and channel and leaves no device.</summary>
        public static bool Free()
        {
            Samples.Clear();
            Channels.Clear();
            CurrentDevice = -1;
            return Succeed();
        }

        public static int SampleLoad(string file, long offset, int length, int maxNoOfPlaybacks, BassFlags flags)
        {
            if (!File.Exists(file))
            {
                return Fail(Errors.FileOpen);
            }

            var data = File.ReadAllBytes(file);
            return Load(Path.GetFileName(file), data, (int)offset, length == 0 ? data.Length - (int)offset : length, maxNoOfPlaybacks, flags);
        }

        public static int SampleLoad(byte[] memory, long offset, int length, int maxNoOfPlaybacks, BassFlags flags) =>
            Load("memory", memory, (int)offset, length, maxNoOfPlaybacks, flags);

        /// <summary>Accepts data that starts as a WAV, Ogg or MP3 file does.</summary>
        private static int Load(string name, byte[] data, int offset, int length, int max, BassFlags flags)
        {
            if (CurrentDevice < 0)
            {
                return Fail(Errors.Init);
            }

            string head = length >= 12 ? Encoding.ASCII.GetString(data, offset, 12) : string.Empty;
            bool known = (head.StartsWith("RIFF") && head.Substring(8) == "WAVE")
                         || head.StartsWith("OggS")
                         || head.StartsWith("ID3")
                         || (length >= 2 && data[offset] == 0xFF && (data[offset + 1] & 0xE0) == 0xE0);
            if (!known)
            {
                return Fail(Errors.FileFormat);
            }

            int handle = _nextHandle++;
            Samples[handle] = new Sample { Name = name, Size = length, Max = Math.Max(1, max), Flags = flags };
            Succeed();
            return handle;
        }

        /// <summary>
        /// A new channel while the sample has fewer than its maximum; then, with
        /// SampleOverrideLongestPlaying, the longest playing one is taken over.
        /// </summary>
        public static int SampleGetChannel(int sample, bool onlyNew)
        {
            if (!Samples.TryGetValue(sample, out var s))
            {
                return Fail(Errors.Handle);
            }

            int channel;
            if (s.Channels.Count < s.Max)
            {
                channel = _nextHandle++;
            }
            else if (!onlyNew && s.Flags.HasFlag(BassFlags.SampleOverrideLongestPlaying))
            {
                channel = s.Channels[0];
                s.Channels.RemoveAt(0);
            }
            else
            {
                return Fail(Errors.Handle);
            }

            s.Channels.Add(channel);
            Channels[channel] = new Channel { Sample = sample, Flags = s.Flags };
            Succeed();
            return channel;
        }

        public static bool ChannelSetAttribute(int handle, ChannelAttribute attribute, float value)
        {
            if (!Channels.TryGetValue(handle, out var channel))
            {
                return Fail(Errors.Handle) != 0;
            }

            channel.Volume = value;
            return Succeed();
        }

        /// <summary>Only the bits in the mask change; returns the channel's flags, or -1.</summary>
        public static BassFlags ChannelFlags(int handle, BassFlags flags, BassFlags mask)
        {
            if (!Channels.TryGetValue(handle, out var channel))
            {
                Fail(Errors.Handle);
                return (BassFlags)(-1);
            }

            channel.Flags = (channel.Flags & ~mask) | (flags & mask);
            Succeed();
            return channel.Flags;
        }

        public static bool ChannelPlay(int handle, bool playRestart = false)
        {
            if (!Channels.TryGetValue(handle, out var channel))
            {
                return Fail(Errors.Handle) != 0;
            }

            var sample = Samples[channel.Sample];
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "BASS play: sample {0} '{1}' ({2} bytes), volume {3:0.####}, flags 0x{4:X8}",
                channel.Sample, sample.Name, sample.Size, channel.Volume, (int)channel.Flags));
            return Succeed();
        }

        public static bool SampleFree(int handle)
        {
            if (!Samples.TryGetValue(handle, out var sample))
            {
                return Fail(Errors.Handle) != 0;
            }

            foreach (var channel in sample.Channels)
            {
                Channels.Remove(channel);
            }

            Samples.Remove(handle);
            return Succeed();
        }

        private static bool Succeed()
        {
            LastError = Errors.OK;
            return true;
        }

        private static int Fail(Errors error)
        {
            LastError = error;
            return 0;
        }
    }
}
