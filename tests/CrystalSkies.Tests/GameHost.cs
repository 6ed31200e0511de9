#region Using Statements
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;
using Xunit.Abstractions;
#endregion

// Collections run one after another; the one that exits the game runs last
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("CrystalSkies.Tests.ExitLastOrderer", "CrystalSkies.Tests")]

namespace CrystalSkies.Tests
{
    /// <summary>
    /// Runs the one game of the test run on its own thread, as Program starts it, and lets
    /// tests act on it between frames and press keys through SDL's event queue.
    /// </summary>
    public static class GameHost
    {
        /// <summary>
        /// The process id in the name keeps separate test processes from sharing one save folder.
        /// </summary>
        public static readonly string SaveFolder = Path.Combine(Path.GetTempPath(), "CrystalSkiesTests" + Environment.ProcessId);
        public static readonly List<string> ScreenLog = new List<string>();

        // Called on the game thread every frame, before the tests' step
        public static Action<Game> EachFrame;

        static Game Game;
        static Thread Thread;
        static Func<Game, bool> Step;
        static Exception StepFailure;
        static readonly ManualResetEventSlim StepDone = new ManualResetEventSlim();
        static readonly object Lock = new object();

        public static bool HasExited
        {
            // False before Start. True once the game thread has left Run and disposed the game,
            // after which no step can run.
            get { return Thread != null && !Thread.IsAlive; }
        }

        /// <summary>
        /// Starts the game once and waits for its first frame (saves go to a folder of the test run's own).
        /// </summary>
        public static void Start()
        {
            // The lock keeps concurrent callers from starting two games. A game that has exited is
            // never started again.
            lock (Lock)
            {
                if (Thread != null)
                    return;
                // Set before the game thread starts, so the variable is already in the environment
                // on the game's first frame.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", SaveFolder);
                ManualResetEventSlim Started = new ManualResetEventSlim();
                // The game is created and run on this thread. Started is set before Run, so Game
                // is assigned by the time Start goes on.
                Thread = new Thread(() =>
                {
                    using (Game = new Game())
                    {
                        Game.Components.Add(new Driver(Game));
                        Started.Set();
                        Game.Run();
                    }
                });
                // A background thread doesn't keep the test process alive if the run ends with the
                // game still open.
                Thread.IsBackground = true;
                Thread.Start();
                Started.Wait();

                // Content is loaded before the first frame
                Run(Game => true);
            }
        }

        /// <summary>
        /// Calls Condition on the game thread once a frame until it holds; fails after Seconds of game time.
        /// </summary>
        public static void Until(Func<Game, bool> Condition, double Seconds = 10, string What = null)
        {
            Start();
            // The deadline counts game time from the first frame the condition is checked. For
            // example, Seconds 10 first checked at TotalTime 3.2 fails after 13.2.
            double Deadline = -1;
            Run(Game =>
            {
                if (Deadline < 0)
                    Deadline = Game.TotalTime + Seconds;
                if (Condition(Game))
                    return true;
                if (Game.TotalTime > Deadline)
                    throw new TimeoutException("Waited " + Seconds + " s for " + (What ?? "a condition") + "; screen: " + Game.GameScreens.GameScreen);
                return false;
            });
        }

        /// <summary>
        /// Runs Action on the game thread at the next frame.
        /// </summary>
        public static void Do(Action<Game> Action)
        {
            Start();
            Run(Game => { Action(Game); return true; });
        }

        public static T Get<T>(Func<Game, T> Function)
        {
            T Value = default(T);
            Do(Game => Value = Function(Game));
            return Value;
        }

        public static void Wait(double Seconds)
        {
            // End is fixed on the first frame. Wait(2) starting at TotalTime 5 returns on the
            // first frame at or past 7; the extra 5 s is slack for the timeout.
            double End = -1;
            Until(Game => (End < 0 ? End = Game.TotalTime + Seconds : End) <= Game.TotalTime, Seconds + 5);
        }

        public static void Frames(int Count)
        {
            // Count is captured and decremented each frame: 4, 3, 2, 1, then true at 0. Frames(4)
            // therefore returns on the fifth frame its step runs.
            Until(Game => Count-- <= 0, 60);
        }

        /// <summary>
        /// Presses and releases a key as a player would.
        /// </summary>
        public static void Press(Keys Key)
        {
            // The frames after each change let the game see the key both down and up, so
            // edge-detected input registers one press.
            Hold(Key);
            Frames(4);
            Release(Key);
            Frames(4);
        }

        /// <summary>
        /// Holds a key down and waits until the game sees it held.
        /// </summary>
        public static void Hold(Keys Key)
        {
            // Hold pushes type 0x300 with State 1, and Release pushes 0x301 with State 0.
            Do(Game => PushKey(0x300, Key));
            Until(Game => Keyboard.GetState().IsKeyDown(Key), 5, Key + " to be seen held");
        }

        /// <summary>
        /// Lets a key go and waits until the game sees it released.
        /// </summary>
        public static void Release(Keys Key)
        {
            Do(Game => PushKey(0x301, Key));
            Until(Game => Keyboard.GetState().IsKeyUp(Key), 5, Key + " to be seen released");
        }

