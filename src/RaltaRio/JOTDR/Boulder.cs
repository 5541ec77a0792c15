/*
 * Creates a burning projectile, a sphere of radius 5 that falls under gravity and carries flame
 * and smoke particle systems plus a looping fireball sound. Hitting any object, or sinking below
 * the landscape, ends the flight through Finish. MoveFrame then runs a timed teardown before
 * removing the boulder from the level. Collisions with the launching object never end it, and only
 * PlayerDragon, NonPlayerDragon and Soldier targets lose hit points.
 */
using System.Collections.Generic;
using Microsoft.DirectX;
using ODE;
using ODE.Geoms;
using OgreDotNet;

namespace RaltaRio.JOTDR
{
	/// <summary>
	/// Boulder class.
	/// 
	/// Describes the boulder.
	/// </summary>
	class Boulder : GameObject
	{
		private Entity ogreEntity = null;
		private ParticleSystem ogreParticleSystem = null;
		private ParticleSystem ogreParticleSystem2 = null;
		private GameObject generatingObject = null;
		private Sound.SoundInstance fireballSound = null;
		private float finalAnimTime = 0f;
		private bool finished = false;
		/// <summary>
		/// Static counter shared by all boulders, used to build the entity, object and particle
		/// system names.
		/// </summary>
		private static int boulderID = 1;

		public Boulder(
			SceneManager sceneManager,
			World physicsWorld,
			Space physicsSpace,
			Level level,
			Matrix orientation,
			Vector3 position,
			GameObject generatingObject,
			float angle,
			float initialVelocity) : base(sceneManager, physicsWorld, physicsSpace, level)
		{
			Geom physicsGeom = new Sphere(5f);
			Body physicsBody = new Body(physicsWorld);

			physicsGeom.Collide += new GeomContactEventHandler(physicsShape_Collide);

			physicsBody.InfluencedByGravity = true;
			physicsBody.Mass = Mass.SphereTotal(5f, 1f);

			this.generatingObject = generatingObject;

			ogreEntity = sceneManager.CreateEntity("boulder" + boulderID, "boulder.mesh");

			// Pitches the launch orientation by angle about X, then yaws it about Y by -5 + 10 × a
			// random number degrees.
			orientation =
				Matrix.RotationAxis(new Vector3(1f, 0f, 0f), new Degree(angle).ValueRadians()) *
				Matrix.RotationAxis(new Vector3(0f, 1f, 0f), new Degree(-5f + (float) (10.0 * level.GetRandomNumber())).ValueRadians()) *
				orientation;

			SetupObject(
				physicsGeom,
				physicsBody,
				"boulder" + boulderID,
				ObjectSide.Neutral,
				ogreEntity,
				position,
				orientation,
				new Vector3(0f, 0f, 0f),
				new Vector3(1f, 1f, 1f),
				null,
				null,
				null);

			ogreParticleSystem = sceneManager.CreateParticleSystem("boulderflame" + boulderID, "BoulderFlame");
			ogreSceneNode.AttachObject(ogreParticleSystem);
			ogreParticleSystem2 = sceneManager.CreateParticleSystem("bouldersmoke" + boulderID, "BoulderSmoke");
			ogreSceneNode.AttachObject(ogreParticleSystem2);

			// Launches along the body's local -Z axis at initialVelocity plus a random extra, e.g.
			// initialVelocity 50 and random 0.4 gives speed 50.4.
			physicsBody.Velocity = Vector3.TransformCoordinate(new Vector3(0f, 0f, (initialVelocity + 1f * (float) level.GetRandomNumber()) * -1f), physicsBody.Rotation);

			boulderID++;

			// Wraps the counter back to 1 once it passes 10000.
			if (boulderID > 10000)
			{
				boulderID = 1;
			}

			if (level.fireballSound != null)
			{
				fireballSound = level.mainApplication.soundController.AddSoundInstance(level.fireballSound);
				fireballSound.SetReferenceDistance(80f);
				fireballSound.SetMaxDistance(3000f);
				fireballSound.SetPitch(1.5f);
				fireballSound.Play(true, true, null);
			}
		}

