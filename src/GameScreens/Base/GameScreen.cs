#region Using Statements
using Microsoft.Xna.Framework;
#endregion

namespace CrystalSkies
{
	/// <summary>
	/// Base class for a game's current phase, containing update and draw functions.
	/// </summary>
	public abstract class GameScreen
	{
		public Game Game;
		public GameScreenState State;
		public float Percent;

		public abstract float TransitionInTime
		{
			get;
		}

		public abstract float TransitionOutTime
		{
			get;
		}

		public abstract void Update();

		public abstract void Draw();
	}

	/// <summary>
	/// Blank placeholder screen.
	/// </summary>
	public class BlankScreen : GameScreen
	{
		public override float TransitionInTime
		{
			get { return 0.5f; }
		}

		public override float TransitionOutTime
		{
			get { return 0.1f; }
		}

		public override void Update()
		{
			if (State == GameScreenState.Active)
				Game.GameScreens.GameScreen = new TitleScreen();
		}

		public override void Draw()
		{
			Game.DrawFade(1);
		}
	}
}
