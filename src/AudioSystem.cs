#region Using Statements
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
#endregion

namespace CrystalSkies
{
    /// <summary>
    /// These are kept so Update can replay the song when control of the media player comes back.
    /// </summary>
    public class SongOptions
    {
        public string Name;
        public float Volume;
        public float FadeInLength;
        public bool Repeat;
        public bool AsSoundEffect;
    }

    /// <summary>
    /// Audio system for managing musics and sound effects
    /// </summary>
    public static class AudioSystem
    {
        /// <summary>
        /// This is the fixed size of the effect pool. PlayEffect returns -1 once every slot holds a
        /// sound.
        /// </summary>
        public const int MaxEffectInstances = 64;

        /// <summary>
        /// Because this is a struct, slots are changed through the array index. Copying an element
        /// to a local and editing the copy would leave the slot unchanged.
        /// </summary>
        struct EffectInstance
        {
            public string Name;
            public SoundEffectInstance Sound;
            /// <summary>
            /// This is the caller's volume before master and fade scaling. It is kept so
            /// ApplyEffectVolume can recompute the final volume.
            /// </summary>
            public float Volume;
        }

        /// <summary>
        /// This must be set before any song or effect is played, since every load goes through
        /// Game.Content.
        /// </summary>
        public static Game Game;

        #region Sounds

        // Sound effect instances
        static EffectInstance[] EffectInstances = new EffectInstance[MaxEffectInstances];

        #endregion

        #region Volumes

        // The master volume (affects sounds and songs)
        static float _MasterVolume = 1;
        static public float MasterVolume
        {
            get { return _MasterVolume; }
            set
            {
                // The master volume scales both songs and effects, so both are reapplied.
                _MasterVolume = MathHelper.Clamp(value, 0, 1);
                ApplySongVolume();
                ApplyEffectVolume();
            }
        }

        // The song volume (affects songs only)
        static float _SongMasterVolume = 1;
        static public float SongMasterVolume
        {
            get { return _SongMasterVolume; }
            set
            {
                _SongMasterVolume = MathHelper.Clamp(value, 0, 1);
                ApplySongVolume();
            }
        }

        // The song fade volume
        static float _SongFadeVolume = 1;
        static float SongFadeVolume
        {
            get { return _SongFadeVolume; }
            set
            {
                _SongFadeVolume = MathHelper.Clamp(value, 0, 1);
                ApplySongVolume();
            }
        }

        // The current song volume
        static float _CurrentSongVolume;
        static float CurrentSongVolume
        {
            get { return _CurrentSongVolume; }
            set
            {
                _CurrentSongVolume = MathHelper.Clamp(value, 0, 1);
                ApplySongVolume();
            }
        }

        // The effect volume (affects sound effects only)
        static float _EffectMasterVolume = 1;
        static public float EffectMasterVolume
        {
            get { return _EffectMasterVolume; }
            set
            {
                _EffectMasterVolume = MathHelper.Clamp(value, 0, 1);
                ApplyEffectVolume();
            }
        }

        // The effect fade volume
        static float _EffectFadeVolume = 1;
        static float EffectFadeVolume
        {
            get { return _EffectFadeVolume; }
            set
            {
                _EffectFadeVolume = MathHelper.Clamp(value, 0, 1);
                ApplyEffectVolume();
            }
        }

        #endregion

        #region Song Fading

        // Fade types
        enum eFadeStatus
        {
            None, In, Out
        }

        // Fade status variables
        static eFadeStatus FadeStatus = eFadeStatus.None;
        /// <summary>
        /// This is in seconds, the same unit as the Update argument. The timer counts up from 0 to
        /// this length.
        /// </summary>
        static float SongFadeLength;
        static float SongFadeTimer;

        #endregion

        #region Song Playing Variables

        // The sound effect instance for the song (if "AsSoundEffect" option was selected)
        static SoundEffectInstance SongPlayingAsSoundEffect;

        // Current song options
        static SongOptions CurrentSongOptions;

        // Is song currently playing
        static bool SongPlaying;

        #endregion

        #region Effect Playing Variables

        // Effect fade length
        static float EffectsFadeLength = 0;

        // Effect fade timer
        static float EffectsFadeTimer;

