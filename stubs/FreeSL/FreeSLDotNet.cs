// Stand-in for FreeSL (sound library, SWIG .NET binding): a device of fixed source count whose sounds, buffers, listener and master volume are kept in managed memory; nothing is decoded or heard.
using System;
using System.Collections.Generic;

public static class FreeSLDotNet
{
    private class SoundState
    {
        internal uint? buffer = null;
        internal bool stream = false;
        internal bool playing = false;
        internal bool looping = false;
        internal float gain = 1f;
        internal float pitch = 1f;
        internal float[] position = new float[3];
        internal float[] velocity = new float[3];
        internal float referenceDistance = 1f;
        internal float maxDistance = float.MaxValue;
        internal bool sourceRelative = false;
    }

    // The stand-in device's number of sources.
    private const int maxSources = 32;

    private static object deviceLock = new object();
    private static uint lastID = 0;
    private static Dictionary<uint, SoundState> sounds = new Dictionary<uint, SoundState>();
    private static Dictionary<uint, string> buffers = new Dictionary<uint, string>();

    private static FSL_SOUND_SYSTEM soundSystem;
    private static bool autoUpdate = false;
    private static float volume = 1f;
    private static float metersPerUnit = 1f;
    private static FSL_LISTENER_ENVIRONMENT? listenerEnvironment = null;
    private static float[] listenerPosition = new float[3];
    private static float[] listenerVelocity = new float[3];
    private static float[] listenerOrientation = new float[] { 0f, 0f, -1f, 0f, 1f, 0f };

    private static SoundState FindSound(uint obj)
    {
        SoundState sound;
        if (sounds.TryGetValue(obj, out sound))
        {
            return sound;
        }
        return null;
    }

    private static uint AddSound(SoundState sound)
    {
        lastID++;
        sounds.Add(lastID, sound);
        return lastID;
    }

    public static bool fslInit(FSL_SOUND_SYSTEM val)
    {
        lock (deviceLock)
        {
            soundSystem = val;
            volume = 1f;
            return true;
        }
    }

    public static void fslShutDown()
    {
        lock (deviceLock)
        {
            sounds.Clear();
            buffers.Clear();
            autoUpdate = false;
        }
    }

    public static void fslSetAutoUpdate(bool a)
    {
        lock (deviceLock)
        {
            autoUpdate = a;
        }
    }

    public static int fslGetMaxSources()
    {
        return maxSources;
    }

    public static void fslSetVolume(float gain_mult)
    {
        lock (deviceLock)
        {
            volume = gain_mult;
        }
    }

    public static void fslSetMetersPerUnit(float meters)
    {
        lock (deviceLock)
        {
            metersPerUnit = meters;
        }
    }

    public static void fslSetListenerEnvironmentPreset(FSL_LISTENER_ENVIRONMENT type)
    {
        lock (deviceLock)
        {
            listenerEnvironment = type;
        }
    }

    public static void fslSetListenerPosition(float x, float y, float z)
    {
        lock (deviceLock)
        {
            listenerPosition = new float[] { x, y, z };
        }
    }

    public static void fslSetListenerVelocity(float x, float y, float z)
    {
        lock (deviceLock)
        {
            listenerVelocity = new float[] { x, y, z };
        }
    }

    public static void fslSetListenerOrientation(float atx, float aty, float atz, float upx, float upy, float upz)
    {
        lock (deviceLock)
        {
            listenerOrientation = new float[] { atx, aty, atz, upx, upy, upz };
        }
    }

    public static uint fslCreateEmptySound()
    {
        lock (deviceLock)
        {
            return AddSound(new SoundState());
        }
    }

    public static uint fslStreamSound(string file)
    {
        lock (deviceLock)
        {
            SoundState sound = new SoundState();
            sound.stream = true;
            return AddSound(sound);
        }
    }

    public static uint fslLoadBuffer(string file)
    {
        lock (deviceLock)
        {
            lastID++;
            buffers.Add(lastID, file);
            return lastID;
        }
    }

    public static void fslDestroyBuffer(uint obj)
    {
        lock (deviceLock)
        {
            buffers.Remove(obj);
        }
    }

    public static void fslFreeAllBuffers()
    {
        lock (deviceLock)
        {
            buffers.Clear();
        }
    }

    public static void fslSetSoundBuffer(uint obj, uint buffer)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null && buffers.ContainsKey(buffer))
            {
                sound.buffer = buffer;
            }
        }
    }

    public static void fslFreeSound(uint obj)
    {
        fslFreeSound(obj, true);
    }

    public static void fslFreeSound(uint obj, bool remove_buffer)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null)
            {
                if (remove_buffer && sound.buffer.HasValue)
                {
                    buffers.Remove(sound.buffer.Value);
                }
                sounds.Remove(obj);
            }
        }
    }

    public static void fslFreeAllSounds()
    {
        lock (deviceLock)
        {
            sounds.Clear();
        }
    }

    public static void fslSoundPlay(uint obj)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);

            // A sound without data (no buffer, or its buffer destroyed) ends at once.
            if (sound != null)
            {
                sound.playing = sound.stream || (sound.buffer.HasValue && buffers.ContainsKey(sound.buffer.Value));
            }
        }
    }

    public static void fslSoundStop(uint obj)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null)
            {
                sound.playing = false;
            }
        }
    }

    public static void fslSoundRewind(uint obj)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null)
            {
                sound.playing = false;
            }
        }
    }

    public static void fslSoundStopAllSounds()
    {
        lock (deviceLock)
        {
            foreach (SoundState sound in sounds.Values)
            {
                sound.playing = false;
            }
        }
    }

    public static bool fslSoundIsPlaying(uint obj)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            return sound != null && sound.playing;
        }
    }

    public static void fslSoundSetLooping(uint obj, bool loop_sound)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null)
            {
                sound.looping = loop_sound;
            }
        }
    }

    public static bool fslSoundIsLooping(uint obj)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            return sound != null && sound.looping;
        }
    }

    public static void fslSoundSetGain(uint obj, float gain)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null)
            {
                sound.gain = gain;
            }
        }
    }

    public static float fslSoundGetGain(uint obj)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null)
            {
                return sound.gain;
            }
            return 0f;
        }
    }

    public static void fslSoundSetPitch(uint obj, float pitch)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null)
            {
                sound.pitch = pitch;
            }
        }
    }

    public static void fslSoundSetPosition(uint obj, float x, float y, float z)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null)
            {
                sound.position = new float[] { x, y, z };
            }
        }
    }

    public static void fslSoundSetVelocity(uint obj, float x, float y, float z)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null)
            {
                sound.velocity = new float[] { x, y, z };
            }
        }
    }

    public static void fslSoundSetReferenceDistance(uint obj, float dist)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null)
            {
                sound.referenceDistance = dist;
            }
        }
    }

    public static void fslSoundSetMaxDistance(uint obj, float dist)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null)
            {
                sound.maxDistance = dist;
            }
        }
    }

    public static void fslSoundSetSourceRelative(uint obj, bool is_relative)
    {
        lock (deviceLock)
        {
            SoundState sound = FindSound(obj);
            if (sound != null)
            {
                sound.sourceRelative = is_relative;
            }
        }
    }
}
