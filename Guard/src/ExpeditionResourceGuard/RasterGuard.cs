/*
 * The resource guard's start and session loop. The launcher starts it in the package folder with
 * the ordinary profile's arguments. It greets the launcher on the launcher's pipe at once, makes
 * the run folder, pins the host, the map window, the runtime and the catalogue, makes a job with
 * the fixed limits and starts the host suspended inside it. It serves the host's pipe to the host
 * alone, answers the host's HELLO with the session grant, and from then on turns the host's lines
 * into STATUS2 and VIEWACK2 for the launcher and passes the launcher's commands on to the host as
 * they are. A failure notice from the host, a job limit or a broken peer ends the session as
 * failed. At the end it confirms the host's and map window's exits and the empty job, writes
 * runs/RUN/guard.json and sends the final status.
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
using Expedition.Raster;
using Expedition.Raster.PortableProfile;
using Expedition.Raster.SessionProfile;

namespace ExpeditionResourceGuard {
    internal static class RasterGuard {
        /// <summary>
        /// Only the ordinary profile starts; bad arguments return 2, a clean session 0 and any
        /// other outcome 1.
        /// </summary>
        private static int Main(string[] args) {
            uint launcherPid;
            if (args.Length != 9 || args[0] != "--ordinary-confirmed-self-only" || args[1] != "--scenario" || !SessionScenario.Allowed(args[2]) ||
                args[3] != "--run-id" || !LauncherWire.RunId(args[4]) || args[5] != "--launcher-pipe" || !LauncherWire.PipeName(args[6]) ||
                args[7] != "--launcher-pid" || !uint.TryParse(args[8], NumberStyles.None, CultureInfo.InvariantCulture, out launcherPid) || launcherPid == 0)
                return 2;
            using (GuardSession session = new GuardSession(args[2], args[4]))
                return session.Run(AppDomain.CurrentDomain.BaseDirectory, args[6], launcherPid);
        }
    }

    /// <summary>
    /// One session: the launcher's channel, the job and its completion port, the host and its
    /// pipe, and what the host's lines reported, which the report gives back at the end.
    /// </summary>
    internal sealed class GuardSession : IDisposable {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        private readonly string scenario, run;
        private readonly SessionGrant grant = SessionGrant.CreateForUserStart(true, Stopwatch.Frequency, Stopwatch.GetTimestamp);
        private readonly Stopwatch life = Stopwatch.StartNew();
        private readonly GuardSupport.BoundedLines hostLines = new GuardSupport.BoundedLines();
        private readonly List<FileStream> pins = new List<FileStream>();
        private readonly List<string> cleanupErrors = new List<string>();
        private SessionLauncherChannel launcher;
        internal PipeStream HostPipe;
        internal NativeJob.ProcessInfo Started;
        internal IntPtr Job;
        private IntPtr port, child;
        private uint childPid;
        private bool assigned, sameJob, granted, done, notice, limitHit, awaitingPose, poseSeen;
        private int factories, constructors, attaches, reads;
        private long doneReads = -1, pendingSequence = -1;
        private string failure, held, pendingAction;

        internal GuardSession(string scenario, string run) { this.scenario = scenario; this.run = run; }

        internal int Run(string ownFolder, string launcherPipe, uint launcherPid) {
            string folder = null, reason = null;
            try {
                string root = ProfilePaths.PackageRoot(ownFolder);
                Connect(root, launcherPipe, launcherPid);
                folder = Path.Combine(root, "runs", run);
                GuardSupport.NoReparseAncestors(folder);
                Directory.CreateDirectory(folder);
                string hostPath = Path.Combine(root, "RasterHost.exe");
                // A part missing or changed since the build leaves the package unusable.
                try {
                    Pin(hostPath, FrozenPins.HostSha256);
                    Pin(Path.Combine(root, "RasterOverlay.exe"), FrozenPins.ChildSha256);
                    Pin(Path.Combine(root, "TileRuntime.dll"), RasterPins.RuntimeSha);
                    Pin(Path.Combine(root, "catalogue.json"), RasterPins.ManifestSha);
                } catch (Exception) { throw new GuardFailure("package-unavailable"); }
                MakeJob();
                // The pipe exists and waits before the host starts, so the host can connect as
                // soon as it runs; only the host's own process may be its client.
                string name = "eid-guard-" + Guid.NewGuid().ToString("N");
                NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
                HostPipe = server;
                IAsyncResult connection = server.BeginWaitForConnection(null, null);
                Launch(hostPath, scenario + " " + name + " " + NativeJob.GetCurrentProcessId().ToString(C) + " " + run);
                while (!connection.IsCompleted) {
                    Step();
                    if (NativeJob.Exited(Started.Process) || life.ElapsedMilliseconds >= 10000) throw new GuardFailure("host-connect");
                    Thread.Sleep(5);
                }
                server.EndWaitForConnection(connection);
                uint peer;
                NativeJob.Require(NativeJob.GetNamedPipeClientProcessId(server.SafePipeHandle.DangerousGetHandle(), out peer), "host-pipe-client");
                if (peer != Started.ProcessId) throw new GuardFailure("host-peer-mismatch");
                Serve();
            } catch (Exception problem) { reason = Code(problem); }
            return Finish(folder, reason);
        }

        /// <summary>
        /// The launcher allows a second to connect and another for BEGIN2, so this comes first.
        /// </summary>
        internal void Connect(string root, string launcherPipe, uint launcherPid) {
            launcher = new SessionLauncherChannel(run, grant, Check);
            launcher.Connect(root, launcherPipe, launcherPid);
        }

        private void Check() { grant.CheckCurrent(); }

        private void Pin(string path, string sha) { pins.Add(GuardSupport.Pin(path, sha)); }

        /// <summary>
        /// Makes the job with exactly the limits VerifyLimits confirms, read back from the job, and
        /// ties its messages to a completion port.
        /// </summary>
        internal void MakeJob() {
            Job = NativeJob.CreateJobObject(IntPtr.Zero, null);
            NativeJob.Require(Job != IntPtr.Zero, "create-job");
            NativeJob.ExtendedLimits limits = new NativeJob.ExtendedLimits();
            limits.Basic.Flags = NativeJob.Flags;
            limits.Basic.ActiveProcesses = 2;
            limits.ProcessMemoryLimit = new UIntPtr(NativeJob.ProcessLimit);
            limits.JobMemoryLimit = new UIntPtr(NativeJob.JobLimit);
            NativeJob.Require(NativeJob.SetInformationJobObject(Job, 9, ref limits, (uint)Marshal.SizeOf(typeof(NativeJob.ExtendedLimits))), "set-limits");
            NativeJob.VerifyLimits(NativeJob.Limits(Job));
            port = NativeJob.CreateIoCompletionPort(new IntPtr(-1), IntPtr.Zero, IntPtr.Zero, 1);
            NativeJob.Require(port != IntPtr.Zero, "create-port");
            NativeJob.CompletionAssociation association = new NativeJob.CompletionAssociation { Key = Job, Port = port };
            NativeJob.Require(NativeJob.SetInformationJobObject(Job, 7, ref association, (uint)Marshal.SizeOf(typeof(NativeJob.CompletionAssociation))), "set-port");
        }

        /// <summary>
        /// Starts the program suspended, puts it in the job and resumes it only once it is a member.
        /// </summary>
        internal void Launch(string exe, string arguments) {
            Started = NativeJob.Start(exe, arguments, NativeJob.Suspended);
            NativeJob.Require(NativeJob.AssignProcessToJobObject(Job, Started.Process), "assign-host");
            NativeJob.RequireMember(Started.Process, Job);
            assigned = true;
            NativeJob.Require(NativeJob.ResumeThread(Started.Thread) == 1, "resume-host");
        }

        /// <summary>
        /// One turn of the wait: the grant's clock, the job's messages and at most one launcher
        /// command.
        /// </summary>
        internal void Step() { Check(); Port(); launcher.Poll(Command); }

        /// <summary>
        /// Messages 3, 9 and 10 are the active-process, process-memory and job-memory limits; any
        /// of them ends the job and the session.
        /// </summary>
        private void Port() {
            uint message; IntPtr key, value;
            while (NativeJob.GetQueuedCompletionStatus(port, out message, out key, out value, 0))
                if (message == 3 || message == 9 || message == 10) limitHit = true;
            if (limitHit) { NativeJob.TerminateJobObject(Job, 1); throw new GuardFailure("resource-limit"); }
        }

        /// <summary>
        /// Runs until the host is done, fails or exits; lines still in the pipe when it exited are
        /// read before the end is judged.
        /// </summary>
        internal void Serve() {
            while (!done && failure == null && !hostLines.Closed && !NativeJob.Exited(Started.Process)) {
                Step();
                hostLines.Poll(HostPipe, Host);
                if (!granted && life.ElapsedMilliseconds >= 10000) throw new GuardFailure("host-start-timeout");
                Thread.Sleep(5);
            }
            for (int turn = 0; turn < 20 && !done && failure == null && !hostLines.Closed; turn++) { hostLines.Poll(HostPipe, Host); Thread.Sleep(5); }
            if (!done && failure == null) throw new GuardFailure("host-ended");
        }

        /// <summary>
        /// A launcher command waits for ATTACH, before which the host reads no commands; only one
        /// may be unanswered at a time. A stop before ATTACH is answered at once and ends the
        /// session, which has not begun, as user-stopped.
        /// </summary>
        internal void Command(PlayerCommand command, string line) {
            if (pendingAction != null) throw new GuardFailure("launcher-command-overlap");
            pendingAction = command.IsView ? "view" : command.Action;
            pendingSequence = command.Sequence;
            if (attaches > 0) GuardSupport.Send(HostPipe, line, 100);
            else if (command.Action == "stop") { launcher.Status("stopping", pendingSequence, null); throw new GuardFailure("user-stopped"); }
            else held = line;
        }

        private static uint Number(string text) {
            uint value = uint.Parse(text, NumberStyles.None, C);
            if (value == 0) throw new GuardFailure("host-line");
            return value;
        }

        internal void Host(string line) {
            string[] f = line.Split(' ');
            switch (f[0] + "/" + f.Length.ToString(C)) {
                case "BORN/2":
                    if (childPid != 0) break;
                    childPid = Number(f[1]);
                    return;
                case "HELLO/4":
                    // The map window's handle was duplicated into this process; the window must be
                    // the one BORN named, in the job, and the catalogue the pinned one.
                    if (childPid == 0 || child != IntPtr.Zero || Number(f[1]) != childPid || f[3] != RasterPins.ManifestSha) break;
                    child = new IntPtr(long.Parse(f[2], NumberStyles.None, C));
                    NativeJob.RequireMember(child, Job);
                    if (NativeJob.GetProcessId(child) != childPid) throw new GuardFailure("host-child-mismatch");
                    sameJob = true;
                    GuardSupport.Send(HostPipe, grant.ReadyMessage(), 100);
                    return;
                case "GRANTED/1":
                    if (!sameJob || granted) break;
                    granted = true;
                    return;
                case "FACTORY/1": if (!granted) break; factories++; return;
                case "CONSTRUCT/1": if (!granted) break; constructors++; return;
                case "ATTACH/1":
                    if (!granted) break;
                    attaches++; awaitingPose = true; poseSeen = false;
                    if (held != null) { GuardSupport.Send(HostPipe, held, 100); held = null; }
                    return;
                case "READ/2":
                    Number(f[1]);
                    reads++; poseSeen = true;
                    Running();
                    return;
                case "SESSIONACK/3": {
                    string state = f[2] == "paused" ? "paused" : f[2] == "resumed" ? "running-awaiting-pose" : f[2] == "stopped" ? "stopping" : null;
                    string action = f[2] == "paused" ? "pause" : f[2] == "resumed" ? "resume" : "stop";
                    if (state == null || pendingAction != action || f[1] != pendingSequence.ToString(C)) break;
                    pendingAction = null;
                    awaitingPose = action == "resume"; poseSeen = false;
                    launcher.Status(state, pendingSequence, null);
                    return;
                }
                case "VIEWRESULT2/3":
                    if (pendingAction != "view" || f[1] != pendingSequence.ToString(C) || (f[2] != "applied" && f[2] != "unavailable")) break;
                    pendingAction = null;
                    launcher.ViewAck(pendingSequence, f[2] == "applied");
                    Running();
                    return;
                case "DONE/3":
                    if (!granted || done) break;
                    uint.Parse(f[1], NumberStyles.None, C);
                    doneReads = long.Parse(f[2], NumberStyles.None, C);
                    done = true;
                    return;
                case "FAIL/2":
                    failure = FailureNotice.Accept(f, granted, done, failure);
                    notice = true;
                    return;
            }
            throw new GuardFailure("host-line");
        }

        /// <summary>
        /// After ATTACH or a resume, the first pose read tells the launcher the session runs, once
        /// no command is left unanswered.
        /// </summary>
        private void Running() {
            if (!awaitingPose || !poseSeen || pendingAction != null) return;
            awaitingPose = false;
            launcher.Status("running", -1, null);
        }

        private static string Code(Exception problem) {
            if (problem is GuardFailure) return ((GuardFailure)problem).Code;
            if (problem is SessionStopped) return ((SessionStopped)problem).Code;
            if (problem is ProfileFailure) return ((ProfileFailure)problem).Code;
            return problem is LauncherWireError ? problem.Message : "guard-failed";
        }

        private static bool Wait(IntPtr process, uint milliseconds) { return NativeJob.WaitForSingleObject(process, milliseconds) == 0; }

        /// <summary>
        /// A guard-side failure ends the job at once; after DONE or a failure notice the host ends
        /// itself and gets a second. Then the exits and the empty job are confirmed, the report is
        /// written and the final status sent.
        /// </summary>
        internal int Finish(string folder, string reason) {
            if (reason != null && Job != IntPtr.Zero) NativeJob.TerminateJobObject(Job, 1);
            bool hostExit = false, childExit = false, jobEmpty = false;
            uint hostCode = NativeJob.StillActive, childCode = NativeJob.StillActive, childWait = NativeJob.WaitTimeout;
            NativeJob.Accounting counts = new NativeJob.Accounting();
            NativeJob.ExtendedLimits limits = new NativeJob.ExtendedLimits();
            try {
                if (Started.Process != IntPtr.Zero) {
                    hostExit = Wait(Started.Process, 1000);
                    if (!hostExit) { cleanupErrors.Add("host-exit-timeout"); NativeJob.TerminateJobObject(Job, 1); hostExit = Wait(Started.Process, 500); }
                    hostCode = NativeJob.ExitCode(Started.Process);
                }
                if (child != IntPtr.Zero) {
                    childWait = NativeJob.WaitForSingleObject(child, 500);
                    if (childWait != 0) { cleanupErrors.Add("child-exit-timeout"); NativeJob.TerminateJobObject(Job, 1); childWait = NativeJob.WaitForSingleObject(child, 500); }
                    childExit = childWait == 0;
                    childCode = NativeJob.ExitCode(child);
                }
                if (Job != IntPtr.Zero) {
                    try { Port(); } catch (GuardFailure) { }
                    Stopwatch settle = Stopwatch.StartNew();
                    while ((counts = NativeJob.Counts(Job)).ActiveProcesses != 0 && settle.ElapsedMilliseconds < 500) Thread.Sleep(5);
                    jobEmpty = counts.ActiveProcesses == 0 && NativeJob.Members(Job).Length == 0;
                    limits = NativeJob.Limits(Job);
                }
            } catch (Exception problem) { cleanupErrors.Add(Code(problem)); }
            if (limitHit) reason = "resource-limit";
            bool clean = reason == null && failure == null && done && hostExit && hostCode == 0 && childExit && childCode == 0 && jobEmpty && cleanupErrors.Count == 0;
            string player = clean ? null : limitHit ? "resource-limit" : failure ?? (reason == "session-deadline" ? "session-time-ended" : reason) ?? "assistant-stopped";
            if (player != null && !LauncherWire.Error(player)) player = "assistant-stopped";
            if (folder != null) {
                try {
                    PairPipe.Report(folder, "guard.json", new {
                            schema = "expedition.resource-guard.report.v1", runId = run, mode = "ordinary-confirmed-self-only", scenario = scenario,
                            hostSha256 = FrozenPins.HostSha256, childSha256 = FrozenPins.ChildSha256, runtimeSha256 = RasterPins.RuntimeSha, manifestSha256 = RasterPins.ManifestSha, catalogueSha256 = RasterPins.ManifestSha,
                            launcherManifestSha256 = launcher == null ? null : launcher.PackageManifestSha, launcherChannelUsed = launcher != null,
                            launcherPeerVerified = launcher != null && launcher.PeerVerified, launcherBeginAccepted = launcher != null && launcher.BeginAccepted,
                            successfulCompletion = clean, stopReason = clean ? "completed" : reason ?? failure ?? "host-failed", playerErrorCode = player,
                            realGameAccess = true, liveSupported = true, ordinaryLiveEntrypointCompiledOut = false,
                            hostExitConfirmed = hostExit, hostExitCode = hostCode, childExitConfirmed = childExit, childExitCode = childCode, childFinalWaitResult = childWait,
                            jobEmptyConfirmed = jobEmpty, activeJobProcessesAtEnd = counts.ActiveProcesses, totalJobProcesses = counts.TotalProcesses,
                            jobLimitTerminations = counts.TerminatedProcesses, assignedBeforeResume = assigned, sameJobReadyAck = sameJob,
                            handleInheritance = false, breakawayAllowed = (limits.Basic.Flags & 0x800) != 0,
                            jobMemoryLimitBytes = limits.JobMemoryLimit.ToUInt64(), processMemoryLimitBytes = limits.ProcessMemoryLimit.ToUInt64(), activeProcessLimit = limits.Basic.ActiveProcesses,
                            peakJobCommitBytes = limits.PeakJobMemoryUsed.ToUInt64(), peakAnyProcessCommitBytes = limits.PeakProcessMemoryUsed.ToUInt64(),
                            hardWallDeadlineMs = (grant.DeadlineTicks - grant.StartedTicks) * 1000L / grant.Frequency, ordinaryGrantLimitMs = SessionGrant.LimitMilliseconds,
                            ordinaryGrantFrequency = grant.Frequency, ordinaryGrantStartedTicks = grant.StartedTicks, ordinaryGrantDeadlineTicks = grant.DeadlineTicks,
                            sourceFactoriesObserved = factories, sourceConstructorsObserved = constructors, sourceAttachesObserved = attaches,
                            sourceReadsObserved = reads, sourceDoneReads = doneReads, hostFailureNoticeReceived = notice,
                            cleanupErrors = cleanupErrors
                        });
                } catch { clean = false; }
            }
            if (launcher != null) launcher.TryFinal(clean, player, 100);
            return clean ? 0 : 1;
        }

        /// <summary>
        /// Closing the job also ends whatever is left in it.
        /// </summary>
        public void Dispose() {
            if (launcher != null) launcher.Dispose();
            if (HostPipe != null) HostPipe.Dispose();
            foreach (FileStream pin in pins) pin.Dispose();
            foreach (IntPtr handle in new[] { child, Started.Thread, Started.Process, port, Job })
                if (handle != IntPtr.Zero) NativeJob.CloseHandle(handle);
        }
    }
}