        #endregion

        #region Song Playing

        /// <summary>
        /// Plays a song from Content/Music
        /// </summary>
        /// <param name="Name">File name of music</param>
        /// <param name="Volume">The volume of the music (0.0 to 1.0</param>
        /// <param name="FadeInLength">The amount of seconds for fading in the music</param>
        /// <param name="Repeat">Should the music loop</param>
        /// <param name="AsSoundEffect">Should the song be played as sound effect (can be used to use SongMasterVolume)</param>
        static public void PlaySong(string Name, float Volume = 1, float FadeInLength = 0, bool Repeat = true, bool AsSoundEffect = false)
        {
            // Store song options
            CurrentSongOptions = new SongOptions()
            {
                Name = Name,
                Volume = Volume,
                FadeInLength = FadeInLength,
                Repeat = Repeat,
                AsSoundEffect = AsSoundEffect
            };

            // No control
            if (!MediaPlayer.GameHasControl)
                return;

            // Stop previous song
            StopSong();

            // Indicate playing song
            SongPlaying = true;

            // Play as sound effect
            if (AsSoundEffect)
            {
                // Music played this way is loaded as a SoundEffect from the same Music folder.
                SongPlayingAsSoundEffect = Game.Content.Load<SoundEffect>("Music/" + Name).CreateInstance();
                SongPlayingAsSoundEffect.IsLooped = Repeat;
            }

            // Find song volume fading
            float FadeFactor = FadeStatus != eFadeStatus.None ? SongFadeTimer / SongFadeLength : 0;

            // Fade in
            SongFadeLength = FadeInLength;
            // The sound effect instance is created before the volume setters run, so
            // ApplySongVolume routes the volume to it rather than to MediaPlayer.
            CurrentSongVolume = Volume;

            // No fade in
            if (SongFadeLength <= 0)
            {
                FadeStatus = eFadeStatus.None;
                SongFadeVolume = 1;
            }
            else
            {
                FadeStatus = eFadeStatus.In;
                SongFadeTimer = SongFadeLength * FadeFactor;
                SongFadeVolume = SongFadeTimer / SongFadeLength;
            }

            // Play as song effect
            if (AsSoundEffect)
            {
                // Playback starts only after the volume is set, so the song does not begin at a
                // stale level.
                SongPlayingAsSoundEffect.Play();
            }

            // Play as music
            else
            {
                // This must be set before Play so that looping applies to this song.
                MediaPlayer.IsRepeating = Repeat;
                MediaPlayer.Play(Game.Content.Load<Song>("Music/" + Name));
            }
        }

        /// <summary>
        /// Stops the currently playing song
        /// </summary>
        /// <param name="FadeOutLength">The number of seconds for fading out the music (will stop immediately by default)</param>
        static public void StopPlayingSong(float FadeOutLength = 0)
        {
            // Remove song options
            CurrentSongOptions = null;

            // No control
            if (!MediaPlayer.GameHasControl)
                return;

            // Find song volume fading
            float FadeFactor = FadeStatus != eFadeStatus.None ? SongFadeTimer / SongFadeLength : 0;

            // Fade out
            SongFadeLength = FadeOutLength;

            // No fade out
            if (SongFadeLength <= 0)
            {
                StopSong();
            }

            // Fade out
            else
            {
                FadeStatus = eFadeStatus.Out;
                // This carries the previous fade's progress over to the new length. For example,
                // timer 1 of length 2 with a new length of 4 gives timer 2 and volume 0.5. With no
                // fade running the factor is 0, so the fade-out starts at full volume.
                SongFadeTimer = SongFadeLength * FadeFactor;
                SongFadeVolume = 1 - SongFadeTimer / SongFadeLength;
            }
        }

        #endregion

        #region Effects Playing

