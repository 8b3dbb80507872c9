/*
 * Connects to a launcher over a named pipe after hashing the package manifest, then exchanges
 * line-based status, view acknowledgements and player commands with it. Connect must succeed
 * first: it validates its inputs, hashes and holds open the manifest, checks that the pipe
 * server's process id is the expected one, sends a hello carrying the hash, and waits for a begin
 * line. Status and Poll refuse to run before that begin is accepted. SessionControlTrace keeps the
 * latest command's validation outcome and view timing for ControlDiagnostic.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using Expedition.PlayerWire;
using ExpeditionResourceGuard;

namespace Expedition.Raster.SessionProfile {
  internal sealed class SessionLauncherChannel : IDisposable {
    private readonly string run;
    private readonly SessionGrant grant;
    /// <summary>
    /// Invoked before and after each blocking or lengthy step, so the caller's condition is
    /// rechecked throughout connecting, reading and sending.
    /// </summary>
    private readonly Action check;
    private readonly GuardSupport.BoundedLines reader = new GuardSupport.BoundedLines();
    private readonly PlayerCommandGate controls = new PlayerCommandGate();
    private readonly SessionControlTrace trace = new SessionControlTrace();
    /// <summary>
    /// The events field numbers outgoing status lines; post-increment makes the first one 0.
    /// </summary>
    private NamedPipeClientStream pipe; private FileStream manifestLock; private long events;
    internal bool PeerVerified; internal bool BeginAccepted; internal uint VerifiedServerPid;
    internal int Commands { get { return controls.Accepted; } }
    internal object ControlDiagnostic { get { return trace.Snapshot(); } }
    internal string PackageManifestSha { get; private set; }
    internal SessionLauncherChannel(string run, SessionGrant grant, Action check) { this.run = run; this.grant = grant; this.check = check; }
    internal void Connect(string folder, string name, uint expectedServer) {
      // A non-null pipe means Connect already ran, so a second call is refused.
      if (!LauncherWire.RunId(run) || !LauncherWire.PipeName(name) || expectedServer == 0 || pipe != null) throw new LauncherWireError();
      check();
      string path = System.IO.Path.Combine(folder, "package-manifest.json");
      GuardSupport.NoReparseAncestors(path); check();
      // Kept open until Dispose; FileShare.Read still lets others read the manifest but not write
      // to it.
      manifestLock = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
      // Accepts manifests from 2 bytes up to 1 MiB.
      if (manifestLock.Length < 2 || manifestLock.Length > 1048576) throw new LauncherWireError();
      byte[] buffer = new byte[64 * 1024]; SHA256 hash = SHA256.Create();
      try {
        // Reads in 64 KiB chunks until a zero-byte read; a file of exactly 1 MiB takes 16 full
        // reads and then the empty one.
        while (true) { check(); int count = manifestLock.Read(buffer, 0, buffer.Length); check(); if (count == 0) break; hash.TransformBlock(buffer, 0, count, buffer, 0); }
        hash.TransformFinalBlock(buffer, 0, 0); PackageManifestSha = System.BitConverter.ToString(hash.Hash).Replace("-", "");
      } finally { if (hash != null) hash.Dispose(); }
      // Rewinds the held stream and repeats the reparse-point check on the path after hashing.
      manifestLock.Position = 0; GuardSupport.NoReparseAncestors(path); check();
      pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous); pipe.Connect(1000); check();
      // The process id reported for the pipe's server must equal expectedServer before anything is
      // sent.
      uint server; NativeJob.Require(NativeJob.GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out server), "launcher-pipe-server");
      if (server != expectedServer) throw new GuardFailure("launcher-peer-mismatch", 0);
      PeerVerified = true; VerifiedServerPid = server;
      GuardSupport.Send(pipe, LauncherWire.Hello(run, PackageManifestSha), 100);
      Stopwatch wait = Stopwatch.StartNew();
      // Polls about every 5 ms for up to one second; a second begin line arriving in the same poll
      // is rejected.
      while (!BeginAccepted) {
        check(); if (wait.ElapsedMilliseconds >= 1000) throw new GuardFailure("launcher-begin-timeout", 0);
        reader.Poll(pipe, line => { if (BeginAccepted) throw new LauncherWireError(); LauncherWire.AcceptBegin(line, run); BeginAccepted = true; });
        if (reader.Closed) throw new GuardFailure("launcher-disconnected", 0);
        if (!BeginAccepted) System.Threading.Thread.Sleep(5);
      }
      Status("preparing", -1, null);
    }
    /// <summary>
    /// Milliseconds left until the grant deadline, clamped between 0 and OrdinaryLimitMs. With
    /// Frequency 10,000,000 and a deadline 25,000,000 ticks away, this gives 2500 before the clamp.
    /// </summary>
    private int Remaining() { long now = Stopwatch.GetTimestamp(); return (int)System.Math.Max(0, System.Math.Min(LauncherWire.OrdinaryLimitMs, (grant.DeadlineTicks - now) * 1000d / grant.Frequency)); }
    internal void Status(string state, long sequence, string error) { check(); if (!BeginAccepted) throw new LauncherWireError(); GuardSupport.Send(pipe, LauncherWire.Status(run, events++, state, sequence, Remaining(), error), 100); }
    internal void ViewAck(long sequence, bool applied) { check(); GuardSupport.Send(pipe, LauncherWire.ViewAck(run, sequence, applied, Remaining()), 100); }
    internal void Poll(Action<PlayerCommand, string> receive) {
      check(); if (!BeginAccepted) throw new LauncherWireError();
      int count = 0;
      reader.Poll(pipe, delegate(string line) {
        // Only one command line is allowed per Poll; a second one in the same read fails as a
        // backlog.
        if (++count > 1) throw new GuardFailure("launcher-command-backlog", 0);
        PlayerCommand parsed = LauncherWire.ParseCommand(line, run);
        // Wall-clock milliseconds measure the command's age against its capture time, while the
        // monotonic seconds time the gaps between receipts.
        double now = SessionClock.UnixNow(); double monotonic = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        trace.Before(parsed, now, monotonic);
        PlayerCommand accepted;
        // A rejection is recorded in the trace and rethrown, so receive only ever sees commands
        // the gate accepted.
        try { accepted = controls.Accept(line, run, now, monotonic, PeerVerified); trace.Accepted(accepted, monotonic); }
        catch (LauncherWireError) { trace.Rejected(); throw; }
        receive(accepted, line);
      });
      if (reader.Closed) throw new GuardFailure("launcher-disconnected", 0);
    }
    internal bool TryFinal(bool success, string error, int remainingBudget) {
      if (!BeginAccepted || pipe == null || remainingBudget <= 0) return false;
      // Unless LauncherWire.Error approves the given error, it is replaced by "assistant-stopped".
      // The send timeout is capped at 100 ms or the remaining budget, and any exception yields
      // false.
      try { GuardSupport.Send(pipe, LauncherWire.Status(run, events++, success ? "stopped" : "failed", -1, Remaining(), success ? null : LauncherWire.Error(error) ? error : "assistant-stopped"), System.Math.Min(100, remainingBudget)); return true; }
      catch { return false; }
    }
    /// <summary>
    /// Setting each field to null after disposing makes repeat calls do nothing.
    /// </summary>
    public void Dispose() { if (pipe != null) { pipe.Dispose(); pipe = null; } if (manifestLock != null) { manifestLock.Dispose(); manifestLock = null; } }
  }
  internal sealed class SessionControlTrace {
    private string result = "not-observed"; private double? previousViewCaptured; private double? previousViewReceived;
    private long? sequence; private bool view; private double? capturedGap; private double? receivedGap; private double? age;
    /// <summary>
    /// Gaps are computed only for view commands that follow an earlier accepted view. For example,
    /// a previous receipt at 12.000 s and a current one at 12.040 s give a receivedGap of 40 ms.
    /// </summary>
    internal void Before(PlayerCommand command, double now, double monotonic) { sequence = command.Sequence; view = command.IsView; age = now - command.CapturedUnixMs; capturedGap = view && previousViewCaptured.HasValue ? command.CapturedUnixMs - previousViewCaptured.Value : (double?)null; receivedGap = view && previousViewReceived.HasValue ? (monotonic - previousViewReceived.Value) * 1000 : (double?)null; result = "validation-pending"; }
    /// <summary>
    /// Only accepted views move the baselines, so a rejected view never shifts the next gap.
    /// </summary>
    internal void Accepted(PlayerCommand command, double monotonic) { if (command.IsView) { previousViewCaptured = command.CapturedUnixMs; previousViewReceived = monotonic; } result = "accepted"; }
    internal void Rejected() { result = "player-command-rejected"; }
    internal object Snapshot() { return new { result = result, sequence = sequence, view = view, capturedGapMs = capturedGap, receivedGapMs = receivedGap, ageMs = age }; }
  }
}
