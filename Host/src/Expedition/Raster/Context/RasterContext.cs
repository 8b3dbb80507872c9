/*
 * Turns timed, numbered position frames into a view that says whether the map and marker show and
 * which height layer applies, and holds read locks on a fixed asset set. DisplayContext keeps
 * state across calls. Update checks each frame's time and sequence, then picks a layer from bit
 * masks, and Tick hides the view once no frame has arrived within 500 ms. Any rejected frame
 * clears the layer, so the next valid frame starts fresh. ContextAssetLocks keeps every asset and
 * the height index open until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using ExpeditionMap.Portable;
using ExpeditionMapOverlay;
using ExpeditionMapHost;
using ExpeditionResourceGuard;
using Expedition.Raster.PortableProfile;
namespace Expedition.Raster.Context {
sealed class DisplayContext {
 /// <summary>
 /// A layer of -1 means none is known. Sequence starts at -1, so a first frame numbered 0 or above
 /// is accepted, and each later frame must have a higher number.
 /// </summary>
 internal ContextView Current { get; private set; } double? observed; int layer=-1,pendingLayer=-1;double? referenceY,previousTime;double pendingTime; Point3 previousPoint; long sequence=-1;
 static ContextView Hidden(string reason) { return new ContextView { Layer=-1,Status=reason }; }
 internal DisplayContext() { Current=Hidden("not-started"); }
 internal void Clear() { layer=pendingLayer=-1;referenceY=previousTime=null; }
 /// <summary>
 /// Called between frames: hides the view when the clock is non-finite, is behind the last capture,
 /// or is more than 500 ms past it.
 /// </summary>
 internal ContextView Tick(double now) { if(!Numbers.Finite(now)||!observed.HasValue||now<observed.Value||now-observed.Value>500) { Clear(); Current=Hidden("observation-expired"); } return Current; }
 internal ContextView Update(ContextInput frame,double now) {
  if(!Numbers.Finite(now)||!Numbers.Finite(frame.CapturedMs)||frame.CapturedMs<0||frame.CapturedMs>now||now-frame.CapturedMs>500||frame.Sequence<=sequence||frame.Sequence>int.MaxValue) { Clear(); return Current=Hidden("invalid-time-sequence-or-window-evidence"); }
  // The number is kept even if a later check rejects the frame, so a resend with the same number
  // is refused.
  sequence=frame.Sequence;
  if(observed.HasValue&&frame.CapturedMs<observed.Value) { Clear(); return Current=Hidden("time-reversed"); } observed=frame.CapturedMs;
  if(!frame.TargetValid || frame.MapEnum!=1) { Clear(); return Current=Hidden("map-or-target-invalid"); }
  if(!frame.Foreground) { Clear(); return Current=Hidden("background"); }
  // Without a pose the known layer is still shown, but any pending layer change is dropped.
  if(!frame.PoseAvailable || !frame.Position.Valid) { pendingLayer=-1; return Current=new ContextView{DisplayVisible=layer>=0,Layer=layer,Status="source-unavailable-reference-only"}; }
  if(frame.DirectMask<0||frame.DirectMask>127||frame.NearbyMask<0||frame.NearbyMask>127) { Clear(); return Current=Hidden("unknown-display-layer"); }
  int mask=frame.DirectMask!=0?frame.DirectMask:frame.NearbyMask; string basis=frame.DirectMask!=0?"direct-source-reference":"nearby-ground-reference", status="height-unresolved-no-prior-reference";
  if(mask!=0&&(mask&(mask-1))==0) {
   // Exactly one bit is set, so the candidate is its index; for example, mask 8 gives 3.
   int candidate=0; while((mask&(1<<candidate))==0)++candidate;
   // A different layer is adopted only when the same candidate appears again in a later frame
   // within 500 ms of the first; until then it is held as pending.
   if(layer<0||candidate==layer) { layer=candidate;referenceY=frame.Position.Y;pendingLayer=-1;status=basis; }
   else if(pendingLayer==candidate&&frame.CapturedMs>pendingTime&&frame.CapturedMs-pendingTime<=500) { layer=candidate;referenceY=frame.Position.Y;pendingLayer=-1;status="changed-after-two-current-candidates"; }
   else { pendingLayer=candidate;pendingTime=frame.CapturedMs;status="height-change-pending-reference-only"; }
  }
  else if(layer>=0&&(mask&(1<<layer))!=0) { pendingLayer=-1;status="ambiguous-candidates-keep-existing-reference"; }
  else { pendingLayer=-1;bool stable=false;if(previousTime.HasValue&&referenceY.HasValue){double dt=frame.CapturedMs-previousTime.Value,dx=frame.Position.X-previousPoint.X,dz=frame.Position.Z-previousPoint.Z;stable=dt>0&&dt<=500&&Math.Sqrt(dx*dx+dz*dz)<=20*dt/1000.0+.05&&Math.Abs(frame.Position.Y-referenceY.Value)<=.5;} if(layer>=0) status=stable&&mask==0?"continuous-pose-keep-regional-reference":"current-height-uncertain-reference-only"; }
  // Stored only for frames with a pose, so the stability test compares consecutive pose frames.
  // Horizontal travel may not exceed 20 units per second plus .05 (2.05 over 100 ms), and height
  // must stay within .5 of the reference.
  previousTime=frame.CapturedMs;previousPoint=frame.Position;
  return Current=new ContextView{DisplayVisible=true,MarkerVisible=true,Position=frame.Position,Layer=layer,SourcePoseAvailable=true,Status=status};
 }
}
sealed class ContextAssetLocks:IDisposable {
 readonly List<FileStream> held=new List<FileStream>();
 internal static FileStream PinIndex(string path) { return PinIndex(path,delegate{}); }
 internal static FileStream PinIndex(string path,Action check) {
  // check runs between steps so the caller can abort by throwing.
  check(); GuardSupport.NoReparseAncestors(path); check();
  // FileShare.Read lets others read the file but not write it while this stream is open.
  FileStream result=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
  try {
   check();
   // The index is returned only if its size and SHA-256 digest match fixed values.
   if(result.Length!=2173191L) throw new GuardFailure("fixed-height-index-size",0);
   using(SHA256 h=SHA256.Create()) if(BitConverter.ToString(h.ComputeHash(result)).Replace("-","")!="1E471BD38D861AFD12144ED68F9E627A27686BA112230A4AB2AD77A49025398D") throw new GuardFailure("fixed-height-index-sha",0);
   // Hashing reads to the end, so the stream is rewound for the caller.
   check(); result.Position=0; check(); return result;
  } catch { result.Dispose();throw; } }
 internal static ContextAssetLocks Open(string folder) { return Open(folder,delegate{}); }
 /// <summary>Pin every fixed context asset. One failure cancels all pins and reads; no mutable path is retained.</summary>
 internal static ContextAssetLocks Open(string folder,Action check) {
  ContextAssetLocks result=new ContextAssetLocks();
  try {
   if(ContextFixedAssets.All.Length!=1878) throw new GuardFailure("fixed-context-assets-count",0);
   // Pins each name with its expected value. If any pin throws, the catch disposes every stream
   // already held.
   StartupBudget.Each(ContextFixedAssets.All,file=>result.held.Add(GuardSupport.Pin(Path.Combine(folder,file[0]),file[1])),check);
   result.held.Add(PinIndex(Path.Combine(folder,"height-index.bin"),check));
   return result;
  } catch { result.Dispose(); throw; } }
 /// <summary>
 /// Releases all locks; a second call finds an empty list.
 /// </summary>
 public void Dispose() { foreach(FileStream f in held) f.Dispose(); held.Clear(); }
}
}
