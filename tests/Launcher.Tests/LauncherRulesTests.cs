/*
 * Tests of the rules the launcher's jobs rest on: the saved folder (OrdinaryChoice), the JSON
 * reader (StrictJson), the session policy (OrdinaryPolicy), the guard's report (OrdinaryReceipts)
 * the lines to and from the guard (LauncherWire), and the package files (OrdinaryFiles).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Expedition.PlayerLauncher.Binding;
using Expedition.PlayerLauncher.Ordinary;
using Expedition.PlayerWire;
using Xunit;

public class LauncherRulesTests
{
    /// <summary>
    /// A valid saved folder: a drive letter, then steamapps/common, then the game's folder.
    /// </summary>
    private const string Game = "D:/SteamLibrary/steamapps/common/Expedition Into Darkness Demo";
    private const string Run = "ordinary-0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Sixty-four upper-case 'A's, the length of a SHA-256 hex string.
    /// </summary>
    private static readonly string Sha = new string('A', 64);
    /// <summary>
    /// Quote escapes the path, so each case reaches the path rules and not a JSON error.
    /// </summary>
    private static string Settings(string directory) { return "{\"schema\":\"eid.source-settings.v1\",\"gameDirectory\":" + StrictJson.Quote(directory) + "}"; }
    private static string Code(Action action) { return Assert.Throws<OrdinaryFailure>(action).Code; }

    /// <summary>
    /// Matching ignores case, and COM10 is accepted. Refused: no drive letter, a folder outside
    /// common, "..", a trailing dot, and the names CON.txt and LPT1.
    /// </summary>
    [Theory]
    [InlineData(Game, null)]
    [InlineData("d:/SteamLibrary/STEAMAPPS/Common/expedition into darkness demo", null)]
    [InlineData("D:/COM10/steamapps/common/Expedition Into Darkness Demo", null)]
    [InlineData("/SteamLibrary/steamapps/common/Expedition Into Darkness Demo", "source-settings-invalid")]
    [InlineData("D:/Games/Expedition Into Darkness Demo", "source-layout-unsupported")]
    [InlineData("D:/x/../steamapps/common/Expedition Into Darkness Demo", "source-settings-invalid")]
    [InlineData("D:/steamapps./common/Expedition Into Darkness Demo", "source-settings-invalid")]
    [InlineData("D:/CON.txt/steamapps/common/Expedition Into Darkness Demo", "source-settings-invalid")]
    [InlineData("D:/LPT1/steamapps/common/Expedition Into Darkness Demo", "source-settings-invalid")]
    public void SavedFolderNeedsADriveLetterPathInsideSteamCommon(string directory, string code)
    {
        // An accepted folder comes back as its full path with trailing backslashes trimmed.
        if (code == null) Assert.Equal(Path.GetFullPath(directory).TrimEnd('\\'), OrdinaryChoice.ParseSaved(Settings(directory)));
        else Assert.Equal(code, Code(() => OrdinaryChoice.ParseSaved(Settings(directory))));
    }

    [Fact]
    public void SavedSettingsMustBeExactlyTheTwoKeysInAtMost4096Bytes()
    {
        // Cases, in order: an extra key, schema v2, a non-string folder, a missing closing brace,
        // and a path padded past 4096 bytes.
        foreach (string json in new[] { Settings(Game).Replace("}", ",\"x\":1}"), Settings(Game).Replace("v1", "v2"), "{\"schema\":\"eid.source-settings.v1\",\"gameDirectory\":7}", Settings(Game).TrimEnd('}'), Settings(Game + new string('/', 4096)) })
            Assert.Equal("source-settings-invalid", Code(() => OrdinaryChoice.ParseSaved(json)));
    }

    [Fact]
    public void StrictJsonKeepsIntegersApartFromReals()
    {
        Dictionary<string, object> v = StrictJson.Object(" {\"i\":-0,\"d\":1.0,\"e\":1e0,\"s\":\"\\u00e9\\n\",\"n\":null,\"b\":true,\"a\":[]} ");
        // -0 is read as the long 0. 1.0 and 1e0 are read as doubles. Escapes are decoded, and an
        // array comes back as a List<object>.
        Assert.Equal(0L, v["i"]); Assert.Equal(1.0, v["d"]); Assert.Equal(1.0, v["e"]); Assert.Equal("é\n", v["s"]); Assert.Null(v["n"]); Assert.Equal(true, v["b"]); Assert.Empty((List<object>)v["a"]);
    }

    /// <summary>
    /// Refused, in order: a duplicate key, trailing text, a top-level array, a leading zero, a raw
    /// control character, a bad escape, a broken literal, a trailing comma, a double that
    /// overflows, an integer beyond long, and deep nesting.
    /// </summary>
    [Theory]
    [InlineData("{\"a\":1,\"a\":2}")]
    [InlineData("{}x")]
    [InlineData("[1]")]
    [InlineData("{\"a\":01}")]
    [InlineData("{\"a\":\"\u0001\"}")]
    [InlineData("{\"a\":\"\\x\"}")]
    [InlineData("{\"a\":truex}")]
    [InlineData("{\"a\":[1,]}")]
    [InlineData("{\"a\":1e400}")]
    [InlineData("{\"a\":99999999999999999999}")]
    [InlineData("{\"a\":[[[[[[[[[[[[[1]]]]]]]]]]]]]}")]
    public void StrictJsonRefuses(string json)
    {
        Assert.Throws<FormatException>(() => StrictJson.Object(json));
    }

    /// <summary>
    /// A policy whose session runs: started, hello accepted (begin sent) and a running status at 10.
    /// </summary>
    private static OrdinaryPolicy Running()
    {
        // Start needs the source chosen and consent given first.
        OrdinaryPolicy p = new OrdinaryPolicy(true); p.SetSourceChosen(true); p.SetConsent(true);
        Assert.True(p.Start(Run, Sha));
        // Accepting the hello sends BEGIN2 with the run id.
        Assert.Equal("BEGIN2 " + Run, p.AcceptHello(LauncherWire.Hello(Run, Sha), true, true).Line);
        // Status 0 is running with no acknowledgement and 7000000 remaining. Every later status is
        // checked against it.
        Assert.Equal(EffectKind.None, p.AcceptStatus(LauncherWire.Status(Run, 0, "running", -1, 7000000), 10).Kind);
        return p;
    }

    /// <summary>
    /// Faulting cases: sequence 0 repeated, remaining rising from 7000000 to 7000001, and paused
    /// acknowledging command 0 when no command was sent.
    /// </summary>
    [Theory]
    [InlineData(0L, "running", -1L, 6000000)]
    [InlineData(1L, "running", -1L, 7000001)]
    [InlineData(1L, "paused", 0L, 6000000)]
    public void PolicyFaultsOnAStatusOutOfOrder(long sequence, string state, long ack, int remaining)
    {
        OrdinaryPolicy p = Running();
        Assert.Equal(EffectKind.TerminateOwned, p.AcceptStatus("STATUS2 " + Run + " " + sequence + " " + state + " " + ack + " " + remaining + " -", 20).Kind);
        // A fault moves the policy to Cleanup with the player code "control-unavailable".
        Assert.Equal("control-unavailable", p.ErrorCode); Assert.Equal(SessionStage.Cleanup, p.Stage);
    }

    [Fact]
    public void PolicyFaultsACommandLeftUnansweredAndAStopLeftUnfinished()
    {
        OrdinaryPolicy p = Running();
        p.View("follow-zoom", 2.0, 1000, 100);
        // A view sent at 100 may stay unanswered at 599 but faults at 600.
        Assert.Equal(EffectKind.None, p.Tick(599).Kind);
        Assert.Equal(EffectKind.TerminateOwned, p.Tick(600).Kind);
        p = Running();
        p.Stop(1000, 100);
        // A stop sent at 100 and answered with "stopping" still faults at 1200 if the session has
        // not ended.
        Assert.Equal(EffectKind.None, p.AcceptStatus(LauncherWire.Status(Run, 1, "stopping", 0, 6000000), 200).Kind);
        Assert.Equal(EffectKind.None, p.Tick(1199).Kind);
        Assert.Equal(EffectKind.TerminateOwned, p.Tick(1200).Kind);
    }

    [Fact]
    public void PolicyDropsAViewWithin100MsAndAppliesOnlyAckedRoutes()
    {
        OrdinaryPolicy p = Running();
        p.View("route-abbey", 0, 1000, 100);
        // The route is applied only once its acknowledgement has come back.
        Assert.Equal(EffectKind.None, p.AcceptViewAck(LauncherWire.ViewAck(Run, 0, true, 6000000), 120).Kind);
        Assert.Equal("route-abbey", p.ConfirmedRouteAction);
        // At 199, only 99 after the last view, the request is dropped: nothing is sent and nothing
        // is pending.
        Assert.Equal(EffectKind.None, p.View("overview", 0, 1000, 199).Kind);
        Assert.False(p.Pending);
        // At 200 the view is sent with sequence 1.
        Assert.StartsWith("VIEW2 " + Run + " 1 overview - ", p.View("overview", 0, 1000, 200).Line);
        // An acknowledgement for sequence 2, which was never sent, is a fault.
        Assert.Equal(EffectKind.TerminateOwned, p.AcceptViewAck(LauncherWire.ViewAck(Run, 2, true, 6000000), 220).Kind);
    }

    [Fact]
    public void PolicyStopsHardWhileACommandIsPendingAndClosesOnlyOnceTheOwnerIsGone()
    {
        OrdinaryPolicy idle = new OrdinaryPolicy(true);
        // With no session, close is allowed at once.
        Assert.Equal(EffectKind.None, idle.RequestClose(1000, 0).Kind);
        Assert.True(idle.CanCloseNow);
        OrdinaryPolicy p = Running();
        p.Pause(1000, 20);
        // A close while the pause is still pending ends the owned processes.
        Assert.Equal(EffectKind.TerminateOwned, p.RequestClose(1000, 30).Kind);
        Assert.False(p.CanCloseNow); Assert.False(p.CanChoose);
        // With the third flag false, the owner is not yet confirmed finished, so the policy cannot
        // close.
        Assert.False(p.ConfirmOwnerFinished(true, true, false, FinalKind.CleanStopped));
        Assert.True(p.ConfirmOwnerFinished(true, true, true, FinalKind.CleanStopped));
        // A clean stop reported by the owner still counts as Interrupted after the forced close,
        // and consent is cleared.
        Assert.Equal(FinalKind.Interrupted, p.Final); Assert.False(p.Consent); Assert.True(p.CanCloseNow);
    }

    [Fact]
    public void PolicyRefusesAHelloFromAPeerItDidNotCreate()
    {
        OrdinaryPolicy p = new OrdinaryPolicy(true); p.SetSourceChosen(true); p.SetConsent(true); p.Start(Run, Sha);
        // A hello from a peer that the policy did not create ends the session before BEGIN2 is
        // issued.
        Assert.Equal(EffectKind.TerminateOwned, p.AcceptHello(LauncherWire.Hello(Run, Sha), false, true).Kind);
        Assert.False(p.BeginIssued);
    }

    /// <summary>
    /// The report of a clean session of the production profile, as the guard writes it.
    /// </summary>
    private static Dictionary<string, object> Report(OrdinaryProfile f)
    {
        // The grant deadline is the start plus 7200 × 10000000 ticks: 5000000000 + 72000000000 =
        // 77000000000.
        Dictionary<string, object> r = new Dictionary<string, object> {
            { "schema", "expedition.resource-guard.report.v1" }, { "runId", Run }, { "mode", "ordinary-confirmed-self-only" }, { "scenario", "session-catacomb" },
            { "hostSha256", f.HostSha }, { "childSha256", f.ChildSha }, { "manifestSha256", f.CatalogueSha }, { "runtimeSha256", f.RuntimeSha.ToLowerInvariant() }, { "catalogueSha256", f.CatalogueSha }, { "launcherManifestSha256", f.PackageSha },
            { "playerErrorCode", null }, { "sourceReadsObserved", 10 }, { "sourceDoneReads", 10 }, { "ordinaryGrantFrequency", 10000000 }, { "ordinaryGrantStartedTicks", 5000000000 }, { "ordinaryGrantDeadlineTicks", 77000000000 },
            { "stopReason", "completed" }, { "hardWallDeadlineMs", 7200000 }, { "ordinaryGrantLimitMs", 7200000 }, { "cleanupErrors", new object[0] }, { "peakJobCommitBytes", 1000 }, { "peakAnyProcessCommitBytes", 1000 },
            { "hostExitCode", 0 }, { "childExitCode", 0 }, { "childFinalWaitResult", 0 }, { "activeJobProcessesAtEnd", 0 }, { "totalJobProcesses", 2 }, { "jobLimitTerminations", 0 },
            { "jobMemoryLimitBytes", 134217728 }, { "processMemoryLimitBytes", 100663296 }, { "activeProcessLimit", 2 }, { "sourceFactoriesObserved", 1 }, { "sourceConstructorsObserved", 1 }, { "sourceAttachesObserved", 1 } };
        foreach (string yes in new[] { "launcherChannelUsed", "launcherPeerVerified", "launcherBeginAccepted", "successfulCompletion", "realGameAccess", "liveSupported", "hostExitConfirmed", "childExitConfirmed", "jobEmptyConfirmed", "assignedBeforeResume", "sameJobReadyAck" }) r[yes] = true;
        foreach (string no in new[] { "ordinaryLiveEntrypointCompiledOut", "handleInheritance", "breakawayAllowed", "hostFailureNoticeReceived" }) r[no] = false;
        return r;
    }

    /// <summary>
    /// Cases: a clean report, a missing error code, a known failure code, failure with the peer
    /// unverified, a fractional read count, an unknown code, and a deadline one tick late.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, null, "CleanStopped", null)]
    [InlineData("playerErrorCode", "-", null, null, "Unverified", null)]
    [InlineData("playerErrorCode", "game-not-running", null, null, "Failed", "game-not-running")]
    [InlineData("playerErrorCode", "game-not-running", "launcherPeerVerified", false, "Unverified", null)]
    [InlineData("playerErrorCode", "game-not-running", "sourceReadsObserved", 10.5, "Unverified", null)]
    [InlineData("playerErrorCode", "game-over", null, null, "Unverified", null)]
    [InlineData("ordinaryGrantDeadlineTicks", 77000000001, null, null, "Unverified", null)]
    public void ReceiptIsCleanOnlyWhenEveryCheckHolds(string key, object value, string other, object otherValue, string kind, string code)
    {
        OrdinaryProfile profile = OrdinaryBinding.Get();
        Dictionary<string, object> r = Report(profile);
        // A value of "-" removes the key; any other value replaces it.
        if (key != null) { if ("-".Equals(value)) r.Remove(key); else r[key] = value; }
        if (other != null) r[other] = otherValue;
        OrdinaryResult result = OrdinaryReceipts.Evaluate(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(r), Run, profile, true, 0u, false);
        Assert.Equal(kind, result.Kind.ToString()); Assert.Equal(code, result.Error);
    }

    [Fact]
    public void ReceiptWaitsForTheExitAndAForcedEndIsInterrupted()
    {
        OrdinaryProfile profile = OrdinaryBinding.Get();
        string clean = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Report(profile));
        // Before the exit is seen the result is None. A forced end is Interrupted. Exit code 1 or
        // no report at all is Unverified.
        Assert.Equal(FinalKind.None, OrdinaryReceipts.Evaluate(clean, Run, profile, false, 0u, false).Kind);
        Assert.Equal(FinalKind.Interrupted, OrdinaryReceipts.Evaluate(clean, Run, profile, true, 0u, true).Kind);
        Assert.Equal(FinalKind.Unverified, OrdinaryReceipts.Evaluate(clean, Run, profile, true, 1u, false).Kind);
        Assert.Equal(FinalKind.Unverified, OrdinaryReceipts.Evaluate(null, Run, profile, true, 0u, false).Kind);
    }

    [Fact]
    public void WireBuildsOnlyLinesItWouldAccept()
    {
        // A zoom command writes the zoom and then the time.
        Assert.Equal("VIEW2 " + Run + " 3 follow-zoom 0.5 1000.5", LauncherWire.Command(Run, 3, "follow-zoom", 1000.5, true, 0.5));
        // A "-" in the zoom field is accepted for a route action.
        Assert.Equal("route-library-crack", LauncherWire.ParseCommand("VIEW2 " + Run + " 0 route-library-crack - 1", Run).Action);
        PlayerStatus status = LauncherWire.ParseStatus("STATUS2 " + Run + " 4 failed -1 100 game-not-running", Run);
        Assert.Equal("game-not-running", status.ErrorCode); Assert.Equal(-1, status.AcknowledgedSequence);
        // Refused, in order: zoom 3.0, an upper-case run id, a zoom given with overview, a leading
        // zero, a view action sent as control, a doubled space, failed without a code, running
        // with an acknowledgement, paused without one, an unknown error code, remaining above
        // 7200000, and a hello for another profile.
        foreach (Action bad in new Action[] {
            () => LauncherWire.Command(Run, 3, "follow-zoom", 1000, true, 3.0),
            () => LauncherWire.Command("Ordinary-1", 0, "pause", 1000),
            () => LauncherWire.ParseCommand("VIEW2 " + Run + " 0 overview 2 1", Run),
            () => LauncherWire.ParseCommand("CONTROL2 " + Run + " 01 pause 1", Run),
            () => LauncherWire.ParseCommand("CONTROL2 " + Run + " 0 overview 1", Run),
            () => LauncherWire.ParseCommand("CONTROL2 " + Run + "  0 pause 1", Run),
            () => LauncherWire.ParseStatus("STATUS2 " + Run + " 4 failed -1 100 -", Run),
            () => LauncherWire.ParseStatus("STATUS2 " + Run + " 4 running 0 100 -", Run),
            () => LauncherWire.ParseStatus("STATUS2 " + Run + " 4 paused -1 100 -", Run),
            () => LauncherWire.ParseStatus("STATUS2 " + Run + " 4 stopped -1 100 mystery", Run),
            () => LauncherWire.ViewAck(Run, 0, true, 7200001),
            () => LauncherWire.AcceptHello("HELLO2 " + Run + " ordinary-1h " + Sha, Run, Sha) })
            Assert.Throws<LauncherWireError>(bad);
        // A run id may not start with '-' and may have at most 49 characters.
        Assert.False(LauncherWire.RunId("-run")); Assert.False(LauncherWire.RunId(new string('a', 50))); Assert.True(LauncherWire.RunId(new string('a', 49)));
        Assert.True(LauncherWire.Sha(Sha.ToLowerInvariant())); Assert.False(LauncherWire.PipeName("eid-player-" + new string('A', 32)));
    }

    [Fact]
    public void PackageFilesRefuseLinksChangesAndAnotherFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "files-" + Guid.NewGuid().ToString("N")), file = Path.Combine(folder, "a.bin"), link = folder + "-link";
        Directory.CreateDirectory(folder); File.WriteAllText(file, "MZ not a program");
        Action none = delegate { };
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            string hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
            // The hash matches, so Pin succeeds, but a file that only begins "MZ" is refused by
            // Pe.
            using (FileStream pin = OrdinaryFiles.Pin(file, hash.ToLowerInvariant(), none)) Assert.Equal("package-unavailable", Code(() => OrdinaryFiles.Pe(pin, none)));
            Assert.Equal("package-unavailable", Code(() => OrdinaryFiles.Pin(file, Sha, none)));
            System.Diagnostics.Process.Start("ln", "-s \"" + folder + "\" \"" + link + "\"").WaitForExit();
            // A path through the symbolic link is refused as a reparse path even with the file's
            // own hash.
            Assert.Equal("reparse-path-refused", Code(() => OrdinaryFiles.Pin(Path.Combine(link, "a.bin"), hash, none)));
        }
        string launcher = Path.Combine(TestSupport.Resources, "ExpeditionMapAssistant.exe");
        // A real program passes Pe, and the stream is left back at position 0.
        using (FileStream pin = new FileStream(launcher, FileMode.Open, FileAccess.Read)) { OrdinaryFiles.Pe(pin, none); Assert.Equal(0, pin.Position); }
        Assert.Equal("source-settings-required", Code(() => OrdinaryFiles.PinConfirmedChoice(folder, OrdinaryChoice.Normalize(Game), none)));
        File.WriteAllText(Path.Combine(folder, "source-settings.json"), Settings(Game));
        OrdinaryFiles.PinConfirmedChoice(folder, OrdinaryChoice.Normalize(Game), none).Dispose();
        // A choice on another drive does not match the saved folder.
        Assert.Equal("source-settings-invalid", Code(() => OrdinaryFiles.PinConfirmedChoice(folder, OrdinaryChoice.Normalize(Game.Replace("D:", "E:")), none)));
        // The receipt is padded to 65537 bytes, and reading it fails with "control-unavailable".
        Directory.CreateDirectory(Path.Combine(folder, "runs", Run)); File.WriteAllText(Path.Combine(folder, "runs", Run, "guard.json"), new string(' ', 65537));
        Assert.Equal("control-unavailable", Code(() => OrdinaryFiles.ReadReceipt(folder, Run, none)));
        // The link is deleted before the folder it points to.
        File.Delete(link); Directory.Delete(folder, true);
    }
}
