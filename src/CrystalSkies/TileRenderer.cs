using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace CrystalSkies
{
    /// <summary>
    /// A renderer that uses instancing to display many tiles of the same type.
    /// </summary>
    public abstract class TileRendererBase
    {
        // The maximum number of tiles that we can draw with one instanced batch
        public const int MaxInstances = 200;

        // Reference to the game state
        public PlayScreen PlayScreen;

        // The vertex buffer for the mesh.
        public VertexBuffer MeshVB;

        // The vertex buffer for the instance data
        public VertexBuffer InstanceVB;

        // The index buffer for the mesh.
        public IndexBuffer MeshIB;

        // The effect to render with
        public Effect Effect;

        // The technique to render with
        public EffectTechnique Technique;

        // The name of the technique in this effect
        public string TechniqueName;

        // First index in the mesh
        public int FirstIndex;

        // Number of primitives in the mesh
        public int PrimitiveCount;

        // First vertex in the mesh
        public int VertexOffset;

        // Number of vertices in the mesh
        public int VertexCount;

        // The number of instances we're going to draw this frame
        public int NumberOfInstances;

        /// <summary>
        /// Called once a frame, this method will copy the current list of draws
        /// into the mesh and prepare to draw.
        /// </summary>
        public abstract void Update();

        /// <summary>
        /// Renders the instances out via instancing.
        /// </summary>
        public abstract void Render();

        /// <summary>
        /// Clears all of the instances from the renderer
        /// </summary>
        public void Clear()
        {
            // Only the count is reset. Old entries stay in Instances, but Update and Render read
            // just the first NumberOfInstances, so later Adds overwrite them.
            NumberOfInstances = 0;
        }
    }

    /// <summary>
    /// A tile renderer using a specified type for instance data.
    /// </summary>
    public abstract class TileRenderer<T> : TileRendererBase where T : struct
    {
        // The current world transform that will be used when the instances are rendered.
        // This data is NOT instanced. You can set it anywhere from the tile's Position() method
        // because there is only one per batch.
        public Matrix World;

        // The Instance data, which is generic.
        public T[] Instances = new T[MaxInstances];

        // The diffuse color this tile will be drawn with
        public Vector4 DiffuseColor = Vector4.One;

        /// <summary>
        /// Only the mesh's first part is used; any other parts of the named mesh are never drawn.
        /// </summary>
        public TileRenderer(Model Model, string MeshName, Color DiffuseColor)
        {
            // Color's bytes are scaled to 0..1, e.g. (255, 128, 0, 255) becomes about (1, 0.502,
            // 0, 1).
            this.DiffuseColor = DiffuseColor.ToVector4();

            // Find the mesh from the model
            int NumberOfBones = Model.Bones.Count;
            Matrix[] BoneTransforms = new Matrix[NumberOfBones];
            Model.CopyAbsoluteBoneTransformsTo(BoneTransforms);
            ModelMesh Mesh = Model.Meshes[MeshName];

            // Pull the vertex, index buffers, and other fields from the single mesh part.
            ModelMeshPart MeshPart = Mesh.MeshParts[0];
            // These are references to the model's own buffers, so the model must stay loaded for
            // as long as this renderer draws.
            MeshVB = MeshPart.VertexBuffer;
            MeshIB = MeshPart.IndexBuffer;
            FirstIndex = MeshPart.StartIndex;
            PrimitiveCount = MeshPart.PrimitiveCount;
            VertexOffset = MeshPart.VertexOffset;
            VertexCount = MeshPart.NumVertices;

            // Create the dynamic instance vertex buffer.
            InstanceVB = new VertexBuffer(MeshPart.Effect.GraphicsDevice, typeof(T), MaxInstances, BufferUsage.WriteOnly);
        }

        /// <summary>
        /// Adds an instance to the renderer
        /// </summary>
        public void Add(T Instance)
        {
            // Only add if we haven't reached the max instances. The user should check the NumberOfInstances prop
            // to see if they are nearing the cap before attempting to add more right away. In some cases there may
            // not be anything we can really do without using a new batch.
            if (NumberOfInstances < MaxInstances)
            {
                // Store the instance data in the array
                Instances[NumberOfInstances++] = Instance;
            }
        }

        /// <summary>
        /// Must run after this frame's Adds and before Render. Otherwise the GPU draws whatever the
        /// instance buffer held last. With no instances, the buffer is left as it was.
        /// </summary>
        public override void Update()
        {
            // If there are instances, copy the instance data to the vertex buffer
            if (NumberOfInstances == 0) return;

            // Update the vertex buffer with the instance data
            InstanceVB.SetData(Instances, 0, NumberOfInstances);
        }

        /// <summary>
        /// The technique is looked up by name once and then cached. Changing TechniqueName later
        /// has no effect unless Technique is set back to null. Effect, TechniqueName and PlayScreen
        /// must be set before the first call.
        /// </summary>
        public override void Render()
        {
            // We'll render the currently bound technique
            if (Technique == null) Technique = Effect.Techniques[TechniqueName];

            // If there's no instances, exit.
            if (NumberOfInstances == 0) return;

            // Set the World/View/Projection parameters
            Effect.Parameters["World"].SetValue(World);
            // The effect must declare all five parameters under exactly these names.
            Effect.Parameters["View"].SetValue(PlayScreen.View);
            Effect.Parameters["Projection"].SetValue(PlayScreen.Projection);
            Effect.Parameters["CameraPosition"].SetValue(PlayScreen.CameraPosition);
            Effect.Parameters["DiffuseColor"].SetValue(DiffuseColor);

            // Iterate the active technique
            Effect.CurrentTechnique = Technique;
            foreach (EffectPass Pass in Technique.Passes)
            {
                // Stream 1 steps once per instance (frequency 1) while stream 0 steps per vertex.
                // Both are rebound on every pass because the end of each pass unbinds them.
                PlayScreen.Game.GraphicsDevice.SetVertexBuffers(new VertexBufferBinding(MeshVB),
                    new VertexBufferBinding(InstanceVB, 0, 1));
                PlayScreen.Game.GraphicsDevice.Indices = MeshIB;

                // Setup the vertex declaration to point at the model vertices
                // The mesh vertices are clamped to stream index 0
                // Then the instance vertex buffer is attached to index 1
                // The instance buffer is described in the vertex declaration as
                // perinstance data by inclding a InstanceFrequency(int) call.
                Pass.Apply();
                
                // See the effect file for why we do this
                if (Pass.Name != "NoDraw")
                {
                    // One call draws every instance. For example, a 12-triangle mesh with 120
                    // instances gives 1440 triangles.
                    PlayScreen.Game.GraphicsDevice.DrawInstancedPrimitives(PrimitiveType.TriangleList,
                        VertexOffset, 0, VertexCount, FirstIndex, PrimitiveCount, NumberOfInstances);
                }

                // Unbinding leaves no instance stream on the device for other drawing later in the
                // frame.
                PlayScreen.Game.GraphicsDevice.SetVertexBuffers(null);
                PlayScreen.Game.GraphicsDevice.Indices = null;
            }
        }
    }
}
