using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Particles3D;

namespace CrystalSkies
{
    /// <summary>
    /// Uses a simple Emitter with constant Velocity. Slightly more efficient than
    /// a regular emitter and more fitting for certain emitters, e.g. FireEmitter
    /// </summary>
    public struct FireHazardEmitter
    {
        // The particle system used to draw the particles
        ParticleSystem ParticleSystem;

        // Position and rotation and size of fire
        Vector4 PositionRotationSize;

        // Bounding sphere in which to emit flames
        BoundingSphere BoundingSphere;

        bool IsVisible;

        /// <summary>
        /// PositionRotationSize packs the start point in X and Y, the flame direction in radians in
        /// Z, and the flame length in W.
        /// </summary>
        public FireHazardEmitter(ParticleSystem ParticleSystem, Vector4 PositionRotationSize)
        {
            this.ParticleSystem = ParticleSystem;
            this.PositionRotationSize = PositionRotationSize;

            // Create a containing bounding sphere
            float Radius = PositionRotationSize.W / 2f;

            // The sphere is centred halfway along the flame, padded for the jitter. For W = 4 and
            // Z = 0 the centre is (X + 2, Y, 0) and the radius is sqrt(4 + 0.5), about 2.12.
            BoundingSphere = new BoundingSphere(new Vector3(PositionRotationSize.X, PositionRotationSize.Y, 0) + 
                new Vector3((float)Math.Cos(PositionRotationSize.Z) * Radius, (float)Math.Sin(PositionRotationSize.Z) * Radius, 0),
                (float)Math.Sqrt(Radius * Radius + 0.5f));

            IsVisible = false;
        }

        /// <summary>
        /// Emits fire particles along the hazard while it is visible
        /// </summary>
        public void Update(GameTime GameTime, PlayScreen PlayScreen, BoundingFrustum CameraFrustum)
        {
            // Cleared first so a hazard that left the view is not drawn on stale state.
            IsVisible = false;

            // Taking into account the frame time, we add our addition particles
            float ElapsedTime = (float)GameTime.ElapsedGameTime.TotalSeconds;

            ParticleSystem.SetCamera(PlayScreen.View, PlayScreen.Projection);

            // CHeck if it's visible
            if (CameraFrustum.Contains(BoundingSphere) == ContainmentType.Disjoint) return;
            IsVisible = true;

            // 500 particles per second, truncated. At 60 fps that gives 8 per frame, and frames
            // under 2 ms add none.
            int ParticlesToAdd = (int)(500.0f * ElapsedTime);

            // Consturct the particle
            for (int i = 0; i < ParticlesToAdd; i++)
            {
                // The particle is emitted in a line about each fire half with jitter
                float Direction = (float)(MathHelper.TwoPi * Random.NextDouble());
                float Rand = 0.3f * (float)Random.NextDouble();
                
                float OffX = (float)Math.Cos(Direction) * Rand;
                // The jitter lies in the plane perpendicular to the flame, up to 0.3 units from
                // its line.
                float Rotation = PositionRotationSize.Z - MathHelper.PiOver2;

                // Emit a particle in line with the direction
                Vector3 Vel = new Vector3((float)Math.Cos(PositionRotationSize.Z) * 10,
                    (float)Math.Sin(PositionRotationSize.Z) * 10, 0.0f);

                // Spawn points are pulled back by a random part of one frame's travel so particles
                // spread along the path instead of bunching.
                ParticleSystem.AddParticle(new Vector3(PositionRotationSize.X + (float)Math.Cos(Rotation) * OffX,
                    PositionRotationSize.Y + (float)Math.Sin(Rotation) * OffX,
                    (float)Math.Sin(Direction) * Rand) - Vel * ElapsedTime * (float)Random.NextDouble(),
                    Vel);
            }

            // Off-screen hazards return early, so the particle system does not advance while
            // unseen.
            ParticleSystem.Update(GameTime);
        }

        public void Draw(GameTime GameTime)
        {
            if (IsVisible) ParticleSystem.Draw(GameTime);
        }

        // Random number
        static Random Random = new Random();
    }
}
