/*
 * Runs a host that checks its arguments, pins its assets and height index, connects to the
 * launcher's pipe and confirms the launcher's process id, then starts the raster child on a new
 * frame pipe and confirms the child's process id and READY line. It hands the launcher a duplicate
 * of the child's process handle, passes the session grant through to the child, and waits for both
 * acknowledgements. A SessionExecutor then drives the session: a factory builds the source, each
 * observation becomes a frame sent to the child, and player commands are read one at a time from
 * the launcher pipe between steps. Window state changes go to the child as numbered messages, each
 * of which must be acknowledged. Whatever the outcome, cleanup stops the child and writes
 * host.json with counters and exit details.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text.RegularExpressions;
using Expedition.PlayerWire;
using Expedition.Raster.Context;
using Expedition.Raster.PortableProfile;
using ExpeditionMap.Portable;
using ExpeditionMapHost;
using ExpeditionResourceGuard;

namespace Expedition.Raster.SessionProfile
{
    internal static class SessionPairHost
    {
        /// <summary>
        /// Access right requested when opening the launcher process, so that the child's handle can
        /// be duplicated into it.
        /// </summary>
        private const uint ProcessDupHandle = 0x40;
        private const uint DuplicateSameAccess = 2;

        /// <summary>
        /// Turns one shared deadline into the time still left, so every startup wait draws on the
        /// same budget; for example, 7500 minus 7200 elapsed gives 300 ms, and at 7500 or later it
        /// throws.
        /// </summary>
        private static int Remaining(Stopwatch life, int deadline)
        {
            int remaining = deadline - (int)life.ElapsedMilliseconds;
            if (remaining <= 0) throw new GuardFailure("ordinary-readiness-timeout");
            return remaining;
        }

        /// <summary>
        /// Waits for exactly one line, polling every 5 ms and calling check before each poll and
        /// once more at the end; it fails on timeout, on a closed pipe, or when one poll delivers
        /// two lines.
        /// </summary>
        private static string WaitOne(
            PipeStream pipe,
            GuardSupport.BoundedLines reader,
            int milliseconds,
            Action check)
        {
            string result = null;
            Stopwatch life = Stopwatch.StartNew();
            while (result == null)
            {
                check();
                if (life.ElapsedMilliseconds >= milliseconds)
                    throw new GuardFailure("ordinary-ack-timeout");
                reader.Poll(pipe, delegate(string line)
                {
                    if (result != null)
                        throw new GuardFailure("ordinary-ack-backlog");
                    result = line;
                });
                // A closed pipe fails the wait even when this same poll has just delivered a line.
                if (reader.Closed)
                    throw new GuardFailure("ordinary-ack-eof");
                if (result == null)
                    System.Threading.Thread.Sleep(5);
            }
            // Runs the check again, so a line that arrives as the child exits or the grant lapses
            // is not accepted.
            check();
            return result;
        }

        /// <summary>
        /// Arguments are the scenario, the guard pipe name, the launcher process id and the report
        /// argument. Bad arguments return 2, a completed session returns 0, and any other outcome
        /// returns 1.
        /// </summary>
        private static int Main(string[] args)
        {
            uint launcherProcessId;
            // The guard pipe name must be exactly eid-guard- followed by 32 lowercase hex digits;
            // \A and \z anchor the whole string.
            if (args.Length != 4 ||
                !SessionScenario.Allowed(args[0]) ||
                !Regex.IsMatch(args[1], @"\Aeid-guard-[a-f0-9]{32}\z") ||
                !uint.TryParse(args[2], out launcherProcessId)) return 2;
            // Of the scenarios that SessionScenario allows, only session-catacomb runs; any other
            // returns 2 before anything is opened.
            bool live = args[0] == "session-catacomb";
            if (!live) return 2;
            Stopwatch life = Stopwatch.StartNew();
            NativeJob.ProcessInfo child = new NativeJob.ProcessInfo();
            NamedPipeClientStream guard = null;
            NamedPipeServerStream frames = null;
            LayerCatalog assets = null;
            ContextProducer context = null;
            FileStream rasterFile = null;
            SessionGrant grant = null;
            SessionExecutor executor = null;
            string reportFolder = null;
            string result = "not-started";
            string error = null;
            int code = 1;
            int sends = 0, windowControls = 0, viewCommands = 0, viewApplied = 0, viewUnavailable = 0, constructors = 0;
            bool endSent = false, deliberateKill = false, grantReady = false;
            bool childExited = false;
            uint childCode = NativeJob.StillActive;
            string sandboxDesktopName = null;
            bool sandboxDesktopVerified = false;
            bool completed = false;
            // Stays -1 until the first control packet arrives, and is echoed in every SESSIONACK
            // line.
            long lastControl = -1;
            string requestedAction = null;
            int stateSequence = 0;
            double? grantGrantedAt = null, sourceAt = null;
            GuardSupport.BoundedLines guardLines = new GuardSupport.BoundedLines();
            GuardSupport.BoundedLines childLines = new GuardSupport.BoundedLines();
            PlayerCommandGate playerCommands = new PlayerCommandGate();
            SessionControlTrace playerTrace = new SessionControlTrace();
            // Used before the grant exists: it enforces the 7500 ms startup budget, and once the
            // child has started it fails if the child has already exited.
            Action readiness = delegate
            {
                Remaining(life, 7500);
                if (child.Process != IntPtr.Zero && NativeJob.Exited(child.Process))
                    throw new GuardFailure("ordinary-child-before-ready");
            };
            // Used after the grant: it needs grantReady and a grant that passes CheckCurrent, and
            // it fails once the child handle is gone or the child has exited.
            Action check = delegate
            {
                if (!grantReady || grant == null)
                    throw new GuardFailure("ordinary-not-granted");
                grant.CheckCurrent();
                if (!live && life.ElapsedMilliseconds >= 8000)
                    throw new GuardFailure("ordinary-fake-host-deadline");
                if (child.Process == IntPtr.Zero || NativeJob.Exited(child.Process))
                    throw new GuardFailure("own-child-ended");
            };
            try
            {
                // The report folder is resolved first so that the finally block can write
                // host.json even after an early failure.
                reportFolder = PairPipe.Folder(args[3]);
                NativeJob.FixtureMustBeGuarded();
                assets = LayerCatalog.Open(AppDomain.CurrentDomain.BaseDirectory);
                FileStream indexFile = ContextAssetLocks.PinIndex(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "height-index.bin"), readiness);
                Expedition.Raster.Context.HeightIndex index;
                // The index file is disposed right after loading, whether or not the load
                // succeeds.
                try { index = Expedition.Raster.Context.HeightIndex.Load(indexFile); } finally { if (indexFile != null) indexFile.Dispose(); }
                // The first seven index layers must match the catalogue keys in the same order,
                // which matches displayGroupCount 7 in the report.
                for (int layer = 0; layer < 7; layer += 1)
                {
                    if (index.Layers[layer] != assets.Keys[layer])
                        throw new GuardFailure("index-catalogue-order");
                }
                context = new ContextProducer(index, assets.Identity(),
                    "6EC483B6EA9F032A065473AAFE5A6BEE67F67B04BFBACB0B28DA024C95514E9A");
                guard = new NamedPipeClientStream(".", args[1], PipeDirection.InOut,
                    PipeOptions.Asynchronous);
                guard.Connect(Remaining(life, 7500));
                uint actual;
                // Only a guard pipe whose server process id equals the launcher id from the
                // arguments is accepted.
                NativeJob.Require(NativeJob.GetNamedPipeServerProcessId(guard.SafePipeHandle.DangerousGetHandle(),
                    out actual), "ordinary-guard-pid");
                if (actual != launcherProcessId) throw new GuardFailure("ordinary-guard-mismatch");
                string rasterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "RasterOverlay.exe");
                // The child executable is pinned against its expected hash before launch and stays
                // open until the finally block.
                rasterFile = GuardSupport.Pin(rasterPath,
                    "54B237764165313DF5520D45E62598BF28AB10A9868C481713C9A8F4BFA7072A");
                string frameName = "eid-raster-" + Guid.NewGuid().ToString("N");
                // A single-instance byte pipe with a random name; the connection wait starts
                // before the launch so the child can connect as soon as it runs.
                frames = new NamedPipeServerStream(frameName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
                IAsyncResult frameConnection = frames.BeginWaitForConnection(null, null);
                readiness();
                // The child's command line is the scenario, the frame pipe name, this process's id
                // and the report argument.
                child = NativeJob.Start(rasterPath,
                    args[0] + " " + frameName + " " + NativeJob.GetCurrentProcessId().ToString(CultureInfo.InvariantCulture) +
                    " " + args[3], 0);
                // BORN is reported to the launcher right after the start, before the child has
                // been checked.
                GuardSupport.Send(guard, "BORN " + child.ProcessId.ToString(CultureInfo.InvariantCulture));
                // The thread handle is closed and zeroed so that cleanup does not close it a
                // second time.
                NativeJob.CloseHandle(child.Thread);
                child.Thread = IntPtr.Zero;
                using (System.Threading.WaitHandle waiting = frameConnection.AsyncWaitHandle)
                {
                    if (!waiting.WaitOne(Remaining(life, 7500)))
                        throw new GuardFailure("ordinary-child-connect-timeout");
                    frames.EndWaitForConnection(frameConnection);
                }
                // The pipe client must be the process just started; any other peer fails the run.
                NativeJob.Require(NativeJob.GetNamedPipeClientProcessId(
                    frames.SafePipeHandle.DangerousGetHandle(), out actual), "ordinary-child-pid");
                if (actual != child.ProcessId) throw new GuardFailure("ordinary-child-peer-mismatch");
                // The child's first line must be READY followed by the shared hash, exactly.
                if (WaitOne(frames, childLines, Remaining(life, 7500), readiness) !=
                    "READY 6EC483B6EA9F032A065473AAFE5A6BEE67F67B04BFBACB0B28DA024C95514E9A")
                    throw new GuardFailure("ordinary-child-ready");
                // Opens the launcher and duplicates the child's process handle into it with the
                // same access. The launcher's handle is closed whether or not duplication
                // succeeds, and the duplicate's numeric value, valid only inside the launcher, is
                // sent in HELLO.
                IntPtr ownGuard = NativeJob.OpenProcess(ProcessDupHandle, false, launcherProcessId);
                IntPtr duplicate = IntPtr.Zero;
                NativeJob.Require(ownGuard != IntPtr.Zero, "open-own-guard");
                try
                {
                    NativeJob.Require(NativeJob.DuplicateHandle(NativeJob.GetCurrentProcess(),
                        child.Process, ownGuard, out duplicate, 0, false,
                        DuplicateSameAccess), "duplicate-owned-child");
                }
                finally { NativeJob.CloseHandle(ownGuard); }
                GuardSupport.Send(guard, "HELLO " + child.ProcessId.ToString(CultureInfo.InvariantCulture) + " " +
                    duplicate.ToInt64().ToString(CultureInfo.InvariantCulture) +
                    " 6EC483B6EA9F032A065473AAFE5A6BEE67F67B04BFBACB0B28DA024C95514E9A");
                SessionGrantReceiver receiver = new SessionGrantReceiver();
                // The grant is parsed from the launcher's next line, using the stopwatch frequency
                // and timestamp function as its clock.
                grant = receiver.Receive(WaitOne(guard, guardLines,
                    Remaining(life, 7500), readiness), Stopwatch.Frequency, Stopwatch.GetTimestamp, true, true);
                // The grant passes to the child, which must answer GRANTED; only then is
                // grantReady set and the launcher told, and check fails until grantReady is set.
                GuardSupport.Send(frames, grant.ReadyMessage());
                if (WaitOne(frames, childLines, Remaining(life, 7500), readiness) != "GRANTED")
                    throw new GuardFailure("ordinary-child-grant-ack");
                grantReady = true;
                grantGrantedAt = life.Elapsed.TotalMilliseconds;
                GuardSupport.Send(guard, "GRANTED");
                check();
                // Source settings are read only after both acknowledgements, with check guarding
                // the read.
                SourceSelection selected = live ? ProfilePaths.ReadSourceSettingsAfterAck(
                    AppDomain.CurrentDomain.BaseDirectory, check) : null;
                Gate gate = new Gate(new RealClock(), grant);
                // Child liveness also needs grantReady, so it reports false once cleanup clears
                // that flag; the exit-code delegate returns null while the child runs.
                gate.Child = new ChildGate(delegate
                {
                    return grantReady && child.Process != IntPtr.Zero && !NativeJob.Exited(child.Process);
                }, delegate
                {
                    if (child.Process == IntPtr.Zero || !NativeJob.Exited(child.Process)) return null;
                    return (int)NativeJob.ExitCode(child.Process);
                });
                // Executor callback for window states: pause and resume are relayed to the child,
                // and paused, resumed and requested stops are acknowledged to the launcher.
                Action<string> window = delegate(string state)
                {
                    if (state == "pause-requested" || state == "resumed-awaiting-current-pose")
                    {
                        string action = state == "pause-requested" ? "pause" : "resume";
                        // Pause suspends the context producer and resume resumes it, both before
                        // the child is told.
                        if (action == "pause") context.Suspend();
                        else context.Resume();
                        // The number is taken and then increased, so the first state message
                        // carries 0 and the next carries 1.
                        int sequence = stateSequence;
                        stateSequence += 1;
                        PairPipe.SendJson(frames, SessionRenderControl.Write(
                            sequence, action, gate.Clock.UnixMs, grant.ElapsedMilliseconds()), 100);
                        // The child must answer STATEACK with the same number and action within
                        // 300 ms.
                        if (WaitOne(frames, childLines, 300, check) != "STATEACK " +
                            sequence.ToString(CultureInfo.InvariantCulture) + " " + action)
                            throw new GuardFailure("ordinary-window-state-ack");
                        windowControls += 1;
                        // Resume is acknowledged to the launcher as soon as the child confirms it;
                        // pause is acknowledged only when the executor later reports paused.
                        if (action == "resume")
                        {
                            GuardSupport.Send(guard, "SESSIONACK " +
                                lastControl.ToString(CultureInfo.InvariantCulture) + " resumed");
                        }
                    }
                    else if (state == "paused")
                    {
                        // Paused is never acknowledged while a source read is still in flight.
                        if (executor.ActualReadInFlight)
                            throw new GuardFailure("pause-ack-before-source-return");
                        GuardSupport.Send(guard, "SESSIONACK " +
                            lastControl.ToString(CultureInfo.InvariantCulture) + " paused");
                    }
                    else if (state == "stopped")
                    {
                        context.Suspend();
                        // Stopped is acknowledged only when the launcher asked for stop;
                        // requestedAction is cleared at shutdown so a normal end sends no
                        // acknowledgement.
                        if (requestedAction == "stop")
                        {
                            GuardSupport.Send(guard, "SESSIONACK " +
                                lastControl.ToString(CultureInfo.InvariantCulture) + " stopped");
                        }
                    }
                };
                // Source factory: checks first, reports FACTORY before construction and CONSTRUCT
                // after it, records when it ran and counts constructions.
                Func<ISource> factory = delegate
                {
                    check();
                    GuardSupport.Send(guard, "FACTORY");
                    sourceAt = life.Elapsed.TotalMilliseconds;
                    ISource source;
                    if (live)
                    {
                        source = new LiveSource(new Options {
                            Mode = "live", Confirmation = true,
                            GameDirectory = selected.GameDirectory,
                            Manifest = selected.Manifest });
                    }
                    else source = new SessionSyntheticSource(gate);
                    constructors += 1;
                    GuardSupport.Send(guard, "CONSTRUCT");
                    return source;
                };
                // Per observation: builds a package with the catalogue identity and the fixed
                // hash, renders it with Engine.Frame, stamps it through the context producer with
                // host time and sends it; check runs after the send, also when the send failed.
                Action<Observation, int> send = delegate(Observation observation, int sequence)
                {
                    MapPackage empty = new MapPackage();
                    empty.Map = assets.Identity();
                    empty.Sha256 = "6EC483B6EA9F032A065473AAFE5A6BEE67F67B04BFBACB0B28DA024C95514E9A";
                    string portable = Engine.Frame(observation, empty,
                        live ? "live" : "replay", sequence, gate);
                    try { PairPipe.SendJson(frames, context.Frame(portable, gate.Clock.UnixMs)); }
                    finally { check(); }
                    sends += 1;
                };
                executor = new SessionExecutor(grant, gate, factory, window, send);
                // Each returned read is reported to the launcher as READ with its count.
                executor.ReadReturned = delegate(int count)
                {
                    GuardSupport.Send(guard, "READ " +
                        count.ToString(CultureInfo.InvariantCulture));
                };
                // The executor starts before ATTACH is sent, so the launcher hears ATTACH only
                // once the executor is running.
                executor.Start(true, true);
                GuardSupport.Send(guard, "ATTACH");
                // Reads at most one launcher line per poll; a second line in the same poll fails
                // the session.
                Action poll = delegate
                {
                    int count = 0;
                    guardLines.Poll(guard, delegate(string line)
                    {
                        if (++count > 1) throw new GuardFailure("ordinary-control-slot-overflow");
                        // Parsed ahead of the gate so the trace holds the command even when Accept
                        // rejects it; a rejection is recorded and then rethrown.
                        PlayerCommand queued = LauncherWire.ParseCommand(line, args[3]);
                        double hostUnix = gate.Clock.UnixMs;
                        // Monotonic seconds from ticks; for example, 30,000,000 ticks at
                        // 10,000,000 Hz gives 3.0.
                        double hostMonotonic = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
                        playerTrace.Before(queued, hostUnix, hostMonotonic);
                        PlayerCommand command;
                        try
                        {
                            command = playerCommands.Accept(line, args[3], hostUnix, hostMonotonic, true);
                            playerTrace.Accepted(command, hostMonotonic);
                        }
                        catch (LauncherWireError) { playerTrace.Rejected(); throw; }
                        // A view command is forwarded only while the executor is running and
                        // counted as applied or unavailable. Its result goes back to the launcher
                        // either way, and it never reaches control handling.
                        if (command.IsView)
                        {
                            viewCommands += 1;
                            bool view = false;
                            if (executor.Status == SessionStatus.Running)
                            {
                                PairPipe.SendJson(frames, SessionViewPacket.Write(command, "6EC483B6EA9F032A065473AAFE5A6BEE67F67B04BFBACB0B28DA024C95514E9A"), 100);
                                view = SessionViewPacket.AcceptResult(WaitOne(frames, childLines,
                                    300, check), command.Sequence);
                            }
                            if (view) viewApplied += 1; else viewUnavailable += 1;
                            GuardSupport.Send(guard, SessionViewPacket.Result(command.Sequence, view));
                            return;
                        }
                        // Any other line is parsed again as a control packet; its number and
                        // action are stored for later acknowledgements before the executor applies
                        // it.
                        SessionControlPacket packet = SessionControlPacket.Parse(line, args[3]);
                        lastControl = packet.Sequence;
                        requestedAction = packet.Action;
                        executor.ApplyControl(packet, gate.Clock.UnixMs, true);
                    });
                    if (guardLines.Closed) throw new GuardFailure("ordinary-control-disconnected");
                };
                // Runs while the executor has not stopped and more than two seconds of grant
                // remain, meaning DeadlineTicks minus the ticks from CheckCurrent exceeds twice
                // Frequency; at 10 MHz that is 20,000,000 ticks.
                while (executor.Status != SessionStatus.Stopped &&
                    (live || executor.Reads < 24) &&
                    grant.DeadlineTicks - grant.CheckCurrent() > grant.Frequency * 2)
                {
                    // Each turn is one Step followed by polling for a tenth of a second;
                    // (Frequency+9)/10 rounds up, so 10,000,001 gives 1,000,001 ticks.
                    long turn = Stopwatch.GetTimestamp();
                    executor.Step(poll);
                    while (executor.Status != SessionStatus.Stopped &&
                        Stopwatch.GetTimestamp() - turn < (Stopwatch.Frequency + 9) / 10)
                    {
                        check();
                        poll();
                        if (executor.Status == SessionStatus.Stopped) break;
                        System.Threading.Thread.Sleep(5);
                    }
                }
                // Cleared before disposal so a stop raised during shutdown is not acknowledged as
                // a player stop.
                requestedAction = null;
                executor.Dispose(); completed = true;
                // After the end message the child must exit within 500 ms, shown by the wait
                // returning 0.
                PairPipe.SendJson(frames, "{\"protocol\":1,\"type\":\"end\",\"reason\":\"bounded-session-complete\"}");
                if (NativeJob.WaitForSingleObject(child.Process, 500) != 0)
                    throw new GuardFailure("ordinary-child-end-timeout");
                childExited = true;
                childCode = NativeJob.ExitCode(child.Process);
                // DONE carries the child's exit code and the returned reads, and endSent stops any
                // later failure notice.
                GuardSupport.Send(guard, "DONE " + childCode.ToString(CultureInfo.InvariantCulture) +
                    " " + executor.ReturnedReads.ToString(CultureInfo.InvariantCulture));
                endSent = true;
                if (childCode != 0) throw new GuardFailure("ordinary-child-failed");
                result = "completed"; code = 0;
            }
            catch (Exception failure)
            {
                // The stop reason is the code from GuardFailure or SessionStopped, otherwise a
                // generic one. A failure notice is sent only after the grant and before DONE, and
                // errors while sending it are ignored.
                error = PlayerErrors.From(failure);
                result = failure is GuardFailure ? ((GuardFailure)failure).Code :
                    failure is SessionStopped ? ((SessionStopped)failure).Code : "ordinary-host-failed";
                if (grantReady && !endSent && guard != null)
                {
                    try { GuardSupport.Send(guard, FailureNotice.Message(error)); }
                    catch { }
                }
            }
            finally
            {
                // Clearing grantReady first makes check fail and child liveness read false for the
                // rest of cleanup.
                grantReady = false;
                requestedAction = null;
                if (executor != null)
                {
                    // The executor may be disposed a second time here; if that throws, the exit
                    // code becomes 1.
                    try { executor.Dispose(); completed = true; } catch { code = 1; }
                }
                if (frames != null)
                {
                    try { frames.Dispose(); } catch { }
                }
                if (child.Process != IntPtr.Zero)
                {
                    try
                    {
                        // A child still running is terminated and marked as force-stopped, then
                        // given 250 ms to confirm its exit before its code is read.
                        if (!NativeJob.Exited(child.Process))
                        {
                            deliberateKill = true;
                            NativeJob.TerminateProcess(child.Process, 125);
                        }
                        childExited = NativeJob.WaitForSingleObject(child.Process, 250) == 0;
                        childCode = NativeJob.ExitCode(child.Process);
                    }
                    catch { code = 1; }
                    // The process handle is closed even when termination or the exit-code read
                    // failed.
                    NativeJob.CloseHandle(child.Process);
                }
                if (child.Thread != IntPtr.Zero) NativeJob.CloseHandle(child.Thread);
                if (guard != null) guard.Dispose();
                if (rasterFile != null) rasterFile.Dispose();
                if (assets != null) assets.Dispose();
                if (reportFolder != null)
                {
                    try
                    {
                        // The report is written on every path once the folder is known; if writing
                        // it fails, code becomes 1.
                        PairPipe.Report(reportFolder, "host.json", new {
                            schema = "eid.ordinary-raster-host.v1",
                            sandboxDesktopName = sandboxDesktopName,
                            sandboxDesktopVerified = sandboxDesktopVerified,
                            scenario = args[0], mode = live ? "live" : "replay",
                            manifestSha256 = "6EC483B6EA9F032A065473AAFE5A6BEE67F67B04BFBACB0B28DA024C95514E9A",
                            runtimeSha256 = "758AC99771D4977054C0CB6D14209F0FEC8B103ADDD9C6DC8576DA4F18F969D0",
                            catalogueSha256 = "6EC483B6EA9F032A065473AAFE5A6BEE67F67B04BFBACB0B28DA024C95514E9A",
                            childSha256 = "54B237764165313DF5520D45E62598BF28AB10A9868C481713C9A8F4BFA7072A",
                            grantAckMs = grantGrantedAt, factoryMs = sourceAt,
                            factories = executor == null ? 0 : executor.Factories,
                            constructors = constructors,
                            attaches = executor == null ? 0 : executor.Attaches,
                            reads = executor == null ? 0 : executor.Reads,
                            returnedReads = executor == null ? 0 : executor.ReturnedReads,
                            discardedReads = executor == null ? 0 : executor.DiscardedReads,
                            sends = sends, windowControls = windowControls,
                            viewCommands = viewCommands, playerControlDiagnostic = playerTrace.Snapshot(),
                            viewApplied = viewApplied, viewUnavailable = viewUnavailable,
                            actualReadInFlight = executor != null && executor.ActualReadInFlight,
                            sourceDisposed = completed,
                            childExitConfirmed = childExited, childExitCode = childCode,
                            childForcedStop = deliberateKill, stopReason = result,
                            playerErrorCode = error, exitCode = code,
                            elapsedMs = life.Elapsed.TotalMilliseconds,
                            ordinaryFixedLimitMs = SessionGrant.LimitMilliseconds, gameAccess = live,
                            automaticLayerSelection = true, displayGroupCount = 7,
                            inputHooksRegistered = false
                        });
                    }
                    catch { code = 1; }
                }
            }
            return code;
        }

        /// <summary>
        /// Adapts the two closures to IChild: exit is confirmed once the code delegate returns a
        /// value, forced stop is always false, and Send throws because frames go over the pipe.
        /// </summary>
        private sealed class ChildGate : IChild
        {
            private readonly Func<bool> alive;
            private readonly Func<int?> code;
            internal ChildGate(Func<bool> a, Func<int?> c) { alive = a; code = c; }
            public bool Alive { get { return alive(); } }
            public bool ExitConfirmed { get { return code() != null; } }
            public int? ExitCode { get { return code(); } }
            public bool ForcedStop { get { return false; } }
            public void Send(string json, Gate gate) { throw new NotSupportedException(); }
            public void Dispose() { }
        }
    }
}
