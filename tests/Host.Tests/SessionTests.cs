/*
 * The host's session engine and the rules under it: SessionExecutor's reads, pause, resume, stop
 * and failures; SessionFrameBudget's pace; SessionControlPacket's form and order; the guard's grant
 * line (SessionGrantReceiver); the launcher's commands (PlayerCommandGate); the saved game folder
 * (ProfilePaths); Engine.Frame read back by Wire.ParsePose; ContextProducer's layer from the
 * package's height index; PlayerErrors. The grant runs on ticks the test moves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Expedition.PlayerWire;
using Expedition.Raster.Context;
using Expedition.Raster.PortableProfile;
using Expedition.Raster.SessionProfile;
using ExpeditionMap.Portable;
using ExpeditionMapHost;
using ExpeditionMapOverlay;
using ExpeditionResourceGuard;
using Xunit;
using Pose = ExpeditionMap.Portable.Pose;

/// <summary>
/// An IChild whose Alive the test can set. Setting it to false lets the gate see its child as
/// ended.
/// </summary>
internal sealed class Window : IChild
{
    public bool Alive { get; set; } = true;
    public void Dispose() { }
}

public class SessionTests
{
    /// <summary>
    /// Turn is a tenth of Frequency, 1,000,000 ticks. Each Step advances the clock by that much.
    /// </summary>
    const long Frequency = 10000000, Turn = Frequency / 10;
    static readonly MapData Map = new MapData { Build = "25132541", Space = "unity-world-unvalidated-map-frame", MapEnum = 1 };
    /// <summary>
    /// The grant reads this field through a lambda, so setting it moves the grant's clock. Its
    /// starting value, 5000, matches the start field of the grant line.
    /// </summary>
    long ticks = 5000;
    /// <summary>
    /// This is the next control sequence number. It is incremented while the packet text is built,
    /// so a packet that is then refused still uses up its number.
    /// </summary>
    long control;
    readonly List<string> states = new List<string>(), frames = new List<string>();
    readonly Window window = new Window();
    readonly SessionGrant grant;
    readonly Gate gate;

    public SessionTests()
    {
        // The deadline is the start plus 7200 × Frequency ticks, which at Frequency ticks per
        // second is 7200 seconds.
        grant = SessionGrant.FromReady("GO2 ordinary-2h 5000 " + (5000 + Frequency * 7200) + " " + Frequency, Frequency, () => ticks, true, true);
        gate = new Gate(new RealClock(), grant) { Child = window };
    }
    /// <summary>
    /// Each state is recorded in states. Each observation is turned by Engine.Frame into a frame
    /// string that is kept in frames for the tests to parse.
    /// </summary>
    SessionExecutor Executor(Func<ISource> factory)
    {
        return new SessionExecutor(grant, gate, factory, states.Add,
            (observation, sequence) => frames.Add(Engine.Frame(observation, new MapPackage { Map = Map }, "live", sequence, gate)));
    }
    SessionExecutor Started()
    {
        SessionExecutor executor = Executor(() => new SessionSyntheticSource(gate));
        executor.Start(true, true);
        return executor;
    }
    /// <summary>
    /// Advancing a full Turn first satisfies the budget's pace; the budget test shows that Turn − 1
    /// ticks is refused.
    /// </summary>
    void Step(SessionExecutor executor, Action poll) { ticks += Turn; executor.Step(poll); }
    void Control(SessionExecutor executor, string action, double age = 0)
    {
        // The packet's time is now minus age. It is written with "R" and the invariant culture so
        // it round-trips with a '.' decimal point. The same now is passed to ApplyControl.
        double now = SessionClock.UnixNow();
        executor.ApplyControl(SessionControlPacket.Parse("CONTROL2 run-1 " + control++ + " " + action + " " +
            (now - age).ToString("R", CultureInfo.InvariantCulture), "run-1"), now, true);
    }
    static Observation At(double y, bool foreground = true)
    {
        // Only y and foreground vary. The client area and the x, z and forward values are fixed,
        // so the layer tests depend on height alone.
        return new Observation { CapturedUnixMs = SessionClock.UnixNow(), Foreground = foreground, Client = new ClientRect { X = 100, Y = 100, Width = 1280, Height = 720, Dpi = 96 },
            Pose = new Pose { position = new Vec3(80.894, y, 72.146), forward = new Vec3(0, 0, 1), mapEnum = 1 } };
    }
    sealed class Failing : ISource
    {
        public void Attach(Gate gate) { }
        /// <summary>
        /// Every read fails with "game-session-ended", whatever the gate.
        /// </summary>
        public Observation Read(Gate gate) { throw new HostStop("game-session-ended"); }
        public void Dispose() { }
    }

    [Fact]
    public void ExecutorReadsAtTheBudgetsPaceAndSendsEachFrame()
    {
        List<int> returned = new List<int>();
        SessionExecutor executor = Started();
        executor.ReadReturned = returned.Add;
        for (int i = 0; i < 3; i++) Step(executor, delegate { });
        // This step does not advance the ticks. The counts stay at three, so this step adds no
        // read, and it does not throw.
        executor.Step(delegate { });
        Assert.Equal(new[] { 1, 2, 3 }, returned);
        Assert.Equal(3, executor.Reads);
        // The source is created once and attached once, no matter how many reads follow.
        Assert.Equal(new[] { 1, 1 }, new[] { executor.Factories, executor.Attaches });
        for (int i = 0; i < 3; i++)
        {
            // The frames parse back in order with sequences 0, 1 and 2.
            var pose = Wire.ParsePose(frames[i], Map, SessionClock.UnixNow());
            Assert.True(pose.Sequence == i && pose.Available && pose.Foreground && pose.MapEnum == 1);
        }
        // Dispose is called twice, but states holds a single "stopped", so the second call adds
        // nothing.
        executor.Dispose(); executor.Dispose();
        Assert.Equal(new[] { "stopped" }, states);
        Assert.Equal(SessionStatus.Stopped, executor.Status);
    }

    [Fact]
    public void PauseWaitsForTheReadResumeWaitsForTheNextPoseAndStopEndsIt()
    {
        SessionExecutor executor = Started();
        // The pause is sent from inside the poll, while a read is in flight. The status stays
        // PausePending until that read returns, and a resume in that window is refused.
        Step(executor, delegate
        {
            Control(executor, "pause");
            Assert.Equal(SessionStatus.PausePending, executor.Status);
            Assert.Equal("pause-not-yet-acknowledged", Assert.Throws<SessionStopped>(() => Control(executor, "resume")).Code);
        });
        Assert.Equal(new[] { "pause-requested", "paused" }, states);
        // The read that was in flight is discarded: DiscardedReads is 1 and no frame was sent.
        Assert.Equal(new[] { 1, 0 }, new[] { executor.DiscardedReads, frames.Count });
        Step(executor, delegate { });
        // A step while paused does not read, so Reads stays at 1.
        Assert.Equal(1, executor.Reads);
        Control(executor, "resume");
        Assert.Equal("resumed-awaiting-current-pose", states[2]);
        Step(executor, delegate { });
        // Only the first read after the resume produces a frame.
        Assert.Single(frames);
        Control(executor, "pause");
        // With no read in flight, the pause request and the paused state are logged at once.
        Assert.Equal(new[] { "pause-requested", "paused" }, states.GetRange(3, 2));
        Control(executor, "resume");
        Step(executor, () => Control(executor, "stop"));
        // A stop sent during the read discards that read as well, so two reads have been discarded
        // and only one frame exists.
        Assert.Equal(new[] { 2, 1 }, new[] { executor.DiscardedReads, frames.Count });
        executor.Dispose();
        Assert.Equal("stopped", states[states.Count - 1]);
        // "stopped" appears exactly once, even after the explicit Dispose.
        Assert.Single(states.FindAll(state => state == "stopped"));
    }

    [Fact]
    public void ControlsMustRiseAndBeFresh()
    {
        SessionExecutor executor = Started();
        // An age of 600 makes the packet too old. Its number, 0, is still used up, so the accepted
        // pause carries 1.
        Assert.Equal("invalid-session-control", Assert.Throws<SessionStopped>(() => Control(executor, "pause", 600)).Code);
        Control(executor, "pause");
        // Stepping back makes the resume reuse sequence 1. A repeated number is refused, and the
        // executor stays Paused.
        control -= 1;
        Assert.Equal("invalid-session-control", Assert.Throws<SessionStopped>(() => Control(executor, "resume")).Code);
        Assert.Equal(SessionStatus.Paused, executor.Status);
    }

    /// <summary>
    /// Refused forms, in order: another run id, a leading zero, an unknown action, a negative time,
    /// a doubled space, and a sequence one past int.MaxValue.
    /// </summary>
    [Theory]
    [InlineData("CONTROL2 run-2 0 pause 1")]
    [InlineData("CONTROL2 run-1 007 pause 1")]
    [InlineData("CONTROL2 run-1 0 zoom 1")]
    [InlineData("CONTROL2 run-1 0 pause -1")]
    [InlineData("CONTROL2 run-1 0  pause 1")]
    [InlineData("CONTROL2 run-1 2147483648 stop 1")]
    public void ControlPacketRefusesAnyOtherForm(string wire)
    {
        Assert.Equal("invalid-session-control", Assert.Throws<SessionStopped>(() => SessionControlPacket.Parse(wire, "run-1")).Code);
    }

    [Fact]
    public void StartNeedsReadinessAndFailuresEndTheSession()
    {
        SessionExecutor refused = Executor(() => new Failing());
        // A start without readiness is refused before the factory is ever called, so Factories
        // stays 0.
        Assert.Equal("invalid-ready-authorization", Assert.Throws<SessionStopped>(() => refused.Start(false, true)).Code);
        Assert.Equal(0, refused.Factories);
        SessionExecutor executor = Executor(() => new Failing());
        executor.Start(true, true);
        // The first, refused executor did not use up the grant, but the second one did, so a third
        // start on the same grant is refused.
        Assert.Equal("source-grant-already-used-or-unready", Assert.Throws<SessionStopped>(() => Executor(() => new Failing()).Start(true, true)).Code);
        // The read failure ends the session: the executor is Stopped and no read is left in
        // flight.
        Assert.Equal("game-session-ended", PlayerErrors.From(Assert.Throws<HostStop>(() => Step(executor, delegate { }))));
        Assert.True(executor.Status == SessionStatus.Stopped && !executor.ActualReadInFlight);
        window.Alive = false;
        // Once the Window reports that it is not alive, a further Step throws HostStop, which maps
        // to "map-window-stopped".
        Assert.Equal("map-window-stopped", PlayerErrors.From(Assert.Throws<HostStop>(() => Step(executor, delegate { }))));
    }

    [Fact]
    public void GrantLineMustMatchThisClockAndComeOnce()
    {
        string go = "GO2 ordinary-2h 5000 " + (5000 + Frequency * 7200) + " " + Frequency;
        // Cases, in order: a start that no longer fits its deadline, a receiver frequency that
        // differs, a leading zero, a start of 6000 that lies after the current tick of 5000, and
        // readiness false.
        foreach (var bad in new[] {
            Tuple.Create(go.Replace(" 5000 ", " 6000 "), Frequency, true, "invalid-grant-clock"),
            Tuple.Create(go, Frequency * 2, true, "invalid-grant-clock"),
            Tuple.Create(go.Replace(" 5000 ", " 05000 "), Frequency, true, "invalid-grant-message"),
            Tuple.Create("GO2 ordinary-2h 6000 " + (6000 + Frequency * 7200) + " " + Frequency, Frequency, true, "expired-or-future-grant"),
            Tuple.Create(go, Frequency, false, "invalid-grant-authorization") })
            Assert.Equal(bad.Item4, Assert.Throws<SessionStopped>(() => new SessionGrantReceiver().Receive(bad.Item1, bad.Item2, () => ticks, bad.Item3, true)).Code);
        // A first line that fails still uses up the receiver.
        SessionGrantReceiver receiver = new SessionGrantReceiver();
        // The line lacks the deadline and frequency fields.
        Assert.Equal("invalid-grant-message", Assert.Throws<SessionStopped>(() => receiver.Receive("GO2 ordinary-2h 5000", Frequency, () => ticks, true, true)).Code);
        Assert.Equal("repeated-session-grant", Assert.Throws<SessionStopped>(() => receiver.Receive(go, Frequency, () => ticks, true, true)).Code);
    }

    [Fact]
    public void GateTakesFreshOrderedCommandsFromTheOwnedPeerOnly()
    {
        PlayerCommandGate gate = new PlayerCommandGate();
        gate.Accept(LauncherWire.Command("run-1", 0, "overview", 1000, true), "run-1", 1100, 1, true);
        // Each case differs from the pause accepted below: a second view at 1080, a pause sent at
        // 1000 and taken at 1501, a peer that is not owned, and a fourth argument of 0.5.
        foreach (Action bad in new Action[] {
            () => gate.Accept(LauncherWire.Command("run-1", 1, "overview", 1080, true), "run-1", 1100, 2, true),
            () => gate.Accept(LauncherWire.Command("run-1", 0, "pause", 1000), "run-1", 1501, 2, true),
            () => gate.Accept(LauncherWire.Command("run-1", 0, "pause", 1000), "run-1", 1100, 2, false),
            () => gate.Accept(LauncherWire.Command("run-1", 0, "pause", 1000), "run-1", 1100, 0.5, true) })
            Assert.Throws<LauncherWireError>(bad);
        gate.Accept(LauncherWire.Command("run-1", 0, "pause", 1200), "run-1", 1300, 2, true);
        // A stop that repeats control sequence 0 is refused. Only the overview and the first pause
        // are counted.
        Assert.Throws<LauncherWireError>(() => gate.Accept(LauncherWire.Command("run-1", 0, "stop", 1250), "run-1", 1300, 3, true));
        Assert.Equal(2, gate.Accepted);
    }

    [Fact]
    public void SavedGameFolderIsReadUnderTheGuardAndRefusedWhenInvalid()
    {
        string root = Path.Combine(Path.GetTempPath(), "eid-settings-" + Guid.NewGuid().ToString("N")), settings = Path.Combine(root, "source-settings.json");
        Directory.CreateDirectory(root);
        Directory.SetCurrentDirectory(root);
        int guards = 0;
        Action guard = () => guards++;
        try
        {
            // With no settings file, the reader reports "source-settings-required" rather than an
            // invalid file.
            Assert.Equal("source-settings-required", Assert.Throws<ProfileFailure>(() => ProfilePaths.ReadSourceSettingsAfterAck(root, guard)).Code);
            // Cases, in order: no gameDirectory, a path without a drive letter, and a drive path
            // outside steamapps/common.
            foreach (var bad in new[] {
                Tuple.Create("{\"schema\":\"eid.source-settings.v1\"}", "source-settings-invalid"),
                Tuple.Create("{\"schema\":\"eid.source-settings.v1\",\"gameDirectory\":\"/games/Expedition Into Darkness Demo\"}", "source-settings-invalid"),
                Tuple.Create("{\"schema\":\"eid.source-settings.v1\",\"gameDirectory\":\"D:/Games/Expedition Into Darkness Demo\"}", "source-layout-unsupported") })
            {
                File.WriteAllText(settings, bad.Item1);
                Assert.Equal(bad.Item2, Assert.Throws<ProfileFailure>(() => ProfilePaths.ReadSourceSettingsAfterAck(root, guard)).Code);
            }
            // The keys are in the other order, so key order does not matter.
            File.WriteAllText(settings, "{\"gameDirectory\":\"D:/SteamLibrary/steamapps/common/Expedition Into Darkness Demo\",\"schema\":\"eid.source-settings.v1\"}");
            // The counter is reset so that it counts only the successful read.
            guards = 0;
            SourceSelection chosen = ProfilePaths.ReadSourceSettingsAfterAck(root, guard);
            Assert.Equal(Path.Combine(root, "D:/SteamLibrary/steamapps/common/Expedition Into Darkness Demo"), chosen.GameDirectory);
            // The manifest is looked for in the steamapps folder above common.
            Assert.Equal(Path.Combine(root, "D:/SteamLibrary/steamapps/appmanifest_5041080.acf"), chosen.Manifest);
            // The guard runs before and after each lookup of the walks up to /, which pass 1 + depth
            // entries for the settings file, 5 + depth for the game folder, 4 + depth for the
            // manifest, 6 + depth for each of three required files and 9 + depth for the fourth;
            // and seven times around the reads.
            int depth = 0;
            // depth counts root and each of its parents, up to and including "/". For
            // /tmp/eid-settings-x this gives 3.
            for (string folder = root; folder != null; folder = Path.GetDirectoryName(folder)) depth++;
            // The walks add up to 37 + 7 × depth. With depth 3, that gives 2 × (21 + 37) + 7 = 123
            // guard calls.
            Assert.Equal(2 * (7 * depth + 37) + 7, guards);
        }
        finally { Directory.SetCurrentDirectory(Path.GetTempPath()); Directory.Delete(root, true); }
    }

    [Fact]
    public void BudgetPacesReadsAndEndsTwoSecondsBeforeTheDeadline()
    {
        SessionFrameBudget budget = new SessionFrameBudget(grant);
        // The first read at tick 5000 is allowed.
        budget.BeforeRead();
        ticks += Turn - 1;
        // One tick short of a Turn since the last read is too soon.
        Assert.Equal("session-read-rate-limit", Assert.Throws<SessionStopped>(() => budget.BeforeRead()).Code);
        ticks += 1;
        budget.BeforeRead();
        Assert.Equal(2, budget.Reads);
        // An elapsed value of 1000 is refused as lying outside the grant.
        Assert.Equal("session-frame-outside-grant", Assert.Throws<SessionStopped>(() => budget.AcceptElapsed(1000)).Code);
        // Setting the clock 7198 seconds past the start leaves two seconds before the deadline,
        // and the budget already refuses further reads.
        ticks = 5000 + Frequency * 7198;
        Assert.Equal("session-finish-due", Assert.Throws<SessionStopped>(() => budget.BeforeRead()).Code);
    }

    [Fact]
    public void FrameIsReadBackWithOrWithoutAPose()
    {
        var pose = Wire.ParsePose(Engine.Frame(At(1.109), new MapPackage { Map = Map }, "live", 4, gate), Map, SessionClock.UnixNow());
        // A frame with a pose but with no height index behind it carries no layer and is not
        // calibrated.
        Assert.True(pose.Available && pose.Foreground && pose.Layer == null && !pose.Calibrated && pose.Mode == "live");
        Assert.Equal(new[] { 80.894, 1.109, 72.146, 1 }, new[] { pose.Position.X, pose.Position.Y, pose.Position.Z, pose.Forward.Z });
        Assert.Equal(new[] { 100, 100, 1280, 720, 96 }, new[] { pose.Client.X, pose.Client.Y, pose.Client.Width, pose.Client.Height, pose.Client.Dpi });
        string none = Engine.Frame(new Observation { CapturedUnixMs = SessionClock.UnixNow(), Reason = "sample-unstable" }, new MapPackage { Map = Map }, "live", 5, gate);
        pose = Wire.ParsePose(none, Map, SessionClock.UnixNow());
        // Without a pose, the frame carries no position and no client, MapEnum is -1, and the
        // reason survives in the JSON.
        Assert.True(!pose.Available && pose.Position == null && pose.Client == null && pose.MapEnum == -1);
        Assert.Equal("sample-unstable", Wire.Object(Wire.Json.DeserializeObject(none))["reason"]);
        // A frame is refused when it is parsed against a map with another build.
        Assert.Throws<FormatException>(() => Wire.ParsePose(none, new MapData { Build = "1", Space = Map.Space }, SessionClock.UnixNow()));
    }

    [Fact]
    public void ContextProducerFollowsTheFloorsOfTheHeightIndex()
    {
        HeightIndex index;
        using (FileStream file = File.OpenRead(Path.Combine(TestSupport.Resources, "height-index.bin"))) index = HeightIndex.Load(file);
        ContextProducer producer = new ContextProducer(index, Map, "catalogue");
        int sequence = 0;
        Func<Observation, string> frame = observation =>
        {
            // The wait separates the observation's capture time from the time the frame is built
            // and read.
            Thread.Sleep(2);
            ContextEnvelope envelope = ContextEnvelope.Read(producer.Frame(Engine.Frame(observation, new MapPackage { Map = Map }, "live", sequence++, gate), SessionClock.UnixNow()),
                "catalogue", index.Layers, Map, SessionClock.UnixNow());
            return envelope.Status + " " + envelope.LayerKey;
        };
        Assert.Equal("direct-source-reference " + index.Layers[0], frame(At(1.109)));
        // The first sample at the new height only marks the change as pending, and the layer stays
        // the old one.
        Assert.Equal("height-change-pending-reference-only " + index.Layers[0], frame(At(5.109)));
        // A second current sample at that height completes the change to the next layer.
        Assert.Equal("changed-after-two-current-candidates " + index.Layers[1], frame(At(5.109)));
        // A background frame gets no layer key.
        Assert.Equal("background ", frame(At(5.109, false)));
        producer.Suspend();
        // While suspended, the producer refuses to frame a pose.
        Assert.Equal("session-paused-no-pose", Assert.Throws<HostStop>(() => frame(At(5.109))).Code);
        producer.Resume();
        // After the resume, the producer takes the layer at the new height directly. Changes stays
        // at 1, because only the two-sample change is counted.
        Assert.Equal("direct-source-reference " + index.Layers[2], frame(At(9.109)));
        Assert.Equal(1, producer.Changes);
    }

    [Fact]
    public void PlayerErrorsGiveOnlyCodesThePlayerMaySee()
    {
        Assert.Equal("game-not-running", PlayerErrors.From(new HostStop("game-not-running")));
        Assert.Equal("source-settings-invalid", PlayerErrors.From(new ProfileFailure("source-settings-invalid")));
        // A guard failure reaches the player as "map-window-stopped". Session stops and plain I/O
        // errors collapse to "assistant-stopped".
        Assert.Equal("map-window-stopped", PlayerErrors.From(new GuardFailure("own-child-ended")));
        Assert.Equal("assistant-stopped", PlayerErrors.From(new SessionStopped("session-read-rate-limit")));
        Assert.Equal("assistant-stopped", PlayerErrors.From(new IOException("pipe")));
    }
}
