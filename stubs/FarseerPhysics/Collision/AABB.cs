// Stand-in for the Farseer Physics Engine 3.x (not served by any registry here): a small 2D physics replacement written from the calls in PlayScreen.cs and Player.cs.
// Axis-aligned bounding box.

#region Using Statements
using Microsoft.Xna.Framework;
#endregion

namespace FarseerPhysics.Collision
{
    public struct AABB
    {
        public Vector2 LowerBound;
        public Vector2 UpperBound;

        public AABB(Vector2 Min, Vector2 Max)
        {
            LowerBound = Min;
            UpperBound = Max;
        }
    }
}
