/*
 * Runs one playable level from loading to the bonus tally. A static Load call must run first: it
 * fills the shared textures, colour tables, particle systems, tile renderers and the LevelInfos
 * table. On its first Update, each instance builds a Level from LevelInfos or from a SavedLevel
 * and turns the tile map into static Farseer bodies. It then spawns the Player and the skybox.
 * After that, each Update rotates gravity, steps physics, advances tile timers through the pooled
 * ActiveTiles lists, refills the renderers with the tiles inside the camera frustum, and handles
 * the pause menu and continue input. Draw renders the scene, then the HUD, hints, end-of-level
 * tally and menu; GetSavedLevel snapshots state through the same tile walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace CrystalSkies
{
  /// <summary>
  /// Screen for one level attempt; it owns the level, the physics world and the player. Its static
  /// fields are shared by all instances and are filled by Load, which must have run before Update
  /// or Draw touch TileEffect or the renderers.
  /// </summary>
  public class PlayScreen : GameScreen
  {
    /// <summary>
    /// Points per whole second left under par, added when the transition out completes after a
    /// finished level. Example: par 120 and time 95.7 give (int)95, so 25 seconds times 50 is 1250.
    /// </summary>
    private const int TimeBonusMultiplier = 50;
    /// <summary>
    /// Points per remaining hit point at the end of a level; 3 hit points give 1500.
    /// </summary>
    private const int HitPointBonusMultiplier = 500;
    /// <summary>
    /// Points per coin collected beyond Level.CoinsNeeded; 70 coins against 60 needed give 10 × 75
    /// = 750.
    /// </summary>
    private const int CoinBonusMultiplier = 75;
    /// <summary>
    /// Pixel height of one pause-menu row; the visible rows are centred in 720 pixels, so 4 rows
    /// start at (720 - 240) / 2 = 240.
    /// </summary>
    private const int MenuItemHeight = 60;

    /// <summary>
    /// Update and Draw test Percent for exactly 0 and 1 within these one-second transitions to
    /// start and stop audio, unload, and fade.
    /// </summary>
    public override float TransitionInTime { get { return 1.0f; } }
    public override float TransitionOutTime { get { return 1.0f; } }

    /// <summary>
    /// Four lock-and-key textures, loaded in Load in the same index order as KeyIcons, LockKeys and
    /// Locks. Keys index them by tile ID minus 2 and locks by tile ID minus 95.
    /// </summary>
    private static Microsoft.Xna.Framework.Graphics.Texture2D[] LockNKeyTextures = new Microsoft.Xna.Framework.Graphics.Texture2D[4];
    private static Microsoft.Xna.Framework.Graphics.Texture2D[] KeyIcons = new Microsoft.Xna.Framework.Graphics.Texture2D[4];
    private static Microsoft.Xna.Framework.Graphics.Model AllTilesModel;
    private static Microsoft.Xna.Framework.Graphics.Texture2D EmptyKeyIcon, HeartIcon, CoinIcon;
    /// <summary>
    /// Shared GUI textures, public and static, assigned once in Load.
    /// </summary>
    public static Microsoft.Xna.Framework.Graphics.Texture2D GUIWindow, GUIWindowSelected, GUIErrorWindow, GUISuccessWindow, UnusedSlotImage, SlotImageBorder, SlotLevelBorder;
    public static Microsoft.Xna.Framework.Graphics.SpriteFont CounterFont;

    /// <summary>
    /// Every renderer made by AddTileRenderer gets this effect, and Update rewrites its light
    /// direction and specular colour each frame. Load therefore assigns it before building any
    /// renderer.
    /// </summary>
    public static Microsoft.Xna.Framework.Graphics.Effect TileEffect;
    public static Microsoft.Xna.Framework.Graphics.TextureCube GemRefractionTexture;
    public static Microsoft.Xna.Framework.Graphics.TextureCube GemReflectionTexture;
    public static Microsoft.Xna.Framework.Graphics.Texture2D GemRefractionNoiseTexture, SimpleNoiseTexture;
    private Skybox Skybox;

    /// <summary>
    /// GemColor is indexed by tile ID minus 48 (IDs 48–59 map to 0–11) and CrystalColor by tile ID
    /// minus 42 (IDs 42–47 map to 0–5) in the draw loop.
    /// </summary>
    public static Microsoft.Xna.Framework.Color[] GemColor = new Microsoft.Xna.Framework.Color[12];
    public static Microsoft.Xna.Framework.Color[] CrystalColor = new Microsoft.Xna.Framework.Color[6];
    /// <summary>
    /// Shared particle systems filled once by Load. Update steps each one and gives it the camera
    /// matrices, and Draw draws them in list order.
    /// </summary>
    public static List<Particles3D.ParticleSystem> ParticleSystems = new List<Particles3D.ParticleSystem>();
    public static Particles3D.ParticleSystem PSPickupExplosion, PSCoinExplosion, PSHeartExplosion, PSFireTrail, PSStarTrail, PSPowerupRespawn;
    public static Particles3D.ParticleSystem[] PSCrystalShellExplosions = new Particles3D.ParticleSystem[6];
    public static Particles3D.ParticleSystem[] PSCrystalInnerExplosions = new Particles3D.ParticleSystem[6];
    /// <summary>
    /// One particle system per fire-hazard emitter, created during level build and disposed when
    /// the transition out finishes; it stays null when the level has no emitter with a fire run.
    /// </summary>
    private Particles3D.ParticleSystem[] FireHazardParticleSystems;

    /// <summary>
    /// A fixed pool of 100 entries holding two singly linked lists threaded through NextIndex: the
    /// active list starting at FirstActiveTile and the free list starting at FirstUnusedActiveTile,
    /// with 0xFFFF as the end marker. Entries store only coordinates; the timers live in
    /// Level.TileMap.
    /// </summary>
    public ActiveTile[] ActiveTiles = new ActiveTile[100];
    /// <summary>
    /// 0xFFFF means the active list is empty.
    /// </summary>
    public ushort FirstActiveTile = 0xFFFF;
    /// <summary>
    /// Starts at its default of 0, the head of the free list that the constructor chains through
    /// all 100 entries.
    /// </summary>
    public ushort FirstUnusedActiveTile;
    /// <summary>
    /// Snapshot of the tile state at each active tile's location, taken by UpdateActiveTiles(true)
    /// and written back by GetSavedLevel. At most 100 entries can be active, so NumTempTiles cannot
    /// pass the array length.
    /// </summary>
    private TempTile[] TempTiles = new TempTile[100];
    private int NumTempTiles;

    /// <summary>
    /// Every renderer created through AddTileRenderer, in Load order. Update clears, refills and
    /// updates them, and Draw renders them in that order.
    /// </summary>
    private static List<TileRendererBase> TileRenderers = new List<TileRendererBase>();
    private static TileRenderer<TileInstanceVertex> OuterEdges, CWCorners, CCWCorners, Bouncers, Spikes, Coins, Hearts, Powerups, SpecialCrystalBarriers, ExitOn, ExitOff, Emitters;
    private static TileRenderer<TileInstanceVertex>[] LockKeys = new TileRenderer<TileInstanceVertex>[4];
    private static TileRenderer<TileInstanceVertex>[] Locks = new TileRenderer<TileInstanceVertex>[4];
    private static TileRenderer<GemTileInstanceVertex> InnerEdges, Gems, Crystals, SpecialCrystals;
    private static TileRenderer<ExplodingCrystalTileInstanceVertex> ExplodingCrystals;

    /// <summary>
    /// Emitters that Update steps each frame; a node is dropped as soon as its Update returns
    /// false.
    /// </summary>
    public LinkedList<FAFEmitter> FAFEmitters = new LinkedList<FAFEmitter>();
    private FireHazardEmitter[] FireHazardEmitters;

    /// <summary>
    /// Null until the first Update builds it; Draw shows a full fade while it is null.
    /// </summary>
    public Level Level;
    private Player Player;
    public Microsoft.Xna.Framework.Vector3 CameraPosition;
    public Microsoft.Xna.Framework.Matrix View, Projection;

    /// <summary>
    /// Created on the first Update. Tile (X, Y) sits at world position (X, Y), so one tile is one
    /// physics unit.
    /// </summary>
    public FarseerPhysics.Dynamics.World World;
    /// <summary>
    /// Gravity direction in radians, used both for the physics gravity vector and the camera roll.
    /// New levels start at 270°, which gives the vector (0, -1); saved games restore their stored
    /// angle.
    /// </summary>
    public float GravityAngle;
    /// <summary>
    /// Outline segments between solid and non-solid tiles, built after the tile bodies.
    /// </summary>
    public FarseerPhysics.Dynamics.Body Edges;
    public FarseerPhysics.Dynamics.Body CrystalCircles;
    /// <summary>
    /// A sensor body for pickups, so touching one reports contact without blocking movement.
    /// </summary>
    public FarseerPhysics.Dynamics.Body PickupCircles;
    public FarseerPhysics.Dynamics.Body BouncerCircles;
    public FarseerPhysics.Dynamics.Body SpikeBoxes;
    /// <summary>
    /// A sensor circle on the exit tile.
    /// </summary>
    public FarseerPhysics.Dynamics.Body ExitCircle;
    /// <summary>
    /// Rectangles covering the fire run in front of each active emitter.
    /// </summary>
    public FarseerPhysics.Dynamics.Body EmitterBoxes;

    /// <summary>
    /// Set by the start-location scan to the last tile with ID 1 in row-major order. The exit model
    /// is drawn here, whatever the visible tile range is.
    /// </summary>
    private Microsoft.Xna.Framework.Point ExitLocation;

    /// <summary>
    /// True when restarting the same level: Update restores the level-start score instead of
    /// advancing the level, and PlayerWarpedIn skips the intro hint.
    /// </summary>
    private bool Reset;
    /// <summary>
    /// While set, gravity rotation stops, timers on tile ID 10 freeze, emitters receive the paused
    /// flag, and Draw shows the menu.
    /// </summary>
    private bool ShowingMenu;
    /// <summary>
    /// Non-null while a saved game is being restored. It is cleared when the transition in ends,
    /// and until then it blocks gravity rotation.
    /// </summary>
    private SavedLevel SavedLevel;

    /// <summary>
    /// Positions 0–3 match the SelectedMenuItem branches in Update; IsMenuItemVisible is parallel
    /// to this array.
    /// </summary>
    private static readonly string[] MenuItems = new string[] { "Resume Game", "Save Game", "Buy Game!", "Quit to Menu" };
    /// <summary>
    /// Entries 1 and 2 are recomputed every Update from trial mode and purchase privileges; the
    /// other two keep their initial true.
    /// </summary>
    private static bool[] IsMenuItemVisible = new bool[] { true, true, true, true };

    /// <summary>
    /// Picks which text Draw shows while HintTimer is above zero.
    /// </summary>
    private enum eHintType
    {
      NewGame,
      NewLevel,
      NeedCoins,
      EncounterPowerup
    }

    /// <summary>
    /// HintLength is the full duration of the current hint; Draw needs it to work out the fade-in.
    /// </summary>
    private float HintLength;
    private eHintType HintType;
    /// <summary>
    /// Counts down to zero in Update; the hint is shown while it is positive.
    /// </summary>
    private float HintTimer;
    /// <summary>
    /// Coins still missing when the player touched the closed exit, captured when the hint starts.
    /// </summary>
    private int CoinShortfall;

    /// <summary>
    /// One entry per line of the level table, indexed by GameState.Level.
    /// </summary>
    public static List<LevelInfo> LevelInfos = new List<LevelInfo>();

    // Debug.
    private bool Debug = false;

    /// <summary>
    /// Spin angles accumulated each frame and wrapped at 2π.
    /// </summary>
    private float CoinRadians, PowerupRadians;

    /// <summary>
    /// Holds the action button's state from the previous frame, so a held press selects a menu item
    /// only once.
    /// </summary>
    private bool WasPressingAction;
    /// <summary>
    /// Seconds the up or down input has been held; they drive auto-repeat in the menu.
    /// </summary>
    private float UpPressTimer, DownPressTimer;
    private int SelectedMenuItem;

    /// <summary>
    /// Reused buffer for BoundingFrustum.GetCorners; entries 4–7 are the far-plane corners used to
    /// find the visible tile range.
    /// </summary>
    private Microsoft.Xna.Framework.Vector3[] CameraFrustumCorners = new Microsoft.Xna.Framework.Vector3[8];
    private bool[] NeighborEdge = new bool[4];

    /// <summary>
    /// -1 while the level is running. Once set to 0 or more, Update adds elapsed time to it, and it
    /// drives the bonus sound, the tally in Draw and the bonus added on unload.
    /// </summary>
    public float EndOfLevelTime = -1;
    /// <summary>
    /// -1 until Draw sees the tally finish. Draw then sets it to 0 and Update counts it up.
    /// </summary>
    private float EndOfLevelContinueTime = -1;
    /// <summary>
    /// -1 until the looping bonus sound starts; afterwards it holds the ID used to stop it.
    /// </summary>
    private int BonusPointsSoundID = -1;

    /// <summary>
    /// When false, GravityAngle no longer advances on its own.
    /// </summary>
    private bool Rotating = true;

    /// <summary>
    /// Reset selects the restart path in the first Update.
    /// </summary>
    public PlayScreen(bool Reset = false)
    {
      this.Reset = Reset;

      // Set up active tile table.
      for (int i = 0; i < ActiveTiles.Length; i++)
      {
        // Entry i links to i + 1 and the last links to 0xFFFF, so the free list starts out holding
        // all 100 entries in order.
        ActiveTiles[i].NextIndex = i < ActiveTiles.Length - 1 ? (ushort)(i + 1) : (ushort)0xFFFF;
      }
    }

    /// <summary>
    /// Loads from a saved game. The first Update then builds the level from SavedLevel and leaves
    /// the score, counters and level number untouched.
    /// </summary>
    public PlayScreen(SavedLevel SavedLevel) : this(false)
    {
      this.SavedLevel = SavedLevel;
    }

    /// <summary>
    /// Pops the head of the free list and pushes it onto the front of the active list, so the
    /// newest tile is visited first.
    /// </summary>
    public void AddActiveTile(Microsoft.Xna.Framework.Point Location)
    {
      // Ensure tile can be added.
      if (FirstUnusedActiveTile == 0xFFFF)
      {
        // Pool exhausted: all 100 entries are in use, so the request is dropped and that tile's
        // timer is not advanced here.
        return;
      }

      // Add to active tiles.
      ushort ThisIndex = FirstUnusedActiveTile;
      // The free head must advance before the entry is overwritten, because the new entry replaces
      // its NextIndex with the old active head.
      FirstUnusedActiveTile = ActiveTiles[FirstUnusedActiveTile].NextIndex;
      ActiveTiles[ThisIndex] = new ActiveTile() { X = (ushort)Location.X, Y = (ushort)Location.Y, NextIndex = FirstActiveTile };
      FirstActiveTile = ThisIndex;
    }

    #region Level-Specific Tile Renderer Calls
    /// <summary>
    /// Registers a renderer with the identity world matrix.
    /// </summary>
    private static TileRenderer<T> AddTileRenderer<T>(TileRenderer<T> TileRenderer) where T : struct
    {
      return AddTileRenderer(TileRenderer, Microsoft.Xna.Framework.Matrix.Identity);
    }
    /// <summary>
    /// Gives the renderer the shared tile effect and a fixed world matrix, appends it to the draw
    /// order, and returns it so Load can keep a typed field.
    /// </summary>
    private static TileRenderer<T> AddTileRenderer<T>(TileRenderer<T> TileRenderer, Microsoft.Xna.Framework.Matrix World) where T : struct
    {
      TileRenderer.Effect = TileEffect;
      TileRenderer.World = World;
      TileRenderers.Add(TileRenderer);
      return TileRenderer;
    }
    #endregion

    /// <summary>
    /// True for IDs 17–28 (drawn as edges and corners), 48–59 (gems) and 30–31 (emitters). The
    /// Edges body outlines the boundaries between these and other tiles.
    /// </summary>
    private bool IsSolidTile(byte TileID)
    {
      return TileID >= 17 && TileID <= 28 || TileID >= 48 && TileID <= 59 || TileID >= 30 && TileID <= 31;
    }

    /// <summary>
    /// Flood-fills one connected group of the same lock tile ID. Each visited cell's HitPoints goes
    /// from 1 to 3, the cell is appended to the body's UserData point list, and the bounding box
    /// passed by ref grows to cover it. Recursion depth can reach the number of cells in the lock.
    /// </summary>
    private void AddLockToBody(FarseerPhysics.Dynamics.Body Body, Tile[,] TileMap, int X, int Y, ushort TileID, ref int BoundsX1, ref int BoundsY1, ref int BoundsX2, ref int BoundsY2)
    {
      // Ensure the position is valid.
      if (X < 0 || Y < 0 || X >= TileMap.GetLength(0) || Y >= TileMap.GetLength(1) || TileMap[X, Y].TileID != TileID ||
        TileMap[X, Y].HitPoints != 1)
      {
        // Stops at the map edge, at other tile IDs, and at cells whose HitPoints is not 1. That
        // last test also stops revisiting cells already marked 3 or cells of locks already built
        // (marked 2). The bounds checks come first so the array is never indexed out of range.
        return;
      }

      // Update level lock copy bounds.
      if (X < BoundsX1)
      {
        // The box starts inverted by the caller, so the first cell sets all four sides.
        BoundsX1 = X;
      }
      if (Y < BoundsY1)
      {
        BoundsY1 = Y;
      }
      if (X > BoundsX2)
      {
        BoundsX2 = X;
      }
      if (Y > BoundsY2)
      {
        BoundsY2 = Y;
      }

      // Mark the tile as in the list.
      TileMap[X, Y].HitPoints = 3;

      // Add the tile location to this body's user data.
      (Body.UserData as List<Microsoft.Xna.Framework.Point>).Add(new Microsoft.Xna.Framework.Point(X, Y));

      // Recurse on surrounding tiles.
      AddLockToBody(Body, TileMap, X - 1, Y - 1, TileID, ref BoundsX1, ref BoundsY1, ref BoundsX2, ref BoundsY2);
      // The cell was marked 3 before these calls, which keeps the recursion from coming back to
      // it. All eight neighbours are visited, so cells touching only at a corner join the same
      // lock body.
      AddLockToBody(Body, TileMap, X, Y - 1, TileID, ref BoundsX1, ref BoundsY1, ref BoundsX2, ref BoundsY2);
      AddLockToBody(Body, TileMap, X + 1, Y - 1, TileID, ref BoundsX1, ref BoundsY1, ref BoundsX2, ref BoundsY2);
      AddLockToBody(Body, TileMap, X - 1, Y, TileID, ref BoundsX1, ref BoundsY1, ref BoundsX2, ref BoundsY2);
      AddLockToBody(Body, TileMap, X + 1, Y, TileID, ref BoundsX1, ref BoundsY1, ref BoundsX2, ref BoundsY2);
      AddLockToBody(Body, TileMap, X - 1, Y + 1, TileID, ref BoundsX1, ref BoundsY1, ref BoundsX2, ref BoundsY2);
      AddLockToBody(Body, TileMap, X, Y + 1, TileID, ref BoundsX1, ref BoundsY1, ref BoundsX2, ref BoundsY2);
      AddLockToBody(Body, TileMap, X + 1, Y + 1, TileID, ref BoundsX1, ref BoundsY1, ref BoundsX2, ref BoundsY2);
    }

    /// <summary>
    /// Starts a 10-second hint: control prompts on level 0, par time on other levels.
    /// </summary>
    public void PlayerWarpedIn()
    {
      // Skip over hint if restarting.
      if (Reset)
      {
        // A restart of the same level skips the hint.
        return;
      }

      HintType = Game.GameState.Level == 0 ? eHintType.NewGame : eHintType.NewLevel;
      HintTimer = HintLength = 10.0f;
    }

    /// <summary>
    /// Shows the power-up hint the first time a power-up is met in this game state; the flag lives
    /// in GameState, so it persists across levels.
    /// </summary>
    public void EncounterPowerup()
    {
      if (!Game.GameState.EncounteredPowerup)
      {
        Game.GameState.EncounteredPowerup = true;
        HintType = eHintType.EncounterPowerup;
        HintTimer = HintLength = 10.0f;
      }
    }

    public void EncounterInactiveExit()
    {
      if (HintTimer > 0)
      {
        // A running hint is not interrupted.
        return;
      }

      // Example: 60 needed with 45 held gives a shortfall of 15.
      CoinShortfall = Level.CoinsNeeded - Game.GameState.Coins;
      HintType = eHintType.NeedCoins;
      HintTimer = HintLength = 8.0f;
    }

    /// <summary>
    /// Walks the active list. In normal mode it counts each tile's timer down, handles expiry and
    /// unlinks finished entries. In saving mode it records each tile into TempTiles, then applies
    /// the expired-state changes to every tile so the saved map holds finished results; the list is
    /// left intact so GetSavedLevel can restore the map afterwards.
    /// </summary>
    private void UpdateActiveTiles(bool SavingGame = false)
    {
      // Prepare to step through active tiles.
      if (SavingGame)
      {
        // Restart the snapshot count for this save.
        NumTempTiles = 0;
      }
      // PreviousIndex tracks the predecessor so an entry can be unlinked from a singly linked
      // list; 0xFFFF means the current entry is the head.
      ushort ThisIndex = FirstActiveTile, PreviousIndex = 0xFFFF;

      // Step through the list of active tiles.
      while (ThisIndex != 0xFFFF)
      {
        // Set when this entry should go back to the free list.
        bool RemoveTile = false;

        // Get indices of this tile.
        ushort X = ActiveTiles[ThisIndex].X;
        // Coordinates index Level.TileMap directly.
        ushort Y = ActiveTiles[ThisIndex].Y;

        // Update this tile's timer.
        if (SavingGame)
        {
          // Copies the tile before any change made in this pass, so GetSavedLevel can write back
          // the live state.
          TempTiles[NumTempTiles++] = new TempTile() { X = X, Y = Y, Tile = Level.TileMap[X, Y] };
        }
        else if (Level.TileMap[X, Y].TileID != 10 || !ShowingMenu)
        {
          // Timers clamp at zero. Tile ID 10 timers freeze while the menu is open; other tiles
          // keep counting.
          Level.TileMap[X, Y].Timer = Math.Max(Level.TileMap[X, Y].Timer - Game.TimeElapsed, 0.0f);
        }

        // Copy the current tile information.
        Tile CopyOfTile = Level.TileMap[X, Y];

        // Determine if timer expired or we're saving.
        if (CopyOfTile.Timer == 0.0f || SavingGame)
        {
          // Change hit points on menus.
          if (CopyOfTile.TileID == 10)
          {
            // Reset menu hit points.
            if (CopyOfTile.HitPoints == 0 && !SavingGame)
            {
              // Tile ID 10 has two phases. When the first timer ends with HitPoints 0, the tile
              // becomes hidden (HitPoints -1, which the draw loop skips) and stays in the list for
              // RespawnLength - ShrinkLength more seconds.
              Level.TileMap[X, Y].HitPoints = -1;
              Level.TileMap[X, Y].Timer = Player.RespawnLength - Player.ShrinkLength;
            }
            // Turn menu back on.
            else
            {
              // After the second phase, or when saving, the tile is restored to HitPoints 1 with
              // no timer and leaves the list.
              Level.TileMap[X, Y].HitPoints = 1;
              Level.TileMap[X, Y].Timer = 0;
              RemoveTile = true;
            }
          }
          // Remove this tile from the list.
          else
          {
            // Every other tile leaves the list when its timer reaches zero.
            RemoveTile = true;
          }

          // Replace with empty tile.
          if (CopyOfTile.TileID == 13 ||
              CopyOfTile.TileID >= 7 && CopyOfTile.TileID <= 9 ||
              CopyOfTile.TileID >= 2 && CopyOfTile.TileID <= 5 ||
              CopyOfTile.TileID >= 95 && CopyOfTile.TileID <= 98 ||
              CopyOfTile.TileID >= 42 && CopyOfTile.TileID <= 47 ||
              CopyOfTile.TileID == 100)
          {
            // These IDs are the pickups, keys, locks and crystals. ID 255 falls through every
            // branch of the draw loop, so the tile disappears. The physics fixtures built at load
            // are not touched here.
            Level.TileMap[X, Y].TileID = 255;
          }
        }

        // Saving never unlinks, so the list still matches TempTiles when the state is restored.
        if (RemoveTile && !SavingGame)
        {
          // Get next index.
          ushort NextIndex = ActiveTiles[ThisIndex].NextIndex;

          // Remove this tile from the list.
          if (PreviousIndex != 0xFFFF)
          {
            // Bypass the removed entry in the middle of the list.
            ActiveTiles[PreviousIndex].NextIndex = NextIndex;
          }
          else
          {
            // The removed entry was the head.
            FirstActiveTile = NextIndex;
          }

          // Return this tile's entry to the pool of unused entries.
          ActiveTiles[ThisIndex].NextIndex = FirstUnusedActiveTile;
          // Push the entry onto the free list; it can be reused by AddActiveTile at once.
          FirstUnusedActiveTile = ThisIndex;

          // Advance to next tile.
          ThisIndex = NextIndex;
        }
        else
        {
          PreviousIndex = ThisIndex;
          // Only a kept entry becomes the predecessor; after a removal PreviousIndex stays put
          // because it still precedes NextIndex.
          ThisIndex = ActiveTiles[ThisIndex].NextIndex;
        }
      }
    }

    /// <summary>
    /// Per-frame step. It handles audio at transition edges and unloads when the transition out
    /// completes. On the first call it builds the level, bodies, player and skybox. It then rotates
    /// gravity, steps physics and the player, updates the matrices, tile timers, visible instances,
    /// emitters, particles, hints and end-of-level timers, and finally processes the continue and
    /// menu input.
    /// </summary>
    public override void Update()
    {
      // Start music and effects on transition in.
      if (State == GameScreenState.TransitionIn && Percent == 0)
      {
        // Percent is compared exactly, so this runs on the frame the base class reports exactly 0.
        AudioSystem.StartPlayingEffectsAgain();
        AudioSystem.PlaySong("LevelMusic", 1.0f, 0, true);
      }

      // Stop music and effects on transition out.
      if (State == GameScreenState.TransitionOut && Percent == 0)
      {
        // Audio fades out at the start of the transition out, so it is quiet by the time the
        // screen is unloaded.
        AudioSystem.StopPlayingSong(0.9f);
        AudioSystem.StopPlayingEffects(0.9f);
      }

      // We're done transitioning out, so unload.
      if (State == GameScreenState.TransitionOut && Percent == 1)
      {
        // Add end of level bonuses to the score.
        if (EndOfLevelTime >= 0.0f)
        {
          // Added only when the level was finished (EndOfLevelTime set). Example: 70 coins for 60
          // needed, 3 hit points, par 120 and time 95.7 give 750 + 1500 + 1250 = 3500. The Draw
          // tally shows the same figures.
          Game.GameState.Score += Math.Max(Game.GameState.Coins - Level.CoinsNeeded, 0) * CoinBonusMultiplier +
              Game.GameState.HitPoints * HitPointBonusMultiplier + Math.Max(Level.ParTime - (int)Game.GameState.Time, 0) * TimeBonusMultiplier;
        }

        // Unload skybox.
        Skybox.Unload();

        // Unload world.
        World.Clear();

        // Remove all particles.
        foreach (var CurrPSystem in ParticleSystems)
        {
          // The particle systems are static and outlive this screen. Each one gets a single step
          // with a 10-second elapsed time before the next screen uses it.
          CurrPSystem.Update(new Microsoft.Xna.Framework.GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(10.0)));
        }
        // Per-level fire systems are disposed and the array dropped, so nothing from this level
        // stays referenced.
        if (FireHazardParticleSystems != null)
        {
          foreach (var CurrPSystem in FireHazardParticleSystems)
          {
            CurrPSystem.Dispose();
            ParticleSystems.Remove(CurrPSystem);
          }
          FireHazardParticleSystems = null;
        }

        // Collect garbage.
        GC.Collect();

        // Nothing else runs after unloading, not even physics or drawing state updates.
        return;
      }

      // Clear saved level as soon as transition in ends (so controls can be used).
      if (State == GameScreenState.TransitionIn && Percent == 1.0f && SavedLevel != null)
      {
        // Once the saved level has faded in, the player gets control back and gravity rotation can
        // resume.
        SavedLevel = null;
        Player.SetPlayerControl(true);
      }

      // Create level and related systems.
      if (Level == null)
      {
        // Reset the level state unless loading a saved level.
        if (SavedLevel == null)
        {
          // Compute start level score.
          if (Reset)
          {
            // A restart keeps the level number and rolls the score back to its value at the start
            // of the level.
            Game.GameState.Score = Game.GameState.LevelStartScore;
          }
          else
          {
            // Advancing happens before the range check below, so reaching level 0 here requires
            // GameState.Level to be -1 on entry.
            Game.GameState.Level++;
            Game.GameState.LevelStartScore = Game.GameState.Score;
          }

          // Reset counters.
          Game.GameState.HitPoints = GameState.MaxHitPoints;
          // Coins, time and keys start fresh on each new or restarted level; a saved level keeps
          // its own.
          Game.GameState.Coins = 0;
          Game.GameState.Time = 0.0f;

          // Reset keys.
          for (int i = 0; i < Game.GameState.HasKey.Length; i++)
          {
            Game.GameState.HasKey[i] = false;
          }
        }

        // Attach play screen.
        foreach (var CurrTileRenderer in TileRenderers)
        {
          // The renderers are static and shared, so each new screen has to point them at itself
          // before drawing.
          CurrTileRenderer.PlayScreen = this;
        }

        // Ensure level is valid.
        if (Game.GameState.Level < 0 || Game.GameState.Level >= LevelInfos.Count)
        {
          // Also thrown after the last level if Update advances past the end of LevelInfos.
          throw new Exception("Level " + Game.GameState.Level + "does not exist.");
        }

        // Load level file.
        Level = SavedLevel == null ? new Level(LevelInfos[Game.GameState.Level]) : new Level(SavedLevel);

        // Create world.
        World = new FarseerPhysics.Dynamics.World(-Microsoft.Xna.Framework.Vector2.UnitY * 5.0f,
            new FarseerPhysics.Collision.AABB(new Microsoft.Xna.Framework.Vector2(-0.5f, -0.5f),
                new Microsoft.Xna.Framework.Vector2(Level.Width, Level.Height) - new Microsoft.Xna.Framework.Vector2(0.5f, 0.5f)));
        // 270° gives the unit vector (0, -1), the same direction as the world's initial gravity;
        // Update replaces the gravity every frame with 15 times the angle's unit vector.
        GravityAngle = SavedLevel == null ? Microsoft.Xna.Framework.MathHelper.ToRadians(270.0f) : SavedLevel.LevelRotation;

        // Search for player start location.
        Microsoft.Xna.Framework.Vector2 PlayerStart = new Microsoft.Xna.Framework.Vector2(-1, -1);
        // Row-major scan. If a level holds several starts or exits, the last one found wins.
        for (int Y = 0; Y < Level.Height; Y++)
        {
          for (int X = 0; X < Level.Width; X++)
          {
            if (Level.TileMap[X, Y].TileID == 0)
            {
              PlayerStart = new Microsoft.Xna.Framework.Vector2(X, Y);
            }
            else if (Level.TileMap[X, Y].TileID == 1)
            {
              ExitLocation = new Microsoft.Xna.Framework.Point(X, Y);
            }
          }
        }
        // Every found start has X ≥ 0, so a negative X means no tile with ID 0 exists.
        if (PlayerStart.X < 0)
        {
          throw new Exception("Level " + Game.GameState.Level + " does not contain a player start location.");
        }

        // Create crystal rigid body.
        CrystalCircles = FarseerPhysics.Factories.BodyFactory.CreateBody(World);
        // Each body below is static with no friction or restitution; fixtures are attached per
        // tile in the next loop.
        CrystalCircles.BodyType = FarseerPhysics.Dynamics.BodyType.Static;
        CrystalCircles.Friction = 0.0f;
        CrystalCircles.Restitution = 0.0f;

        // Create pickup rigid body.
        PickupCircles = FarseerPhysics.Factories.BodyFactory.CreateBody(World);
        PickupCircles.BodyType = FarseerPhysics.Dynamics.BodyType.Static;
        // Sensor fixtures report contact without pushing the player.
        PickupCircles.IsSensor = true;
        PickupCircles.Friction = 0.0f;
        PickupCircles.Restitution = 0.0f;

        // Create bouncer rigid body.
        BouncerCircles = FarseerPhysics.Factories.BodyFactory.CreateBody(World);
        BouncerCircles.BodyType = FarseerPhysics.Dynamics.BodyType.Static;
        BouncerCircles.Friction = 0.0f;
        BouncerCircles.Restitution = 0.0f;

        // Create exit rigid body.
        ExitCircle = FarseerPhysics.Factories.BodyFactory.CreateBody(World);
        ExitCircle.BodyType = FarseerPhysics.Dynamics.BodyType.Static;
        ExitCircle.IsSensor = true;
        ExitCircle.Friction = 0.0f;
        ExitCircle.Restitution = 0.0f;

        // Create spike box body.
        SpikeBoxes = FarseerPhysics.Factories.BodyFactory.CreateBody(World);
        SpikeBoxes.BodyType = FarseerPhysics.Dynamics.BodyType.Static;
        SpikeBoxes.Friction = 0.0f;
        SpikeBoxes.Restitution = 0.0f;

        // Create emitter box body.
        EmitterBoxes = FarseerPhysics.Factories.BodyFactory.CreateBody(World);
        EmitterBoxes.BodyType = FarseerPhysics.Dynamics.BodyType.Static;
        EmitterBoxes.Friction = 0.0f;
        EmitterBoxes.Restitution = 0.0f;

        // Build tile rigid bodies and collect fire hazards.
        Dictionary<int, List<Microsoft.Xna.Framework.Vector3>> FireHazards = new Dictionary<int, List<Microsoft.Xna.Framework.Vector3>>();
        // Every tile gets at most one fixture, chosen by ID range. Emitters also measure their
        // fire run, and unprocessed lock groups become their own bodies.
        for (int Y = 0; Y < Level.Height; Y++)
        {
          for (int X = 0; X < Level.Width; X++)
          {
            // Get properties of this tile.
            ushort TileID = Level.TileMap[X, Y].TileID;

            // Adjust based in tile.
            if (TileID >= 42 && TileID <= 47 || TileID == 100)
            {
              // Crystals (IDs 42–47) and ID 100 get radius-0.5 circles with density 1, centred on
              // the tile.
              FarseerPhysics.Factories.FixtureFactory.AttachCircle(0.5f, 1.0f, CrystalCircles, new Microsoft.Xna.Framework.Vector2(X, Y));
            }
            else if (TileID == 13 || TileID >= 7 && TileID <= 9 ||
                TileID >= 2 && TileID <= 5 || TileID == 10)
            {
              // Tile ID 10 joins the pickups here; unlike the others it is never replaced by 255
              // in UpdateActiveTiles.
              FarseerPhysics.Factories.FixtureFactory.AttachCircle(0.5f, 1.0f, PickupCircles, new Microsoft.Xna.Framework.Vector2(X, Y));
            }
            else if (TileID == 40)
            {
              FarseerPhysics.Factories.FixtureFactory.AttachCircle(0.5f, 1.0f, BouncerCircles, new Microsoft.Xna.Framework.Vector2(X, Y));
            }
            else if (TileID == 41)
            {
              // A 0.8 by 0.8 box, smaller than the tile, centred on it.
              FarseerPhysics.Factories.FixtureFactory.AttachRectangle(0.8f, 0.8f, 0.8f, new Microsoft.Xna.Framework.Vector2(X, Y), SpikeBoxes);
            }
            else if (TileID == 1)
            {
              FarseerPhysics.Factories.FixtureFactory.AttachCircle(0.5f, 1.0f, ExitCircle, new Microsoft.Xna.Framework.Vector2(X, Y));
            }
            else if (TileID >= 30 && TileID <= 31)
            {
              // Measure the run of fire hazard tiles in front of the emitter.
              int EmitterFacingAngle = (TileID - 30) % 2 == 1 ? (Level.TileMap[X, Y].VertFlip ? 90 : 270) :
                  (Level.TileMap[X, Y].HorzFlip ? 0 : 180);
              // Tile ID 31 faces vertically (VertFlip gives 90, otherwise 270) and ID 30
              // horizontally (HorzFlip gives 0, otherwise 180). The switch turns the angle into a
              // step: 0 gives Dx = -1, 90 gives Dy = -1, 180 gives Dx = +1 and 270 gives Dy = +1.
              int FireHazardTileID = 106, Dx = 0, Dy = 0, Length = 0, X2 = 0, Y2 = 0;
              switch (EmitterFacingAngle)
              {
                case 0:
                  Dx = -1;
                  break;
                case 90:
                  Dy = -1;
                  break;
                case 180:
                  Dx = 1;
                  break;
                case 270:
                  Dy = 1;
                  break;
              }
              // The scan starts one tile in front of the emitter.
              X2 = X + Dx;
              Y2 = Y + Dy;
              // Counts consecutive tiles with ID 106 in the facing direction, stopping at the map
              // edge.
              while (X2 >= 0 && Y2 >= 0 && X2 < Level.TileMap.GetLength(0) && Y2 < Level.TileMap.GetLength(1) && Level.TileMap[X2, Y2].TileID == FireHazardTileID)
              {
                Length++;
                X2 += Dx;
                Y2 += Dy;
              }

              // Turn off outputs with no input.
              if (Length < 1)
              {
                // An emitter with no run in front is changed to ID 255 before the edge pass, so it
                // gets no fixture, no outline and no model.
                Level.TileMap[X, Y].TileID = 255;
              }
              else
              {
                // Add to fire hazards.
                if (!FireHazards.ContainsKey(Length))
                {
                  // Emitters are grouped by run length. Each entry stores X, Y and the direction
                  // angle: atan2 gives 0 for +X, π/2 for +Y, π for -X and -π/2 for -Y.
                  FireHazards[Length] = new List<Microsoft.Xna.Framework.Vector3>();
                }
                // The rectangle attached next is Length long along the run and 0.2 across, centred
                // half a tile plus half the run in front. Example: emitter at (5, 3) with Dx = 1
                // and Length 4 gives a 4 by 0.2 box centred at (7.5, 3), covering tiles 6–9.
                FireHazards[Length].Add(new Microsoft.Xna.Framework.Vector3(X, Y, (float)Math.Atan2(Dy, Dx)));

                // Build into rigid body.
                FarseerPhysics.Factories.FixtureFactory.AttachRectangle(Dx != 0 ? Length : 0.2f, Dy != 0 ? Length : 0.2f, 1.0f,
                    new Microsoft.Xna.Framework.Vector2(X + Dx * 0.5f + Dx * Length / 2.0f, Y + Dy * 0.5f + Dy * Length / 2.0f), EmitterBoxes);
              }
            }
            else if (TileID >= 95 && TileID <= 98 && Level.TileMap[X, Y].HitPoints == 1)
            {
              // Create lock body.
              var LockBody = FarseerPhysics.Factories.BodyFactory.CreateBody(World);
              // A separate static body for each connected lock group, so the whole group can be
              // handled as one piece.
              LockBody.BodyType = FarseerPhysics.Dynamics.BodyType.Static;
              LockBody.Friction = 0.0f;
              LockBody.Restitution = 0.0f;
              // The flood fill appends each cell of the group to this list.
              LockBody.UserData = new List<Microsoft.Xna.Framework.Point>(10);

              // Use edges to create outline of lock.
              int BoundsX1 = int.MaxValue, BoundsY1 = int.MaxValue, BoundsX2 = int.MinValue, BoundsY2 = int.MinValue;
              // Bounds start inverted so the first visited cell sets them.
              AddLockToBody(LockBody, Level.TileMap, X, Y, TileID, ref BoundsX1, ref BoundsY1, ref BoundsX2, ref BoundsY2);

              // Build horizontal lines (+1 for edges).
              for (int Y2 = BoundsY1; Y2 <= BoundsY2 + 1; Y2++)
              {
                // For each row, cells are compared with the row above. Where group membership
                // differs, a horizontal boundary lies at Y2 - 0.5, and neighbouring boundary cells
                // merge into one edge. The loops run one past the box so the bottom and right
                // sides are included.
                int NumInLine = 0;
                for (int X2 = BoundsX1; X2 <= BoundsX2 + 1; X2++)
                {
                  // Only cells marked 3 belong to the group being built; locks finished earlier
                  // carry 2 and are ignored.
                  bool ThisMarked = Level.TileMap[X2, Y2].TileID == TileID && Level.TileMap[X2, Y2].HitPoints == 3;
                  bool PreviousMarked = Level.TileMap[X2, Y2 - 1].TileID == TileID && Level.TileMap[X2, Y2 - 1].HitPoints == 3;

                  // Keep extending the line while the edge continues.
                  if (X2 < BoundsX2 + 1 && ThisMarked != PreviousMarked)
                  {
                    // Extends the run. The column BoundsX2 + 1 never extends it, so a run touching
                    // the box's right side is flushed there.
                    NumInLine++;
                    continue;
                  }

                  // Draw the edges.
                  if (NumInLine > 0)
                  {
                    // Example: cells x = 3..4 in row 2 with nothing above them give NumInLine 2 at
                    // X2 = 5, so the edge runs from (2.5, 1.5) to (4.5, 1.5).
                    FarseerPhysics.Factories.FixtureFactory.AttachEdge(
                        new Microsoft.Xna.Framework.Vector2(X2 - NumInLine - 0.5f, Y2 - 0.5f), new Microsoft.Xna.Framework.Vector2(X2 - 1 + 0.5f, Y2 - 0.5f), LockBody);
                  }
                  NumInLine = 0;
                }
              }

              // Build vertical lines (+1 for edges).
              for (int X2 = BoundsX1; X2 <= BoundsX2 + 1; X2++)
              {
                // The same method on columns, comparing each cell with its left neighbour, with
                // boundaries at X2 - 0.5.
                int NumInLine = 0;
                for (int Y2 = BoundsY1; Y2 <= BoundsY2 + 1; Y2++)
                {
                  bool ThisMarked = Level.TileMap[X2, Y2].TileID == TileID && Level.TileMap[X2, Y2].HitPoints == 3;
                  bool PreviousMarked = Level.TileMap[X2 - 1, Y2].TileID == TileID && Level.TileMap[X2 - 1, Y2].HitPoints == 3;

                  // Keep extending the line while the edge continues.
                  if (Y2 < BoundsY2 + 1 && ThisMarked != PreviousMarked)
                  {
                    NumInLine++;
                    continue;
                  }

                  // Draw the edges.
                  if (NumInLine > 0)
                  {
                    FarseerPhysics.Factories.FixtureFactory.AttachEdge(
                        new Microsoft.Xna.Framework.Vector2(X2 - 0.5f, Y2 - NumInLine - 0.5f), new Microsoft.Xna.Framework.Vector2(X2 - 0.5f, Y2 - 1 + 0.5f), LockBody);
                  }
                  NumInLine = 0;
                }
              }

              // Remove the marked flags from the level tile map.
              for (int Y2 = BoundsY1; Y2 <= BoundsY2; Y2++)
              {
                // Marks 3 become 2. Later cells of this lock then fail the HitPoints == 1 test and
                // are skipped, and another lock of the same ID can be filled without merging into
                // this one.
                for (int X2 = BoundsX1; X2 <= BoundsX2; X2++)
                {
                  if (Level.TileMap[X2, Y2].TileID == TileID && Level.TileMap[X2, Y2].HitPoints == 3)
                  {
                    // GetSavedLevel turns 2 back into 1 so a restored level rebuilds the lock
                    // bodies.
                    Level.TileMap[X2, Y2].HitPoints = 2;
                  }
                }
              }
            }
          }
        }
        // Builds one emitter and one particle system per recorded position. Both arrays have the
        // total of all the list sizes.
        if (FireHazards.Count > 0)
        {
          // Create fire hazard emitters and particle systems.
          FireHazardEmitters = new FireHazardEmitter[FireHazards.Aggregate(0, (x, y) => x + y.Value.Count)];
          // The two arrays are filled in step, so index i pairs a system with its emitter.
          FireHazardParticleSystems = new Particles3D.ParticleSystem[FireHazardEmitters.Length];
          int Index1 = 0, Index2 = 0;
          foreach (var Emitter in FireHazards)
          {
            foreach (var Position in Emitter.Value)
            {
              // Capacity and the next argument both grow with the run length: Length 4 gives 50 ×
              // 4 + 50 = 250 and 4 × 0.1 + 0.1 = 0.5.
              var PSystem = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/FireHazard", 50 * Emitter.Key + 50, Emitter.Key * 0.1f + 0.1f,
                  new Microsoft.Xna.Framework.Color(), new Microsoft.Xna.Framework.Color());
              FireHazardParticleSystems[Index1++] = PSystem;
              // The Vector4 carries X, Y, the direction angle, and the run length plus 0.5.
              FireHazardEmitters[Index2++] = new FireHazardEmitter(PSystem, new Microsoft.Xna.Framework.Vector4(Position, Emitter.Key + 0.5f));
            }
          }
        }

        // Create edge rigid body.
        Edges = FarseerPhysics.Factories.BodyFactory.CreateBody(World);
        // Outline of the solid tiles as merged edge segments, built after the emitter pass so
        // removed emitters do not count as solid.
        Edges.BodyType = FarseerPhysics.Dynamics.BodyType.Static;
        Edges.Friction = 0.0f;
        Edges.Restitution = 0.0f;

        // Build horizontal edges (1-down to return to neutral).
        for (int Y = 1; Y < Level.Height; Y++)
        {
          // Rows start at 1 because each row is compared with the one above; a boundary between
          // rows Y - 1 and Y lies at Y - 0.5.
          int NumInLine = 0;
          for (int X = 0; X < Level.Width; X++)
          {
            // Each run grows while the solid state differs from the tile above. A matching tile,
            // or reaching the last column, emits the run gathered so far.
            bool ThisSolid = IsSolidTile(Level.TileMap[X, Y].TileID);
            bool PreviousSolid = IsSolidTile(Level.TileMap[X, Y - 1].TileID);

            // Keep extending the line while the edge continues.
            if (X < Level.Width - 1 && ThisSolid != PreviousSolid)
            {
              // The last column X = Width - 1 never extends a run; it only closes one.
              NumInLine++;
              continue;
            }

            // Draw the edges.
            if (NumInLine > 0)
            {
              // Example: solid tiles x = 2..6 in row 5 under empty row 4 flush at X = 7 into an
              // edge from (1.5, 4.5) to (6.5, 4.5).
              FarseerPhysics.Factories.FixtureFactory.AttachEdge(new Microsoft.Xna.Framework.Vector2(X - NumInLine - 0.5f, Y - 0.5f), new Microsoft.Xna.Framework.Vector2(X - 1 + 0.5f, Y - 0.5f), Edges);
            }
            NumInLine = 0;
          }
        }

        // Build vertical edges (1-left to return to neutral).
        for (int X = 1; X < Level.Width; X++)
        {
          // The same method on columns, comparing each tile with the one to its left; boundaries
          // lie at X - 0.5.
          int NumInLine = 0;
          for (int Y = 0; Y < Level.Height; Y++)
          {
            bool ThisSolid = IsSolidTile(Level.TileMap[X, Y].TileID);
            bool PreviousSolid = IsSolidTile(Level.TileMap[X - 1, Y].TileID);

            // Keep extending the line while the edge continues.
            if (Y < Level.Height - 1 && ThisSolid != PreviousSolid)
            {
              NumInLine++;
              continue;
            }

            // Draw the edges.
            if (NumInLine > 0)
            {
              FarseerPhysics.Factories.FixtureFactory.AttachEdge(new Microsoft.Xna.Framework.Vector2(X - 0.5f, Y - NumInLine - 0.5f), new Microsoft.Xna.Framework.Vector2(X - 0.5f, Y - 1 + 0.5f), Edges);
            }
            NumInLine = 0;
          }
        }

        // Create player at start location.
        Player = SavedLevel == null ? new Player(this, PlayerStart) : new Player(this, SavedLevel);
        // A new level starts with the warp-in. A restored one keeps control off until the
        // transition in ends.
        if (SavedLevel == null)
        {
          Player.WarpIn();
        }
        else
        {
          Player.SetPlayerControl(false);
        }

        // Create skybox based on theme.
        string Theme = null;
        Microsoft.Xna.Framework.Color Tint = Microsoft.Xna.Framework.Color.White;
        // Level index picks the skybox theme and a tint that darkens within each theme; indices
        // from 20 on match no case and keep a null Theme and white tint.
        switch (Game.GameState.Level)
        {
          // Blue levels.
          case 0:
            Theme = "Blue";
            Tint = new Microsoft.Xna.Framework.Color(255, 255, 255);
            break;
          case 1:
            Theme = "Blue";
            Tint = new Microsoft.Xna.Framework.Color(192, 192, 224);
            break;
          case 2:
            Theme = "Blue";
            Tint = new Microsoft.Xna.Framework.Color(164, 164, 224);
            break;
          case 3:
            Theme = "Blue";
            Tint = new Microsoft.Xna.Framework.Color(128, 128, 224);
            break;

          // Miami levels.
          case 4:
            Theme = "Miami";
            Tint = new Microsoft.Xna.Framework.Color(255, 255, 255);
            break;
          case 5:
            Theme = "Miami";
            Tint = new Microsoft.Xna.Framework.Color(192, 224, 255);
            break;
          case 6:
            Theme = "Miami";
            Tint = new Microsoft.Xna.Framework.Color(164, 192, 255);
            break;
          case 7:
            Theme = "Volume";
            Tint = new Microsoft.Xna.Framework.Color(192, 192, 255);
            break;
          case 8:
            Theme = "Volume";
            Tint = new Microsoft.Xna.Framework.Color(164, 164, 255);
            break;
          case 9:
            Theme = "Grey";
            Tint = new Microsoft.Xna.Framework.Color(224, 224, 255);
            break;
          case 10:
            Theme = "Grey";
            Tint = new Microsoft.Xna.Framework.Color(192, 192, 255);
            break;
          case 11:
            Theme = "Grey";
            Tint = new Microsoft.Xna.Framework.Color(164, 164, 255);
            break;
          case 12:
            Theme = "Red";
            Tint = new Microsoft.Xna.Framework.Color(255, 255, 255);
            break;
          case 13:
            Theme = "Red";
            Tint = new Microsoft.Xna.Framework.Color(255, 224, 224);
            break;
          case 14:
            Theme = "Red";
            Tint = new Microsoft.Xna.Framework.Color(255, 192, 192);
            break;
          case 15:
          case 16:
          case 17:
          case 18:
          case 19:
            Theme = "Space";
            Tint = new Microsoft.Xna.Framework.Color(255, 255, 255);
            break;
        }
        // The skybox is created per level and unloaded when the transition out completes.
        Skybox = new Skybox(Theme, Game);
        Skybox.Tint = Tint;

        // Compute positions.
        Skybox.CameraPosition = Microsoft.Xna.Framework.Vector3.Zero;
        // The skybox uses its own camera at the origin with a 45° field of view; its view matrix
        // is rebuilt later in each Update.
        Skybox.Projection = Microsoft.Xna.Framework.Matrix.CreatePerspectiveFieldOfView(Microsoft.Xna.Framework.MathHelper.ToRadians(45.0f),
            (float)Game.GraphicsDevice.Viewport.Width / Game.GraphicsDevice.Viewport.Height, 0.1f, 100.0f);

        // Collect garbage.
        GC.Collect();
      }

      // Rotate level.
      if (Rotating && !ShowingMenu && SavedLevel == null)
      {
        // 22.5° per second is one full turn every 16 seconds. Rotation pauses while the menu is
        // open and while a saved level is still fading in.
        GravityAngle = (GravityAngle + Microsoft.Xna.Framework.MathHelper.ToRadians(22.5f) * Game.TimeElapsed) % Microsoft.Xna.Framework.MathHelper.TwoPi;
      }

      // Disable physics sleeping.
      FarseerPhysics.Settings.AllowSleep = false;

      // Compute gravity vector.
      Microsoft.Xna.Framework.Vector2 Gravity = new Microsoft.Xna.Framework.Vector2((float)Math.Cos(GravityAngle), (float)Math.Sin(GravityAngle));
      // Gravity's direction follows GravityAngle with a strength of 15. Sleeping is switched off
      // just before this so that bodies at rest still react as the direction turns.
      World.Gravity = Gravity * 15.0f;

      // Step physics.
      World.Step(Game.TimeElapsed);

      // Update player.
      Player.Update();

      // Update skybox.
      Skybox.View = Microsoft.Xna.Framework.Matrix.CreateLookAt(Skybox.CameraPosition, Microsoft.Xna.Framework.Vector3.Transform(new Microsoft.Xna.Framework.Vector3(0, 0.5f, 1),
          Microsoft.Xna.Framework.Matrix.CreateFromAxisAngle(Microsoft.Xna.Framework.Vector3.Up, (float)(Game.TotalTime * 0.02 % 1.0) * Microsoft.Xna.Framework.MathHelper.TwoPi)), Microsoft.Xna.Framework.Vector3.Up);

      // Update inputs on tile effect.
      TileEffect.Parameters["DirectionalLightDirection"].SetValue(Microsoft.Xna.Framework.Vector3.Normalize(new Microsoft.Xna.Framework.Vector3(Gravity.X, Gravity.Y, -1)));
      // The light direction above follows gravity, with -1 in Z so it also points into the tiles.
      TileEffect.Parameters["SpecularColor"].SetValue(Microsoft.Xna.Framework.Vector4.One);

      // Create projection and view matrices on level rotation.
      CameraPosition = new Microsoft.Xna.Framework.Vector3(Player.Position, 8.0f);
      // The camera sits 8 units above the player and looks straight down -Z.
      Projection = Microsoft.Xna.Framework.Matrix.CreatePerspectiveFieldOfView(Microsoft.Xna.Framework.MathHelper.ToRadians(60.0f), Game.GraphicsDevice.Viewport.AspectRatio, 1.0f, 1000.0f);
      // Rolling by -GravityAngle - π/2 keeps gravity pointing down on screen. At 270° the roll is
      // -2π, which is no rotation at all.
      View = Microsoft.Xna.Framework.Matrix.CreateLookAt(CameraPosition, new Microsoft.Xna.Framework.Vector3(CameraPosition.X, CameraPosition.Y, 0), Microsoft.Xna.Framework.Vector3.Up)
          * Microsoft.Xna.Framework.Matrix.CreateRotationZ(-GravityAngle - Microsoft.Xna.Framework.MathHelper.PiOver2);

      // Update time on level.
      if (Player.HasControl)
      {
        // Level time only runs while the player has control, so the menu, warp-in and tally do not
        // count.
        Game.GameState.Time += Game.TimeElapsed;
      }

      // Update model matrices.
      CoinRadians = (CoinRadians + Microsoft.Xna.Framework.MathHelper.TwoPi * (float)(Game.TimeElapsed / 1.5)) % Microsoft.Xna.Framework.MathHelper.TwoPi;
      // Coins make one turn every 1.5 seconds and power-ups one every 2 seconds.
      PowerupRadians = (PowerupRadians + Microsoft.Xna.Framework.MathHelper.TwoPi * (float)(Game.TimeElapsed / 2.0)) % Microsoft.Xna.Framework.MathHelper.TwoPi;
      // Coins are scaled per axis and tilted 45° while spinning about yaw.
      Coins.World = Microsoft.Xna.Framework.Matrix.CreateScale(0.008f * new Microsoft.Xna.Framework.Vector3(0.8f, 0.8f, 1.5f)) *
          Microsoft.Xna.Framework.Matrix.CreateFromYawPitchRoll(CoinRadians, Microsoft.Xna.Framework.MathHelper.ToRadians(45.0f), 0);
      // The pulse term |t mod 1 × 2 - 1|⁴ goes 1 to 0 to 1 each second, so the scale swings
      // between 0.0104 × 0.75 and 0.0104 × 1.0. The last rotation keeps the heart aligned with
      // gravity.
      Hearts.World = Microsoft.Xna.Framework.Matrix.CreateRotationZ(Microsoft.Xna.Framework.MathHelper.PiOver2) * Microsoft.Xna.Framework.Matrix.CreateScale(0.0104f *
          (0.75f + (float)Math.Pow(Math.Abs(Game.TotalTime % 1.0 * 2.0 - 1.0), 4) * 0.25f)) *
          Microsoft.Xna.Framework.Matrix.CreateRotationX(GravityAngle + Microsoft.Xna.Framework.MathHelper.PiOver2);
      // Power-ups spin about yaw with the same 45° tilt as coins.
      Powerups.World = Microsoft.Xna.Framework.Matrix.CreateScale(0.008f) *
          Microsoft.Xna.Framework.Matrix.CreateFromYawPitchRoll(PowerupRadians, Microsoft.Xna.Framework.MathHelper.ToRadians(45.0f), 0);
      // Barriers turn once every 4 seconds in both yaw and pitch, with pitch offset by 22.5°.
      SpecialCrystalBarriers.World = Microsoft.Xna.Framework.Matrix.CreateScale(0.010640001f) *
          Microsoft.Xna.Framework.Matrix.CreateFromYawPitchRoll(Microsoft.Xna.Framework.MathHelper.ToRadians((float)(Game.TotalTime % 4.0 / 4.0 * 360.0)),
              Microsoft.Xna.Framework.MathHelper.ToRadians((float)(22.5 + Game.TotalTime % 4.0 / 4.0 * 360.0)), 0);

      // Update exit matrices.
      ExitOn.World = ExitOff.World = Microsoft.Xna.Framework.Matrix.CreateScale(0.016f) * Microsoft.Xna.Framework.Matrix.CreateRotationY(Microsoft.Xna.Framework.MathHelper.PiOver2) *
          Microsoft.Xna.Framework.Matrix.CreateTranslation(-1, 0, 0) * Microsoft.Xna.Framework.Matrix.CreateRotationX((float)(Microsoft.Xna.Framework.MathHelper.TwoPi / 8 * Game.TotalTime));

      // Update key matrices.
      foreach (var Key in LockKeys)
      {
        // All four key renderers share the same fixed orientation and scale.
        Key.World = Microsoft.Xna.Framework.Matrix.CreateRotationY(Microsoft.Xna.Framework.MathHelper.PiOver2) * Microsoft.Xna.Framework.Matrix.CreateScale(0.012800001f);
      }

      // Keep active tiles updated (after animation starts).
      UpdateActiveTiles();

      // Create bounding frustum.
      var CameraBoundingFrustum = new Microsoft.Xna.Framework.BoundingFrustum(View * Projection);
      // Far-plane corners, entries 4–7, are cast onto the tile plane to find the visible tile
      // range.
      CameraBoundingFrustum.GetCorners(CameraFrustumCorners);

      // Compute bounds of each surface of level.
      Microsoft.Xna.Framework.Vector2 Mins = new Microsoft.Xna.Framework.Vector2(float.MaxValue, float.MaxValue);
      Microsoft.Xna.Framework.Vector2 Maxes = new Microsoft.Xna.Framework.Vector2(float.MinValue, float.MinValue);
      // An XNA plane satisfies N·P + D = 0, so this is the plane z = -0.5.
      Microsoft.Xna.Framework.Plane ZPlane = new Microsoft.Xna.Framework.Plane(Microsoft.Xna.Framework.Vector3.UnitZ, 0.5f);
      // Mins and Maxes start at the opposite extremes so the first corner sets them.
      for (int i = 4; i < 8; i++)
      {
        // Compute position of corner on tile plane.
        Microsoft.Xna.Framework.Vector3 PlanePosition = CameraFrustumCorners[i] - CameraPosition;
        // The direction is not normalised. Intersects then returns the multiple of PlanePosition
        // that reaches the plane, so CameraPosition + PlanePosition × t is the hit point.
        Microsoft.Xna.Framework.Ray Ray = new Microsoft.Xna.Framework.Ray(CameraPosition, PlanePosition);
        // The far corners lie past the plane, so the ray is expected to hit it.
        Microsoft.Xna.Framework.Vector3 PlaneIntersection = CameraPosition + PlanePosition * Ray.Intersects(ZPlane).Value;

        // Adjust min and max values to account for tile edges.
        if (PlaneIntersection.X < Mins.X)
        {
          Mins.X = PlaneIntersection.X;
        }
        if (PlaneIntersection.Y < Mins.Y)
        {
          Mins.Y = PlaneIntersection.Y;
        }
        if (PlaneIntersection.X > Maxes.X)
        {
          Maxes.X = PlaneIntersection.X;
        }
        if (PlaneIntersection.Y > Maxes.Y)
        {
          Maxes.Y = PlaneIntersection.Y;
        }
      }
      // Tiles are centred on integers and tile X spans X - 0.5 to X + 0.5. Adding 0.5 and flooring
      // gives the tile index: 3.7 becomes 4.2, which is tile 4.
      Mins += new Microsoft.Xna.Framework.Vector2(0.5f, 0.5f);
      Maxes += new Microsoft.Xna.Framework.Vector2(0.5f, 0.5f);

      // Compute the draw bounds in tile space.
      int DrawX1 = Math.Max((int)Math.Floor(Mins.X), 0);
      // Clamped to the map so the draw loop never indexes outside TileMap.
      int DrawY1 = Math.Max((int)Math.Floor(Mins.Y), 0);
      int DrawX2 = Math.Min((int)Math.Floor(Maxes.X), Level.Width - 1);
      int DrawY2 = Math.Min((int)Math.Floor(Maxes.Y), Level.Height - 1);

      // Rebuild the visible tile instances every frame.
      foreach (var CurrTileRenderer in TileRenderers)
      {
        // Instances are rebuilt from scratch each frame, so a renderer holds only tiles in view
        // this frame.
        CurrTileRenderer.Clear();
      }
      if (Level != null)
      {
        // Each tile goes to at most one renderer, chosen by ID range; IDs such as 255 match no
        // branch and draw nothing.
        for (int Y = DrawY1; Y <= DrawY2; Y++)
        {
          for (int X = DrawX1; X <= DrawX2; X++)
          {
            // Get tile properties.
            Tile ThisTile = Level.TileMap[X, Y];

            // Draw tile model(s).
            if (ThisTile.TileID >= 17 && ThisTile.TileID <= 20)
            {
              // The Z component carries the rotation: IDs 17–20 map to 0°, 90°, 180° and 270°.
              // Edge tiles draw both an outer and an inner mesh.
              OuterEdges.Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, (ThisTile.TileID - 17) * Microsoft.Xna.Framework.MathHelper.PiOver2), 1.0f));
              InnerEdges.Add(new GemTileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, (ThisTile.TileID - 17) * Microsoft.Xna.Framework.MathHelper.PiOver2), new Microsoft.Xna.Framework.Color(255, 255, 255)));
            }
            else if (ThisTile.TileID >= 21 && ThisTile.TileID <= 24)
            {
              CCWCorners.Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, (ThisTile.TileID - 21) * Microsoft.Xna.Framework.MathHelper.PiOver2), 1.0f));
            }
            else if (ThisTile.TileID >= 25 && ThisTile.TileID <= 28)
            {
              CWCorners.Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, (ThisTile.TileID - 25) * Microsoft.Xna.Framework.MathHelper.PiOver2), 1.0f));
            }
            else if (ThisTile.TileID >= 48 && ThisTile.TileID <= 59)
            {
              // Gem colour comes from the table by ID minus 48.
              Gems.Add(new GemTileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0), GemColor[ThisTile.TileID - 48]));
            }
            else if (ThisTile.TileID >= 42 && ThisTile.TileID <= 47)
            {
              // Brightness shifts by 0.2 - (HitPoints - 1) × 0.4: 1 hit point adds 0.2 and 2 hit
              // points subtract 0.2.
              Microsoft.Xna.Framework.Color Color = new Microsoft.Xna.Framework.Color(CrystalColor[ThisTile.TileID - 42].ToVector3() +
                  new Microsoft.Xna.Framework.Vector3(0.2f - (ThisTile.HitPoints - 1) * 0.4f));
              // A crystal with a running timer is drawn by the exploding renderer instead. Its
              // progress, 1 - Timer / CrystalExplodeLength, runs from 0 to 1.
              if (ThisTile.Timer == 0)
              {
                Crystals.Add(new GemTileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0), Color));
              }
              else
              {
                // When the timer ends, UpdateActiveTiles replaces the tile with 255, so no crystal
                // is drawn any more.
                ExplodingCrystals.Add(new ExplodingCrystalTileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0), Color, 1.0f - ThisTile.Timer / Player.CrystalExplodeLength));
              }
            }
            else if (ThisTile.TileID == 40)
            {
              // The scale follows the bounce timer t out of L: t = L gives 1 + Lerp(0, 1, 0.6) ×
              // 0.5 = 1.3, t = L/2 gives 1.5, and t near 0 eases back to 1.0.
              Bouncers.Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0),
                  ThisTile.Timer > 0 ? (1.0f + Microsoft.Xna.Framework.MathHelper.Lerp((float)Math.Sin((1.0f - ThisTile.Timer / Player.BounceLength) * Math.PI),
                      1, (float)Math.Pow(ThisTile.Timer / Player.BounceLength, 2) * 0.6f) * 0.5f) : 1.0f));
            }
            else if (ThisTile.TileID == 41)
            {
              Spikes.Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0), 1.0f));
            }
            else if (ThisTile.TileID == 13)
            {
              // A running timer shrinks the coin from full size to zero over ShrinkLength, after
              // which the tile becomes 255.
              Coins.Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0), ThisTile.Timer > 0 ? ThisTile.Timer / Player.ShrinkLength : 1.0f));
            }
            else if (ThisTile.TileID >= 7 && ThisTile.TileID <= 9)
            {
              // IDs 7, 8 and 9 give base sizes 0.6, 0.8 and 1.0, each shrunk by the same timer
              // rule.
              Hearts.Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0), (0.6f + (ThisTile.TileID - 7) * 0.2f) *
                  (ThisTile.Timer > 0 ? ThisTile.Timer / Player.ShrinkLength : 1.0f)));
            }
            else if (ThisTile.TileID == 10 && ThisTile.HitPoints != -1)
            {
              // HitPoints -1 marks a power-up waiting to respawn; it is not drawn.
              Powerups.Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0), ThisTile.Timer > 0 ? ThisTile.Timer / Player.ShrinkLength : 1.0f));
            }
            else if (ThisTile.TileID >= 2 && ThisTile.TileID <= 5)
            {
              // Keys 2–5 use renderers 0–3, matching the order of the textures in Load.
              LockKeys[ThisTile.TileID - 2].Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0), ThisTile.Timer > 0 ? ThisTile.Timer / Player.ShrinkLength : 1.0f));
            }
            else if (ThisTile.TileID >= 95 && ThisTile.TileID <= 98)
            {
              // Locks 95–98 use renderers 0–3 with the same textures as the keys.
              Locks[ThisTile.TileID - 95].Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0), ThisTile.Timer > 0 ? ThisTile.Timer / Player.ShrinkLength : 1.0f));
            }
            else if (ThisTile.TileID == 100)
            {
              // A special crystal at rest draws its barrier and core; while its timer runs it uses
              // the exploding renderer with a fixed colour.
              if (ThisTile.Timer == 0)
              {
                SpecialCrystalBarriers.Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0), 1.0f));
                SpecialCrystals.Add(new GemTileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0), new Microsoft.Xna.Framework.Color(0.8666667f, 0.3137255f, 0)));
              }
              else
              {
                ExplodingCrystals.Add(new ExplodingCrystalTileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, 0), new Microsoft.Xna.Framework.Color(0.8666667f, 0.3137255f, 0), 1.0f - ThisTile.Timer / Player.CrystalExplodeLength));
              }
            }
            else if (ThisTile.TileID >= 30 && ThisTile.TileID <= 31)
            {
              // The model's Z rotation comes from the ID and the flip flags.
              Emitters.Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(X, Y, Microsoft.Xna.Framework.MathHelper.ToRadians(
                  (ThisTile.TileID - 30) % 2 == 1 ? (ThisTile.VertFlip ? 270 : 90) : (ThisTile.HorzFlip ? 0 : 180))), 1.0f));
            }
          }
        }

        // Set exit icon based on player's coins.
        if (Game.GameState.Coins >= Level.CoinsNeeded)
        {
          // The exit is added outside the visible-range loop; it is lit once the coin target is
          // met.
          ExitOn.Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(ExitLocation.X, ExitLocation.Y, 0), 1.0f));
        }
        else
        {
          ExitOff.Add(new TileInstanceVertex(new Microsoft.Xna.Framework.Vector3(ExitLocation.X, ExitLocation.Y, 0), 1.0f));
        }
      }
      // Instances are uploaded after all renderers have been filled.
      foreach (var CurrTileRenderer in TileRenderers)
      {
        CurrTileRenderer.Update();
      }

      // Update emitters.
      LinkedListNode<FAFEmitter> Next;
      // Next is read before Update so removing the current node does not break the walk.
      for (var Current = FAFEmitters.First; Current != null; Current = Next)
      {
        Next = Current.Next;
        // The menu flag is passed so emitters can pause.
        if (!Current.Value.Update(Game.GameTime, ShowingMenu))
        {
          FAFEmitters.Remove(Current);
        }
      }
      if (FireHazardEmitters != null)
      {
        for (int i = 0; i < FireHazardEmitters.Length; i++)
        {
          // Fire emitters also get the camera frustum.
          FireHazardEmitters[i].Update(Game.GameTime, this, CameraBoundingFrustum);
        }
      }
      foreach (var CurrPSystem in ParticleSystems)
      {
        CurrPSystem.Update(Game.GameTime);
        // Camera matrices are set after stepping, using this frame's view.
        CurrPSystem.SetCamera(View, Projection);
      }

      // Update hint timer.
      if (HintTimer > 0.0f)
      {
        // The hint counts down to exactly zero, which the check below relies on.
        HintTimer = Math.Max(HintTimer - Game.TimeElapsed, 0.0f);

        // Change hint if timer just expired.
        if (HintTimer == 0.0f && HintType == eHintType.NewGame)
        {
          // The new-game hint chains into the par-time hint for another 10 seconds.
          HintType = eHintType.NewLevel;
          HintTimer = HintLength = 10.0f;
        }
      }

      // Play bonus sound after two seconds.
      if (EndOfLevelTime >= 2.0f && BonusPointsSoundID == -1)
      {
        // The tally starts counting at 2 seconds in Draw, so the looping sound starts then.
        BonusPointsSoundID = AudioSystem.PlayEffect("BonusPoints", 0.3f, true);
      }

      // Stop the bonus sound once the tally is complete.
      if (EndOfLevelContinueTime == 0.0f)
      {
        // Draw sets the continue time to exactly 0 when the tally empties. This Update sees that 0
        // once before adding elapsed time, so the stop and completion sound run a single time.
        AudioSystem.StopPlayingEffect(BonusPointsSoundID);
        AudioSystem.PlayEffect("BonusPointsComplete", 0.5f, false);
      }

      // Update end of level timer.
      if (EndOfLevelTime >= 0.0f)
      {
        // Both timers stay at -1 until set, then grow each frame.
        EndOfLevelTime += Game.TimeElapsed;
      }
      if (EndOfLevelContinueTime >= 0.0f)
      {
        EndOfLevelContinueTime += Game.TimeElapsed;
      }

      // Disable menu items based on licensed.
      IsMenuItemVisible[1] = !Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode;
      // Save is hidden in trial mode. Buy shows only in trial mode with a signed-in gamer allowed
      // to purchase content.
      IsMenuItemVisible[2] = Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode && Microsoft.Xna.Framework.GamerServices.Gamer.SignedInGamers[Game.PlayerIndex.Value] != null
          && Microsoft.Xna.Framework.GamerServices.Gamer.SignedInGamers[Game.PlayerIndex.Value].Privileges.AllowPurchaseContent;
      // If the selected item was just hidden, the selection falls back to Resume.
      if (!IsMenuItemVisible[SelectedMenuItem])
      {
        SelectedMenuItem = 0;
      }

      // Update menu input once transitioned.
      if (State == GameScreenState.Active)
      {
        // Handle end of level input.
        if (EndOfLevelContinueTime >= 0.0f)
        {
          // The continue input works once the tally has finished, during the Active state only.
          if (Microsoft.Xna.Framework.Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Space) || Microsoft.Xna.Framework.Input.GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.A) || Microsoft.Xna.Framework.Input.GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.X))
          {
            // Move on to game end or title screen if the next level isn't licensed.
            if (Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode && Game.GameState.Level >= 2)
            {
              // In trial mode, finishing level index 2 or beyond returns to the title screen
              // instead of loading the next level.
              Game.GameScreens.GameScreen = new TitleScreen();
            }
            else if (Game.GameState.Level < LevelInfos.Count - 1)
            {
              // A new screen with Reset false advances GameState.Level by one on its first Update.
              Game.GameScreens.GameScreen = new PlayScreen(false);
            }
            else
            {
              Game.GameScreens.GameScreen = new EndScreen();
            }
          }
        }

        // Do in-game input if not already in menu.
        if (!ShowingMenu && Player.HasControl)
        {
          // Go to menu.
          if (Microsoft.Xna.Framework.Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Escape) ||
              Microsoft.Xna.Framework.Input.GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.Back) || Microsoft.Xna.Framework.Input.GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.Start))
          {
            // Draw leaves the menu overlay off while TakeSaveImage is set, and menu input below
            // waits for it to clear.
            Game.TakeSaveImage = true;
            ShowingMenu = true;
            SelectedMenuItem = 0;
            Player.SetPlayerControl(false);
          }
        }

        // Update save/load GUI.
        if (!SaveLoadSystem.Update() && ShowingMenu && !Game.TakeSaveImage)
        {
          // When the save/load process finishes, the repeat timers reset and the action counts as
          // held, so the press that closed it does not also pick a menu item.
          if (SaveLoadSystem.ProcessCompleted)
          {
            UpPressTimer = DownPressTimer = 0;
            WasPressingAction = true;
          }

          // Change menu selection.
          if (Microsoft.Xna.Framework.Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up) ||
              Microsoft.Xna.Framework.Input.GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickUp) ||
              Microsoft.Xna.Framework.Input.GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadUp))
          {
            // The first press moves at once because the timer is 0. While held, it moves again
            // each time the timer passes 0.5 seconds, since the timer restarts at 0 on each move.
            if (UpPressTimer == 0 || UpPressTimer > 0.5f)
            {
              UpPressTimer = 0;
              // Hidden items are skipped, stopping at 0. Example: with Buy hidden and Quit
              // selected, up goes 3, then 2 (hidden), then 1.
              do
              {
                SelectedMenuItem = Math.Max(SelectedMenuItem - 1, 0);
              } while (!IsMenuItemVisible[SelectedMenuItem] && SelectedMenuItem > 0);
            }
            // Counts how long the input has been held since the last move.
            UpPressTimer += Game.TimeElapsed;
          }
          else
          {
            UpPressTimer = 0;
          }
          if (Microsoft.Xna.Framework.Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down) ||
              Microsoft.Xna.Framework.Input.GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickDown) ||
              Microsoft.Xna.Framework.Input.GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadDown))
          {
            if (DownPressTimer == 0 || DownPressTimer > 0.5f)
            {
              DownPressTimer = 0;
              // The same skip going down, stopping at the last item: from Save, down passes the
              // hidden Buy to Quit.
              do
              {
                SelectedMenuItem = Math.Min(SelectedMenuItem + 1, MenuItems.Length - 1);
              } while (!IsMenuItemVisible[SelectedMenuItem] && SelectedMenuItem < MenuItems.Length - 1);
            }
            DownPressTimer += Game.TimeElapsed;
          }
          else
          {
            DownPressTimer = 0;
          }

          // Process menu selection.
          if (Microsoft.Xna.Framework.Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Space) || Microsoft.Xna.Framework.Input.GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.A) || Microsoft.Xna.Framework.Input.GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.X))
          {
            // Acts only on the frame the action input goes down.
            if (!WasPressingAction)
            {
              // Exit menu.
              if (SelectedMenuItem == 0)
              {
                ShowingMenu = false;
                Player.SetPlayerControl(true);
              }
              // Save game.
              else if (SelectedMenuItem == 1)
              {
                // Saving calls back into GetSavedLevel through the save/load system.
                SaveLoadSystem.BeginSaveProcess(this);
              }
              // Go to marketplace.
              else if (SelectedMenuItem == 2)
              {
                // Any exception from the marketplace call is swallowed, so the menu stays open.
                try
                {
                  Microsoft.Xna.Framework.GamerServices.Guide.ShowMarketplace(Game.PlayerIndex.Value);
                }
                catch { }
              }
              // Go to title screen.
              else if (SelectedMenuItem == 3)
              {
                Game.GameScreens.GameScreen = new TitleScreen();
              }
            }
            // While the action input is held, Update returns here and the flag below is not
            // cleared.
            WasPressingAction = true;
            return;
          }
          // Reached when the action input is released.
          WasPressingAction = false;
        }
      }
    }

    /// <summary>
    /// Builds a save from the live level. The active-tile pass forces all pending effects and
    /// records the real tiles, and lock markers return to 1 so loading rebuilds the lock bodies.
    /// The player and level then write themselves, and the recorded tiles are put back so play
    /// continues unchanged.
    /// </summary>
    public SavedLevel GetSavedLevel()
    {
      // Update tiles one last time (forcing the saving path).
      UpdateActiveTiles(true);

      // Reset lock markers.
      for (int Y = 0; Y < Level.Height; Y++)
      {
        for (int X = 0; X < Level.Width; X++)
        {
          ushort TileID = Level.TileMap[X, Y].TileID;
          // Only locks already built into bodies carry 2; putting them back to 1 lets the loaded
          // level's build pass find them again.
          if (TileID >= 95 && TileID <= 98 && Level.TileMap[X, Y].HitPoints == 2)
          {
            Level.TileMap[X, Y].HitPoints = 1;
          }
        }
      }

      // Create level.
      SavedLevel SavedLevel = new SavedLevel();
      // Restoring the angle keeps the saved gravity and camera orientation.
      SavedLevel.LevelRotation = GravityAngle;
      Player.SaveToSavedLevel(SavedLevel);
      Level.SaveToSavedLevel(SavedLevel);

      // Restore the tile state.
      for (int i = 0; i < NumTempTiles; i++)
      {
        // Undoes the forced expiry from the saving pass at each active tile's location.
        Level.TileMap[TempTiles[i].X, TempTiles[i].Y] = TempTiles[i].Tile;
      }

      return SavedLevel;
    }

    /// <summary>
    /// Draws the 3D scene, then the HUD in fixed 1280 by 720 screen coordinates, then the hint,
    /// end-of-level tally, pause menu, save/load messages and transition fade, in that order.
    /// </summary>
    public override void Draw()
    {
      // Reset depth stencil state.
      Game.GraphicsDevice.DepthStencilState = Microsoft.Xna.Framework.Graphics.DepthStencilState.Default;

      // Clear and don't draw further if not loaded yet.
      if (Level == null)
      {
        // Until the first Update creates the level, the screen is fully faded.
        Game.DrawFade(1.0f);
        return;
      }

      // Draw scene unless debugging.
      if (!Debug)
      {
        // Draw skybox.
        Skybox.Draw();

        // Draw tiles.
        foreach (var CurrTileRenderer in TileRenderers)
        {
          // Renderers draw in the order Load registered them.
          CurrTileRenderer.Render();
        }

        // Draw player.
        if (Player != null)
        {
          Player.Draw();
        }

        // Draw particle systems.
        foreach (var CurrPSystem in ParticleSystems)
        {
          CurrPSystem.Draw(Game.GameTime);
        }
        if (FireHazardEmitters != null)
        {
          foreach (var CurrEmitter in FireHazardEmitters)
          {
            CurrEmitter.Draw(Game.GameTime);
          }
        }
      }

      // Create counter strings.
      string Score = Game.GameState.Score.ToString("D");
      // The level is shown counting from 1.
      string LevelString = "Level " + (Game.GameState.Level + 1).ToString("D");
      // Example: 125.7 seconds gives 125, which shows as 2:05.
      int Seconds = (int)Game.GameState.Time, Minutes = Seconds / 60, Sec = Seconds % 60;

      // Draw HUD.
      Game.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Immediate, Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend);

      // Draw left GUI window.
      int GUIWidth = Level.CoinsNeeded < 750 ? 330 : 355;
      // The coin panel widens to 355 pixels when the target is 750 or more; the right panel
      // mirrors this width with its right edge at 1167.
      SaveLoadSystem.DrawGUIWindow(new Microsoft.Xna.Framework.Rectangle(113, 60, GUIWidth, 48));

      // Draw hit points.
      Game.SpriteBatch.Draw(HeartIcon, new Microsoft.Xna.Framework.Vector2(128, 72), null, Microsoft.Xna.Framework.Color.White, 0, Microsoft.Xna.Framework.Vector2.Zero, 1.5f,
          Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
      Game.SpriteBatch.DrawString(CounterFont, "x" + Game.GameState.HitPoints.ToString("D"), new Microsoft.Xna.Framework.Vector2(158, 70), Microsoft.Xna.Framework.Color.White);

      // Draw collected and required coins.
      Game.SpriteBatch.Draw(CoinIcon, new Microsoft.Xna.Framework.Vector2(226, 72), Microsoft.Xna.Framework.Color.White);
      // The coin count turns yellow once the exit is open.
      Game.SpriteBatch.DrawString(CounterFont, "x" + Game.GameState.Coins.ToString("D"), new Microsoft.Xna.Framework.Vector2(256, 70),
          Game.GameState.Coins >= Level.CoinsNeeded ? Microsoft.Xna.Framework.Color.Yellow : Microsoft.Xna.Framework.Color.White);
      // The "of" label moves right for the wider panel.
      Game.SpriteBatch.DrawString(CounterFont, "of " + Level.CoinsNeeded.ToString("D"), new Microsoft.Xna.Framework.Vector2(Level.CoinsNeeded < 750 ? 336 : 350, 70), Microsoft.Xna.Framework.Color.Yellow);

      // Draw middle GUI window.
      SaveLoadSystem.DrawGUIWindow(new Microsoft.Xna.Framework.Rectangle(545, 60, 190, 48));

      // Draw key icons.
      for (int i = 0; i < Game.GameState.HasKey.Length; i++)
      {
        // Key slots are 40 pixels apart, showing the filled icon for each key held.
        Game.SpriteBatch.Draw(Game.GameState.HasKey[i] ? KeyIcons[i] : EmptyKeyIcon, new Microsoft.Xna.Framework.Vector2(560 + i * 40, 74), Microsoft.Xna.Framework.Color.White);
      }

      // Draw right GUI window.
      SaveLoadSystem.DrawGUIWindow(new Microsoft.Xna.Framework.Rectangle(1167 - GUIWidth, 60, GUIWidth, 48));

      // Draw score.
      Game.SpriteBatch.DrawString(CounterFont, Score, new Microsoft.Xna.Framework.Vector2(1152 - CounterFont.MeasureString(Score).X, 70), Microsoft.Xna.Framework.Color.White);

      // Draw bottom-left timer GUI window.
      SaveLoadSystem.DrawGUIWindow(new Microsoft.Xna.Framework.Rectangle(113, 608, 145, 48));

      // Draw time.
      Game.SpriteBatch.DrawString(CounterFont, string.Format("{0:D}:{1:D2}", Minutes, Sec), new Microsoft.Xna.Framework.Vector2(128, 618), Game.GameState.Time < Level.ParTime ? Microsoft.Xna.Framework.Color.White : new Microsoft.Xna.Framework.Color(1, 0.5f, 0.5f));

      // Draw bottom-right GUI window.
      SaveLoadSystem.DrawGUIWindow(new Microsoft.Xna.Framework.Rectangle(1022, 608, 145, 48));

      // Draw level.
      Game.SpriteBatch.DrawString(CounterFont, LevelString, new Microsoft.Xna.Framework.Vector2(1152 - CounterFont.MeasureString(LevelString).X, 618), Microsoft.Xna.Framework.Color.White);

      // Draw hint.
      if (HintTimer > 0.0f)
      {
        // Compute alpha.
        float Alpha = HintTimer > HintLength - 0.5f ? (HintLength - HintTimer) / 0.5f : (HintTimer < 0.5f ? HintTimer / 0.5f : 1.0f);
        // The Alpha above fades in over the first 0.5 seconds and out over the last. With a
        // 10-second hint, a timer of 9.8 gives (10 - 9.8) / 0.5 = 0.4, and a timer of 0.2 gives
        // 0.4 as well.
        Microsoft.Xna.Framework.Color Color = Microsoft.Xna.Framework.Color.White * Alpha;
        float Y = 618;
        // Every hint box is centred in 1280 pixels at Y = 618, with text inset by 15.
        if (HintType == eHintType.NewGame)
        {
          // Inside the 594-pixel box, Jump sits 10 pixels in, Move is centred, and Menu is aligned
          // 10 pixels from the right. Each icon is 30 pixels wide with a 5-pixel gap before its
          // label.
          int Length1 = 10, Length2 = (594 - ((int)CounterFont.MeasureString(": Move").X + 35)) / 2, Length3 = 594 - ((int)CounterFont.MeasureString(": Menu").X + 35 + 10);
          SaveLoadSystem.DrawGUIWindow(new Microsoft.Xna.Framework.Rectangle((1280 - 594) / 2, (int)Y - 10, 594, 48), Alpha);
          Game.SpriteBatch.Draw(TitleScreen.ButtonA, new Microsoft.Xna.Framework.Rectangle((1280 - 594) / 2 + Length1, (int)Y, 30, 30), Color);
          Game.SpriteBatch.DrawString(CounterFont, ": Jump", new Microsoft.Xna.Framework.Vector2((1280 - 594) / 2 + Length1 + 35, Y), Color);
          Game.SpriteBatch.Draw(TitleScreen.LeftThumbstick, new Microsoft.Xna.Framework.Rectangle((1280 - 594) / 2 + Length2, (int)Y, 30, 30), Color);
          Game.SpriteBatch.DrawString(CounterFont, ": Move", new Microsoft.Xna.Framework.Vector2((1280 - 594) / 2 + Length2 + 35, Y), Color);
          Game.SpriteBatch.Draw(TitleScreen.BackButton, new Microsoft.Xna.Framework.Rectangle((1280 - 594) / 2 + Length3, (int)Y, 30, 30), Color);
          Game.SpriteBatch.DrawString(CounterFont, ": Menu", new Microsoft.Xna.Framework.Vector2((1280 - 594) / 2 + Length3 + 35, Y), Color);
        }
        else if (HintType == eHintType.NewLevel)
        {
          // Par seconds are shown as minutes and seconds; 150 shows as 2:30.
          string Text = string.Format("Par Time: {0:D}:{1:D2}", Level.ParTime / 60, Level.ParTime % 60);
          float W = CounterFont.MeasureString(Text).X + 30;
          float X = (1280 - W) / 2;
          SaveLoadSystem.DrawGUIWindow(new Microsoft.Xna.Framework.Rectangle((int)X, (int)Y - 10, (int)W, 48), Alpha);
          Game.SpriteBatch.DrawString(CounterFont, Text, new Microsoft.Xna.Framework.Vector2(X + 15, Y), Color);
        }
        else if (HintType == eHintType.NeedCoins)
        {
          // A fixed 744-pixel box, wide enough for the coin-shortfall sentence.
          SaveLoadSystem.DrawGUIWindow(new Microsoft.Xna.Framework.Rectangle((1280 - 744) / 2, (int)Y - 10, 744, 48), Alpha);
          Game.SpriteBatch.DrawString(CounterFont, "You must collect " + CoinShortfall.ToString("D") + " more coins before exiting", new Microsoft.Xna.Framework.Vector2((1280 - 744) / 2 + 15, Y), Color);
        }
        else if (HintType == eHintType.EncounterPowerup)
        {
          // A two-line box, raised 45 pixels and 93 pixels tall.
          SaveLoadSystem.DrawGUIWindow(new Microsoft.Xna.Framework.Rectangle((1280 - 644) / 2, (int)Y - 10 - 45, 644, 93), Alpha);
          Game.SpriteBatch.DrawString(CounterFont, "Temporary Invulnerability!", new Microsoft.Xna.Framework.Vector2((1280 - 644) / 2 + 15, Y - 45), Color);
          Game.SpriteBatch.DrawString(CounterFont, "(Can also smash special fire crystals)", new Microsoft.Xna.Framework.Vector2((1280 - 644) / 2 + 15, Y), Color);
        }
      }

      Game.SpriteBatch.End();

      // Draw end of level counter.
      if (EndOfLevelTime >= 0.0f)
      {
        // The background darkens to half over the first 2 seconds after the level ends.
        Game.DrawFade(Math.Min(EndOfLevelTime / 2, 1) * 0.5f);
        // Each row slides in from 1000 pixels over 0.75 seconds, starting 0.25 × 0.75 seconds
        // after the one above it.
        float X = EndOfLevelTime / 0.75f;
        Microsoft.Xna.Framework.Vector2 Center = new Microsoft.Xna.Framework.Vector2(290, 180 + 30), NameOffset = new Microsoft.Xna.Framework.Vector2(250, 0), ValueOffset = new Microsoft.Xna.Framework.Vector2(350, 0), BonusOffset = new Microsoft.Xna.Framework.Vector2(500, 0);
        // YSkip is the vertical gap between rows.
        float XStart = 1000, YSkip = 50;
        // These are the same three bonus bases as the score added on unload.
        int CoinBonus = Math.Max(Game.GameState.Coins - Level.CoinsNeeded, 0), HitPointBonus = Game.GameState.HitPoints, TimeBonus = Math.Max(Level.ParTime - (int)Game.GameState.Time, 0);
        // Counting starts 2 seconds after the level ends.
        float EELT = Math.Max(EndOfLevelTime - 2.0f, 0);
        // Remaining amounts fall at 60 seconds, 5 hit points and 25 coins per second, clamped to
        // zero. Example: a time bonus of 25 at 0.2 seconds into counting leaves 25 - 12 = 13.
        int TimeActual = (int)Microsoft.Xna.Framework.MathHelper.Clamp(TimeBonus - (int)(EELT * 60.0f), 0, TimeBonus);
        int HitPointActual = (int)Microsoft.Xna.Framework.MathHelper.Clamp(HitPointBonus - (int)(EELT * 5.0f), 0, HitPointBonus);
        int CoinActual = (int)Microsoft.Xna.Framework.MathHelper.Clamp(CoinBonus - (int)(EELT * 25.0f), 0, CoinBonus);
        // The shown bonuses are the already-counted part times the multipliers: (25 - 13) × 50 =
        // 600.
        int TimeBon = (TimeBonus - TimeActual) * TimeBonusMultiplier;
        int HitPointBon = (HitPointBonus - HitPointActual) * HitPointBonusMultiplier;
        int CoinBon = (CoinBonus - CoinActual) * CoinBonusMultiplier;
        Game.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Immediate, Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend);
        Game.SpriteBatch.DrawString(CounterFont, "Level " + (Game.GameState.Level + 1).ToString("D") + " Cleared!", Center + new Microsoft.Xna.Framework.Vector2(
            Microsoft.Xna.Framework.MathHelper.SmoothStep(XStart, 0, Microsoft.Xna.Framework.MathHelper.Clamp(X, 0, 1)), -25), Microsoft.Xna.Framework.Color.Aqua, 0, Microsoft.Xna.Framework.Vector2.Zero, 1.25f, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
        // The time, life and coin rows each use the same four columns: label, remaining amount,
        // multiplier and earned points.
        Microsoft.Xna.Framework.Vector2 Offset = new Microsoft.Xna.Framework.Vector2(Microsoft.Xna.Framework.MathHelper.SmoothStep(XStart, 0, Microsoft.Xna.Framework.MathHelper.Clamp(X - 0.25f, 0, 1)), YSkip);
        Game.SpriteBatch.DrawString(CounterFont, "Time Bonus:", Center + Offset, Microsoft.Xna.Framework.Color.White);
        Game.SpriteBatch.DrawString(CounterFont, string.Format("{0:D}:{1:D2}", TimeActual / 60, TimeActual % 60), Center + Offset + NameOffset, Microsoft.Xna.Framework.Color.White);
        Game.SpriteBatch.DrawString(CounterFont, "x " + TimeBonusMultiplier.ToString("D"), Center + Offset + ValueOffset, Microsoft.Xna.Framework.Color.White);
        Game.SpriteBatch.DrawString(CounterFont, "= " + TimeBon.ToString("D"), Center + Offset + BonusOffset, Microsoft.Xna.Framework.Color.White);
        Offset = new Microsoft.Xna.Framework.Vector2(Microsoft.Xna.Framework.MathHelper.SmoothStep(XStart, 0, Microsoft.Xna.Framework.MathHelper.Clamp(X - 0.5f, 0, 1)), YSkip * 2);
        Game.SpriteBatch.DrawString(CounterFont, "Life Bonus:", Center + Offset, Microsoft.Xna.Framework.Color.White);
        Game.SpriteBatch.DrawString(CounterFont, HitPointActual.ToString("D"), Center + Offset + NameOffset, Microsoft.Xna.Framework.Color.White);
        Game.SpriteBatch.DrawString(CounterFont, "x " + HitPointBonusMultiplier.ToString("D"), Center + Offset + ValueOffset, Microsoft.Xna.Framework.Color.White);
        Game.SpriteBatch.DrawString(CounterFont, "= " + HitPointBon.ToString("D"), Center + Offset + BonusOffset, Microsoft.Xna.Framework.Color.White);
        Offset = new Microsoft.Xna.Framework.Vector2(Microsoft.Xna.Framework.MathHelper.SmoothStep(XStart, 0, Microsoft.Xna.Framework.MathHelper.Clamp(X - 0.75f, 0, 1)), YSkip * 3);
        Game.SpriteBatch.DrawString(CounterFont, "Coin Bonus:", Center + Offset, Microsoft.Xna.Framework.Color.White);
        Game.SpriteBatch.DrawString(CounterFont, CoinActual.ToString("D"), Center + Offset + NameOffset, Microsoft.Xna.Framework.Color.White);
        Game.SpriteBatch.DrawString(CounterFont, "x " + CoinBonusMultiplier.ToString("D"), Center + Offset + ValueOffset, Microsoft.Xna.Framework.Color.White);
        Game.SpriteBatch.DrawString(CounterFont, "= " + CoinBon.ToString("D"), Center + Offset + BonusOffset, Microsoft.Xna.Framework.Color.White);
        Offset = new Microsoft.Xna.Framework.Vector2(Microsoft.Xna.Framework.MathHelper.SmoothStep(XStart, 0, Microsoft.Xna.Framework.MathHelper.Clamp(X - 1, 0, 1)), YSkip * 4);
        Game.SpriteBatch.DrawString(CounterFont, "Total Bonuses:", Center + Offset, Microsoft.Xna.Framework.Color.White);
        Game.SpriteBatch.DrawString(CounterFont, "= " + (TimeBon + HitPointBon + CoinBon).ToString("D"), Center + Offset + BonusOffset, Microsoft.Xna.Framework.Color.White);
        // The continue prompt starts once all three counters reach zero. It is set only from -1,
        // so later frames do not restart it.
        if (EndOfLevelContinueTime == -1.0f && TimeActual == 0 && HitPointActual == 0 && CoinActual == 0)
        {
          // Update picks up this exact 0 to stop the looping sound.
          EndOfLevelContinueTime = 0.0f;
        }
        if (EndOfLevelContinueTime >= 0.0f)
        {
          // HUD lerp from 0 to 1 over 0.5 seconds.
          float STimer = Microsoft.Xna.Framework.MathHelper.Clamp(EndOfLevelContinueTime * 2, 0, 1);

          // Color based on timer's period.
          Microsoft.Xna.Framework.Color Color = Microsoft.Xna.Framework.Color.Lerp(Microsoft.Xna.Framework.Color.Aqua, Microsoft.Xna.Framework.Color.White, (float)Math.Abs(Math.Cos((EndOfLevelContinueTime - 2) * Math.PI))) * STimer;

          // Draw continue text.
          Offset = new Microsoft.Xna.Framework.Vector2(0, YSkip * 5 + 20);
          // The prompt fades in over 0.5 seconds, and its text colour swings between aqua and
          // white once per second through |cos(πt)|.
          Game.SpriteBatch.DrawString(CounterFont, "Press", Center + Offset, Color, 0, Microsoft.Xna.Framework.Vector2.Zero, 1.25f, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
          // The button icon is placed after the width of "Press " at the 1.25 text scale.
          Microsoft.Xna.Framework.Point ImgPos = new Microsoft.Xna.Framework.Point((int)(Center.X + CounterFont.MeasureString("Press ").X * 1.25f), (int)(Center.Y + Offset.Y));
          Game.SpriteBatch.Draw(TitleScreen.ButtonA, new Microsoft.Xna.Framework.Rectangle(ImgPos.X, ImgPos.Y, 40, 40), Microsoft.Xna.Framework.Color.White * STimer);
          Game.SpriteBatch.DrawString(CounterFont, " to continue...", new Microsoft.Xna.Framework.Vector2(ImgPos.X + 40, ImgPos.Y), 
              Color, 0, Microsoft.Xna.Framework.Vector2.Zero, 1.25f, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
        }
        Game.SpriteBatch.End();
      }

      // Draw pause overlay.
      if (ShowingMenu && !Game.TakeSaveImage)
      {
        // The menu is held back while a save screenshot is pending.
        Game.DrawFade(0.25f);
        Game.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Immediate, Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend);
        // While the save/load system draws its own GUI, the menu list is not drawn.
        if (!SaveLoadSystem.Draw())
        {
          // Only visible items count toward the height, so 3 items start at (720 - 180) / 2 = 270.
          int MenuItemsShown = IsMenuItemVisible.Aggregate(0, (x, y) => x + (y ? 1 : 0));
          int StartY = (720 - MenuItemsShown * MenuItemHeight) / 2;
          for (int i = 0; i < MenuItems.Length; i++)
          {
            if (IsMenuItemVisible[i])
            {
              float Scale = 1.2f;
              Microsoft.Xna.Framework.Vector2 Size = CounterFont.MeasureString(MenuItems[i]) * Scale;
              // Items are centred horizontally at scale 1.2. The selected item pulses between two
              // blues with a period of 0.25 seconds.
              Game.SpriteBatch.DrawString(CounterFont, MenuItems[i], new Microsoft.Xna.Framework.Vector2((1280 - Size.X) / 2, StartY + (MenuItemHeight - Size.Y) / 2), SelectedMenuItem == i ? Microsoft.Xna.Framework.Color.Lerp(
                  Microsoft.Xna.Framework.Color.CornflowerBlue, Microsoft.Xna.Framework.Color.DeepSkyBlue, (float)Math.Abs(Math.Cos(Game.TotalTime * 4 * Math.PI))) : Microsoft.Xna.Framework.Color.White, 0.0f, Microsoft.Xna.Framework.Vector2.Zero, Scale,
                  Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
              StartY += MenuItemHeight;
            }
          }
        }
        Game.SpriteBatch.End();
      }

      // Draw save/load messages.
      SaveLoadSystem.DrawMessages();

      // Overlay play screen transition.
      if (State == GameScreenState.TransitionIn)
      {
        // Fades from black as the transition in progresses, and to black as the transition out
        // progresses.
        Game.DrawFade(1.0f - Percent);
      }
      else if (State == GameScreenState.TransitionOut)
      {
        Game.DrawFade(Percent);
      }
    }

    /// <summary>
    /// One-time loading of shared content. Order matters: TileEffect, the noise textures and
    /// Player.Load must come before the renderers that use them, and the level table is read last.
    /// </summary>
    public static void Load(Game Game)
    {
      // Load textures.
      TileEffect = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Effect>("Effects/Tile");
      // The mesh container for the edge, corner, gem and crystal renderers.
      AllTilesModel = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Model>("Meshes/AllTiles");
      GemRefractionTexture = Game.Content.Load<Microsoft.Xna.Framework.Graphics.TextureCube>("Images/GemRefractions");
      LockNKeyTextures[0] = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Meshes/Textures/locknkey_texport_red");
      LockNKeyTextures[1] = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Meshes/Textures/locknkey_texport_green");
      LockNKeyTextures[2] = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Meshes/Textures/locknkey_texport_blue");
      LockNKeyTextures[3] = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Meshes/Textures/locknkey_texport_yellow");

      // Load images.
      EmptyKeyIcon = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/EmptyKey");
      KeyIcons[0] = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/FullRedKey");
      KeyIcons[1] = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/FullGreenKey");
      KeyIcons[2] = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/FullBlueKey");
      KeyIcons[3] = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/FullYellowKey");
      HeartIcon = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/FullHeart");
      CoinIcon = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/Coin");
      GUIWindow = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/guiMessageBox");
      GUIWindowSelected = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/guiMessageBox-Selected");
      GUIErrorWindow = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/guiErrorBox");
      GUISuccessWindow = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/guiSuccessBox");
      UnusedSlotImage = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/UnusedSlot");
      SlotImageBorder = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/SlotImageBorder");
      SlotLevelBorder = Game.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Images/SlotLevelBorder");

      // Load fonts.
      CounterFont = Game.Content.Load<Microsoft.Xna.Framework.Graphics.SpriteFont>("Fonts/CounterFont");
      // Wider glyph spacing for the HUD font, which the save/load system also uses.
      CounterFont.Spacing = 1;

      // Create gem refraction noise texture.
      GemRefractionNoiseTexture = new Microsoft.Xna.Framework.Graphics.Texture2D(Game.GraphicsDevice, 128, 1, false, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color);
      // A fixed seed gives the same noise on every run. One Random feeds both textures, so the
      // second depends on how many values the first used.
      Random Random = new Random(98325);
      Microsoft.Xna.Framework.Color[] Pixels = new Microsoft.Xna.Framework.Color[GemRefractionNoiseTexture.Width];
      for (int i = 0; i < Pixels.Length; i++)
      {
        Pixels[i] = new Microsoft.Xna.Framework.Color(Random.Next(256), Random.Next(256), Random.Next(256));
      }
      GemRefractionNoiseTexture.SetData(Pixels);
      // A 256 by 1 single-channel texture of values in [0, 1), used by the exploding crystal
      // renderer.
      SimpleNoiseTexture = new Microsoft.Xna.Framework.Graphics.Texture2D(Game.GraphicsDevice, 256, 1, false, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Single);
      float[] SPixels = new float[SimpleNoiseTexture.Width];
      for (int i = 0; i < SPixels.Length; i++)
      {
        SPixels[i] = (float)Random.NextDouble();
      }
      SimpleNoiseTexture.SetData(SPixels);

      // Set color table.
      GemColor[0] = Microsoft.Xna.Framework.Color.Red;
      // Colours for gem tiles 48–59 in order.
      GemColor[1] = Microsoft.Xna.Framework.Color.Green;
      GemColor[2] = new Microsoft.Xna.Framework.Color(0.2f, 0.2f, 1.0f);
      GemColor[3] = new Microsoft.Xna.Framework.Color(0.5f, 0, 0.5f);
      GemColor[4] = Microsoft.Xna.Framework.Color.Yellow;
      GemColor[5] = new Microsoft.Xna.Framework.Color(1, 0.5f, 0);
      GemColor[6] = new Microsoft.Xna.Framework.Color(0, 1, 1);
      GemColor[7] = new Microsoft.Xna.Framework.Color(1, 0, 1);
      GemColor[8] = new Microsoft.Xna.Framework.Color(0, 1, 0.75f);
      GemColor[9] = new Microsoft.Xna.Framework.Color(0.8078431f, 0.5411765f, 0.2784314f);
      GemColor[10] = new Microsoft.Xna.Framework.Color(0.25f, 0.25f, 0.25f);
      GemColor[11] = new Microsoft.Xna.Framework.Color(0.9f, 0.9f, 0.9f);
      // Six crystal colours for tiles 42–47.
      CrystalColor[0] = new Microsoft.Xna.Framework.Color(1.0f, 0.2f, 0.2f);
      CrystalColor[1] = new Microsoft.Xna.Framework.Color(0.2f, 1.0f, 0.2f);
      CrystalColor[2] = new Microsoft.Xna.Framework.Color(0.4f, 0.6f, 1.0f);
      CrystalColor[3] = new Microsoft.Xna.Framework.Color(0.7f, 0.2f, 0.7f);
      CrystalColor[4] = Microsoft.Xna.Framework.Color.Yellow;
      CrystalColor[5] = new Microsoft.Xna.Framework.Color(1, 0.5f, 0);

      // Create general particle systems.
      ParticleSystems.Add(PSPickupExplosion = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/PickupExplosion", 0, 0, new Microsoft.Xna.Framework.Color(), new Microsoft.Xna.Framework.Color()));
      // Shared systems are created with 0 for both size arguments, unlike the per-level fire
      // systems.
      ParticleSystems.Add(PSCoinExplosion = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CoinExplosion", 0, 0, new Microsoft.Xna.Framework.Color(), new Microsoft.Xna.Framework.Color()));
      ParticleSystems.Add(PSHeartExplosion = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/HeartExplosion", 0, 0, new Microsoft.Xna.Framework.Color(), new Microsoft.Xna.Framework.Color()));
      ParticleSystems.Add(PSFireTrail = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/FireTrail", 0, 0, new Microsoft.Xna.Framework.Color(), new Microsoft.Xna.Framework.Color()));
      ParticleSystems.Add(PSStarTrail = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/StarTrail", 0, 0, new Microsoft.Xna.Framework.Color(), new Microsoft.Xna.Framework.Color()));
      ParticleSystems.Add(PSPowerupRespawn = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/PowerupRespawn", 0, 0, new Microsoft.Xna.Framework.Color(), new Microsoft.Xna.Framework.Color()));
      // Six coloured shell-explosion systems, the same count as CrystalColor.
      ParticleSystems.Add(PSCrystalShellExplosions[0] = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CrystalShellExplosion", 0, 0, new Microsoft.Xna.Framework.Color(1.0f, 0.00f, 0.00f, 1.0f), new Microsoft.Xna.Framework.Color(1.0f, 0.63f, 0.63f, 0.63f)));
      ParticleSystems.Add(PSCrystalShellExplosions[1] = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CrystalShellExplosion", 0, 0, new Microsoft.Xna.Framework.Color(0.0f, 1.00f, 0.00f, 1.0f), new Microsoft.Xna.Framework.Color(0.63f, 1.0f, 0.63f, 0.63f)));
      ParticleSystems.Add(PSCrystalShellExplosions[2] = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CrystalShellExplosion", 0, 0, new Microsoft.Xna.Framework.Color(0.0f, 0.00f, 1.00f, 1.0f), new Microsoft.Xna.Framework.Color(0.63f, 0.63f, 1.0f, 0.63f)));
      ParticleSystems.Add(PSCrystalShellExplosions[3] = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CrystalShellExplosion", 0, 0, new Microsoft.Xna.Framework.Color(1.0f, 0.00f, 1.00f, 1.0f), new Microsoft.Xna.Framework.Color(1.0f, 0.63f, 1.0f, 0.63f)));
      ParticleSystems.Add(PSCrystalShellExplosions[4] = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CrystalShellExplosion", 0, 0, new Microsoft.Xna.Framework.Color(1.0f, 1.00f, 0.00f, 1.0f), new Microsoft.Xna.Framework.Color(1.0f, 1.00f, 0.63f, 0.63f)));
      ParticleSystems.Add(PSCrystalShellExplosions[5] = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CrystalShellExplosion", 0, 0, new Microsoft.Xna.Framework.Color(1.0f, 0.50f, 0.00f, 1.0f), new Microsoft.Xna.Framework.Color(1.0f, 0.80f, 0.63f, 0.63f)));
      // Six inner-explosion systems in the same colour order as the shell set.
      ParticleSystems.Add(PSCrystalInnerExplosions[0] = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CrystalInnerExplosion", 0, 0, new Microsoft.Xna.Framework.Color(1.0f, 0.00f, 0.00f, 1.0f), new Microsoft.Xna.Framework.Color(1.0f, 0.63f, 0.63f, 0.63f)));
      ParticleSystems.Add(PSCrystalInnerExplosions[1] = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CrystalInnerExplosion", 0, 0, new Microsoft.Xna.Framework.Color(0.0f, 1.00f, 0.00f, 1.0f), new Microsoft.Xna.Framework.Color(0.63f, 1.0f, 0.63f, 0.63f)));
      ParticleSystems.Add(PSCrystalInnerExplosions[2] = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CrystalInnerExplosion", 0, 0, new Microsoft.Xna.Framework.Color(0.0f, 0.00f, 1.00f, 1.0f), new Microsoft.Xna.Framework.Color(0.63f, 0.63f, 1.0f, 0.63f)));
      ParticleSystems.Add(PSCrystalInnerExplosions[3] = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CrystalInnerExplosion", 0, 0, new Microsoft.Xna.Framework.Color(1.0f, 0.00f, 1.00f, 1.0f), new Microsoft.Xna.Framework.Color(1.0f, 0.63f, 1.0f, 0.63f)));
      ParticleSystems.Add(PSCrystalInnerExplosions[4] = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CrystalInnerExplosion", 0, 0, new Microsoft.Xna.Framework.Color(1.0f, 1.00f, 0.00f, 1.0f), new Microsoft.Xna.Framework.Color(1.0f, 1.00f, 0.63f, 0.63f)));
      ParticleSystems.Add(PSCrystalInnerExplosions[5] = new Particles3D.ParticleSystem(Game, Game.Content, "ParticleSystems/CrystalInnerExplosion", 0, 0, new Microsoft.Xna.Framework.Color(1.0f, 0.50f, 0.00f, 1.0f), new Microsoft.Xna.Framework.Color(1.0f, 0.80f, 0.63f, 0.63f)));

      // Set fonts.
      CrystalSkies.SaveLoadSystem.Font = CounterFont;

      // Load player system.
      Player.Load(Game);

      // Set up renders.
      OuterEdges = AddTileRenderer<TileInstanceVertex>(new SimpleTileRenderer(AllTilesModel, "Tile-Edge-Outer", new Microsoft.Xna.Framework.Color(0.192f, 0.102f, 1.0f)));
      // Registration order here is the tile draw order.
      CWCorners = AddTileRenderer<TileInstanceVertex>(new SimpleTileRenderer(AllTilesModel, "Tile-CornerCW-Outer", new Microsoft.Xna.Framework.Color(0.192f, 0.102f, 1.0f)));
      CCWCorners = AddTileRenderer<TileInstanceVertex>(new SimpleTileRenderer(AllTilesModel, "Tile-CornerCCW-Outer", new Microsoft.Xna.Framework.Color(0.192f, 0.102f, 1.0f)));
      // These renderers use meshes from Player.PlayerModel and take each mesh's texture from its
      // BasicEffect, so Player.Load must already have run.
      Bouncers = AddTileRenderer<TileInstanceVertex>(new TexturedTileRenderer(Player.PlayerModel, "Bumper", Microsoft.Xna.Framework.Color.White, (Player.PlayerModel.Meshes["Bumper"].Effects[0] as Microsoft.Xna.Framework.Graphics.BasicEffect).Texture),
          Microsoft.Xna.Framework.Matrix.CreateScale(0.008f) * Microsoft.Xna.Framework.Matrix.CreateRotationY(Microsoft.Xna.Framework.MathHelper.PiOver2));
      Spikes = AddTileRenderer<TileInstanceVertex>(new TexturedTileRenderer(Player.PlayerModel, "Spiker", Microsoft.Xna.Framework.Color.White, (Player.PlayerModel.Meshes["Spiker"].Effects[0] as Microsoft.Xna.Framework.Graphics.BasicEffect).Texture),
          Microsoft.Xna.Framework.Matrix.CreateScale(0.008f) * Microsoft.Xna.Framework.Matrix.CreateRotationY(Microsoft.Xna.Framework.MathHelper.PiOver2));
      Coins = AddTileRenderer<TileInstanceVertex>(new TexturedTileRenderer(Player.PlayerModel, "Coin", Microsoft.Xna.Framework.Color.White,
          (Player.PlayerModel.Meshes["Coin"].Effects[0] as Microsoft.Xna.Framework.Graphics.BasicEffect).Texture));
      Hearts = AddTileRenderer<TileInstanceVertex>(new SimpleTileRenderer(Player.PlayerModel, "Heart", new Microsoft.Xna.Framework.Color(1.0f, 0.21960784f, 0.18039216f)));
      Powerups = AddTileRenderer<TileInstanceVertex>(new TexturedTileRenderer(Player.PlayerModel, "Powerup", Microsoft.Xna.Framework.Color.White, (Player.PlayerModel.Meshes["Powerup"].Effects[0] as Microsoft.Xna.Framework.Graphics.BasicEffect).Texture));
      SpecialCrystalBarriers = AddTileRenderer<TileInstanceVertex>(new TexturedTileRenderer(Player.PlayerModel, "UnbreakableBarrier", Microsoft.Xna.Framework.Color.White, (Player.PlayerModel.Meshes["UnbreakableBarrier"].Effects[0] as Microsoft.Xna.Framework.Graphics.BasicEffect).Texture));
      ExitOn = AddTileRenderer<TileInstanceVertex>(new TexturedTileRenderer(Player.PlayerModel, "Exit-On", Microsoft.Xna.Framework.Color.White, (Player.PlayerModel.Meshes["Exit-On"].Effects[0] as Microsoft.Xna.Framework.Graphics.BasicEffect).Texture));
      ExitOff = AddTileRenderer<TileInstanceVertex>(new TexturedTileRenderer(Player.PlayerModel, "Exit-Off", Microsoft.Xna.Framework.Color.White, (Player.PlayerModel.Meshes["Exit-Off"].Effects[0] as Microsoft.Xna.Framework.Graphics.BasicEffect).Texture));
      Emitters = AddTileRenderer<TileInstanceVertex>(new TexturedTileRenderer(Player.PlayerModel, "EmitterOrange", Microsoft.Xna.Framework.Color.White, (Player.PlayerModel.Meshes["EmitterOrange"].Effects[0] as Microsoft.Xna.Framework.Graphics.BasicEffect).Texture),
          Microsoft.Xna.Framework.Matrix.CreateScale(new Microsoft.Xna.Framework.Vector3(1.2f, 1.2f, 1) * 0.008f) * Microsoft.Xna.Framework.Matrix.CreateFromYawPitchRoll(Microsoft.Xna.Framework.MathHelper.PiOver2, 0, 0));
      // The four keys share one mesh and differ only by texture index.
      for (int i = 0; i < LockKeys.Length; i++)
      {
        LockKeys[i] = AddTileRenderer<TileInstanceVertex>(new TexturedTileRenderer(Player.PlayerModel, "Key", Microsoft.Xna.Framework.Color.White,
            LockNKeyTextures[i]));
      }
      // Locks use the same texture order, plus their own scale and yaw.
      for (int i = 0; i < Locks.Length; i++)
      {
        Locks[i] = AddTileRenderer<TileInstanceVertex>(new TexturedTileRenderer(Player.PlayerModel, "Lock", Microsoft.Xna.Framework.Color.White,
            LockNKeyTextures[i]), Microsoft.Xna.Framework.Matrix.CreateScale(0.008f) * Microsoft.Xna.Framework.Matrix.CreateFromYawPitchRoll(Microsoft.Xna.Framework.MathHelper.PiOver2, 0, 0));
      }
      // The gem-style renderers share the reflection, refraction and noise textures.
      Gems = AddTileRenderer<GemTileInstanceVertex>(new GemTileRenderer(AllTilesModel, "Tile-Gem", GemReflectionTexture, GemRefractionTexture, GemRefractionNoiseTexture));
      Crystals = AddTileRenderer<GemTileInstanceVertex>(new GemTileRenderer(AllTilesModel, "Tile-Crystal", GemReflectionTexture, GemRefractionTexture, GemRefractionNoiseTexture));
      SpecialCrystals = AddTileRenderer<GemTileInstanceVertex>(new GemTileRenderer(Player.PlayerModel, "UnBreakableCore", GemReflectionTexture, GemRefractionTexture, GemRefractionNoiseTexture),
          Microsoft.Xna.Framework.Matrix.CreateScale(0.008f));
      // The exploding renderer also takes the single-channel noise texture.
      ExplodingCrystals = AddTileRenderer<ExplodingCrystalTileInstanceVertex>(new ExplodingCrystalTileRenderer(AllTilesModel, "Tile-Crystal", GemReflectionTexture, GemRefractionTexture, GemRefractionNoiseTexture, SimpleNoiseTexture));
      InnerEdges = AddTileRenderer<GemTileInstanceVertex>(new SolidGemTileRenderer(AllTilesModel, "Tile-Edge-Inner", GemReflectionTexture, GemRefractionTexture, GemRefractionNoiseTexture));

      // Load level info table.
      using (var LevelInfoFile = new System.IO.StringReader(Game.ReadTextFileFromTitleContainer("Content/Levels/Levels.txt")))
      {
        // Reads exactly 20 lines of the form "id, coins, m:ss". If the file runs out early,
        // ReadLine returns null and the Split call throws.
        for (int i = 0; i < 20; i++)
        {
          int Level = 0, LevelCoins = 0, Time = 0, Time_Minutes, Time_Seconds;
          // Example: "3, 60, 2:30" gives LevelID 3, CoinsNeeded 60 and ParTime 150.
          string S = LevelInfoFile.ReadLine();
          string[] Split = S.Split(',');
          if (Split.Length != 3)
          {
            throw new Exception("Invalid level info entry.");
          }
          // Parsed with the invariant culture so number formats do not depend on the device's
          // locale.
          if (!int.TryParse(Split[0].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out Level))
          {
            throw new Exception("Invalid level info level id.");
          }
          if (!int.TryParse(Split[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out LevelCoins))
          {
            throw new Exception("Invalid level info coins.");
          }
          // The third field must split into exactly minutes and seconds.
          Split = Split[2].Trim().Split(':');
          if (Split.Length != 2 || !int.TryParse(Split[0].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out Time_Minutes)
              || !int.TryParse(Split[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out Time_Seconds))
          {
            throw new Exception("Invalid level info time.");
          }
          // Seconds are not range-checked, so "1:75" gives 135.
          Time = Time_Minutes * 60 + Time_Seconds;
          // Update looks levels up by list position, so line order decides level order; LevelID is
          // stored as read.
          LevelInfos.Add(new LevelInfo() { LevelID = Level, CoinsNeeded = LevelCoins, ParTime = Time });
        }
      }
    }
  }
}
