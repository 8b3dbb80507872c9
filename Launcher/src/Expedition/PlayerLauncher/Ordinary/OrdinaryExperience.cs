/*
 * Runs a checksum-pinned helper executable as a hidden child process that is created suspended and
 * then resumed, and drives it from a background worker thread. A separate policy object decides
 * which commands may be sent and how status replies move a session through its stages. The worker
 * owns the pipe. In each loop pass it sends at most one queued line and hands over at most one
 * received line, through two slots guarded by one lock that callers fill with Queue and drain with
 * TakeIncoming. The policy never touches the process: its methods return effects (send a line, or
 * terminate) that the caller must carry out on the guard. The expected order is Begin, then
 * polling OriginalExited and the slots, then reading Result, and TryRelease frees handles and pins
 * only after the worker is done and the child has exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Expedition.PlayerWire;

namespace Expedition.PlayerLauncher.Ordinary
{
    // Created suspended from the pinned package and resumed once the launcher
    // holds its handles. It communicates only through a single-instance,
    // byte-mode duplex named pipe whose client must be the created child.
    internal sealed class OrdinaryOwnedGuard
    {
        /// <summary>
        /// The flags behind these properties are volatile, so other threads see the worker's latest
        /// writes. Result and FailureCode sit on plain fields that are written before workerDone is
        /// set, so read them once WorkerDone is true.
        /// </summary>
        internal bool WorkerDone { get { return workerDone; } }
        internal bool GuardCreated { get { return createdGuard; } }
        internal bool PeerVerified { get { return peerVerified; } }
        internal string FailureCode { get { return error; } }
        internal bool Forced { get { return stopRequested; } }
        internal OrdinaryResult Result { get { return result; } }
        /// <summary>
        /// Set only for synthetic profiles, by Prepare; it stays null otherwise.
        /// </summary>
        internal string SandboxName { get; private set; }
        /// <summary>
        /// Counts down a fixed 7,200,000 ms from the moment the child was created, independently of
        /// profile.HardLimitMs. For example, 90,000 ms after creation it returns 7,110,000, and it
        /// never goes below zero.
        /// </summary>
        internal int AbsoluteRemainingMs
        {
            get
            {
                // Before any child exists, the full amount is reported.
                if (!createdGuard)
                {
                    return LauncherWire.OrdinaryLimitMs;
                }
                return (int)Math.Max(0L, LauncherWire.OrdinaryLimitMs - life.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Lock for the incoming and outgoing one-line slots shared between the worker and callers.
        /// </summary>
        private readonly object slots = new object();
        private readonly OrdinaryProfile profile;
        private readonly string run;
        private readonly string pipeName;
        private readonly string confirmedChoice;
        /// <summary>
        /// Started at construction, so the 5,000 ms preparation budget also counts any delay before
        /// Begin is called.
        /// </summary>
        private readonly Stopwatch preparation = Stopwatch.StartNew();
        /// <summary>
        /// Started only when the child process has been created; CheckLife and AbsoluteRemainingMs
        /// measure from that point.
        /// </summary>
        private readonly Stopwatch life = new Stopwatch();
        /// <summary>
        /// At most one received line waiting for TakeIncoming, and at most one line waiting to be
        /// sent.
        /// </summary>
        private string incoming;
        private string outgoing;
        private string root;
        private string error;
        /// <summary>
        /// Published through Interlocked once creation succeeds; zero means no child exists yet.
        /// </summary>
        private IntPtr process;
        private IntPtr thread;
        private uint pid;
        /// <summary>
        /// Starts at 259, the Win32 STILL_ACTIVE value, which Work treats as no real exit code yet.
        /// </summary>
        private uint exitCode = 259u;
        private NamedPipeServerStream pipe;
        private FileStream guardPin;
        private FileStream manifestPin;
        /// <summary>
        /// Only the non-synthetic path pins the settings file, so this may stay null.
        /// </summary>
        private FileStream settingsPin;
        private volatile bool stopRequested;
        private volatile bool workerDone;
        private volatile bool peerVerified;
        private volatile bool observedExit;
        private volatile bool disposed;
        private volatile bool createdGuard;
        /// <summary>
        /// closedAt holds the life time at which the pipe was first seen closed, and stays -1 until
        /// then.
        /// </summary>
        private bool connectionClosed;
        private long closedAt = -1L;
        private OrdinaryResult result;
        /// <summary>
        /// buffer holds bytes read from the pipe; the range bufferAt..bufferEnd is still unscanned.
        /// partial keeps the text of an unterminated line across PollLine calls.
        /// </summary>
        private readonly byte[] buffer = new byte[512];
        private int bufferAt;
        private int bufferEnd;
        private readonly StringBuilder partial = new StringBuilder(512);

        /// <summary>
        /// Rejects a null profile or a run id that LauncherWire.RunId refuses. The pipe name is
        /// fresh for each instance, and synthetic profiles ignore any chosen value.
        /// </summary>
        internal OrdinaryOwnedGuard(OrdinaryProfile fixedProfile, string freshRun, string chosen = null)
        {
            if (fixedProfile == null || !LauncherWire.RunId(freshRun)) { throw new ArgumentException("fixed-ordinary-profile"); }
            profile = fixedProfile;
            run = freshRun;
            pipeName = "eid-player-" + Guid.NewGuid().ToString("N");
            confirmedChoice = profile.SyntheticOnly ? null : OrdinaryChoice.Normalize(chosen);
        }

        /// <summary>
        /// Runs the worker as a background thread, so it does not keep the process alive at exit.
        /// If the thread cannot be started, the guard finishes at once with package-unavailable and
        /// no child, which OriginalExited then reports as exited.
        /// </summary>
        internal void Begin()
        {
            try
            {
                Thread worker = new Thread(Work);
                worker.IsBackground = true;
                worker.Name = "Map assistant session control";
                worker.Start();
            }
            catch
            {
                error = "package-unavailable";
                workerDone = true;
            }
        }

        /// <summary>
        /// Caches a positive answer. Without a published handle, it counts as exited only when the
        /// worker finished without creating a child, so a guard that failed in preparation can
        /// still be released. With a handle, a zero-timeout wait returning 0 means exited and 258
        /// means still running; any other result throws.
        /// </summary>
        internal bool OriginalExited()
        {
            if (observedExit)
            {
                return true;
            }
            // CompareExchange with equal values is used as an atomic read of the handle the worker
            // publishes.
            IntPtr observed = Interlocked.CompareExchange(ref process, IntPtr.Zero, IntPtr.Zero);
            if (observed == IntPtr.Zero)
            {
                return workerDone && !createdGuard;
            }
            uint wait = OrdinaryNative.WaitForSingleObject(observed, 0);
            // WAIT_OBJECT_0
            if (wait == 0u)
            {
                // A successful wait is only observation. The handle remains
                // open until the worker, pipe and pins are all released.
                observedExit = true;
                return true;
            }
            // WAIT_TIMEOUT
            if (wait != OrdinaryNative.Timeout)
            {
                throw new OrdinaryFailure("control-unavailable");
            }
            return false;
        }

        internal bool OriginalAlive { get { return createdGuard && !OriginalExited(); } }

        /// <summary>
        /// Empties the incoming slot. The worker polls for a new line only while this slot is
        /// empty, so each line is handed over exactly once.
        /// </summary>
        internal string TakeIncoming()
        {
            lock (slots)
            {
                string line = incoming;
                incoming = null;
                return line;
            }
        }

        /// <summary>
        /// Accepts one printable ASCII line of at most 255 characters, which with the added newline
        /// fits Send's 256-byte limit. Only one line may wait at a time, and nothing is accepted
        /// after an emergency stop; both cases throw instead of overwriting.
        /// </summary>
        internal void Queue(string line)
        {
            if (line == null || line.Length > LauncherWire.MaximumCommandBytes)
            {
                throw new OrdinaryFailure("control-unavailable");
            }
            foreach (char item in line)
            {
                if (item < 0x20 || item > 0x7e)
                {
                    throw new OrdinaryFailure("control-unavailable");
                }
            }
            lock (slots)
            {
                if (stopRequested || outgoing != null)
                {
                    throw new OrdinaryFailure("control-unavailable");
                }
                outgoing = line;
            }
        }

        /// <summary>
        /// Setting stopRequested first makes the worker's next CheckPreparation or CheckLife throw
        /// OperationCanceledException. Clearing outgoing keeps a queued line from being sent. The
        /// child is then terminated on the calling thread, and a termination failure propagates to
        /// the caller.
        /// </summary>
        internal void RequestEmergency()
        {
            stopRequested = true;
            lock (slots)
            {
                outgoing = null;
            }
            TerminateOwned();
        }

        /// <summary>
        /// Does nothing before a child exists or once it has exited. If TerminateProcess fails but
        /// a recheck shows the child has exited anyway, that counts as done; otherwise it throws.
        /// </summary>
        private void TerminateOwned()
        {
            IntPtr observed = Interlocked.CompareExchange(ref process, IntPtr.Zero, IntPtr.Zero);
            if (observed == IntPtr.Zero || observedExit)
            {
                return;
            }
            if (OrdinaryNative.WaitForSingleObject(observed, 0) == 0u)
            {
                return;
            }
            bool terminated = OrdinaryNative.TerminateProcess(observed, 125u);
            if (!terminated
                && OrdinaryNative.WaitForSingleObject(observed, 0) != 0u)
            {
                throw new OrdinaryFailure("control-unavailable");
            }
        }

        /// <summary>
        /// Cancellation is checked before the deadline, so a stop request wins over a timeout
        /// during preparation.
        /// </summary>
        private void CheckPreparation()
        {
            if (stopRequested)
            {
                throw new OperationCanceledException();
            }
            if (preparation.ElapsedMilliseconds >= 5000L)
            {
                throw new OrdinaryFailure("package-unavailable");
            }
        }

        /// <summary>
        /// After creation, the limit is profile.HardLimitMs measured by life. Exceeding it fails
        /// with session-time-ended, which Work keeps as the failure code if LauncherWire.Error
        /// accepts it.
        /// </summary>
        private void CheckLife()
        {
            if (stopRequested)
            {
                throw new OperationCanceledException();
            }
            if (life.ElapsedMilliseconds >= profile.HardLimitMs)
            {
                throw new OrdinaryFailure("session-time-ended");
            }
        }

        /// <summary>
        /// Verifies the package files, creates the listening pipe, starts the child suspended and
        /// accepts exactly one connection from it. Passing CheckPreparation as a callback lets long
        /// file work stop on cancellation or on the preparation deadline.
        /// </summary>
        private void Prepare()
        {
            if (profile.SyntheticOnly)
            {
                string sandbox;
                // A synthetic profile cannot start without a current sandbox desktop name.
                if (!SandboxDesktop.TryCurrent(out sandbox))
                {
                    throw new OrdinaryFailure("package-unavailable");
                }
                SandboxName = sandbox;
            }
            root = OrdinaryFiles.Root();
            string guard = Path.Combine(root, "RasterGuard.exe");
            // The pins stay open as streams until TryRelease. The guard executable is checked
            // against profile.GuardSha, then with OrdinaryFiles.Pe.
            guardPin = OrdinaryFiles.Pin(guard, profile.GuardSha, CheckPreparation);
            OrdinaryFiles.Pe(guardPin, CheckPreparation);
            manifestPin = OrdinaryFiles.Pin(Path.Combine(root, "package-manifest.json"), profile.PackageSha, CheckPreparation);
            if (!profile.SyntheticOnly)
            {
                settingsPin = OrdinaryFiles.PinConfirmedChoice(root, confirmedChoice, CheckPreparation);
            }
            // Each run id gets its own directory under runs, and it must not exist yet, so a run
            // id that was already used fails here.
            string runRoot = Path.Combine(root, "runs", run);
            OrdinaryFiles.NoReparse(runRoot);
            if (Directory.Exists(runRoot) || File.Exists(runRoot))
            {
                throw new OrdinaryFailure("package-unavailable");
            }
            CheckPreparation();

            // The pipe allows a single instance with 512-byte buffers. The connection wait begins
            // before the child is created, so the server end exists when the child tries to
            // connect.
            pipe = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                512,
                512);
            IAsyncResult connection = pipe.BeginWaitForConnection(null, null);
            string scenario = profile.SyntheticOnly
                ? "--synthetic --scenario session-normal"
                : "--ordinary-confirmed-self-only --scenario session-catacomb";
            // The guard path is quoted. The child receives the run id, the pipe name and the
            // launcher's own process id.
            string commandLine = "\"" + guard + "\" " + scenario
                + " --run-id " + run + " --launcher-pipe " + pipeName
                + " --launcher-pid " + OrdinaryNative.GetCurrentProcessId().ToString(CultureInfo.InvariantCulture);
            var startInfo = new OrdinaryNative.Startup();
            startInfo.Size = (uint)Marshal.SizeOf(typeof(OrdinaryNative.Startup));
            // Flag 0x1 (STARTF_USESHOWWINDOW) makes ShowWindow take effect, and 0 is SW_HIDE.
            startInfo.Flags = 0x00000001;
            startInfo.ShowWindow = 0;
            CheckPreparation();
            // The child inherits no handles (the false argument), and its working directory is the
            // package root.
            OrdinaryNative.Created created;
            // CREATE_SUSPENDED | CREATE_NO_WINDOW
            if (!OrdinaryNative.CreateProcess(
                guard,
                new StringBuilder(commandLine),
                IntPtr.Zero,
                IntPtr.Zero,
                false,
                OrdinaryNative.Suspended | OrdinaryNative.NoWindow,
                IntPtr.Zero,
                root,
                ref startInfo,
                out created))
            {
                throw new OrdinaryFailure("package-unavailable");
            }
            // createdGuard becomes true before the handle is published. From here on,
            // OriginalExited depends on the handle rather than on workerDone.
            thread = created.Thread;
            pid = created.ProcessId;
            createdGuard = true;

            // Publish the exact created owner immediately. Any later failure
            // discovered through either handle emergency-stops this process.
            Interlocked.Exchange(ref process, created.Process);
            // life starts before the resume, so both the hard limit and AbsoluteRemainingMs
            // include the time the child spends suspended.
            life.Start();
            CheckPreparation();
            // ResumeThread returns the previous suspend count. A result of 1 means the thread was
            // suspended once by creation and now runs; any other value, including failure, throws.
            if (OrdinaryNative.ResumeThread(thread) != 1)
            {
                throw new OrdinaryFailure("control-unavailable");
            }

            // The child gets 1,000 ms to connect, checked every 5 ms. If the child exits first,
            // the wait also ends in failure.
            Stopwatch acceptance = Stopwatch.StartNew();
            while (!connection.IsCompleted)
            {
                CheckLife();
                if (OriginalExited() || acceptance.ElapsedMilliseconds >= 1000L)
                {
                    throw new OrdinaryFailure("control-unavailable");
                }
                Thread.Sleep(5);
            }
            pipe.EndWaitForConnection(connection);
            CheckLife();
            // The connected client's process id must equal the created child's pid, and the child
            // must still be running, before peerVerified is set.
            uint peer;
            if (!OrdinaryNative.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out peer)
                || peer != pid
                || OriginalExited())
            {
                throw new OrdinaryFailure("control-unavailable");
            }
            peerVerified = true;
        }

        /// <summary>
        /// Returns one complete line without its newline, or null when no full line is ready yet or
        /// the pipe has closed (connectionClosed is set in that case). At most 1,024 bytes are
        /// consumed per call. For example, with 700 bytes waiting it reads 512; if no newline is
        /// among them, it loops, peeks again and reads the remaining 188.
        /// </summary>
        private string PollLine()
        {
            int byteBudget = 1024;
            while (byteBudget > 0)
            {
                CheckLife();
                if (bufferAt == bufferEnd)
                {
                    // Non-blocking peek never turns an absent game line into a
                    // synchronous read that would bypass cancellation checks.
                    uint available;
                    if (!OrdinaryNative.PeekNamedPipe(
                        pipe.SafePipeHandle.DangerousGetHandle(),
                        IntPtr.Zero,
                        0,
                        IntPtr.Zero,
                        out available,
                        IntPtr.Zero))
                    {
                        int peekError = Marshal.GetLastWin32Error();
                        // Broken pipe, no data, pipe not connected.
                        if (peekError == 109
                            || peekError == 232
                            || peekError == 233)
                        {
                            connectionClosed = true;
                            return null;
                        }
                        throw new OrdinaryFailure("control-unavailable");
                    }
                    // More than 4,096 waiting bytes is treated as a control failure instead of
                    // being read.
                    if (available > 4096u)
                    {
                        throw new OrdinaryFailure("control-unavailable");
                    }
                    if (available == 0)
                    {
                        return null;
                    }
                    bufferAt = 0;
                    // The requested count never exceeds what the peek reported, so the read is
                    // served from data already waiting.
                    bufferEnd = pipe.Read(buffer, 0, Math.Min(buffer.Length, Math.Min(byteBudget, (int)available)));
                    // Zero bytes read means the stream has ended.
                    if (bufferEnd == 0)
                    {
                        connectionClosed = true;
                        return null;
                    }
                }
                // Every byte other than the newline must be printable ASCII, so a carriage return
                // also fails. A line that reaches 512 characters without a newline fails as well.
                while (bufferAt < bufferEnd && byteBudget-- > 0)
                {
                    byte next = buffer[bufferAt++];
                    if (next == 10)
                    {
                        string line = partial.ToString();
                        partial.Length = 0;
                        return line;
                    }
                    if (next < 0x20 || next > 0x7e || partial.Length >= 512)
                    {
                        throw new OrdinaryFailure("control-unavailable");
                    }
                    partial.Append((char)next);
                }
            }
            return null;
        }

        /// <summary>
        /// The write starts asynchronously and has 100 ms to complete. The life limit is checked
        /// both before and after it, so a slow send near the deadline still ends the session.
        /// </summary>
        private void Send(string line)
        {
            CheckLife();
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
            if (bytes.Length > 256)
            {
                throw new OrdinaryFailure("control-unavailable");
            }
            IAsyncResult pending = pipe.BeginWrite(bytes, 0, bytes.Length, null, null);
            // Bounded sends avoid a blocked pipe write. The wait handle is left undisposed: under
            // Mono, disposing it makes a later write's wait fail now and then.
            if (!pending.AsyncWaitHandle.WaitOne(100))
            {
                throw new OrdinaryFailure("control-unavailable");
            }
            pipe.EndWrite(pending);
            CheckLife();
        }

        /// <summary>
        /// Runs the whole session on the worker thread. It prepares, then every 5 ms sends any
        /// queued line and reads one line while the incoming slot is empty, until the child exits;
        /// then it reads the exit code and receipt to build Result. Every failure path terminates a
        /// still-running child and sets Result, and workerDone is always set last.
        /// </summary>
        private void Work()
        {
            try
            {
                Prepare();
                while (!OriginalExited())
                {
                    CheckLife();
                    string command;
                    bool empty;
                    // Taking the outgoing line and checking the incoming slot under one lock means
                    // a Queue that arrives during this pass is sent on the next pass.
                    lock (slots)
                    {
                        command = outgoing;
                        outgoing = null;
                        empty = incoming == null;
                    }
                    if (command != null)
                    {
                        Send(command);
                    }
                    if (empty && !connectionClosed)
                    {
                        string observed = PollLine();
                        if (observed != null)
                        {
                            lock (slots)
                            {
                                // The slot must still be empty when the line is published; a
                                // filled slot is treated as a control failure rather than being
                                // overwritten.
                                if (incoming != null)
                                {
                                    throw new OrdinaryFailure("control-unavailable");
                                }
                                incoming = observed;
                            }
                        }
                    }
                    // Once the pipe has closed, the child has 500 ms of session time to exit. The
                    // loop keeps checking OriginalExited and fails if the child is still running
                    // after that.
                    if (connectionClosed)
                    {
                        if (closedAt < 0)
                        {
                            closedAt = life.ElapsedMilliseconds;
                        }
                        if (life.ElapsedMilliseconds - closedAt >= 500L)
                        {
                            throw new OrdinaryFailure("control-unavailable");
                        }
                    }
                    Thread.Sleep(5);
                }
                // After the wait has signaled, a failed query or an exit code still equal to 259
                // is treated as a control failure.
                if (!OrdinaryNative.GetExitCodeProcess(process, out exitCode)
                    || exitCode == 259u)
                {
                    throw new OrdinaryFailure("control-unavailable");
                }
                string value = null;
                // The receipt read has 500 ms and must also stay within the hard limit. Any
                // exception, including the callback's own, leaves value null, and Evaluate decides
                // the outcome from that value, the exit code and whether a stop was requested.
                Stopwatch finalRead = Stopwatch.StartNew();
                try
                {
                    value = OrdinaryFiles.ReadReceipt(root, run, () =>
                    {
                        if (finalRead.ElapsedMilliseconds >= 500L || life.ElapsedMilliseconds >= profile.HardLimitMs)
                        {
                            throw new OrdinaryFailure("control-unavailable");
                        }
                    });
                }
                catch { }
                result = OrdinaryReceipts.Evaluate(value, run, profile, true, exitCode, stopRequested);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    TerminateOwned();
                }
                catch
                {
                }
                // A cancellation ends as Interrupted with no error code. Termination errors are
                // swallowed here so that Result is always set.
                result = new OrdinaryResult(FinalKind.Interrupted, null, profile.SyntheticOnly);
            }
            catch (OrdinaryFailure problem)
            {
                // A failure code passes through only if LauncherWire.Error accepts it; anything
                // else is reported as control-unavailable.
                error = LauncherWire.Error(problem.Code) ? problem.Code : "control-unavailable";
                try
                {
                    TerminateOwned();
                }
                catch
                {
                }
                result = new OrdinaryResult(FinalKind.Failed, error, profile.SyntheticOnly);
            }
            catch
            {
                error = "control-unavailable";
                try
                {
                    TerminateOwned();
                }
                catch
                {
                }
                result = new OrdinaryResult(FinalKind.Failed, error, profile.SyntheticOnly);
            }
            finally
            {
                workerDone = true;
            }
        }

        /// <summary>
        /// Returns false, releasing nothing, until the worker is done and the child's exit has been
        /// observed, so callers retry. Each resource is nulled or zeroed as soon as it is released,
        /// so after a failed CloseHandle the next call resumes with what is left and never closes a
        /// handle twice. Once everything is released it returns true, and on every later call.
        /// </summary>
        internal bool TryRelease()
        {
            if (disposed)
            {
                return true;
            }
            if (!workerDone || !OriginalExited())
            {
                return false;
            }
            // Pipe, both primary handles and all pins must be released
            // before the lifecycle retires.
            if (pipe != null)
            {
                pipe.Dispose();
                pipe = null;
            }
            if (thread != IntPtr.Zero)
            {
                if (!OrdinaryNative.CloseHandle(thread))
                {
                    return false;
                }
                thread = IntPtr.Zero;
            }
            if (process != IntPtr.Zero)
            {
                if (!OrdinaryNative.CloseHandle(process))
                {
                    return false;
                }
                process = IntPtr.Zero;
            }
            if (settingsPin != null)
            {
                settingsPin.Dispose();
                settingsPin = null;
            }
            if (manifestPin != null)
            {
                manifestPin.Dispose();
                manifestPin = null;
            }
            if (guardPin != null)
            {
                guardPin.Dispose();
                guardPin = null;
            }
            disposed = true;
            return true;
        }
    }

    /// <summary>
    /// Stages of an OrdinaryPolicy session. A Pending stage means a command was sent and the status
    /// that acknowledges it has not arrived yet.
    /// </summary>
    internal enum SessionStage
    {
        Idle,
        Preparing,
        AwaitingPose,
        Running,
        PausePending,
        Paused,
        ResumePending,
        StopPending,
        Stopping,
        Cleanup,
        Ended
    }

    /// <summary>
    /// What the caller must do after a policy call: nothing, write SessionEffect.Line to the
    /// helper, or terminate the child.
    /// </summary>
    internal enum EffectKind
    {
        None,
        Send,
        TerminateOwned
    }

    /// <summary>
    /// Line is set only for Send effects.
    /// </summary>
    internal sealed class SessionEffect
    {
        internal readonly EffectKind Kind;
        internal readonly string Line;

        internal SessionEffect(EffectKind kind, string line = null)
        {
            Kind = kind;
            Line = line;
        }

        internal static SessionEffect None()
        {
            return new SessionEffect(EffectKind.None);
        }
    }

    /// <summary>
    /// Decision logic for one session at a time. It holds no handles and does no I/O, so each
    /// method returns a SessionEffect the caller must apply. Every monotonic time passed in must be
    /// finite, non-negative and never less than the previous one, or InvalidOperationException is
    /// thrown.
    /// </summary>
    internal sealed class OrdinaryPolicy
    {
        internal SessionStage Stage { get; private set; }
        internal FinalKind Final { get; private set; }
        internal bool ProfileAvailable { get; private set; }
        internal bool SourceChosen { get; private set; }
        internal bool Consent { get; private set; }
        internal bool HasOwnedOperation { get; private set; }
        internal bool CloseRequested { get; private set; }
        internal bool EmergencyRequested { get; private set; }
        internal bool HelloAccepted { get; private set; }
        internal bool BeginIssued { get; private set; }
        /// <summary>
        /// True while a sent session or view command awaits its acknowledgement; only one command
        /// may be outstanding.
        /// </summary>
        internal bool Pending { get { return pendingAction != null; } }
        internal bool PendingView { get; private set; }
        internal string ConfirmedRouteAction { get; private set; }
        internal string ErrorCode { get; private set; }
        internal string RunId { get; private set; }
        internal int RemainingMs { get; private set; }

        /// <summary>
        /// Choices and starting are locked while a session is owned or a close has been requested.
        /// Starting also needs an available profile, a chosen source and consent.
        /// </summary>
        internal bool CanChoose { get { return !HasOwnedOperation && !CloseRequested; } }
        internal bool CanStart { get { return CanChoose && ProfileAvailable && SourceChosen && Consent; } }
        internal bool CanStop { get { return HasOwnedOperation; } }
        /// <summary>
        /// Pause and view are allowed only while running or awaiting pose, with nothing outstanding
        /// and no emergency.
        /// </summary>
        internal bool CanPause { get { return HasOwnedOperation && !Pending && !EmergencyRequested && (Stage == SessionStage.Running || Stage == SessionStage.AwaitingPose); } }
        internal bool CanResume { get { return HasOwnedOperation && !Pending && !EmergencyRequested && Stage == SessionStage.Paused; } }
        internal bool CanView { get { return HasOwnedOperation && !Pending && !EmergencyRequested && (Stage == SessionStage.Running || Stage == SessionStage.AwaitingPose); } }
        /// <summary>
        /// True once a close has been requested and the owned operation has ended.
        /// </summary>
        internal bool CanCloseNow { get { return CloseRequested && !HasOwnedOperation; } }

        private string manifestSha;
        /// <summary>
        /// Sequences start at -1, so the first session or view command gets 0 and the first status
        /// may carry any event sequence from 0 up. Session and view commands are numbered
        /// separately.
        /// </summary>
        private long sessionSequence = -1L;
        private long viewSequence = -1L;
        private long eventSequence = -1L;
        private string pendingAction;
        private long pendingSequence = -1L;
        /// <summary>
        /// Monotonic times, with -1.0 meaning unset.
        /// </summary>
        private double pendingStarted = -1.0;
        private double lastMonotonic = -1.0;
        private double lastViewAt = -1.0;
        private double cleanupStarted = -1.0;
        /// <summary>
        /// Counts every command produced in the session; Send faults once it reaches 72,000.
        /// </summary>
        private int issued;

        internal OrdinaryPolicy(bool profileAvailable = false)
        {
            ProfileAvailable = profileAvailable;
            Stage = SessionStage.Idle;
            RemainingMs = LauncherWire.OrdinaryLimitMs;
            ConfirmedRouteAction = "route-auto";
        }

        /// <summary>
        /// Unlike SetConsent, this also clears the previous error and final outcome.
        /// </summary>
        internal void SetSourceChosen(bool value)
        {
            if (!CanChoose) { throw new InvalidOperationException("session-active"); }
            SourceChosen = value;
            ErrorCode = null;
            Final = FinalKind.None;
        }

        internal void SetConsent(bool value)
        {
            if (!CanChoose) { throw new InvalidOperationException("session-active"); }
            Consent = value;
        }

        /// <summary>
        /// A null code leaves any existing error in place.
        /// </summary>
        internal void RecordFinalError(string code)
        {
            if (code != null)
            {
                ErrorCode = LauncherWire.Error(code) ? code : "control-unavailable";
            }
        }

        /// <summary>
        /// Returns false when a start is not allowed, but throws on a malformed run id or digest.
        /// It resets all per-session counters, times and flags, so nothing carries over from an
        /// earlier run.
        /// </summary>
        internal bool Start(string run, string frozenManifestSha)
        {
            if (!CanStart)
            {
                return false;
            }
            if (!LauncherWire.RunId(run) || !LauncherWire.Sha(frozenManifestSha))
            {
                throw new ArgumentException("invalid-session-identity");
            }
            RunId = run;
            manifestSha = frozenManifestSha;
            HasOwnedOperation = true;
            Stage = SessionStage.Preparing;
            Final = FinalKind.None;
            HelloAccepted = BeginIssued = EmergencyRequested = false;
            ErrorCode = null;
            RemainingMs = LauncherWire.OrdinaryLimitMs;
            ConfirmedRouteAction = "route-auto";
            sessionSequence = viewSequence = eventSequence = -1L;
            lastMonotonic = lastViewAt = cleanupStarted = -1.0;
            issued = 0;
            ClearPending();
            return true;
        }

        /// <summary>
        /// Accepted once, only while Preparing, and only when the caller passes that the peer is
        /// the created child and still alive. A violation, or a hello that LauncherWire rejects for
        /// this run and manifest digest, becomes a fault. BeginIssued is set here, before the
        /// caller writes the returned begin line.
        /// </summary>
        internal SessionEffect AcceptHello(string line, bool exactCreatedGuardPeer, bool originalGuardStillAlive)
        {
            if (!HasOwnedOperation || Stage != SessionStage.Preparing || HelloAccepted
                || !exactCreatedGuardPeer
                || !originalGuardStillAlive)
            {
                return Fault("control-unavailable");
            }
            try { LauncherWire.AcceptHello(line, RunId, manifestSha); }
            catch { return Fault("control-unavailable"); }
            HelloAccepted = true;
            BeginIssued = true;
            return new SessionEffect(EffectKind.Send, LauncherWire.Begin(RunId));
        }

        private void ClearPending()
        {
            pendingAction = null;
            pendingSequence = -1L;
            pendingStarted = -1.0;
            PendingView = false;
        }

        /// <summary>
        /// Equal times are allowed. A time that goes backwards throws instead of faulting.
        /// </summary>
        private void Clock(double monotonic)
        {
            if (!LauncherWire.Finite(monotonic) || monotonic < 0.0 || monotonic < lastMonotonic)
            {
                throw new InvalidOperationException("invalid-control-time");
            }
            lastMonotonic = monotonic;
        }

        /// <summary>
        /// Builds one command and records it as the single pending command. A view less than 100.0
        /// after the previous one is dropped silently, with no fault and nothing pending. For
        /// example, with viewSequence at 3 a view gets 4, while the next pause still gets
        /// sessionSequence + 1.
        /// </summary>
        private SessionEffect Send(string action, bool view, double density, double unixMs, double monotonic)
        {
            Clock(monotonic);
            if (Pending || !HasOwnedOperation || !BeginIssued || issued >= 72000)
            {
                return Fault("control-unavailable");
            }
            if (view && lastViewAt >= 0.0 && monotonic - lastViewAt < 100.0)
            {
                return SessionEffect.None();
            }
            string line;
            long sequence = view ? viewSequence + 1L : sessionSequence + 1L;
            try { line = LauncherWire.Command(RunId, sequence, action, unixMs, view, density); }
            catch { return Fault("control-unavailable"); }
            if (view)
            {
                viewSequence = sequence;
                lastViewAt = monotonic;
            }
            else
            {
                sessionSequence = sequence;
            }
            ++issued;
            pendingSequence = sequence;
            pendingStarted = monotonic;
            pendingAction = action;
            PendingView = view;
            return new SessionEffect(EffectKind.Send, line);
        }

        /// <summary>
        /// Stage moves to PausePending only when a line was actually produced; a fault sets Cleanup
        /// instead.
        /// </summary>
        internal SessionEffect Pause(double unixMs, double monotonic)
        {
            if (!CanPause)
            {
                return SessionEffect.None();
            }
            SessionEffect effect = Send("pause", false, 0.0, unixMs, monotonic);
            if (effect.Kind == EffectKind.Send)
            {
                Stage = SessionStage.PausePending;
            }
            return effect;
        }

        internal SessionEffect Resume(double unixMs, double monotonic)
        {
            if (!CanResume)
            {
                return SessionEffect.None();
            }
            SessionEffect effect = Send("resume", false, 0.0, unixMs, monotonic);
            if (effect.Kind == EffectKind.Send)
            {
                Stage = SessionStage.ResumePending;
            }
            return effect;
        }

        /// <summary>
        /// Unknown actions, and follow-zoom with a density that LauncherWire.Zoom refuses, are
        /// ignored without a fault.
        /// </summary>
        internal SessionEffect View(string action, double density, double unixMs, double monotonic)
        {
            if (!CanView)
            {
                return SessionEffect.None();
            }
            if (action != "overview" && action != "restore-follow" &&
                action != "follow-zoom" && !LauncherWire.IsRouteAction(action)
                && !LauncherWire.IsLanguageAction(action))
            {
                return SessionEffect.None();
            }
            if (action == "follow-zoom" && !LauncherWire.Zoom(density))
            {
                return SessionEffect.None();
            }
            return Send(action, true, density, unixMs, monotonic);
        }

        /// <summary>
        /// A graceful stop is sent only when nothing is outstanding, begin has been issued, and no
        /// emergency or stopping is under way. Otherwise it escalates to terminating the child; for
        /// example, pressing stop while a pause is unacknowledged returns TerminateOwned.
        /// </summary>
        internal SessionEffect Stop(double unixMs, double monotonic)
        {
            if (!HasOwnedOperation)
            {
                return SessionEffect.None();
            }
            if (Pending || !BeginIssued || EmergencyRequested || Stage == SessionStage.Stopping || Stage == SessionStage.Cleanup)
            {
                return EmergencyStop();
            }
            SessionEffect effect = Send("stop", false, 0.0, unixMs, monotonic);
            if (effect.Kind == EffectKind.Send)
            {
                Stage = SessionStage.StopPending;
            }
            return effect;
        }

        /// <summary>
        /// CloseRequested stays set, which locks choices, and CanCloseNow becomes true once the
        /// session ends.
        /// </summary>
        internal SessionEffect RequestClose(double unixMs, double monotonic)
        {
            CloseRequested = true;
            return Stop(unixMs, monotonic);
        }

        /// <summary>
        /// Drops any pending command and moves to Cleanup. EmergencyRequested later forces the
        /// final outcome to Interrupted.
        /// </summary>
        private SessionEffect EmergencyStop()
        {
            if (!HasOwnedOperation)
            {
                return SessionEffect.None();
            }
            EmergencyRequested = true;
            Stage = SessionStage.Cleanup;
            ClearPending();
            return new SessionEffect(EffectKind.TerminateOwned);
        }

        /// <summary>
        /// A code that LauncherWire.Error does not accept is stored as control-unavailable.
        /// </summary>
        internal SessionEffect Fault(string safeError)
        {
            ErrorCode = LauncherWire.Error(safeError) ? safeError : "control-unavailable";
            return EmergencyStop();
        }

        /// <summary>
        /// Faults when a command has been outstanding for 500 or more, or when 1,000 or more have
        /// passed since a stopping status started cleanup. For example, a pause sent at 2,000 with
        /// no acknowledgement faults on a tick at 2,500.
        /// </summary>
        internal SessionEffect Tick(double monotonic)
        {
            Clock(monotonic);
            if (HasOwnedOperation && Pending && monotonic - pendingStarted >= 500.0)
            {
                return Fault("control-unavailable");
            }
            if (HasOwnedOperation && cleanupStarted >= 0.0 && monotonic - cleanupStarted >= 1000.0)
            {
                return Fault("control-unavailable");
            }
            return SessionEffect.None();
        }

        /// <summary>
        /// Event sequences must strictly increase and the remaining time may never grow. For
        /// example, after status 7 with 60,000 remaining, a second status 7 or a status 8 with
        /// 61,000 both fault.
        /// </summary>
        internal SessionEffect AcceptStatus(string line, double? receivedMonotonic = null)
        {
            if (!HasOwnedOperation || !BeginIssued || EmergencyRequested)
            {
                return Fault("control-unavailable");
            }
            // Running Tick first lets a command that has already timed out fault before the line
            // is judged.
            if (receivedMonotonic != null && Tick(receivedMonotonic.Value).Kind == EffectKind.TerminateOwned)
            {
                return new SessionEffect(EffectKind.TerminateOwned);
            }
            PlayerStatus status;
            try { status = LauncherWire.ParseStatus(line, RunId); }
            catch { return Fault("control-unavailable"); }
            if (status.EventSequence <= eventSequence || status.RemainingMs > RemainingMs)
            {
                return Fault("control-unavailable");
            }

            bool validState;
            // Replies to pause, resume or stop need that exact command pending with a matching
            // acknowledged sequence. Stopped and failed may also arrive unprompted with -1, and
            // any other state value passes this check.
            switch (status.State)
            {
                case "preparing":
                case "prepared":
                    validState = Stage == SessionStage.Preparing && !Pending;
                    break;
                case "running":
                    validState = (Stage == SessionStage.Preparing || Stage == SessionStage.AwaitingPose || Stage == SessionStage.Running) && !Pending;
                    break;
                case "pause-pending":
                case "paused":
                    validState = Pending && !PendingView && pendingAction == "pause" && pendingSequence == status.AcknowledgedSequence;
                    break;
                case "resume-pending":
                case "running-awaiting-pose":
                    validState = Pending && !PendingView && pendingAction == "resume" && pendingSequence == status.AcknowledgedSequence;
                    break;
                case "stop-pending":
                case "stopping":
                    validState = Pending && !PendingView && pendingAction == "stop" && pendingSequence == status.AcknowledgedSequence;
                    break;
                case "stopped":
                    validState = status.AcknowledgedSequence == -1L || (Pending && !PendingView && pendingAction == "stop" && pendingSequence == status.AcknowledgedSequence);
                    break;
                case "failed":
                    validState = status.AcknowledgedSequence == -1L || (Pending && !PendingView && pendingSequence == status.AcknowledgedSequence);
                    break;
                default:
                    validState = true;
                    break;
            }
            if (!validState)
            {
                return Fault("control-unavailable");
            }
            // Stopping needs a receive time, because it starts the cleanup timer that Tick
            // enforces.
            if (status.State == "stopping")
            {
                if (receivedMonotonic == null)
                {
                    return Fault("control-unavailable");
                }
                Clock(receivedMonotonic.Value);
                cleanupStarted = receivedMonotonic.Value;
            }

            // From here the status is accepted, and an error code it carries replaces the stored
            // one.
            eventSequence = status.EventSequence;
            RemainingMs = status.RemainingMs;
            if (status.ErrorCode != null)
            {
                ErrorCode = status.ErrorCode;
            }
            // Pending stages keep the command outstanding, while settled and final states clear
            // it. Preparing, prepared and unlisted states leave Stage as it is.
            switch (status.State)
            {
                case "running":
                    Stage = SessionStage.Running;
                    break;
                case "pause-pending":
                    Stage = SessionStage.PausePending;
                    break;
                case "paused":
                    Stage = SessionStage.Paused;
                    ClearPending();
                    break;
                case "resume-pending":
                    Stage = SessionStage.ResumePending;
                    break;
                case "running-awaiting-pose":
                    Stage = SessionStage.AwaitingPose;
                    ClearPending();
                    break;
                case "stop-pending":
                    Stage = SessionStage.StopPending;
                    break;
                case "stopping":
                    Stage = SessionStage.Stopping;
                    ClearPending();
                    break;
                case "stopped":
                case "failed":
                    Stage = SessionStage.Cleanup;
                    ClearPending();
                    break;
            }
            return SessionEffect.None();
        }

        /// <summary>
        /// Needs a pending view whose sequence matches the ack, and the remaining time must not
        /// grow. Only an applied route action updates ConfirmedRouteAction.
        /// </summary>
        internal SessionEffect AcceptViewAck(string line, double? receivedMonotonic = null)
        {
            if (!HasOwnedOperation || !BeginIssued || !Pending || !PendingView || EmergencyRequested)
            {
                return Fault("control-unavailable");
            }
            if (receivedMonotonic != null && Tick(receivedMonotonic.Value).Kind == EffectKind.TerminateOwned)
            {
                return new SessionEffect(EffectKind.TerminateOwned);
            }
            PlayerViewAck ack;
            try { ack = LauncherWire.ParseViewAck(line, RunId); }
            catch { return Fault("control-unavailable"); }
            if (ack.Sequence != pendingSequence || ack.RemainingMs > RemainingMs)
            {
                return Fault("control-unavailable");
            }
            if (ack.Applied && LauncherWire.IsRouteAction(pendingAction))
            {
                ConfirmedRouteAction = pendingAction;
            }
            RemainingMs = ack.RemainingMs;
            ClearPending();
            return SessionEffect.None();
        }

        /// <summary>
        /// Ends the owned session only after the worker has finished, the child's exit is confirmed
        /// if one was created, and a final outcome has been decided. An emergency during the
        /// session always yields Interrupted. Consent is reset, so the next start needs it again.
        /// </summary>
        internal bool ConfirmOwnerFinished(bool preparationWorkerFinished, bool guardWasCreated, bool originalGuardExitConfirmed, FinalKind validatedFinal)
        {
            if (!HasOwnedOperation || !preparationWorkerFinished || (guardWasCreated && !originalGuardExitConfirmed))
            {
                return false;
            }
            if (validatedFinal == FinalKind.None)
            {
                return false;
            }
            Final = EmergencyRequested ? FinalKind.Interrupted : validatedFinal;
            HasOwnedOperation = false;
            Consent = false;
            Stage = SessionStage.Ended;
            ClearPending();
            return true;
        }
    }

    /// <summary>
    /// Returns a new profile built from fixed hex digest strings and a false flag, so every call
    /// gives the same pins.
    /// </summary>
    internal static class OrdinaryProductionPins
    {
        internal static OrdinaryProfile Profile()
        {
            return new OrdinaryProfile(
                "12D90C436F587D1D38B4C6641CA4A21000EBF34E2B64165CB947026E77566E5F",
                "CF8D8D1C0C43CDEBCF490C994010DC67ED2E27AB81079D74850D94F33997F63B",
                "F9631EC8B59DF48101A4F1EE0A9F2F86A9BB32AFB7B45AB452DA6504EB1C226B",
                "54B237764165313DF5520D45E62598BF28AB10A9868C481713C9A8F4BFA7072A",
                "758AC99771D4977054C0CB6D14209F0FEC8B103ADDD9C6DC8576DA4F18F969D0",
                "6EC483B6EA9F032A065473AAFE5A6BEE67F67B04BFBACB0B28DA024C95514E9A",
                false);
        }
    }
}
