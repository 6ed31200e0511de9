/*
 * Runs a save and load menu for progress data on an XNA storage device. It asks the player for a
 * device, reads a manifest of slots with thumbnails, lets the player pick a slot with keyboard or
 * gamepad, then writes or reads that slot's XML, binary tile and image files. Each storage step
 * starts an asynchronous XNA call whose callback starts a worker thread. The worker sets volatile
 * completion and failure flags, which Update polls on the game thread to move the menu on;
 * FileOperationInProgress stops operations from overlapping. Callers start with BeginSaveProcess
 * or BeginLoadProcess, then call Update and Draw each frame until ProcessCompleted is true;
 * DrawMessages shows the timed result banner.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Threading;
using System.Text;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
#endregion

namespace CrystalSkies
{
    /// <summary>
    /// A class for saving and loading progress data.
    /// </summary>
    public static class SaveLoadSystem
    {
        /// <summary>
        /// Shared game object that supplies the player index, graphics device, sprite batch, timing
        /// and save image render target; it must be set before any other member runs.
        /// </summary>
        public static Game Game;
        /// <summary>
        /// Font used for all text here; it also decides which characters of a player name can be
        /// drawn.
        /// </summary>
        public static SpriteFont Font;

        /// <summary>
        /// Set by worker threads or refusal paths and reset by Update on the game thread after it
        /// reads them; volatile so each thread sees the other's writes.
        /// </summary>
        static volatile bool ManifestCompleted, SaveCompleted, LoadCompleted;
        /// <summary>
        /// True from the start of an asynchronous storage call until its worker thread or error
        /// path clears it; while true, new manifest, save and load requests are refused.
        /// </summary>
        static volatile bool FileOperationInProgress;
        /// <summary>
        /// Device and manifest from the last successful read, or null after a failure, which
        /// ManifestFailed reports. It is kept between processes so a later save or load can skip
        /// the device selector.
        /// </summary>
        static volatile GameSaveManifestOnDevice Manifest;
        /// <summary>
        /// ManifestAborted marks a cancelled selector or a refused request, which ends quietly;
        /// SaveLoadFailed marks a failed or refused save or load.
        /// </summary>
        static volatile bool ManifestAborted, SaveLoadFailed;

        /// <summary>
        /// Results of a load: LoadGameThread fills both, and BeginLoadProcess clears them first.
        /// </summary>
        public static volatile GameState GameState;
        public static volatile SavedLevel SavedLevel;

        /// <summary>
        /// Saving picks the save or load branch in Update, Draw and EndProcess; PlayScreen supplies
        /// the level to save and is cleared when a save ends.
        /// </summary>
        static bool Saving;
        static PlayScreen PlayScreen;

        /// <summary>
        /// Active while a process runs; ShowingManifest while the slot list is on screen and takes
        /// input; AccessingGameFile once a slot was chosen, which changes the progress text in
        /// Draw.
        /// </summary>
        static bool Active, ShowingManifest, AccessingGameFile;
        /// <summary>
        /// Slot index clamped to 0..5 by Update: 0 to 2 are the left column and 3 to 5 the right,
        /// matching the layout in Draw.
        /// </summary>
        static int SelectedSaveSlot;
        /// <summary>
        /// Edge detection: confirm and Y act only on the frame a press starts. Both are set true at
        /// start so a button still held from opening the menu does nothing.
        /// </summary>
        static bool WasPressingAction, NewDevicePressed;
        /// <summary>
        /// Seconds a direction has been held, used for auto-repeat.
        /// </summary>
        static float DirectionPressTimer;
        /// <summary>
        /// True only during the Update call after the one that ended a process, since Update clears
        /// it first thing.
        /// </summary>
        static bool _ProcessCompleted;
        /// <summary>
        /// Seconds left on each banner: 5 for errors and 3 for success.
        /// </summary>
        static float ErrorMessageTimer, SuccessMessageTimer;
        static string ErrorMessage, SuccessMessage;

        /// <summary>
        /// Valid only while Manifest is non-null; Draw reads it only while the list shows, which
        /// needs a successful read.
        /// </summary>
        static GameSaveManifest GameSaveManifest { get { return Manifest.GameSaveManifest; } }
        static bool ManifestFailed { get { return Manifest == null; } }

        #region Helper Functions

        /// <summary>
        /// Returns the gamertag of the gamer signed in at Game.PlayerIndex, or "Unknown" when none
        /// is signed in or the lookup throws, for example when PlayerIndex has no value.
        /// </summary>
        static string GetUserName()
        {
            try
            {
                return Gamer.SignedInGamers[Game.PlayerIndex.Value] != null ? Gamer.SignedInGamers[Game.PlayerIndex.Value].Gamertag : "Unknown";
            }
            catch { return "Unknown"; }
        }
        #endregion

        #region Game Save Manifest Stuff

        /// <summary>
        /// A missing Manifest.xml or any read or parse error gives a fresh manifest from
        /// GameSaveManifest.New, so a damaged file shows up as empty slots rather than as a
        /// failure.
        /// </summary>
        static GameSaveManifest ReadGameSaveManifest(StorageContainer Container)
        {
            try
            {
                if (!Container.FileExists("Manifest.xml"))
                    return GameSaveManifest.New();

                using (Stream stream = Container.OpenFile("Manifest.xml", FileMode.Open, FileAccess.Read))
                    return GameSaveManifest.ReadFromStream(stream);
            }
            catch { return GameSaveManifest.New(); }
        }

        /// <summary>
        /// Worker thread for device selection. It finishes the selector, opens the container, reads
        /// the manifest and thumbnails, and publishes Manifest. The completion flags are set last,
        /// so Update sees the new Manifest once ManifestCompleted is true.
        /// </summary>
        static void GetGameSaveManifestThread(object ThreadData)
        {
            IAsyncResult Result = ThreadData as IAsyncResult;
            
            // Old thumbnails are released before new ones load. On cancel or failure the catch
            // below sets Manifest to null, so these released images are not drawn again.
            if (Manifest != null) // Dispose old saved images...
                foreach (GameSaveManifestEntry Entry in Manifest.GameSaveManifest)
                    if (Entry.Image != null)
                        Entry.Image.Dispose();

            try
            {
                // EndShowSelector gives null when the player cancels the selector.
                StorageDevice Device = StorageDevice.EndShowSelector(Result);
                if (Device == null)
                {
                    // Records the cancel, then throws into the shared catch, which nulls Manifest.
                    // Update checks ManifestAborted before ManifestFailed, so a cancel ends with
                    // no error message.
                    ManifestAborted = true;
                    throw new Exception();
                }

                IAsyncResult OpenContainerResult = Device.BeginOpenContainer("Crystal Skies Save Files", null, null);
                // Blocks only this worker thread until the container is ready.
                OpenContainerResult.AsyncWaitHandle.WaitOne();
                GameSaveManifest SaveManifest;
                using (StorageContainer Container = Device.EndOpenContainer(OpenContainerResult))
                {
                    // The wait handle is not needed once EndOpenContainer has returned.
                    OpenContainerResult.AsyncWaitHandle.Close();

                    SaveManifest = ReadGameSaveManifest(Container);

                    // Thumbnails load only for slots whose save time is not DateTime.MinValue,
                    // which marks a never-saved slot, and whose image file exists; slot 2 reads
                    // "Image2.png". Other slots keep no image, and Draw shows the unused-slot
                    // picture for them.
                    for (int i = 0; i < GameSaveManifest.SaveSlots; i++)
                    {
                        string ImageFilename = "Image" + i.ToString("D") + ".png";
                        if (SaveManifest[i].SaveTime != DateTime.MinValue && Container.FileExists(ImageFilename))
                            using (Stream stream = Container.OpenFile(ImageFilename, FileMode.Open, FileAccess.Read))
                                SaveManifest[i].Image = Texture2D.FromStream(Game.GraphicsDevice, stream);

                    }
                }
                // Published only after the container has been disposed.
                Manifest = new GameSaveManifestOnDevice() { StorageDevice = Device, GameSaveManifest = SaveManifest };
            }
            catch { Manifest = null; }
            FileOperationInProgress = false;

            ManifestCompleted = true;
        }

        /// <summary>
        /// Passes the async result to a new thread, where GetGameSaveManifestThread does the
        /// blocking container work outside the callback.
        /// </summary>
        static void GetGameSaveManifestCallback(IAsyncResult Result)
        {
            Thread th = new Thread(GetGameSaveManifestThread);
            th.Start(Result);
        }

        /// <summary>
        /// Starts device selection and the manifest read, or reports an outcome at once. Each path
        /// sets ManifestCompleted, here or in the worker thread, so Update always gets a result.
        /// </summary>
        static void GetGameSaveManifest(bool ForceNewDevice = false)
        {
            ManifestAborted = false;
			
			// Refused while another operation runs or a completion Update has not yet read is
			// pending; the refusal counts as an abort, so the process ends without an error
			// message.
			if (FileOperationInProgress | ManifestCompleted)
			{
				ManifestAborted = true;
				ManifestCompleted = true;
				return;
			}

            // Reuses the cached manifest while its device stays connected, so a second save in a
            // session skips the selector; Y in the menu passes ForceNewDevice to pick again.
            if (!ForceNewDevice && Manifest != null && Manifest.StorageDevice.IsConnected)
            {
                ManifestCompleted = true;
                return;
            }

            FileOperationInProgress = true;
            // If BeginShowSelector throws, Manifest is set to null so Update shows the list error,
            // not a silent abort.
            if(!Guide.IsVisible)
			try
			{
				StorageDevice.BeginShowSelector(GetGameSaveManifestCallback, null);
			}
			catch
			{
				FileOperationInProgress = false;
				Manifest = null;
				ManifestCompleted = true;
			}
            else
            {
                // The guide is showing: no device can be chosen now
                FileOperationInProgress = false;
                ManifestAborted = true;
                ManifestCompleted = true;
            }
        }
		
		/// <summary>
		/// Save worker. It puts the new entry in the manifest, then writes Manifest.xml,
		/// Save{n}.xml, Save{n}.bin and Image{n}.png for slot n. Any write error puts the old entry
		/// back, rewrites the manifest and rethrows, so the outer catch sets SaveLoadFailed.
		/// </summary>
		static void SaveGameThread(object ThreadData)
        {
            IAsyncResult Result = ThreadData as IAsyncResult;
            try
            {
                // AsyncState carries the SaveGameInfo built in SaveGame.
                SaveGameInfo Info = (SaveGameInfo)Result.AsyncState;

                using (StorageContainer Container = Info.StorageDevice.EndOpenContainer(Result))
                {
                    // The old entry is kept to restore on failure and to release its thumbnail
                    // after success.
                    GameSaveManifestEntry OldEntry = Info.GameSaveManifest[Info.SaveSlot];
                    // The entry changes in memory before any write, so the Manifest.xml written
                    // next already lists the new save.
                    Info.GameSaveManifest[Info.SaveSlot] = new GameSaveManifestEntry()
                    {
                        SaveTime = DateTime.Now,  UserName = GetUserName(), Level = Game.GameState.Level,
                        Image = Game.RTSaveImageCopy
                    };
                    
                    // The captured texture now belongs to the manifest entry, which releases it on
                    // rollback or when a later save replaces it.
                    Game.RTSaveImageCopy = null;

                    try
                    {
                        using (Stream stream = Container.OpenFile("Manifest.xml", FileMode.Create, FileAccess.Write))
                            Info.GameSaveManifest.WriteToStream(stream);

                        // The XML holds the game state and level; LoadGameThread rebuilds TileMap
                        // from the .bin file after parsing it.
                        using (Stream stream = Container.OpenFile("Save" + Info.SaveSlot.ToString("D") + ".xml", FileMode.Create, FileAccess.Write))
                        {
                            GameStateSaveStruct SaveStruct = new GameStateSaveStruct() { GameState = Game.GameState, SavedLevel = Info.SavedLevel };
                            XmlSerializer XSer = new XmlSerializer(typeof(GameStateSaveStruct));
                            XSer.Serialize(stream, SaveStruct);
                        }

                        using (Stream stream = Container.OpenFile("Save" + Info.SaveSlot.ToString("D") + ".bin", FileMode.Create, FileAccess.Write))
                        {
                            // Tiles are written in index order, width times height of them, so a
                            // 40 by 20 map writes 800; LoadGameThread reads them back in the same
                            // order.
                            BinaryWriter bw = new BinaryWriter(stream);
                            for (int i = 0; i < Info.SavedLevel.TileMapWidth * Info.SavedLevel.TileMapHeight; i++)
                                Info.SavedLevel.TileMap[i].Write(bw);
                        }

                        // Thumbnail is taken from the render target as a square of SaveImageSize
                        // pixels.
                        using (Stream stream = Container.OpenFile("Image" + Info.SaveSlot.ToString("D") + ".png", FileMode.Create, FileAccess.Write))
                            Game.RTSaveImage.SaveAsPng(stream, Game.SaveImageSize, Game.SaveImageSize);
                        
                        // The old thumbnail is released only after every file is written, so a
                        // failed save can still restore it.
                        if (OldEntry.Image != null)
                        {
                            OldEntry.Image.Dispose();
                            OldEntry.Image = null;
                        }
                    }
                    catch
                    {
                        // Rollback: release the new thumbnail, put the old entry back and rewrite
                        // Manifest.xml. If that write throws too, the outer catch still sets the
                        // failure flag.
                        if (Info.GameSaveManifest[Info.SaveSlot].Image != null)
                            Info.GameSaveManifest[Info.SaveSlot].Image.Dispose();
                        Info.GameSaveManifest[Info.SaveSlot] = OldEntry;
                        using (Stream stream = Container.OpenFile("Manifest.xml", FileMode.Create, FileAccess.Write))
                            Info.GameSaveManifest.WriteToStream(stream);

                        // Passes the failure to the outer catch, which sets SaveLoadFailed.
                        throw new Exception();
                    }
                }
            }
            catch { SaveLoadFailed = true; }
            // Runs after success and failure alike, so Update always sees the save finish.
            FileOperationInProgress = false;
            SaveCompleted = true;
        }

        static void SaveGameCallback(IAsyncResult Result)
        {
            Thread th = new Thread(SaveGameThread);
            th.Start(Result);
        }


        /// <summary>
        /// Opens the container for a save. If an operation is running, a completion is pending or
        /// no manifest exists, it reports failure through SaveCompleted instead.
        /// </summary>
        static void SaveGame(int SaveSlot, SavedLevel Level)
        {
            SaveLoadFailed = false;
			
			if (FileOperationInProgress | SaveCompleted | Manifest == null)
			{
				SaveLoadFailed = true;
				SaveCompleted = true;
				return;
			}

            FileOperationInProgress = true;
            try
            {
                // Container name must match the one used by the manifest and load code, or the
                // slot files would not be found.
                Manifest.StorageDevice.BeginOpenContainer("Crystal Skies Save Files", SaveGameCallback, new SaveGameInfo()
                {
                    StorageDevice = Manifest.StorageDevice, GameSaveManifest = Manifest.GameSaveManifest, SaveSlot = SaveSlot,
                    SavedLevel = Level
                });
            }
			catch
			{
				FileOperationInProgress = false;
				SaveLoadFailed = true;
				SaveCompleted = true;
			}
        }

        #endregion

        #region Load Functions

        /// <summary>
        /// Load worker: parses Save{n}.xml into GameState and SavedLevel, then fills the tile map
        /// from Save{n}.bin. Any error sets SaveLoadFailed and nulls SavedLevel, so a non-null
        /// SavedLevel after LoadCompleted marks success.
        /// </summary>
        static void LoadGameThread(object ThreadData)
        {
            IAsyncResult Result = ThreadData as IAsyncResult;
            try
            {
                LoadGameInfo Info = (LoadGameInfo)Result.AsyncState;
                
                using (StorageContainer Container = Info.StorageDevice.EndOpenContainer(Result))
                {
                    using (Stream stream = Container.OpenFile("Save" + Info.SaveSlot.ToString("D") + ".xml", FileMode.Open, FileAccess.Read))
                    {
                        XmlSerializer XSer = new XmlSerializer(typeof(GameStateSaveStruct));
                        GameStateSaveStruct SaveStruct = (GameStateSaveStruct)XSer.Deserialize(stream);
                        GameState = SaveStruct.GameState;
                        SavedLevel = SaveStruct.SavedLevel;
                    }

                    // Array size comes from the parsed dimensions: a 40 by 20 level gets 800
                    // tiles.
                    SavedLevel.TileMap = new Tile[SavedLevel.TileMapWidth * SavedLevel.TileMapHeight];
                    using (Stream stream = Container.OpenFile("Save" + Info.SaveSlot.ToString("D") + ".bin", FileMode.Open, FileAccess.Read))
                    {
                        BinaryReader br = new BinaryReader(stream);
                        for (int i = 0; i < SavedLevel.TileMapWidth * SavedLevel.TileMapHeight; i++)
                            SavedLevel.TileMap[i].Read(br);
                    }
                }
            }
            catch { SaveLoadFailed = true; SavedLevel = null; }
            FileOperationInProgress = false;
            LoadCompleted = true;
        }

        static void LoadGameCallback(IAsyncResult Result)
        {
            Thread th = new Thread(LoadGameThread);
            th.Start(Result);
        }

        /// <summary>
        /// Returns false only for a never-saved slot, which leaves the list on screen. True means a
        /// load started or a failure was already reported through LoadCompleted.
        /// </summary>
        static bool LoadGame(int SaveSlot)
        {
            SaveLoadFailed = false;
			
			if (FileOperationInProgress | LoadCompleted | Manifest == null)
			{
				SaveLoadFailed = true;
				LoadCompleted = true;
				return true;
			}

            // Empty slot: no file access and no flags set.
            if (Manifest.GameSaveManifest[SaveSlot].SaveTime == DateTime.MinValue)
                return false;

            FileOperationInProgress = true;
            try
            {
                // Only the device and slot are needed; the file names come from the slot number.
                Manifest.StorageDevice.BeginOpenContainer("Crystal Skies Save Files", LoadGameCallback, new LoadGameInfo()
                {
                    StorageDevice = Manifest.StorageDevice, SaveSlot = SaveSlot
                });
            }
			catch
			{
				FileOperationInProgress = false;
				SaveLoadFailed = true;
				LoadCompleted = true;
			}
            return true;
        }

        #endregion

        #region Control stuff
 
        /// <summary>
        /// True for one Update call after a process ends by success, failure or abort.
        /// </summary>
        public static bool ProcessCompleted { get { return _ProcessCompleted; } }

        /// <summary>
        /// Starts a save. It keeps the screen that supplies the level, arms the edge flags so held
        /// buttons do nothing, and requests the manifest.
        /// </summary>
        public static void BeginSaveProcess(PlayScreen PlayScreen)
        {
            SaveLoadSystem.PlayScreen = PlayScreen;
            Saving = true;
            Active = true;
            WasPressingAction = true;
            NewDevicePressed = true;
            DirectionPressTimer = 0;

            GetGameSaveManifest();
        }

        /// <summary>
        /// Clears earlier load results, so callers see null until a load succeeds.
        /// </summary>
        public static void BeginLoadProcess()
        {
            Saving = false;
            Active = true;
            WasPressingAction = true;
            NewDevicePressed = true;
            DirectionPressTimer = 0;

            GameState = null;
            SavedLevel = null;

            GetGameSaveManifest();
        }

        /// <summary>
        /// Abort hides the "Game Saved" banner; the load branch ignores it, since loading never
        /// shows a success banner.
        /// </summary>
        static void EndProcess(string ErrorMessage = null, bool Abort = false)
        {
            if (Saving)
                EndSaveProcess(ErrorMessage, Abort);
            else
                EndLoadProcess(ErrorMessage);

        }

        /// <summary>
        /// An error message takes the place of any success banner; a plain end that is not an abort
        /// shows "Game Saved".
        /// </summary>
        static void EndSaveProcess(string ErrorMessage = null, bool Abort = false)
        {
            if (ErrorMessage != null)
            {
                SaveLoadSystem.ErrorMessage = ErrorMessage;
                ErrorMessageTimer = 5.0f;
                SuccessMessageTimer = 0;
            }
            else if (!Abort)
            {
                SuccessMessage = "Game Saved";
                SuccessMessageTimer = 3.0f;
            }

            PlayScreen = null;
            Active = false;
            ShowingManifest = false;
            AccessingGameFile = false;
            _ProcessCompleted = true;
        }

        static void EndLoadProcess(string ErrorMessage = null)
        {
            if (ErrorMessage != null)
            {
                SaveLoadSystem.ErrorMessage = ErrorMessage;
                ErrorMessageTimer = 5.0f;
                SuccessMessageTimer = 0;
            }

            Active = false;
            ShowingManifest = false;
            AccessingGameFile = false;
            _ProcessCompleted = true;
        }

        /// <summary>
        /// Per-frame driver on the game thread. It returns true while the process still needs
        /// frames and false when inactive or on the frame it ends. Order: banner timers, input
        /// while the list shows, then completion flags.
        /// </summary>
        public static bool Update()
        {
            _ProcessCompleted = false;

            // Handle Message Timers
            ErrorMessageTimer = Math.Max(ErrorMessageTimer - Game.TimeElapsed, 0);
            SuccessMessageTimer = Math.Max(SuccessMessageTimer - Game.TimeElapsed, 0);

            if (!Active) return false;

            if (ShowingManifest)
            {
                if (Keyboard.GetState().IsKeyDown(Keys.Left) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.DPadLeft)
                    || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.LeftThumbstickLeft))
                {
                    // Auto-repeat: the slot moves on the first pressed frame, when the timer is 0,
                    // and again each time holding passes 0.5 seconds, which resets the timer.
                    if (DirectionPressTimer == 0.0f || DirectionPressTimer > 0.5f)
                    {
                        DirectionPressTimer = 0;
                        // Left moves from the right column to the same row on the left, so slot 4
                        // becomes 1; in the left column it does nothing.
                        if (SelectedSaveSlot >= 3)
                            SelectedSaveSlot -= 3;
                    }
                    DirectionPressTimer += Game.TimeElapsed;
                }
                else if (Keyboard.GetState().IsKeyDown(Keys.Right) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.DPadRight)
                    || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.LeftThumbstickRight))
                {
                    if (DirectionPressTimer == 0.0f || DirectionPressTimer > 0.5f)
                    {
                        DirectionPressTimer = 0;
                        if (SelectedSaveSlot < 3)
                            SelectedSaveSlot += 3;
                    }
                    DirectionPressTimer += Game.TimeElapsed;
                }
                else if (Keyboard.GetState().IsKeyDown(Keys.Up) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.DPadUp)
                    || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.LeftThumbstickUp))
                {
                    if (DirectionPressTimer == 0.0f || DirectionPressTimer > 0.5f)
                    {
                        DirectionPressTimer = 0;
                        // Up and Down stay within 0..5 and run across columns, so Down from 2
                        // gives 3.
                        SelectedSaveSlot = Math.Max(SelectedSaveSlot - 1, 0);
                    }
                    DirectionPressTimer += Game.TimeElapsed;
                }
                else if (Keyboard.GetState().IsKeyDown(Keys.Down) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.DPadDown)
                    || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.LeftThumbstickDown))
                {
                    if (DirectionPressTimer == 0.0f || DirectionPressTimer > 0.5f)
                    {
                        DirectionPressTimer = 0;
                        SelectedSaveSlot = Math.Min(SelectedSaveSlot + 1, 5);
                    }
                    DirectionPressTimer += Game.TimeElapsed;
                }
                else
                    DirectionPressTimer = 0;

                // Space, A or X confirms the selected slot.
                if (Keyboard.GetState().IsKeyDown(Keys.Space) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.A) ||
                    GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.X))
                {
                    if (!WasPressingAction)
                    {
                        // A save always counts as started, since SaveGame reports refusals through
                        // SaveCompleted. LoadGame returns false for an empty slot, which keeps the
                        // list up.
                        bool FileOpInProgress = true;
                        if (Saving)
                            SaveGame(SelectedSaveSlot, PlayScreen.GetSavedLevel());
                        else
                            FileOpInProgress = LoadGame(SelectedSaveSlot);
                        
                        if (FileOpInProgress)
                        {
                            AccessingGameFile = true;
                            ShowingManifest = false;
                        }
                    }
                    WasPressingAction = true;

                }
                else
                    WasPressingAction = false;


                // Cancel works only while the list still shows, so pressing B on the frame of a
                // confirm does not abort the started file operation.
                if (ShowingManifest)
                    if (Keyboard.GetState().IsKeyDown(Keys.Escape) || GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.B))
                    {
                        EndProcess(null, true);
                        return false;
                    }


                // Y, on gamepad only, opens the device selector again; the list hides until the
                // new manifest arrives.
                if (ShowingManifest && GamePad.GetState(Game.PlayerIndex.Value).IsButtonDown(Buttons.Y))
                {
                    if (!NewDevicePressed)
                    {
                        ShowingManifest = false;
                        GetGameSaveManifest(true);
                    }
                    NewDevicePressed = true;
                }
                else
                    NewDevicePressed = false;
            }

            // Handle Completion
            if (ManifestCompleted)
            {
                ManifestCompleted = false;
                if (ManifestAborted)
                {
                    EndProcess(null, true);
                    return false;
                }
                if (ManifestFailed)
                {
                    EndProcess("Failed to load saved game list!");
                    return false;
                }

                ShowingManifest = true;
                SelectedSaveSlot = 0;
                WasPressingAction = true;
                NewDevicePressed = true;
            }

            // Reached on the frame the save worker finishes; the process ends whether the save
            // failed or not.
            if (SaveCompleted)
            {
                SaveCompleted = false;
                if (SaveLoadFailed) // Save failed at the last second
                {
                    EndSaveProcess("Failed to save game!");
                    return false;
                }
                else
                {
                    EndSaveProcess();
                }
                return false;
            }

            // Reached on the frame the load worker finishes; callers read GameState and SavedLevel
            // after this.
            if (LoadCompleted)
            {
                LoadCompleted = false;
                if (SaveLoadFailed) // Load failed at the last second
                {
                    EndLoadProcess("Failed to load game!");
                    return false;
                }
                else
                {
                    EndLoadProcess();
                }
                return false;
            }

            return true;
        }
        #endregion

        #region Drawing

        /// <summary>
        /// Draws the menu inside a SpriteBatch batch the caller has already begun; returns false
        /// when inactive and nothing was drawn.
        /// </summary>
        public static bool Draw()
        {
            if (!Active)
                return false;

            if (!ShowingManifest)
            {
                // Progress text is centred on a 1280-pixel-wide layout and fades between two
                // colours once per unit of Game.TotalTime.
                String Message = AccessingGameFile ? (Saving ? "Saving Game..." : "Loading Game...") : "Loading List of Saved Games...";
                Game.SpriteBatch.DrawString(Font, Message, new Vector2((1280 - Font.MeasureString(Message).X) / 2.0f, 568),
                    Color.Lerp(Color.LightSalmon, Color.White, (float)Math.Abs(Math.Cos(Game.TotalTime * Math.PI))));
            }
            else
            {
                // Compute Controls Window size
                int ButtonSpace = 10;
                // Each control takes 35 pixels for its icon plus its label width, and trailing
                // spaces in the label add a gap. TextSpaceA is where the B icon starts and
                // TextSpaceB is where the Y icon starts.
                int TextSpaceA = ButtonSpace + (35 + (int)Font.MeasureString(Saving ? ": Save  " : ": Load  ").X);
                int TextSpaceB = TextSpaceA + (35 + (int)Font.MeasureString(": Abort  ").X);
                int Y = 608;

                int ControlsWindowHeight = 48;
                // Width adds the last label and a 10-pixel right margin, then the bar is centred.
                int ControlsWindowWidth = TextSpaceB + 35 + (int)Font.MeasureString(": New Device").X + 10;
                
                int ControlsWindowX = (1280 - ControlsWindowWidth) / 2;
                // Icons and labels sit 10 pixels below the bar's top edge.
                int ControlsWindowY = Y+10;

                DrawGUIWindow(new Rectangle(ControlsWindowX, Y, ControlsWindowWidth, ControlsWindowHeight));
                Game.SpriteBatch.Draw(TitleScreen.ButtonA, new Rectangle(ControlsWindowX + ButtonSpace, ControlsWindowY, 30, 30), Color.White);
                Game.SpriteBatch.DrawString(Font, Saving ? ": Save" : ": Load", new Vector2(ControlsWindowX + ButtonSpace + 35, ControlsWindowY), Color.White);
                Game.SpriteBatch.Draw(TitleScreen.ButtonB, new Rectangle(ControlsWindowX + TextSpaceA, ControlsWindowY, 30, 30), Color.White);
                Game.SpriteBatch.DrawString(Font, ": Abort", new Vector2(ControlsWindowX + TextSpaceA + 35, ControlsWindowY), Color.White);
                Game.SpriteBatch.Draw(TitleScreen.ButtonY, new Rectangle(ControlsWindowX + TextSpaceB, ControlsWindowY, 30, 30), Color.White);
                Game.SpriteBatch.DrawString(Font, ": New Device", new Vector2(ControlsWindowX + TextSpaceB + 35, ControlsWindowY), Color.White);

                for (int i = 0; i < GameSaveManifest.SaveSlots; i++)
                {
                    GameSaveManifestEntry Entry = GameSaveManifest[i];
                    Color BorderColor = (SelectedSaveSlot == i) ? Color.Lerp(Color.CornflowerBlue, Color.DeepSkyBlue, (float)Math.Abs(Math.Cos(Game.TotalTime*4.0*Math.PI))) : Color.LightGray;
                    Color TextColor = (SelectedSaveSlot == i) ? Color.Lerp(Color.CornflowerBlue, Color.DeepSkyBlue, (float)Math.Abs(Math.Cos(Game.TotalTime*4.0*Math.PI))) : Color.White;
                    // Two columns of three: i/3 picks the column, at x 65 or 640, and i%3 the row,
                    // at y 135, 285 or 435. Slot 4 lands at (640, 285).
                    Vector2 Position = new Vector2(65 + (i / 3) * 575, 135 + (i % 3) * 150);
                    DrawGUIWindow(new Rectangle((int)Position.X + 10, (int)Position.Y + 10, 555, 130), 1, SelectedSaveSlot == i);
                    Game.SpriteBatch.Draw(Entry.Image == null ? PlayScreen.UnusedSlotImage : Entry.Image, Position + new Vector2(20, 20), Color.White);
                    Game.SpriteBatch.Draw(PlayScreen.SlotImageBorder, Position + new Vector2(19, 19), Color.White);
                    // Level is zero-based and shown one-based, so 0 reads "Level 1"; a negative
                    // level hides the badge.
                    if (Entry.Level >= 0)
                    {
                        string LevelStr = "Level " + (Entry.Level+1).ToString("D");
                        Game.SpriteBatch.Draw(PlayScreen.SlotLevelBorder, Position + new Vector2(20, 100), Color.White*0.75f);
                        // Label is drawn at 0.75 scale and centred in the 110-pixel-wide badge.
                        Game.SpriteBatch.DrawString(Font, LevelStr, Position + new Vector2(20 + (110f - (Font.MeasureString(LevelStr).X * 0.75f)) / 2.0f, 105),
                            Color.White, 0, Vector2.Zero, 0.75f, SpriteEffects.None, 0);

                    }
                    // Characters the font lacks become spaces, because SpriteFont.DrawString can
                    // throw on characters outside its set.
                    StringBuilder UserBuilder = new StringBuilder(Entry.UserName.Length);
                    foreach (char c in Entry.UserName)
                        UserBuilder.Append(Font.Characters.Contains(c) ? c : ' ');

                    Game.SpriteBatch.DrawString(Font, "Player Name:", Position + new Vector2(140, 20), BorderColor, 0, Vector2.Zero, 0.75f, SpriteEffects.None, 0);
                    Game.SpriteBatch.DrawString(Font, UserBuilder.ToString(), Position + new Vector2(150, 45), TextColor);
                    Game.SpriteBatch.DrawString(Font, "Date/Time:", Position + new Vector2(140, 80), BorderColor, 0, Vector2.Zero, 0.75f, SpriteEffects.None, 0);
                    // DateTime.MinValue marks an empty slot; the invariant culture keeps month
                    // names and AM/PM the same in every locale.
                    Game.SpriteBatch.DrawString(Font, Entry.SaveTime == DateTime.MinValue ? "Never" : Entry.SaveTime.ToString("MMM dd, yyyy @ h:mm tt", CultureInfo.InvariantCulture), Position + new Vector2(150, 105), TextColor);
                }
            }

            return true;
        }

        /// <summary>
        /// Begins and ends its own batch, so call it outside any other SpriteBatch batch; an error
        /// banner takes priority over a success banner.
        /// </summary>
        public static void DrawMessages()
        {
            if (ErrorMessageTimer > 0)
            {
                int Y = 603;
                // Banner width is the text plus 15 pixels of padding each side.
                int Width = (int)Font.MeasureString(ErrorMessage).X + 30;
                int X = (1280 - Width) / 2;
                Game.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
                DrawGUIWindow(new Rectangle(X, Y, Width, 58), 1, false, true);
                Game.SpriteBatch.DrawString(Font, ErrorMessage, new Vector2(X + 15, Y + 15), Color.White);
                Game.SpriteBatch.End();
            }
            else if (SuccessMessageTimer > 0)
            {
                int Y = 603;
                int Width = (int)Font.MeasureString(SuccessMessage).X + 30;
                int X = (1280 - Width) / 2;
                Game.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
                DrawGUIWindow(new Rectangle(X, Y, Width, 58), 1, false, false, true);
                Game.SpriteBatch.DrawString(Font, SuccessMessage, new Vector2(X + 15, Y + 15), Color.White);
                Game.SpriteBatch.End();
            }
        }

        /// <summary>
        /// Nine-slice draw: the 32 by 32 top-left region of the window texture is stretched to fill
        /// the rectangle. Corners stay 5 pixels, edges stretch along one axis and the centre along
        /// both. The texture is picked in order error, success, selected, plain. The rectangle
        /// should be at least 10 pixels each way.
        /// </summary>
        public static void DrawGUIWindow(Rectangle Rectangle, float Alpha = 1.0f, bool Selected = false,
            bool Error = false, bool Success = false)
        {
            Texture2D Texture = Error ? PlayScreen.GUIErrorWindow : (Success ? PlayScreen.GUISuccessWindow : 
                (Selected ? PlayScreen.GUIWindowSelected : PlayScreen.GUIWindow));
            Color DrawColor = Color.White * Alpha;

            int TargetX = Rectangle.X;
            int TargetY = Rectangle.Y;
            int TargetRight = Rectangle.X + Rectangle.Width;
            int TargetBottom = Rectangle.Y + Rectangle.Height;
            int TargetWidth = Rectangle.Width;
            int TargetHeight = Rectangle.Height;

            int SourceX = 0;
            int SourceY = 0;
            int SourceRight = 32;
            int SourceBottom = 32;
            int SourceWidth = 32;
            int SourceHeight = 32;

            int CornerSize = 5;
            int SideSize = CornerSize * 2;

            // The four corners are drawn at their source size.
            Game.SpriteBatch.Draw(Texture, new Vector2(TargetX, TargetY), new Rectangle(SourceX, SourceY, CornerSize, CornerSize), DrawColor);
            Game.SpriteBatch.Draw(Texture, new Vector2(TargetRight - CornerSize, TargetY), new Rectangle(SourceRight - CornerSize, SourceY, CornerSize, CornerSize), DrawColor);
            Game.SpriteBatch.Draw(Texture, new Vector2(TargetX, TargetBottom - CornerSize), new Rectangle(SourceX, SourceBottom - CornerSize, CornerSize, CornerSize), DrawColor);
            Game.SpriteBatch.Draw(Texture, new Vector2(TargetRight - CornerSize, TargetBottom - CornerSize), new Rectangle(SourceRight - CornerSize, SourceBottom - CornerSize, CornerSize, CornerSize), DrawColor);

            // Edges and centre are scaled from 22-pixel source strips: for a 555 by 130 window the
            // top edge becomes 545 by 5 and the centre 545 by 120.
            Game.SpriteBatch.Draw(Texture, new Rectangle(TargetX + CornerSize, TargetY, TargetWidth - SideSize, CornerSize), new Rectangle(SourceX + CornerSize, SourceY, SourceWidth - SideSize, CornerSize), DrawColor);
            Game.SpriteBatch.Draw(Texture, new Rectangle(TargetX + CornerSize, TargetBottom - CornerSize, TargetWidth - SideSize, CornerSize), new Rectangle(SourceX + CornerSize, SourceBottom - CornerSize, SourceWidth - SideSize, CornerSize), DrawColor);
            Game.SpriteBatch.Draw(Texture, new Rectangle(TargetX, TargetY + CornerSize, CornerSize, TargetHeight - SideSize), new Rectangle(SourceX, SourceY + CornerSize, CornerSize, SourceHeight - SideSize), DrawColor);
            Game.SpriteBatch.Draw(Texture, new Rectangle(TargetRight - CornerSize, TargetY + CornerSize, CornerSize, TargetHeight - SideSize), new Rectangle(SourceRight - CornerSize, SourceY + CornerSize, CornerSize, SourceHeight - SideSize), DrawColor);
            Game.SpriteBatch.Draw(Texture, new Rectangle(TargetX + CornerSize, TargetY + CornerSize, TargetWidth - SideSize, TargetHeight - SideSize), new Rectangle(SourceX + CornerSize, SourceY + CornerSize, SourceWidth - SideSize, SourceHeight - SideSize), DrawColor);
        }
        #endregion
    }
}
