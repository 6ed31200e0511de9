using System;

using Microsoft.Xna.Framework;

using System.IO;

namespace CrystalSkies
{
    public class Level
    {

        #region Private fields

        int _Width, _Height;
        Tile[,] _TileMap;
        int _CoinsNeeded;
        int _ParTime;

        #endregion

        #region Public properties

        public int Width { get { return _Width; } }
        public int Height { get { return _Height; } }

        public Tile[,] TileMap { get { return _TileMap; } }

        public int CoinsNeeded { get { return _CoinsNeeded; } }
        public int ParTime { get { return _ParTime; } }

        #endregion

        /// <summary>
        /// Constructor loads a level from a level file.
        /// </summary>
        /// <param name="LevelInfo">Info of the level whose file is loaded.</param>
        public Level(LevelInfo LevelInfo)
        {
            int FileNameInt = LevelInfo.LevelID;
            _CoinsNeeded = LevelInfo.CoinsNeeded;
            _ParTime = LevelInfo.ParTime;

            string FileName = "Content/Levels/Lev" + FileNameInt.ToString("D") + ".dat";

            using(BinaryReader Reader = new BinaryReader(TitleContainer.OpenStream(FileName)))
            {
                if(Reader.ReadByte() != 1)
                    throw new Exception("Level " + FileNameInt.ToString() + " must contain a single layer.");
                
                Reader.ReadByte(); // Variable part of version number
                
                _Width   = (int)Reader.ReadUInt32();
                _Height  = (int)Reader.ReadUInt32();
                
                if(_Width < 1 || _Height < 1 || _Width > 10000 || _Height > 10000)
                    throw new Exception("Level " + FileNameInt.ToString() + " must have positive dimensions less than or equal to 10000.");

                Reader.ReadUInt32(); // Memory needed to load level. Junk.

                _TileMap = new Tile[_Width, _Height];

                for(int i=0; i < _Height; i++)
                {
                    for(int j=0; j < _Width; j++)
                    {
                        ushort TileData = Reader.ReadUInt16();
                        // Modified y coords to be more intuitive with new input scheme.
                        _TileMap[j, _Height - 1 - i] = new Tile() 
                        {
                            TileID = (byte)(TileData & 255),
                            HorzFlip = (TileData & (1<<14)) != 0,
                            VertFlip = (TileData & (1<<15)) != 0,
                            HitPoints = 1 // default tile hp 1
                        };
                    }
                }

                // Preprocesses the map to adapt it for this game engine.
                {
                    // Detects the presence of an edge loop.
                    bool EdgeLoopFound = false;

                    // Loops through each tile.
                    for(int y=0; y < _Height; y++)
                    {
                        for(int x=0; x < _Width; x++)
                        {
                            if(_TileMap[x, y].TileID >= 60 && _TileMap[x, y].TileID <= 89) // 10 x 3 disappearing steps.
                            {
                                _TileMap[x, y].HitPoints = (sbyte)((_TileMap[x, y].TileID - 60) / 10 + 1);
                                _TileMap[x, y].Value = (sbyte)((_TileMap[x, y].TileID - 60) / 10 + 1);
                                _TileMap[x, y].TileID = (byte)(Math.Min((_TileMap[x, y].TileID - 60) % 10, 5) + 42);
                            }
                            else if(_TileMap[x, y].TileID >= 10 && _TileMap[x, y].TileID <= 12) // 3 sizes of coin.
                                _TileMap[x, y].TileID = 10;

                            else if(_TileMap[x, y].TileID >= 100 && _TileMap[x, y].TileID <= 102) // 3 sizes of blue coin.
                                _TileMap[x, y].TileID = 100;

                            else if(_TileMap[x, y].TileID >= 106 && _TileMap[x, y].TileID <= 108) // 3 sizes of red coin.
                                _TileMap[x, y].TileID = 106;

                            else if(_TileMap[x, y].TileID >= 30 && _TileMap[x, y].TileID <= 35) // Generic and unique key.
                                _TileMap[x, y].TileID = (byte)(30 + ((_TileMap[x, y].TileID - 30) % 2));

                            else if(_TileMap[x, y].TileID == 16 && x < _Width-1 && _TileMap[x+1, y].TileID == 16) // Edge loop
                            {
                                int StartX = x, StartY = y, CurrentX = StartX, CurrentY = StartY;
                                int LastLoop = 2; // Tracks the last direction the loop traveled and what the next piece should look like.

                                while(!EdgeLoopFound) // As long as the edge loop search has not found what it is looking for...
                                {
                                    int NextLoop; // The current direction that the loop should travel.

                                    if(LastLoop != 0 && CurrentX > 0 && _TileMap[CurrentX-1, CurrentY].TileID >= 16 && _TileMap[CurrentX-1, CurrentY].TileID <= 28) // Last tile is not to the right, continue on current path to the left on the edge loop.
                                        NextLoop = 2;
                                    else if(LastLoop != 3 && CurrentY > 0 && _TileMap[CurrentX, CurrentY-1].TileID >= 16 && _TileMap[CurrentX, CurrentY-1].TileID <= 28) // ...down on the edge loop...
                                        NextLoop = 1;
                                    else if(LastLoop != 2 && CurrentX < _Width-1 && _TileMap[CurrentX+1, CurrentY].TileID >= 16 && _TileMap[CurrentX+1, CurrentY].TileID <= 28) // ... right...
                                        NextLoop = 0;
                                    else if(LastLoop != 1 && CurrentY < _Height-1 && _TileMap[CurrentX, CurrentY+1].TileID >= 16 && _TileMap[CurrentX, CurrentY+1].TileID <= 28) // ... or up.
                                        NextLoop = 3;
                                    else // There are no longer any valid directions for the edge loop, and the edge loop is in an invalid configuration.
                                        break;

                                    if(NextLoop % 2 == LastLoop % 2) // Continuing straight on the loop.
                                        _TileMap[CurrentX, CurrentY].TileID = (byte)(17 + NextLoop); // Straight line tiles are ids 17-20.
                                    else if(NextLoop == (LastLoop + 1) || (NextLoop == 0 && LastLoop == 3)) // Turning left on the loop.
                                        _TileMap[CurrentX, CurrentY].TileID = (byte)(21 + (NextLoop + 3) % 4); // Left hand turns are ids 21-24.
                                    else // Turning to the right on the loop.
                                        _TileMap[CurrentX, CurrentY].TileID = (byte)(25 + (NextLoop + 1) % 4); // Right hand turns are ids 25-28.
                                    
                                    LastLoop = NextLoop; // Set the last loop to the new loop.

                                    // Increments the current location by the direction of the loop.
                                    if(LastLoop == 0) CurrentX++;
                                    else if(LastLoop == 1) CurrentY--;
                                    else if(LastLoop == 2) CurrentX--;
                                    else if(LastLoop == 3) CurrentY++;

                                    if(CurrentX == StartX && CurrentY == StartY) // The edge loop has closed, so it was successful.
                                        EdgeLoopFound = true;

                                }

                                if(!EdgeLoopFound) // Error with edge loop.
                                    throw new Exception("Level " + FileNameInt.ToString() + " has an invalid edge loop.");
                            }
                        }
                    }
                    if(!EdgeLoopFound) // Error with finding edge loop.
                        throw new Exception("Level " + FileNameInt.ToString() + " does not contain an edge loop.");
                }
            }
        }

