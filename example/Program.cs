// The game's part, played by a console program: it loads the plug-in as BepInEx does and drives
// the game's settings and Song Setup menus. The stand-in BASS prints a line for each click it plays.
// Arguments: <click volume 0..1> <on|off> <bpm> <beats per measure> <seconds>
using System;
using System.Globalization;
using System.Linq;
using ManagedBass;
using UnityEngine;
using YARG.Core.Chart;
using YARG.Core.Game;
using YARG.Gameplay;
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
double bpm = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 120;
int beatsPerMeasure = args.Length > 3 ? int.Parse(args[3]) : 4;
double seconds = args.Length > 4 ? double.Parse(args[4], CultureInfo.InvariantCulture) : 2;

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

// The song: a measure line at each bar, strong on the other beats, weak halfway between beats.
var chart = new SongChart();
double beatSeconds = 60 / bpm;
for (int beat = 0; beat * beatSeconds < seconds; beat++)
{
    chart.SyncTrack.Beatlines.Add(new Beatline(beat % beatsPerMeasure == 0 ? BeatlineType.Measure : BeatlineType.Strong, beat * beatSeconds));
    if ((beat + 0.5) * beatSeconds < seconds)
    {
        chart.SyncTrack.Beatlines.Add(new Beatline(BeatlineType.Weak, (beat + 0.5) * beatSeconds));
    }
}

Console.WriteLine($"Playing {seconds} s at {bpm} bpm in {beatsPerMeasure}, {chart.SyncTrack.Beatlines.Count} beatlines: " +
    string.Join(", ", chart.SyncTrack.Beatlines.Select(line => $"{line.Type} {line.Time:0.###}")));
var game = new GameObject("GameManager").AddComponent<GameManager>();
game.Chart = chart;
while (game.SongTime < seconds)
{
    game.Update();
}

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