        /// <summary>
        /// Sets the screen and waits until it is active.
        /// </summary>
        public static T Show<T>(Func<Game, T> Screen) where T : GameScreen
        {
            T Shown = null;
            Do(Game => Game.GameScreens.GameScreen = Shown = Screen(Game));
            // Waits for the screen to be both current and Active, not just assigned, so any
            // transition in has finished.
            Until(Game => Game.GameScreens.GameScreen == Shown && Shown.State == GameScreenState.Active, 15, typeof(T).Name);
            return Shown;
        }

        public static void Exit()
        {
            Do(Game => Game.Exit());
            // Gives up after 10 s even if the game is still running; HasExited tells which
            // happened.
            Thread.Join(10000);
        }

        static void Run(Func<Game, bool> NewStep)
        {
            if (HasExited)
                throw new InvalidOperationException("The game has exited.");
            // The failure and the signal are reset before Step is published, because the game
            // thread may run the new step as soon as it is assigned.
            StepFailure = null;
            StepDone.Reset();
            Step = NewStep;
            // Polls so that a game which closes mid-step makes this throw instead of waiting
            // forever.
            while (!StepDone.Wait(100))
                if (HasExited)
                    throw new InvalidOperationException("The game exited.");
            if (StepFailure != null)
                throw new Exception("On the game thread: " + StepFailure.Message, StepFailure);
        }

        /// <summary>
        /// Runs the tests' steps between frames and keeps a log of the screens' states.
        /// </summary>
        class Driver : GameComponent
        {
            string LastEntry;

            public Driver(Game Game) : base(Game)
            {
            }

            public override void Update(GameTime GameTime)
            {
                GameScreen Screen = ((Game)base.Game).GameScreens.GameScreen;
                // A percent is added only at 0 or 1, so a transition in progress logs one entry
                // rather than one per frame, e.g. "TitleScreen Active 1".
                string Entry = Screen == null ? null : Screen.GetType().Name + " " + Screen.State + (Screen.Percent == 0 ? " 0" : Screen.Percent == 1 ? " 1" : "");
                if (Entry != LastEntry)
                    lock (ScreenLog)
                        ScreenLog.Add(LastEntry = Entry);

                // Copied to a local so a test clearing the hook between the check and the call
                // cannot cause a null call.
                Action<Game> Hook = EachFrame;
                if (Hook != null)
                    Hook((Game)base.Game);

                Func<Game, bool> Current = Step;
                if (Current == null)
                    return;
                try
                {
                    // A step returning false is run again next frame. A thrown exception ends the
                    // step and is rethrown by Run on the test thread.
                    if (!Current((Game)base.Game))
                        return;
                }
                catch (Exception Exception)
                {
                    StepFailure = Exception;
                }
                // Cleared before the signal, so the next step that Run publishes cannot be wiped
                // out afterwards.
                Step = null;
                StepDone.Set();
            }
        }

        // SDL's keyboard event, padded to the size of SDL_Event
        [StructLayout(LayoutKind.Sequential, Size = 56)]
        struct KeyboardEvent
        {
            /// <summary>
            /// Field order and widths must match SDL's keyboard event exactly, because SDL copies
            /// the whole 56 bytes.
            /// </summary>
            public uint Type;
            public uint Timestamp;
            public uint WindowID;
            public byte State;
            public byte Repeat;
            public byte Padding2;
            public byte Padding3;
            public int Scancode;
            public int Sym;
            public ushort Mod;
        }

        /// <summary>
        /// Loaded by this Linux file name, so the key helpers work only where that library can be
        /// found.
        /// </summary>
        [DllImport("libSDL2-2.0.so.0")]
        static extern int SDL_PushEvent(ref KeyboardEvent Event);

        static void PushKey(uint Type, Keys Key)
        {
            int Sym;
            switch (Key)
            {
                case Keys.Up: Sym = 0x40000052; break;
                case Keys.Down: Sym = 0x40000051; break;
                case Keys.Left: Sym = 0x40000050; break;
                case Keys.Right: Sym = 0x4000004F; break;
                case Keys.Enter: Sym = 13; break;
                case Keys.Escape: Sym = 27; break;
                default: Sym = (int)Key; break;
            }
            KeyboardEvent Event = new KeyboardEvent() { Type = Type, State = (byte)(Type == 0x300 ? 1 : 0), Sym = Sym };
            // Any result other than 1 means the event was not queued.
            if (SDL_PushEvent(ref Event) != 1)
                throw new InvalidOperationException("SDL did not take the key event.");
        }
    }

    /// <summary>
    /// Runs the collection named "Exit" after all others.
    /// </summary>
    public class ExitLastOrderer : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> TestCollections)
        {
            List<ITestCollection> Ordered = new List<ITestCollection>(TestCollections);
            // false sorts before true, so "Exit" goes last. List.Sort is unstable, so the other
            // collections may change order among themselves.
            Ordered.Sort((A, B) => (A.DisplayName == "Exit").CompareTo(B.DisplayName == "Exit"));
            return Ordered;
        }
    }
}
