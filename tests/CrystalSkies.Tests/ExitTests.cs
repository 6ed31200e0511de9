#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;
#endregion

namespace CrystalSkies.Tests
{
    // Runs after every other collection: it closes the game
    [CollectionDefinition("Exit")]
    public class ExitCollection
    {
    }

    /// <summary>
    /// Every GameHost call throws once the game has exited, so ExitLastOrderer runs this collection
    /// last.
    /// </summary>
    [Collection("Exit")]
    public class ExitTests
    {
        [Fact]
        public void ExitGameOnTheTitleMenuClosesTheGame()
        {
            GameHost.Do(Game => Game.PlayerIndex = PlayerIndex.One);
            GameHost.Show(Game => new TitleScreen());

            // In trial: New Game, Buy Game!, Exit Game
            GameHost.Press(Keys.Down);
            GameHost.Press(Keys.Down);
            // Hold, not Press: Press waits for frames after the release, and those waits throw
            // once the game has closed.
            GameHost.Hold(Keys.Space);
            // Polls on the test thread for up to 5 s of wall-clock time, since no game frames run
            // after the exit.
            for (int i = 0; i < 50 && !GameHost.HasExited; i++)
                System.Threading.Thread.Sleep(100);
            Assert.True(GameHost.HasExited);
        }
    }
}
