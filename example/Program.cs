// The game's part, played by a console program: it loads the plug-in as BepInEx does and drives
// the game's settings. The stand-in BASS prints a line for each click it plays.
using System;
using ManagedBass;
using UnityEngine;
using YARG.Localization;
using YARG.Settings;
using YARG.Settings.Metadata;
using YARG.Settings.Types;
using YargDrumClickTrack;

Bass.Init();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
LocalizationManager.LoadLanguage("en-US");
SettingsManager.LoadSettings();

Console.WriteLine("Settings -> Sound:");
foreach (var entry in SettingsManager.GetTabByName("Sound").Settings)
{
    string name = ((FieldMetadata)entry).FieldName;
    var setting = (VolumeSetting)SettingsManager.GetSettingByName(name);
    Console.WriteLine($"  {Localize.Key("Settings.Setting." + name, "Name")}: {setting.Value:0.##}");
}
