/*
 * Checks that the plug-in plays a click for each beatline the song time passes, as long as some
 * player has the modifier on. Each test builds a GameManager with beatlines at 0.1 s (measure),
 * 0.2 s (strong) and 0.25 s (weak). It calls Update until SongTime reaches the limit. The accent
 * of each play is recognised by the byte count of the synthesized wav printed in the play line.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using YARG.Core.Chart;
using YARG.Gameplay;
using YargDrumClickTrack.Audio;

namespace YargDrumClickTrack.Tests
{
    public class PlaybackTests
    {
        public PlaybackTests() => _ = TestGame.Plugin;

        private static GameManager StartSong(double songTime)
        {
            var game = new GameObject("GameManager").AddComponent<GameManager>();
            game.Chart = new SongChart();
            game.Chart.SyncTrack.Beatlines.AddRange(new[]
            {
                new Beatline(BeatlineType.Measure, 0.1),
                new Beatline(BeatlineType.Strong, 0.2),
                new Beatline(BeatlineType.Weak, 0.25)
            });
            // Setting SongTime before the first Update is what makes a song start midway.
            game.SongTime = songTime;
            return game;
        }

        private static List<string> PlayUntil(GameManager game, double until) =>
            TestGame.Plays(() =>
            {
                // The loop ends only because Update moves SongTime forward.
                while (game.SongTime < until)
                {
                    game.Update();
                }
            });

        /// <summary>
        /// Expected byte count, in the form the play line prints it, for the current preset's wav
        /// of that accent.
        /// </summary>
        private static string Size(ClickAccent accent) =>
            $"({ClickSoundSynthesizer.GenerateWav(Plugin.AudioEngine.Preset, accent).Length} bytes)";

        [Fact]
        public void EachBeatlineASongPassesPlaysItsAccentWhileTheModifierIsOn()
        {
            try
            {
                Plugin.ModifierState.SetEnabledForProfile(TestGame.Player1, true);

                // Running from 0 to 0.3 s passes all three beatlines, so three plays are expected,
                // in chart order.
                var plays = PlayUntil(StartSong(0), 0.3);

                Assert.Collection(plays,
                    play => Assert.Contains(Size(ClickAccent.Measure), play),
                    play => Assert.Contains(Size(ClickAccent.Strong), play),
                    play => Assert.Contains(Size(ClickAccent.Weak), play));
            }
            finally
            {
                Plugin.ModifierState.SetEnabledForProfile(TestGame.Player1, false);
            }
        }

        [Fact]
        public void NothingPlaysWhileNoPlayerHasTheModifierOn()
        {
            // No profile has the modifier on here, so the beatlines pass silently.
            Assert.Empty(PlayUntil(StartSong(0), 0.3));
        }

        [Fact]
        public void AJumpBackOrAMidwayStartPlaysFromTheNewTimeOnly()
        {
            try
            {
                Plugin.ModifierState.SetEnabledForProfile(TestGame.Player0, true);
                var game = StartSong(0);
                Assert.Equal(3, PlayUntil(game, 0.3).Count);

                // Jumping back to 0.15 s after the full pass must not replay the 0.1 s measure.
                // Only the 0.2 s and 0.25 s beatlines play again.
                game.SongTime = 0.15;
                var afterJump = PlayUntil(game, 0.3);
                // A song that starts at 0.15 s is expected to give the same two plays as the jump
                // back.
                var midway = PlayUntil(StartSong(0.15), 0.3);

                foreach (var plays in new[] { afterJump, midway })
                {
                    Assert.Collection(plays,
                        play => Assert.Contains(Size(ClickAccent.Strong), play),
                        play => Assert.Contains(Size(ClickAccent.Weak), play));
                }
            }
            finally
            {
                Plugin.ModifierState.SetEnabledForProfile(TestGame.Player0, false);
            }
        }
    }
}
