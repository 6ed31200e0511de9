/*
 * Shows the story intro: a block of story text beside a picture, with a pulsing "Press (A) to
 * continue..." prompt under it. Update starts the intro music on the first frame of the fade-in
 * and fades the song out on the first frame of the fade-out. While the screen is active, Space or
 * the claimed pad's A or X button replaces the game state with a fresh one and switches to a new
 * PlayScreen. Load must run before Draw, and so must TitleScreen.Load, because the prompt uses
 * TitleScreen's static font and button texture.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
#endregion

namespace CrystalSkies
{
	public class IntroScreen : GameScreen
	{
		static Texture2D Intro;
		static SpriteFont StoryFont;

		public override float TransitionInTime
		{
			get { return 0.5f; }
		}

		public override float TransitionOutTime
		{
			get { return 1f; }
		}

		public override void Update()
		{
			if (State == GameScreenState.TransitionIn && Percent == 0)
			{
				AudioSystem.StartPlayingEffectsAgain();
				AudioSystem.PlaySong("IntroMusic", 1, 1, true, true);
			}
			if (State == GameScreenState.TransitionOut && Percent == 0)
			{
				AudioSystem.StopPlayingSong(0.9f);
			}

			if (State == GameScreenState.Active)
			{
				// This reads Game.PlayerIndex.Value, so it relies on a player already being
				// claimed; the title screen only offers New Game once one is.
				if (Keyboard.GetState().IsKeyDown(Keys.Space) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.A) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.X))
				{
                    Game.GameState = new GameState();
					Game.GameScreens.GameScreen = new PlayScreen(false);
				}
			}
		}

		public override void Draw()
		{
			Game.GraphicsDevice.Clear(Color.Black);
			Game.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

			// Centers the text column and the picture together in the 1280x720 area, with 475
			// pixels reserved for the text. Texture sizes are ints, so this uses integer division:
			// a 400-pixel-wide picture gives (1280 - 400 - 475) / 2 = 202.
			Vector2 IntroPosition = new Vector2((1280 - Intro.Width - 475) / 2, (720 - Intro.Height) / 2);
			Game.SpriteBatch.DrawString(StoryFont, @"""Well, that's it for Bubbles,""
said the boy's mother.  Bubbles,
like many a fish before him, had
come to a sticky end and was cast
spiraling down the toilet's cosmic
vortex.

When he awoke, Bubbles found
himself trapped between worlds:
neither truly alive nor truly dead.
All he can do now is trudge
onward, jumping from one swirling
vortex to another, every day
praying that the next toilet will
be the one that sends him home."
				, IntroPosition + new Vector2(0, -15), Color.White);

			// The picture sits to the right of the text column and is drawn at 1.2x its texture
			// size.
			Game.SpriteBatch.Draw(Intro, IntroPosition + new Vector2(475, -45), null, Color.White, 0, Vector2.Zero, 1.2f, SpriteEffects.None, 0);

            float PressWidth = TitleScreen.PressButtonFont.MeasureString("Press ").X;
            float ButtonSize = 40;
            float ContinueWidth = TitleScreen.PressButtonFont.MeasureString(" to continue...").X;
            // Centers "Press", a 40-pixel button icon and " to continue..." as one row, 50 pixels
            // below the picture's unscaled bottom edge.
            Vector2 offset = new Vector2((1280 - PressWidth - ButtonSize - ContinueWidth) / 2, IntroPosition.Y + Intro.Height + 50);

            // The text brightness swings between 0.8 and 1.0 of white on a sine wave with a
            // 0.8-second period.
            Color c = Color.White * ((float)Math.Sin(Game.TotalTime / 0.4f * Math.PI) * 0.1f + 0.9f);
            Game.SpriteBatch.DrawString(TitleScreen.PressButtonFont, "Press", offset, c);
            Game.SpriteBatch.Draw(TitleScreen.ButtonA, new Rectangle((int)(offset.X + PressWidth), (int)(offset.Y - 5), (int)ButtonSize, (int)ButtonSize), Color.White);
            Game.SpriteBatch.DrawString(TitleScreen.PressButtonFont, " to continue...", offset + new Vector2(PressWidth + ButtonSize, 0), c);

			Game.SpriteBatch.End();

			// The fade amount goes from 1 to 0 while fading in and from 0 to 1 while fading out,
			// using the transition's Percent.
			if (State == GameScreenState.TransitionIn)
				Game.DrawFade(1 - Percent);
			else if (State == GameScreenState.TransitionOut)
				Game.DrawFade(Percent);
		}

		public static void Load(Game Game)
		{
			Intro = Game.Content.Load<Texture2D>("Images/fishstory");
			StoryFont = Game.Content.Load<SpriteFont>("Fonts/StoryFont");
			// Widens the gap between story lines by 4 pixels.
			StoryFont.LineSpacing += 4;
		}
	}
}
