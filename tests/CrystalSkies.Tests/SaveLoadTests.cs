/*
 * Checks saving and loading through the game's menus and files. A saved level must load back with
 * its coins, tiles, fish position and gravity. An empty slot and damaged or cut-short save files
 * must fail without starting a level, and a failed save must leave its slot untouched and dispose
 * of its picture. Other tests cover a tile's binary round trip, saving while the guide is shown,
 * and trial mode hiding both menu items. Save files live in one container folder under
 * GameHost.SaveFolder: Manifest.xml plus each slot's SaveN.xml, SaveN.bin and ImageN.png. Private
 * state of SaveLoadSystem, TitleScreen and PlayScreen is read by name through Play.Field and
 * Play.Member.
 */
#region Using Statements
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;
#endregion

namespace CrystalSkies.Tests
{
    [Collection("Game")]
    public class SaveLoadTests
    {
        /// <summary>
        /// Every test in this class reads and writes save files in this one folder.
        /// </summary>
        static readonly string Container = Path.Combine(GameHost.SaveFolder, "Crystal Skies Save Files");

        /// <summary>
        /// Reads SaveLoadSystem's private timers and returns whichever message is showing. The
        /// error message wins when both timers run, and null means neither is shown.
        /// </summary>
        static string ShownMessage()
        {
            if (Play.Field<float>(typeof(SaveLoadSystem), "ErrorMessageTimer") > 0)
                return Play.Field<string>(typeof(SaveLoadSystem), "ErrorMessage");
            if (Play.Field<float>(typeof(SaveLoadSystem), "SuccessMessageTimer") > 0)
                return Play.Field<string>(typeof(SaveLoadSystem), "SuccessMessage");
            return null;
        }

        // From the title menu (not in trial): Load Game, then the slot list
        static void OpenLoadList()
        {
            GameHost.Do(Game => Game.PlayerIndex = PlayerIndex.One);
            TitleScreen Title = GameHost.Show(Game => new TitleScreen());
            // ShowingMenu turning true means the title is past its start prompt. Outside trial,
            // item 1 is visible, so one Down reaches Load Game.
            GameHost.Until(Game => Play.Member<bool>(Title, "ShowingMenu"), 5, "the title menu");
            GameHost.Press(Keys.Down);
            GameHost.Press(Keys.Space);
            Play.UntilSlotList();
        }

