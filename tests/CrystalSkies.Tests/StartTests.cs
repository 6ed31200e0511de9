/*
 * Checks start-up and the screen manager. The game must fade from a blank screen into the title
 * with all content loaded, and the title must take its player and menu choices from key presses.
 * It also checks the order in which the screen manager updates and draws screens through their
 * transitions. GameHost.ScreenLog is copied under its lock, and RecordingScreen logs each Update
 * and Draw call so the sequence can be compared.
 */
#region Using Statements
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;
#endregion

namespace CrystalSkies.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        [Fact]
        public void GameFadesFromBlankScreenIntoTheTitleWhereSpacePicksThePlayerAndTheMenu()
        {
            GameHost.Start();
            GameHost.Until(Game => Game.GameScreens.GameScreen is TitleScreen && Game.GameScreens.GameScreen.State == GameScreenState.Active, 30, "the title");

            // Every screen's content loaded
            Assert.Equal(20, PlayScreen.LevelInfos.Count);
            Assert.NotNull(Player.PlayerModel);

            // Entries must appear in this order, with other log lines allowed between them. Each
            // entry only has to start with the expected text, and Index advances only on a match,
            // so it ends at 6 only if all six were seen in order.
            string[] Expected = { "BlankScreen TransitionIn", "BlankScreen Active", "BlankScreen TransitionOut 0", "BlankScreen TransitionOut 1", "TitleScreen TransitionIn", "TitleScreen Active" };
            List<string> Log;
            // The log is copied under its lock, so the scan works on a snapshot.
            lock (GameHost.ScreenLog)
                Log = GameHost.ScreenLog.ToList();
            int Index = 0;
            foreach (string Entry in Log)
                if (Index < Expected.Length && Entry.StartsWith(Expected[Index]))
                    Index++;
            Assert.True(Index == Expected.Length, "Screens: " + string.Join(", ", Log));

            // No player yet: the title waits for one
            GameHost.Do(Game => Game.PlayerIndex = null);
            TitleScreen Title = GameHost.Show(Game => new TitleScreen());
            // With no player set, Space after the title's Time passes 1 sets PlayerIndex to One.
            GameHost.Until(Game => Play.Member<float>(Title, "Time") > 1, 5, "PRESS [A] TO START");
            GameHost.Press(Keys.Space);
            Assert.Equal(PlayerIndex.One, GameHost.Get(Game => Game.PlayerIndex));

            // Down moves to Buy Game!, which changes nothing; Up back to New Game
            GameHost.Press(Keys.Down);
            GameHost.Press(Keys.Space);
            // Half a second later the title is still showing, so Buy Game! changed no screen.
            GameHost.Wait(0.5);
            Assert.IsType<TitleScreen>(GameHost.Get(Game => Game.GameScreens.GameScreen));
            GameHost.Press(Keys.Up);
            GameHost.Press(Keys.Space);
            GameHost.Until(Game => Game.GameScreens.GameScreen is IntroScreen, 3, "the intro");
        }

        /// <summary>
        /// Records how the screen manager calls a screen.
        /// </summary>
        class RecordingScreen : GameScreen
        {
            /// <summary>
            /// Calls are appended in the order the screen manager makes them.
            /// </summary>
            public List<string> Calls = new List<string>();

            public override float TransitionInTime { get { return 0.2f; } }
            public override float TransitionOutTime { get { return 0.2f; } }

            public override void Update()
            {
                // Active logs no suffix. A transition logs " 0" or " 1" only when Percent is
                // exactly at that end, so the counts below see just the ends.
                Calls.Add("Update " + State + (State == GameScreenState.Active ? "" : Percent == 0 ? " 0" : Percent == 1 ? " 1" : ""));
            }

            public override void Draw()
            {
                Calls.Add("Draw");
            }
        }

        [Fact]
        public void EachTransitionUpdatesOnceAtZeroAndOnceAtOneAndTheNewScreenUpdatesBeforeItDraws()
        {
            GameHost.Start();
            RecordingScreen First = GameHost.Show(Game => new RecordingScreen());
            // Showing Second makes First transition out, so First's last call must be its final
            // out update.
            RecordingScreen Second = GameHost.Show(Game => new RecordingScreen());
            List<string> FirstCalls = GameHost.Get(Game => First.Calls.ToList());
            List<string> SecondCalls = GameHost.Get(Game => Second.Calls.ToList());

            Assert.Equal(1, FirstCalls.Count(Call => Call == "Update TransitionIn 0"));
            Assert.Equal(1, FirstCalls.Count(Call => Call == "Update TransitionIn 1"));
            Assert.Equal(1, FirstCalls.Count(Call => Call == "Update TransitionOut 0"));
            Assert.Equal("Update TransitionOut 1", FirstCalls.Last());
            Assert.Contains("Update Active", FirstCalls);
            // Second's first call is an Update, before any Draw.
            Assert.Equal("Update TransitionIn 0", SecondCalls[0]);
            Assert.Equal(1, SecondCalls.Count(Call => Call == "Update TransitionIn 1"));
        }
    }
}
