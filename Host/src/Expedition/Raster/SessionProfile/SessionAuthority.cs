/*
 * Tracks one host session as a small state machine. The constructor checks the user start, profile
 * and clock, and AdmitReady moves the session from waiting to running once. BeginRead and
 * CompleteRead then bracket a single source read at a time, while Control applies pause, resume
 * and stop. Every entry point first calls Check, which requires a finite, non-decreasing clock and
 * stops the session at its deadline. Once Stop has recorded a reason, every later Check rethrows
 * that reason as a SessionStopped.
 */
using System;

namespace Expedition.Raster.SessionProfile {
	/// <summary>
	/// Carries the stop code both as the exception message and in Code.
	/// </summary>
	internal sealed class SessionStopped : Exception {
		internal readonly string Code;
		internal SessionStopped(string code) : base(code) { Code=code; }
	}
	internal sealed class SessionAuthority {
		private static bool Finite(double value) { return !Double.IsNaN(value) && !Double.IsInfinity(value); }
		internal SessionStatus Status { get; private set; }
		private double last;
		private bool ready;
		private bool freshAfterResume;
		internal readonly SessionKind Kind;
		internal readonly double Started;
		internal readonly double Deadline;
		internal readonly int LimitMilliseconds;
		internal int BeginReadCount;
		internal int CompletedReadCount;
		internal int PauseCount;
		internal int ResumeCount;
		internal bool HasReadInFlight { get; private set; }
		/// <summary>
		/// True only while running and after a completed read reported a fresh pose; pause, resume
		/// and stop all clear the flag, so the first read after a resume must set it again.
		/// </summary>
		internal bool MayShowMarker { get { return Status == SessionStatus.Running && freshAfterResume; } }
		/// <summary>
		/// Both start at -1 so that the first control, with sequence 0 and any monotonic time,
		/// passes the ordering checks.
		/// </summary>
		private double lastControlMono=-1d;
		private long lastControl=-1L;
		internal long LastControlSequence { get { return lastControl; } }
		internal string StopReason { get; private set; }
		internal SessionAuthority(SessionKind kind, bool userStarted, double started, double observedNow) {
			if(!userStarted) throw new SessionStopped("explicit-user-start-required");
			if(kind!=SessionKind.Ordinary1Minute && kind!=SessionKind.Ordinary2Hours) throw new SessionStopped("unknown-session-profile");
			if(!Finite(started) || !Finite(observedNow) || started<0d || observedNow<started) throw new SessionStopped("invalid-session-clock");
			// The one-minute profile puts the deadline 60000 ms after start, otherwise 7200000;
			// for started 1000 the two-hour deadline is 7201000.
			Kind=kind; LimitMilliseconds=kind==SessionKind.Ordinary1Minute?60000:7200000; Started=started; Deadline=started+LimitMilliseconds;
			if(!Finite(Deadline) || observedNow>=Deadline) throw new SessionStopped("session-deadline");
			last=observedNow; Status=SessionStatus.WaitingForReady;
		}
		internal void Check(double now) {
			if(Status==SessionStatus.Stopped) throw new SessionStopped(StopReason);
			// A clock that runs backwards or is not finite stops the whole session rather than
			// only refusing this call.
			if(!Finite(now) || now<last) { Stop("invalid-session-clock"); throw new SessionStopped(StopReason); }
			last=now;
			if(now>=Deadline) { Stop("session-deadline"); throw new SessionStopped(StopReason); }
		}
		internal void AdmitReady(double now,bool sourceChildSameJob,bool pinsAndAssetsVerified) {
			Check(now);
			// Ready is admitted only once; a second ready, or one without a same-job source and
			// verified pins and assets, stops the session.
			if(ready || Status!=SessionStatus.WaitingForReady || !sourceChildSameJob || !pinsAndAssetsVerified) { Stop("invalid-ready-authorization"); throw new SessionStopped(StopReason); }
			ready=true; Status=SessionStatus.Running;
		}
		/// <summary>
		/// Only one read may be in flight; a refused read throws without stopping the session.
		/// </summary>
		internal void BeginRead(double now) { Check(now); if(!ready || Status!=SessionStatus.Running || HasReadInFlight) throw new SessionStopped("read-not-authorized-now"); HasReadInFlight=true; BeginReadCount++; }
		internal bool CompleteRead(double now,bool originalTargetStillValid,bool currentPoseFresh) {
			Check(now); if(!HasReadInFlight) throw new SessionStopped("no-matching-source-read"); HasReadInFlight=false; CompletedReadCount++;
			if(!originalTargetStillValid) { Stop("original-source-ended"); return false; }
			// A pause that arrived during the read takes effect here, when that read finishes.
			if(Status==SessionStatus.PausePending) { Status=SessionStatus.Paused; freshAfterResume=false; return false; }
			if(Status!=SessionStatus.Running) { freshAfterResume=false; return false; }
			freshAfterResume=currentPoseFresh; return MayShowMarker;
		}
		internal void Control(String action,long sequence,double capturedUnixMs,double nowUnixMs,double monotonic,bool exactOwnedChannel) {
			Check(monotonic);
			// Refuses sequences that do not rise, captures after now or more than 500 ms before
			// it, and monotonic time going back; these throw without calling Stop.
			if(!exactOwnedChannel||!ready||sequence<0L||sequence>2147483647L||sequence<=lastControl||!Finite(capturedUnixMs)||!Finite(nowUnixMs)||capturedUnixMs<0d||capturedUnixMs>nowUnixMs||nowUnixMs-capturedUnixMs>500d||monotonic<lastControlMono) throw new SessionStopped("invalid-session-control");
			if(action!="pause"&&action!="resume"&&action!="stop") throw new SessionStopped("unknown-session-control");
			lastControl=sequence; lastControlMono=monotonic;
			if(action=="stop") { Stop("user-stopped"); return; }
			if(action=="pause") { freshAfterResume=false; if(Status==SessionStatus.Running) { PauseCount++; Status=HasReadInFlight?SessionStatus.PausePending:SessionStatus.Paused; } return; }
			// A resume cannot overtake a pause still waiting for its read; a resume while already
			// running is accepted and changes nothing.
			if(Status==SessionStatus.PausePending) throw new SessionStopped("pause-not-yet-acknowledged");
			if(Status==SessionStatus.Paused) { ResumeCount++; Status=SessionStatus.Running; freshAfterResume=false; }
		}
		/// <summary>
		/// Any reason other than original-source-ended is recorded as source-failed.
		/// </summary>
		internal void SourceFailure(String safeReason) { Stop((safeReason=="original-source-ended")?safeReason:"source-failed"); }
		internal void ChildFailure() { Stop("map-window-stopped"); }
		/// <summary>
		/// The first stop reason wins, and later calls leave it unchanged.
		/// </summary>
		internal void Stop(String safeReason) { if(Status==SessionStatus.Stopped) return; Status=SessionStatus.Stopped; StopReason=safeReason; freshAfterResume=false; }
	}
}