        public Level(SavedLevel SavedLevel)
        {
            this.LoadFromSavedLevel(SavedLevel);
        }

        public void LoadFromSavedLevel(SavedLevel SavedLevel)
        {
            Tile[,] TileMap = new Tile[SavedLevel.TileMapWidth, SavedLevel.TileMapHeight];
            for(int i = 0, k = 0; i < SavedLevel.TileMapHeight; i++)
                for(int j = 0; j < SavedLevel.TileMapWidth; j++, k++)
                    TileMap[j, i] = SavedLevel.TileMap[k];

            _TileMap = TileMap;
            _CoinsNeeded = SavedLevel.CoinsNeeded;
            _ParTime = SavedLevel.ParTime;
            _Width = _TileMap.GetLength(0);
            _Height = _TileMap.GetLength(1);
        }

        public void SaveToSavedLevel(SavedLevel SavedLevel)
        {
            Tile[] TileMap = new Tile[this.Width * this.Height];
            for(int i = 0, k = 0; i < this.Height; i++)
                for(int j = 0; j < this.Width; j++, k++)
                    TileMap[k] = _TileMap[j, i];

            SavedLevel.TileMap = TileMap;
            SavedLevel.TileMapWidth = this.Width;
            SavedLevel.TileMapHeight = this.Height;
            SavedLevel.CoinsNeeded = _CoinsNeeded;
            SavedLevel.ParTime = _ParTime;
        }
    }
}