        /// <summary>
        /// Plays a sound effect from Content/Sounds
        /// </summary>
        /// <param name="Name">File name of sound effect</param>
        /// <param name="Volume">The volume of the effect (0.0 to 1.0</param>
        /// <param name="Repeat">Should the effect loop</param>
        /// <param name="OneOnly">Only one instance can play the effect at a time, success won't be returned if there is already an instance playing</param>
        static public int PlayEffect(string Name, float Volume = 1, bool Repeat = false, bool OneOnly = false)
        {
            // Find available effect instance ID
            int InstanceID = -1;

            // One instance only, check if effect is already playing
            if (OneOnly)
            {
                // A finished effect keeps its name until Update reclaims its slot, so it still
                // blocks a OneOnly call until the next Update. Callers get -1 here just as when no
                // slot is free.
                for (int i = 0; i < EffectInstances.Length; ++i)
                    if (EffectInstances[i].Name != null && EffectInstances[i].Name == Name)
                        return -1;
            }

            // Find instance
            for (int i = 0; i < EffectInstances.Length; ++i)
                if (EffectInstances[i].Sound == null)
                {
                    InstanceID = i;
                    break;
                }

            // No instance is available
            if (InstanceID == -1)
                return -1;

            // Load effect
            SoundEffectInstance e = Game.Content.Load<SoundEffect>("Sounds/" + Name).CreateInstance();
            e.IsLooped = Repeat;
            // For example, volume 0.5 with master 1, effect master 0.8 and fade 1 gives 0.4. After
            // StopAllEffects the fade volume is 0, so new effects play silent until
            // StartPlayingEffectsAgain.
            e.Volume = Volume * MasterVolume * EffectMasterVolume * EffectFadeVolume;
            e.Play();

            // Put in sound effect instance
            EffectInstances[InstanceID] = new EffectInstance()
            {
                Name = Name,
                Sound = e,
                Volume = Volume
            };

            // Return ID
            return InstanceID;
        }

        /// <summary>
        /// Stops a playing effect instance
        /// </summary>
        /// <param name="EffectInstanceID">Effect instance to stop</param>
        static public void StopPlayingEffect(int EffectInstanceID)
        {
            // Invalid ID
            if (EffectInstanceID < 0 || EffectInstanceID >= EffectInstances.Length || EffectInstances[EffectInstanceID].Sound == null)
                return;

            // Stop
            EffectInstances[EffectInstanceID].Sound.Stop(false);
            // Clearing Sound marks the slot free for PlayEffect. Clearing Name stops it blocking
            // OneOnly calls.
            EffectInstances[EffectInstanceID].Sound.Dispose();
            EffectInstances[EffectInstanceID].Name = null;
            EffectInstances[EffectInstanceID].Sound = null;
        }

        /// <summary>
        /// Stops all playing effects
        /// </summary>
        static public void StopPlayingEffects(float FadeOutLength = 0)
        {
            // No fade out
            if (FadeOutLength <= 0)
            {
                StopAllEffects();
            }

            // Fade out
            else
            {
                // A fade already in progress is neither restarted nor shortened by another call.
                if (EffectsFadeLength <= 0)
                {
                    EffectsFadeLength = FadeOutLength;
                    EffectsFadeTimer = 0;
                }
            }
        }

        /// <summary>
        /// Action after StopPlayingEffects, allows to play effects again use this as effects won't play
        /// </summary>
        static public void StartPlayingEffectsAgain()
        {
            // This undoes the zero that StopAllEffects leaves behind. While an effect fade-out is
            // still running, Update rewrites this value on the next frame.
            EffectFadeVolume = 1;
        }

        #endregion

        #region Application

