/*
 * Builds wall blocks as physics boxes with randomly picked meshes, either as static geoms or as
 * gravity-driven bodies. The constructor picks size and mesh from the type, decides whether the
 * block can move, and hands shape, body and entity to the base SetupObject. Collision and
 * per-frame handlers then read the body stored there, keep movable blocks above the landscape and
 * play a stone sound on fast impacts. That sound instance is created on demand and released in
 * MoveFrame once it stops playing.
 */
namespace RaltaRio.JOTDR {
	using Microsoft.DirectX;
	using ODE;
	using ODE.Geoms;
	using OgreDotNet;
	using System.Collections.Generic;

	internal class WallBlock : GameObject {
		/// <summary>
		/// Static counter shared by all blocks, giving each Ogre entity and object a distinct
		/// "wallblockN" name; it wraps back to 1 after 10000.
		/// </summary>
		private static int blockID = 1;

		Entity ogreEntity;

		RaltaRio.Sound.SoundInstance stoneSound = null;

		bool movable = false;

		Vector3 initialPosition;

		public Vector3 InitialPosition { get { return initialPosition; } }

		Vector3 previousPosition;

		/// <summary>
		/// Movable blocks report their body position; static blocks have no body passed to
		/// SetupObject, so the geom position is used instead.
		/// </summary>
		public Vector3 CurrentPosition {
			get {
				if ( movable ) {
					return base.physicsBody.Position;
				}
				else {
					return base.physicsShape.Position;
				}
			}
		}

		public WallBlock(SceneManager sceneManager, ODE.World physicsWorld, Space physicsSpace, Level level, Vector3 position, bool movable, float rotation, int type) : base(sceneManager, physicsWorld, physicsSpace, level) {
			float mass = 0;
			float xSize = 0;
			float ySize = 0;
			float zSize = 0;
			string mesh = "";

			if (type == 1) {
				mass = 1;
				xSize = 10;
				ySize = 6;
				zSize = 6;
				// The random value times 5, truncated, plus 1 picks a variant from 1 to 5; for
				// example 0.5 gives 2 + 1 = 3, so "wallblock1_3.mesh". A value of 1.0 would give
				// 6, which is clamped to 5.
				int randomType = ((int) (level.GetRandomNumber() * 5)) + 1;
				if (randomType == 6) {
					randomType = 5;
				}
				mesh = "wallblock1_" + randomType + ".mesh";
			}
			else if (type == 2) {
				mass = 1;
				xSize = 5;
				ySize = 6;
				zSize = 6;
				int randomType = ((int) (level.GetRandomNumber() * 3)) + 1;
				if (randomType == 4) {
					randomType = 3;
				}
				mesh = "wallblock2_" + randomType + ".mesh";
			}
			else if (type == 3) {
				mass = 1;
				xSize = 0.8f;
				ySize = 1.5f;
				zSize = 1.5f;
				int randomType = ((int) (level.GetRandomNumber() * 3)) + 1;
				if (randomType == 4) {
					randomType = 3;
				}
				mesh = "wallblock3_" + randomType + ".mesh";
			}
			ODE.Geoms.Geom physicsShape = new ODE.Geoms.Box(xSize, ySize, zSize);
			physicsShape.Collide +=new GeomContactEventHandler(physicsShape_Collide);
			physicsShape.Position = position;
			previousPosition = initialPosition = position;
			// This assigns the constructor parameter, which is copied to the field below, so a
			// block starting less than 6 units above the landscape is always static.
			if (position.Y < level.GetLandscapeHeight(position.X, position.Z) + 6) {
				movable = false;
			}
			float yAngle = 0;
			// Draws one random number without using it, so each block consumes the same count of
			// values from the level's random sequence.
			level.GetRandomNumber();
			this.movable = movable;
			ogreEntity = sceneManager.CreateEntity("wallblock" +blockID, mesh);

			Body physicsBody = null;
			if ( movable ) {
				physicsBody = new ODE.Body(physicsWorld);
				physicsBody.Enabled = false;
				if ( blockID > 1 ) {
					physicsBody.InfluencedByGravity = true;
					physicsBody.Mass = ODE.Mass.BoxTotal(mass, xSize, ySize, zSize);
				}
				else {
					physicsBody.InfluencedByGravity = true;
					physicsBody.Mass = ODE.Mass.BoxTotal(mass, xSize, ySize, zSize);
				}
				// for some reason we are calculating mass, but then changing it back to sphere below!
				physicsBody.Mass = ODE.Mass.SphereTotal(3.0f, 1.0f);
				base.SetupObject(physicsShape, physicsBody, ("wallblock" +blockID), ObjectSide.Neutral, ogreEntity, position, rotation + yAngle, new Vector3(0.0f, 0.0f, 0.0f), new Vector3(1.0f, 1.0f, 1.0f), null, null, null);
			}
			else {
				base.SetupObject(physicsShape, null, ("wallblock" +blockID), ObjectSide.Neutral, ogreEntity, position, rotation + yAngle, new Vector3(0.0f, 0.0f, 0.0f), new Vector3(1.0f, 1.0f, 1.0f), null, null, null);
			}
			blockID++;
			if ( blockID > 10000 ) {
				// loop over once we reach 10000
				blockID = 1;
			}
		}

