using System.IO;

namespace CrystalSkies
{
    /// <summary>
    /// Represents a single element of a tile map.
    /// </summary>
    public struct Tile
    {
        /// <summary>
        /// The ID of the tile to draw.
        /// </summary>
        public byte TileID;
        /// <summary>
        /// Whether the tile is flipped about its vertical axis.
        /// </summary>
        public bool HorzFlip;
        /// <summary>
        /// Whether the tile is flipped about its horizontal axis.
        /// </summary>
        public bool VertFlip;
        /// <summary>
        /// The tile's hit points.
        /// </summary>
        public sbyte HitPoints;

        /// <summary>
        /// The tile's value, for score purposes.
        /// </summary>
        public sbyte Value;

        /// <summary>
        /// Timer used for arbitrary changes in various tiles. 
        /// </summary>
        public float Timer; 

        #region Tile file IO

        /// <summary>
        /// Each tile takes six bytes: the ID, one packed byte, then the float Timer. Read must
        /// consume them in the same order.
        /// </summary>
        public void Write(BinaryWriter Writer)
        {
            Writer.Write(TileID);
            // HitPoints goes in bits 4-7, Value in bits 2-3, HorzFlip in bit 1 and VertFlip in bit
            // 0. For example, HitPoints 5, Value 2 and HorzFlip give 80+8+2 = 90.
            Writer.Write((byte)((HitPoints << 4) | (Value << 2) | ((HorzFlip ? 2 : 0) | (VertFlip ? 1 : 0))));
            Writer.Write(Timer);
        }

        public void Read(BinaryReader Reader)
        {
            TileID = Reader.ReadByte();
            byte v = Reader.ReadByte();
            // The masks keep only the written bit widths, so HitPoints reads back as 0-15 and
            // Value as 0-3, never negative.
            HitPoints = (sbyte)((v >> 4) & 15);
            Value = (sbyte)((v >> 2) & 3);
            HorzFlip = (v & 2) != 0;
            VertFlip = (v & 1) != 0;
            Timer = Reader.ReadSingle();
        }

        #endregion

    }
}
