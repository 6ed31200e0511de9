/*
 * Runs the title screen. A spinning skybox sits behind it, while the title, fish and logo slide in
 * and a "PRESS (A) TO START" prompt appears. The first controller to press A or X claims the game,
 * and the keyboard claims player one. After that, a menu offers New Game, Load Game, Buy Game! and
 * Exit Game, and which entries show depends on trial mode and purchase rights. Menu input and menu
 * drawing happen only while SaveLoadSystem.Update and SaveLoadSystem.Draw return false. When a
 * load finishes with a saved level, the screen switches straight to a PlayScreen built from it.
 * The skybox is created on the first fade-in Update and unloaded at the end of the fade-out, so
 * Update must run before the first Draw.
 */
#region Using Statements
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
#endregion

namespace CrystalSkies
{
    public class TitleScreen : GameScreen
    {
        /// <summary>
        /// Controllers are checked in this order, so if several press A in the same frame, the
        /// lowest index wins.
        /// </summary>
        static readonly PlayerIndex[] PlayerIndices = new PlayerIndex[]
        {
            PlayerIndex.One,
            PlayerIndex.Two,
            PlayerIndex.Three,
            PlayerIndex.Four
        };
        static readonly string[] MenuItems = new string[]
        {
            "New Game",
            "Load Game",
            "Buy Game!",
            "Exit Game"
        };
        /// <summary>
        /// This array is static, so it is shared by all instances. Entries 1 and 2 are recomputed
        /// on every Update, while entries 0 and 3 are never changed and stay visible.
        /// </summary>
        static bool[] IsMenuItemVisible = new bool[] { true, true, true, true };
        /// <summary>
        /// Each visible menu entry takes up this many pixels of height; the value is used to center
        /// the menu block.
        /// </summary>
        const int MenuItemHeight = 60;

        static Texture2D Title, Fish, Logo;
        /// <summary>
        /// These are public so that other screens can draw button prompts with the same art.
        /// </summary>
        public static Texture2D ButtonA, ButtonB, ButtonX, ButtonY, LeftThumbstick, BackButton;
        public static SpriteFont PressButtonFont;

        Skybox Skybox;
        /// <summary>
        /// Seconds since the fade-in ended, and it only grows while it is below 10. It drives the
        /// slide-in animations and the delay before the start prompt appears.
        /// </summary>
        float Time;
        /// <summary>
        /// Counts up only once Time passes 1 second, and drives the pulsing size of the start
        /// prompt.
        /// </summary>
        double PressButtonTime;
        float SkyboxAngle;
        bool ShowingMenu;
        int SelectedMenuItem;
        /// <summary>
        /// Together with UpPressTimer, this holds how long a direction has been held, for
        /// auto-repeat.
        /// </summary>
        float DownPressTimer;
        float UpPressTimer;

        /// <summary>
        /// Starts true so that a button still down when the menu appears, such as the A press that
        /// claimed the player, cannot select an entry until it is released.
        /// </summary>
        bool WasMenuSelectHeld = true;

        public override float TransitionInTime
        {
            get { return 0.5f; }
        }

        public override float TransitionOutTime
        {
            get { return 1f; }
        }

        public override void Update()
        {
            // One-time setup on the first fade-in frame. The menu shows at once if a player was
            // already claimed, for example on returning from a game.
            if (State == GameScreenState.TransitionIn && Percent == 0)
            {
                AudioSystem.StartPlayingEffectsAgain();
                AudioSystem.PlaySong("TitleMusic", 1, 2, true, true);
                // Set ShowingMenu from whether a player is already claimed.
                ShowingMenu = Game.PlayerIndex.HasValue;
                Skybox = new Skybox("Blue", Game);
                Skybox.Tint = new Color(0.75f, 0.8f, 1);
                Skybox.CameraPosition = Vector3.Zero;
                // Uses a 45-degree field of view, the viewport's aspect ratio, and near and far
                // planes at 0.1 and 100.
                Skybox.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45.0f), Game.GraphicsDevice.Viewport.Width / (float)Game.GraphicsDevice.Viewport.Height, 0.1f, 100.0f);
            }
            if (State == GameScreenState.TransitionOut && Percent == 0)
                AudioSystem.StopPlayingSong(0.9f);
            // At the end of the fade-out the skybox's cube texture is freed, and later Skybox.Draw
            // calls do nothing.
            if (State == GameScreenState.TransitionOut && Percent == 1)
                Skybox.Unload();
            // Time holds still during the fade-in, so the slide-in animations start once the
            // screen is fully shown.
            if (State != GameScreenState.TransitionIn && Time < 10)
                Time += Game.TimeElapsed;
            if (Time > 1)
                PressButtonTime += Game.TimeElapsed;

