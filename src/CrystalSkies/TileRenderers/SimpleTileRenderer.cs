using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace CrystalSkies
{
    /// <summary>
    /// Extends TileRenderer to use TileInstanceVertex objects for instance data.
    /// Good for drawing standard objects using instancing.
    /// </summary>
    public class SimpleTileRenderer : TileRenderer<TileInstanceVertex>
    {
        /// <summary>
        /// Subclass constructors run after this one and replace TechniqueName.
        /// </summary>
        public SimpleTileRenderer(Model Model, string MeshName, Color DiffuseColor) :
            base(Model, MeshName, DiffuseColor)
        {
            // Default technique to render with
            TechniqueName = "Simple";
        }

        /// <summary>
        /// Only forwards to base. Subclasses bind their own parameters first, then call this.
        /// </summary>
        public override void Render()
        {
            base.Render ();
        }
    }
}
