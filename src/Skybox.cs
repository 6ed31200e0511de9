/*
 * Draws a cube model around the camera, textured with a cube map through a custom effect and
 * tinted by Tint. The cube texture comes from the skybox's own ContentManager, so Unload frees
 * only that texture; the model and effect come from the game's shared content. Callers set View,
 * Projection, CameraPosition and Tint before calling Draw. Draw turns depth testing off while
 * drawing and then sets the default depth state.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
#endregion

namespace CrystalSkies
{
	/// <summary>
	/// Skybox eye candy.
	/// </summary>
    public class Skybox
    {
        /// <summary>
        /// This private content manager holds only this skybox's cube texture.
        /// </summary>
        ContentManager Content;

        Model skyBox;
        TextureCube skyBoxTexture;
        Effect skyBoxEffect;

        public Matrix View;
        public Matrix Projection;
        public Vector3 CameraPosition;

        public Color Tint;

        /// <summary>
        /// The cube model is scaled by this factor.
        /// </summary>
        float size = 50.0f;

        /// <summary>
        /// Once this is false, Draw returns without drawing anything.
        /// </summary>
        bool Loaded = true;

		/// <summary>
		/// Construct a new skybox.
		/// </summary>
		/// <param name="Name">Skybox texture in Content/Skyboxes.</param>
		/// <param name="Game">Current Game instance.</param>
        public Skybox(string Name, Game Game)
        {
            Content = new ContentManager(Game.Services, "Content");

            skyBoxTexture = Content.Load<TextureCube>("Skyboxes/" + Name);
            // The model and effect load through the game's content manager, so Unload does not
            // free them.
            skyBox = Game.Content.Load<Model>("Skyboxes/Cube");
            skyBoxEffect = Game.Content.Load<Effect>("Effects/Skybox");
        }

        public void Unload()
        {
            Content.Unload();
            Loaded = false;
        }

        public void Draw()
        {
            if (!Loaded)
                return;

            // With depth off, the box neither tests nor writes depth, so anything drawn afterwards
            // appears in front of it.
            skyBoxEffect.GraphicsDevice.DepthStencilState = DepthStencilState.None;

			foreach (EffectPass CurPass in skyBoxEffect.CurrentTechnique.Passes)
			{
				foreach (ModelMesh mesh in skyBox.Meshes)
				{
					foreach (ModelMeshPart meshPart in mesh.MeshParts)
					{
						meshPart.Effect = skyBoxEffect;
						// Scales the cube, then moves it to the camera position, so the box stays
						// centered on the viewer however the camera moves.
						meshPart.Effect.Parameters["World"].SetValue(Matrix.CreateScale(size) * Matrix.CreateTranslation(CameraPosition));
						meshPart.Effect.Parameters["View"].SetValue(View);
						meshPart.Effect.Parameters["Projection"].SetValue(Projection);
						meshPart.Effect.Parameters["SkyBoxTexture"].SetValue(skyBoxTexture);
                        meshPart.Effect.Parameters["CameraPosition"].SetValue(CameraPosition);
                        meshPart.Effect.Parameters["TintColor"].SetValue(Tint.ToVector3());
					}

					mesh.Draw();
				}
			}

            // This sets the default depth state rather than restoring whatever state was set
            // before Draw.
            skyBoxEffect.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }
    }
}
