/*
 * Instanced renderers for crystal-like tiles, plus the per-instance vertex structs they upload.
 * Each renderer's constructor sets TechniqueName. TileRenderer.Render resolves that name only on
 * its first call and then keeps the technique, so the name must be final before the first draw.
 * Each Render override binds its cubemaps and noise textures on the shared Effect, then calls the
 * base, which sets the camera parameters, applies each pass and draws NumberOfInstances copies of
 * the mesh. Each struct's VertexDeclaration describes stream 1, the instance buffer the base
 * creates from typeof(T), so its field order and byte offsets must agree.
 */
using System;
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
    /// Uses GemInstanceVertex for data and binds reflection/refraction textures
    /// </summary>
    public class GemTileRenderer : TileRenderer<GemTileInstanceVertex>
    {
        // Reflection cubemap
        public TextureCube ReflectionTexture;

        // Refraction cubemap
        public TextureCube RefractionTexture;

        // Refraction perturbation texture
        public Texture2D NoiseTexture;

        /// <summary>
        /// Neither this constructor nor the base one assigns Effect, so it has to be set before
        /// Render is first called. The diffuse color is fixed to white.
        /// </summary>
        public GemTileRenderer(Model Model, string MeshName, TextureCube ReflectionTexture,
            TextureCube RefractionTexture, Texture2D NoiseTexture) :
            base(Model, MeshName, Color.White)
        {
            // Base Render reads this only while Technique is still null, so changing it after the
            // first draw has no effect.
            TechniqueName = "Gem";
            this.ReflectionTexture = ReflectionTexture;
            this.RefractionTexture = RefractionTexture;
            this.NoiseTexture = NoiseTexture;
        }

        /// <summary>
        /// The textures are set before base.Render because the base applies each pass, which
        /// commits the parameters, before it draws.
        /// </summary>
        public override void Render()
        {
            Effect.Parameters["ReflectionMap"].SetValue(ReflectionTexture);
            Effect.Parameters["RefractionMap"].SetValue(RefractionTexture);
            Effect.Parameters["RefractionNoiseMap"].SetValue(NoiseTexture);
            base.Render();
        }
    }

    /// <summary>
    /// Non-transparent Gem renderer
    /// </summary>
    public class SolidGemTileRenderer : GemTileRenderer
    {
        public SolidGemTileRenderer(Model Model, string MeshName, TextureCube ReflectionTexture,
            TextureCube RefractionTexture, Texture2D NoiseTexture) :
            base(Model, MeshName, ReflectionTexture, RefractionTexture, NoiseTexture)
        {
            // This runs after the GemTileRenderer constructor has set "Gem", so this value
            // replaces it.
            TechniqueName = "SolidGem";
        }
    }

    /// <summary>
    /// Exploding crystal renderer
    /// </summary>
    public class ExplodingCrystalTileRenderer : TileRenderer<ExplodingCrystalTileInstanceVertex>
    {
        // Reflection cubemap
        public TextureCube ReflectionTexture;

        // Refraction cubemap
        public TextureCube RefractionTexture;

        // Refraction perturbation texture
        public Texture2D NoiseTexture;

        // Low resolution noise texture used for noise deform
        public Texture2D SimpleNoiseTexture;

        public ExplodingCrystalTileRenderer(Model Model, string MeshName, TextureCube ReflectionTexture,
            TextureCube RefractionTexture, Texture2D NoiseTexture, Texture2D SimpleNoiseTexture) :
            base(Model, MeshName, Color.White)
        {
            TechniqueName = "ExplodingCrystal";
            this.ReflectionTexture = ReflectionTexture;
            this.RefractionTexture = RefractionTexture;
            this.NoiseTexture = NoiseTexture;
            this.SimpleNoiseTexture = SimpleNoiseTexture;
        }

        public override void Render()
        {
            Effect.Parameters["ReflectionMap"].SetValue(ReflectionTexture);
            Effect.Parameters["RefractionMap"].SetValue(RefractionTexture);
            Effect.Parameters["RefractionNoiseMap"].SetValue(NoiseTexture);
            // SimpleNoiseTexture goes to NoiseMap, while NoiseTexture feeds RefractionNoiseMap as
            // it does in the gem renderer.
            Effect.Parameters["NoiseMap"].SetValue(SimpleNoiseTexture);
            base.Render();
        }
    }

    /// <summary>
    /// Gem tile instance vertex
    /// PositionRotation = World offset
    /// Color = 'Color'
    /// </summary>
    public struct GemTileInstanceVertex : IVertexType
    {
        /// <summary>
        /// A Vector3 takes 12 bytes, so Color starts at byte 12, matching the second element's
        /// offset, and each instance is 24 bytes.
        /// </summary>
        public Vector3 PositionRotation;
        public Vector3 Color;

        public GemTileInstanceVertex(Vector3 PositionRotation, Color Color)
        {
            this.PositionRotation = PositionRotation;
            // ToVector3 maps each 0–255 channel to 0–1, so a channel of 255 becomes 1.0.
            this.Color = Color.ToVector3();
        }

        /// <summary>
        /// Offsets 0 and 12 follow the field order; reordering or resizing the fields without
        /// changing these would make the shader read the wrong bytes.
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(new VertexElement[]
        {
            // Stream 1 - Instance data
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 1),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Color, 0),
        });

        /// <summary>
        /// This explicit implementation returns the shared static declaration, which is what a
        /// buffer created from typeof(T) picks up.
        /// </summary>
        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }
    }

    /// <summary>
    /// ExplodingCrystalTile instance vertex
    /// PositionRotation = World offset
    /// Color = 'Color'
    /// Time = 'Time'
    /// </summary>
    public struct ExplodingCrystalTileInstanceVertex : IVertexType
    {
        public Vector3 PositionRotation;
        public Vector3 Color;
        /// <summary>
        /// Time sits at byte 24, after two Vector3 fields, and is read through Color usage index 1,
        /// making each instance 28 bytes.
        /// </summary>
        public float Time;

        public ExplodingCrystalTileInstanceVertex(Vector3 PositionRotation, Color Color, float Time)
        {
            this.PositionRotation = PositionRotation;
            this.Color = Color.ToVector3();
            this.Time = Time;
        }

        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(new VertexElement[]
        {
            // Stream 1 - Instance data
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 1),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Color, 0),
            new VertexElement(24, VertexElementFormat.Single, VertexElementUsage.Color, 1),
        });

        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }
    }

    /// <summary>
    /// Tile instance vertex
    /// Position.xyz = World offset
    /// Position.w = Scale
    /// </summary>
    public struct TileInstanceVertex : IVertexType
    {
        /// <summary>
        /// Packs the offset and the scale into one 16-byte Vector4, read as texture coordinate 1.
        /// </summary>
        public Vector4 PositionRotationScale;

        // This data must match the VertexDeclaration below.
        // Field packing is important. Currently this fits 16 bytes of data.
        public TileInstanceVertex(Vector3 PositionRotation, float Scale = 1)
        {
            // Scale defaults to 1, so new TileInstanceVertex(p) yields (p.X, p.Y, p.Z, 1).
            this.PositionRotationScale = new Vector4(PositionRotation, Scale);
        }

        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(new VertexElement[]
        {
            // Stream 1 - Instance data
            new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 1),
        });

        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }
    }
}
