using System;
using System.Collections.Generic;
using RaltaRio.CustomExceptions;
using RaltaRio.JOTDR;
using Microsoft.DirectX;

namespace RaltaRio.Sound
{
	/// <summary>
	/// Each frame, Update ranks instances by distance, frees finished or out-ranked slots, and
	/// starts requested instances on free sources, within each group's maxInstances.
	/// </summary>
	public class SoundController
	{
		// Variables that apply to all sound groups
		private int maxOverallSounds;
		private int currentOverallSounds;

		// Music stuff.
		private uint? musicSound = null;
		private float musicVolume = 1f;
		private bool loopMusic = false;
		private string musicSource = null;

		// Listener
		private float listenerX = 0f;
		private float listenerY = 0f;
		private float listenerZ = 0f;

		// Sound groups
		private LinkedList<SoundGroup> soundGroups = new LinkedList<SoundGroup>();

		// Controlling attributes
		private float fadeVolume = 1f;
		private float volume = 1f;
		private float? fadeRate = null;
		private float? fadeDelay = null;

		// Velocity factor - set in constructor
		private float velocityScaleFactor = 0.2f;

		public SoundController(SoundSettings soundSettings)
		{
			if (soundSettings == SoundSettings.Software)
			{
				FreeSLDotNet.fslInit(FSL_SOUND_SYSTEM.FSL_SS_DIRECTSOUND);

				/* Cut down on scaling factor because changes in direction/position
				are more severe using direct sound. */
				velocityScaleFactor = 0.02f;
			}
			else
			{
				FreeSLDotNet.fslInit(FSL_SOUND_SYSTEM.FSL_SS_DIRECTSOUND3D);
			}

			FreeSLDotNet.fslSetListenerEnvironmentPreset(FSL_LISTENER_ENVIRONMENT.FSL_ENVIRONMENT_MOUNTAINS);

			// Set 1 unit=0.25 meters
			FreeSLDotNet.fslSetMetersPerUnit(0.25f);

			// Set the total number of sounds. One channel must be
			// reserved for music (if desired).
			maxOverallSounds = GetAvailableChannels() - 1;
		}

		public int GetAvailableChannels()
		{
			return FreeSLDotNet.fslGetMaxSources();
		}

		/// <summary>
		/// Sounds are stopped and freed before their buffers, and FreeSL is shut down last.
		/// </summary>
		public void CleanUp()
		{
			FreeSLDotNet.fslSoundStopAllSounds();
			StopMusic();
			FreeSLDotNet.fslFreeAllSounds();
			FreeSLDotNet.fslFreeAllBuffers();
			FreeSLDotNet.fslShutDown();
		}

