/*
 * Checks the fish's movement in level 1 through what the camera shows. The first test holds jump
 * from the start: the fish must fall, collect a coin on the way, land, jump only once it touches
 * the floor, and then settle again. The second test calls Player's private Rotate through
 * reflection and compares how the fish's up vector moves under X spin and under Y spin.
 */
#region Using Statements
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;
#endregion

namespace CrystalSkies.Tests
{
    [Collection("Game")]
    public class PhysicsTests
    {
        [Fact]
        public void FishFallsThroughACoinRestsOnTheFloorAndJumpsOnlyFromIt()
        {
            // Level 1 starts the fish above a coin, over the floor (its edge at y = 0.5)
            PlayScreen Screen = Play.StartLevel(0);
            // Jump is held before the fish warps in, so any jump in the air would show.
            GameHost.Hold(Keys.Space);

            // Held jump does nothing in the air: the fish only falls until it lands
            float LastY = float.MaxValue;
            // The wait ends on the first frame where Y rises by more than 0.001 after the game's
            // time has started. By then LastY holds the height the fish landed at.
            GameHost.Until(Game =>
            {
                float Y = Play.Fish(Screen).Y;
                if (Game.GameState.Time > 0 && Y > LastY + 0.001f)
                    return true;
                LastY = Y;
                return false;
            }, 8, "the fish to jump");
            GameHost.Release(Keys.Space);
            // The floor's edge is at 0.5, so the fish's centre rests between 0.3 and 0.45 above
            // it.
            Assert.InRange(LastY, 0.8f, 0.95f);
            Assert.InRange(Play.Fish(Screen).X, 1.8f, 2.2f);

            // The coin was taken on the way down and is worth 25 points.
            Assert.Equal(1, GameHost.Get(Game => Game.GameState.Coins));
            Assert.Equal(25, GameHost.Get(Game => Game.GameState.Score));

            // It rises well above the floor, then comes back to rest
            GameHost.Until(Game => Play.Fish(Screen).Y > 2.5f, 1, "the jump to rise");
            float Rest = 0;
            LastY = 0;
            // Waits for 21 frames in a row in which Y moves less than 0.0005. LastY starts at 0,
            // so the first frame counts as moving.
            GameHost.Until(Game =>
            {
                float Y = Play.Fish(Screen).Y;
                Rest = Math.Abs(Y - LastY) < 0.0005f ? Rest + 1 : 0;
                LastY = Y;
                return Rest > 20;
            }, 5, "the fish to rest");
            Assert.InRange(LastY, 0.8f, 0.95f);
        }

        [Fact]
        public void XSpinTipsTheFishOverWhileYSpinTurnsItAboutItsUp()
        {
            Player Fish = Play.Member<Player>(Play.StartLevel(0), "Player");
            MethodInfo Rotate = typeof(Player).GetMethod("Rotate", BindingFlags.NonPublic | BindingFlags.Instance);
            // Resets the fish's rotation and sets each spin rate and its target, so one call to
            // Rotate applies only the given spin. The up vector is then read on the game thread.
            Func<float, float, Vector3> UpAfterSpin = (XSpin, YSpin) => GameHost.Get(Game =>
            {
                Fish.Rotation = Matrix.Identity;
                Fish.XSpinRate = Fish.XTargetSpinRate = XSpin;
                Fish.YSpinRate = Fish.YTargetSpinRate = YSpin;
                Fish.ZSpinRate = 0;
                Rotate.Invoke(Fish, null);
                return Vector3.TransformNormal(Vector3.Up, Fish.Rotation);
            });
            // X spin must tip the up vector at least about 11 degrees away from straight up.
            Assert.InRange(Vector3.Dot(UpAfterSpin(3000, 0), Vector3.Up), -1, 0.98f);
            // Y spin leaves the up vector where it was.
            Assert.InRange(Vector3.Dot(UpAfterSpin(0, 3000), Vector3.Up), 0.9999f, 1.0001f);
        }
    }
}