        [Fact]
        public void SavedLevelLoadsBackWhereItWasFromTheTitleMenu()
        {
            GameHost.Start();
            // Out of trial, so the Save Game and Load Game items are visible.
            Guide.IsTrialMode = false;
            try
            {
                // Play level 1 until the fish rests on the floor, having taken the coin on its way
                PlayScreen Screen = Play.StartLevel(0);
                GameHost.Until(Game => Game.GameState.Coins == 1 && Game.GameState.Time > 2, 10, "the coin");

                // Pause menu: Resume, Save Game, Quit to Menu; save in the first slot
                Play.Pause(Screen);
                // With trial off, Save Game is the second pause item, one Down from Resume.
                GameHost.Press(Keys.Down);
                GameHost.Press(Keys.Space);
                Play.UntilSlotList();
                // The fish position is taken while paused, so it matches what is about to be
                // saved.
                Vector2 Fish = Play.Fish(Screen);
                GameHost.Press(Keys.Space);
                GameHost.Until(Game => ShownMessage() != null, 5, "the \"Game Saved\" message");
                Assert.Equal("Game Saved", ShownMessage());
                // Slot 0's files sit beside the manifest: the XML state, the binary tile data and
                // the picture.
                foreach (string File in new string[] { "Manifest.xml", "Save0.xml", "Save0.bin", "Image0.png" })
                    Assert.True(System.IO.File.Exists(Path.Combine(Container, File)), File);
                using (Stream Stream = File.OpenRead(Path.Combine(Container, "Manifest.xml")))
                {
                    GameSaveManifest Manifest = GameSaveManifest.ReadFromStream(Stream);
                    Assert.Equal(0, Manifest[0].Level);
                    Assert.Equal(Environment.UserName, Manifest[0].UserName);
                    // A SaveTime within the last minute shows the entry was written by this save
                    // and not left over from an earlier run.
                    Assert.True(DateTime.Now - Manifest[0].SaveTime < TimeSpan.FromMinutes(1));
                }

                // Quit to Menu, then Load Game and the first slot
                Play.UntilPauseMenu(Screen);
                GameHost.Press(Keys.Down);
                GameHost.Press(Keys.Space);
                GameHost.Until(Game => Game.GameScreens.GameScreen is TitleScreen, 5, "the title");
                GameHost.EachFrame = null;
                OpenLoadList();
                // With GameState cleared, the level, coins and tiles checked below can only come
                // from the loaded save.
                GameHost.Do(Game => Game.GameState = null);
                GameHost.Press(Keys.Space);
                GameHost.Until(Game => Game.GameScreens.GameScreen is PlayScreen && Game.GameScreens.GameScreen.State == GameScreenState.TransitionIn, 5, "the saved level");
                PlayScreen Loaded = (PlayScreen)GameHost.Get(Game => Game.GameScreens.GameScreen);
                GameHost.Until(Game => Loaded.Level != null, 5, "the level");

                Assert.Equal(0, GameHost.Get(Game => Game.GameState.Level));
                Assert.Equal(1, GameHost.Get(Game => Game.GameState.Coins));
                // Tile ID 255 at [2, 3] must come back, as one sample showing the tile map was
                // restored from Save0.bin.
                Assert.Equal(255, Loaded.Level.TileMap[2, 3].TileID);
                // Position and gravity angle are compared within 0.05 rather than exactly.
                Assert.InRange(Vector2.Distance(Fish, Play.Fish(Loaded)), 0, 0.05f);
                Assert.InRange(Loaded.GravityAngle, Play.Down - 0.05f, Play.Down + 0.05f);
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }

        [Fact]
        public void EmptySlotDoesNothingAndADamagedSaveFailsToLoad()
        {
            GameHost.Start();
            Guide.IsTrialMode = false;
            try
            {
                // A game saved in the first slot, whose save file is then damaged
                GameHost.Until(Game => PlayScreen.LevelInfos.Count == 20, 30, "the game");
                Directory.CreateDirectory(Container);
                // The manifest is built by hand with only slot 0 given a level and time. Save0.xml
                // is then overwritten with text that is not valid XML.
                GameSaveManifest Manifest = GameSaveManifest.New();
                Manifest[0].Level = 0;
                Manifest[0].SaveTime = DateTime.Now;
                using (Stream Stream = File.Create(Path.Combine(Container, "Manifest.xml")))
                    Manifest.WriteToStream(Stream);
                File.WriteAllText(Path.Combine(Container, "Save0.xml"), "damaged");

                // The second slot is empty: choosing it does nothing, Escape leaves the list
                OpenLoadList();
                // A message from an earlier test may still be timing out. Waiting for none keeps
                // the later Null check from seeing it.
                GameHost.Until(Game => ShownMessage() == null, 10, "an earlier message to go");
                GameHost.Press(Keys.Down);
                GameHost.Press(Keys.Space);
                // Choosing the empty second slot leaves the slot list open, and Escape then closes
                // it without any message.
                Assert.True(Play.Field<bool>(typeof(SaveLoadSystem), "ShowingManifest"));
                GameHost.Press(Keys.Escape);
                Assert.False(Play.Field<bool>(typeof(SaveLoadSystem), "ShowingManifest"));
                Assert.Null(ShownMessage());

                // The first slot's file is damaged
                GameHost.Press(Keys.Space);
                Play.UntilSlotList();
                GameHost.Press(Keys.Space);
                GameHost.Until(Game => ShownMessage() != null, 5, "the \"Failed to load game!\" message");
                Assert.Equal("Failed to load game!", ShownMessage());
                // The failed load leaves the title showing.
                Assert.IsType<TitleScreen>(GameHost.Get(Game => Game.GameScreens.GameScreen));

                // The first slot's tiles are cut short: it fails to load too, and no level starts
                using (Stream Stream = File.Create(Path.Combine(Container, "Save0.xml")))
                    new XmlSerializer(typeof(GameStateSaveStruct)).Serialize(Stream, new GameStateSaveStruct()
                    {
                        GameState = new GameState(), SavedLevel = new SavedLevel() { TileMapWidth = 30, TileMapHeight = 20 }
                    });
                // The XML now declares a 30 x 20 map, that is 600 tiles, but Save0.bin is empty,
                // so the reader has no tile data to fill it.
                File.WriteAllBytes(Path.Combine(Container, "Save0.bin"), new byte[0]);
                GameHost.Until(Game => ShownMessage() == null, 10, "the last message to go");
                GameHost.Press(Keys.Space);
                Play.UntilSlotList();
                GameHost.Press(Keys.Space);
                GameHost.Until(Game => ShownMessage() != null, 5, "the \"Failed to load game!\" message");
                Assert.Equal("Failed to load game!", ShownMessage());
                // The title stays Active, so no level's transition has begun.
                Assert.Equal(GameScreenState.Active, GameHost.Get(Game => Game.GameScreens.GameScreen.State));
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }

        [Fact]
        public void FailedSaveLeavesItsSlotAsItWasAndLetsGoOfItsPicture()
        {
            GameHost.Start();
            Guide.IsTrialMode = false;
            string ManifestFile = Path.Combine(Container, "Manifest.xml");
            try
            {
                PlayScreen Screen = Play.StartLevel(0);
                Play.Pause(Screen);
                // RTSaveImageCopy is the picture captured for the save while paused. It is kept so
                // its disposal can be checked after the failed save.
                Texture2D Picture = GameHost.Get(Game => Game.RTSaveImageCopy);
                GameHost.Press(Keys.Down);
                GameHost.Press(Keys.Space);
                Play.UntilSlotList();

                // The list can't be written: a folder stands where it goes
                GameSaveManifest Manifest = Play.Field<GameSaveManifestOnDevice>(typeof(SaveLoadSystem), "Manifest").GameSaveManifest;
                GameSaveManifestEntry Slot = Manifest[0];
                File.Delete(ManifestFile);
                Directory.CreateDirectory(ManifestFile);
                GameHost.Press(Keys.Space);
                GameHost.Until(Game => ShownMessage() == "Failed to save game!", 5, "the \"Failed to save game!\" message");
                // The check is on the same reference, not just equal values: the slot's entry
                // object itself stays in place.
                Assert.Same(Slot, Manifest[0]);
                Assert.True(Picture.IsDisposed);
            }
            finally
            {
                // The folder must be removed so that later tests can write Manifest.xml again.
                if (Directory.Exists(ManifestFile))
                    Directory.Delete(ManifestFile);
                Guide.IsTrialMode = true;
            }
        }

        [Fact]
        public void TileKeepsItsHitPointsThroughTheSaveFile()
        {
            // Each field set here has a non-default value, so losing any of them in Write and Read
            // breaks the equality below.
            Tile Saved = new Tile() { TileID = 42, HitPoints = 5, Value = 3, HorzFlip = true, Timer = 0.25f };
            MemoryStream Stream = new MemoryStream();
            Saved.Write(new BinaryWriter(Stream));
            // The stream is rewound so Read starts from the first byte written.
            Stream.Position = 0;
            Tile Loaded = new Tile();
            Loaded.Read(new BinaryReader(Stream));
            Assert.Equal(5, Loaded.HitPoints);
            Assert.Equal(Saved, Loaded);
        }

        [Fact]
        public void SaveWhileTheGuideIsShownEndsAndLeavesSavingOpen()
        {
            GameHost.Start();
            Guide.IsTrialMode = false;
            try
            {
                PlayScreen Screen = Play.StartLevel(0);
                Play.Pause(Screen);

                // The guide is shown when the storage device has to be chosen: Save Game ends at once
                GameHost.Do(Game =>
                {
                    Guide.IsVisible = true;
                    // Nulling the private static Manifest means Save Game must choose a storage
                    // device again, which meets the visible guide.
                    typeof(SaveLoadSystem).GetField("Manifest", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                });
                GameHost.Press(Keys.Down);
                GameHost.Press(Keys.Space);
                // Landing back on the pause menu, not a slot list, shows the save ended at once.
                Play.UntilPauseMenu(Screen);

                // Once the guide is gone, Save Game shows the slot list
                Guide.IsVisible = false;
                // Space again, with the guide hidden, now opens the slot list, and Escape closes
                // it.
                GameHost.Press(Keys.Space);
                Play.UntilSlotList();
                GameHost.Press(Keys.Escape);
            }
            finally
            {
                // Guide visibility is reset as well as trial mode, in case an assert failed while
                // it was set.
                Guide.IsVisible = false;
                Guide.IsTrialMode = true;
            }
        }

        [Fact]
        public void TrialHidesSaveAndLoad()
        {
            GameHost.Start();
            Assert.True(Guide.IsTrialMode);
            GameHost.Do(Game => Game.PlayerIndex = PlayerIndex.One);
            GameHost.Show(Game => new TitleScreen());
            // Both arrays are static fields read by type. In trial, item 1 is hidden: Load Game on
            // the title and Save Game on the pause menu.
            Assert.Equal(new bool[] { true, false, true, true }, Play.Field<bool[]>(typeof(TitleScreen), "IsMenuItemVisible"));
            Play.Pause(Play.StartLevel(0));
            Assert.Equal(new bool[] { true, false, true, true }, Play.Field<bool[]>(typeof(PlayScreen), "IsMenuItemVisible"));
        }
    }
}
