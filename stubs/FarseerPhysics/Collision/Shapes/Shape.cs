// Stand-in for the Farseer Physics Engine 3.x (not served by any registry here): a small 2D physics replacement written from the calls in PlayScreen.cs and Player.cs.
// Shapes: circle, two-sided edge (segment) and axis-aligned box, all in their body's local frame.

#region Using Statements
using Microsoft.Xna.Framework;
#endregion

namespace FarseerPhysics.Collision.Shapes
{
    public enum ShapeType
    {
        Circle,
        Edge,
        Polygon
    }

    public abstract class Shape
    {
        protected Shape(ShapeType ShapeType, float Density)
        {
            this.ShapeType = ShapeType;
            this.Density = Density;
        }

        public ShapeType ShapeType { get; private set; }

        public float Density { get; set; }

        // Area, used for a dynamic body's default mass.
        internal abstract float Area { get; }
    }

    public class CircleShape : Shape
    {
        public CircleShape(float Radius, float Density)
            : base(ShapeType.Circle, Density)
        {
            this.Radius = Radius;
        }

        public float Radius { get; set; }

        // Centre of the circle relative to the body position.
        public Vector2 Position { get; set; }

        internal override float Area
        {
            get { return MathHelper.Pi * Radius * Radius; }
        }
    }

    public class EdgeShape : Shape
    {
        public EdgeShape(Vector2 Start, Vector2 End)
            : base(ShapeType.Edge, 0)
        {
            Vertex1 = Start;
            Vertex2 = End;
        }

        public Vector2 Vertex1 { get; set; }

        public Vector2 Vertex2 { get; set; }

        internal override float Area
        {
            get { return 0; }
        }
    }

    // The only polygon the callers make: an axis-aligned box.
    public class PolygonShape : Shape
    {
        public PolygonShape(float Width, float Height, Vector2 Center, float Density)
            : base(ShapeType.Polygon, Density)
        {
            this.Center = Center;
            HalfExtents = new Vector2(Width, Height) * 0.5f;
        }

        // Box centre relative to the body position.
        public Vector2 Center { get; set; }

        public Vector2 HalfExtents { get; set; }

        internal override float Area
        {
            get { return 4 * HalfExtents.X * HalfExtents.Y; }
        }
    }
}