		public void Update(float timeSinceLastFrame)
		{
			// Check if music sound has ended, stop it if so.
			if (musicSound.HasValue && !FreeSLDotNet.fslSoundIsPlaying(musicSound.Value))
			{
				// A finished looping track is restarted by streaming the file again, not by FreeSL
				// looping.
				if (loopMusic)
				{
					StopMusic();
					PlayMusic(musicSource, true);
				}
				else
				{
					StopMusic();
				}
			}

			foreach (SoundGroup soundGroup in soundGroups)
			{
				// Order the sound instances list by distance from the listener.
				LinkedList<SoundInstance> orderedSoundInstances = new LinkedList<SoundInstance>();
				foreach (SoundInstance soundInstance in soundGroup.soundInstances)
				{
					soundInstance.currentDistanceSquared = Helpers3D.DistanceBetweenNoSqrt(
						listenerX,
						listenerY,
						listenerZ,
						soundInstance.x,
						soundInstance.y,
						soundInstance.z);

					// Insertion from the tail keeps the list nearest first. An instance at a
					// distance equal to existing ones lands before them.
					if (orderedSoundInstances.Count == 0)
					{
						orderedSoundInstances.AddLast(soundInstance);
					}
					else
					{
						LinkedListNode<SoundInstance> node = orderedSoundInstances.Last;
						while (true)
						{
							if (soundInstance.currentDistanceSquared > node.Value.currentDistanceSquared)
							{
								orderedSoundInstances.AddAfter(node, soundInstance);
								break;
							}

							if (node == orderedSoundInstances.First)
							{
								orderedSoundInstances.AddFirst(soundInstance);
								break;
							}

							node = node.Previous;
						}
					}
				}

				// The group's list is replaced by the new one rather than reordered in place.
				soundGroup.soundInstances = orderedSoundInstances;

				// Assign order numbers to all sound instances in group.
				uint orderNumber = 1;
				foreach (SoundInstance soundInstance in soundGroup.soundInstances)
				{
					// Order numbers start at 1 for the nearest instance and are rewritten every
					// frame.
					soundInstance.orderNumber = orderNumber;
					orderNumber++;
				}

				// Go through all currently playing sounds.
				int totalUsingSlots = 0;
				foreach (Sound sound in soundGroup.sounds)
				{
					int numberOfUsingSlots = 0;
					// Frees slots whose sound has ended. Only occupied slots of playSoundsTillEnd
					// sounds count against the group's budget.
					foreach (SoundSlot soundSlot in sound.soundSlots)
					{
						// Check if sound has ended, stop it if so.
						if (soundSlot.occupyingSoundInstance != null &&
							!FreeSLDotNet.fslSoundIsPlaying(soundSlot.freeSLInstance.Value) &&
							!FreeSLDotNet.fslSoundIsLooping(soundSlot.freeSLInstance.Value))
						{
							FreeSLDotNet.fslSoundSetGain(soundSlot.freeSLInstance.Value, 0f);
							FreeSLDotNet.fslSoundStop(soundSlot.freeSLInstance.Value);
							soundSlot.occupyingSoundInstance.usingSlotNumber = null;
							soundSlot.occupyingSoundInstance = null;
							soundGroup.FreeSoundSource(soundSlot.freeSLInstance.Value);
							soundSlot.freeSLInstance = null;
						}
						else if (soundSlot.occupyingSoundInstance != null && sound.playSoundsTillEnd)
						{
							numberOfUsingSlots++;
							totalUsingSlots++;
						}
					}

					// For example, 4 slots with one till-end sound still running leaves 3 slots to
					// hand out. Occupied slots that can be cut count as available.
					sound.currentlyAvailableSlots = sound.soundSlots.Length - numberOfUsingSlots;
				}

				// Number of sounds in group not already playing (assume they aren't in soundInstances)
				// that need starting.
				int numberOfSoundsWithSoundInstancesThatNeedToStart =
					soundGroup.maxInstances - totalUsingSlots;

				// Order number of the farthest instance allowed to play; null means none may,
				// which stops every non-till-end slot below.
				float? nearestInstanceToPlayOrderNumber = null;

				// Figure out cutoff point by order number if needed.
				if (numberOfSoundsWithSoundInstancesThatNeedToStart != 0)
				{
					// Don't check ordering of sounds that have 0 slots available (num of slots
					// available is equal to the number of unique sounds that could be allocated)
					int soundsToCheckInOrdering = soundGroup.sounds.Count;

					// Go through all sound instances in group.
					foreach (SoundInstance soundInstance in soundGroup.soundInstances)
					{
						// Only instances that are playing and can be cut, or that are asking to
						// play, compete; each one takes one of its sound's remaining slots.
						if ((!soundInstance.sound.playSoundsTillEnd && soundInstance.usingSlotNumber.HasValue) ||
							soundInstance.attemptPlay)
						{
							if (soundInstance.sound.currentlyAvailableSlots != 0)
							{
								// Found a sound near enough to play.
								nearestInstanceToPlayOrderNumber = soundInstance.orderNumber;
								soundInstance.sound.currentlyAvailableSlots--;

								if (soundInstance.sound.currentlyAvailableSlots == 0)
								{
									soundsToCheckInOrdering--;
								}

								numberOfSoundsWithSoundInstancesThatNeedToStart--;

								// Stops when every sound is out of slots or the budget is spent.
								// With maxInstances 3 and nothing till-end, the third competing
								// instance sets the cutoff.
								if (soundsToCheckInOrdering == 0 ||
									numberOfSoundsWithSoundInstancesThatNeedToStart == 0)
								{
									break;
								}
							}
						}
					}
				}

				// Go through all sounds and stop and remove those sounds that are too far away.
				// (If sound uses non-playTillEnd slots, set GAIN to 0 before stopping.)
				foreach (Sound sound in soundGroup.sounds)
				{
					foreach (SoundSlot soundSlot in sound.soundSlots)
					{
						// Check order number - stop/remove sound if more than nearestInstanceToPlayOrderNumber.
						if (soundSlot.occupyingSoundInstance != null)
						{
							// Till-end sounds are never cut here, even beyond the cutoff.
							if (!nearestInstanceToPlayOrderNumber.HasValue ||
								soundSlot.occupyingSoundInstance.orderNumber > nearestInstanceToPlayOrderNumber)
							{
								if (!sound.playSoundsTillEnd)
								{
									// Stop and remove.
									FreeSLDotNet.fslSoundSetGain(soundSlot.freeSLInstance.Value, 0f);
									soundSlot.occupyingSoundInstance.usingSlotNumber = null;
									FreeSLDotNet.fslSoundStop(soundSlot.freeSLInstance.Value);
									soundSlot.occupyingSoundInstance = null;

									// Free up the FreeSL sound instance.
									soundGroup.FreeSoundSource(soundSlot.freeSLInstance.Value);
									soundSlot.freeSLInstance = null;
								}
							}
						}
					}
				}

				// Go through all sounds and update playing sounds according to sound instances.
				// Start new sounds if needed/can.
				foreach (Sound sound in soundGroup.sounds)
				{
					// The cursor persists across this sound's slots, so each free slot resumes the
					// scan where the previous one stopped.
					LinkedListNode<SoundInstance> firstNodeInList = soundGroup.soundInstances.First;
					int slotNumber = 0;
					foreach (SoundSlot soundSlot in sound.soundSlots)
					{
						// Check if already started (playing or stopped already) and near enough
						// by order number, or played till end.
						if (soundSlot.occupyingSoundInstance != null &&
							((nearestInstanceToPlayOrderNumber.HasValue &&
							soundSlot.occupyingSoundInstance.orderNumber <= nearestInstanceToPlayOrderNumber) ||
							sound.playSoundsTillEnd))
						{
							// Update sound.
							FreeSLDotNet.fslSoundSetPosition(
								soundSlot.freeSLInstance.Value,
								soundSlot.occupyingSoundInstance.x,
								soundSlot.occupyingSoundInstance.y,
								soundSlot.occupyingSoundInstance.z);

							// A zero frame time would divide by zero; the velocity is then left as
							// it was.
							if (timeSinceLastFrame != 0)
							{
								FreeSLDotNet.fslSoundSetVelocity(
									soundSlot.freeSLInstance.Value,
									(soundSlot.occupyingSoundInstance.diffX / timeSinceLastFrame * velocityScaleFactor),
									(soundSlot.occupyingSoundInstance.diffY / timeSinceLastFrame * velocityScaleFactor),
									(soundSlot.occupyingSoundInstance.diffZ / timeSinceLastFrame * velocityScaleFactor));
							}

							FreeSLDotNet.fslSoundSetLooping(
								soundSlot.freeSLInstance.Value,
								soundSlot.occupyingSoundInstance.loop);

							FreeSLDotNet.fslSoundSetReferenceDistance(
								soundSlot.freeSLInstance.Value,
								soundSlot.occupyingSoundInstance.referenceDistance);

							if (soundSlot.occupyingSoundInstance.maxDistance.HasValue)
							{
								FreeSLDotNet.fslSoundSetMaxDistance(
									soundSlot.freeSLInstance.Value,
									soundSlot.occupyingSoundInstance.maxDistance.Value);
							}

							FreeSLDotNet.fslSoundSetSourceRelative(
								soundSlot.freeSLInstance.Value,
								soundSlot.occupyingSoundInstance.relativeToListener);

							FreeSLDotNet.fslSoundSetPitch(
								soundSlot.freeSLInstance.Value,
								soundSlot.occupyingSoundInstance.pitch);

							// Get current gain value so we know how to adjust it should we need to.
							float gainAdjust;
							gainAdjust = FreeSLDotNet.fslSoundGetGain(soundSlot.freeSLInstance.Value);

							// Fade-out subtracts gain/fadeOutTime per second from the current
							// gain. For gain 1, fadeOutTime 2 and a 0.1 s frame, 1.0 becomes 0.95.
							if (soundSlot.occupyingSoundInstance.fadeOutTime.HasValue &&
								soundSlot.occupyingSoundInstance.gainSetBeforeFadeOut)
							{
								// We must cope with possibility that since gain got set we are already fading
								// out (i.e. gain not 1f).
								gainAdjust = gainAdjust -
									timeSinceLastFrame *
									soundSlot.occupyingSoundInstance.gain /
									soundSlot.occupyingSoundInstance.fadeOutTime.Value;

								// Make sure we are between range 0-1.
								if (gainAdjust < 0f)
								{
									gainAdjust = 0f;
								}
								if (gainAdjust > 1f)
								{
									gainAdjust = 1f;
								}

								FreeSLDotNet.fslSoundSetGain(
									soundSlot.freeSLInstance.Value,
									gainAdjust);
							}
							else if (soundSlot.occupyingSoundInstance.fadeInTime.HasValue)
							{
								// We must cope with possibility that since gain got set we are already fading
								// in (i.e. gain not 0f).
								gainAdjust = gainAdjust +
									timeSinceLastFrame *
									soundSlot.occupyingSoundInstance.gain /
									soundSlot.occupyingSoundInstance.fadeInTime.Value;

								// Make sure we have stopped fading in once we reach full gain.
								if (gainAdjust >= soundSlot.occupyingSoundInstance.gain)
								{
									// Clearing fadeInTime ends the fade, so the plain branch
									// applies from the next frame. For gain 0.8, fadeInTime 4 and
									// 0.5 s frames, the gain rises 0.1 per frame and reaches 0.8
									// after 8 frames.
									gainAdjust = soundSlot.occupyingSoundInstance.gain;
									soundSlot.occupyingSoundInstance.fadeInTime = null;
								}

								// Make sure we are between range 0-1.
								if (gainAdjust < 0f)
								{
									gainAdjust = 0f;
								}
								if (gainAdjust > 1f)
								{
									gainAdjust = 1f;
								}

								FreeSLDotNet.fslSoundSetGain(
									soundSlot.freeSLInstance.Value,
									gainAdjust);

								// Once gain has been set while fading in we ignore future attempts by
								// the application to set the gain prior to fading out (to prevent
								// clicking noises).
								soundSlot.occupyingSoundInstance.gainSetBeforeFadeOut = true;
							}
							else
							{
								// Sound not fading.

								// Make sure gain is between 0-1 before we set it.
								if (soundSlot.occupyingSoundInstance.gain < 0)
								{
									soundSlot.occupyingSoundInstance.gain = 0;
								}
								if (soundSlot.occupyingSoundInstance.gain > 1f)
								{
									soundSlot.occupyingSoundInstance.gain = 1f;
								}

								// Set gain how we want it.
								FreeSLDotNet.fslSoundSetGain(
									soundSlot.freeSLInstance.Value,
									soundSlot.occupyingSoundInstance.gain);

								// Once gain has been set while at full volume we ignore future attempts
								// by the application to set the gain prior to fading out (to prevent
								// clicking noises).
								soundSlot.occupyingSoundInstance.gainSetBeforeFadeOut = true;
							}

							// Starting new play.
							if (soundSlot.occupyingSoundInstance.attemptPlay &&
								soundSlot.occupyingSoundInstance.interrupt)
							{
								// A restart mutes the slot before rewinding; the next Update sets
								// the gain again.
								FreeSLDotNet.fslSoundSetGain(soundSlot.freeSLInstance.Value, 0f);
								FreeSLDotNet.fslSoundStop(soundSlot.freeSLInstance.Value);
								FreeSLDotNet.fslSoundRewind(soundSlot.freeSLInstance.Value);
								FreeSLDotNet.fslSoundPlay(soundSlot.freeSLInstance.Value);
							}
						}

						// A free slot goes to the nearest waiting instance of this sound that lies
						// within the cutoff.
						if (nearestInstanceToPlayOrderNumber != null && soundSlot.occupyingSoundInstance == null)
						{
							while (firstNodeInList != null)
							{
								if (firstNodeInList.Value.orderNumber > nearestInstanceToPlayOrderNumber)
								{
									// Clearing the cursor also ends the search for this sound's
									// remaining slots this frame.
									firstNodeInList = null;
									break;
								}

								if (firstNodeInList.Value.usingSlotNumber == null &&
									firstNodeInList.Value.attemptPlay &&
									firstNodeInList.Value.sound == sound)
								{
									soundSlot.occupyingSoundInstance = firstNodeInList.Value;
									// Throws when the pool has no unused source, for example if
									// neither createSourcesNow nor CreateSoundGroups filled it.
									soundSlot.freeSLInstance = soundGroup.GetSoundSource(sound.bufferID);

									FreeSLDotNet.fslSoundSetPosition(
										soundSlot.freeSLInstance.Value,
										firstNodeInList.Value.x,
										firstNodeInList.Value.y,
										firstNodeInList.Value.z);

									if (timeSinceLastFrame != 0)
									{
										FreeSLDotNet.fslSoundSetVelocity(
											soundSlot.freeSLInstance.Value,
											(firstNodeInList.Value.diffX / timeSinceLastFrame * velocityScaleFactor),
											(firstNodeInList.Value.diffY / timeSinceLastFrame * velocityScaleFactor),
											(firstNodeInList.Value.diffZ / timeSinceLastFrame * velocityScaleFactor));
									}

									FreeSLDotNet.fslSoundSetLooping(
										soundSlot.freeSLInstance.Value,
										firstNodeInList.Value.loop);

									FreeSLDotNet.fslSoundSetSourceRelative(
										soundSlot.freeSLInstance.Value,
										firstNodeInList.Value.relativeToListener);

									FreeSLDotNet.fslSoundSetPitch(
										soundSlot.freeSLInstance.Value,
										firstNodeInList.Value.pitch);

									// A new sound starts silent; the gain branch above raises it
									// from the next frame, at once or by fading in.
									FreeSLDotNet.fslSoundSetGain(soundSlot.freeSLInstance.Value, 0f);

									FreeSLDotNet.fslSoundSetReferenceDistance(
										soundSlot.freeSLInstance.Value,
										firstNodeInList.Value.referenceDistance);

									if (firstNodeInList.Value.maxDistance.HasValue)
									{
										FreeSLDotNet.fslSoundSetMaxDistance(
											soundSlot.freeSLInstance.Value,
											firstNodeInList.Value.maxDistance.Value);
									}

									FreeSLDotNet.fslSoundRewind(soundSlot.freeSLInstance.Value);
									FreeSLDotNet.fslSoundPlay(soundSlot.freeSLInstance.Value);

									firstNodeInList.Value.usingSlotNumber = slotNumber;

									break;
								}

								firstNodeInList = firstNodeInList.Next;
							}
						}

						slotNumber++;
					}
				}

				// Reset sound instances. (no longer wants to continually play, and set to
				// not interrupting sound it might be playing already)
				foreach (SoundInstance soundInstance in soundGroup.soundInstances)
				{
					// A non-looping request lasts one frame: an instance that got no slot is
					// dropped, not queued. Looping instances keep asking.
					if (!soundInstance.loop)
					{
						soundInstance.attemptPlay = false;
					}
					soundInstance.interrupt = false;
				}
			}

			float adjustedVolume = volume;

			if (fadeRate.HasValue)
			{
				// Check if there is a delay on the fade.
				if (fadeDelay.HasValue)
				{
					// The delay counts down before the fade begins.
					fadeDelay = fadeDelay - timeSinceLastFrame;
					if (fadeDelay <= 0f)
					{
						fadeDelay = null;
					}
				}

				if (!fadeDelay.HasValue)
				{
					// Fade in
					if (fadeVolume < volume)
					{
						// fadeVolume moves toward volume at fadeRate per second and stops exactly
						// on it; at a rate of 0.5, going from 0 to 1 takes 2 s.
						fadeVolume += fadeRate.Value * timeSinceLastFrame;
						if (fadeVolume > volume)
						{
							fadeVolume = volume;
						}
					}

					// Fade out
					if (fadeVolume > volume)
					{
						fadeVolume -= fadeRate.Value * timeSinceLastFrame;
						if (fadeVolume < volume)
						{
							fadeVolume = volume;
						}
					}
				}

				adjustedVolume = fadeVolume;
			}
			else
			{
				// Without a fade, fadeVolume follows volume, so a later fade starts from the
				// current level.
				fadeVolume = volume;
			}

			if (adjustedVolume < 0f)
			{
				adjustedVolume = 0f;
			}
			if (adjustedVolume > 1f)
			{
				adjustedVolume = 1f;
			}

			FreeSLDotNet.fslSetVolume(adjustedVolume);
		}

