/*
 * Tests of the resource guard: its start refusing what the launcher never sends, a session it
 * relays between a launcher and a host until the host's failure notice (both ends played by the
 * test over real pipes, the host's and map window's processes by short native programs in the
 * guard's job), a job limit, and the rules the guard rests on: SessionGrant, SessionLauncherChannel,
 * FailureNotice and ProfilePaths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Expedition.PlayerWire;
using Expedition.Raster;
using Expedition.Raster.PortableProfile;
using Expedition.Raster.SessionProfile;
using ExpeditionResourceGuard;
using Xunit;

/// <summary>
/// Each test plays the launcher, the host or both over real named pipes, with /bin/sleep and
/// /usr/bin/tail as child processes.
/// </summary>
public class GuardTests
{
    /// <summary>
    /// One end of a pipe played by the test, reading whole lines on its own thread once Read is
    /// called, and writing them.
    /// </summary>
    private sealed class Peer : IDisposable
    {
        internal readonly PipeStream Pipe;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        internal Peer(PipeStream pipe) { Pipe = pipe; }
        /// <summary>
        /// The loop ends when ReadLine returns null at end of stream, and an IOException from a
        /// broken pipe also ends it quietly; each received line is queued for Line.
        /// </summary>
        internal void Read() { StreamReader reader = new StreamReader(Pipe, Encoding.ASCII); Background(() => { try { for (string line; (line = reader.ReadLine()) != null; ) lines.Add(line); } catch (IOException) { } }); }
        /// <summary>
        /// Waits at most 3 s for the next queued line and fails the test with "no line" otherwise.
        /// </summary>
        internal string Line() { string line; Assert.True(lines.TryTake(out line, 3000), "no line"); return line; }
        /// <summary>
        /// Every message is one ASCII line ending in "\n", flushed at once so the reader on the
        /// other end sees it whole.
        /// </summary>
        internal void Send(string line) { byte[] bytes = Encoding.ASCII.GetBytes(line + "\n"); Pipe.Write(bytes, 0, bytes.Length); Pipe.Flush(); }
        public void Dispose() { Pipe.Dispose(); }
    }

    /// <summary>
    /// Runs work on a thread of its own, since the test host's pool threads come too late for the
    /// 100 ms the pipes' writes allow; the returned wait rethrows what the work threw.
    /// </summary>
    private static Action Background(Action work)
    {
        Exception failure = null;
        Thread thread = new Thread(() => { try { work(); } catch (Exception problem) { failure = problem; } }) { IsBackground = true };
        thread.Start();
        // The returned action waits up to 3 s for the thread and rethrows its exception on the
        // calling thread, so an assertion failed inside the work still fails the test.
        return () => { Assert.True(thread.Join(3000), "still running"); if (failure != null) throw failure; };
    }

    private static string NewName(string prefix) { return prefix + Guid.NewGuid().ToString("N"); }
    /// <summary>
    /// A single-instance byte-mode server opened with PipeOptions.Asynchronous, which the tests use
    /// through WaitForConnectionAsync.
    /// </summary>
    private static NamedPipeServerStream Server(string name) { return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous); }
    /// <summary>
    /// The test process itself owns every launcher pipe server, so passing its own pid as the
    /// launcher pid matches the server the guard finds.
    /// </summary>
    private static uint OwnPid { get { return (uint)Process.GetCurrentProcess().Id; } }

    /// <summary>
    /// A package folder holding only the manifest the channel hashes.
    /// </summary>
    private static string Package()
    {
        string folder = Path.Combine(Path.GetTempPath(), NewName("guard-"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "package-manifest.json"), "{\"files\":{}}");
        return folder;
    }

    /// <summary>
    /// Connects through the program's Connect while the test, as the launcher, checks HELLO2 and
    /// answers BEGIN2; returns the status that follows.
    /// </summary>
    private static PlayerStatus Greet(Peer launcher, string name, Action<string, string, uint> connect, string folder, string run)
    {
        // Waiting starts before Connect runs so the guard's client is accepted, and Connect runs
        // on its own thread because it blocks until BEGIN2 arrives.
        Task accepted = ((NamedPipeServerStream)launcher.Pipe).WaitForConnectionAsync();
        Action connecting = Background(() => connect(folder, name, OwnPid));
        Assert.True(accepted.Wait(3000));
        launcher.Read();
        byte[] manifest = File.ReadAllBytes(Path.Combine(folder, "package-manifest.json"));
        // The expected hash is the SHA-256 of the manifest bytes in uppercase hex without dashes,
        // as BitConverter.ToString with "-" removed yields.
        LauncherWire.AcceptHello(launcher.Line(), run, BitConverter.ToString(SHA256.Create().ComputeHash(manifest)).Replace("-", ""));
        launcher.Send(LauncherWire.Begin(run));
        // Joins the Connect thread after BEGIN2 is sent, so a failure inside Connect surfaces here
        // before the status is read.
        connecting();
        return LauncherWire.ParseStatus(launcher.Line(), run);
    }

    /// <summary>
    /// Puts the host's and the map window's processes (sleep stands in for both) in a new job of
    /// the session's and connects the test, as the host, to the session's host pipe.
    /// </summary>
    private static Peer Host(GuardSession session, out NativeJob.ProcessInfo child)
    {
        session.MakeJob();
        session.Launch("/bin/sleep", "30");
        child = NativeJob.Start("/bin/sleep", "30", NativeJob.Suspended);
        NativeJob.Require(NativeJob.AssignProcessToJobObject(session.Job, child.Process), "assign");
        NativeJob.ResumeThread(child.Thread);
        string name = NewName("eid-guard-");
        // The test owns both ends: it creates the server, connects to it as the host, and then
        // hands the server end to the session as HostPipe.
        NamedPipeServerStream server = Server(name);
        Task waiting = server.WaitForConnectionAsync();
        Peer host = new Peer(new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous));
        ((NamedPipeClientStream)host.Pipe).Connect(1000);
        Assert.True(waiting.Wait(1000));
        host.Read();
        session.HostPipe = server;
        return host;
    }

    /// <summary>
    /// BORN and HELLO as the host sends them, answered by a grant the host's side accepts.
    /// </summary>
    private static void Greeted(Peer host, NativeJob.ProcessInfo child)
    {
        host.Send("BORN " + child.ProcessId);
        // HELLO carries the child's pid, its process handle as a number and the raster manifest
        // hash; the child is in the job, so the guard answers with a grant.
        host.Send("HELLO " + child.ProcessId + " " + child.Process.ToInt64() + " " + RasterPins.ManifestSha);
        // FromReady parses the guard's reply on the host side and throws if the grant is not one
        // the host would accept.
        SessionGrant.FromReady(host.Line(), Stopwatch.Frequency, Stopwatch.GetTimestamp, true, true);
    }

    private static Dictionary<string, object> Report(string folder)
    {
        return (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(folder, "guard.json")));
    }

    /// <summary>
    /// Stamps each command with the current SessionClock time so the channel does not treat it as
    /// stale.
    /// </summary>
    private static string Command(string run, long sequence, string action) { return LauncherWire.Command(run, sequence, action, SessionClock.UnixNow()); }

    [Fact]
    public void StartRefusesWhatTheLauncherNeverSends()
    {
        MethodInfo main = typeof(RasterGuard).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        string pipe = NewName("eid-player-");
        // Each argument set differs from an accepted start in one way: the synthetic mode, the
        // scenario, an uppercase run id, a pipe named eid-guard- (Substring(11) strips the
        // "eid-player-" prefix) or a launcher pid of 0.
        foreach (string[] args in new[] {
            new[] { "--synthetic", "--scenario", "session-normal", "--run-id", "r1", "--launcher-pipe", pipe, "--launcher-pid", "5" },
            new[] { "--ordinary-confirmed-self-only", "--scenario", "session-other", "--run-id", "r1", "--launcher-pipe", pipe, "--launcher-pid", "5" },
            new[] { "--ordinary-confirmed-self-only", "--scenario", "session-catacomb", "--run-id", "R1", "--launcher-pipe", pipe, "--launcher-pid", "5" },
            new[] { "--ordinary-confirmed-self-only", "--scenario", "session-catacomb", "--run-id", "r1", "--launcher-pipe", "eid-guard-" + pipe.Substring(11), "--launcher-pid", "5" },
            new[] { "--ordinary-confirmed-self-only", "--scenario", "session-catacomb", "--run-id", "r1", "--launcher-pipe", pipe, "--launcher-pid", "0" } })
            Assert.Equal(2, main.Invoke(null, new object[] { args }));
    }

    [Fact]
    public void HostFailureNoticeEndsTheSessionAsFailedAndHostLinesKeepTheirOrder()
    {
        using (GuardSession other = new GuardSession("session-catacomb", "order-1"))
        {
            other.MakeJob();
            NativeJob.ProcessInfo outsider = NativeJob.Start("/bin/sleep", "30", 0);
            // GRANTED before any BORN or HELLO breaks the host's line order and is refused as
            // host-line.
            Assert.Equal("host-line", Assert.Throws<GuardFailure>(() => other.Host("GRANTED")).Code);
            // A failure notice before the session is ready is refused, as
            // FailureNoticeTakesOneKnownCodeBetweenReadyAndDone also checks.
            Assert.Throws<ProfileFailure>(() => other.Host("FAIL game-not-running"));
            other.Host("BORN " + outsider.ProcessId);
            // A map window outside the job is refused before any grant is sent.
            Assert.Equal("not-in-required-job", Assert.Throws<GuardFailure>(() => other.Host("HELLO " + outsider.ProcessId + " " + outsider.Process.ToInt64() + " " + RasterPins.ManifestSha)).Code);
            NativeJob.TerminateProcess(outsider.Process, 1);
        }
        string folder = Package(), run = "fail-1", name = NewName("eid-player-");
        using (Peer launcher = new Peer(Server(name)))
        using (GuardSession session = new GuardSession("session-catacomb", run))
        {
            Greet(launcher, name, session.Connect, folder, run);
            NativeJob.ProcessInfo child;
            using (Peer host = Host(session, out child))
            {
                Action serving = Background(session.Serve);
                Greeted(host, child);
                host.Send("GRANTED");
                host.Send("FAIL game-not-running");
                // Waits for Serve to return, which it must do once the FAIL line arrives.
                serving();
                NativeJob.TerminateProcess(child.Process, 125);
                NativeJob.TerminateProcess(session.Started.Process, 1);
                // The launched /bin/sleep was ended with exit code 1, which the report later shows
                // as hostExitCode, and Finish returns 1 because the session failed.
                Assert.Equal(1, session.Finish(folder, null));
            }
            PlayerStatus final = LauncherWire.ParseStatus(launcher.Line(), run);
            Assert.Equal("failed", final.State); Assert.Equal("game-not-running", final.ErrorCode);
            Dictionary<string, object> report = Report(folder);
            Assert.Equal("game-not-running", report["playerErrorCode"]);
            // A notice from the host is recorded alongside the confirmed host exit, yet the run
            // still does not count as a success.
            Assert.True((bool)report["hostFailureNoticeReceived"] && (bool)report["hostExitConfirmed"] && !(bool)report["successfulCompletion"]);
            Assert.Equal(1L, Convert.ToInt64(report["hostExitCode"]));
        }
    }

    [Fact]
    public void ProcessOverTheJobLimitIsEndedAndReportedAsResourceLimit()
    {
        string folder = Package(), run = "limit-1", name = NewName("eid-player-");
        using (Peer launcher = new Peer(Server(name)))
        using (GuardSession session = new GuardSession("session-catacomb", run))
        {
            Greet(launcher, name, session.Connect, folder, run);
            session.MakeJob();
            // tail keeps every byte of an endless line, so it grows until the job ends it.
            session.Launch("/usr/bin/tail", "/dev/zero");
            // Steps the session every 5 ms for up to 10 s; Assert.Throws fails if the limit has
            // not ended the session by then.
            GuardFailure limit = Assert.Throws<GuardFailure>(() => { Stopwatch wait = Stopwatch.StartNew(); while (wait.ElapsedMilliseconds < 10000) { session.Step(); Thread.Sleep(5); } });
            Assert.Equal("resource-limit", limit.Code);
            // The failure code is handed to Finish, so the final status and the report both carry
            // resource-limit.
            Assert.Equal(1, session.Finish(folder, limit.Code));
            PlayerStatus final = LauncherWire.ParseStatus(launcher.Line(), run);
            Assert.Equal("failed", final.State); Assert.Equal("resource-limit", final.ErrorCode);
            Dictionary<string, object> report = Report(folder);
            Assert.Equal("resource-limit", report["playerErrorCode"]);
            Assert.True((bool)report["hostExitConfirmed"] && (bool)report["jobEmptyConfirmed"] && !(bool)report["successfulCompletion"]);
            // At least one process must have been ended by the job limit, and the job must be
            // confirmed empty.
            Assert.True(Convert.ToInt64(report["jobLimitTerminations"]) >= 1);
        }
    }

    [Fact]
    public void LauncherChannelKeepsToItsPeerAndItsRules()
    {
        string folder = Package(), run = "channel-1", name = NewName("eid-player-");
        SessionGrant grant = SessionGrant.CreateForUserStart(true, Stopwatch.Frequency, Stopwatch.GetTimestamp);
        using (Peer launcher = new Peer(Server(name)))
        using (SessionLauncherChannel other = new SessionLauncherChannel(run, grant, () => { }))
        {
            // A server that is not the launcher's process is refused before anything is sent.
            ((NamedPipeServerStream)launcher.Pipe).WaitForConnectionAsync();
            // The claimed launcher pid is one above the test's own, while the test process owns
            // the server, so the peer check fails before HELLO2 is written.
            Assert.Equal("launcher-peer-mismatch", Assert.Throws<GuardFailure>(() => other.Connect(folder, name, OwnPid + 1)).Code);
        }
        name = NewName("eid-player-");
        using (Peer launcher = new Peer(Server(name)))
        using (SessionLauncherChannel channel = new SessionLauncherChannel(run, grant, () => { }))
        {
            PlayerStatus preparing = Greet(launcher, name, channel.Connect, folder, run);
            // No command has been acknowledged yet, hence -1, and the remaining time is within 10
            // s of two hours, 7200000 ms.
            Assert.Equal(-1, preparing.AcknowledgedSequence); Assert.InRange(preparing.RemainingMs, 7190000, 7200000);
            Assert.True(channel.PeerVerified && channel.BeginAccepted);
            List<string> taken = new List<string>();
            Action<PlayerCommand, string> take = (command, line) => taken.Add(line);
            string pause = Command(run, 0, "pause");
            launcher.Send(pause);
            // Polls up to 200 times 5 ms, about one second, until the reader has delivered the
            // pause line.
            for (int turn = 0; turn < 200 && taken.Count == 0; turn++) { channel.Poll(take); Thread.Sleep(5); }
            Assert.Equal(new[] { pause }, taken);
            // A replayed sequence, a stale capture and two lines at once are each refused.
            foreach (string[] lines in new[] { new[] { pause }, new[] { LauncherWire.Command(run, 1, "stop", SessionClock.UnixNow() - 1000) } })
            {
                launcher.Send(lines[0]);
                // The pause gives the channel's reader time to receive the line before Poll checks
                // it.
                Thread.Sleep(50);
                Assert.Throws<LauncherWireError>(() => channel.Poll(take));
            }
            // Two commands arriving in one write leave more than one line waiting, which Poll
            // refuses as a backlog.
            launcher.Send(Command(run, 1, "resume") + "\n" + Command(run, 2, "stop"));
            Thread.Sleep(50);
            Assert.Equal("launcher-command-backlog", Assert.Throws<GuardFailure>(() => channel.Poll(take)).Code);
            // The final status turns a code the launcher does not know into assistant-stopped.
            Assert.True(channel.TryFinal(false, "host-line", 100));
            Assert.Equal("assistant-stopped", LauncherWire.ParseStatus(launcher.Line(), run).ErrorCode);
            launcher.Pipe.Dispose();
            Thread.Sleep(50);
            // Once the launcher end is closed, the next Poll reports launcher-disconnected.
            Assert.Equal("launcher-disconnected", Assert.Throws<GuardFailure>(() => channel.Poll(take)).Code);
        }
    }

    [Fact]
    public void GrantHoldsToItsClock()
    {
        // A clock of 10 ticks per second starting at tick 1000 makes every deadline easy to trace.
        long now = 1000;
        Func<long> clock = () => now;
        Assert.Equal("explicit-user-start-required", Assert.Throws<SessionStopped>(() => SessionGrant.CreateForUserStart(false, 10, clock)).Code);
        SessionGrant own = SessionGrant.CreateForUserStart(true, 10, clock);
        // The deadline is 1000 + 7200 s × 10 ticks = 73000, two hours after the start.
        Assert.Equal("GO2 ordinary-2h 1000 73000 10", own.ReadyMessage());
        now = 900;
        // A clock that reads earlier than the grant's start, 900 against 1000, is refused as
        // invalid-grant-clock.
        Assert.Equal("invalid-grant-clock", Assert.Throws<SessionStopped>(() => own.CheckCurrent()).Code);
        // Created at 900, this grant runs out at 900 + 72000 = 72900.
        SessionGrant late = SessionGrant.CreateForUserStart(true, 10, clock);
        now = 73000;
        // At 73000 the first grant, which has already seen the clock step back, still reports
        // invalid-grant-clock, while the later grant is past its 72900 deadline.
        Assert.Equal("invalid-grant-clock", Assert.Throws<SessionStopped>(() => own.CheckCurrent()).Code);
        Assert.Equal("session-deadline", Assert.Throws<SessionStopped>(() => late.CheckCurrent()).Code);
    }

    [Fact]
    public void FailureNoticeTakesOneKnownCodeBetweenReadyAndDone()
    {
        string[] notice = { "FAIL", "map-window-stopped" };
        // Accepted only when ready is true, done is false, no earlier code is held, and the code
        // is one the notice knows; each later line breaks one of these in turn.
        Assert.Equal("map-window-stopped", FailureNotice.Accept(notice, true, false, null));
        Assert.Throws<ProfileFailure>(() => FailureNotice.Accept(notice, false, false, null));
        Assert.Throws<ProfileFailure>(() => FailureNotice.Accept(notice, true, true, null));
        Assert.Throws<ProfileFailure>(() => FailureNotice.Accept(notice, true, false, "game-not-running"));
        Assert.Throws<ProfileFailure>(() => FailureNotice.Accept(new[] { "FAIL", "user-stopped" }, true, false, null));
    }

    [Fact]
    public void ProfilePathsRefuseBadPackagesLinksAndSettings()
    {
        // A UNC share and the file system root are both refused as package locations.
        Assert.Equal("package-location-invalid", Assert.Throws<ProfileFailure>(() => ProfilePaths.PackageRoot("\\\\server\\share")).Code);
        Assert.Equal("package-location-invalid", Assert.Throws<ProfileFailure>(() => ProfilePaths.PackageRoot("/")).Code);
        string root = Package();
        // A trailing slash is trimmed from the returned root.
        Assert.Equal(root.TrimEnd('/'), ProfilePaths.PackageRoot(root + "/"));
        string linked = Path.GetDirectoryName(root);
        // The attribute lookup is injected so that only the parent folder reports ReparsePoint,
        // and one link among the ancestors is enough to refuse the path.
        Assert.Equal("reparse-path-refused", Assert.Throws<ProfileFailure>(() => ProfilePaths.CheckAncestors(root, () => { }, entry => entry == linked ? FileAttributes.ReparsePoint : (FileAttributes?)null)).Code);
        // A path 70 folders deep goes past the 64-level limit on the ancestor walk.
        Assert.Equal("path-depth-exceeded", Assert.Throws<ProfileFailure>(() => ProfilePaths.CheckAncestors("/" + string.Join("/", new string[70].Select(x => "d")), () => { })).Code);
    }
}
