using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace CrystalSkies
{
    /// <summary>
    /// Simple renderer which requires a texture
    /// </summary>
    public class TexturedTileRenderer : SimpleTileRenderer
    {
        // The diffuse map to render with
        public Texture2D Texture;

        /// <summary>
        /// The base constructor sets "Simple" first; this constructor then replaces it with
        /// "Textured".
        /// </summary>
        public TexturedTileRenderer(Model Model, string MeshName, Color DiffuseColor, Texture2D Texture) :
            base(Model, MeshName, DiffuseColor)
        {
            // Set the default technique
            TechniqueName = "Textured";
            this.Texture = Texture;
        }

        /// <summary>
        /// The diffuse map must be bound before base.Render issues the draw, or the draw would not
        /// use this renderer's Texture.
        /// </summary>
        public override void Render()
        {
            // Bind the diffuse map
            Effect.Parameters["DiffuseMap"].SetValue(Texture);

            // Render
            base.Render ();
        }
    }
}
