/*
 * Whole sessions as a player runs them (issue 6): the launcher's own code over a copy of the built
 * package, the guard, host and map window as real processes, and the game stand-in moved by typed
 * input. Start, pause and resume, the view controls, stop, closing the launcher window during a
 * session, and each failure as the player reads it. Windows need a display (xvfb-run).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class SessionTests
{
    [Fact]
    public void StartRunsASessionWhoseMapFollowsThePlayer()
    {
        using (Package package = new Package())
        {
            Assert.Equal("Ready to start", package.Launcher.Do("consent").Heading);
            Assert.Equal("Preparing…", package.Launcher.Do("start").Heading);
            Seen seen = package.Until(s => s.Stage == "Running");
            Assert.Equal("Session active", seen.Heading);
            Thread.Sleep(1500);
            int later = package.Launcher.Look().Remaining;
            Assert.InRange(seen.Remaining, 7140000, 7200000);
            Assert.InRange(later, seen.Remaining - 20000, seen.Remaining - 1000);
            // The overview shows the whole floor, so the marker stands where the player does.
            package.View("overview");
            package.Type("front");
            int floor = Shot.LayerColour(0);
            Shot.Until(shot => shot.At(shot.Box(floor), 80.894, 72.146) == Shot.Marker);
            package.Type("move 30 20");
            Shot.Until(shot => shot.At(shot.Box(floor), 110.894, 92.146) == Shot.Marker && shot.At(shot.Box(floor), 80.894, 72.146) == floor);
            package.Launcher.Do("stop");
            package.Until(s => s.Stage == "Ended");
            Dictionary<string, object> host = package.Report(seen.Run, "host.json");
            Assert.True((int)host["reads"] > 10 && (int)host["sends"] > 10, string.Join(" ", host));
        }
    }

    [Fact]
    public void PauseHidesTheMarkerAndResumeShowsItWithTheNextPose()
    {
        using (Package package = new Package())
        {
            package.Start();
            Assert.Equal("Pausing…", package.Launcher.Do("pause").Heading);
            Assert.Equal("Paused", package.Until(s => s.Stage == "Paused").Heading);
            Shot.Until(shot => shot.Box(Shot.Marker)[2] == -1);
            Assert.Equal("Resuming…", package.Launcher.Do("resume").Heading);
            Assert.Equal("Session active", package.Until(s => s.Stage == "Running").Heading);
            package.Type("front");
            Shot.Until(shot => shot.Box(Shot.Marker)[2] != -1);
        }
    }

    [Fact]
    public void EachViewControlIsAppliedInTheMapWindowAndConfirmed()
    {
        using (Package package = new Package())
        {
            Seen seen = package.Start();
            Assert.Equal(4, seen.Zoom);
            double[] zooms = { 0.5, 1, 2, 4, 8, 16 };
            for (int i = 0; i < zooms.Length; i++) Assert.Equal(i, package.View("follow-zoom", zooms[i]).Zoom);
            package.View("overview");
            package.View("restore-follow");
            foreach (string route in new[] { "route-four-maidens", "route-library", "route-library-center", "route-abbey", "route-masonry-rope", "route-library-crack", "route-auto" })
                Assert.Equal(route, package.View(route).Route);
            // A language is chosen at once and sent by the next tick; it counts once the map
            // window has applied it.
            Assert.Equal("会话进行中", package.Launcher.Do("language-zh").Heading);
            package.Until(s => s.Language == "zh" && !s.Pending);
            Thread.Sleep(150);
            package.Launcher.Do("language-en");
            seen = package.Until(s => s.Language == "en" && !s.Pending);
            package.Launcher.Do("stop");
            Assert.Equal("CleanStopped", package.Until(s => s.Stage == "Ended").Final);
            Dictionary<string, object> host = package.Report(seen.Run, "host.json");
            Assert.Equal(17, host["viewApplied"]);
            Assert.Equal(0, host["viewUnavailable"]);
        }
    }

    [Fact]
    public void StopEndsTheSessionCleanAndANewOneNeedsConsentAgain()
    {
        using (Package package = new Package())
        {
            string run = package.Start().Run;
            Assert.Equal("Stopping…", package.Launcher.Do("stop").Heading);
            Seen ended = package.Until(s => s.Stage == "Ended");
            Assert.Equal("CleanStopped", ended.Final);
            Assert.Equal("Session ended", ended.Heading);
            Assert.Equal("Start a new session when you are ready.", ended.Detail);
            Assert.Equal("completed", package.Report(run, "guard.json")["stopReason"]);
            Assert.False(ended.CanStart);
            Assert.NotEqual(run, package.Start().Run);
            package.Launcher.Do("stop");
            package.Until(s => s.Stage == "Ended");
            // Stop pressed once the guard has greeted the launcher and reported that it prepares,
            // before the host attaches, is answered at once and ends the session that has not
            // begun.
            package.Launcher.Do("consent");
            package.Launcher.Do("start");
            package.Until(s => s.Begun);
            Thread.Sleep(300);
            Assert.Equal("Preparing…", package.Launcher.Look().Heading);
            Assert.Equal("StopPending", package.Launcher.Do("stop").Stage);
            ended = package.Until(s => s.Stage == "Ended");
            Assert.Equal("Failed user-stopped Stopped at your request.", ended.Final + " " + ended.Error + " " + ended.Detail);
        }
    }

    /// <summary>
    /// The launcher program from its entry: consent and Start clicked in its window, the window
    /// closed during the session. It stays open, stopping, until the guard has ended the session
    /// cleanly, and Main returns 0.
    /// </summary>
    [Fact]
    public void ClosingTheWindowStopsTheSessionFirstAndExitsZero()
    {
        using (Package package = new Package())
        {
            LauncherProgram program = (LauncherProgram)package.Domain.CreateInstanceFromAndUnwrap(typeof(LauncherProgram).Assembly.Location, typeof(LauncherProgram).FullName);
            program.Run();
            program.Click("I confirm: read only my own position from this game");
            program.Click("Start");
            for (Stopwatch clock = Stopwatch.StartNew(); !program.Texts().Contains("Session active"); Thread.Sleep(50))
                Assert.True(clock.ElapsedMilliseconds < 30000, string.Join(" | ", program.Texts()));
            program.Close();
            Assert.True(program.Open);
            Assert.Contains("Stopping…", program.Texts());
            Assert.Equal(0, program.Exit(10000));
            string run = Path.GetFileName(Directory.GetDirectories(Path.Combine(package.Resources, "runs")).Single());
            Assert.Equal("completed", package.Report(run, "guard.json")["stopReason"]);
        }
    }

    /// <summary>
    /// Ends a session started with what is set up and gives the error text the launcher shows.
    /// </summary>
    private static string Failure(Package package, string code)
    {
        Seen ended = package.Ended();
        Assert.Equal("Failed " + code + " Could not continue", ended.Final + " " + ended.Error + " " + ended.Heading);
        return ended.Detail;
    }

    [Fact]
    public void MistakesBeforeTheSessionReachThePlayer()
    {
        using (Package package = new Package(false))
        {
            Assert.Equal("Enter Catacomb in the game, then try again.", Failure(package, "game-not-running"));
            Process other = package.Play(package.Lay("E:"));
            Assert.Equal("The running game does not match the selected folder.", Failure(package, "selected-game-mismatch"));
            other.Kill();
            string manifest = Path.Combine(package.Resources, "D:/SteamLibrary/steamapps/appmanifest_5041080.acf");
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("25132541", "25132540"));
            Assert.Equal("This game version is not supported yet.", Failure(package, "game-version-unsupported"));
            File.Delete(Path.Combine(package.Resources, "D:/SteamLibrary/steamapps/common/Expedition Into Darkness Demo/UnityPlayer.dll"));
            Assert.Equal("Required game files are missing.", Failure(package, "game-files-missing"));
            // The guard pins the host; its report names the package it was built for.
            File.AppendAllText(Path.Combine(package.Resources, "RasterHost.exe"), "x");
            Assert.Equal("The complete helper package could not be checked.", Failure(package, "package-unavailable"));
        }
    }

    [Fact]
    public void EndsDuringTheSessionReachThePlayer()
    {
        using (Package package = new Package())
        {
            package.Start();
            package.Type("quit");
            Assert.Equal("The game session changed. Start again when ready.", package.Until(s => s.Stage == "Ended").Detail);
            Assert.Equal("game-session-ended", package.Launcher.Look().Error);
            package.Game = package.Play(Path.GetDirectoryName(package.Game.StartInfo.FileName));
            string run = package.Start().Run;
            foreach (int pid in package.Pids("RasterOverlay.exe", run)) Package.Kill(pid);
            Seen seen = package.Until(s => s.Stage == "Ended");
            Assert.Equal("Failed map-window-stopped The map window stopped.", seen.Final + " " + seen.Error + " " + seen.Detail);
            package.Start();
            Package.Kill(package.Launcher.GuardPid);
            seen = package.Until(s => s.Stage == "Ended");
            // Without the guard's report the end cannot be checked: the code's own outcome.
            Assert.Equal("Unverified Session stopped: The helper exited. Its final report could not be checked.", seen.Final + " " + seen.Heading + ": " + seen.Detail);
            package.Gone(seen.Run);
        }
    }

    /// <summary>
    /// Stop pressed while a pause is unanswered ends the guard at once, and with it (its job
    /// closing) the host and the map window.
    /// </summary>
    [Fact]
    public void StopWhileACommandIsUnansweredEndsEveryPartAtOnce()
    {
        using (Package package = new Package())
        {
            string run = package.Start().Run;
            package.Launcher.Do("pause");
            Assert.Equal("Cleanup", package.Launcher.Do("stop").Stage);
            Seen seen = package.Until(s => s.Stage == "Ended");
            Assert.Equal("Interrupted Session stopped", seen.Final + " " + seen.Heading);
            package.Gone(run);
        }
    }
}
