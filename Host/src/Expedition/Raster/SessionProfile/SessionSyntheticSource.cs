/*
 * Test source that returns foreground observations on map 1 in a fixed window. Each read moves the
 * position around a circle of radius .02 and turns the facing direction.
 */
using System;
using ExpeditionMap.Portable;
using ExpeditionMapOverlay;
using ExpeditionMapHost;
using Pose = ExpeditionMap.Portable.Pose;
namespace Expedition.Raster.SessionProfile {
sealed class SessionSyntheticSource:ISource, IDisposable {
 readonly Gate gate;bool attached,disposed;int n;
 internal SessionSyntheticSource(Gate value) { gate=value;gate.Check(); }
 /// <summary>
 /// Attach is allowed once and never after Dispose. The gate passed in is ignored; the one given to
 /// the constructor is used.
 /// </summary>
 public void Attach(Gate unused) { gate.Check();if(attached||disposed)throw new HostStop("synthetic-lifecycle");attached=true; }
 public Observation Read(Gate unused) {
  gate.Check();if(!attached||disposed)throw new HostStop("synthetic-lifecycle");int i=n++;
  return new Observation{CapturedUnixMs=gate.Clock.UnixMs,Foreground=true,Client=new ClientRect{X=100,Y=100,Width=1000,Height=700,Dpi=96},
   Pose=new Pose{position=new Vec3(80.89398193359375+.02*Math.Sin(i*.15),1.1093182563781738,72.14567565917969+.02*Math.Cos(i*.15)),forward=new Vec3(Math.Sin(i*.1),0,Math.Cos(i*.1)),mapEnum=1}};
 }
 public void Dispose() { disposed=true; }
}}