		public void PlayMusic(string musicSource, bool loop)
		{
			if (this.GetAvailableChannels() >= 1)
			{
				StopMusic();

				// Auto-update is switched on for streaming and switched off again in StopMusic.
				FreeSLDotNet.fslSetAutoUpdate(true);
				musicSound = FreeSLDotNet.fslStreamSound(musicSource);
				this.musicSource = musicSource;
				loopMusic = loop;
				// The music plays source-relative, so the listener's position does not pan or
				// attenuate it.
				FreeSLDotNet.fslSoundSetSourceRelative(musicSound.Value, true);
				FreeSLDotNet.fslSoundPlay(musicSound.Value);

				if (musicVolume < 0)
				{
					musicVolume = 0;
				}
				if (musicVolume > 1f)
				{
					musicVolume = 1f;
				}

				FreeSLDotNet.fslSoundSetGain(musicSound.Value, musicVolume);
			}
		}

		public void SetMusicVolume(float gain)
		{
			if (gain < 0f)
			{
				gain = 0f;
			}

			if (gain > 1f)
			{
				gain = 1f;
			}

			musicVolume = gain;

			if (musicSound != null)
			{
				FreeSLDotNet.fslSoundSetGain(musicSound.Value, gain);
			}
		}

		public void StopMusic()
		{
			// This runs even when no music is set, so auto-update is off after any call.
			FreeSLDotNet.fslSetAutoUpdate(false);

			if (musicSound.HasValue)
			{
				FreeSLDotNet.fslSoundSetGain(musicSound.Value, 0f);

				if (FreeSLDotNet.fslSoundIsPlaying(musicSound.Value))
				{
					FreeSLDotNet.fslSoundStop(musicSound.Value);
				}

				FreeSLDotNet.fslFreeSound(musicSound.Value);

				musicSound = null;
			}
		}