		void physicsShape_Collide(ODE.ContactEventArgs eventArgs) {
			bool physicsHit = false;
			if ( eventArgs.CollidingGeom.UserData.GetType() == typeof(Soldier) ) {
				// Only a moving block hurts a soldier: squared speed above 25 means speed above 5,
				// which costs 10 hit points.
				if ( physicsBody != null && physicsBody.Velocity.LengthSq() > 25 ) {
					physicsHit = true;
					((Soldier) eventArgs.CollidingGeom.UserData).fireballPosition = physicsBody.Position;
					((Soldier) eventArgs.CollidingGeom.UserData).RemoveHitPoints(10);
				}
			}
			// Static blocks make no sound here because they have no body.
			if ( physicsBody != null && base.level.stoneSound != null ) {
				if ( physicsBody.Velocity.LengthSq() > 25 ) {
					if ( stoneSound == null ) {
						stoneSound = level.mainApplication.soundController.AddSoundInstance(level.stoneSound);
						stoneSound.SetReferenceDistance(80);
						stoneSound.SetMaxDistance(300);
						stoneSound.SetPitch(0.8f);
					}
					// Squared speed below 100 (speed under 10) plays at half gain; faster impacts
					// play at full gain.
					if ( physicsBody.Velocity.LengthSq() < 100 ) {
						stoneSound.SetGain(0.5f);
					}
					else {
						stoneSound.SetGain(1.0f);
					}

					stoneSound.SetPosition(physicsBody.Position.X, physicsBody.Position.Y, physicsBody.Position.Z, true);
					stoneSound.Play(false);
				}
			}
			// Every contact is recorded, with physicsHit marking whether it damaged a soldier.
			AddCollision((GameObject) eventArgs.CollidingGeom.UserData, physicsHit, eventArgs);
		}

		/// <summary>
		/// True only for a movable block still within 10 units (squared distance 100) of where it
		/// was created.
		/// </summary>
		public bool IsInPlaceTarget() {
			if ( movable == false ) {
				return false;
			}
			if ( (InitialPosition - CurrentPosition).LengthSq() > 100 ) {
				return false;
			}
			return true;
		}

		public override void MoveFrame(float timeSinceLastFrame, LinkedList<InputEvent> inputEvents) {
			// Frees the sound instance once playback ends, so the next impact creates a fresh one.
			if ( stoneSound != null && stoneSound.IsPlaying == false ) {
				stoneSound.Remove();
				stoneSound = null;
			}
			if ( movable == false ) {
				return;
			}
			bool madeNoise = false;
			// The ground check only runs when the body moved since the last frame.
			if (physicsBody.Position != previousPosition) {
				float landscapeHeight = level.GetLandscapeHeight(physicsBody.Position.X, physicsBody.Position.Z);
				if ( physicsBody.Position.Y < landscapeHeight ) {
					physicsBody.Position = new Vector3(physicsBody.Position.X, landscapeHeight, physicsBody.Position.Z);
					// stop the velocity and angular velocity, since we can never intersect the ground
					if ( physicsBody.Velocity.LengthSq() > 25 ) {
						if ( stoneSound == null ) {
							stoneSound = level.mainApplication.soundController.AddSoundInstance(level.stoneSound);
							stoneSound.SetReferenceDistance(80);
							stoneSound.SetMaxDistance(300);
							stoneSound.SetPitch(0.8f);
						}
						if ( physicsBody.Velocity.LengthSq() < 100 ) {
							stoneSound.SetGain(0.5f);
						}
						else {
							stoneSound.SetGain(1.0f);
						}

						stoneSound.SetPosition(physicsBody.Position.X, physicsBody.Position.Y, physicsBody.Position.Z, true);
						madeNoise = true;
						stoneSound.Play(false);
					}
					physicsBody.Velocity = new Vector3(0, 0, 0);
					physicsBody.AngularVelocity = new Vector3(0, 0, 0);
				}
			}
			// Without a new impact this frame, an already playing sound follows the block.
			if ( stoneSound != null && madeNoise == false ) {
				stoneSound.SetPosition(physicsBody.Position.X, physicsBody.Position.Y, physicsBody.Position.Z, false);
			}
			// Stored before the base update so the next frame can detect movement.
			previousPosition = physicsBody.Position;
			base.MoveFrame(timeSinceLastFrame, inputEvents);
		}
	}
	/// <summary>
	/// Plain record of a timed head pose with pitch, roll and two orientations; no logic.
	/// </summary>
	internal class HeadPosition {
		internal float time;
		internal float pitch;
		internal float roll;
		internal Quaternion orientation;
		internal Quaternion tailOrientation;

		public HeadPosition()
		{
		}
	}
}
