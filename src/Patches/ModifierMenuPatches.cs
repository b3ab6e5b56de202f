/*
 * Harmony postfixes on DifficultySelectMenu add a per-profile Drum Click Track toggle to the
 * modifier list and name it on the Modifiers summary card. Private menu fields are read through
 * reflection handles that are resolved once. GetCurrentPlayer turns the menu's player index into a
 * player, so both postfixes key the choice on the profile id stored in Plugin.ModifierState. The
 * toggle's callback writes that state, and CreateMainMenu_Postfix reads it to rewrite the card
 * text. Both postfixes log and catch every exception, so a failure does not propagate into the
 * menu's own code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using YARG.Localization;
using YARG.Menu.DifficultySelect;
using YARG.Menu.Navigation;

namespace YargDrumClickTrack.Patches
{
    /// <summary>
    /// Injects the "Drum Click Track" toggle into YARG's native Song Setup flow and
    /// rewrites the resulting modifier summary values to include it.
    /// </summary>
    [HarmonyPatch(typeof(DifficultySelectMenu))]
    internal static class ModifierMenuPatches
    {
        /// <summary>
        /// AccessTools.Field yields null when a field is absent, and each use below checks for that
        /// before reading.
        /// </summary>
        private static readonly FieldInfo ContainerField =
            AccessTools.Field(typeof(DifficultySelectMenu), "_container");
        private static readonly FieldInfo NavGroupField =
            AccessTools.Field(typeof(DifficultySelectMenu), "_navGroup");
        private static readonly FieldInfo ModifierItemPrefabField =
            AccessTools.Field(typeof(DifficultySelectMenu), "_modifierItemPrefab");
        private static readonly FieldInfo PlayerIndexField =
            AccessTools.Field(typeof(DifficultySelectMenu), "_playerIndex");
        private static readonly FieldInfo NavGroupItemsField =
            AccessTools.Field(typeof(NavigationGroup), "_navigatables");
        private static readonly FieldInfo DifficultyItemHeaderField =
            AccessTools.Field(typeof(DifficultyItem), "_header");
        private static readonly FieldInfo DifficultyItemBodyField =
            AccessTools.Field(typeof(DifficultyItem), "_body");

        /// <summary>
        /// Returns null when the index field is unresolved, the player list is null or the index is
        /// out of range, for example index 2 with two players.
        /// </summary>
        private static YARG.Player.YargPlayer GetCurrentPlayer(DifficultySelectMenu menu)
        {
            if (PlayerIndexField == null)
            {
                return null;
            }

            int playerIndex = (int) PlayerIndexField.GetValue(menu);
            var players = YARG.Player.PlayerContainer.Players;
            if (players == null || playerIndex < 0 || playerIndex >= players.Count)
            {
                return null;
            }

            return players[playerIndex];
        }

        [HarmonyPatch("CreateModifierMenu")]
        [HarmonyPostfix]
        private static void CreateModifierMenu_Postfix(DifficultySelectMenu __instance)
        {
            try
            {
                var state = Plugin.ModifierState;
                if (state == null)
                {
                    return;
                }

                var profile = GetCurrentPlayer(__instance)?.Profile;
                if (profile == null)
                {
                    return;
                }

                var container = ContainerField?.GetValue(__instance) as UnityEngine.Transform;
                var navGroup = NavGroupField?.GetValue(__instance) as NavigationGroup;
                var modifierItemPrefab = ModifierItemPrefabField?.GetValue(__instance) as ModifierItem;

                if (container == null || navGroup == null || modifierItemPrefab == null)
                {
                    Plugin.Log?.LogWarning("Could not access DifficultySelectMenu UI fields to inject Drum Click Track modifier.");
                    return;
                }

                // Taken before instantiating, so it is the index of the current last child. With 5
                // children the index is 4; the new toggle becomes the sixth child and is then
                // moved to 4, just ahead of the old last entry. With no children, Math.Max keeps
                // it at 0.
                int toggleInsertIndex = Math.Max(0, container.childCount - 1);

                NavigatableBehaviour lastNavigatable = null;
                // The navigation list is read by reflection only to find its last entry.
                if (NavGroupItemsField?.GetValue(navGroup) is List<NavigatableBehaviour> items && items.Count > 0)
                {
                    lastNavigatable = items[items.Count - 1];
                }

                var modifierItemInstance = UnityEngine.Object.Instantiate(modifierItemPrefab, container);
                var profileId = profile.Id;
                bool initialActive = state.IsEnabledForProfile(profileId);
                // The lambda captures profileId, so toggling writes to the profile that was
                // current when the menu was built.
                modifierItemInstance.Initialize("Drum Click Track", initialActive, (active) =>
                {
                    state.SetEnabledForProfile(profileId, active);
                });

                modifierItemInstance.transform.SetSiblingIndex(toggleInsertIndex);

                // Removing the former last item and adding it back after the toggle puts the
                // toggle before it in the group, matching the sibling order set above.
                if (lastNavigatable != null)
                {
                    navGroup.RemoveNavigatable(lastNavigatable);
                    navGroup.AddNavigatable(modifierItemInstance);
                    navGroup.AddNavigatable(lastNavigatable);
                }
                else
                {
                    navGroup.AddNavigatable(modifierItemInstance);
                }

                // Selection moves back to the first item after the group changes.
                navGroup.SelectFirst();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"Failed to inject Drum Click Track into Modifiers menu: {ex}");
            }
        }

        /// <summary>
        /// Acts only when the click track is enabled for the current profile, and changes only the
        /// card whose header equals the localized Modifiers title.
        /// </summary>
        [HarmonyPatch("CreateMainMenu")]
        [HarmonyPostfix]
        private static void CreateMainMenu_Postfix(DifficultySelectMenu __instance)
        {
            try
            {
                var state = Plugin.ModifierState;
                if (state == null)
                {
                    return;
                }

                var profile = GetCurrentPlayer(__instance)?.Profile;
                if (profile == null || !state.IsEnabledForProfile(profile.Id))
                {
                    return;
                }

                var menuContainer = ContainerField?.GetValue(__instance) as UnityEngine.Transform;
                if (menuContainer == null || DifficultyItemHeaderField == null || DifficultyItemBodyField == null)
                {
                    return;
                }

                // Both strings come from the same localization the menu uses, so the comparisons
                // match the displayed text in the current language.
                string modifiersHeaderText = Localize.Key("Menu.DifficultySelect", "Modifiers");
                string defaultBodyText = Localize.ToLocalizedName(YARG.Core.Game.Modifier.None);

                for (int i = 0; i < menuContainer.childCount; i++)
                {
                    var item = menuContainer.GetChild(i).GetComponent<DifficultyItem>();
                    if (item == null)
                    {
                        continue;
                    }

                    var header = DifficultyItemHeaderField.GetValue(item) as TextMeshProUGUI;
                    var body = DifficultyItemBodyField.GetValue(item) as TextMeshProUGUI;
                    if (header == null || body == null)
                    {
                        continue;
                    }

                    if (!string.Equals(header.text, modifiersHeaderText, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // A null body becomes empty, and surrounding whitespace is trimmed before
                    // comparing.
                    string current = body.text?.Trim() ?? string.Empty;

                    // When no modifiers are selected, the summary card shows "None". Replace it.
                    if (string.IsNullOrEmpty(current) || string.Equals(current, defaultBodyText, StringComparison.Ordinal))
                    {
                        body.text = "Drum Click Track";
                    }
                    else if (!current.Contains("Drum Click Track", StringComparison.Ordinal))
                    {
                        // Appends on a new line unless the name is already present, so building
                        // the menu again does not add it twice.
                        body.text = $"{current}\nDrum Click Track";
                    }

                    // Stops at the first Modifiers card, whether or not its text changed.
                    break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"Failed to update Modifiers summary card: {ex}");
            }
        }
    }
}
