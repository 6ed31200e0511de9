// Stand-in for the Farseer Physics Engine 3.x (not served by any registry here): a small 2D physics replacement written from the calls in PlayScreen.cs and Player.cs.
// World: sub-stepped integration, contact tracking and a projection-based contact solver.

#region Using Statements
using System;
using System.Collections.Generic;
using FarseerPhysics.Collision;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics.Contacts;
using Microsoft.Xna.Framework;
#endregion

namespace FarseerPhysics.Dynamics
{
    public class World
    {
        // Longest sub-step, in seconds.
        private const float MaxSubStep = 1.0f / 120.0f;

        // Farthest a body may travel in one sub-step (well under the fish's radius, so nothing tunnels).
        private const float MaxTravel = 0.1f;

        private const int MaxSubSteps = 512;

        // Gap under which two fixtures count as touching, so resting contact persists.
        private const float Skin = 0.01f;

        private const int PositionIterations = 4;

        // Approach speed under which restitution is ignored.
        private const float RestitutionThreshold = 1.0f;

        internal readonly List<Body> BodyList = new List<Body>();
        private readonly List<Contact> Contacts = new List<Contact>();
        private readonly List<Contact> NewContacts = new List<Contact>();

        // The span is accepted for the callers; the stand-in has no world bounds.
        public World(Vector2 Gravity, AABB Span)
        {
            this.Gravity = Gravity;
        }

        public Vector2 Gravity { get; set; }

        // Advances the world by Dt seconds in equal sub-steps, then clears applied forces.
        public void Step(float Dt)
        {
            if (Dt > 0)
            {
                // Enough sub-steps that no body moves more than MaxTravel in one.
                float MaxSpeed = 0;
                foreach (Body Body in BodyList)
                {
                    if (Body.Enabled && Body.BodyType != BodyType.Static)
                    {
                        float Speed = Body.LinearVelocity.Length();
                        if (Body.BodyType == BodyType.Dynamic)
                        {
                            Speed += (Gravity.Length() + Body.Force.Length() * Body.InvMass) * Dt;
                        }
                        MaxSpeed = Math.Max(MaxSpeed, Speed);
                    }
                }
                int Steps = (int)Math.Ceiling(Math.Max(Dt / MaxSubStep, MaxSpeed * Dt / MaxTravel));
                Steps = Math.Clamp(Steps, 1, MaxSubSteps);
                for (int i = 0; i < Steps; i++)
                {
                    SubStep(Dt / Steps);
                }
            }
            foreach (Body Body in BodyList)
            {
                Body.Force = Vector2.Zero;
            }
        }

        // Removes every body and contact.
        public void Clear()
        {
            foreach (Body Body in BodyList.ToArray())
            {
                RemoveBody(Body);
            }
        }

        // Removes a body and its contacts (ignored if it isn't in this world).
        public void RemoveBody(Body Body)
        {
            if (!BodyList.Remove(Body))
            {
                return;
            }
            DestroyContacts(Body, null);
            Body.World = null;
        }

        internal void AddBody(Body Body)
        {
            BodyList.Add(Body);
        }

        // Destroys the body's contacts, or only those of one of its fixtures.
        internal void DestroyContacts(Body Body, Fixture Fixture)
        {
            ContactEdge Edge = Body.ContactList;
            while (Edge != null)
            {
                ContactEdge Next = Edge.Next;
                if (Fixture == null || Edge.Contact.FixtureA == Fixture || Edge.Contact.FixtureB == Fixture)
                {
                    DestroyContact(Edge.Contact);
                }
                Edge = Next;
            }
        }

        private void DestroyContact(Contact Contact)
        {
            Contact.Destroyed = true;
            Contact.FixtureA.Body.RemoveEdge(Contact.EdgeA);
            Contact.FixtureB.Body.RemoveEdge(Contact.EdgeB);
            Contacts.Remove(Contact);
        }

        private void SubStep(float H)
        {
            // Integrate gravity, forces, damping and motion.
            foreach (Body Body in BodyList)
            {
                if (!Body.Enabled || Body.BodyType == BodyType.Static)
                {
                    continue;
                }
                if (Body.BodyType == BodyType.Dynamic)
                {
                    Vector2 Velocity = Body.LinearVelocity + (Gravity + Body.Force * Body.InvMass) * H;
                    Body.LinearVelocity = Velocity / (1 + H * Body.LinearDamping);
                }
                Body.Position += Body.LinearVelocity * H;
            }

            UpdateContacts();

            // Run handlers for contacts that just began (a handler may have removed some).
            for (int i = 0; i < NewContacts.Count; i++)
            {
                if (!NewContacts[i].Destroyed)
                {
                    NewContacts[i].Begin();
                }
            }
            NewContacts.Clear();

            Solve(H);
        }

