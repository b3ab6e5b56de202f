using System;
using System.Linq;
using HarmonyLib;
using YARG.Core.Chart;
using YARG.Gameplay;
using YargDrumClickTrack.Audio;

namespace YargDrumClickTrack.Patches
{
    /// <summary>
    /// Plays a click for each beatline that a frame of the song passes, while a player of the song
    /// has the Drum Click Track modifier on.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "Update")]
    internal static class ClickTrackPlaybackPatch
    {
        [HarmonyPrefix]
        private static void Update_Prefix(GameManager __instance, out double __state)
        {
            // The song time before this frame. Each frame plays the beatlines from it up to the
            // new time, so a new song, a jump back or a song that starts mid-way plays nothing
            // from before its current time.
            __state = __instance.SongTime;
        }

        [HarmonyPostfix]
        private static void Update_Postfix(GameManager __instance, double __state)
        {
            try
            {
                var state = Plugin.ModifierState;
                var engine = Plugin.AudioEngine;
                var beatlines = __instance.Chart?.SyncTrack?.Beatlines;
                var players = YARG.Player.PlayerContainer.Players;
                if (state == null || engine == null || beatlines == null || players == null
                    || !players.Any(player => player?.Profile != null && state.IsEnabledForProfile(player.Profile.Id)))
                {
                    return;
                }

                double songTime = __instance.SongTime;
                foreach (var beatline in beatlines)
                {
                    // Beatlines are in time order; a paused song or a jump back passes none.
                    if (beatline.Time >= songTime)
                    {
                        break;
                    }

                    if (beatline.Time >= __state)
                    {
                        engine.PlayClick(beatline.Type switch
                        {
                            BeatlineType.Measure => ClickAccent.Measure,
                            BeatlineType.Strong => ClickAccent.Strong,
                            _ => ClickAccent.Weak
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"Failed to play the drum click track: {ex}");
            }
        }
    }
}
