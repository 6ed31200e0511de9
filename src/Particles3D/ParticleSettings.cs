#region Using Statements
using Microsoft.Xna.Framework;
#endregion

namespace Particles3D
{
    /// <summary>
    /// How a particle system looks and moves, loaded from content by name.
    /// Sizes are half-sizes and velocities are in world units.
    /// </summary>
    public class ParticleSettings
    {
        public string TextureName;
        public int MaxParticles;

        // How long each particle lives, in seconds
        public float Duration;

        // Share of the velocity given to AddParticle that a particle keeps
        public float EmitterVelocitySensitivity;

        // Speed added in a random direction
        public float MinRandomVelocity;
        public float MaxRandomVelocity;

        public Vector3 Gravity;

        // Velocity multiplier at the end of a particle's life
        public float EndVelocity;

        public Color MinColor;
        public Color MaxColor;

        public float MinStartSize;
        public float MaxStartSize;
        public float MinEndSize;
        public float MaxEndSize;
    }
}
