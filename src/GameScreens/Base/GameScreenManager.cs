#region Using Statements
using System;
#endregion

namespace CrystalSkies
{
    /// <summary>
    /// Runs the current screen and moves from one screen to the next: the old one
    /// transitions out, then the new one transitions in and becomes active.
    /// </summary>
    public class GameScreenManager
    {
        Game Game;
        GameScreen Current, Next;
        bool Replaced;

        public GameScreenManager(Game Game)
        {
            this.Game = Game;
        }

        public GameScreen GameScreen
        {
            get { return Current; }
            set
            {
                value.Game = Game;
                Next = value;
                if (Current != null && Current.State != GameScreenState.TransitionOut)
                {
                    Current.State = GameScreenState.TransitionOut;
                    Current.Percent = 0;
                    Replaced = true;
                }
            }
        }

        public void Update()
        {
            if (Current == null)
            {
                if (Next == null)
                    return;
                Current = Next;
                Next = null;
                Current.State = GameScreenState.TransitionIn;
                Current.Percent = 0;
            }

            Replaced = false;
            Current.Update();

            // A screen replaced during its update starts transitioning out with the next one
            if (Replaced)
                return;

            if (Current.State == GameScreenState.TransitionIn)
            {
                if (Current.Percent == 1)
                    Current.State = GameScreenState.Active;
                else
                    Current.Percent = Math.Min(Current.Percent + Game.TimeElapsed / Current.TransitionInTime, 1);
            }
            else if (Current.State == GameScreenState.TransitionOut)
            {
                if (Current.Percent == 1)
                {
                    // The next screen starts at once, so it is updated before it is drawn
                    Current = null;
                    Update();
                }
                else
                    Current.Percent = Math.Min(Current.Percent + Game.TimeElapsed / Current.TransitionOutTime, 1);
            }
        }

        public void Draw()
        {
            if (Current != null)
                Current.Draw();
        }
    }
}
