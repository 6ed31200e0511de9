// Stand-in for the Farseer Physics Engine 3.x (not served by any registry here): a small 2D physics replacement written from the calls in PlayScreen.cs and Player.cs.
// Narrow phase: a circle against a circle, a two-sided edge or an axis-aligned box.

#region Using Statements
using System;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;
#endregion

namespace FarseerPhysics.Collision
{
    internal static class Narrowphase
    {
        // Circle fixture A against fixture B. Normal: unit vector from B to A (Normal holds a fallback on entry,
        // used when the centre lies exactly on B's surface). Point: on B's surface, world space.
        // Separation: gap between the surfaces, negative when they overlap. Returns false for unsupported pairs.
        internal static bool Collide(Fixture A, Fixture B, ref Vector2 Normal, out Vector2 Point, out float Separation)
        {
            Point = Vector2.Zero;
            Separation = float.MaxValue;
            CircleShape Circle = A.Shape as CircleShape;
            if (Circle == null)
            {
                return false;
            }
            Vector2 Centre = A.Body.Position + Circle.Position;
            Vector2 Origin = B.Body.Position;
            float Distance;

            switch (B.Shape)
            {
                case CircleShape Other:
                {
                    Vector2 OtherCentre = Origin + Other.Position;
                    Distance = Direction(Centre, OtherCentre, ref Normal);
                    Point = OtherCentre + Normal * Other.Radius;
                    Separation = Distance - Circle.Radius - Other.Radius;
                    return true;
                }
                case EdgeShape Edge:
                {
                    // Closest point on the segment; works from either side and at the ends.
                    Vector2 V1 = Origin + Edge.Vertex1;
                    Vector2 Delta = Origin + Edge.Vertex2 - V1;
                    float LengthSquared = Delta.LengthSquared();
                    float T = 0;
                    if (LengthSquared > 0)
                    {
                        T = MathHelper.Clamp(Vector2.Dot(Centre - V1, Delta) / LengthSquared, 0, 1);

                        // Fallback: the segment's perpendicular on the side of the previous normal.
                        Vector2 Perpendicular = Vector2.Normalize(new Vector2(-Delta.Y, Delta.X));
                        Normal = Vector2.Dot(Perpendicular, Normal) >= 0 ? Perpendicular : -Perpendicular;
                    }
                    Point = V1 + Delta * T;
                    Distance = Direction(Centre, Point, ref Normal);
                    Separation = Distance - Circle.Radius;
                    return true;
                }
                case PolygonShape Box:
                {
                    Vector2 BoxCentre = Origin + Box.Center;
                    Vector2 Local = Centre - BoxCentre;
                    Vector2 Half = Box.HalfExtents;
                    if (Math.Abs(Local.X) <= Half.X && Math.Abs(Local.Y) <= Half.Y)
                    {
                        // Centre inside the box: push out along the nearest face.
                        float GapX = Half.X - Math.Abs(Local.X);
                        float GapY = Half.Y - Math.Abs(Local.Y);
                        float SignX = Local.X >= 0 ? 1 : -1;
                        float SignY = Local.Y >= 0 ? 1 : -1;
                        if (GapX < GapY)
                        {
                            Normal = new Vector2(SignX, 0);
                            Point = BoxCentre + new Vector2(SignX * Half.X, Local.Y);
                            Separation = -GapX - Circle.Radius;
                        }
                        else
                        {
                            Normal = new Vector2(0, SignY);
                            Point = BoxCentre + new Vector2(Local.X, SignY * Half.Y);
                            Separation = -GapY - Circle.Radius;
                        }
                        return true;
                    }
                    Point = BoxCentre + Vector2.Clamp(Local, -Half, Half);
                    Distance = Direction(Centre, Point, ref Normal);
                    Separation = Distance - Circle.Radius;
                    return true;
                }
                default:
                    return false;
            }
        }

        // Sets Normal to the unit vector from Target to Centre (kept if they coincide); returns the distance.
        private static float Direction(Vector2 Centre, Vector2 Target, ref Vector2 Normal)
        {
            Vector2 Delta = Centre - Target;
            float Distance = Delta.Length();
            if (Distance > 1e-6f)
            {
                Normal = Delta / Distance;
            }
            else if (Normal == Vector2.Zero)
            {
                Normal = Vector2.UnitY;
            }
            return Distance;
        }
    }
}