		private void physicsShape_Collide(ContactEventArgs eventArgs)
		{
			bool hitTarget = false;

			// A contact with the launching object is recorded with the same true flag a hit uses,
			// but does not finish the boulder.
			if (eventArgs.CollidingGeom.UserData == generatingObject)
			{
				AddCollision((GameObject) eventArgs.CollidingGeom.UserData, true, eventArgs);
				return;
			}

			// Compares exact runtime types, so a subclass of these types does not match.
			if (eventArgs.CollidingGeom.UserData.GetType() == typeof(PlayerDragon))
			{
				hitTarget = true;
				((PlayerDragon) eventArgs.CollidingGeom.UserData).RemoveHitPoints(10f);
			}
			if (eventArgs.CollidingGeom.UserData.GetType() == typeof(NonPlayerDragon))
			{
				hitTarget = true;
				((NonPlayerDragon) eventArgs.CollidingGeom.UserData).RemoveHitPoints(10f);
			}
			if (eventArgs.CollidingGeom.UserData.GetType() == typeof(Soldier))
			{
				hitTarget = true;
				((Soldier) eventArgs.CollidingGeom.UserData).RemoveHitPoints(10f);
			}

			if (!finished)
			{
				Finish(null);
			}

			AddCollision((GameObject) eventArgs.CollidingGeom.UserData, hitTarget, eventArgs);
		}

		/// <summary>
		/// A null position leaves the body where it is; a given position stops the body and snaps
		/// it there.
		/// </summary>
		private void Finish(Vector3? position)
		{
			if (!finished)
			{
                finished = true;

				if (position.HasValue)
				{
					physicsBody.Velocity = new Vector3(0f, 0f, 0f);
					physicsBody.Position = position.Value;
				}

				if (fireballSound != null)
				{
					fireballSound.FadeOut(3f);
				}
			}
		}

		override public void MoveFrame(
			float timeSinceLastFrame,
			LinkedList<InputEvent> inputEvents)
		{
			if (finished)
			{
				finalAnimTime += timeSinceLastFrame;

				// Measured from Finish: the sound fades over 3 s, new particles stop at 3.1 s, the
				// sound is released at 6.2 s and the boulder is removed at 15 s.
				if (finalAnimTime >= 3.1f)
				{
					ogreParticleSystem.removeAllEmitters();
					ogreParticleSystem2.removeAllEmitters();
				}

				if (finalAnimTime >= 6.2f && fireballSound != null)
				{
					fireballSound.Remove();
					fireballSound = null;
				}

				if (finalAnimTime >= 15f)
				{
					level.RemoveObject(this);
				}

				// Set the fireball sound position.
				if (fireballSound != null)
				{
					fireballSound.SetPosition(
						physicsBody.Position.X,
						physicsBody.Position.Y,
						physicsBody.Position.Z,
						false);
				}

				return;
			}

			// Below the ground, a ray cast along the body's forward direction finds the landing
			// point; with no intersection the boulder keeps flying this frame.
			float landscapeHeight = level.GetLandscapeHeight(physicsBody.Position.X, physicsBody.Position.Z);

			if (physicsBody.Position.Y < landscapeHeight)
			{
				Vector3? rayIntersection = level.GetLandscapeRayIntersection(
					physicsBody.Position,
					Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f),
					physicsBody.Rotation));

				if (rayIntersection.HasValue)
				{
					Finish(rayIntersection);
				}
			}

			base.MoveFrame(timeSinceLastFrame, inputEvents);

			// Set the fireball sound position.
			if (fireballSound != null)
			{
				fireballSound.SetPosition(
					physicsBody.Position.X,
					physicsBody.Position.Y,
					physicsBody.Position.Z,
					false);
			}
		}
	}
}
