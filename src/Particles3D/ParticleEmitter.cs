#region Using Statements
using Microsoft.Xna.Framework;
#endregion

namespace Particles3D
{
    /// <summary>
    /// Emits particles at a steady rate along the path its position moves.
    /// </summary>
    public class ParticleEmitter
    {
        ParticleSystem ParticleSystem;
        float SecondsPerParticle;
        Vector3 LastPosition;
        float SecondsSinceLastParticle;

        public ParticleEmitter(ParticleSystem ParticleSystem, float ParticlesPerSecond, Vector3 InitialPosition)
        {
            this.ParticleSystem = ParticleSystem;
            SecondsPerParticle = 1 / ParticlesPerSecond;
            LastPosition = InitialPosition;
        }

        public void Update(GameTime GameTime, Vector3 NewPosition)
        {
            float Elapsed = (float)GameTime.ElapsedGameTime.TotalSeconds;

            if (Elapsed > 0)
            {
                Vector3 Velocity = (NewPosition - LastPosition) / Elapsed;

                // Place each particle due in this frame where the emitter was at its time
                float Time = SecondsPerParticle - SecondsSinceLastParticle;
                for (; Time <= Elapsed; Time += SecondsPerParticle)
                    ParticleSystem.AddParticle(Vector3.Lerp(LastPosition, NewPosition, Time / Elapsed), Velocity);

                SecondsSinceLastParticle = Elapsed - (Time - SecondsPerParticle);
            }

            LastPosition = NewPosition;
        }
    }
}
