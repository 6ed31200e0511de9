/*
 * Shows the game's closing credits screen: a water-distorted background in a 606-pixel-wide middle
 * strip of a 1280x720 screen, a fish that swims back and forth across it, scrolling credits to its
 * right and the final score. Content is loaded once into static fields by Load, so Load must run
 * before the first Draw. Update builds the per-visit state (random generator, particle system,
 * song) on the first frame of the fade-in. It then advances the fish, the fire trail and the
 * credits scroll, which Draw reads. After the fade-out finishes it disposes the particle system
 * and clears Loaded, so later Draw calls only clear the screen.
 */
using System;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using Particles3D;

namespace CrystalSkies
{

    #region End screen
    /// <summary>
    /// The end screen is the last text screen the player sees when the game is beat
    /// </summary>
    public class EndScreen : GameScreen
    {
        //--------------------------------------------------------------------------------------
        #region Members

        bool Loaded = true;

        /// <summary>
        /// Top of the credits block in screen pixels, with y pointing down. It starts below the
        /// 720-pixel-high screen and Update moves it up by 25 per second. The prompt and input
        /// check unlock below -200, which takes (770 + 200) / 25 = 38.8 seconds.
        /// </summary>
        float CreditsY = 770;

        /// <summary>
        /// Fraction of one crossing covered per second, so a normal pass takes 1 / 0.15 ≈ 6.7
        /// seconds.
        /// </summary>
        private const float FishMoveRate = 0.15f;

        /// <summary>
        /// Spans the 606x720 strip viewport that Draw sets, so one unit equals one pixel, with y
        /// pointing up. Fish and particle positions are given directly in these pixel coordinates.
        /// </summary>
        static readonly Matrix OrthoProjection = Matrix.CreateOrthographicOffCenter(0, 606, 0, 720, 0.1f, 1000.0f);
        /// <summary>
        /// Moves the scene 100 units away from the camera, so objects at z = 0 and particles at z
        /// between -75 and 75 fall inside the 0.1 to 1000 clip range.
        /// </summary>
        static readonly Matrix OrthoView = Matrix.CreateTranslation(0.0f, 0, -100.0f);

        /// <summary>
        /// Static and shared by every instance; filled by Load.
        /// </summary>
        static Texture2D Background;
        static Effect WaterEffect;
        static SpriteFont TitleFont;
        static SpriteFont CreditsFont;

        ParticleSystem PSFireTrail;

        System.Random Random;
        bool MovingLeft;
        float FishY;
        /// <summary>
        /// Progress along the current pass, with 0 and 1 being the start and end points 100 pixels
        /// beyond each edge of the strip. It starts at -0.5, so the first fish enters from farther
        /// out and appears after a delay.
        /// </summary>
        float FishPercent;

        /// <summary>
        /// Counts finished passes in the cycle 0, 1, 2. Value 2 selects the fire fish mesh and
        /// texture and turns on the particle trail, so every third pass is a fire fish.
        /// </summary>
        int FireFishCounter;

        #endregion
        //--------------------------------------------------------------------------------------
        #region Initialization methods

        /// <summary>
        /// Constructs the game screen
        /// </summary>
        public EndScreen() { }

        #endregion
        //--------------------------------------------------------------------------------------
        #region Overloaded methods

        /// <summary>
        /// The amount of time the transition in effect will take in seconds
        /// </summary>
        public override float TransitionInTime { get { return 0.5f; } }

        /// <summary>
        /// The amount of time the transition out effect will take in seconds
        /// </summary>
        public override float TransitionOutTime { get { return 1; } }

