/*
 * Drives the running game through its screens with simulated key presses and checks the game state
 * that results. It covers a new game resetting level, score and hit points, and death on spikes
 * restoring the level's start score. It also covers exits tallying bonuses and moving on, trial
 * mode stopping after the third level, the pause menu, the end screen's credits, and music and
 * sound effects. Each test acts and reads through GameHost, and sets levels up through Play. The
 * shared xUnit collection keeps these tests from running in parallel with the others. Tests that
 * turn trial mode off turn it back on in a finally block, so later tests start in trial again.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;
#endregion

namespace CrystalSkies.Tests
{
    [Collection("Game")]
    public class PlayedGameTests
    {
        [Fact]
        public void NewGameShowsTheStoryThenStartsLevelOneAfresh()
        {
            GameHost.Start();
            GameHost.Do(Game =>
            {
                Game.PlayerIndex = PlayerIndex.One;
                // A non-zero level and score and reduced hit points let the asserts below show
                // that New Game resets them instead of carrying this state over.
                Game.GameState = new GameState() { Level = 7, Score = 999, HitPoints = 2 };
            });
            GameHost.Show(Game => new TitleScreen());
            GameHost.Press(Keys.Space);
            // With a player already set, Space on the title chooses the selected menu item, New
            // Game, which leads to the intro.
            GameHost.Until(Game => Game.GameScreens.GameScreen is IntroScreen && Game.GameScreens.GameScreen.State == GameScreenState.Active, 5, "the intro");
            GameHost.Press(Keys.Space);
            // The PlayScreen exists before its Level is built, so the wait also requires a
            // non-null Level.
            GameHost.Until(Game => Game.GameScreens.GameScreen is PlayScreen && ((PlayScreen)Game.GameScreens.GameScreen).Level != null, 5, "the level");

            // Level is zero-based, so 0 is level one.
            Assert.Equal(0, GameHost.Get(Game => Game.GameState.Level));
            Assert.Equal(0, GameHost.Get(Game => Game.GameState.Score));
            Assert.Equal(GameState.MaxHitPoints, GameHost.Get(Game => Game.GameState.HitPoints));
        }

        [Fact]
        public void FishWithItsLastHitPointDiesOnSpikesAndTheLevelRestartsWithItsStartScore()
        {
            // Dropped onto level 1's spikes
            PlayScreen Screen = Play.StartAt(0, new Vector2(6, 2.5f), GameState =>
            {
                // With one hit point, a single hit on the spikes ends the life. The 500 points
                // above LevelStartScore are what the restart should take away.
                GameState.HitPoints = 1;
                GameState.LevelStartScore = 200;
                GameState.Score = 700;
            });
            GameHost.Until(Game => Game.GameState.HitPoints == 0, 5, "the hit");
            // The restarted level is a new screen object, so the wait is for any screen other than
            // Screen that is Active, not the old one mid-transition.
            GameHost.Until(Game => Game.GameScreens.GameScreen != Screen && Game.GameScreens.GameScreen.State == GameScreenState.Active, 10, "the restart");

            Assert.IsType<PlayScreen>(GameHost.Get(Game => Game.GameScreens.GameScreen));
            Assert.Equal(0, GameHost.Get(Game => Game.GameState.Level));
            // 700 goes back to the 200 the level started with.
            Assert.Equal(200, GameHost.Get(Game => Game.GameState.Score));
            Assert.Equal(GameState.MaxHitPoints, GameHost.Get(Game => Game.GameState.HitPoints));
        }

        // Puts the fish on level Index's exit with the coins it needs, and waits for the bonus tally
        static PlayScreen ExitLevel(int Index)
        {
            GameHost.Start();
            // The exit is located on a separate Level built from the same LevelInfo, so its point
            // can be passed in as the fish's start position.
            Point Exit = Play.Find(new Level(PlayScreen.LevelInfos[Index]), 1);
            PlayScreen Screen = Play.StartAt(Index, new Vector2(Exit.X, Exit.Y), GameState =>
            {
                GameState.Coins = PlayScreen.LevelInfos[Index].CoinsNeeded;
                // A known base score of 1000 lets callers measure the bonus the tally adds.
                GameState.Score = 1000;
            });
            // EndOfLevelTime rising above zero marks that the exit was reached.
            GameHost.Until(Game => Screen.EndOfLevelTime > 0, 5, "the exit");
            // Space stays held for the whole tally and is released only once a different screen is
            // showing.
            GameHost.Hold(Keys.Space);
            GameHost.Until(Game => Game.GameScreens.GameScreen != Screen, 15, "the bonus tally");
            GameHost.Release(Keys.Space);
            return Screen;
        }

        [Fact]
        public void ExitWithEnoughCoinsTalliesTheBonusesAndGoesOnToTheNextLevel()
        {
            ExitLevel(0);
            // The screen is caught while it fades in. The range below works out to 1000 + 5000 +
            // between 50 and 4500 (90 x 50), that is 6050 to 10500.
            GameHost.Until(Game => Game.GameScreens.GameScreen.State == GameScreenState.TransitionIn, 5, "the next level");

            // Life bonus 10 x 500, and some time bonus
            Assert.InRange(GameHost.Get(Game => Game.GameState.Score), 1000 + 5000 + 50, 1000 + 5000 + 90 * 50);
            Assert.IsType<PlayScreen>(GameHost.Get(Game => Game.GameScreens.GameScreen));
            // Level index 1 is the second level, hence the label "level 2".
            GameHost.Until(Game => ((PlayScreen)Game.GameScreens.GameScreen).Level != null, 5, "level 2");
            Assert.Equal(1, GameHost.Get(Game => Game.GameState.Level));
        }

        [Fact]
        public void LastLevelLeadsToTheEndScreenAndATrialStopsAfterTheThirdLevel()
        {
            // The test starts in trial mode, where exiting index 2, the third level, goes back to
            // the title.
            Assert.True(Guide.IsTrialMode);
            ExitLevel(2);
            GameHost.Until(Game => Game.GameScreens.GameScreen is TitleScreen, 5, "the title");

            // Out of trial, the same exit goes on to the fourth level, and exiting index 19, the
            // last of the 20 levels, opens the end screen.
            Guide.IsTrialMode = false;
            try
            {
                ExitLevel(2);
                GameHost.Until(Game => Game.GameScreens.GameScreen is PlayScreen, 5, "level 4");
                ExitLevel(19);
                GameHost.Until(Game => Game.GameScreens.GameScreen is EndScreen, 5, "the end screen");
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }

        [Fact]
        public void PauseMenuStopsTheGameResumesItAndQuitsToTheTitle()
        {
            PlayScreen Screen = Play.StartLevel(0);
            Play.Pause(Screen);
            // GameState.Time is frozen while paused, so it reads the same half a second later.
            double Paused = GameHost.Get(Game => Game.GameState.Time);
            GameHost.Wait(0.5);
            Assert.Equal(Paused, GameHost.Get(Game => Game.GameState.Time));

            // Resume Game
            GameHost.Press(Keys.Space);
            GameHost.Wait(0.5);
            // After resuming, at least 0.3 of the 0.5 seconds waited must show up in game time,
            // which leaves room for frame timing.
            Assert.True(GameHost.Get(Game => Game.GameState.Time) > Paused + 0.3);

            // In trial: Resume Game, Buy Game!, Quit to Menu
            Play.Pause(Screen);
            // Two Downs from Resume Game reach the third item, Quit to Menu.
            GameHost.Press(Keys.Down);
            GameHost.Press(Keys.Down);
            GameHost.Press(Keys.Space);
            GameHost.Until(Game => Game.GameScreens.GameScreen is TitleScreen, 5, "the title");
        }

        [Fact]
        public void EndScreenReturnsToTheTitleOnceTheCreditsHavePassed()
        {
            GameHost.Do(Game =>
            {
                Game.PlayerIndex = PlayerIndex.One;
                Game.GameState = new GameState() { Level = 19, Score = 12345 };
            });
            EndScreen End = GameHost.Show(Game => new EndScreen());

            // Before the credits have scrolled by, Space does nothing
            GameHost.Press(Keys.Space);
            // After Space plus a second's wait, the screen is still EndScreen, which shows the key
            // is ignored while the credits scroll.
            GameHost.Wait(1);
            Assert.IsType<EndScreen>(GameHost.Get(Game => Game.GameScreens.GameScreen));

            // CreditsY is read by name through Play.Member. Going below -200 counts as the credits
            // having passed, and the wait allows up to 45 for the scroll.
            GameHost.Until(Game => Play.Member<float>(End, "CreditsY") < -200, 45, "the credits to pass");
            GameHost.Press(Keys.Space);
            GameHost.Until(Game => Game.GameScreens.GameScreen is TitleScreen, 5, "the title");
        }

        static SoundEffectInstance EffectSound(int Id)
        {
            // EffectInstances is a static array on AudioSystem, indexed by the id that PlayEffect
            // returns. Each element's Sound field is the SoundEffectInstance it plays.
            object Effect = Play.Field<Array>(typeof(AudioSystem), "EffectInstances").GetValue(Id);
            return (SoundEffectInstance)Effect.GetType().GetField("Sound").GetValue(Effect);
        }

        [Fact]
        public void ScreensPlayTheirMusicAndEventsTheirSounds()
        {
            Play.StartLevel(0);
            Assert.Equal(MediaState.Playing, GameHost.Get(Game => MediaPlayer.State));

            foreach (string Sound in new string[] { "BonusPoints", "BonusPointsComplete", "TakeDamage", "CrystalBreak", "SpecialCrystalBounce",
                "CrystalBounce", "Powerup", "Key", "Coin", "Heart", "Bouncer", "ExitLevel", "Unlock", "Jump" })
            {
                // Each named effect must give a non-negative id, and stopping that id must dispose
                // of its instance.
                int Id = GameHost.Get(Game => AudioSystem.PlayEffect(Sound));
                Assert.True(Id >= 0, Sound);
                SoundEffectInstance Instance = EffectSound(Id);
                GameHost.Do(Game => AudioSystem.StopPlayingEffect(Id));
                Assert.True(Instance.IsDisposed, Sound);
            }

            // Leaving the level fades its music out
            GameHost.Show(Game => new TitleScreen());
            Assert.Equal(MediaState.Stopped, GameHost.Get(Game => MediaPlayer.State));

            // The title's song, played as a sound effect, takes the master volume once and plays on when effects stop
            GameHost.Until(Game => Play.Field<float>(typeof(AudioSystem), "_SongFadeVolume") == 1, 5, "the title music faded in");
            try
            {
                GameHost.Do(Game =>
                {
                    AudioSystem.MasterVolume = 0.5f;
                    AudioSystem.StopPlayingEffects();
                });
                SoundEffectInstance Song = Play.Field<SoundEffectInstance>(typeof(AudioSystem), "SongPlayingAsSoundEffect");
                // The song's volume times SoundEffect.MasterVolume must come to 0.5, to 3 decimal
                // places. That shows the 0.5 master volume is applied once and not squared to
                // 0.25.
                Assert.Equal(0.5f, GameHost.Get(Game => Song.Volume * SoundEffect.MasterVolume), 3);

                // while an effect played now stays silent
                int Coin = GameHost.Get(Game => AudioSystem.PlayEffect("Coin"));
                SoundEffectInstance CoinSound = EffectSound(Coin);
                // A Coin played after StopPlayingEffects has an effective volume of 0.
                Assert.Equal(0, GameHost.Get(Game => CoinSound.Volume * SoundEffect.MasterVolume));
            }
            finally
            {
                GameHost.Do(Game =>
                {
                    // Full volume and playing effects are put back for later tests.
                    AudioSystem.MasterVolume = 1;
                    AudioSystem.StartPlayingEffectsAgain();
                });
            }
        }
    }
}
