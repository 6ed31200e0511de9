// Stand-in for the Farseer Physics Engine 3.x (not served by any registry here): a small 2D physics replacement written from the calls in PlayScreen.cs and Player.cs.
// Body and fixture creation helpers; offsets and vertices are relative to the body position.

#region Using Statements
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;
#endregion

namespace FarseerPhysics.Factories
{
    public static class BodyFactory
    {
        // New static body at the origin.
        public static Body CreateBody(World World)
        {
            return new Body(World, Vector2.Zero);
        }

        // New static body at Position.
        public static Body CreateBody(World World, Vector2 Position)
        {
            return new Body(World, Position);
        }
    }

    public static class FixtureFactory
    {
        // Circle centred at Offset.
        public static Fixture AttachCircle(float Radius, float Density, Body Body, Vector2 Offset)
        {
            CircleShape Shape = new CircleShape(Radius, Density);
            Shape.Position = Offset;
            return Body.CreateFixture(Shape);
        }

        // Axis-aligned box centred at Offset.
        public static Fixture AttachRectangle(float Width, float Height, float Density, Vector2 Offset, Body Body)
        {
            return Body.CreateFixture(new PolygonShape(Width, Height, Offset, Density));
        }

        // Two-sided segment from Start to End.
        public static Fixture AttachEdge(Vector2 Start, Vector2 End, Body Body)
        {
            return Body.CreateFixture(new EdgeShape(Start, End));
        }
    }
}