        /// <summary>
        /// This should be called in every frame
        /// </summary>
        /// <param name="TimeElapsed">Time elapsed since last update call</param>
        static public void Update(float TimeElapsed)
        {
            // Try playing song again if we have control
            if (MediaPlayer.GameHasControl && CurrentSongOptions != null && !SongPlaying)
                PlaySong(CurrentSongOptions.Name, CurrentSongOptions.Volume, CurrentSongOptions.FadeInLength,
                    CurrentSongOptions.Repeat, CurrentSongOptions.AsSoundEffect);

            // Update all sounds
            for (int i = 0; i < EffectInstances.Length; ++i)
                if (EffectInstances[i].Sound != null && EffectInstances[i].Sound.State == SoundState.Stopped)
                {
                    // Looping instances never reach Stopped on their own, so they hold their slot
                    // until stopped explicitly.
                    EffectInstances[i].Sound.Dispose();
                    EffectInstances[i].Name = null;
                    EffectInstances[i].Sound = null;
                }

            // Using fading out
            if (EffectsFadeLength > 0)
            {
                // Timer
                EffectsFadeTimer += TimeElapsed;
                if (EffectsFadeTimer >= EffectsFadeLength)
                {
                    StopAllEffects();
                }
                else
                {
                    // For example, timer 0.5 of length 2 gives 0.75.
                    EffectFadeVolume = 1 - (EffectsFadeTimer / EffectsFadeLength);
                }
            }

            // No control over media player, song is not playing
            if (!MediaPlayer.GameHasControl)
            {
                // Clearing this lets the first block of Update restart the stored song once
                // control returns.
                SongPlaying = false;

                // Distroy song effect as we lost control
                if (SongPlayingAsSoundEffect != null)
                    StopSong();

                // Song fades are frozen while the game has no control of the media player.
                return;
            }

            // Update song fading
            if (FadeStatus == eFadeStatus.In)
            {
                SongFadeTimer += TimeElapsed;

                // Done fading in
                if (SongFadeTimer >= SongFadeLength)
                {
                    FadeStatus = eFadeStatus.None;
                }

                // The timer can overshoot the length, giving a value above 1. For example, 2.1 of
                // 2 gives 1.05, which the setter clamps to 1. Length is positive whenever the
                // status is In or Out, so the division is defined.
                SongFadeVolume = SongFadeTimer / SongFadeLength;
            }

            // Out
            else if (FadeStatus == eFadeStatus.Out)
            {
                SongFadeTimer += TimeElapsed;

                // Done fade out
                if (SongFadeTimer >= SongFadeLength)
                {
                    StopSong();
                }

                // This runs after StopSong too. The result is 0 or below there, and it is clamped
                // to 0.
                SongFadeVolume = 1 - SongFadeTimer / SongFadeLength;
            }
        }

        /// <summary>
        /// Stops the current song currently playing
        /// </summary>
        static void StopSong()
        {
            FadeStatus = eFadeStatus.None;

            // Stop sound effect
            if (SongPlayingAsSoundEffect != null)
            {
                SongPlayingAsSoundEffect.Stop();
                SongPlayingAsSoundEffect.Dispose();
                SongPlayingAsSoundEffect = null;
            }

            // Stop MediaPlayer song
            else
            {
                MediaPlayer.Stop();
            }

            // Not playing
            SongPlaying = false;
            // The fade volume is left at 0, so the next PlaySong must set it explicitly.
            SongFadeVolume = 0;
        }

        /// <summary>
        /// Stops all playing effects instances
        /// </summary>
        static void StopAllEffects()
        {
            for (int i = 0; i < EffectInstances.Length; ++i)
                if (EffectInstances[i].Sound != null)
                {
                    // Passing true stops the sound immediately rather than letting it finish.
                    EffectInstances[i].Sound.Stop(true);
                    EffectInstances[i].Sound.Dispose();
                    EffectInstances[i].Name = null;
                    EffectInstances[i].Sound = null;
                }

            // No longer fading out effects
            EffectsFadeLength = 0;
            // This mutes every effect played afterwards until StartPlayingEffectsAgain is called.
            EffectFadeVolume = 0;
        }

        static void ApplySongVolume()
        {
            // For example, 1 × 0.5 × 0.8 × 0.5 gives 0.2.
            float FinalVolume = MasterVolume * SongMasterVolume * CurrentSongVolume * SongFadeVolume;

            // Apply to current sound effect instance
            if (SongPlayingAsSoundEffect != null)
            {
                SongPlayingAsSoundEffect.Volume = FinalVolume;
            }

            // Apply on media player
            else
            {
                // MediaPlayer.Volume is written even when no song is playing, such as when a
                // volume setter runs.
                MediaPlayer.Volume = FinalVolume;
            }
        }

        static void ApplyEffectVolume()
        {
            // Apply to each effect instance (SoundEffect.MasterVolume would also scale a song played as sound effect)
            for (int i = 0; i < EffectInstances.Length; ++i)
                if (EffectInstances[i].Sound != null)
                    EffectInstances[i].Sound.Volume = EffectInstances[i].Volume * MasterVolume * EffectMasterVolume * EffectFadeVolume;
        }

        #endregion
    }
}
