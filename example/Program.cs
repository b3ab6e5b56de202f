// The game's part, played by a console program: it loads the plug-in as BepInEx does and drives
// the game's settings and Song Setup menus. The stand-in BASS prints a line for each click it plays.
// Arguments: <click volume 0..1> <on|off>
using System;
using System.Globalization;
using System.Linq;
using ManagedBass;
using UnityEngine;
using YARG.Core.Game;
using YARG.Gameplay.HUD;
using YARG.Localization;
using YARG.Menu.DifficultySelect;
using YARG.Menu.Settings;
using YARG.Player;
using YARG.Settings;
using YARG.Settings.Metadata;
using YARG.Settings.Types;
using YargDrumClickTrack;

float volume = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 0.5f;
bool clickTrackOn = args.Length <= 1 || args[1] == "on";

Bass.Init();
// A fixed profile id, so that a second run sees what the first saved.
PlayerContainer.AddPlayer(new YargProfile(new Guid("6f1b3c2e-0d6a-4c1e-9b7a-3f2d5e8c4a10")));
var pluginObject = new GameObject("BepInEx_Manager");
pluginObject.AddComponent<Plugin>();
LocalizationManager.LoadLanguage("en-US");
SettingsManager.LoadSettings();

Console.WriteLine("Settings -> Sound:");
foreach (var entry in SettingsManager.GetTabByName("Sound").Settings)
{
    string name = ((FieldMetadata)entry).FieldName;
    var setting = (VolumeSetting)SettingsManager.GetSettingByName(name);
    Console.WriteLine($"  {Localize.Key("Settings.Setting." + name, "Name")}: {setting.Value:0.##}");
}

Console.WriteLine("Quick Settings -> Sound:");
foreach (string name in QuickSettings.SoundSettings)
{
    string label = Localize.Key("Settings.Setting." + name, "PauseName");
    Console.WriteLine($"  {name}: {(label.EndsWith(".PauseName") ? Localize.Key("Settings.Setting." + name, "Name") : label)}");
}

Console.WriteLine($"Settings menu open; Click Track Volume set to {volume}:");
var settingsMenu = new GameObject("SettingsMenu").AddComponent<SettingsMenu>();
((VolumeSetting)SettingsManager.GetSettingByName("ClickTrackVolume")).Value = volume;
settingsMenu.gameObject.SetActive(false);

var songSetup = new GameObject("DifficultySelectMenu").AddComponent<DifficultySelectMenu>();
songSetup.Open(0);
PrintMenu("Song Setup for player 0");
Press("Modifiers");
PrintMenu("Modifiers menu");
if (songSetup.Items.Any(item => item.ToString().Contains("[x] Drum Click Track")) != clickTrackOn)
{
    Press("Drum Click Track");
    PrintMenu("Drum Click Track pressed");
}

Press("Back");
PrintMenu("Song Setup for player 0");

SettingsManager.SaveSettings();
UnityEngine.Object.Destroy(pluginObject);

void PrintMenu(string title)
{
    Console.WriteLine(title + ":");
    foreach (var item in songSetup.Items)
    {
        Console.WriteLine("  " + item.ToString().Replace("\n", "\n      "));
    }
}

void Press(string label) => songSetup.Items.First(item => item.ToString().Contains(label)).Confirm();