        /// <summary>
        /// Updates the game screen
        /// </summary>
        public override void Update()
        {
            // Runs once per visit, on the first frame of the fade-in, before anything below uses
            // Random or PSFireTrail.
            if (State == GameScreenState.TransitionIn && Percent == 0)
            {
                AudioSystem.StartPlayingEffectsAgain();
                AudioSystem.PlaySong("EndMusic", 1, 2, true, true);

                Random = new Random();
                MovingLeft = Random.Next(100) < 50;
                // Picks a lane height anywhere from 72 up to just under 648. With the ±40 bob
                // added, the fish stays inside the 720-high strip.
                FishY = (float)Random.NextDouble() * 576 + 72;
                FishPercent = -0.5f;

                PSFireTrail = new ParticleSystem(Game, Game.Content, "ParticleSystems/CreditsFireTrail", 0,
                    0, new Color(), new Color());
            }

            if (State == GameScreenState.TransitionOut && Percent == 0)
                AudioSystem.StopPlayingSong(0.9f);

            // Returns right after disposal so the disposed particle system is never updated again.
            if (State == GameScreenState.TransitionOut && Percent == 1)
            {
                PSFireTrail.Dispose();
                Loaded = false;
                return;
            }

            FishPercent += FishMoveRate * Game.TimeElapsed;

            // At the end of a pass the fish turns, picks a new lane and restarts at the edge it
            // just reached.
            if (FishPercent >= 1)
            {
                MovingLeft = !MovingLeft;
                FishY = (float)Random.NextDouble() * 576 + 72;
                FishPercent = 0;

                if (++FireFishCounter == 3)
                    FireFishCounter = 0;
            }

            if (FireFishCounter == 2)
            {
                // Emits one particle per elapsed millisecond, so a 16.7 ms frame spawns 16
                // particles. This keeps the trail density independent of frame rate.
                int number = (int)(Game.TimeElapsed * 1000);

                // Uses the same path formula as the World matrix in Draw, so particles spawn where
                // the fish is drawn. The sine term bobs the fish ±40 pixels over a 4-second
                // period.
                Vector2 Position = new Vector2(MathHelper.Lerp(MovingLeft ? 706 : -100,
                    MovingLeft ? -100 : 706, FishPercent),
                    FishY + (float)System.Math.Sin(Game.TotalTime * 0.5 * Math.PI) * 40);

                for (int i = 0; i < number; ++i)
                {
                    // Random angle and radius scatter each particle within a 75-pixel disc around
                    // the fish, with a random depth between -75 and 75.
                    float r = (float)Random.NextDouble() * MathHelper.TwoPi;
                    float d = (float)Random.NextDouble() * 75;

                    PSFireTrail.AddParticle(new Vector3(Position.X + (float)Math.Cos(r) * d,
                        Position.Y + (float)Math.Sin(r) * d, (float)Random.NextDouble() * 150 - 75), Vector3.Zero);
                }
            }

            PSFireTrail.SetCamera(OrthoView, OrthoProjection);
            PSFireTrail.Update(Game.GameTime);

            CreditsY -= 25 * Game.TimeElapsed;

            // Input is read only while Active and after the credits have scrolled past -200, the
            // same point at which Draw starts showing the prompt. Game.PlayerIndex.Value requires
            // PlayerIndex to hold a value here.
            if (State == GameScreenState.Active && CreditsY < -200)
                if (Keyboard.GetState().IsKeyDown(Keys.Space) ||
                    GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.A) ||
                    GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.X))
                    Game.GameScreens.GameScreen = new TitleScreen();
        }

        /// <summary>
        /// Draws the game screen
        /// </summary>
        public override void Draw()
        {
            Game.GraphicsDevice.Clear(Color.Black);

            if (!Loaded) return;

            // Confines the background and fish to the horizontal band from x = 287 to 893. This
            // matches the orthographic projection's 606x720 extent.
            Game.GraphicsDevice.Viewport = new Viewport(287, 0, 606, 720);
            // Passes only the fractional part of total time, so the water shader's time input
            // wraps every second.
            WaterEffect.Parameters["Time"].SetValue((float)(Game.TotalTime % 1));
            Game.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque,
                                SamplerState.LinearClamp, DepthStencilState.None,
                                RasterizerState.CullNone, WaterEffect);

            Game.SpriteBatch.Draw(Background, new Rectangle(0, 0, 606, 720), Color.White);
            Game.SpriteBatch.End();

            // Restores depth testing and back-face culling that the sprite batch had switched off,
            // so the 3D fish mesh draws correctly.
            Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            Game.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            ModelMesh FishMesh = Player.PlayerModel.Meshes[FireFishCounter == 2 ? "FireFish" : "Fish"];

            foreach (Effect effect in FishMesh.Effects)
            {
                effect.CurrentTechnique = effect.Techniques["Player"];

                effect.Parameters["DirectionalLightDirection"].SetValue(new Vector3(0, 0, -1));
                effect.Parameters["SpecularColor"].SetValue(new Vector4(0, 0, 0, 0));
                effect.Parameters["FadeColor"].SetValue(new Vector4(0, 0, 0, 0));
                effect.Parameters["DiffuseColor"].SetValue(Color.White.ToVector4());
                effect.Parameters["DiffuseMap"].SetValue(FireFishCounter == 2 ? Player.FireFishTexture : Player.FishTexture);
                // Placed at the centre of the 606x720 strip, 400 units in front of it.
                effect.Parameters["CameraPosition"].SetValue(new Vector3(303, 360, 400));
                effect.Parameters["View"].SetValue(OrthoView);
                effect.Parameters["Projection"].SetValue(OrthoProjection);

                // Scales the fish and orients it toward the viewer, with a 180-degree roll when
                // moving left so it faces its direction of travel. It adds a yaw wobble between
                // -15 and 15 degrees driven by a one-second triangle wave, then moves it to the
                // same path point that Update uses.
                effect.Parameters["World"].SetValue(Matrix.CreateScale(0.6f) *
                    Matrix.CreateFromYawPitchRoll(MathHelper.ToRadians(90), MathHelper.ToRadians(-90), MovingLeft ? (float)Math.PI : 0) *
                    Matrix.CreateRotationY(MathHelper.ToRadians(MathHelper.SmoothStep(-15, 15, Math.Abs((float)Game.TotalTime % 1 - 0.5f) * 2))) *
                    Matrix.CreateTranslation(new Vector3(MathHelper.Lerp(MovingLeft ? 706 : -100,
                    MovingLeft ? -100 : 706, FishPercent),
                    FishY + (float)System.Math.Sin(Game.TotalTime * 0.5 * Math.PI) * 40, 0)));
            }

            FishMesh.Draw();
            PSFireTrail.Draw(Game.GameTime);

            // Switches back to the full screen so the credits and score can draw outside the
            // strip.
            Game.GraphicsDevice.Viewport = new Viewport(0, 0, 1280, 720);
            // Translates the whole credits block right by 943 and down by CreditsY, so the
            // DrawString offsets below are relative to the block's scrolling top. Centred headings
            // use a 287-pixel-wide column.
            Game.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend,
                SamplerState.LinearClamp, DepthStencilState.Default, RasterizerState.CullCounterClockwise, null, 
                Matrix.CreateTranslation(943, CreditsY, 0));

            Game.SpriteBatch.DrawString(TitleFont, "Credits", new Vector2((287 - TitleFont.MeasureString("Credits").X) / 2, 0), new Color(0.9f, 1, 0.9f));
            Game.SpriteBatch.DrawString(TitleFont, "BrameZa", new Vector2((287 - TitleFont.MeasureString("BrameZa").X) / 2, 80), new Color(0.5f, 1, 0.5f));

            Game.SpriteBatch.DrawString(TitleFont, "Programming", new Vector2(0, 130), new Color(0.8f, 1, 1));
            Game.SpriteBatch.DrawString(CreditsFont, "Alex Carter", new Vector2(10, 165), Color.White);

            Game.SpriteBatch.DrawString(TitleFont, "Art", new Vector2(0, 225), new Color(0.8f, 1, 1));
            Game.SpriteBatch.DrawString(CreditsFont, "Jordan Blake", new Vector2(10, 260), Color.White);
            Game.SpriteBatch.DrawString(CreditsFont, "Alex Carter", new Vector2(10, 290), Color.White);

            Game.SpriteBatch.DrawString(TitleFont, "Independent", new Vector2((287 - TitleFont.MeasureString("Independent").X) / 2, 370), new Color(0.5f, 1, 0.5f));

            Game.SpriteBatch.DrawString(TitleFont, "Music", new Vector2(0, 420), new Color(0.8f, 1, 1));
            Game.SpriteBatch.DrawString(CreditsFont, "Sam Novak", new Vector2(10, 455), Color.White);
            Game.SpriteBatch.DrawString(CreditsFont, "Chris Dalton", new Vector2(10, 485), Color.White);
            Game.SpriteBatch.DrawString(CreditsFont, "(shockwave-sound)", new Vector2(10, 515), Color.White);

            Game.SpriteBatch.DrawString(TitleFont, "Sound FX", new Vector2(0, 575), new Color(0.8f, 1, 1));
            Game.SpriteBatch.DrawString(CreditsFont, "SoundSnap Community", new Vector2(10, 610), Color.White);
            Game.SpriteBatch.DrawString(CreditsFont, "(www.soundsnap.com)", new Vector2(10, 640), Color.White);

            Game.SpriteBatch.DrawString(TitleFont, "Sky Boxes", new Vector2(0, 700), new Color(0.8f, 1, 1));
            Game.SpriteBatch.DrawString(CreditsFont, "Robin (Unity Forums)", new Vector2(10, 735), Color.White);
            Game.SpriteBatch.DrawString(CreditsFont, "Star Box Utility", new Vector2(10, 765), Color.White);

            Game.SpriteBatch.End();

            Game.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
            // Formats with group separators in the invariant culture, so a score of 1234567 reads
            // "1,234,567". The colour pulses between white and AliceBlue twice per second.
            string str = "Total Score: " + Game.GameState.Score.ToString("N0", CultureInfo.InvariantCulture);
            Game.SpriteBatch.DrawString(PlayScreen.CounterFont, str,
                new Vector2(287 + (606 - PlayScreen.CounterFont.MeasureString(str).X) / 2, 72),
                Color.Lerp(Color.White, Color.AliceBlue, (float)(Game.TotalTime * 2 % 1)));

            if (CreditsY < -200)
            {
                // The width of "Press " includes the trailing space, which leaves a gap before the
                // 30-pixel square button icon. All three widths together centre the prompt in the
                // strip.
                float sizeX1 = TitleScreen.PressButtonFont.MeasureString("Press ").X, sizeX2 = 30,
                    sizeX3 = TitleScreen.PressButtonFont.MeasureString(" to continue...").X;
                float aggX = 287 + (606 - (sizeX1 + sizeX2 + sizeX3)) / 2;
                float yPos = 628;
                // Fades the prompt in over the first 15 pixels of scrolling past -200, which is
                // 0.6 seconds at 25 pixels per second.
                Color drawColor = Color.White * Math.Min((-200 - CreditsY) / 15, 1);

                Game.SpriteBatch.DrawString(TitleScreen.PressButtonFont, "Press", new Vector2(aggX, yPos), drawColor);
                Game.SpriteBatch.Draw(TitleScreen.ButtonA, new Rectangle((int)(aggX + sizeX1), (int)yPos, (int)sizeX2, (int)sizeX2), drawColor);
                Game.SpriteBatch.DrawString(TitleScreen.PressButtonFont, " to continue...", new Vector2(aggX + sizeX1 + sizeX2, yPos), drawColor);
            }

            Game.SpriteBatch.End();

            // Draws a fade overlay over everything: its strength falls from 1 to 0 during the
            // fade-in and rises from 0 to 1 during the fade-out.
            if (State == GameScreenState.TransitionIn)
                Game.DrawFade(1 - Percent);
            else if (State == GameScreenState.TransitionOut)
                Game.DrawFade(Percent);
        }

        /// <summary>
        /// Loads all the content for the game screen
        /// </summary>
        public static void Load(Game Game)
        {
            // All four assets go into static fields, so they are loaded once and shared by every
            // EndScreen instance.
            Background = Game.Content.Load<Texture2D>("Images/end_graphic");
            WaterEffect = Game.Content.Load<Effect>("Effects/WaterDistortion");
            TitleFont = Game.Content.Load<SpriteFont>("Fonts/CreditsTitleFont");
            CreditsFont = Game.Content.Load<SpriteFont>("Fonts/StoryFont");
        }

        #endregion
    }
    #endregion
}
