#region Using Statements
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
#endregion

namespace CrystalSkies.Tests
{
    /// <summary>
    /// Starts levels in the running game and reads what a player would see of them.
    /// </summary>
    public static class Play
    {
        /// <summary>
        /// 270 degrees is 3π/2 radians, pointing down.
        /// </summary>
        public static readonly float Down = MathHelper.ToRadians(270);

        /// <summary>
        /// Starts level Index (from 0) as the game does after the previous one, with gravity held down.
        /// </summary>
        public static PlayScreen StartLevel(int Index, Action<GameState> Change = null)
        {
            // This is set before the screen is shown, so gravity is held from its first frame.
            GameHost.EachFrame = HoldGravityDown;
            GameHost.Do(Game =>
            {
                Game.PlayerIndex = PlayerIndex.One;
                // PlayScreen(false) starts the level after GameState.Level, so Index - 1 starts
                // Index. Index 0 gives -1.
                Game.GameState = new GameState() { Level = Index - 1 };
                // Change runs after the new GameState is made, so its edits are what the screen
                // starts with.
                if (Change != null)
                    Change(Game.GameState);
            });
            return GameHost.Show(Game => new PlayScreen(false));
        }

        /// <summary>
        /// Resumes level Index from a saved level made of its file, the fish placed at Position,
        /// with gravity held at the angle given (down unless told).
        /// </summary>
        public static PlayScreen StartAt(int Index, Vector2 Position, Action<GameState> Change = null, float? GravityAngle = null)
        {
            // Unlike StartLevel, this starts the host itself.
            GameHost.Start();
            float Angle = GravityAngle ?? Down;
            // This replaces any earlier per-frame action and holds the angle captured for this
            // call.
            GameHost.EachFrame = Game =>
            {
                PlayScreen Screen = Game.GameScreens.GameScreen as PlayScreen;
                if (Screen != null)
                    Screen.GravityAngle = Angle;
            };
            Level Level = new Level(PlayScreen.LevelInfos[Index]);
            SavedLevel Saved = new SavedLevel() { LevelRotation = Angle, PlayerPosition = Position };
            Level.SaveToSavedLevel(Saved);
            GameHost.Do(Game =>
            {
                Game.PlayerIndex = PlayerIndex.One;
                // HitPoints is set here explicitly, and Level is Index itself, because the saved
                // level is resumed rather than advanced to.
                Game.GameState = new GameState() { Level = Index, HitPoints = GameState.MaxHitPoints };
                if (Change != null)
                    Change(Game.GameState);
            });
            return GameHost.Show(Game => new PlayScreen(Saved));
        }

        public static void HoldGravityDown(Game Game)
        {
            PlayScreen Screen = Game.GameScreens.GameScreen as PlayScreen;
            if (Screen != null)
                Screen.GravityAngle = Down;
        }

        /// <summary>
        /// Where the fish is: the camera follows it.
        /// </summary>
        public static Vector2 Fish(PlayScreen Screen)
        {
            // This holds only while the camera stays centred on the fish.
            return new Vector2(Screen.CameraPosition.X, Screen.CameraPosition.Y);
        }

        /// <summary>
        /// Rows are scanned from Y = 0, so the match with the lowest Y, then the lowest X, is
        /// returned. It throws when the level has none.
        /// </summary>
        public static Point Find(Level Level, byte TileID)
        {
            for (int Y = 0; Y < Level.Height; Y++)
                for (int X = 0; X < Level.Width; X++)
                    if (Level.TileMap[X, Y].TileID == TileID)
                        return new Point(X, Y);
            throw new ArgumentException("No tile " + TileID);
        }

        /// <summary>
        /// A private static field of a type, as the screen shows it.
        /// </summary>
        public static T Field<T>(Type Type, string Name)
        {
            // A missing or renamed field gives null from GetField, and GetValue then throws.
            return (T)Type.GetField(Name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// A private field of a screen, as it shows it.
        /// </summary>
        public static T Member<T>(object Instance, string Name)
        {
            // GetField on the runtime type does not return private fields declared on its base
            // classes.
            return (T)Instance.GetType().GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Instance);
        }

        /// <summary>
        /// Opens the pause menu once the fish has control, and waits until the menu takes keys.
        /// </summary>
        public static void Pause(PlayScreen Screen)
        {
            // Player is null until the level is built, so it is checked before HasControl.
            GameHost.Until(Game => Member<Player>(Screen, "Player") != null && Member<Player>(Screen, "Player").HasControl, 10, "the fish to have control");
            GameHost.Press(Keys.Escape);
            UntilPauseMenu(Screen);
        }

        /// <summary>
        /// Waits until the pause menu is shown, its save picture taken and no slot list over it.
        /// </summary>
        public static void UntilPauseMenu(PlayScreen Screen)
        {
            // All three must hold at once, or keys pressed next may go to the save picture or the
            // slot list.
            GameHost.Until(Game => Member<bool>(Screen, "ShowingMenu") && !Game.TakeSaveImage && !Field<bool>(typeof(SaveLoadSystem), "Active"),
                5, "the pause menu shown with its save picture taken");
        }

        /// <summary>
        /// Waits until the save slot list is shown.
        /// </summary>
        public static void UntilSlotList()
        {
            GameHost.Until(Game => Field<bool>(typeof(SaveLoadSystem), "ShowingManifest"), 5, "the save slot list");
        }
    }
}
