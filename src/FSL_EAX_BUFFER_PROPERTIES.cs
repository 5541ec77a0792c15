/*
 * Wraps a pointer to a native FSL_EAX_BUFFER_PROPERTIES object. No field values live on the
 * managed side: every property getter and setter forwards to a FreeSLDotNetPINVOKE function along
 * with the stored handle. The public constructor gets its pointer from
 * new_FSL_EAX_BUFFER_PROPERTIES and takes ownership of it. The internal constructor wraps an
 * existing pointer with ownership chosen by the caller. Dispose runs either directly or from the
 * finalizer; it calls the delete function only for an owned, non-zero handle and then zeroes the
 * handle in every case.
 */
using System;
using System.Runtime.InteropServices;

public class FSL_EAX_BUFFER_PROPERTIES : IDisposable {
  /// <summary>
  /// A HandleRef is used rather than a bare IntPtr so this wrapper stays reachable for the length
  /// of each native call that receives it.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True while this wrapper must call the delete function. Dispose clears it before that call, so
  /// a repeated Dispose never deletes twice.
  /// </summary>
  protected bool swigCMemOwn;
  
  /// <summary>
  /// With cMemoryOwn false, Dispose only zeroes the handle and leaves the pointed-to object alone.
  /// That suits pointers whose lifetime is managed elsewhere.
  /// </summary>
  internal FSL_EAX_BUFFER_PROPERTIES(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }
  
  /// <summary>
  /// A null wrapper maps to a zero handle. Native calls can then receive a null pointer instead of
  /// the managed side throwing a NullReferenceException.
  /// </summary>
  internal static HandleRef getCPtr(FSL_EAX_BUFFER_PROPERTIES obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
  
  /// <summary>
  /// Runs only if Dispose was never called, because Dispose suppresses finalization.
  /// </summary>
  ~FSL_EAX_BUFFER_PROPERTIES() {
    Dispose();
  }

  public virtual void Dispose() {
    // The lock keeps an explicit Dispose and another caller from both seeing the owned handle and
    // deleting it twice.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero && swigCMemOwn) {
        swigCMemOwn = false;
        FreeSLDotNetPINVOKE.delete_FSL_EAX_BUFFER_PROPERTIES(swigCPtr);
      }
      // Reset even when not owned. After Dispose, every property call passes a zero pointer to the
      // native functions.
      swigCPtr = new HandleRef(null, IntPtr.Zero);
      GC.SuppressFinalize(this);
    }
  }
  
  /// <summary>
  /// Each property reads or writes the native field on every access with no caching, so repeated
  /// gets cost a native call each time.
  /// </summary>
  public int lDirect {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lDirect_set(swigCPtr, value);
    } 
    get {
      int ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lDirect_get(swigCPtr);
      return ret;
    } 
  }
  
  public int lDirectHF {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lDirectHF_set(swigCPtr, value);
    } 
    get {
      int ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lDirectHF_get(swigCPtr);
      return ret;
    } 
  }
  
  public int lRoom {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lRoom_set(swigCPtr, value);
    } 
    get {
      int ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lRoom_get(swigCPtr);
      return ret;
    } 
  }
  
  public int lRoomHF {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lRoomHF_set(swigCPtr, value);
    } 
    get {
      int ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lRoomHF_get(swigCPtr);
      return ret;
    } 
  }
  
  public float flRoomRolloffFactor {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_flRoomRolloffFactor_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_flRoomRolloffFactor_get(swigCPtr);
      return ret;
    } 
  }
  
  public int lObstruction {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lObstruction_set(swigCPtr, value);
    } 
    get {
      int ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lObstruction_get(swigCPtr);
      return ret;
    } 
  }
  
  public float flObstructionLFRatio {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_flObstructionLFRatio_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_flObstructionLFRatio_get(swigCPtr);
      return ret;
    } 
  }
  
  public int lOcclusion {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lOcclusion_set(swigCPtr, value);
    } 
    get {
      int ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lOcclusion_get(swigCPtr);
      return ret;
    } 
  }
  
  public float flOcclusionLFRatio {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_flOcclusionLFRatio_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_flOcclusionLFRatio_get(swigCPtr);
      return ret;
    } 
  }
  
  public float flOcclusionRoomRatio {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_flOcclusionRoomRatio_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_flOcclusionRoomRatio_get(swigCPtr);
      return ret;
    } 
  }
  
  public int lOutsideVolumeHF {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lOutsideVolumeHF_set(swigCPtr, value);
    } 
    get {
      int ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_lOutsideVolumeHF_get(swigCPtr);
      return ret;
    } 
  }
  
  public float flAirAbsorptionFactor {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_flAirAbsorptionFactor_set(swigCPtr, value);
    } 
    get {
      float ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_flAirAbsorptionFactor_get(swigCPtr);
      return ret;
    } 
  }
  
  /// <summary>
  /// This is the only unsigned property. Its value crosses the native boundary as a uint, while the
  /// others use int or float.
  /// </summary>
  public uint dwFlags {
    set {
      FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_dwFlags_set(swigCPtr, value);
    } 
    get {
      uint ret = FreeSLDotNetPINVOKE.FSL_EAX_BUFFER_PROPERTIES_dwFlags_get(swigCPtr);
      return ret;
    } 
  }

  /// <summary>
  /// Allocates a fresh native object and marks it owned, so Dispose or the finalizer will pass it
  /// to the delete function.
  /// </summary>
  public FSL_EAX_BUFFER_PROPERTIES() : this(FreeSLDotNetPINVOKE.new_FSL_EAX_BUFFER_PROPERTIES(), true) {
  }
}
