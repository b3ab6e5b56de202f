// Stand-in for the game's core parts that the plug-in calls: stem volumes, modifiers, players and
// their profiles, and the localization map with its English language. Only the members that the
// plug-in, the other stand-ins, the example and the tests call; written from those callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using YARG.Core.Game;

namespace YARG.Core.Audio
{
    public enum SongStem
    {
        Song,
        Metronome
    }

    public static class GlobalAudioHandler
    {
        private static readonly Dictionary<SongStem, double> VolumeMultipliers = new();

        /// <summary>The stem's volume from the game's settings, 1 until one is set.</summary>
        public static double GetVolumeMultiplier(SongStem stem) =>
            VolumeMultipliers.TryGetValue(stem, out var volume) ? volume : 1.0;

        public static void SetVolumeMultiplier(SongStem stem, double volume) => VolumeMultipliers[stem] = volume;
    }
}

namespace YARG.Core.Game
{
    [Flags]
    public enum Modifier
    {
        None = 0,
        NoKicks = 1,
        NoDynamics = 2
    }

    public sealed class YargProfile
    {
        public YargProfile(Guid id) => Id = id;

        public Guid Id { get; }

        internal Modifier CurrentModifiers { get; set; }
    }
}

namespace YARG.Player
{
    public sealed class YargPlayer
    {
        internal YargPlayer(YargProfile profile) => Profile = profile;

        public YargProfile Profile { get; }
    }

    public static class PlayerContainer
    {
        private static readonly List<YargPlayer> _players = new();

        public static IReadOnlyList<YargPlayer> Players => _players;

        public static YargPlayer AddPlayer(YargProfile profile)
        {
            var player = new YargPlayer(profile);
            _players.Add(player);
            return player;
        }
    }
}

namespace YARG.Localization
{
    public static class LocalizationManager
    {
        private const string English = @"
Settings.Setting.MasterMusicVolume.Name = Master Volume
Settings.Setting.GuitarVolume.Name = Guitar Volume
Settings.Setting.DrumsVolume.Name = Drums Volume
Settings.Setting.VocalsVolume.Name = Vocals Volume
Settings.Setting.SfxVolume.Name = SFX Volume
Menu.DifficultySelect.Instrument = Instrument
Menu.DifficultySelect.Difficulty = Difficulty
Menu.DifficultySelect.Modifiers = Modifiers
Menu.Common.Back = Back
Enum.Modifier.None = None
Enum.Modifier.NoKicks = No Kicks
Enum.Modifier.NoDynamics = No Dynamics";

        private static readonly Dictionary<string, string> _localizationMap = new();

        /// <summary>Loads a language in place of the one loaded before; this stand-in has English alone.</summary>
        public static bool LoadLanguage(string culture) => TryParseAndLoadLanguage(culture);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TryParseAndLoadLanguage(string culture)
        {
            if (culture != "en-US")
            {
                return false;
            }

            _localizationMap.Clear();
            using var reader = new StringReader(English);
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                int split = line.IndexOf(" = ", StringComparison.Ordinal);
                if (split > 0)
                {
                    _localizationMap[line.Substring(0, split)] = line.Substring(split + 3);
                }
            }

            return true;
        }

        /// <summary>The text of a key, or the key itself where the language has none.</summary>
        internal static string Get(string key) => _localizationMap.TryGetValue(key, out var text) ? text : key;
    }

    public static class Localize
    {
        public static string Key(string prefix, string key) => LocalizationManager.Get(prefix + "." + key);

        public static string ToLocalizedName(Modifier modifier) => Key("Enum.Modifier", modifier.ToString());
    }
}