		// Converts orientation to at and up vectors.
		public void SetListener(
			float x,
			float y,
			float z,
			float velX,
			float velY,
			float velZ,
			Matrix orientation)
		{
			// Maps the local forward (-Z) and up (+Y) axes through the matrix. TransformCoordinate
			// also applies any translation in the matrix, which would shift these vectors.
			Vector3 aV = Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), orientation);
			Vector3 uV = Vector3.TransformCoordinate(new Vector3(0f, 1f, 0f), orientation);

			this.SetListener(x, y, z, velX, velY, velZ, aV.X, aV.Y, aV.Z, uV.X, uV.Y, uV.Z);
		}

		public void SetListener(
			float x,
			float y,
			float z,
			float velX,
			float velY,
			float velZ,
			float atX,
			float atY,
			float atZ,
			float upX,
			float upY,
			float upZ)
		{
			FreeSLDotNet.fslSetListenerPosition(x, y, z);
			FreeSLDotNet.fslSetListenerVelocity(velX, velY, velZ);
			FreeSLDotNet.fslSetListenerOrientation(atX, atY, atZ, upX, upY, upZ);

			// Only the position is kept, for the distance ranking in Update.
			listenerX = x;
			listenerY = y;
			listenerZ = z;
		}

		/// <summary>
		/// A request over the budget is trimmed to what is left. With 31 overall, 25 used and 10
		/// asked, the group gets 6; once the budget is full, further groups get 0.
		/// </summary>
		public SoundGroup AddSoundGroup(int maxInstances, bool createSourcesNow)
		{
			// Check we don't exceed total available channels.
			if (currentOverallSounds + maxInstances > maxOverallSounds)
			{
				maxInstances = maxOverallSounds - currentOverallSounds;
				currentOverallSounds = maxOverallSounds;
			}
			else
			{
				currentOverallSounds += maxInstances;
			}

			SoundGroup soundGroup = new SoundGroup();
			soundGroup.maxInstances = maxInstances;

			if (createSourcesNow)
			{
				for (int ctr = 0; ctr < maxInstances; ctr++)
				{
					SoundSource soundSource = new SoundSource();
					soundSource.freeSLInstance = FreeSLDotNet.fslCreateEmptySound();

					soundGroup.soundSources.AddLast(soundSource);
				}
			}

			soundGroups.AddLast(soundGroup);

			return soundGroup;
		}

		/// <summary>
		/// Adds one source per group on each pass until every group holds maxInstances.
		/// </summary>
		public void CreateSoundGroups()
		{
			bool successfulCheck = false;

			while (!successfulCheck)
			{
				// We check the sound sources of the group - there have to be enough free or not free
				// sources equaling maxInstances.

				successfulCheck = true;

				foreach (SoundGroup soundGroup in soundGroups)
				{
					if (soundGroup.soundSources.Count < soundGroup.maxInstances)
					{
						SoundSource soundSource = new SoundSource();
						soundSource.freeSLInstance = FreeSLDotNet.fslCreateEmptySound();

						soundGroup.soundSources.AddLast(soundSource);
					}

					if (soundGroup.soundSources.Count < soundGroup.maxInstances)
					{
						successfulCheck = false;
					}
				}
			}
		}

		/// <summary>
		/// Slots are per sound, but the group's maxInstances and its source pool still limit how
		/// many play at once.
		/// </summary>
		public Sound AddSound(
			SoundGroup soundGroup, 
			int numberOfSlots, 
			string soundSource,
			bool playSoundsTillEnd)
		{
			Sound sound = new Sound();
			sound.soundSource = soundSource;
			sound.soundSlots = new SoundSlot[numberOfSlots];
			sound.soundGroup = soundGroup;
			sound.playSoundsTillEnd = playSoundsTillEnd;

			// Create buffer
			sound.bufferID = FreeSLDotNet.fslLoadBuffer(soundSource);

			for (int ctr = 0; ctr < numberOfSlots; ctr++)
			{
				sound.soundSlots[ctr] = new SoundSlot();
				sound.soundSlots[ctr].freeSLInstance = null;
				sound.soundSlots[ctr].occupyingSoundInstance = null;
			}

			soundGroup.sounds.AddLast(sound);

			return sound;
		}

		/// <summary>
		/// Frees every group's sources and buffers and empties the list. Objects held elsewhere are
		/// no longer serviced, and new groups get the full budget again.
		/// </summary>
		public void RemoveAllSounds()
		{
			foreach (SoundGroup soundGroup in soundGroups)
			{
				// Free our sources, including getting rid of ones that are playing
				// (hence the FALSE below).
				foreach (SoundSource soundSource in soundGroup.soundSources)
				{
					FreeSLDotNet.fslFreeSound(soundSource.freeSLInstance, false);
				}

				// Remove the resources
				foreach (Sound sound in soundGroup.sounds)
				{
					FreeSLDotNet.fslDestroyBuffer(sound.bufferID);
				}
			}

			soundGroups.Clear();
			currentOverallSounds = 0;
		}

		/// <summary>
		/// The instance joins its group at once but plays nothing until Play and the next Update.
		/// </summary>
		public SoundInstance AddSoundInstance(Sound sound)
		{
			SoundInstance soundInstance = new SoundInstance(sound, this);
			sound.soundGroup.soundInstances.AddLast(soundInstance);
			return soundInstance;
		}

		/// <summary>
		/// With no fadeRate the volume applies at once. Otherwise fadeVolume moves toward it at
		/// fadeRate per second, after the given delay in seconds.
		/// </summary>
		public void SetVolume(float gainMultiplier, float? fadeRate = null, float? delay = null)
		{
			if (gainMultiplier < 0f)
			{
				gainMultiplier = 0f;
			}

			if (gainMultiplier > 1f)
			{
				gainMultiplier = 1f;
			}

			this.volume = gainMultiplier;

			if (fadeRate == null)
			{
				fadeVolume = volume;
			}

			this.fadeRate = fadeRate;
			this.fadeDelay = delay;
		}
	}
}
