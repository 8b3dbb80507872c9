/*
 * Holds a two-hour session grant measured in a caller-supplied tick counter. A grant is either
 * created on an explicit user start or rebuilt from a GO2 line whose start, deadline and frequency
 * must match this process. Every use goes through CheckCurrent, which revokes the grant on a
 * backwards clock or at the deadline. SessionFrameBudget throttles and counts reads against it,
 * SessionRenderControl checks session-state JSON, and SessionControlPacket parses CONTROL2 lines
 * for SessionAuthority.Control. Only a grant rebuilt from a ready line can claim the source, and
 * only once.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Expedition.Raster.SessionProfile {
	// An explicit user start owns one two-hour host session; the source still needs an exact GO2 message.
	internal sealed class SessionGrant {
		/// <summary>
		/// Ten reads a second over the grant's 7200 seconds gives MaximumReads, matching the read
		/// interval in SessionFrameBudget.
		/// </summary>
		internal const int LimitMilliseconds=7200000, MaximumReads=72000, MaximumWireLength=255;
		internal const String Profile="ordinary-2h";
		internal readonly long StartedTicks, DeadlineTicks, Frequency;
		private readonly Func<long> ticks; private readonly bool sourceEligible;
		private long last; private bool sourceClaimed, revoked;
		internal bool SourceClaimed { get { return sourceClaimed; } }
		internal bool Revoked { get { return revoked; } }
		internal String StopReason { get; private set; }
		private static long End(long started,long frequency) {
			if(started<0L || frequency<=0L) throw new SessionStopped("invalid-grant-clock");
			// The deadline is 7200 seconds of ticks after start; with frequency 10000000 and start
			// 5 it is 72000000000005, and an overflowing sum is refused rather than wrapped.
			try { return checked(started+frequency*7200L); } catch(OverflowException) { throw new SessionStopped("invalid-grant-clock"); }
		}
		private static long Integer(String text) {
			long value;
			// Only canonical digits pass: NumberStyles.None refuses signs, spaces and separators,
			// and the round-trip comparison refuses leading zeros, so "007" fails while "7"
			// passes.
			if(text==null||text.Length<1||text.Length>19||!Int64.TryParse(text,NumberStyles.None,CultureInfo.InvariantCulture,out value)||value<0L||value.ToString(CultureInfo.InvariantCulture)!=text) throw new SessionStopped("invalid-grant-message");
			return value;
		}
		private SessionGrant(long started,long deadline,long frequency,Func<long> timer,long observed,bool eligible) { StartedTicks=started; DeadlineTicks=deadline; Frequency=frequency; ticks=timer; last=observed; sourceEligible=eligible; }
		/// <summary>
		/// A user-start grant anchors its deadline to the current tick and is built with source
		/// eligibility off, so ClaimSource always refuses it.
		/// </summary>
		internal static SessionGrant CreateForUserStart(bool explicitUserStart,long ownFrequency,Func<long> timer) { if(!explicitUserStart) throw new SessionStopped("explicit-user-start-required"); if(timer==null) throw new SessionStopped("invalid-grant-clock"); long started=timer(); long deadline=End(started,ownFrequency); return new SessionGrant(started,deadline,ownFrequency,timer,started,false); }
		internal static SessionGrant FromReady(String wire,long ownFrequency,Func<long> timer,bool exactAuthenticatedPeer,bool sameJobAndPinsVerified) {
			if(!exactAuthenticatedPeer||!sameJobAndPinsVerified) throw new SessionStopped("invalid-grant-authorization"); if(timer==null) throw new SessionStopped("invalid-grant-message");
			if(wire==null||wire.Length<1||wire.Length>MaximumWireLength) throw new SessionStopped("invalid-grant-message");
			foreach(char c in wire) if(c<' '||c>'~') throw new SessionStopped("invalid-grant-message");
			// Splitting on single spaces turns a doubled space into an empty or extra field, which
			// the field count or Integer then refuses.
			String[] f=wire.Split(' '); if(f.Length!=5||f[0]!="GO2"||f[1]!=Profile) throw new SessionStopped("invalid-grant-message");
			// The deadline is recomputed rather than trusted, so a line with any other span, or a
			// frequency other than this process's own, is refused.
			long s=Integer(f[2]), d=Integer(f[3]), freq=Integer(f[4]); if(freq!=ownFrequency||d!=End(s,freq)) throw new SessionStopped("invalid-grant-clock");
			// The grant must be live now; a tick before its start, or at or past its deadline, is
			// refused.
			long now=timer(); if(now<s||now>=d) throw new SessionStopped("expired-or-future-grant");
			return new SessionGrant(s,d,freq,timer,now,true);
		}
		internal String ReadyMessage() { CheckCurrent(); return "GO2 "+Profile+" "+StartedTicks.ToString(CultureInfo.InvariantCulture)+" "+DeadlineTicks.ToString(CultureInfo.InvariantCulture)+" "+Frequency.ToString(CultureInfo.InvariantCulture); }
		/// <summary>
		/// Each call advances the last-seen tick; a tick below it or below the start, or reaching
		/// the deadline, revokes the grant, and every later call rethrows the stored reason.
		/// </summary>
		internal long CheckCurrent() { if(revoked) throw new SessionStopped(StopReason); long now=ticks(); if(now<last||now<StartedTicks) { Revoke("invalid-grant-clock"); throw new SessionStopped(StopReason); } last=now; if(now>=DeadlineTicks) { Revoke("session-deadline"); throw new SessionStopped(StopReason); } return now; }
		internal double AbsoluteSeconds() { return (double)CheckCurrent()/Frequency; }
		/// <summary>
		/// With frequency 10000000 and 25000000 ticks since start, this returns 2500 ms.
		/// </summary>
		internal double ElapsedMilliseconds() { return ((CheckCurrent()-StartedTicks)*1000.0)/Frequency; }
		internal double DeadlineSeconds { get { return (double)DeadlineTicks/Frequency; } }
		internal void ClaimSource() { CheckCurrent(); if(!sourceEligible || sourceClaimed) throw new SessionStopped("source-grant-already-used-or-unready"); sourceClaimed=true; }
		/// <summary>
		/// Only the first reason is kept, and any reason other than deadline, clock or user stop is
		/// recorded as session-ended.
		/// </summary>
		internal void Revoke(String reason) { if(revoked) return; revoked=true; StopReason=(reason=="session-deadline"||reason=="invalid-grant-clock"||reason=="user-stopped")?reason:"session-ended"; }
	}
	/// <summary>
	/// The flag is set before parsing, so even a failed first grant blocks every later attempt on
	/// this receiver.
	/// </summary>
	internal sealed class SessionGrantReceiver { private bool attempted; internal SessionGrant Receive(String wire,long frequency,Func<long> timer,bool exactPeer,bool sameJobAndPins){ if(attempted) throw new SessionStopped("repeated-session-grant"); attempted=true; return SessionGrant.FromReady(wire,frequency,timer,exactPeer,sameJobAndPins); } }
	internal static class SessionClock {
		[DllImport("kernel32.dll")] private static extern void GetSystemTimePreciseAsFileTime(out long fileTime);
		private const long UnixEpoch1601 = 116444736000000000L;
		/// <summary>
		/// FILETIME counts 100-nanosecond units, so subtracting the epoch offset and dividing by
		/// TimeSpan.TicksPerMillisecond gives Unix milliseconds.
		/// </summary>
		internal static double UnixNow() { long ft; GetSystemTimePreciseAsFileTime(out ft); return (double)(ft-UnixEpoch1601)/TimeSpan.TicksPerMillisecond; }
	}
	internal sealed class SessionFrameBudget {
		private readonly SessionGrant grant; private int reads; internal int Reads{get{return reads;}} private long lastRead=-1L;
		internal SessionFrameBudget(SessionGrant value){ if(value==null) throw new SessionStopped("explicit-session-grant-required"); grant=value; }
		/// <summary>
		/// Reads stop once two seconds or less of ticks remain, after MaximumReads, or when less
		/// than a tenth of a second has passed since the last read. With frequency 10000000 the
		/// interval is 1000000 ticks, and adding 9 rounds up when the frequency is not a multiple
		/// of ten. A refused read leaves the count and last time unchanged.
		/// </summary>
		internal void BeforeRead() { long now=grant.CheckCurrent(); if(grant.DeadlineTicks-now<=checked(grant.Frequency*2L)) throw new SessionStopped("session-finish-due"); if(reads>=SessionGrant.MaximumReads) throw new SessionStopped("session-read-count-limit"); long interval=(grant.Frequency+9L)/10L; if(lastRead>=0L && now-lastRead<interval) throw new SessionStopped("session-read-rate-limit"); lastRead=now; reads++; }
		/// <summary>
		/// Elapsed must be finite, within the two-hour span, and no later than the grant's own
		/// elapsed time.
		/// </summary>
		internal void AcceptElapsed(double elapsedMs) { double now=grant.ElapsedMilliseconds(); if(Double.IsNaN(elapsedMs)||Double.IsInfinity(elapsedMs)||elapsedMs<0d||elapsedMs>=SessionGrant.LimitMilliseconds||elapsedMs>now) throw new SessionStopped("session-frame-outside-grant"); }
		internal void CheckOwnWindowLifetime() { grant.CheckCurrent(); }
	}
	internal sealed class SessionControlPacket {
		private SessionControlPacket(long sequence,String action,double captured) { Sequence=sequence; Action=action; CapturedUnixMs=captured; }
		internal readonly long Sequence; internal readonly String Action; internal readonly double CapturedUnixMs;
		internal static SessionControlPacket Parse(String wire,String expectedRunId) {
			// A run id is a lowercase letter or digit followed by at most 48 lowercase letters,
			// digits or hyphens.
			if(String.IsNullOrEmpty(expectedRunId) || !System.Text.RegularExpressions.Regex.IsMatch(expectedRunId,"\\A[a-z0-9][a-z0-9-]{0,48}\\z") || wire==null || wire.Length<1 || wire.Length>SessionGrant.MaximumWireLength) throw new SessionStopped("invalid-session-control");
			foreach(char c in wire) if(c<' '||c>'~') throw new SessionStopped("invalid-session-control");
			String[] f=wire.Split(' ');
			long seq; double captured;
			// The sequence follows the same canonical-digit rule as grant integers, capped at
			// Int32.MaxValue; the capture time may be any finite, non-negative float up to the
			// fixed upper bound.
			if(f.Length!=5||f[0]!="CONTROL2"||f[1]!=expectedRunId||!Int64.TryParse(f[2],NumberStyles.None,CultureInfo.InvariantCulture,out seq)||seq<0L||seq>2147483647L||seq.ToString(CultureInfo.InvariantCulture)!=f[2]||(f[3]!="pause"&&f[3]!="resume"&&f[3]!="stop")||!Double.TryParse(f[4],NumberStyles.Float,CultureInfo.InvariantCulture,out captured)||Double.IsNaN(captured)||Double.IsInfinity(captured)||captured<0d||captured>253402300800000d) throw new SessionStopped("invalid-session-control");
			return new SessionControlPacket(seq,f[3],captured);
		}
		/// <summary>
		/// Parse checks only the form; ordering, freshness and channel ownership are enforced by
		/// SessionAuthority.Control.
		/// </summary>
		internal void Apply(SessionAuthority authority,double nowUnixMs,double currentMonotonicMs,bool exactOwnedChannel) { authority.Control(Action,Sequence,CapturedUnixMs,nowUnixMs,currentMonotonicMs,exactOwnedChannel); }
	}
	internal sealed class SessionRenderControl {
		private readonly SessionGrant grant; private long sequence=-1L; private double lastUnix=-1d,lastElapsed=-1d;
		internal SessionRenderControl(SessionGrant value) { if(value==null) throw new SessionStopped("ordinary-renderer-grant-required"); grant=value; }
		/// <summary>
		/// Writes the same six fields that Accept requires.
		/// </summary>
		internal static String Write(long sequence,String action,double captured,double elapsed) { return ExpeditionMapOverlay.Wire.Json.Serialize(new {protocol=1,type="session-state",sequence=sequence,action=action,unixMs=captured,elapsedMs=elapsed}); }
		internal String Accept(String json,double now,out long acceptedSequence) {
			// The object must hold exactly the six expected keys, so an extra or missing field is
			// refused.
			grant.CheckCurrent(); var o=ExpeditionMapOverlay.Wire.Object(ExpeditionMapOverlay.Wire.Json.DeserializeObject(json)); if(o.Count!=6) throw new SessionStopped("invalid-session-render-control"); foreach(String name in new String[] {"protocol","type","sequence","action","unixMs","elapsedMs"}) if(!o.ContainsKey(name)) throw new SessionStopped("invalid-session-render-control");
			ExpeditionMapOverlay.Wire.Integer(o,"protocol",1L,1L); if(ExpeditionMapOverlay.Wire.Text(o,"type",false)!="session-state") throw new SessionStopped("invalid-session-render-control");
			// A new SessionFrameBudget is used here only to check elapsed against the grant;
			// AcceptElapsed changes no read count.
			long seq=ExpeditionMapOverlay.Wire.Integer(o,"sequence",0L,2147483647L); String action=ExpeditionMapOverlay.Wire.Text(o,"action",false); double captured=ExpeditionMapOverlay.Wire.Number(o,"unixMs"), elapsed=ExpeditionMapOverlay.Wire.Number(o,"elapsedMs"); ExpeditionMapHost.Availability.Fresh(captured,now); new SessionFrameBudget(grant).AcceptElapsed(elapsed);
			// The sequence must rise strictly, capture and elapsed times must not go back, and
			// only pause or resume is accepted, so stop is refused here.
			if(seq<=sequence || captured<lastUnix || elapsed<lastElapsed || (action!="pause"&&action!="resume")) throw new SessionStopped("invalid-session-render-control");
			// State advances only after every check passes, so a refused message leaves the
			// previous sequence and times in place.
			sequence=acceptedSequence=seq; lastUnix=captured; lastElapsed=elapsed; return action;
		}
	}
	internal static class SessionScenario {
		internal static bool Allowed(String value) { return value=="session-catacomb" || value=="session-normal" || value=="session-pause" || value=="session-stop" || value=="session-pause-stop" || value=="session-control-replay" || value=="session-late-control" || value=="session-child-fail" || value=="session-ready-fail"; }
	}
}
