// Stand-in for FreeSL (sound library, SWIG .NET binding): the native calls behind the SWIG proxies FSL_EAX_LISTENER_PROPERTIES and FSL_EAX_BUFFER_PROPERTIES; each handle refers to a managed structure holding the field values.
using System;
using System.Runtime.InteropServices;

public static class FreeSLDotNetPINVOKE
{
    private class ListenerProperties
    {
        internal int lRoom;
        internal int lRoomHF;
        internal float flRoomRolloffFactor;
        internal float flDecayTime;
        internal float flDecayHFRatio;
        internal int lReflections;
        internal float flReflectionsDelay;
        internal int lReverb;
        internal float flReverbDelay;
        internal uint dwEnvironment;
        internal float flEnvironmentSize;
        internal float flEnvironmentDiffusion;
        internal float flAirAbsorptionHF;
        internal uint dwFlags;
    }

    private class BufferProperties
    {
        internal int lDirect;
        internal int lDirectHF;
        internal int lRoom;
        internal int lRoomHF;
        internal float flRoomRolloffFactor;
        internal int lObstruction;
        internal float flObstructionLFRatio;
        internal int lOcclusion;
        internal float flOcclusionLFRatio;
        internal float flOcclusionRoomRatio;
        internal int lOutsideVolumeHF;
        internal float flAirAbsorptionFactor;
        internal uint dwFlags;
    }

    /// <summary>
    /// Unlike the native binding, which allocates unmanaged memory, this stub holds a managed
    /// object through a normal, unpinned GCHandle that keeps it alive until the matching delete
    /// call.
    /// </summary>
    private static IntPtr NewHandle(object structure)
    {
        return GCHandle.ToIntPtr(GCHandle.Alloc(structure));
    }

    /// <summary>
    /// A handle of the other structure type makes the cast in each accessor throw
    /// InvalidCastException, whereas the native binding reads the memory without any type check.
    /// </summary>
    private static object Target(HandleRef jarg1)
    {
        return GCHandle.FromIntPtr(jarg1.Handle).Target;
    }

    /// <summary>
    /// A zero handle throws InvalidOperationException here, unlike the native delete, which does
    /// nothing for a null pointer.
    /// </summary>
    private static void DeleteHandle(HandleRef jarg1)
    {
        GCHandle.FromIntPtr(jarg1.Handle).Free();
    }

    public static IntPtr new_FSL_EAX_LISTENER_PROPERTIES()
    {
        return NewHandle(new ListenerProperties());
    }

    public static void delete_FSL_EAX_LISTENER_PROPERTIES(HandleRef jarg1)
    {
        DeleteHandle(jarg1);
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_lRoom_set(HandleRef jarg1, int jarg2)
    {
        ((ListenerProperties)Target(jarg1)).lRoom = jarg2;
    }

    public static int FSL_EAX_LISTENER_PROPERTIES_lRoom_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).lRoom;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_lRoomHF_set(HandleRef jarg1, int jarg2)
    {
        ((ListenerProperties)Target(jarg1)).lRoomHF = jarg2;
    }

