/*
 * Sets up a 1280x720 HiDef window, creates the shared drawing resources, loads each screen's
 * content and starts on a blank screen. Every frame, Update stores the timing that screens and the
 * screen manager read, then runs audio and the current screen, and Draw draws that screen. Setting
 * TakeSaveImage makes the next Draw render into an off-screen frame, shrink its centre square into
 * a small picture, still show the frame, and copy the picture into RTSaveImageCopy. AudioSystem
 * and SaveLoadSystem are handed this instance in LoadContent.
 */
#region Using Statements
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace CrystalSkies
{
    /// <summary>
    /// The game: loads every screen's content, runs the screens and holds what they share.
    /// </summary>
    public class Game : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Side in pixels of the square save picture; RTSaveImage, RTSaveImageCopy and the
        /// read-back array in Draw all use it.
        /// </summary>
        public const int SaveImageSize = 110;

        GraphicsDeviceManager Graphics;
        Texture2D BlankTexture;
        RenderTarget2D RTFrame;

        public GameState GameState;
        public GameScreenManager GameScreens;
        public PlayerIndex? PlayerIndex;

        /// <summary>
        /// Seconds since the last update; GameScreenManager divides it by a screen's transition
        /// time to advance that screen's Percent.
        /// </summary>
        public float TimeElapsed;
        public double TotalTime;
        public GameTime GameTime;

        public SpriteBatch SpriteBatch;

        // Set to keep the next drawn frame as the save picture
        public bool TakeSaveImage;
        public RenderTarget2D RTSaveImage;
        /// <summary>
        /// A plain texture holding the pixels read back from RTSaveImage; every capture replaces it
        /// with a new texture.
        /// </summary>
        public Texture2D RTSaveImageCopy;

        public Game()
        {
            Graphics = new GraphicsDeviceManager(this);
            Graphics.PreferredBackBufferWidth = 1280;
            Graphics.PreferredBackBufferHeight = 720;
            Graphics.GraphicsProfile = GraphicsProfile.HiDef;
            Content.RootDirectory = "Content";
            GameScreens = new GameScreenManager(this);
        }

        protected override void LoadContent()
        {
            SpriteBatch = new SpriteBatch(GraphicsDevice);
            // A 1x1 white texture that can be tinted and stretched into any filled rectangle, as
            // DrawFade does.
            BlankTexture = new Texture2D(GraphicsDevice, 1, 1);
            BlankTexture.SetData(new Color[] { Color.White });
            // Matches the back buffer size and has a 24-bit depth buffer, so screens that draw
            // with depth behave the same when a frame is redirected here.
            RTFrame = new RenderTarget2D(GraphicsDevice, 1280, 720, false, SurfaceFormat.Color, DepthFormat.Depth24);
            RTSaveImage = new RenderTarget2D(GraphicsDevice, SaveImageSize, SaveImageSize);

            AudioSystem.Game = this;
            SaveLoadSystem.Game = this;

            PlayScreen.Load(this);
            TitleScreen.Load(this);
            IntroScreen.Load(this);
            EndScreen.Load(this);

            // Only queued as Next here; the manager makes it current on its first Update.
            GameScreens.GameScreen = new BlankScreen();
        }

        protected override void Update(GameTime GameTime)
        {
            // Stored before anything updates, so every screen reads this frame's timing.
            this.GameTime = GameTime;
            TimeElapsed = (float)GameTime.ElapsedGameTime.TotalSeconds;
            TotalTime = GameTime.TotalGameTime.TotalSeconds;

            AudioSystem.Update(TimeElapsed);
            GameScreens.Update();

            base.Update(GameTime);
        }

        protected override void Draw(GameTime GameTime)
        {
            // The flag is read once, so the whole frame takes one path; a screen that sets
            // TakeSaveImage while drawing gets the capture on the next frame.
            bool SavingImage = TakeSaveImage;
            if (SavingImage)
                GraphicsDevice.SetRenderTarget(RTFrame);

            GraphicsDevice.Clear(Color.Black);
            GameScreens.Draw();

            if (SavingImage)
            {
                // Keep the middle of the frame as the save picture
                GraphicsDevice.SetRenderTarget(RTSaveImage);
                SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
                // The source rectangle is the centre square of the 1280x720 frame: (1280 - 720) /
                // 2 = 280, so x runs from 280 to 1000. That 720x720 square is scaled down to
                // 110x110.
                SpriteBatch.Draw(RTFrame, new Rectangle(0, 0, SaveImageSize, SaveImageSize), new Rectangle(280, 0, 720, 720), Color.White);
                SpriteBatch.End();

                // Show the frame
                GraphicsDevice.SetRenderTarget(null);
                // The frame went to RTFrame instead of the back buffer, so it is copied there to
                // keep the captured frame on screen.
                SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
                SpriteBatch.Draw(RTFrame, Vector2.Zero, Color.White);
                SpriteBatch.End();

                // Reads back 110 * 110 = 12100 pixels.
                Color[] Pixels = new Color[SaveImageSize * SaveImageSize];
                RTSaveImage.GetData(Pixels);
                RTSaveImageCopy = new Texture2D(GraphicsDevice, SaveImageSize, SaveImageSize);
                RTSaveImageCopy.SetData(Pixels);
                // Cleared so that each request captures exactly one frame.
                TakeSaveImage = false;
            }

            base.Draw(GameTime);
        }

        /// <summary>
        /// Draws the screen black at the given alpha.
        /// </summary>
        public void DrawFade(float Alpha)
        {
            SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
            // Alpha 0 leaves the scene as it is and 1 covers it fully black.
            SpriteBatch.Draw(BlankTexture, new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height), Color.Black * Alpha);
            SpriteBatch.End();
        }

        /// <summary>
        /// Draws white text inside the caller's SpriteBatch Begin/End.
        /// </summary>
        public void DrawText(SpriteFont Font, string Text, Vector2 Position, float Scale, float Alpha)
        {
            SpriteBatch.DrawString(Font, Text, Position, Color.White * Alpha, 0, Vector2.Zero, Scale, SpriteEffects.None, 0);
        }

        public string ReadTextFileFromTitleContainer(string FileName)
        {
            using (StreamReader Reader = new StreamReader(TitleContainer.OpenStream(FileName)))
                return Reader.ReadToEnd();
        }
    }
}
