using System;
using System.Collections.Generic;
using RaltaRio.CustomExceptions;

namespace RaltaRio.Sound
{
	// Private classes.
	internal class SoundSource
	{
		// The FreeSL pointer.
		internal uint freeSLInstance;

		// Whether the source is currently in use.
		internal bool used = false;
	}

	/// <summary>
	/// A slot is either empty, with both fields null, or holds one instance together with the
	/// FreeSL source it plays on; the two are set and cleared together.
	/// </summary>
	internal class SoundSlot
	{
		// Free SL sound instance.
		internal uint? freeSLInstance = null;

		// Sound instance occupying the slot.
		internal SoundInstance occupyingSoundInstance = null;
	}

	/// <summary>
	/// Owns a pool of FreeSL sources shared by all of its sounds, and maxInstances caps how many of
	/// them can play at once.
	/// </summary>
	public class SoundGroup
	{
		// Sources 
		internal LinkedList<SoundSource> soundSources = new LinkedList<SoundSource>();

		// Variables that apply to the whole sound group.
		internal int maxInstances;

		// Sound instances.
		internal LinkedList<SoundInstance> soundInstances = new LinkedList<SoundInstance>();

		// Actual Sounds.
		internal LinkedList<Sound> sounds = new LinkedList<Sound>();

		// Returns the first free source.
		public uint GetSoundSource(uint bufferID)
		{
			// The first unused source wins; when every source is in use, this throws.
			foreach (SoundSource soundSource in soundSources)
			{
				if (!soundSource.used)
				{
					// Found sounce unused.
					soundSource.used = true;

					// Set the buffer.
					FreeSLDotNet.fslSetSoundBuffer(soundSource.freeSLInstance, bufferID);
					return soundSource.freeSLInstance;
				}
			}

			throw new UnableToGetSoundSourceException();
		}

		// Frees a sound source.
		public void FreeSoundSource(uint sourceID)
		{
			// Freeing an unknown or already free source throws, so each source must be freed
			// exactly once.
			foreach (SoundSource soundSource in soundSources)
			{
				if (soundSource.freeSLInstance == sourceID)
				{
					if (soundSource.used == false)
					{
						throw new UnableToFreeSoundSourceException();
					}

					soundSource.used = false;

					return;
				}
			}

			throw new UnableToFreeSoundSourceException();
		}
	}

	/// <summary>
	/// Holds requested state only; SoundController.Update applies it to a slot each frame.
	/// </summary>
	public class SoundInstance
	{
		// Variables that apply to individual sound instances.
		// Resources for this instance.
		internal Sound sound;

		// The playing slot that this sound is occupying.
		internal int? usingSlotNumber = null;

		// Variables that are set by the user.
		internal float x;
		internal float y;
		internal float z;

		// Used to work out velocity
		internal float diffX = 0f;
		internal float diffY = 0f;
		internal float diffZ = 0f;

		// Whether the position has been set yet.
		private bool positionEverSet = false;

		private SoundController soundController;

		internal float gain = 1f;
		internal float referenceDistance = 80f;
		internal float pitch = 1f;
		internal float? maxDistance = null;
		internal bool attemptPlay;
		internal bool interrupt;
		internal bool loop;
		internal bool relativeToListener;
		internal float currentDistanceSquared;

		internal float? fadeInTime = null;
		internal float? fadeOutTime = null;

		// Internal
		internal uint orderNumber;

		// Was a gain set before fade out started? Used to stop clicking.
		internal bool gainSetBeforeFadeOut;

		// Properties
		public bool IsPlaying
		{
			get
			{
				// Counts as playing from Play() until the next Update, even if that Update gives
				// it no slot and clears the request.
				if (usingSlotNumber != null || attemptPlay)
				{
					return true;
				}
				return false;
			}
		}

		// Can call the constructor multiple times, and create different sound instances.
		internal SoundInstance(Sound sound, SoundController soundController)
		{
			this.sound = sound;
			this.soundController = soundController;
		}

