/*
 * Keeps up to MaxParticles particles packed at the front of an array, with ParticleCount of them
 * live. AddParticle fills the next free slot with a randomized velocity, colour and sizes. Update
 * only ages particles and retires expired ones. Draw computes each particle's position, size and
 * fade from its age alone, so no particle is moved step by step. Draw then builds four vertices
 * per particle and draws them with the matrices last given to SetCamera; Dispose releases the two
 * buffers.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace Particles3D
{
    /// <summary>
    /// A set of particles that share settings: they are added, age, move and are retired
    /// once they have lived the settings' duration. Drawn as camera-facing quads.
    /// </summary>
    public class ParticleSystem : IDisposable
    {
        /// <summary>
        /// Stores only a particle's starting state and its age; its current position is worked out
        /// in Draw.
        /// </summary>
        struct Particle
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public Color Color;
            public float StartSize;
            public float EndSize;
            public float Age;
        }

        /// <summary>
        /// One corner of a particle's quad.
        /// </summary>
        struct ParticleVertex : IVertexType
        {
            public Vector3 Position;
            /// <summary>
            /// A particle's four vertices share Position and Size and differ only in Corner, so the
            /// quad's shape has to come from the effect reading Corner and Size.
            /// </summary>
            public Vector2 Corner;
            public float Size;
            public Color Color;

            /// <summary>
            /// The offsets follow the field sizes: Vector3 is 12 bytes, Vector2 is 8 and float is
            /// 4, giving 0, 12, 20, 24 and a 28-byte vertex. The order must match the struct's
            /// fields.
            /// </summary>
            public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(12, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(20, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 1),
                new VertexElement(24, VertexElementFormat.Color, VertexElementUsage.Color, 0),
            });

            VertexDeclaration IVertexType.VertexDeclaration
            {
                get { return VertexDeclaration; }
            }
        }

        /// <summary>
        /// The corners go round the square in order, which the 0-1-2 and 0-2-3 index pattern relies
        /// on.
        /// </summary>
        static readonly Vector2[] Corners = new Vector2[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) };
        static Random Random = new Random();

        ParticleSettings Settings;
        int MaxParticles;
        float Duration;
        Color MinColor, MaxColor;

        Particle[] Particles;
        public int ParticleCount;

        GraphicsDevice GraphicsDevice;
        Effect Effect;
        Texture2D Texture;
        ParticleVertex[] Vertices;
        DynamicVertexBuffer VertexBuffer;
        IndexBuffer IndexBuffer;
        Matrix View = Matrix.Identity, Projection = Matrix.Identity;

        /// <summary>
        /// Loads the settings by name; a non-zero count or duration and a non-transparent
        /// colour replace the settings' own.
        /// </summary>
        public ParticleSystem(Game Game, ContentManager Content, string SettingsName, int MaxParticles, float Duration, Color MinColor, Color MaxColor)
        {
            Settings = Content.Load<ParticleSettings>(SettingsName);
            // For example, passing 0 and 2 for count and duration keeps the settings' count and
            // lifetime of 2 seconds; a colour with alpha 0, such as Color.Transparent, keeps the
            // settings' colour.
            this.MaxParticles = MaxParticles != 0 ? MaxParticles : Settings.MaxParticles;
            this.Duration = Duration != 0 ? Duration : Settings.Duration;
            this.MinColor = MinColor.A != 0 ? MinColor : Settings.MinColor;
            this.MaxColor = MaxColor.A != 0 ? MaxColor : Settings.MaxColor;

            Particles = new Particle[this.MaxParticles];
            Vertices = new ParticleVertex[this.MaxParticles * 4];

            GraphicsDevice = Game.GraphicsDevice;
            Effect = Content.Load<Effect>("Effects/Particle");
            Texture = Content.Load<Texture2D>(Settings.TextureName);
            VertexBuffer = new DynamicVertexBuffer(GraphicsDevice, ParticleVertex.VertexDeclaration, Vertices.Length, BufferUsage.WriteOnly);

            // Two triangles a quad
            short[] Indices = new short[this.MaxParticles * 6];
            // Particle i uses vertices 4i to 4i+3; for i = 2 the indices are 8, 9, 10, 8, 10, 11.
            // Sixteen-bit indices hold 4i+3 only while MaxParticles is at most 8192.
            for (int i = 0; i < this.MaxParticles; i++)
            {
                Indices[i * 6 + 0] = (short)(i * 4 + 0);
                Indices[i * 6 + 1] = (short)(i * 4 + 1);
                Indices[i * 6 + 2] = (short)(i * 4 + 2);
                Indices[i * 6 + 3] = (short)(i * 4 + 0);
                Indices[i * 6 + 4] = (short)(i * 4 + 2);
                Indices[i * 6 + 5] = (short)(i * 4 + 3);
            }
            IndexBuffer = new IndexBuffer(GraphicsDevice, IndexElementSize.SixteenBits, Indices.Length, BufferUsage.WriteOnly);
            IndexBuffer.SetData(Indices);
        }

        /// <summary>
        /// Adds a particle, unless the system is full.
        /// </summary>
        public void AddParticle(Vector3 Position, Vector3 Velocity)
        {
            // A full system drops the new particle; live ones are never replaced.
            if (ParticleCount >= MaxParticles)
                return;

            // Random direction, evenly over the sphere
            float Height = (float)Random.NextDouble() * 2 - 1;
            float Angle = (float)Random.NextDouble() * MathHelper.TwoPi;
            // Radius² + Height² = 1 keeps Direction at unit length; for example, Height 0.6 gives
            // Radius 0.8.
            float Radius = (float)Math.Sqrt(1 - Height * Height);
            Vector3 Direction = new Vector3(Radius * (float)Math.Cos(Angle), Radius * (float)Math.Sin(Angle), Height);

            // The post-increment writes into the first free slot, keeping live particles in slots
            // 0 to ParticleCount - 1.
            Particles[ParticleCount++] = new Particle()
            {
                Position = Position,
                Velocity = Velocity * Settings.EmitterVelocitySensitivity +
                    Direction * MathHelper.Lerp(Settings.MinRandomVelocity, Settings.MaxRandomVelocity, (float)Random.NextDouble()),
                Color = Color.Lerp(MinColor, MaxColor, (float)Random.NextDouble()),
                StartSize = MathHelper.Lerp(Settings.MinStartSize, Settings.MaxStartSize, (float)Random.NextDouble()),
                EndSize = MathHelper.Lerp(Settings.MinEndSize, Settings.MaxEndSize, (float)Random.NextDouble()),
            };
        }

        /// <summary>
        /// Ages the particles and retires those that have lived their duration.
        /// </summary>
        public void Update(GameTime GameTime)
        {
            float Elapsed = (float)GameTime.ElapsedGameTime.TotalSeconds;

            for (int i = 0; i < ParticleCount; )
            {
                // The age is added before the check. An expired slot is filled by the last live
                // particle and i is not advanced, so the moved particle is aged and checked in the
                // same pass. With three particles where slot 0 expires, particle 2 moves to slot 0
                // and the count drops to 2. Particle order is not preserved.
                if ((Particles[i].Age += Elapsed) >= Duration)
                    Particles[i] = Particles[--ParticleCount];
                else
                    i++;
            }
        }

        /// <summary>
        /// The matrices are used from the next Draw on; until then both are identity.
        /// </summary>
        public void SetCamera(Matrix View, Matrix Projection)
        {
            this.View = View;
            this.Projection = Projection;
        }

        public void Draw(GameTime GameTime)
        {
            // With no particles, nothing is uploaded and device states are left untouched.
            if (ParticleCount == 0)
                return;

            for (int i = 0; i < ParticleCount; i++)
            {
                // The velocity slows (or speeds) linearly towards EndVelocity over the particle's life
                float Age = Particles[i].Age;
                // Life rises from 0 at birth toward 1; Update removes a particle once Age reaches
                // Duration.
                float Life = Age / Duration;
                // The factor is the integral of a speed that changes linearly to EndVelocity times
                // the start speed. For example, with EndVelocity 0 and Age equal to Duration 2, it
                // is 2 - 2 * 1 / 2 = 1, half the constant-speed distance. Gravity adds the usual g
                // * t² / 2.
                Vector3 Position = Particles[i].Position +
                    Particles[i].Velocity * (Age + (Settings.EndVelocity - 1) * Age * Life / 2) +
                    Settings.Gravity * (Age * Age / 2);
                float Size = MathHelper.Lerp(Particles[i].StartSize, Particles[i].EndSize, Life);
                // Every channel, alpha included, is scaled toward zero, so a particle fades out as
                // it ages.
                Color Color = Particles[i].Color * (1 - Life);

                for (int j = 0; j < 4; j++)
                    Vertices[i * 4 + j] = new ParticleVertex() { Position = Position, Corner = Corners[j], Size = Size, Color = Color };
            }
            // Only the first ParticleCount * 4 vertices are uploaded. Discard lets the driver hand
            // over fresh memory instead of waiting for the previous draw.
            VertexBuffer.SetData(Vertices, 0, ParticleCount * 4, SetDataOptions.Discard);

            // Additive blending does not depend on draw order, so particles need no sorting.
            // DepthRead tests against the scene without writing depth, so particles never hide
            // each other. CullNone draws the quads whatever their winding.
            GraphicsDevice.BlendState = BlendState.Additive;
            GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;

            // These names must match the parameters of the Effects/Particle effect.
            Effect.Parameters["View"].SetValue(View);
            Effect.Parameters["Projection"].SetValue(Projection);
            Effect.Parameters["Texture"].SetValue(Texture);

            GraphicsDevice.SetVertexBuffer(VertexBuffer);
            GraphicsDevice.Indices = IndexBuffer;
            foreach (EffectPass Pass in Effect.CurrentTechnique.Passes)
            {
                Pass.Apply();
                // Draws two triangles per live particle, using the first ParticleCount * 6
                // indices.
                GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, ParticleCount * 2);
            }
        }

        /// <summary>
        /// Only the buffers this system created are disposed; the effect and texture belong to the
        /// ContentManager that loaded them.
        /// </summary>
        public void Dispose()
        {
            VertexBuffer.Dispose();
            IndexBuffer.Dispose();
        }
    }
}
