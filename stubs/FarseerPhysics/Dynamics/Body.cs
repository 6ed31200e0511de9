// Stand-in for the Farseer Physics Engine 3.x (not served by any registry here): a small 2D physics replacement written from the calls in PlayScreen.cs and Player.cs.
// Body: a point mass carrying fixtures (rotation is not simulated).

#region Using Statements
using System.Collections.Generic;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics.Contacts;
using Microsoft.Xna.Framework;
#endregion

namespace FarseerPhysics.Dynamics
{
    public enum BodyType
    {
        Static,
        Kinematic,
        Dynamic
    }

    public class Body
    {
        internal World World;
        internal readonly List<Fixture> FixtureList = new List<Fixture>();
        internal Vector2 Force;
        private BodyType Type = BodyType.Static;
        private float BodyMass = 1;
        private bool IsEnabled = true;

        internal Body(World World, Vector2 Position)
        {
            this.World = World;
            this.Position = Position;
            Friction = 0.2f;
            World.AddBody(this);
        }

        public BodyType BodyType
        {
            get { return Type; }
            set
            {
                Type = value;
                if (Type == BodyType.Static)
                {
                    LinearVelocity = Vector2.Zero;
                }
                ResetMass();
            }
        }

        // Setting it teleports the body.
        public Vector2 Position { get; set; }

        public Vector2 LinearVelocity { get; set; }

        // Dynamic bodies only (0 otherwise); reset to the fixtures' area times density when fixtures change.
        public float Mass
        {
            get { return Type == BodyType.Dynamic ? BodyMass : 0; }
            set { BodyMass = value > 0 ? value : 1; }
        }

        public float LinearDamping { get; set; }

        // Kept for the callers; rotation is never simulated.
        public bool FixedRotation { get; set; }

        // Mixed per contact as sqrt(a * b).
        public float Friction { get; set; }

        // Mixed per contact as max(a, b).
        public float Restitution { get; set; }

        // Every fixture of a sensor body (also ones attached later) reports contacts but never responds.
        public bool IsSensor { get; set; }

        // A disabled body doesn't move or collide; its contacts are dropped and rebuilt when it's enabled again.
        public bool Enabled
        {
            get { return IsEnabled; }
            set
            {
                if (IsEnabled == value)
                {
                    return;
                }
                IsEnabled = value;
                if (!value && World != null)
                {
                    World.DestroyContacts(this, null);
                }
            }
        }

        public object UserData { get; set; }

        // Raised with (this body's fixture, the other fixture, contact) when two fixtures begin to touch.
        public event OnCollisionEventHandler OnCollision;

        // First contact edge of this body, or null.
        public ContactEdge ContactList { get; private set; }

        internal float InvMass
        {
            get { return Type == BodyType.Dynamic ? 1 / BodyMass : 0; }
        }

        public Fixture CreateFixture(Shape Shape)
        {
            Fixture Fixture = new Fixture(this, Shape);
            FixtureList.Add(Fixture);
            ResetMass();
            return Fixture;
        }

        // Removes the fixture and its contacts (ignored if it isn't on this body).
        public void DestroyFixture(Fixture Fixture)
        {
            if (!FixtureList.Remove(Fixture))
            {
                return;
            }
            if (World != null)
            {
                World.DestroyContacts(this, Fixture);
            }
            ResetMass();
        }

        // Teleports the body; the angle is ignored (rotation is not simulated).
        public void SetTransform(Vector2 Position, float Angle)
        {
            this.Position = Position;
        }

        // Accumulates until the end of the next World.Step.
        public void ApplyForce(Vector2 Force)
        {
            this.Force += Force;
        }

        internal bool FireOnCollision(Fixture Own, Fixture Other, Contact Contact)
        {
            bool Keep = true;
            if (OnCollision != null)
            {
                foreach (OnCollisionEventHandler Handler in OnCollision.GetInvocationList())
                {
                    Keep &= Handler(Own, Other, Contact);
                }
            }
            return Keep;
        }

        internal void AddEdge(ContactEdge Edge)
        {
            Edge.Prev = null;
            Edge.Next = ContactList;
            if (ContactList != null)
            {
                ContactList.Prev = Edge;
            }
            ContactList = Edge;
        }

        // Unlinks an edge; its Next is left alone so a caller walking the list can go on.
        internal void RemoveEdge(ContactEdge Edge)
        {
            if (Edge.Prev != null)
            {
                Edge.Prev.Next = Edge.Next;
            }
            else if (ContactList == Edge)
            {
                ContactList = Edge.Next;
            }
            if (Edge.Next != null)
            {
                Edge.Next.Prev = Edge.Prev;
            }
            Edge.Prev = null;
        }

        private void ResetMass()
        {
            float Total = 0;
            foreach (Fixture Fixture in FixtureList)
            {
                Total += Fixture.Shape.Area * Fixture.Shape.Density;
            }
            BodyMass = Total > 0 ? Total : 1;
        }
    }
}
