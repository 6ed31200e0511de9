/*
 * Checks the particle systems by driving them by hand on the game thread, where they can load
 * content and use the graphics device. Elapsed stands in for the game's clock. The first test
 * counts particles against the lifetime set in the settings file. The second checks that a count,
 * duration and colour passed to the constructor replace the file's values, and draws one frame to
 * a small target to read the colour back.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Particles3D;
using Xunit;
#endregion

namespace CrystalSkies.Tests
{
    /// <summary>
    /// Runs in the same collection as the other tests that use the running game.
    /// </summary>
    [Collection("Game")]
    public class ParticleTests
    {
        static GameTime Elapsed(double Seconds)
        {
            // The total time is zero and only the elapsed time is set.
            return new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(Seconds));
        }

        [Fact]
        public void ParticlesLiveTheSettingsDurationAndEmittersEmitAtTheirRate()
        {
            GameHost.Do(Game =>
            {
                // CoinExplosion's particles live 0.8 s
                using (ParticleSystem System = new ParticleSystem(Game, Game.Content, "ParticleSystems/CoinExplosion", 0, 0, new Color(), new Color()))
                {
                    for (int i = 0; i < 50; i++)
                        System.AddParticle(Vector3.Zero, Vector3.UnitX);
                    // 0.5 s is less than the 0.8 s lifetime, so all 50 particles are still alive.
                    System.Update(Elapsed(0.5));
                    Assert.Equal(50, System.ParticleCount);
                    // The total is now 0.85 s, past the 0.8 s lifetime, so every particle has
                    // died.
                    System.Update(Elapsed(0.35));
                    Assert.Equal(0, System.ParticleCount);

                    // Moved along a path, an emitter of 120 a second emits 120 in a second
                    ParticleEmitter Emitter = new ParticleEmitter(System, 120, Vector3.Zero);
                    // Sixty steps of 1/60 s each move the emitter 1/60 of a unit along X, one
                    // second and one unit in all.
                    for (int i = 1; i <= 60; i++)
                        Emitter.Update(Elapsed(1 / 60.0), new Vector3(i / 60f, 0, 0));
                    // The range allows one particle either way for rounding.
                    Assert.InRange(System.ParticleCount, 119, 121);

                    // Ten seconds clear them all, as PlayScreen does when it leaves
                    System.Update(Elapsed(10));
                    Assert.Equal(0, System.ParticleCount);
                }
            });
        }

        [Fact]
        public void CountDurationAndColoursGivenToASystemReplaceItsSettings()
        {
            GameHost.Do(Game =>
            {
                // The count of 5, duration of 2 s and red colours are given in place of the
                // settings file's.
                using (ParticleSystem System = new ParticleSystem(Game, Game.Content, "ParticleSystems/CoinExplosion", 5, 2, Color.Red, Color.Red))
                using (RenderTarget2D Target = new RenderTarget2D(Game.GraphicsDevice, 8, 8))
                {
                    // Ten particles are added, but only five fit.
                    for (int i = 0; i < 10; i++)
                        System.AddParticle(Vector3.Zero, Vector3.Zero);
                    Assert.Equal(5, System.ParticleCount);

                    // Drawn over the whole target as they are added, the particles are red
                    Game.GraphicsDevice.SetRenderTarget(Target);
                    Game.GraphicsDevice.Clear(Color.Black);
                    // The projection spans only 0.01 around the origin, so particles at the origin
                    // fill the whole 8 by 8 target.
                    System.SetCamera(Matrix.Identity, Matrix.CreateOrthographicOffCenter(-0.01f, 0.01f, -0.01f, 0.01f, -1, 1));
                    // Drawing with zero elapsed time shows the particles as they were added.
                    System.Draw(Elapsed(0));
                    Game.GraphicsDevice.SetRenderTarget(null);
                    Color[] Pixels = new Color[64];
                    // The pixels come back row by row, so index 27 is row 3, column 3, near the
                    // centre.
                    Target.GetData(Pixels);
                    Assert.True(Pixels[27].R > 200 && Pixels[27].G < 10 && Pixels[27].B < 10, "Pixel " + Pixels[27]);

                    // 1.5 s is within the 2 s duration, so all five particles remain.
                    System.Update(Elapsed(1.5));
                    Assert.Equal(5, System.ParticleCount);
                    // The total is 2.1 s, past the 2 s duration, so all the particles are gone.
                    System.Update(Elapsed(0.6));
                    Assert.Equal(0, System.ParticleCount);
                }
            });
        }
    }
}
