/*
 * Checks what the plug-in adds to the game's menus. These are the ClickTrackVolume entry in the
 * Sound tab and in Quick Settings, that setting's side effects, and a Drum Click Track toggle in
 * the Song Setup modifier menu. The Song Setup menu is driven like a player would drive it: items
 * are found by the text their ToString gives and pressed with Confirm. Assertions therefore read
 * rendered labels such as "[ ] Drum Click Track". Tests that turn the modifier on for a player
 * turn it off again in finally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;
using YARG.Gameplay.HUD;
using YARG.Localization;
using YARG.Menu.DifficultySelect;
using YARG.Menu.Navigation;
using YARG.Menu.Settings;
using YARG.Settings;
using YARG.Settings.Metadata;
using YARG.Settings.Types;

namespace YargDrumClickTrack.Tests
{
    public class MenuTests
    {
        public MenuTests() => _ = TestGame.Plugin;

        /// <summary>
        /// Opens the main menu for that player, then presses the Modifiers card, which replaces the
        /// container's items with the toggle list.
        /// </summary>
        private static DifficultySelectMenu OpenModifierMenu(int playerIndex)
        {
            var menu = new GameObject("DifficultySelectMenu").AddComponent<DifficultySelectMenu>();
            menu.Open(playerIndex);
            Press(menu, "Modifiers");
            return menu;
        }

        /// <summary>
        /// First throws when no label matches, so a missing item fails the test at the press.
        /// </summary>
        private static void Press(DifficultySelectMenu menu, string label) =>
            menu.Items.First(item => item.ToString().Contains(label)).Confirm();

        /// <summary>
        /// Single requires exactly one Modifiers card. Trim strips the two-character selection
        /// marker that ToString puts in front.
        /// </summary>
        private static string ModifiersCard(DifficultySelectMenu menu) =>
            menu.Items.Select(item => item.ToString()).Single(text => text.Contains("Modifiers: ")).Trim();

        [Fact]
        public void SoundTabListsClickTrackVolumeOnceAfterVocalsVolumeWithItsLocalizedName()
        {
            // Loading twice checks that a second load does not add the volume entry to the Sound
            // tab a second time.
            SettingsManager.LoadSettings();
            SettingsManager.LoadSettings();
            LocalizationManager.LoadLanguage("en-US");

            var names = SettingsManager.GetTabByName("Sound").Settings.Cast<FieldMetadata>().Select(field => field.FieldName).ToList();

            // Exactly one entry of that name, placed right after VocalsVolume.
            Assert.Single(names, name => name == "ClickTrackVolume");
            Assert.Equal(names.IndexOf("VocalsVolume") + 1, names.IndexOf("ClickTrackVolume"));
            Assert.Equal("Click Track Volume", Localize.Key("Settings.Setting.ClickTrackVolume", "Name"));
            Assert.Equal("Click Track", Localize.Key("Settings.Setting.ClickTrackVolume", "PauseName"));
        }

        [Fact]
        public void QuickSettingsListClickTrackOnceAfterVocalsVolume()
        {
            SettingsManager.LoadSettings();

            var names = QuickSettings.SoundSettings.ToList();

            Assert.Single(names, name => name == "ClickTrackVolume");
            Assert.Equal(names.IndexOf("VocalsVolume") + 1, names.IndexOf("ClickTrackVolume"));
        }

        [Fact]
        public void ChangingTheVolumeSettingSetsEngineAndConfigAndPreviewsAtMostOncePer220MsWhileTheMenuIsOpen()
        {
            var setting = (VolumeSetting)SettingsManager.GetSettingByName("ClickTrackVolume");
            var menu = new GameObject("SettingsMenu").AddComponent<SettingsMenu>();
            try
            {
                // Each sleep waits past the 220 ms preview window. Two changes inside one window
                // give a single preview play, while the engine and the config entry still end at
                // the later value, 0.6.
                Thread.Sleep(250);
                Assert.Single(TestGame.Plays(() =>
                {
                    setting.Value = 0.5f;
                    setting.Value = 0.6f;
                }));
                Assert.Equal(0.6f, Plugin.AudioEngine.Volume);
                Assert.Equal(0.6f, TestGame.VolumeEntry.Value);

                Thread.Sleep(250);
                // A change after the window previews again.
                Assert.Single(TestGame.Plays(() => setting.Value = 0.4f));

                // With the settings menu's game object inactive, a change makes no preview at all.
                menu.gameObject.SetActive(false);
                Thread.Sleep(250);
                Assert.Empty(TestGame.Plays(() => setting.Value = 0.7f));
            }
            finally
            {
                menu.gameObject.SetActive(false);
                setting.Value = 1f;
            }
        }

        [Fact]
        public void ModifierMenuTogglesDrumClickTrackAboveItsLastItemForThatPlayerAlone()
        {
            try
            {
                var menu = OpenModifierMenu(0);
                var items = menu.Items.ToList();
                // Reads NavigationGroup's private list through Harmony's AccessTools, so the test
                // can check that the inserted toggle is also registered for navigation in display
                // order.
                var navigation = (List<NavigatableBehaviour>)AccessTools.Field(typeof(NavigationGroup), "_navigatables")
                    .GetValue(menu.GetComponent<NavigationGroup>());

                // The toggle sits second to last, directly above Back, and starts unchecked.
                Assert.EndsWith("[ ] Drum Click Track", items[^2].ToString());
                Assert.EndsWith("Back", items[^1].ToString());
                Assert.Equal(items, navigation);

                // Confirming turns it on for the profile of player index 0. The next assertions
                // check that player 1's profile stays off.
                items[^2].Confirm();

                Assert.True(Plugin.ModifierState.IsEnabledForProfile(TestGame.Player0));
                Assert.False(Plugin.ModifierState.IsEnabledForProfile(TestGame.Player1));
            }
            finally
            {
                Plugin.ModifierState.SetEnabledForProfile(TestGame.Player0, false);
            }
        }

        [Fact]
        public void ModifiersCardShowsDrumClickTrackInPlaceOfNoneOrOnANewLine()
        {
            try
            {
                Plugin.ModifierState.SetEnabledForProfile(TestGame.Player1, true);
                var menu = new GameObject("DifficultySelectMenu").AddComponent<DifficultySelectMenu>();
                menu.Open(1);
                // With no game modifier on, the card shows Drum Click Track where None would
                // stand.
                Assert.Equal("Modifiers: Drum Click Track", ModifiersCard(menu));

                // After No Kicks is turned on and the menu returns to the main cards, the click
                // track follows the game's modifiers on its own line.
                Press(menu, "Modifiers");
                Press(menu, "No Kicks");
                Press(menu, "Back");
                Assert.Equal("Modifiers: No Kicks\nDrum Click Track", ModifiersCard(menu));
            }
            finally
            {
                Plugin.ModifierState.SetEnabledForProfile(TestGame.Player1, false);
            }
        }

        [Fact]
        public void MenusOfAPlayerIndexOutsideThePlayerListAreLeftAsTheyAre()
        {
            // Index 5 is outside the two-player list, so the menus have no profile and get no
            // toggle.
            var menu = OpenModifierMenu(5);

            Assert.DoesNotContain(menu.Items, item => item.ToString().Contains("Drum Click Track"));
        }
    }
}
