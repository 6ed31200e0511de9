/*
 * Drives the player character around a Farseer dynamic circle body. The body's collision callback
 * sorts each contact by which PlayScreen body the other fixture belongs to (crystals, pickups,
 * bouncers, spike boxes, emitter boxes, the exit, or lock bodies). It then changes tile and
 * game-state values and queues velocity changes and fixture or body removals. Update runs each
 * frame: it applies the queued velocity, advances the warp-in, respawn and exit timers, carries
 * out the queued removals, works out which surfaces allow a jump, and turns keyboard or gamepad
 * input into forces relative to the gravity angle. Rotate and Draw turn the spin rates and squish
 * state into the model's world matrix. Load must run before any Draw, because it fills the shared
 * static model and textures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FarseerPhysics.Factories;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Collision.Shapes;

namespace CrystalSkies
{
    public class Player
    {
        /// <summary>
        /// Durations in seconds. The matching timers below count down from these by
        /// PlayScreen.Game.TimeElapsed, and a timer value of zero means that effect is inactive.
        /// </summary>
        public const float SquishLength = .25f;
        public const float ShrinkLength = .5f;
        public const float BounceLength = .4f;
        public const float RespawnLength = 10.0f;
        public const float PowerupLength = 10.0f;
        public const float InvulnerabilityLength = 2.0f;
        public const float CrystalExplodeLength = .3f;
        public const float WarpingInLength = 3.0f;
        public const float PlayerRespawnLength = 4.0f;
        public const float ExitLevelLength = 1.5f;
        
        /// <summary>
        /// Static, so every Player shares one model and both textures; these are set by Load.
        /// </summary>
        public static Model PlayerModel;
        public static Texture2D FishTexture;
        public static Texture2D FireFishTexture;

        private PlayScreen PlayScreen;
        private Body Body;
        /// <summary>
        /// Fixtures touched this frame whose contact normal is more than 100 degrees from gravity.
        /// Update rebuilds this set, and a non-empty set is what allows a jump.
        /// </summary>
        private Dictionary<Fixture, bool> Colliders = new Dictionary<Fixture, bool>();
        /// <summary>
        /// Crystal and pickup fixtures queued by the collision callback. Update destroys them later
        /// instead of the callback doing it directly.
        /// </summary>
        private List<Fixture> FixturesToRemove = new List<Fixture>(10);
        /// <summary>
        /// Unlocked lock bodies, each waiting out its own countdown before Update removes it from
        /// the world.
        /// </summary>
        private List<BodyTimer> LocksToRemove = new List<BodyTimer>(10);
        private Random Random;
        /// <summary>
        /// Velocity chosen inside the collision callback and applied at the start of the next
        /// Update. Vector2.Zero means nothing is pending.
        /// </summary>
        private Vector2 NewLinearVelocity = Vector2.Zero;
        
        public Vector2 Position { get { return Body.Position; } }
        /// <summary>
        /// Drawn position. It copies Body.Position in normal play, spirals around the body during
        /// warp-in, and moves toward ExitLevelTarget while exiting.
        /// </summary>
        public Vector2 Location;
        /// <summary>
        /// Spin built up frame by frame in Rotate. It is purely visual, because the physics body
        /// has FixedRotation set.
        /// </summary>
        public Matrix Rotation = Matrix.Identity;
        /// <summary>
        /// Spin rates are in degrees per second.
        /// </summary>
        public float ZSpinRate = 360.0f;
        public float XSpinRate;
        public float YSpinRate;
        /// <summary>
        /// Random targets set on a squish. Once a rate reaches its target, Rotate replaces the
        /// target with 15, so the spin settles back down.
        /// </summary>
        public float XTargetSpinRate;
        public float YTargetSpinRate;
        public bool XSpinAccelerating;
        public bool YSpinAccelerating;
        /// <summary>
        /// Direction of the last squish in degrees, taken from the negated collision normal.
        /// </summary>
        public float SquishAngle;
        public Matrix Squish = Matrix.Identity;

        public float SquishTimer;
        public float PowerupTimer;
        public float InvulnerabilityTimer;
        public float WarpingInTimer;
        public float PlayerRespawnTimer;
        public float ExitLevelTimer;

        public bool HasControl = true;
        public bool IsVisible = true;

        public Vector2 ExitLevelTarget;

        private class BodyTimer
        {
            public Body Body;
            public float Timer;
        }
        
        /// <summary>
        /// Builds a circle of radius .37 and density 1. FixedRotation stops physics from turning
        /// the body, and linear damping slows it when no force is applied.
        /// </summary>
        public Player(PlayScreen PlayScreen, Vector2 Location)
        {
            Random = new Random();
            this.PlayScreen = PlayScreen;
            this.Location = Location;

            Body = BodyFactory.CreateBody(PlayScreen.World, Location);
            Body.BodyType = BodyType.Dynamic;
            Body.CreateFixture(new CircleShape(.37f, 1.0f));
            Body.FixedRotation = true;
            Body.Mass = 1.0f;
            Body.LinearDamping = 1.0f;
            Body.Friction = .1f;
            Body.Restitution = 0;

            Body.OnCollision += Body_OnCollision;
        }

        /// <summary>
        /// Creates the body at the origin first, then moves it to the saved position and restores
        /// the saved velocity and timers.
        /// </summary>
        public Player(PlayScreen PlayScreen, SavedLevel SavedLevel)
            : this(PlayScreen, Vector2.Zero)
        {
            LoadFromSavedLevel(SavedLevel);
        }

        /// <summary>
        /// Scales the normal by how far it points from gravity. The angle is the arccos of its dot
        /// product with normalized gravity, which assumes a unit normal. For example, a normal
        /// straight against gravity gives a dot of -1 and an angle of 180, so strength 5; a normal
        /// along gravity gives 0 degrees and strength .5.
        /// </summary>
        public Vector2 Deflect(Vector2 CollisionNormal)
        {
            Vector2 Direction = CollisionNormal;
            float Angle = MathHelper.ToDegrees((float)Math.Acos(Vector2.Dot(Direction, Vector2.Normalize(PlayScreen.World.Gravity))));
            float Strength;
            if (Angle < 45)
                Strength = .5f;
            else if (Angle < 90)
                Strength = 1.5f;
            else if (Angle < 135)
                Strength = 4f;
            else
                Strength = 5f;
            return Direction * Strength;
        }

        /// <summary>
        /// Strength rises linearly from 10 at 0 degrees to 20 at 180 degrees; a normal at right
        /// angles to gravity gets 15.
        /// </summary>
        public Vector2 BouncerDeflect(Vector2 CollisionNormal)
        {
            Vector2 Direction = CollisionNormal;
            float Angle = MathHelper.ToDegrees((float)Math.Acos(Vector2.Dot(Direction, Vector2.Normalize(PlayScreen.World.Gravity))));
            float Strength = 10.0f * (1 + Angle / 180);
            return Direction * Strength;
        }

        /// <summary>
        /// Hits are ignored while either the invulnerability or the powerup timer is running. Each
        /// accepted hit starts 2 seconds of invulnerability.
        /// </summary>
        public void TakeHit()
        {
            if (InvulnerabilityTimer == 0 && PowerupTimer == 0)
            {
                InvulnerabilityTimer = InvulnerabilityLength;
                // Clamped so hit points never go below zero.
                this.PlayScreen.Game.GameState.HitPoints = Math.Max(this.PlayScreen.Game.GameState.HitPoints - 1, 0);
                if (PlayScreen.Game.GameState.HitPoints == 0)
                {
                    // At zero hit points the player is hidden and loses control, and after
                    // PlayerRespawnLength Update replaces the screen.
                    PlayerRespawnTimer = PlayerRespawnLength;
                    HasControl = false;
                    IsVisible = false;

                    // Picks directions spread evenly over the unit sphere: height is uniform in
                    // [-1,1] and the ring radius is sqrt(1-h²). Each particle starts half a unit
                    // out from Location.
                    for (int i = 0; i < 250; i++)
                    {
                        float Height = (float)Random.NextDouble() * 2.0f - 1.0f;
                        float Angle = (float)Random.NextDouble() * MathHelper.TwoPi;
                        float Radius = (float)Math.Sqrt(1.0f - Height * Height);
                        Vector3 Direction = new Vector3(Radius * (float)Math.Cos(Angle),
                            Radius * (float)Math.Sin(Angle), Height);
                        PlayScreen.PSCrystalShellExplosions[0].AddParticle(
                            new Vector3(Location.X, Location.Y, 0) + Direction * 0.5f, Direction);
                    }

                    this.PlayScreen.FAFEmitters.AddLast(new FAFEmitter(
                        .5f, PlayScreen.PSCrystalInnerExplosions[0], 1000, new Vector3(this.Body.Position, 0), true));
                }
                AudioSystem.PlayEffect("TakeDamage", .3f, false, false);
            }
        }

        /// <summary>
        /// Returning true keeps the contact for the physics response, and returning false cancels
        /// it, which lets the body pass through pickups, emitters and the exit.
        /// </summary>
        private bool Body_OnCollision(Fixture Fixture1, Fixture Fixture2, Contact Contact)
        {
            // Without control every contact is cancelled, for example during death, warp-in and
            // exit.
            if (!HasControl)
                return false;

            if (!Contact.IsTouching())
                return true;

            Vector2 CollisionNormal;
            FarseerPhysics.Common.FixedArray2<Vector2> CollisionPoints;

            Contact.GetWorldManifold(out CollisionNormal, out CollisionPoints);

            // Tile grid coordinates come from the other circle shape's local position, truncated
            // to int. Any fixture that is not a circle maps to (0,0).
            Point Location = Fixture2.Shape is CircleShape ?
                new Point((int)(Fixture2.Shape as CircleShape).Position.X, (int)(Fixture2.Shape as CircleShape).Position.Y) : Point.Zero;
            // A crystal always bounces the player at 1.5 times Deflect. A powered-up hit breaks it
            // outright; otherwise every tile ID except 100 loses one hit point, and tile 100 takes
            // no damage.
            if (Fixture2.Body == PlayScreen.CrystalCircles)
            {
                NewLinearVelocity = Deflect(CollisionNormal) * 1.5f;
                if (PowerupTimer > 0)
                    PlayScreen.Level.TileMap[Location.X, Location.Y].HitPoints = 0;
                else if (PlayScreen.Level.TileMap[Location.X, Location.Y].TileID != 100)
                    PlayScreen.Level.TileMap[Location.X, Location.Y].HitPoints--;
                if (PlayScreen.Level.TileMap[Location.X, Location.Y].HitPoints == 0)
                {
                    byte TileID = PlayScreen.Level.TileMap[Location.X, Location.Y].TileID;
                    // Chooses the explosion particle systems: tile 100 uses index 0, and any other
                    // crystal uses TileID - 42, so tile 43 uses index 1.
                    int Index = TileID == 100 ? 0 : TileID - 42;
                    PlayScreen.AddActiveTile(Location);
                    PlayScreen.Level.TileMap[Location.X, Location.Y].Timer = Player.CrystalExplodeLength;
                    FixturesToRemove.Add(Fixture2);
                    // With a powerup the score is 150 for tile 100 and 50 for any other crystal;
                    // without one it is the tile's Value times 75.
                    PlayScreen.Game.GameState.Score += PowerupTimer > 0 ?
                        (PlayScreen.Level.TileMap[Location.X, Location.Y].TileID == 100 ?
                            150 : 50) :
                        PlayScreen.Level.TileMap[Location.X, Location.Y].Value * 75;

                    for (int i = 0; i < 250; i++)
                    {
                        float Height = (float)Random.NextDouble() * 2.0f - 1.0f;
                        float Angle = (float)Random.NextDouble() * MathHelper.TwoPi;
                        float Radius = (float)Math.Sqrt(1.0f - Height * Height);
                        Vector3 Direction = new Vector3(Radius * (float)Math.Cos(Angle),
                            Radius * (float)Math.Sin(Angle), Height);
                        PlayScreen.PSCrystalShellExplosions[Index].AddParticle(
                            new Vector3(Location.X, Location.Y, 0) + Direction * 0.5f, Direction);
                    }

                    this.PlayScreen.FAFEmitters.AddLast(new FAFEmitter(
                        .5f, PlayScreen.PSCrystalInnerExplosions[Index], 1000, new Vector3(Location.X, Location.Y, 0), true));

                    AudioSystem.PlayEffect("CrystalBreak");
                }
                else
                    if (PlayScreen.Level.TileMap[Location.X, Location.Y].TileID == 100)
                        AudioSystem.PlayEffect("SpecialCrystalBounce", .65f);
                    else
                        AudioSystem.PlayEffect("CrystalBounce");
                return true;
            }
            else if (Fixture2.Body == PlayScreen.PickupCircles)
            {
                Tile Tile = PlayScreen.Level.TileMap[Location.X, Location.Y];
                if (Tile.HitPoints > 0)
                {
                    // The powerup fixture is not queued for removal. Only its zeroed HitPoints
                    // stop later contacts from triggering it again.
                    if (Tile.TileID == 10)
                    {
                        PowerupTimer = Player.PowerupLength;
                        PlayScreen.FAFEmitters.AddLast(new FAFEmitter(
                            Player.PowerupLength, PlayScreen.PSPowerupRespawn, 500, new Vector3(Location.X, Location.Y, 0), false));
                        PlayScreen.EncounterPowerup();
                        AudioSystem.PlayEffect("Powerup", .3f);
                    }
                    else
                        FixturesToRemove.Add(Fixture2);

                    if (Tile.TileID >= 2 && Tile.TileID <= 5)
                    {
                        // Tile IDs 2 to 5 map onto HasKey[0] to HasKey[3].
                        this.PlayScreen.Game.GameState.HasKey[this.PlayScreen.Level.TileMap[Location.X, Location.Y].TileID - 2] = true;
                        AudioSystem.PlayEffect("Key");
                    }
                    else if (Tile.TileID == 13)
                    {
                        PlayScreen.Game.GameState.Coins += 1;
                        PlayScreen.Game.GameState.Score += 25;
                        PlayScreen.FAFEmitters.AddLast(new FAFEmitter(
                            1.0f, PlayScreen.PSCoinExplosion, 200, new Vector3(Location.X, Location.Y, 0), true));
                        AudioSystem.PlayEffect("Coin", .5f);
                    }
                    else if (Tile.TileID >= 7 && Tile.TileID <= 9)
                    {
                        // Tile IDs 7 to 9 heal 1 to 3 points, capped at MaxHitPoints, and any
                        // healing lost to the cap becomes 500 score per point. For example, one
                        // point below max with tile 9: it heals 3, only 1 is applied, and score
                        // rises by 1000.
                        int HealingAmount = Tile.TileID - 6;
                        int NewHitPoints = Math.Min(PlayScreen.Game.GameState.HitPoints + HealingAmount, GameState.MaxHitPoints);
                        int HealedAmount = NewHitPoints - PlayScreen.Game.GameState.HitPoints;
                        PlayScreen.Game.GameState.HitPoints = NewHitPoints;
                        PlayScreen.Game.GameState.Score += (HealingAmount - HealedAmount) * 500;

                        PlayScreen.FAFEmitters.AddLast(new FAFEmitter(
                            1.0f, PlayScreen.PSHeartExplosion, 200, new Vector3(Location.X, Location.Y, 0), true));
                        AudioSystem.PlayEffect("Heart", .3f);
                    }

                    // Every pickup type, whatever its ID, then plays the shrink animation and a
                    // pickup burst.
                    PlayScreen.Level.TileMap[Location.X, Location.Y].HitPoints = 0;
                    PlayScreen.Level.TileMap[Location.X, Location.Y].Timer = Player.ShrinkLength;
                    PlayScreen.AddActiveTile(Location);
                    PlayScreen.FAFEmitters.AddLast(new FAFEmitter(
                        .5f, PlayScreen.PSPickupExplosion, 400, new Vector3(Location.X, Location.Y, 0), true));
                }
                return false;
            }
            else if (Fixture2.Body == PlayScreen.BouncerCircles)
            {
                NewLinearVelocity = BouncerDeflect(CollisionNormal);
                // The bounce animation only restarts when the tile's timer is zero, so repeated
                // contacts don't reset it midway.
                if (PlayScreen.Level.TileMap[Location.X, Location.Y].Timer == 0)
                {
                    PlayScreen.Level.TileMap[Location.X, Location.Y].Timer = Player.BounceLength;
                    PlayScreen.AddActiveTile(Location);
                }
                AudioSystem.PlayEffect("Bouncer");
                return true;
            }
            else if (Fixture2.Body == PlayScreen.SpikeBoxes)
            {
                // Spikes bounce the player twice as hard as Deflect alone and also deal a hit.
                NewLinearVelocity = Deflect(CollisionNormal) * 2.0f;
                TakeHit();
                return true;
            }
            else if (Fixture2.Body == PlayScreen.EmitterBoxes)
            {
                // Emitter boxes deal a hit but give no physical response.
                TakeHit();
                return false;
            }
            else if (Fixture2.Body == PlayScreen.ExitCircle)
            {
                // The exit only works once enough coins are held. It then takes control away and
                // ends the powerup, and Update's exit branch steers the player onto
                // ExitLevelTarget.
                if (PlayScreen.Game.GameState.Coins >= PlayScreen.Level.CoinsNeeded)
                {
                    HasControl = false;
                    PowerupTimer = 0;
                    ExitLevelTarget = new Vector2(Location.X, Location.Y);
                    ExitLevelTimer = ExitLevelLength;
                    AudioSystem.PlayEffect("ExitLevel");
                }
                else
                    PlayScreen.EncounterInactiveExit();
                return false;
            }
            else if (Fixture2.Body.UserData is List<Point>)
            {
                // Lock bodies are recognised by a UserData list of tile points. The first tile
                // decides the lock, and its key index is TileID - 95.
                List<Point> Locations = Fixture2.Body.UserData as List<Point>;
                Tile Tile = PlayScreen.Level.TileMap[Locations[0].X, Locations[0].Y];
                if (Tile.HitPoints > 0 && PlayScreen.Game.GameState.HasKey[Tile.TileID - 95])
                {
                    foreach (Point LockLocation in Locations)
                    {
                        PlayScreen.Level.TileMap[LockLocation.X, LockLocation.Y].HitPoints = 0;
                        PlayScreen.Level.TileMap[LockLocation.X, LockLocation.Y].Timer = Player.ShrinkLength;
                        PlayScreen.AddActiveTile(LockLocation);
                    }
                    // The lock body stays in the world for SquishLength seconds while its tiles
                    // shrink, then Update removes it.
                    LocksToRemove.Add(new BodyTimer() { Body = Fixture2.Body, Timer = Player.SquishLength });
                    AudioSystem.PlayEffect("Unlock");
                }
            }

            // Only lock contacts and bodies not matched above reach this point. A squish that is
            // already playing is not restarted.
            if (SquishTimer > 0)
                return true;

            // Squishes only at a speed of 2 or more, and only when the contact point lies within
            // 70 degrees of the direction of travel. Glancing or slow contacts just return true.
            if (Body.LinearVelocity.Length() < 2 ||
                MathHelper.ToDegrees((float)Math.Acos(Vector2.Dot(
                Vector2.Normalize(CollisionPoints[0] - Body.Position),
                Vector2.Normalize(Body.LinearVelocity)))) > 70)
                return true;

            SquishAngle = MathHelper.ToDegrees((float)Math.Atan2(
                -CollisionNormal.Y, -CollisionNormal.X));
            SquishTimer = SquishLength;

            // Each axis independently has a 50% chance of spinning up to a random target between
            // 135 and 270 degrees per second.
            if (Random.Next(100) < 50)
            {
                XTargetSpinRate = 135 + (float)Random.NextDouble() * 135;
                XSpinAccelerating = true;
            }
            if (Random.Next(100) < 50)
            {
                YTargetSpinRate = 135 + (float)Random.NextDouble() * 135;
                YSpinAccelerating = true;
            }

            return true;
        }

        /// <summary>
        /// Steps A toward B by at most RateOfChange, without going past it. For example, A=0, B=10
        /// and a rate of 4 gives 4; from A=8 it stops at 10. When A equals B it returns B.
        /// </summary>
        private float Interpolate(float A, float B, float RateOfChange)
        {
            float C = A;
            if (C < B)
            {
                C += RateOfChange;
                if (C > B)
                    C = B;
            }
            else
            {
                C -= RateOfChange;
                if (C < B)
                    C = B;
            }
            return C;
        }

        private void Rotate()
        {
            // Rates change at 180 degrees per second per second while spinning up and at 90 while
            // settling toward 15.
            XSpinRate = Interpolate(XSpinRate, XTargetSpinRate, (XSpinAccelerating ? 180 : 90) * PlayScreen.Game.TimeElapsed);
            YSpinRate = Interpolate(YSpinRate, YTargetSpinRate, (YSpinAccelerating ? 180 : 90) * PlayScreen.Game.TimeElapsed);

            if (XSpinAccelerating && MathHelper.Distance(XSpinRate, XTargetSpinRate) < 0.0001)
            {
                XSpinAccelerating = false;
                XTargetSpinRate = 15;
            }
            if (YSpinAccelerating && MathHelper.Distance(YSpinRate, YTargetSpinRate) <= 0.0001)
            {
                YSpinAccelerating = false;
                YTargetSpinRate = 15;
            }

            if (PowerupTimer > 0 && IsVisible)
                for (int i = (int)(PlayScreen.Game.TimeElapsed * 1000), j = 0; j < i; j++)
                {
                    float Angle = (float)Random.NextDouble() * MathHelper.TwoPi;
                    float Radius = (float)Random.NextDouble();
                    PlayScreen.PSFireTrail.AddParticle(
                        new Vector3(Location.X + (float)Math.Cos(Angle) * Radius, Location.Y + (float)Math.Sin(Angle) * Radius, (float)Random.NextDouble() * 2.0f - 1.0f),
                        Vector3.Zero);
                }

            // SquishTimer is counted down here instead of in Update, so a squish also plays out
            // while the player has no control.
            SquishTimer = Math.Max(SquishTimer - PlayScreen.Game.TimeElapsed, 0);

            Vector3 Position, Scale;
            Quaternion Orientation;
            // Takes the current orientation so the X and Y spins turn about the model's own right
            // and up axes. The Z spin uses the fixed world forward axis.
            Rotation.Decompose(out Scale, out Orientation, out Position);
            Vector3 Up = Vector3.Transform(Vector3.Up, Orientation);
            Rotation = Rotation * Matrix.CreateFromQuaternion(
                Quaternion.CreateFromAxisAngle(Vector3.Transform(Vector3.Right, Orientation), MathHelper.ToRadians(XSpinRate * PlayScreen.Game.TimeElapsed)));
            Rotation = Rotation * Matrix.CreateFromQuaternion(
                Quaternion.CreateFromAxisAngle(Up, MathHelper.ToRadians(YSpinRate * PlayScreen.Game.TimeElapsed)));
            Rotation = Rotation * Matrix.CreateFromQuaternion(
                Quaternion.CreateFromAxisAngle(Vector3.Forward, MathHelper.ToRadians(ZSpinRate * PlayScreen.Game.TimeElapsed)));
        }

        /// <summary>
        /// Disabling the body removes it from the simulation. Because Update also sets Body.Enabled
        /// from HasControl each frame, assigning HasControl directly (as TakeHit and the exit do)
        /// has the same effect one frame later.
        /// </summary>
        public void SetPlayerControl(bool HasControl)
        {
            this.HasControl = HasControl;
            Body.Enabled = HasControl;
        }

        /// <summary>
        /// For WarpingInLength seconds the body is disabled while Update animates the arrival.
        /// </summary>
        public void WarpIn()
        {
            WarpingInTimer = WarpingInLength;
            SetPlayerControl(false);
        }

        public void Update()
        {
            Body.Enabled = HasControl;

            // Applied here, outside the collision callback, and then cleared so it is only used
            // once.
            if (NewLinearVelocity != Vector2.Zero)
            {
                Body.LinearVelocity = NewLinearVelocity;
                NewLinearVelocity = Vector2.Zero;
            }

            if (WarpingInTimer > 0)
            {
                // Interval runs from 0 to 1 over the warp. The angle reaches 5.5π (2.75 turns)
                // while the radius shrinks from 2 to 0, so Location spirals into the body. Halfway
                // through, the angle is 2.75π and the radius is 1.
                float Interval = 1 - (WarpingInTimer / WarpingInLength);
                float Angle = Interval * MathHelper.Pi * 5.5f;
                float Length = MathHelper.Lerp(2.0f, 0.0f, Interval);
                Location = new Vector2(Body.Position.X + (float)Math.Cos(Angle) * Length,
                    Body.Position.Y + (float)Math.Sin(Angle) * Length);
                // Stays 0 until Interval reaches .2, then grows linearly to .5; Draw uses the same
                // ramp for the model's scale.
                float StarRadius = MathHelper.Clamp((1 - WarpingInTimer / WarpingInLength) * 1.25f - .25f, 0.0f, 1.0f) * 0.5f;
                for (int i = (int)(PlayScreen.Game.TimeElapsed * 500), j = 0; j < i; j++)
                {
                    float StarAngle = (float)Random.NextDouble() * MathHelper.TwoPi;
                    float StarLength = MathHelper.Lerp(
                        Math.Max(StarRadius, 0.05f),
                        Math.Max(StarRadius * 1.5f, 0.05f),
                        (float)Random.NextDouble());
                    PlayScreen.PSStarTrail.AddParticle(
                        new Vector3(Location.X + (float)Math.Cos(StarAngle) * StarLength, Location.Y + (float)Math.Sin(StarAngle) * StarLength,
                            StarLength * ((Random.Next(100) < 50) ? -1 : 1)),
                        Vector3.Zero);
                }

                // When the timer runs out it is clamped to zero, control returns and PlayScreen is
                // told the warp has finished.
                if ((WarpingInTimer = WarpingInTimer - PlayScreen.Game.TimeElapsed) <= 0)
                {
                    WarpingInTimer = 0;
                    SetPlayerControl(true);
                    PlayScreen.PlayerWarpedIn();
                }
            }

            if (PlayerRespawnTimer > 0)
                if ((PlayerRespawnTimer = PlayerRespawnTimer - PlayScreen.Game.TimeElapsed) <= 0)
                {
                    PlayerRespawnTimer = 0;
                    // Replaces the whole screen with a new PlayScreen, so nothing on this player
                    // is used after this point.
                    PlayScreen.Game.GameScreens.GameScreen = new PlayScreen(true);
                }

            if (ExitLevelTimer > 0)
            {
                // Moves at most TimeElapsed units per frame (one unit per second), and never
                // further than the remaining distance, so it cannot overshoot.
                Vector2 Difference = ExitLevelTarget - Location;
                if (Difference.Length() > 0.01f)
                    Location = (Body.Position += Vector2.Normalize(Difference) * Math.Min(PlayScreen.Game.TimeElapsed, Difference.Length()));

                if ((ExitLevelTimer = ExitLevelTimer - PlayScreen.Game.TimeElapsed) <= 0)
                {
                    ExitLevelTimer = 0;
                    // The player is hidden once the exit timer ends, while Draw has been shrinking
                    // and sinking the model through the countdown.
                    PlayScreen.EndOfLevelTime = 0;
                    IsVisible = false;
                }
            }

            // Without control, only the spin and squish advance. Removals, ground tracking, the
            // powerup and invulnerability timers, and input all pause.
            if (!HasControl)
                Rotate();
            else
            {
                foreach (Fixture Fixture in FixturesToRemove)
                {
                    Fixture.Body.DestroyFixture(Fixture);
                }
                FixturesToRemove.Clear();

                // The i-- after RemoveAt keeps the loop on the element that moved into slot i.
                for (int i = 0; i < LocksToRemove.Count; i++)
                {
                    BodyTimer BodyTimer = LocksToRemove[i];
                    if ((BodyTimer.Timer = BodyTimer.Timer - PlayScreen.Game.TimeElapsed) <= 0)
                    {
                        PlayScreen.World.RemoveBody(LocksToRemove[i].Body);
                        LocksToRemove.RemoveAt(i);
                        i--;
                    }
                }

                // Marks FixtureB for each touching contact that involves a circle and whose normal
                // is more than 100 degrees from gravity.
                for (ContactEdge ContactEdge = Body.ContactList; ContactEdge != null; ContactEdge = ContactEdge.Next)
                {
                    Vector2 CollisionNormal;
                    FarseerPhysics.Common.FixedArray2<Vector2> CollisionPoints;
                    ContactEdge.Contact.GetWorldManifold(out CollisionNormal, out CollisionPoints);
                    if ((ContactEdge.Contact.FixtureA.ShapeType == ShapeType.Circle ||
                        ContactEdge.Contact.FixtureB.ShapeType == ShapeType.Circle) &&
                        ContactEdge.Contact.IsTouching() &&
                        Math.Abs(MathHelper.ToDegrees((float)Math.Acos(Vector2.Dot(CollisionNormal, Vector2.Normalize(PlayScreen.World.Gravity))))) > 100)
                        Colliders[ContactEdge.Contact.FixtureB] = true;
                }
                // Iterates over a copy so the dictionary can be changed. Unmarked entries are
                // removed and marked ones are reset to false, so afterwards Colliders holds only
                // this frame's surfaces.
                foreach (KeyValuePair<Fixture, bool> Collider in Colliders.ToArray<KeyValuePair<Fixture, bool>>())
                {
                    if (Collider.Value == false)
                        Colliders.Remove(Collider.Key);
                    else
                        Colliders[Collider.Key] = false;
                }

                Location = this.Body.Position;
                Rotate();
                PowerupTimer = Math.Max(PowerupTimer - PlayScreen.Game.TimeElapsed, 0);
                InvulnerabilityTimer = Math.Max(InvulnerabilityTimer - PlayScreen.Game.TimeElapsed, 0);
                if (PlayScreen.State == GameScreenState.Active)
                {
                    if (Keyboard.GetState().IsKeyDown(Keys.Space) ||
                        Keyboard.GetState().IsKeyDown(Keys.Up) ||
                        GamePad.GetState(this.PlayScreen.Game.PlayerIndex.Value).IsButtonDown(Buttons.A) ||
                        GamePad.GetState(this.PlayScreen.Game.PlayerIndex.Value).IsButtonDown(Buttons.X))
                    {
                        if (Colliders.Count > 0)
                        {
                            // Rotates the velocity by -GravityAngle, sets its X component to -14
                            // in that frame, and rotates it back. The perpendicular component is
                            // kept unchanged.
                            float Angle = PlayScreen.GravityAngle;
                            Vector2 LinearVelocity = this.Body.LinearVelocity;
                            LinearVelocity = new Vector2(
                                (float)(Math.Cos(-Angle) * LinearVelocity.X - Math.Sin(-Angle) * LinearVelocity.Y),
                                (float)(Math.Sin(-Angle) * LinearVelocity.X + Math.Cos(-Angle) * LinearVelocity.Y));
                            LinearVelocity.X = -8 * 1.75f;
                            this.Body.LinearVelocity = new Vector2(
                                (float)(Math.Cos(Angle) * LinearVelocity.X - Math.Sin(Angle) * LinearVelocity.Y),
                                (float)(Math.Sin(Angle) * LinearVelocity.X + Math.Cos(Angle) * LinearVelocity.Y));
                            AudioSystem.PlayEffect("Jump", 1, false, true);
                        }
                    }

                    // Left and right apply a force of 10 along ∓Y rotated by GravityAngle, which
                    // is the axis perpendicular to the jump.
                    if (Keyboard.GetState().IsKeyDown(Keys.Left) ||
                        GamePad.GetState(this.PlayScreen.Game.PlayerIndex.Value).ThumbSticks.Left.X < -0.5f)
                        this.Body.ApplyForce(Vector2.Transform(-Vector2.UnitY, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, PlayScreen.GravityAngle)) * 10);
                    if (Keyboard.GetState().IsKeyDown(Keys.Right) ||
                        GamePad.GetState(this.PlayScreen.Game.PlayerIndex.Value).ThumbSticks.Left.X > 0.5f)
                        this.Body.ApplyForce(Vector2.Transform(Vector2.UnitY, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, PlayScreen.GravityAngle)) * 10);
                }
            }
        }

        public void Draw()
        {
            if (!IsVisible)
                return;

            // The FireFish mesh and texture replace the normal ones while a powerup is active.
            ModelMesh Mesh = PlayerModel.Meshes[this.PowerupTimer > 0 ? "FireFish" : "Fish"];
            foreach (Effect Effect in Mesh.Effects)
            {
                Effect.CurrentTechnique = Effect.Techniques["Player"];
                // The first .75 seconds of a powerup (timer 10 down to 9.25) pulse white once; for
                // example, at 9.625 the sine is at π/2, giving alpha 1. The last 2 seconds flash
                // white faster. Otherwise the red flash follows the invulnerability timer.
                if (this.PowerupTimer >= 9.25f)
                    Effect.Parameters["FadeColor"].SetValue(new Vector4(1,1,1, (float)Math.Abs(Math.Sin((10.0f - this.PowerupTimer) / 0.75f * Math.PI))));
                else if (this.PowerupTimer > 0 && this.PowerupTimer < 2.0f)
                    Effect.Parameters["FadeColor"].SetValue(new Vector4(1, 1, 1, (float)Math.Abs(Math.Sin((2.0f - this.PowerupTimer / 2.0f) * Math.PI * 4))));
                else
                    Effect.Parameters["FadeColor"].SetValue(new Vector4(1,0,0, (float)Math.Abs(Math.Sin((2.0f - this.InvulnerabilityTimer / 2.0f) * Math.PI * 8))));
                Effect.Parameters["DiffuseColor"].SetValue(new Vector4(1,1,1,1));
                Effect.Parameters["DiffuseMap"].SetValue(PowerupTimer > 0 ? FireFishTexture : FishTexture);
                Effect.Parameters["CameraPosition"].SetValue(PlayScreen.CameraPosition);

                // Pinch follows a half sine over the squish. When SquishTimer is 0 the argument is
                // π, so there is no pinch at rest, and it peaks at .5 halfway through.
                float Pinch = (float)Math.Sin((Player.SquishLength - SquishTimer) / Player.SquishLength * MathHelper.Pi) * 0.5f;
                float Angle = MathHelper.ToRadians(SquishAngle);

                Effect.Parameters["View"].SetValue(PlayScreen.View);
                Effect.Parameters["Projection"].SetValue(PlayScreen.Projection);
                // Scale is 0.008, multiplied by the fraction of exit time left and by the warp-in
                // ramp. The squish turns to SquishAngle, scales X by 1-Pinch, turns back, and then
                // shifts the model by Pinch/2 along that angle. While exiting, depth moves from 0
                // to -1.
                Effect.Parameters["World"].SetValue(
                    Matrix.CreateScale(0.008f * (ExitLevelTimer > 0 ? ExitLevelTimer / ExitLevelLength : 1) * (WarpingInTimer > 0 ? MathHelper.Clamp((1 - WarpingInTimer / WarpingInLength) * 1.25f - .25f, 0.0f, 1.0f) : 1)) *
                    Matrix.CreateFromYawPitchRoll(MathHelper.ToRadians(90), MathHelper.ToRadians(-90), 0) *
                    Matrix.CreateRotationZ(Angle) *
                    Matrix.CreateScale(1.0f - Pinch, 1, 1) *
                    Matrix.CreateRotationZ(-Angle) *
                    Rotation *
                    Matrix.CreateTranslation((float)Math.Cos(Angle) * Pinch / 2.0f, (float)Math.Sin(Angle) * Pinch / 2.0f, 0.0f) *
                    Matrix.CreateTranslation(new Vector3(Location.X, Location.Y, (ExitLevelTimer > 0 ? -(1 - ExitLevelTimer / ExitLevelLength) : 0))));
            }
            Mesh.Draw();
        }

        public void SaveToSavedLevel(SavedLevel SavedLevel)
        {
            // Only position, velocity and these two timers are stored; spin, squish and other
            // timers are not.
            SavedLevel.PlayerPosition = this.Body.Position;
            SavedLevel.PlayerVelocity = this.Body.LinearVelocity;
            SavedLevel.PlayerInvulnerabilityTimer = this.InvulnerabilityTimer;
            SavedLevel.PlayerPowerupTimer = this.PowerupTimer;
        }

        public void LoadFromSavedLevel(SavedLevel SavedLevel)
        {
            this.Location = SavedLevel.PlayerPosition;
            // Restoring the position also resets the body's angle to 0.
            this.Body.SetTransform(SavedLevel.PlayerPosition, 0);
            this.Body.LinearVelocity = SavedLevel.PlayerVelocity;
            this.InvulnerabilityTimer = SavedLevel.PlayerInvulnerabilityTimer;
            this.PowerupTimer = SavedLevel.PlayerPowerupTimer;
        }

        public static void Load(Game Game)
        {
            PlayerModel = Game.Content.Load<Model>("Meshes/Player");
            // The textures are read from the model's own BasicEffects before those effects are
            // replaced with TileEffect; after the swap they could no longer be reached this way.
            // Draw supplies them again through DiffuseMap.
            FishTexture = ((PlayerModel.Meshes["Fish"].MeshParts[0].Effect) as BasicEffect).Texture;
            FireFishTexture = ((PlayerModel.Meshes["FireFish"].MeshParts[0].Effect) as BasicEffect).Texture;
            foreach (ModelMesh ModelMesh in Player.PlayerModel.Meshes)
                if (ModelMesh.Name == "Fish" || ModelMesh.Name == "FireFish")
                    foreach (ModelMeshPart ModelMeshPart in ModelMesh.MeshParts)
                        ModelMeshPart.Effect = PlayScreen.TileEffect;
        }
    }
}