    public static int FSL_EAX_LISTENER_PROPERTIES_lRoomHF_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).lRoomHF;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_flRoomRolloffFactor_set(HandleRef jarg1, float jarg2)
    {
        ((ListenerProperties)Target(jarg1)).flRoomRolloffFactor = jarg2;
    }

    public static float FSL_EAX_LISTENER_PROPERTIES_flRoomRolloffFactor_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).flRoomRolloffFactor;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_flDecayTime_set(HandleRef jarg1, float jarg2)
    {
        ((ListenerProperties)Target(jarg1)).flDecayTime = jarg2;
    }

    public static float FSL_EAX_LISTENER_PROPERTIES_flDecayTime_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).flDecayTime;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_flDecayHFRatio_set(HandleRef jarg1, float jarg2)
    {
        ((ListenerProperties)Target(jarg1)).flDecayHFRatio = jarg2;
    }

    public static float FSL_EAX_LISTENER_PROPERTIES_flDecayHFRatio_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).flDecayHFRatio;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_lReflections_set(HandleRef jarg1, int jarg2)
    {
        ((ListenerProperties)Target(jarg1)).lReflections = jarg2;
    }

    public static int FSL_EAX_LISTENER_PROPERTIES_lReflections_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).lReflections;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_flReflectionsDelay_set(HandleRef jarg1, float jarg2)
    {
        ((ListenerProperties)Target(jarg1)).flReflectionsDelay = jarg2;
    }

    public static float FSL_EAX_LISTENER_PROPERTIES_flReflectionsDelay_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).flReflectionsDelay;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_lReverb_set(HandleRef jarg1, int jarg2)
    {
        ((ListenerProperties)Target(jarg1)).lReverb = jarg2;
    }

    public static int FSL_EAX_LISTENER_PROPERTIES_lReverb_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).lReverb;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_flReverbDelay_set(HandleRef jarg1, float jarg2)
    {
        ((ListenerProperties)Target(jarg1)).flReverbDelay = jarg2;
    }

    public static float FSL_EAX_LISTENER_PROPERTIES_flReverbDelay_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).flReverbDelay;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_dwEnvironment_set(HandleRef jarg1, uint jarg2)
    {
        ((ListenerProperties)Target(jarg1)).dwEnvironment = jarg2;
    }

    public static uint FSL_EAX_LISTENER_PROPERTIES_dwEnvironment_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).dwEnvironment;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_flEnvironmentSize_set(HandleRef jarg1, float jarg2)
    {
        ((ListenerProperties)Target(jarg1)).flEnvironmentSize = jarg2;
    }

    public static float FSL_EAX_LISTENER_PROPERTIES_flEnvironmentSize_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).flEnvironmentSize;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_flEnvironmentDiffusion_set(HandleRef jarg1, float jarg2)
    {
        ((ListenerProperties)Target(jarg1)).flEnvironmentDiffusion = jarg2;
    }

    public static float FSL_EAX_LISTENER_PROPERTIES_flEnvironmentDiffusion_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).flEnvironmentDiffusion;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_flAirAbsorptionHF_set(HandleRef jarg1, float jarg2)
    {
        ((ListenerProperties)Target(jarg1)).flAirAbsorptionHF = jarg2;
    }

    public static float FSL_EAX_LISTENER_PROPERTIES_flAirAbsorptionHF_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).flAirAbsorptionHF;
    }

    public static void FSL_EAX_LISTENER_PROPERTIES_dwFlags_set(HandleRef jarg1, uint jarg2)
    {
        ((ListenerProperties)Target(jarg1)).dwFlags = jarg2;
    }

    public static uint FSL_EAX_LISTENER_PROPERTIES_dwFlags_get(HandleRef jarg1)
    {
        return ((ListenerProperties)Target(jarg1)).dwFlags;
    }

    public static IntPtr new_FSL_EAX_BUFFER_PROPERTIES()
    {
        return NewHandle(new BufferProperties());
    }

    public static void delete_FSL_EAX_BUFFER_PROPERTIES(HandleRef jarg1)
    {
        DeleteHandle(jarg1);
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_lDirect_set(HandleRef jarg1, int jarg2)
    {
        ((BufferProperties)Target(jarg1)).lDirect = jarg2;
    }

    public static int FSL_EAX_BUFFER_PROPERTIES_lDirect_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).lDirect;
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_lDirectHF_set(HandleRef jarg1, int jarg2)
    {
        ((BufferProperties)Target(jarg1)).lDirectHF = jarg2;
    }

    public static int FSL_EAX_BUFFER_PROPERTIES_lDirectHF_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).lDirectHF;
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_lRoom_set(HandleRef jarg1, int jarg2)
    {
        ((BufferProperties)Target(jarg1)).lRoom = jarg2;
    }

    public static int FSL_EAX_BUFFER_PROPERTIES_lRoom_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).lRoom;
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_lRoomHF_set(HandleRef jarg1, int jarg2)
    {
        ((BufferProperties)Target(jarg1)).lRoomHF = jarg2;
    }

    public static int FSL_EAX_BUFFER_PROPERTIES_lRoomHF_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).lRoomHF;
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_flRoomRolloffFactor_set(HandleRef jarg1, float jarg2)
    {
        ((BufferProperties)Target(jarg1)).flRoomRolloffFactor = jarg2;
    }

    public static float FSL_EAX_BUFFER_PROPERTIES_flRoomRolloffFactor_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).flRoomRolloffFactor;
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_lObstruction_set(HandleRef jarg1, int jarg2)
    {
        ((BufferProperties)Target(jarg1)).lObstruction = jarg2;
    }

    public static int FSL_EAX_BUFFER_PROPERTIES_lObstruction_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).lObstruction;
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_flObstructionLFRatio_set(HandleRef jarg1, float jarg2)
    {
        ((BufferProperties)Target(jarg1)).flObstructionLFRatio = jarg2;
    }

    public static float FSL_EAX_BUFFER_PROPERTIES_flObstructionLFRatio_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).flObstructionLFRatio;
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_lOcclusion_set(HandleRef jarg1, int jarg2)
    {
        ((BufferProperties)Target(jarg1)).lOcclusion = jarg2;
    }

    public static int FSL_EAX_BUFFER_PROPERTIES_lOcclusion_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).lOcclusion;
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_flOcclusionLFRatio_set(HandleRef jarg1, float jarg2)
    {
        ((BufferProperties)Target(jarg1)).flOcclusionLFRatio = jarg2;
    }

    public static float FSL_EAX_BUFFER_PROPERTIES_flOcclusionLFRatio_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).flOcclusionLFRatio;
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_flOcclusionRoomRatio_set(HandleRef jarg1, float jarg2)
    {
        ((BufferProperties)Target(jarg1)).flOcclusionRoomRatio = jarg2;
    }

    public static float FSL_EAX_BUFFER_PROPERTIES_flOcclusionRoomRatio_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).flOcclusionRoomRatio;
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_lOutsideVolumeHF_set(HandleRef jarg1, int jarg2)
    {
        ((BufferProperties)Target(jarg1)).lOutsideVolumeHF = jarg2;
    }

    public static int FSL_EAX_BUFFER_PROPERTIES_lOutsideVolumeHF_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).lOutsideVolumeHF;
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_flAirAbsorptionFactor_set(HandleRef jarg1, float jarg2)
    {
        ((BufferProperties)Target(jarg1)).flAirAbsorptionFactor = jarg2;
    }

    public static float FSL_EAX_BUFFER_PROPERTIES_flAirAbsorptionFactor_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).flAirAbsorptionFactor;
    }

    public static void FSL_EAX_BUFFER_PROPERTIES_dwFlags_set(HandleRef jarg1, uint jarg2)
    {
        ((BufferProperties)Target(jarg1)).dwFlags = jarg2;
    }

    public static uint FSL_EAX_BUFFER_PROPERTIES_dwFlags_get(HandleRef jarg1)
    {
        return ((BufferProperties)Target(jarg1)).dwFlags;
    }
}
