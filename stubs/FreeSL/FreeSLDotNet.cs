// Stand-in for FreeSL (sound library, SWIG .NET binding): a device of fixed source count whose sounds, buffers, listener and master volume are kept in managed memory; nothing is decoded or heard.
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

    // The sound of that id; an id that is not (or no longer) a sound gets a state of its own that nothing keeps,
    // so that calls on it change nothing and read it as silent.
    private static SoundState FindSound(uint obj)
    {
        SoundState sound;
        if (!sounds.TryGetValue(obj, out sound))
        {
            sound = new SoundState();
            sound.gain = 0f;
        }
        return sound;
    }

    private static uint AddSound(SoundState sound)
    {
        lastID++;
        sounds.Add(lastID, sound);
        return lastID;
    }

    /// <summary>
    /// Always returns true and only records the chosen system; FreeSL's own init opens an audio
    /// device and returns false when it cannot.
    /// </summary>
    public static bool fslInit(FSL_SOUND_SYSTEM val)
    {
        soundSystem = val;
        volume = 1f;
        return true;
    }

    public static void fslShutDown()
    {
        sounds.Clear();
        buffers.Clear();
        autoUpdate = false;
    }

    public static void fslSetAutoUpdate(bool a)
    {
        autoUpdate = a;
    }

    public static int fslGetMaxSources()
    {
        return maxSources;
    }

    public static void fslSetVolume(float gain_mult)
    {
        volume = gain_mult;
    }

    public static void fslSetMetersPerUnit(float meters)
    {
        metersPerUnit = meters;
    }

    public static void fslSetListenerEnvironmentPreset(FSL_LISTENER_ENVIRONMENT type)
    {
        listenerEnvironment = type;
    }

    public static void fslSetListenerPosition(float x, float y, float z)
    {
        listenerPosition = new float[] { x, y, z };
    }

    public static void fslSetListenerVelocity(float x, float y, float z)
    {
        listenerVelocity = new float[] { x, y, z };
    }

    public static void fslSetListenerOrientation(float atx, float aty, float atz, float upx, float upy, float upz)
    {
        listenerOrientation = new float[] { atx, aty, atz, upx, upy, upz };
    }

    public static uint fslCreateEmptySound()
    {
        return AddSound(new SoundState());
    }

    public static uint fslStreamSound(string file)
    {
        SoundState sound = new SoundState();
        sound.stream = true;
        return AddSound(sound);
    }

    public static uint fslLoadBuffer(string file)
    {
        lastID++;
        buffers.Add(lastID, file);
        return lastID;
    }

    public static void fslDestroyBuffer(uint obj)
    {
        buffers.Remove(obj);
    }

    public static void fslFreeAllBuffers()
    {
        buffers.Clear();
    }

    public static void fslSetSoundBuffer(uint obj, uint buffer)
    {
        if (buffers.ContainsKey(buffer))
        {
            FindSound(obj).buffer = buffer;
        }
    }

    public static void fslFreeSound(uint obj)
    {
        fslFreeSound(obj, true);
    }

    public static void fslFreeSound(uint obj, bool remove_buffer)
    {
        SoundState sound = FindSound(obj);
        if (remove_buffer && sound.buffer.HasValue)
        {
            buffers.Remove(sound.buffer.Value);
        }
        sounds.Remove(obj);
    }

    public static void fslFreeAllSounds()
    {
        sounds.Clear();
    }

    // A sound without data (no buffer, or its buffer destroyed) ends at once.
    public static void fslSoundPlay(uint obj)
    {
        SoundState sound = FindSound(obj);
        sound.playing = sound.stream || (sound.buffer.HasValue && buffers.ContainsKey(sound.buffer.Value));
    }

    public static void fslSoundStop(uint obj)
    {
        FindSound(obj).playing = false;
    }

    public static void fslSoundRewind(uint obj)
    {
        FindSound(obj).playing = false;
    }

    public static void fslSoundStopAllSounds()
    {
        foreach (SoundState sound in sounds.Values)
        {
            sound.playing = false;
        }
    }

    public static bool fslSoundIsPlaying(uint obj)
    {
        return FindSound(obj).playing;
    }

    public static void fslSoundSetLooping(uint obj, bool loop_sound)
    {
        FindSound(obj).looping = loop_sound;
    }

    public static bool fslSoundIsLooping(uint obj)
    {
        return FindSound(obj).looping;
    }

    public static void fslSoundSetGain(uint obj, float gain)
    {
        FindSound(obj).gain = gain;
    }

    public static float fslSoundGetGain(uint obj)
    {
        return FindSound(obj).gain;
    }

    public static void fslSoundSetPitch(uint obj, float pitch)
    {
        FindSound(obj).pitch = pitch;
    }

    public static void fslSoundSetPosition(uint obj, float x, float y, float z)
    {
        FindSound(obj).position = new float[] { x, y, z };
    }

    public static void fslSoundSetVelocity(uint obj, float x, float y, float z)
    {
        FindSound(obj).velocity = new float[] { x, y, z };
    }

    public static void fslSoundSetReferenceDistance(uint obj, float dist)
    {
        FindSound(obj).referenceDistance = dist;
    }

    public static void fslSoundSetMaxDistance(uint obj, float dist)
    {
        FindSound(obj).maxDistance = dist;
    }

    public static void fslSoundSetSourceRelative(uint obj, bool is_relative)
    {
        FindSound(obj).sourceRelative = is_relative;
    }
}