            // The camera turns 10 degrees per second, so a full turn takes 36 seconds.
            SkyboxAngle += MathHelper.ToRadians(10) * Game.TimeElapsed;
            SkyboxAngle %= 360;
            // The camera stays at the origin and looks at (0, 0.5, 1) rotated about the up axis,
            // which is slightly above the horizon.
            Skybox.View = Matrix.CreateLookAt(Skybox.CameraPosition, Vector3.Transform(new Vector3(0, 0.5f, 1), Matrix.CreateFromAxisAngle(Vector3.Up, SkyboxAngle)), Vector3.Up);

            // Load Game is hidden in trial mode. Buy Game! appears only in trial mode, when the
            // claimed player is a signed-in gamer allowed to buy content.
            IsMenuItemVisible[1] = !Guide.IsTrialMode;
            IsMenuItemVisible[2] = Guide.IsTrialMode && Game.PlayerIndex != null && Gamer.SignedInGamers[Game.PlayerIndex.Value] != null && Gamer.SignedInGamers[Game.PlayerIndex.Value].Privileges.AllowPurchaseContent;
            // If the selected entry has just become hidden, the selection falls back to New Game,
            // which is always visible.
            if (!IsMenuItemVisible[SelectedMenuItem])
                SelectedMenuItem = 0;

