/*
 * Tracks one time-capped session in two forms. SessionAuthority is a state machine over
 * caller-supplied millisecond clock values: it waits for ready, runs, may pause, and stops for
 * good. It allows one source read at a time and shows the marker only after a fresh pose read.
 * SessionGrant holds a two-hour deadline in ticks from a supplied timer and sends it as a GO2
 * line, which the receiving side rebuilds with FromReady and may use once to claim the source.
 * Once stopped or revoked, every later check throws the saved reason again.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Expedition.Raster.PortableProfile;

namespace Expedition.Raster.SessionProfile {
    internal sealed class SessionStopped : Exception {
        internal readonly string Code;
        internal SessionStopped(string code) : base(code) { Code = code; }
    }

    internal sealed class SessionAuthority {
        private double last;
        private double lastControlMono = -1.0;
        private long lastControl = -1;
        private bool ready;
        private bool freshAfterResume;
        internal readonly SessionKind Kind;
        internal readonly double Started;
        internal readonly double Deadline;
        internal readonly int LimitMilliseconds;
        internal SessionStatus Status { get; private set; }
        internal bool HasReadInFlight { get; private set; }
        internal int BeginReadCount;
        internal int CompletedReadCount;
        internal int PauseCount;
        internal int ResumeCount;
        /// <summary>
        /// True only while running and only after a completed read reported a fresh pose; pause,
        /// resume and stop all clear it.
        /// </summary>
        internal bool MayShowMarker { get { return Status == SessionStatus.Running && freshAfterResume; } }
        internal long LastControlSequence { get { return lastControl; } }
        internal string StopReason { get; private set; }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        internal SessionAuthority(SessionKind kind, bool userStarted, double started, double observedNow) {
            if (!userStarted) { throw new SessionStopped("explicit-user-start-required"); }
            if (kind != SessionKind.Ordinary1Minute && kind != SessionKind.Ordinary2Hours) {
                throw new SessionStopped("unknown-session-profile");
            }
            if (!Finite(started) || !Finite(observedNow) || started < 0.0 || observedNow < started) {
                throw new SessionStopped("invalid-session-clock");
            }
            Kind = kind;
            // One minute is 60000 and two hours is 7200000, in the same units as started. For
            // example, started 0 with observedNow 60000 on the one-minute kind fails the deadline
            // check below.
            LimitMilliseconds = kind == SessionKind.Ordinary1Minute ? 60 * 1000 : 2 * 60 * 60 * 1000;
            Started = started;
            Deadline = started + LimitMilliseconds;
            if (!Finite(Deadline) || observedNow >= Deadline) { throw new SessionStopped("session-deadline"); }
            last = observedNow;
            Status = SessionStatus.WaitingForReady;
        }

        /// <summary>
        /// The clock may not go backward; any failure stops the session, so every later call throws
        /// the same reason.
        /// </summary>
        internal void Check(double now) {
            if (Status == SessionStatus.Stopped) { throw new SessionStopped(StopReason); }
            if (!Finite(now) || now < last) { Stop("invalid-session-clock"); throw new SessionStopped(StopReason); }
            last = now;
            if (now >= Deadline) { Stop("session-deadline"); throw new SessionStopped(StopReason); }
        }
        /// <summary>
        /// Ready is admitted only once, and a bad authorization stops the session instead of just
        /// throwing.
        /// </summary>
        internal void AdmitReady(double now, bool sourceChildSameJob, bool pinsAndAssetsVerified) {
            Check(now);
            if (ready || Status != SessionStatus.WaitingForReady || !sourceChildSameJob || !pinsAndAssetsVerified) {
                Stop("invalid-ready-authorization");
                throw new SessionStopped(StopReason);
            }
            ready = true;
            Status = SessionStatus.Running;
        }
        internal void BeginRead(double now) {
            Check(now);
            // Only one read may be outstanding at a time.
            if (!ready || Status != SessionStatus.Running || HasReadInFlight) { throw new SessionStopped("read-not-authorized-now"); }
            HasReadInFlight = true; BeginReadCount++;
        }
        /// <summary>
        /// Returns whether the marker may be shown. A pause that was waiting on this read is
        /// settled here into Paused.
        /// </summary>
        internal bool CompleteRead(double now, bool originalTargetStillValid, bool currentPoseFresh) {
            Check(now);
            if (!HasReadInFlight) { throw new SessionStopped("no-matching-source-read"); }
            HasReadInFlight = false; CompletedReadCount++;
            if (!originalTargetStillValid) { Stop("original-source-ended"); return false; }
            if (Status == SessionStatus.PausePending) { Status = SessionStatus.Paused; freshAfterResume = false; return false; }
            if (Status != SessionStatus.Running) { freshAfterResume = false; return false; }
            freshAfterResume = currentPoseFresh;
            return MayShowMarker;
        }

        internal void Control(string action, long sequence, double capturedUnixMs, double nowUnixMs, double monotonic,
            bool exactOwnedChannel) {
            // Check receives the monotonic value, so it must come from the same clock the other
            // methods pass as now, or the backward-clock test stops the session.
            Check(monotonic);
            if (!exactOwnedChannel || !ready || sequence < 0 || sequence > int.MaxValue || sequence <= lastControl ||
                !Finite(capturedUnixMs) || !Finite(nowUnixMs) || capturedUnixMs < 0.0 ||
                capturedUnixMs > nowUnixMs || nowUnixMs - capturedUnixMs > 500.0 || monotonic < lastControlMono) {
                throw new SessionStopped("invalid-session-control");
            }
            if (action != "pause" && action != "resume" && action != "stop") { throw new SessionStopped("unknown-session-control"); }
            // The sequence is used up even when pause or resume changes nothing.
            lastControl = sequence; lastControlMono = monotonic;
            if (action == "stop") { Stop("user-stopped"); return; }
            if (action == "pause") {
                freshAfterResume = false;
                if (Status == SessionStatus.Running) {
                    // A pause during a read becomes PausePending, and CompleteRead finishes it.
                    PauseCount++; Status = HasReadInFlight ? SessionStatus.PausePending : SessionStatus.Paused;
                }
                return;
            }
            // Resume during PausePending throws without stopping the session; resume while already
            // running changes nothing.
            if (Status == SessionStatus.PausePending) { throw new SessionStopped("pause-not-yet-acknowledged"); }
            // The marker stays hidden until the next read reports a fresh pose.
            if (Status == SessionStatus.Paused) { ResumeCount++; Status = SessionStatus.Running; freshAfterResume = false; }
        }

        internal void SourceFailure(string safeReason) {
            // Only original-source-ended is kept; every other reason becomes source-failed.
            Stop(safeReason == "original-source-ended" ? safeReason : "source-failed");
        }
        internal void ChildFailure() { Stop("map-window-stopped"); }
        internal void Stop(string safeReason) {
            // The first stop reason wins, and later stops are ignored.
            if (Status == SessionStatus.Stopped) { return; }
            Status = SessionStatus.Stopped; StopReason = safeReason; freshAfterResume = false;
        }
    }

    /// <summary>
    /// Ticks come from the supplied timer, and Frequency is ticks per second, since the deadline is
    /// started plus Frequency times 7200 seconds.
    /// </summary>
    internal sealed class SessionGrant {
        internal const int LimitMilliseconds = 7200000;
        internal const int MaximumReads = 72000;
        internal const int MaximumWireLength = 255;
        internal const string Profile = "ordinary-2h";
        private long last;
        private bool sourceClaimed;
        private bool revoked;
        internal readonly long StartedTicks;
        internal readonly long DeadlineTicks;
        internal readonly long Frequency;
        private readonly Func<long> ticks;
        private readonly bool sourceEligible;

        internal bool SourceClaimed { get { return sourceClaimed; } }
        internal bool Revoked { get { return revoked; } }
        internal string StopReason { get; private set; }

        private SessionGrant(long started, long deadline, long frequency, Func<long> timer, long observed, bool eligible) {
            StartedTicks = started;
            DeadlineTicks = deadline;
            Frequency = frequency;
            ticks = timer;
            last = observed;
            sourceEligible = eligible;
        }

        private static long End(long started, long frequency) {
            if (started < 0 || frequency <= 0) { throw new SessionStopped("invalid-grant-clock"); }
            // Checked arithmetic turns overflow into a clock error. For example, started 1000 with
            // frequency 10000000 gives 72000001000.
            try { return checked(started + frequency * 7200L); }
            catch (OverflowException) { throw new SessionStopped("invalid-grant-clock"); }
        }

        /// <summary>
        /// Accepts up to 19 digits with no sign and no leading zeros; TryParse fails on values
        /// above long.MaxValue.
        /// </summary>
        private static long Integer(string text) {
            long value;
            if (text == null || text.Length < 1 || text.Length > 19 ||
                !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < 0 ||
                value.ToString(CultureInfo.InvariantCulture) != text) {
                throw new SessionStopped("invalid-grant-message");
            }
            return value;
        }

        internal static SessionGrant CreateForUserStart(bool explicitUserStart, long ownFrequency, Func<long> timer) {
            if (!explicitUserStart) { throw new SessionStopped("explicit-user-start-required"); }
            if (timer == null) { throw new SessionStopped("invalid-grant-clock"); }
            long started = timer();
            long deadline = End(started, ownFrequency);
            // A grant made on this side is never source-eligible, so ClaimSource on it always
            // throws.
            return new SessionGrant(started, deadline, ownFrequency, timer, started, false);
        }

        internal static SessionGrant FromReady(string wire, long ownFrequency, Func<long> timer,
            bool exactAuthenticatedPeer, bool sameJobAndPinsVerified) {
            if (!exactAuthenticatedPeer || !sameJobAndPinsVerified) { throw new SessionStopped("invalid-grant-authorization"); }
            if (timer == null || wire == null || wire.Length < 1 || wire.Length > MaximumWireLength) {
                throw new SessionStopped("invalid-grant-message");
            }
            foreach (char ch in wire) {
                if (ch < 0x20 || ch > 0x7e) { throw new SessionStopped("invalid-grant-message"); }
            }
            string[] fields = wire.Split(' ');
            if (fields.Length != 5 || fields[0] != "GO2" || fields[1] != Profile) {
                throw new SessionStopped("invalid-grant-message");
            }
            long started = Integer(fields[2]);
            long deadline = Integer(fields[3]);
            long frequency = Integer(fields[4]);
            // The deadline must equal the value recomputed from started, so a GO2 line cannot
            // stretch the two-hour limit.
            if (frequency != ownFrequency || deadline != End(started, frequency)) {
                throw new SessionStopped("invalid-grant-clock");
            }
            long now = timer();
            // The grant must already have started and not yet expired by the receiver's own timer.
            if (now < started || now >= deadline) { throw new SessionStopped("expired-or-future-grant"); }
            return new SessionGrant(started, deadline, frequency, timer, now, true);
        }

        internal string ReadyMessage() {
            CheckCurrent();
            return "GO2 " + Profile + " " + StartedTicks.ToString(CultureInfo.InvariantCulture) + " " +
                DeadlineTicks.ToString(CultureInfo.InvariantCulture) + " " + Frequency.ToString(CultureInfo.InvariantCulture);
        }

        internal long CheckCurrent() {
            if (revoked) { throw new SessionStopped(StopReason); }
            long now = ticks();
            // Ticks may not move backward or fall before the start; either case revokes the grant
            // for good.
            if (now < last || now < StartedTicks) {
                Revoke("invalid-grant-clock"); throw new SessionStopped(StopReason);
            }
            last = now;
            if (now >= DeadlineTicks) { Revoke("session-deadline"); throw new SessionStopped(StopReason); }
            return now;
        }

        /// <summary>
        /// All three conversions divide by Frequency, which End keeps above zero; the first two
        /// also run CheckCurrent, so they throw once the grant is revoked or expired.
        /// </summary>
        internal double AbsoluteSeconds() { return CheckCurrent() / (double)Frequency; }
        internal double ElapsedMilliseconds() { return (CheckCurrent() - StartedTicks) * 1000.0 / Frequency; }
        internal double DeadlineSeconds { get { return DeadlineTicks / (double)Frequency; } }

        internal void ClaimSource() {
            CheckCurrent();
            if (!sourceEligible || sourceClaimed) { throw new SessionStopped("source-grant-already-used-or-unready"); }
            sourceClaimed = true;
        }

        internal void Revoke(string reason) {
            if (revoked) { return; }
            revoked = true;
            // Only the three known reasons are kept; any other reason becomes session-ended.
            StopReason = reason == "session-deadline" || reason == "invalid-grant-clock" || reason == "user-stopped" ?
                reason : "session-ended";
        }
    }

    internal sealed class SessionGrantReceiver {
        private bool attempted;
        internal SessionGrant Receive(string wire, long frequency, Func<long> timer, bool exactPeer, bool sameJobAndPins) {
            // The flag is set before parsing, so even a failed first grant blocks any retry.
            if (attempted) { throw new SessionStopped("repeated-session-grant"); }
            attempted = true;
            return SessionGrant.FromReady(wire, frequency, timer, exactPeer, sameJobAndPins);
        }
    }

    internal static class SessionClock {
        [DllImport("kernel32.dll")]
        private static extern void GetSystemTimePreciseAsFileTime(out long fileTime);

        internal static double UnixNow() {
            long fileTime;
            GetSystemTimePreciseAsFileTime(out fileTime);
            // The call gives 100-nanosecond intervals since 1601. Subtracting the 1601-to-1970
            // offset and dividing by 10000 gives Unix milliseconds.
            return (fileTime - 116444736000000000L) / 10000.0;
        }
    }

    internal static class SessionScenario {
        /// <summary>
        /// Allow-list of scenario names; null and any other value give false.
        /// </summary>
        internal static bool Allowed(string value) {
            switch (value) {
                case "session-catacomb": case "session-normal": case "session-pause": case "session-stop":
                case "session-pause-stop": case "session-control-replay": case "session-late-control":
                case "session-child-fail": case "session-ready-fail":
                    return true;
                default: return false;
            }
        }
    }
}
