#region Using Statements
using Microsoft.Xna.Framework;
using Xunit;
#endregion

namespace CrystalSkies.Tests
{
    [Collection("Game")]
    public class PickupTests
    {
        /// <summary>
        /// Angles are in radians: gravity at Up makes the fish fall upward.
        /// </summary>
        const float Right = 0, Up = MathHelper.PiOver2;

        // What the fish meets on level 1 (see src/Content/Levels/MakeLevels.py)
        [Fact]
        public void PickupsAndHazardsChangeTheGameAsTheFishTouchesThem()
        {
            // Heart at full health: its healing becomes score
            Play.StartAt(0, new Vector2(3, 7.6f));
            // StartAt gives full hit points and a new GameState, so each step's score starts
            // afresh.
            GameHost.Wait(1);
            Assert.Equal(GameState.MaxHitPoints, GameHost.Get(Game => Game.GameState.HitPoints));
            Assert.Equal(500, GameHost.Get(Game => Game.GameState.Score));

            // Falling up into a crystal of 2 hit points breaks it at the second hit
            PlayScreen Screen = Play.StartAt(0, new Vector2(9, 6.9f), null, Up);
            // The crystal goes from 2 hit points to 1 at the first hit, and becomes 255 when it
            // breaks.
            GameHost.Until(Game => Screen.Level.TileMap[9, 8].HitPoints == 1, 3, "the first hit");
            GameHost.Until(Game => Screen.Level.TileMap[9, 8].TileID == 255, 5, "the crystal to break");
            Assert.Equal(2 * 75, GameHost.Get(Game => Game.GameState.Score));

            // The power-up smashes the special crystal it leads to
            Screen = Play.StartAt(0, new Vector2(6, 6.5f), null, Right);
            GameHost.Until(Game => Screen.Level.TileMap[12, 7].TileID == 255, 5, "the special crystal to break");
            Assert.Equal(150, GameHost.Get(Game => Game.GameState.Score));

            // The lock stops the fish until it holds the key
            Screen = Play.StartAt(0, new Vector2(9, 4), null, Right);
            GameHost.Wait(1.5);
            // Without the key the fish stops just short of the lock at X = 11.
            Assert.InRange(Play.Fish(Screen).X, 10.0f, 10.2f);
            Screen = Play.StartAt(0, new Vector2(9, 4), GameState => GameState.HasKey[0] = true, Right);
            GameHost.Until(Game => Play.Fish(Screen).X > 12, 5, "the fish to pass the lock");
            // With the key, the lock tile is cleared as the fish passes.
            Assert.Equal(255, Screen.Level.TileMap[11, 4].TileID);

            // The bouncer throws the fish up
            Screen = Play.StartAt(0, new Vector2(4, 4.2f));
            GameHost.Until(Game => Play.Fish(Screen).Y > 6, 3, "the bounce");

            // The fire emitter's hazard hurts
            Play.StartAt(0, new Vector2(7, 3));
            GameHost.Wait(1);
            // One touch costs exactly one hit point.
            Assert.Equal(GameState.MaxHitPoints - 1, GameHost.Get(Game => Game.GameState.HitPoints));
        }
    }
}