            if (State == GameScreenState.Active)
            {
                // if no player selected, wait for A or X
                if (Game.PlayerIndex == null && Time > 1)
                {
                    for (int i = 0; i < PlayerIndices.Length; i++)
                        if (GamePad.GetState(PlayerIndices[i]).IsButtonDown(Buttons.A) || GamePad.GetState(PlayerIndices[i]).IsButtonDown(Buttons.X))
                        {
                            // Claim the first pad whose A or X button is down.
                            Game.PlayerIndex = PlayerIndices[i];
                            break;
                        }
                    // The keyboard check runs after the pads, so Enter or Space claims player one
                    // even if a pad was found in the same frame.
                    if (Keyboard.GetState().IsKeyDown(Keys.Enter) || Keyboard.GetState().IsKeyDown(Keys.Space))
                        Game.PlayerIndex = PlayerIndex.One;
                    // The menu opens in the same frame. WasMenuSelectHeld is still true, so the
                    // claiming press does not also pick an entry.
                    if (Game.PlayerIndex != null)
                        ShowingMenu = true;
                }

                // update save/load system
                if (!SaveLoadSystem.Update())
                {
                    // When a load process finishes with a saved level, the screen takes its game
                    // state, switches to a PlayScreen for that level and clears the system's
                    // references. In every finished case, the repeat timers are reset and select
                    // counts as held, so the button that closed the dialog does nothing on the
                    // menu.
                    if (SaveLoadSystem.ProcessCompleted)
                    {
                        if (SaveLoadSystem.SavedLevel != null)
                        {
                            Game.GameState = SaveLoadSystem.GameState;
                            Game.GameScreens.GameScreen = new PlayScreen(SaveLoadSystem.SavedLevel);
                            ShowingMenu = false;
                            SaveLoadSystem.GameState = null;
                            SaveLoadSystem.SavedLevel = null;
                        }
                        UpPressTimer = 0;
                        DownPressTimer = 0;
                        WasMenuSelectHeld = true;
                    }
                    
                    if (ShowingMenu)
                    {
                        // up/down/select select stuff
                        if (Keyboard.GetState().IsKeyDown(Keys.Up) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.DPadUp) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.LeftThumbstickUp))
                        {
                            // The selection moves on the first frame of a press and again each
                            // time the hold passes 0.5 seconds, because the timer is zeroed on
                            // every move. At about 0.0167 seconds per frame, that is roughly every
                            // 31 frames.
                            if (UpPressTimer == 0 || UpPressTimer > 0.5f)
                            {
                                UpPressTimer = 0;
                                // Steps upward past hidden entries and stops at index 0. In trial
                                // mode, going up from Buy Game! (2) skips the hidden Load Game (1)
                                // and lands on New Game (0).
                                do
                                    SelectedMenuItem = Math.Max(SelectedMenuItem - 1, 0);
                                while (!IsMenuItemVisible[SelectedMenuItem] && SelectedMenuItem > 0);
                            }
                            UpPressTimer += Game.TimeElapsed;
                        }
                        else UpPressTimer = 0;
                        if (Keyboard.GetState().IsKeyDown(Keys.Down) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.DPadDown) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.LeftThumbstickDown))
                        {
                            if (DownPressTimer == 0 || DownPressTimer > 0.5f)
                            {
                                DownPressTimer = 0;
                                // Steps downward past hidden entries and stops at the last index.
                                // In the full game, going down from Load Game (1) skips the hidden
                                // Buy Game! (2) and lands on Exit Game (3).
                                do
                                    SelectedMenuItem = Math.Min(SelectedMenuItem + 1, MenuItems.Length - 1);
                                while (!IsMenuItemVisible[SelectedMenuItem] && SelectedMenuItem < MenuItems.Length - 1);
                            }
                            DownPressTimer += Game.TimeElapsed;
                        }
                        else DownPressTimer = 0;
                        if (Keyboard.GetState().IsKeyDown(Keys.Space) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.A) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.X))
                        {
                            // An entry is chosen only on the frame the select input goes from up
                            // to down, so holding the button fires it once.
                            if (!WasMenuSelectHeld)
                            {
                                switch (SelectedMenuItem)
                                {
                                    case 0:
                                        Game.GameScreens.GameScreen = new IntroScreen();
                                        break;
                                    case 1:
                                        // Starts the load process; its dialogs then take over
                                        // input through SaveLoadSystem.Update.
                                        SaveLoadSystem.BeginLoadProcess();
                                        break;
                                    case 2:
                                        // Any exception from opening the marketplace is swallowed,
                                        // and the menu stays as it was.
                                        try
                                        {
                                            Guide.ShowMarketplace(Game.PlayerIndex.Value);
                                        }
                                        catch
                                        {
                                        }
                                        break;
                                    case 3:
                                        Game.Exit();
                                        break;
                                }
                            }
                            WasMenuSelectHeld = true;
                        }
                        else WasMenuSelectHeld = false;
                    }
                }
            }
        }

        public override void Draw()
        {
            // The skybox draws outside the sprite batch, so it lies underneath every sprite drawn
            // after it.
            Skybox.Draw();

            Game.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

            // The title drops in from above, offset upward by (Title.Height + 50) times
            // Overshoot(1 - Time / 0.75). At Time 0 that is 1, so the title is fully off-screen.
            // Near Time 0.49 it is -0.15, so it dips below its resting place. At Time 0.75 it is
            // 0, so it rests at y = 40.
            Game.SpriteBatch.Draw(Title, new Vector2((Game.GraphicsDevice.Viewport.Width - Title.Width) / 2f, 40) + Vector2.UnitY * -(Title.Height + 50) * Overshoot(MathHelper.Clamp(1 - Time / 0.75f, 0, 1)), Color.White);

            // The fish slides in from the right by (Fish.Width + 300) times (1 - Time) cubed, so
            // it settles after one second and slows as it arrives.
            Game.SpriteBatch.Draw(Fish, new Vector2(Game.GraphicsDevice.Viewport.Width - Fish.Width, Game.GraphicsDevice.Viewport.Height - Fish.Height) + Vector2.UnitX * (Fish.Width + 300) * (float)Math.Pow(MathHelper.Clamp(1 - Time, 0, 1), 3), Color.White);
            // The logo slides in from the left with the same cubic ease.
            Game.SpriteBatch.Draw(Logo, new Vector2(20, Game.GraphicsDevice.Viewport.Height - Logo.Height - 20) + Vector2.UnitX * -(Logo.Width + 150) * (float)Math.Pow(MathHelper.Clamp(1 - Time, 0, 1), 3), Color.White);

            if (Game.PlayerIndex == null && Time > 1)
            {
                // The prompt fades in over half a second, starting once Time passes 1: t is 0 at
                // Time 1 and 1 at Time 1.5.
                float t = MathHelper.Clamp((Time - 1) * 2, 0, 1);
                // The scale pulses between 1 and 1.15, once per second.
                float scale = 1.0f + (float)(Math.Abs(Math.Sin(PressButtonTime * Math.PI))) * 0.15f;
                Vector2 dims1 = PressButtonFont.MeasureString("PRESS  ") * scale;
                Vector2 dims2 = PressButtonFont.MeasureString("  TO START") * scale;
                // The button icon is drawn at half its texture size times the pulse scale.
                Vector2 dims3 = new Vector2(ButtonA.Width, ButtonA.Height) * 0.5f * scale;
                // The row's width is the sum of its three parts, and its height is the tallest
                // part. Each part is centered vertically within that height.
                Vector2 dims = new Vector2(dims1.X + dims3.X + dims2.X, Math.Max(Math.Max(dims1.Y, dims2.Y), dims3.Y));
                // The row is centered horizontally, with its bottom 72 pixels above the viewport's
                // bottom edge.
                Vector2 offset = new Vector2((Game.GraphicsDevice.Viewport.Width - dims.X) / 2, Game.GraphicsDevice.Viewport.Height - 72 - dims.Y);
                Game.DrawText(PressButtonFont, "PRESS  ", offset + new Vector2(0, (dims.Y - dims1.Y) / 2), scale, t);
                offset.X += dims1.X;
                Game.SpriteBatch.Draw(ButtonA, offset + new Vector2(0, (dims.Y - dims3.Y) / 2), null, Color.White * t, 0, Vector2.Zero, 0.5f * scale, SpriteEffects.None, 0);
                offset.X += dims3.X;
                Game.DrawText(PressButtonFont, "  TO START", offset + new Vector2(0, (dims.Y - dims2.Y) / 2), scale, t);
            }

            // The menu is drawn only when SaveLoadSystem.Draw returns false, which matches the
            // gate on menu input in Update.
            if (!SaveLoadSystem.Draw())
            {
                if (ShowingMenu)
                {
                    int visItems = IsMenuItemVisible.Aggregate(0, (x, y) => x + (y ? 1 : 0));
                    // Centers the visible entries vertically in 720 pixels. With three visible
                    // entries, (720 - 180) / 2 = 270, so the rows start at 270, 330 and 390.
                    int y2 = (720 - visItems * MenuItemHeight) / 2;
                    for (int i = 0; i < MenuItems.Length; i++)
                        if (IsMenuItemVisible[i])
                        {
                            float scale = 1.2f;
                            Vector2 dims = PlayScreen.CounterFont.MeasureString(MenuItems[i]) * scale;
                            Game.SpriteBatch.DrawString(PlayScreen.CounterFont, MenuItems[i],
                                new Vector2((1280 - dims.X) / 2, y2 + (MenuItemHeight - dims.Y) / 2),
                                SelectedMenuItem == i ? Color.Lerp(Color.CornflowerBlue, Color.DeepSkyBlue, (float)Math.Abs(Math.Cos(Game.TotalTime * 4 * Math.PI))) : Color.White, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
                            y2 += MenuItemHeight;
                        }
                }
            }

            // The batch ends before the save/load messages and the fade, which draw outside it.
            Game.SpriteBatch.End();
            SaveLoadSystem.DrawMessages();
            
            if (State == GameScreenState.TransitionIn)
                Game.DrawFade(MathHelper.Clamp(1 - Percent, 0, 1));
            else if (State == GameScreenState.TransitionOut)
                Game.DrawFade(Percent);
        }

        public static void Load(Game Game)
        {
            Title = Game.Content.Load<Texture2D>("Images/Title");
            Fish = Game.Content.Load<Texture2D>("Images/Fish");
            Logo = Game.Content.Load<Texture2D>("Images/Logo");
            PressButtonFont = Game.Content.Load<SpriteFont>("Fonts/PressButtonFont");
            ButtonA = Game.Content.Load<Texture2D>("Images/XboxButtons/ButtonA");
            ButtonB = Game.Content.Load<Texture2D>("Images/XboxButtons/ButtonB");
            ButtonX = Game.Content.Load<Texture2D>("Images/XboxButtons/ButtonX");
            ButtonY = Game.Content.Load<Texture2D>("Images/XboxButtons/ButtonY");
            BackButton = Game.Content.Load<Texture2D>("Images/XboxButtons/ButtonBack");
            LeftThumbstick = Game.Content.Load<Texture2D>("Images/XboxButtons/LeftThumbstick");
            // Adds 2 pixels between the characters of the prompt font.
            PressButtonFont.Spacing = 2;
        }

        /// <summary>
        /// Maps T from 1 to 0 to a displacement that falls from 1 to -0.15 at T = tM = 0.35, then
        /// rises back to 0. For example, Overshoot(1) = 1 × 1.15 - 0.15 = 1, Overshoot(0.35) =
        /// -0.15, and Overshoot(0) = 1^1.8 × 0.15 - 0.15 = 0.
        /// </summary>
        float Overshoot(float T)
        {
            float power = 2;
            float tM = 0.35f;
            float power2 = 0.9f;
            float off = 0.15f;
            if (T < tM)
                return (float)Math.Pow((tM - T) / tM, power * power2) * off - off;
            else
                return (float)Math.Pow((T - tM) / (1 - tM), power) * (1 + off) - off;
        }
    }
}
