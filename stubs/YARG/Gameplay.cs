// Stand-in for the game's song runner and the sync track of its chart: a song's beatlines and a
// GameManager whose Update moves the song on by one frame. Only the members that the plug-in, the
// example and the tests call; written from those callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using YARG.Core.Chart;

namespace YARG.Core.Chart
{
    public enum BeatlineType
    {
        Measure,
        Strong,
        Weak
    }

    public sealed class Beatline
    {
        public Beatline(BeatlineType type, double time)
        {
            Type = type;
            Time = time;
        }

        public BeatlineType Type { get; }

        /// <summary>Seconds from the start of the song.</summary>
        public double Time { get; }
    }

    public sealed class SyncTrack
    {
        /// <summary>In time order.</summary>
        public List<Beatline> Beatlines { get; } = new();
    }

    public sealed class SongChart
    {
        public SyncTrack SyncTrack { get; } = new();
    }
}

namespace YARG.Gameplay
{
    public class GameManager : MonoBehaviour
    {
        public const double FrameSeconds = 1.0 / 60;

        public SongChart Chart { get; set; }

        /// <summary>Seconds; setting it jumps the song there.</summary>
        public double SongTime { get; set; }

        /// <summary>Unity calls this once a frame; the example and the tests call it in Unity's place.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() => SongTime += FrameSeconds;
    }
}
