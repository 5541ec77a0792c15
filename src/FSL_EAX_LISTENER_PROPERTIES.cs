/*
 * Wraps a native EAX listener-properties structure so managed code can read and write its fields.
 * Each instance holds a native pointer plus an ownership flag. Every property getter and setter
 * calls straight into FreeSLDotNetPINVOKE, so values are never cached on the managed side. The
 * public constructor allocates and owns a fresh native structure, while the internal one wraps an
 * existing pointer. Dispose, whether called directly or through the finalizer, frees the native
 * memory only when this wrapper owns it.
 */
using System;
using System.Runtime.InteropServices;

public class FSL_EAX_LISTENER_PROPERTIES : IDisposable {
  /// <summary>
  /// Native pointer wrapped in a HandleRef so this wrapper stays reachable for the duration of each
  /// native call that receives it.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when this wrapper must delete the native structure on Dispose, false when some other
  /// owner frees it.
  /// </summary>
  protected bool swigCMemOwn;

  /// <summary>
  /// Wraps an existing native pointer. cMemoryOwn decides whether Dispose will delete it.
  /// </summary>
  internal FSL_EAX_LISTENER_PROPERTIES(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Maps a null wrapper to a zero handle, so native calls receive IntPtr.Zero instead of throwing
  /// on a null dereference here.
  /// </summary>
  internal static HandleRef getCPtr(FSL_EAX_LISTENER_PROPERTIES obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// The finalizer reuses Dispose; Dispose then suppresses further finalization.
  /// </summary>
  ~FSL_EAX_LISTENER_PROPERTIES() {
    Dispose();
  }

  /// <summary>
  /// The lock serialises a user call and the finalizer. The flag is cleared before the native
  /// delete, so a second call cannot free the memory again. The handle is zeroed whether or not
  /// this wrapper owned it.
  /// </summary>
  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero && swigCMemOwn) {
        swigCMemOwn = false;
        FreeSLDotNetPINVOKE.delete_FSL_EAX_LISTENER_PROPERTIES(swigCPtr);
      }
      swigCPtr = new HandleRef(null, IntPtr.Zero);
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// Setting a property writes into native memory immediately, and reading one fetches the current
  /// native value. Every property below follows this same pattern.
  /// </summary>
  public int lRoom {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_lRoom_set(swigCPtr, value);
    } 
    get {
      int ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_lRoom_get(swigCPtr);
      return ret;
    } 
  }

  public int lRoomHF {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_lRoomHF_set(swigCPtr, value);
    } 
    get {
      int ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_lRoomHF_get(swigCPtr);
      return ret;
    } 
  }

  public float flRoomRolloffFactor {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flRoomRolloffFactor_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flRoomRolloffFactor_get(swigCPtr);
      return ret;
    } 
  }

  public float flDecayTime {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flDecayTime_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flDecayTime_get(swigCPtr);
      return ret;
    } 
  }

  public float flDecayHFRatio {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flDecayHFRatio_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flDecayHFRatio_get(swigCPtr);
      return ret;
    } 
  }

  public int lReflections {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_lReflections_set(swigCPtr, value);
    } 
    get {
      int ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_lReflections_get(swigCPtr);
      return ret;
    } 
  }

  public float flReflectionsDelay {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flReflectionsDelay_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flReflectionsDelay_get(swigCPtr);
      return ret;
    } 
  }

  public int lReverb {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_lReverb_set(swigCPtr, value);
    } 
    get {
      int ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_lReverb_get(swigCPtr);
      return ret;
    } 
  }

  public float flReverbDelay {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flReverbDelay_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flReverbDelay_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// Unsigned field. The value passes through unchanged as a uint.
  /// </summary>
  public uint dwEnvironment {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_dwEnvironment_set(swigCPtr, value);
    } 
    get {
      uint ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_dwEnvironment_get(swigCPtr);
      return ret;
    } 
  }

  public float flEnvironmentSize {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flEnvironmentSize_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flEnvironmentSize_get(swigCPtr);
      return ret;
    } 
  }

  public float flEnvironmentDiffusion {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flEnvironmentDiffusion_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flEnvironmentDiffusion_get(swigCPtr);
      return ret;
    } 
  }

  public float flAirAbsorptionHF {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flAirAbsorptionHF_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_flAirAbsorptionHF_get(swigCPtr);
      return ret;
    } 
  }

  public uint dwFlags {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_dwFlags_set(swigCPtr, value);
    } 
    get {
      uint ret = FreeSLDotNetPINVOKE.FSL_EAX_LISTENER_PROPERTIES_dwFlags_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// Allocates a new native structure and takes ownership of it, so Dispose will delete it.
  /// </summary>
  public FSL_EAX_LISTENER_PROPERTIES() : this(FreeSLDotNetPINVOKE.new_FSL_EAX_LISTENER_PROPERTIES(), true) {
  }

}
