using System.Collections.Generic;
using Microsoft.DirectX;
using ODE;
using ODE.Geoms;
using OgreDotNet;

namespace RaltaRio.JOTDR
{
	/// <summary>
	/// FireBall class.
	/// 
	/// Describes a fireball breathed by a dragon: a small ball of flame that
	/// flies straight on, out of the dragon's mouth, until it hits something
	/// that has hit points, reaches the ground or burns out.
	/// </summary>
	class FireBall : GameObject
	{
		// Hit points taken from what the fireball hits; the same as a boulder takes.
		private const float damage = 10f;
		// The fireball's own speed along its orientation's -Z, added to the launcher's velocity.
		private const float speed = 400f;
		// Flight time after which the fireball burns out.
		private const float maxFlightTime = 5f;
		// Once finished: the time the sound takes to fade, and when the fireball goes.
		private const float soundFadeTime = 1f;
		private const float removeTime = 3f;

		private ParticleSystem ogreParticleSystem = null;
		private GameObject generatingObject = null;
		private Sound.SoundInstance fireballSound = null;
		private Sound.SoundInstance hitSound = null;
		private float flightTime = 0f;
		private float finalAnimTime = 0f;
		private bool finished = false;
		/// <summary>
		/// Numbers the Ogre names; wraps after 10000 like the boulder counter.
		/// </summary>
		private static int fireBallID = 1;

		public FireBall(
			SceneManager sceneManager,
			World physicsWorld,
			Space physicsSpace,
			Level level,
			Matrix orientation,
			Vector3 position,
			GameObject generatingObject,
			Vector3 velocity) : base(sceneManager, physicsWorld, physicsSpace, level)
		{
			Geom physicsGeom = new Sphere(5f);
			Body physicsBody = new Body(physicsWorld);

			physicsGeom.Collide += new GeomContactEventHandler(physicsShape_Collide);

			// No gravity, so it flies straight until the ground, a target or maxFlightTime stops
			// it.
			physicsBody.InfluencedByGravity = false;
			physicsBody.Mass = Mass.SphereTotal(5f, 1f);

			this.generatingObject = generatingObject;

			ogreParticleSystem = sceneManager.CreateParticleSystem("fireball" + fireBallID, "FireBallFlame");

			SetupObject(
				physicsGeom,
				physicsBody,
				"fireball" + fireBallID,
				ObjectSide.Neutral,
				ogreParticleSystem,
				position,
				orientation,
				new Vector3(0f, 0f, 0f),
				new Vector3(1f, 1f, 1f),
				null,
				null,
				null);

			// Example: breathed by a dragon moving at (0, 0, -50) along the same -Z, the fireball
			// moves at speed 450.
			physicsBody.Velocity = Vector3.TransformCoordinate(new Vector3(0f, 0f, speed * -1f), orientation) + velocity;

			fireBallID++;

			if (fireBallID > 10000)
			{
				fireBallID = 1;
			}

			if (level.fireballSound != null)
			{
				fireballSound = level.mainApplication.soundController.AddSoundInstance(level.fireballSound);
				fireballSound.SetReferenceDistance(80f);
				fireballSound.SetMaxDistance(3000f);
				fireballSound.SetPosition(position.X, position.Y, position.Z, true);
				fireballSound.Play(true, true, null);
			}
		}

		private void physicsShape_Collide(ContactEventArgs eventArgs)
		{
			GameObject otherObject = (GameObject) eventArgs.CollidingGeom.UserData;
			bool hitTarget = false;

			// A fireball never hits the dragon that breathed it, and a finished one touches nothing.
			if (otherObject == generatingObject || finished)
			{
				AddCollision(otherObject, true, eventArgs);
				return;
			}

			if (otherObject.GetType() == typeof(PlayerDragon))
			{
				hitTarget = true;
				((PlayerDragon) otherObject).RemoveHitPoints(damage);
			}
			if (otherObject.GetType() == typeof(NonPlayerDragon))
			{
				hitTarget = true;
				((NonPlayerDragon) otherObject).RemoveHitPoints(damage);
			}
			if (otherObject.GetType() == typeof(Soldier))
			{
				hitTarget = true;
				((Soldier) otherObject).fireballPosition = physicsBody.Position;
				((Soldier) otherObject).RemoveHitPoints(damage);
			}
			// Catapults take fireball damage, though boulders do not damage them.
			if (otherObject.GetType() == typeof(Catapult))
			{
				hitTarget = true;
				((Catapult) otherObject).RemoveHitPoints(damage);
			}

			// Only a hit on something with hit points ends the flight; after other contacts it
			// flies on.
			if (hitTarget)
			{
				if (level.hitSound != null)
				{
					hitSound = level.mainApplication.soundController.AddSoundInstance(level.hitSound);
					hitSound.SetReferenceDistance(80f);
					hitSound.SetPosition(physicsBody.Position.X, physicsBody.Position.Y, physicsBody.Position.Z, true);
					hitSound.Play(false, false, null);
				}

				Finish(null);
			}

			AddCollision(otherObject, hitTarget, eventArgs);
		}

		/// <summary>
		/// Runs only once. Unlike the boulder, it always stops the body and removes the flame at
		/// once.
		/// </summary>
		private void Finish(Vector3? position)
		{
			if (!finished)
			{
				finished = true;

				physicsBody.Velocity = new Vector3(0f, 0f, 0f);
				if (position.HasValue)
				{
					physicsBody.Position = position.Value;
				}

				ogreParticleSystem.removeAllEmitters();

				if (fireballSound != null)
				{
					fireballSound.FadeOut(soundFadeTime);
				}
			}
		}

		override public void MoveFrame(
			float timeSinceLastFrame,
			LinkedList<InputEvent> inputEvents)
		{
			// After finishing, the hit sound goes when it stops or at 3 s. The flame sound goes
			// 0.1 s after its 1 s fade, at 1.1 s, and the fireball at 3 s.
			if (finished)
			{
				finalAnimTime += timeSinceLastFrame;

				if (hitSound != null && (hitSound.IsPlaying == false || finalAnimTime >= removeTime))
				{
					hitSound.Remove();
					hitSound = null;
				}

				if (fireballSound != null && finalAnimTime >= soundFadeTime + 0.1f)
				{
					fireballSound.Remove();
					fireballSound = null;
				}

				if (finalAnimTime >= removeTime)
				{
					level.RemoveObject(this);
				}

				return;
			}

			flightTime += timeSinceLastFrame;

			float landscapeHeight = level.GetLandscapeHeight(physicsBody.Position.X, physicsBody.Position.Z);

			// On reaching the ground it is pinned at the landscape height below it.
			if (physicsBody.Position.Y <= landscapeHeight)
			{
				Finish(new Vector3(physicsBody.Position.X, landscapeHeight, physicsBody.Position.Z));
			}
			else if (flightTime >= maxFlightTime)
			{
				Finish(null);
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
