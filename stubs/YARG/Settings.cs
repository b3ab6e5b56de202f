// Stand-in for the game's settings: the setting container, the Sound tab's metadata, the settings
// menu and the pause menu's Quick Settings. Settings are kept in memory, not in the game's files.
// Only the members that the plug-in, the example and the tests call; written from those callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using YARG.Settings.Metadata;
using YARG.Settings.Types;

namespace YARG.Settings
{
    public static class SettingsManager
    {
        public sealed class SettingContainer
        {
            public VolumeSetting MasterMusicVolume { get; } = new(1f);
            public VolumeSetting GuitarVolume { get; } = new(1f);
            public VolumeSetting DrumsVolume { get; } = new(1f);
            public VolumeSetting VocalsVolume { get; } = new(1f);
            public VolumeSetting SfxVolume { get; } = new(0.8f);

            /// <summary>Output channels 1 to 30; -1 is unset.</summary>
            public IntSetting OutputChannelMetronome { get; } = new(-1);
            public IntSetting OutputChannelDefault { get; } = new(-1);
        }

        private static readonly List<MetadataTab> Tabs = new()
        {
            new MetadataTab("Sound",
                new FieldMetadata(nameof(SettingContainer.MasterMusicVolume)),
                new FieldMetadata(nameof(SettingContainer.GuitarVolume)),
                new FieldMetadata(nameof(SettingContainer.DrumsVolume)),
                new FieldMetadata(nameof(SettingContainer.VocalsVolume)),
                new FieldMetadata(nameof(SettingContainer.SfxVolume)))
        };

        /// <summary>Null until the settings are loaded.</summary>
        public static SettingContainer Settings { get; private set; }

        public static MetadataTab GetTabByName(string name) => Tabs.Find(tab => tab.Name == name);

        /// <summary>The setting of that name in the container, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ISettingType GetSettingByName(string name) =>
            typeof(SettingContainer).GetProperty(name)?.GetValue(Settings) as ISettingType;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadSettings() => Settings = new SettingContainer();

        /// <summary>The game writes its settings file here; the stand-in keeps them in memory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveSettings()
        {
        }
    }
}

namespace YARG.Settings.Types
{
    public interface ISettingType
    {
    }

    /// <summary>Setting Value calls the change callback.</summary>
    public abstract class AbstractSetting<T> : ISettingType
    {
        private readonly Action<T> _onChange;
        private T _value;

        protected AbstractSetting(T value, Action<T> onChange)
        {
            _value = value;
            _onChange = onChange;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _onChange?.Invoke(value);
            }
        }
    }

    public sealed class VolumeSetting : AbstractSetting<float>
    {
        public VolumeSetting(float value, Action<float> onChange = null) : base(value, onChange)
        {
        }
    }

    public sealed class IntSetting : AbstractSetting<int>
    {
        public IntSetting(int value) : base(value, null)
        {
        }
    }
}

namespace YARG.Settings.Metadata
{
    public abstract class AbstractMetadata
    {
    }

    /// <summary>A tab entry that shows the setting of that field name.</summary>
    public sealed class FieldMetadata : AbstractMetadata
    {
        public FieldMetadata(string fieldName) => FieldName = fieldName;

        public string FieldName { get; }
    }

    public sealed class MetadataTab
    {
        private readonly List<AbstractMetadata> _settings;

        public MetadataTab(string name, params AbstractMetadata[] settings)
        {
            Name = name;
            _settings = new List<AbstractMetadata>(settings);
        }

        public string Name { get; }

        /// <summary>The entries in the order the tab shows them.</summary>
        public IReadOnlyList<AbstractMetadata> Settings => _settings;
    }
}

namespace YARG.Menu.Settings
{
    /// <summary>The full settings menu; open while its game object is active.</summary>
    public class SettingsMenu : MonoBehaviour
    {
        public static SettingsMenu Instance { get; private set; }

        private void Awake() => Instance = this;
    }
}

namespace YARG.Gameplay.HUD
{
    /// <summary>The pause menu's Quick Settings; its sound list names the settings it shows.</summary>
    public class QuickSettings : MonoBehaviour
    {
        private static readonly List<string> _soundSettings = new()
        {
            "MasterMusicVolume", "GuitarVolume", "DrumsVolume", "VocalsVolume", "SfxVolume"
        };

        public static IReadOnlyList<string> SoundSettings => _soundSettings;
    }
}