        // Keeps, creates and destroys contacts from the current positions.
        private void UpdateContacts()
        {
            foreach (Contact Contact in Contacts)
            {
                Contact.Seen = false;
            }
            for (int i = 0; i < BodyList.Count; i++)
            {
                Body BodyA = BodyList[i];
                if (!BodyA.Enabled || BodyA.BodyType != BodyType.Dynamic)
                {
                    continue;
                }
                for (int j = 0; j < BodyList.Count; j++)
                {
                    Body BodyB = BodyList[j];
                    if (j == i || !BodyB.Enabled || (BodyB.BodyType == BodyType.Dynamic && j < i))
                    {
                        continue;
                    }
                    foreach (Fixture FixtureA in BodyA.FixtureList)
                    {
                        foreach (Fixture FixtureB in BodyB.FixtureList)
                        {
                            CheckPair(FixtureA, FixtureB);
                        }
                    }
                }
            }
            for (int i = Contacts.Count - 1; i >= 0; i--)
            {
                if (!Contacts[i].Seen)
                {
                    DestroyContact(Contacts[i]);
                }
            }
        }

        private void CheckPair(Fixture First, Fixture Second)
        {
            // The circle goes first (the dynamic one when both are circles).
            if (First.ShapeType != ShapeType.Circle)
            {
                if (Second.ShapeType != ShapeType.Circle)
                {
                    return;
                }
                Fixture Swap = First;
                First = Second;
                Second = Swap;
            }

            // Reuse the existing contact for this pair.
            Contact Existing = null;
            for (ContactEdge Edge = First.Body.ContactList; Edge != null; Edge = Edge.Next)
            {
                if (Edge.Contact.FixtureA == First && Edge.Contact.FixtureB == Second)
                {
                    Existing = Edge.Contact;
                    break;
                }
            }

            // Fallback normal: the previous one, else against the relative motion.
            Vector2 Normal = Existing != null ? Existing.Normal : Second.Body.LinearVelocity - First.Body.LinearVelocity;
            if (Existing == null && Normal != Vector2.Zero)
            {
                Normal.Normalize();
            }
            Vector2 Point;
            float Separation;
            if (!Narrowphase.Collide(First, Second, ref Normal, out Point, out Separation) || Separation > Skin)
            {
                return;
            }
            if (Existing != null)
            {
                Existing.Normal = Normal;
                Existing.Point = Point;
                Existing.Separation = Separation;
                Existing.Seen = true;
                return;
            }
            Contact Contact = new Contact(First, Second, Normal, Point, Separation);
            Contact.Seen = true;
            First.Body.AddEdge(Contact.EdgeA);
            Second.Body.AddEdge(Contact.EdgeB);
            Contacts.Add(Contact);
            NewContacts.Add(Contact);
        }

        // Projects overlapping bodies apart, then removes approaching normal velocity and applies friction.
        private void Solve(float H)
        {
            for (int Iteration = 0; Iteration < PositionIterations; Iteration++)
            {
                foreach (Contact Contact in Contacts)
                {
                    if (!Contact.Responds)
                    {
                        continue;
                    }
                    Body BodyA = Contact.FixtureA.Body;
                    Body BodyB = Contact.FixtureB.Body;
                    float InvMassSum = BodyA.InvMass + BodyB.InvMass;
                    Contact.Evaluate();
                    if (Contact.Separation >= 0 || InvMassSum == 0)
                    {
                        continue;
                    }
                    Vector2 Push = Contact.Normal * (-Contact.Separation / InvMassSum);
                    BodyA.Position += Push * BodyA.InvMass;
                    BodyB.Position -= Push * BodyB.InvMass;
                }
            }

            foreach (Contact Contact in Contacts)
            {
                if (!Contact.Responds)
                {
                    continue;
                }
                Body BodyA = Contact.FixtureA.Body;
                Body BodyB = Contact.FixtureB.Body;
                float InvMassSum = BodyA.InvMass + BodyB.InvMass;
                Contact.Evaluate();
                if (Contact.Separation > Skin || InvMassSum == 0)
                {
                    continue;
                }
                Vector2 Relative = BodyA.LinearVelocity - BodyB.LinearVelocity;
                float NormalSpeed = Vector2.Dot(Relative, Contact.Normal);

                // Target normal speed: bounce for fast impacts, else just close any remaining gap this sub-step.
                float Bounce = Math.Max(BodyA.Restitution, BodyB.Restitution);
                float TargetSpeed = -Math.Max(Contact.Separation, 0) / H;
                if (-NormalSpeed >= RestitutionThreshold && Bounce > 0)
                {
                    TargetSpeed = -Bounce * NormalSpeed;
                }
                if (NormalSpeed >= TargetSpeed)
                {
                    continue;
                }
                float NormalImpulse = (TargetSpeed - NormalSpeed) / InvMassSum;
                Vector2 Impulse = Contact.Normal * NormalImpulse;

                // Coulomb friction: cancel sliding, limited by mu times the normal impulse.
                Vector2 Tangent = Relative - Contact.Normal * NormalSpeed;
                float TangentSpeed = Tangent.Length();
                if (TangentSpeed > 1e-6f)
                {
                    float Mu = (float)Math.Sqrt(BodyA.Friction * BodyB.Friction);
                    float FrictionImpulse = Math.Min(TangentSpeed / InvMassSum, Mu * NormalImpulse);
                    Impulse -= Tangent / TangentSpeed * FrictionImpulse;
                }
                BodyA.LinearVelocity += Impulse * BodyA.InvMass;
                BodyB.LinearVelocity -= Impulse * BodyB.InvMass;
            }
        }
    }
}
