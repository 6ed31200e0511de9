/*
 * Holds a tile position and a NextIndex, each limited to 0–65535.
 */
#region Using Statements
using Microsoft.Xna.Framework;
#endregion

namespace CrystalSkies
{
    public struct ActiveTile
    {
        public ushort X;
        public ushort Y;
        public ushort NextIndex;
    }
}
