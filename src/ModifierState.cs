/*
 * Keeps in memory the set of profile ids that have the modifier on, and mirrors that set into a
 * string config entry. The constructor reads the entry once. After that, data flows only from the
 * set to the entry, through SetEnabledForProfile.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace YargDrumClickTrack
{
    /// <summary>
    /// Which profiles have the Drum Click Track modifier on, kept as comma-separated profile ids
    /// in a config entry.
    /// </summary>
    public sealed class ModifierState
    {
        private readonly ConfigEntry<string> _enabledProfilesEntry;
        private readonly HashSet<Guid> _enabledProfiles = new();

        public ModifierState(ConfigEntry<string> enabledProfilesEntry)
        {
            _enabledProfilesEntry = enabledProfilesEntry;
            // Empty pieces between commas are dropped. Pieces that are not GUIDs are skipped
            // without error. Repeated ids collapse into one set member.
            foreach (var id in enabledProfilesEntry.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Guid.TryParse(id.Trim(), out var profileId))
                {
                    _enabledProfiles.Add(profileId);
                }
            }
        }

        public bool IsEnabledForProfile(Guid profileId) => _enabledProfiles.Contains(profileId);

        public void SetEnabledForProfile(Guid profileId, bool enabled)
        {
            // Add and Remove return false when nothing changed, so a call that repeats the current
            // state leaves the entry untouched and raises no SettingChanged.
            if (enabled ? _enabledProfiles.Add(profileId) : _enabledProfiles.Remove(profileId))
            {
                _enabledProfilesEntry.Value = string.Join(",", _enabledProfiles);
            }
        }
    }
}