		public void SetPosition(float x, float y, float z, bool instant)
		{
			// The first position, or an instant one, gives zero velocity. Otherwise moving from
			// x=10 to x=12 gives diffX=2, which Update divides by the frame time.
			if (instant || !positionEverSet)
			{
				diffX = 0f;
				diffY = 0f;
				diffZ = 0f;
			}
			else
			{
				diffX = x - this.x;
				diffY = y - this.y;
				diffZ = z - this.z;
			}

			positionEverSet = true;

			this.x = x;
			this.y = y;
			this.z = z;
		}

		public void SetRelativeToListener(bool relativeToListener)
		{
			this.relativeToListener = relativeToListener;
		}

		// Sets the gain of the sound between 0-1f.
		public void SetGain(float gain)
		{
			if (gain < 0)
			{
				gain = 0;
			}
			if (gain > 1f)
			{
				gain = 1f;
			}

			this.gain = gain;
		}

		public void SetReferenceDistance(float referenceDistance)
		{
			this.referenceDistance = referenceDistance;
		}

		public void SetMaxDistance(float? maxDistance)
		{
			this.maxDistance = maxDistance;
		}

		public void SetPitch(float pitch)
		{
			this.pitch = pitch;
		}

		/// <summary>
		/// Only flags the request; the sound starts on the next Update, and only if it ranks near
		/// enough to the listener.
		/// </summary>
		public void Play(bool interruptIfAlreadyPlaying, bool loop = false, float? fadeInTime = null)
		{
			attemptPlay = true;
			interrupt = interruptIfAlreadyPlaying;
			this.loop = loop;
			this.fadeInTime = fadeInTime;
		}

		/// <summary>
		/// The fade only begins once Update has applied a gain to the slot (gainSetBeforeFadeOut).
		/// </summary>
		public void FadeOut(float fadeOutTime)
		{
			this.fadeOutTime = fadeOutTime;
		}

		public void Stop()
		{
			// Gain is zeroed before stopping; the slot and its source stay held by this instance.
			if (usingSlotNumber.HasValue)
			{
				FreeSLDotNet.fslSoundSetGain(sound.soundSlots[usingSlotNumber.Value].freeSLInstance.Value, 0f);
				FreeSLDotNet.fslSoundStop(sound.soundSlots[usingSlotNumber.Value].freeSLInstance.Value);
			}
			attemptPlay = false;
			interrupt = false;
		}

		/// <summary>
		/// Releases the slot and its source, and takes the instance out of its group so Update no
		/// longer ranks it.
		/// </summary>
		public void Remove()
		{
			if (usingSlotNumber.HasValue)
			{
				FreeSLDotNet.fslSoundSetGain(sound.soundSlots[usingSlotNumber.Value].freeSLInstance.Value, 0f);
				FreeSLDotNet.fslSoundStop(sound.soundSlots[usingSlotNumber.Value].freeSLInstance.Value);
				sound.soundSlots[usingSlotNumber.Value].occupyingSoundInstance = null;
				sound.soundGroup.FreeSoundSource(sound.soundSlots[usingSlotNumber.Value].freeSLInstance.Value);
				sound.soundSlots[usingSlotNumber.Value].freeSLInstance = null;
			}
			sound.soundGroup.soundInstances.Remove(this);
		}
	}

	/// <summary>
	/// One loaded buffer with a fixed number of slots; each slot plays one instance of it at a
	/// time.
	/// </summary>
	public class Sound
	{
		internal string soundSource;

		// Slots that this sound uses for playing.
		internal SoundSlot[] soundSlots;

		// Sound group that this is in.
		internal SoundGroup soundGroup;

		// Buffer ID
		internal uint bufferID;

		// Should we play all sounds in the instances until the end, or should we cancel them
		// if they are yielded?
		internal bool playSoundsTillEnd = false;

		// Number of slots that are currently able to play this sound.
		internal int currentlyAvailableSlots;
	}
}
