// Stand-in for the Farseer Physics Engine 3.x (not served by any registry here): a small 2D physics replacement written from the calls in PlayScreen.cs and Player.cs.
// Contact between two touching fixtures, and the edges linking it into each body's contact list.

#region Using Statements
using FarseerPhysics.Collision;
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;
#endregion

namespace FarseerPhysics.Dynamics.Contacts
{
    public class Contact
    {
        // False once a handler returned false, or for a sensor: no response, not touching.
        internal bool Enabled = true;
        internal bool Destroyed;
        internal bool Seen;
        internal Vector2 Normal;
        internal Vector2 Point;
        internal float Separation;
        internal ContactEdge EdgeA;
        internal ContactEdge EdgeB;

        // FixtureA is a circle (the moving one when there is a choice); the normal points from B to A.
        internal Contact(Fixture FixtureA, Fixture FixtureB, Vector2 Normal, Vector2 Point, float Separation)
        {
            this.FixtureA = FixtureA;
            this.FixtureB = FixtureB;
            this.Normal = Normal;
            this.Point = Point;
            this.Separation = Separation;
            EdgeA = new ContactEdge(this);
            EdgeB = new ContactEdge(this);
        }

        public Fixture FixtureA { get; private set; }

        public Fixture FixtureB { get; private set; }

        // Contacts only exist while the fixtures touch.
        public bool IsTouching()
        {
            return Enabled && !Destroyed;
        }

        // Normal: unit vector from FixtureB to FixtureA; Points[0] (and [1]): contact point on B's surface.
        public void GetWorldManifold(out Vector2 Normal, out FixedArray2<Vector2> Points)
        {
            if (!Destroyed)
            {
                Evaluate();
            }
            Normal = this.Normal;
            Points = new FixedArray2<Vector2>();
            Points[0] = Point;
            Points[1] = Point;
        }

        // Whether this contact pushes the bodies apart.
        internal bool Responds
        {
            get { return Enabled && !FixtureA.IsSensor && !FixtureB.IsSensor; }
        }

        // Recomputes the manifold from the current positions.
        internal void Evaluate()
        {
            Narrowphase.Collide(FixtureA, FixtureB, ref Normal, out Point, out Separation);
        }

        // Runs both bodies' handlers when touching begins.
        internal void Begin()
        {

            bool KeepA = FixtureA.Body.FireOnCollision(FixtureA, FixtureB, this);
            bool KeepB = FixtureB.Body.FireOnCollision(FixtureB, FixtureA, this);
            Enabled = KeepA && KeepB && !FixtureA.IsSensor && !FixtureB.IsSensor;
        }
    }

    public class ContactEdge
    {
        internal ContactEdge Prev;

        internal ContactEdge(Contact Contact)
        {
            this.Contact = Contact;
        }

        public Contact Contact { get; private set; }

        // Next contact of the same body, or null.
        public ContactEdge Next { get; internal set; }
    }
}
