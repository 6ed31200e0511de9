/*
 * Pairs a Tile with int X and Y, unlike ActiveTile's ushort fields.
 */
#region Using Statements
using Microsoft.Xna.Framework;
#endregion

namespace CrystalSkies
{
    public struct TempTile
    {
        public int X;
        public int Y;

        public Tile Tile;
    }
}
