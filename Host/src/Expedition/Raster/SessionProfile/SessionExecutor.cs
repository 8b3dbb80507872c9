/*
 * The host's session engine. Gate carries what every step of a session checks: the grant, the map
 * window's life and the real clock. SessionExecutor runs one session on the code's own rules:
 * SessionAuthority admits it and brackets each read, SessionGrant lets it claim the source once,
 * SessionFrameBudget paces reads at ten a second, and SessionControlPacket applies the player's
 * pause, resume and stop. Each Step makes at most one read, applies a control that arrived during
 * it, and sends the frame unless a pause or stop has overtaken it. The window callback hears
 * pause-requested, paused, resumed-awaiting-current-pose and stopped as the session moves.
 */
using System;
using ExpeditionMap.Portable;
using ExpeditionMapHost;

namespace Expedition.Raster.SessionProfile
{
    internal sealed class RealClock
    {
        internal double UnixMs { get { return SessionClock.UnixNow(); } }
    }

    /// <summary>
    /// The map window as the session sees it.
    /// </summary>
    internal interface IChild : IDisposable
    {
        bool Alive { get; }
    }

    internal sealed class Gate
    {
        internal readonly RealClock Clock;
        internal readonly SessionGrant Grant;
        internal IChild Child;
        internal Gate(RealClock clock, SessionGrant grant) { Clock = clock; Grant = grant; }
        /// <summary>
        /// Throws once the grant has lapsed or the map window is gone.
        /// </summary>
        internal void Check()
        {
            Grant.CheckCurrent();
            if (Child == null || !Child.Alive) throw new HostStop("map-window-stopped");
        }
    }

    internal sealed class SessionExecutor : IDisposable
    {
        readonly SessionGrant grant;
        readonly Gate gate;
        readonly Func<ISource> factory;
        readonly Action<string> window;
        readonly Action<Observation, int> send;
        readonly SessionAuthority authority;
        readonly SessionFrameBudget budget;
        ISource source;
        int sequence;
        bool stopped, disposed;
        internal int ReturnedReads, DiscardedReads, Factories, Attaches;
        /// <summary>
        /// True only while the source's Read runs; the authority holds the read until it completes.
        /// </summary>
        internal bool ActualReadInFlight;
        internal Action<int> ReadReturned;
        internal int Reads { get { return budget.Reads; } }
        internal SessionStatus Status { get { return authority.Status; } }

        internal SessionExecutor(SessionGrant grant, Gate gate, Func<ISource> factory, Action<string> window, Action<Observation, int> send)
        {
            this.grant = grant; this.gate = gate; this.factory = factory; this.window = window; this.send = send;
            budget = new SessionFrameBudget(grant);
            // The authority counts in the grant's elapsed milliseconds, so both share one deadline.
            authority = new SessionAuthority(SessionKind.Ordinary2Hours, true, 0d, Now());
        }
        double Now() { return grant.ElapsedMilliseconds(); }

        /// <summary>
        /// Admits the session, claims the source for it, then builds and attaches the source.
        /// </summary>
        internal void Start(bool sourceChildSameJob, bool pinsAndAssetsVerified)
        {
            authority.AdmitReady(Now(), sourceChildSameJob, pinsAndAssetsVerified);
            grant.ClaimSource();
            source = factory(); Factories++;
            source.Attach(gate); Attaches++;
        }

        internal void Step(Action poll)
        {
            gate.Check();
            if (authority.Status != SessionStatus.Running) return;
            // A turn that comes too soon after the last read makes none.
            try { budget.BeforeRead(); }
            catch (SessionStopped refused) when (refused.Code == "session-read-rate-limit") { return; }
            authority.BeginRead(Now());
            Observation observation;
            ActualReadInFlight = true;
            try { observation = source.Read(gate); }
            catch (Exception failure) { authority.SourceFailure(failure.Message); throw; }
            finally { ActualReadInFlight = false; }
            ReturnedReads++;
            if (ReadReturned != null) ReadReturned(ReturnedReads);
            // A control sent while the source was read lands now, so a pause waits for this read.
            poll();
            if (authority.Status != SessionStatus.Stopped)
            {
                authority.CompleteRead(Now(), true, observation.Pose != null);
                if (authority.Status == SessionStatus.Running) { send(observation, sequence++); return; }
            }
            DiscardedReads++;
            if (authority.Status == SessionStatus.Paused) window("paused");
        }

        internal void ApplyControl(SessionControlPacket packet, double unixMs, bool exactOwnedChannel)
        {
            SessionStatus before = authority.Status;
            packet.Apply(authority, unixMs, Now(), exactOwnedChannel);
            if (packet.Action == "stop") Stopped();
            else if (packet.Action == "pause" && before == SessionStatus.Running)
            {
                window("pause-requested");
                if (authority.Status == SessionStatus.Paused) window("paused");
            }
            else if (packet.Action == "resume" && before == SessionStatus.Paused) window("resumed-awaiting-current-pose");
        }
        void Stopped() { if (stopped) return; stopped = true; window("stopped"); }

        /// <summary>
        /// Stops the session and disposes the source; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            authority.Stop("host-disposed");
            try { Stopped(); }
            finally { if (source != null) source.Dispose(); }
        }
    }
}
