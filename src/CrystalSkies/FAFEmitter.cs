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
    /// Emitter decorator that adds that ability to "fire and forget" by knowing how long it should
    /// update itself before removing itself from the system.
    /// </summary>
    public class FAFEmitter : ParticleEmitter
    {
        /// <summary>
        /// Remaining lifetime in seconds of game time; counts down and may go below zero.
        /// </summary>
        private float Duration;
        /// <summary>
        /// Kept because the base emitter is given its position again on every Update.
        /// </summary>
        private Vector3 Position;

        // Whether the duration timer should update while the game is paused
        public bool UpdateDurationWhilePaused;

        /// <summary>
        /// Emitter that updates for a specified duration before removing itself
        /// </summary>
        public FAFEmitter(float Duration, ParticleSystem ParticleSystem, float ParticlesPerSecond, Vector3 Position, bool UpdateDurationWhilePaused = true) :
            base(ParticleSystem, ParticlesPerSecond, Position)
        {
            this.Duration = Duration;
            this.Position = Position;
            this.UpdateDurationWhilePaused = UpdateDurationWhilePaused;
        }

        /// <summary>
        /// Returns true if we should continue to update/draw, false if we should be removed
        /// </summary>
        public bool Update(GameTime GameTime, bool IsPaused)
        {
            // Continue emitting at the specified position
            base.Update(GameTime, Position);

            // Update the duration timer if needed
            if (!IsPaused || UpdateDurationWhilePaused) Duration -= (float)GameTime.ElapsedGameTime.TotalSeconds;

            // Emission always happens before this check, so even a Duration of zero or less emits
            // once. Example: Duration 2 at 60 updates a second ends after about 120 updates. While
            // paused with UpdateDurationWhilePaused false, it keeps emitting but never expires.
            return Duration > 0f;
        }
    }
}
