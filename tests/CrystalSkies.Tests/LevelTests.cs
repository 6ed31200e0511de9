/*
 * Checks how Level turns a level file into a tile map. Write lays out a file from rows of tile
 * values in the game's Content/Levels folder. The first two tests build a Level from such a file
 * directly, without the game running. The last test reads every level in the running game's list
 * and starts the first two as PlayScreens through GameHost and Play.
 */
#region Using Statements
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Xunit;
#endregion

namespace CrystalSkies.Tests
{
    /// <summary>
    /// Shares the "Game" collection with the other tests that drive the one running game, so
    /// ExitLastOrderer runs them before the Exit collection.
    /// </summary>
    [Collection("Game")]
    public class LevelTests
    {
        // Writes a level file as the game's levels are written, the first row being the top
        static LevelInfo Write(int LevelID, params ushort[][] Rows)
        {
            // Each test writes its own LevelID (901 to 903), so no two tests write the same file.
            using (BinaryWriter Writer = new BinaryWriter(File.Create(Path.Combine(AppContext.BaseDirectory, "Content/Levels/Lev" + LevelID + ".dat"))))
            {
                // The two header bytes and the trailing zero are written as the game's level files
                // have them.
                Writer.Write((byte)1);
                Writer.Write((byte)0);
                // The width comes from the first row, so all rows must be the same length, and an
                // empty Rows array throws here.
                Writer.Write((uint)Rows[0].Length);
                Writer.Write((uint)Rows.Length);
                Writer.Write((uint)0);
                foreach (ushort[] Row in Rows)
                    foreach (ushort Tile in Row)
                        Writer.Write(Tile);
            }
            // Level is given only this LevelInfo, so it finds the file through LevelID.
            return new LevelInfo() { LevelID = LevelID, CoinsNeeded = 1, ParTime = 60 };
        }

        /// <summary>
        /// E marks the border that the loop is built from, and O fills the cells that are not part
        /// of it.
        /// </summary>
        const ushort E = 16, O = 255;

        [Fact]
        public void EdgeLoopBecomesLoopTilesAndCrystalsGetHitPointsAndValues()
        {
            Level Level = new Level(Write(901,
                new ushort[] { E, E, E, E, E },
                new ushort[] { E, 60, 75, 89, E },
                new ushort[] { E, 11, 107, 33, E },
                new ushort[] { E, E, E, E, E }));

            // Width is the length of a row and Height is the number of rows.
            Assert.Equal(5, Level.Width);
            Assert.Equal(4, Level.Height);
            // Checks each cell on the border of the 5 by 4 map.
            for (int X = 0; X < 5; X++)
                for (int Y = 0; Y < 4; Y++)
                    if (X == 0 || Y == 0 || X == 4 || Y == 3)
                        Assert.InRange(Level.TileMap[X, Y].TileID, 17, 28);

            // Hit points and value by tens, colour by units (the first row read is the top)
            Assert.Equal(new sbyte[] { 1, 1, 42 }, new sbyte[] { Level.TileMap[1, 2].HitPoints, Level.TileMap[1, 2].Value, (sbyte)Level.TileMap[1, 2].TileID });
            // Y counts up from the bottom: with 4 rows, the first row written is Y = 3, so Y = 2
            // holds 60, 75 and 89.
            Assert.Equal(new sbyte[] { 2, 2, 47 }, new sbyte[] { Level.TileMap[2, 2].HitPoints, Level.TileMap[2, 2].Value, (sbyte)Level.TileMap[2, 2].TileID });
            Assert.Equal(new sbyte[] { 3, 3, 47 }, new sbyte[] { Level.TileMap[3, 2].HitPoints, Level.TileMap[3, 2].Value, (sbyte)Level.TileMap[3, 2].TileID });
            // Y = 1 holds the third row written (11, 107, 33).
            Assert.Equal(new byte[] { 10, 106, 31 }, new byte[] { Level.TileMap[1, 1].TileID, Level.TileMap[2, 1].TileID, Level.TileMap[3, 1].TileID });
        }

        [Fact]
        public void LevelWithoutAClosedLoopIsRejected()
        {
            // The O cells break the right side of the border, so the loop does not close.
            Exception Open = Assert.ThrowsAny<Exception>(() => new Level(Write(902,
                new ushort[] { E, E, E, E },
                new ushort[] { E, O, O, O },
                new ushort[] { E, E, E, E })));
            Assert.Contains("invalid edge loop", Open.Message);

            // No E appears at all, so there is no loop to find.
            Exception None = Assert.ThrowsAny<Exception>(() => new Level(Write(903,
                new ushort[] { O, O, O },
                new ushort[] { O, 13, O })));
            Assert.Contains("does not contain an edge loop", None.Message);
        }

        [Fact]
        public void EveryLevelOfTheGameLoadsAndPlays()
        {
            GameHost.Start();
            // The level list fills in after the game starts, so the test waits up to 30 s for all
            // 20 entries.
            GameHost.Until(Game => PlayScreen.LevelInfos.Count == 20, 30, "the level list");

            for (int i = 0; i < PlayScreen.LevelInfos.Count; i++)
            {
                Level Level = new Level(PlayScreen.LevelInfos[i]);
                // Find throws ArgumentException if the level lacks the tile, so each level must
                // hold at least one tile 0 and one tile 1.
                Play.Find(Level, 0);
                Play.Find(Level, 1);
            }

            // Each level file once as a PlayScreen's world: the fish warps in and gets control
            foreach (int Index in new int[] { 0, 1 })
            {
                // StartLevel sets the level number one below Index, so the new PlayScreen opens
                // level Index.
                PlayScreen Screen = Play.StartLevel(Index);
                // The game's time stays at zero until the fish warps in.
                GameHost.Until(Game => Game.GameState.Time > 0, 10, "the fish to warp in");
                Assert.Equal(PlayScreen.LevelInfos[Index].CoinsNeeded, Screen.Level.CoinsNeeded);
            }
        }
    }
}
