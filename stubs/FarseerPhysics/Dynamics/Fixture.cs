// Stand-in for the Farseer Physics Engine 3.x (not served by any registry here): a small 2D physics replacement written from the calls in PlayScreen.cs and Player.cs.
// Fixture: a shape attached to a body, and the collision callback type.

#region Using Statements
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics.Contacts;
#endregion

namespace FarseerPhysics.Dynamics
{
    // Called when two fixtures begin to touch; return false to disable the response while they touch.
    public delegate bool OnCollisionEventHandler(Fixture FixtureA, Fixture FixtureB, Contact Contact);

    public class Fixture
    {
        internal Fixture(Body Body, Shape Shape)
        {
            this.Body = Body;
            this.Shape = Shape;
        }

        public Body Body { get; private set; }

        public Shape Shape { get; private set; }

        public ShapeType ShapeType
        {
            get { return Shape.ShapeType; }
        }

        // Sensors follow their body's flag, so fixtures attached later inherit it.
        internal bool IsSensor
        {
            get { return Body.IsSensor; }
        }
    }
}
