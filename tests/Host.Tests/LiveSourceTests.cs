/*
 * LiveSource against the game stand-in (stubs/game), laid out by stubs/game/layout.sh in a folder
 * of the test's own and saved there as the launcher saves it: the pose, foreground and client area
 * it reads as typed input moves the player, and a game process it may not read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Expedition.Raster.PortableProfile;
using Expedition.Raster.SessionProfile;
using ExpeditionMap.Portable;
using ExpeditionMapHost;
using Xunit;

/// <summary>
/// Each instance gets its own temporary root, and every game it starts is recorded so that Dispose
/// can end it.
/// </summary>
public class LiveSourceTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps each test's game folder and settings file apart from every
    /// other test's.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "eid-live-" + Guid.NewGuid().ToString("N"));
    readonly List<Process> games = new List<Process>();
    /// <summary>
    /// The grant is created with readiness true and read on the real Stopwatch. The gate's child is
    /// a Window whose Alive starts as true.
    /// </summary>
    readonly Gate gate = new Gate(new RealClock(), SessionGrant.CreateForUserStart(true, Stopwatch.Frequency, Stopwatch.GetTimestamp)) { Child = new Window() };

    /// <summary>
    /// The saved "D:/..." path is joined under root, which is the form the settings reader returns,
    /// as the session tests assert.
    /// </summary>
    string Folder { get { return Path.Combine(root, "D:/SteamLibrary/steamapps/common/Expedition Into Darkness Demo"); } }
    /// <summary>
    /// Lays out the D: game folder, saves it as the chosen folder and reads it back as the host
    /// does, from the test's folder as the working directory.
    /// </summary>
    Options Lay()
    {
        // Runs the layout script with the root and the drive letter, and waits for it to finish
        // before any files are written beside it.
        Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(TestSupport.Root, "stubs/game/layout.sh") + "\" \"" + root + "\" D:") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
        // The settings file holds exactly the two keys the reader demands.
        File.WriteAllText(Path.Combine(root, "source-settings.json"), "{\"schema\":\"eid.source-settings.v1\",\"gameDirectory\":\"D:/SteamLibrary/steamapps/common/Expedition Into Darkness Demo\"}");
        Directory.SetCurrentDirectory(root);
        // The guard callback does nothing here, because these tests do not count guard calls.
        SourceSelection selected = ProfilePaths.ReadSourceSettingsAfterAck(root, delegate { });
        // The folder and manifest come from the reader's result, not from Folder, so the source
        // uses whatever path the reader resolved.
        return new Options { Mode = "live", Confirmation = true, GameDirectory = selected.GameDirectory, Manifest = selected.Manifest };
    }
    /// <summary>
    /// Starts the executable from the laid-out folder, with standard input and output redirected.
    /// </summary>
    Process Play(string arguments = "")
    {
        Process game = Process.Start(new ProcessStartInfo(Path.Combine(Folder, "Expedition Into Darkness.exe"), arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Folder });
        // The process is recorded at once, so Dispose kills it even if an assertion fails later.
        games.Add(game);
        // With no arguments, one output line is read and dropped before returning, so the process
        // has written it before the test attaches. With arguments, nothing is read.
        if (arguments == "") game.StandardOutput.ReadLine();
        return game;
    }
    /// <summary>
    /// After each command, one output line is read, so the game has answered that command before
    /// the next Read.
    /// </summary>
    static void Type(Process game, string line) { game.StandardInput.WriteLine(line); game.StandardOutput.ReadLine(); }
    string Code(Options options)
    {
        // Attach must throw HostStop. PlayerErrors.From turns it into the code the player would
        // see, and the source is disposed either way.
        using (LiveSource source = new LiveSource(options)) return PlayerErrors.From(Assert.Throws<HostStop>(() => source.Attach(gate)));
    }
    public void Dispose()
    {
        // A game is killed only if it is still running, and every game is waited for, so nothing
        // is left running in the folder that is about to be deleted.
        foreach (Process game in games) { if (!game.HasExited) game.Kill(); game.WaitForExit(); }
        // The working directory is moved off root first, because the root is about to be deleted.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(root, true);
    }

    [Fact]
    public void ReadsThePlayerTheTesterMoves()
    {
        Options options = Lay();
        Process game = Play();
        using (LiveSource source = new LiveSource(options))
        {
            source.Attach(gate);
            Observation seen = source.Read(gate);
            Assert.True(seen.Foreground && seen.Pose.mapEnum == 1 && seen.Reason == null);
            Assert.Equal(new[] { 80.894, 1.109, 72.146, 0, 1 }, new[] { seen.Pose.position.x, seen.Pose.position.y, seen.Pose.position.z, seen.Pose.forward.x, seen.Pose.forward.z }, new Near());
            Assert.Equal(new[] { 100, 100, 1280, 720, 96 }, new[] { seen.Client.X, seen.Client.Y, seen.Client.Width, seen.Client.Height, seen.Client.Dpi });
            // Together the four commands move x by +2, y by +4 and z by -3, turn forward from +z
            // to +x, and leave the game out of the foreground.
            Type(game, "up"); Type(game, "move 2 -3"); Type(game, "face 90"); Type(game, "back");
            seen = source.Read(gate);
            Assert.False(seen.Foreground);
            Assert.Equal(new[] { 82.894, 5.109, 69.146, 1, 0 }, new[] { seen.Pose.position.x, seen.Pose.position.y, seen.Pose.position.z, seen.Pose.forward.x, seen.Pose.forward.z }, new Near());
            Assert.NotNull(seen.Client);
            // A NaN coordinate yields no pose and the reason "sample-unstable" instead of an
            // exception.
            Type(game, "at nan 1 1");
            seen = source.Read(gate);
            Assert.True(seen.Pose == null && seen.Reason == "sample-unstable");
            game.StandardInput.WriteLine("quit");
            game.WaitForExit();
            // Once the game has exited, the next Read throws HostStop, which maps to
            // "game-session-ended".
            Assert.Equal("game-session-ended", PlayerErrors.From(Assert.Throws<HostStop>(() => source.Read(gate))));
        }
    }

    [Fact]
    public void AGameItMayNotReadGivesAccessUnavailable()
    {
        Options options = Lay();
        // The file takes the game's name but runs /bin/sleep, so a process matches by path but its
        // contents are not the game's.
        File.Copy("/bin/sleep", Path.Combine(Folder, "Expedition Into Darkness.exe"), true);
        // The argument "30" keeps the process alive for the test and skips the read of a first
        // output line.
        Process sleeper = Play("30");
        // Until its exec is done, the process is still a copy of the test.
        while (!File.ReadAllText("/proc/" + sleeper.Id + "/cmdline").Contains("Expedition Into Darkness.exe")) Thread.Sleep(10);
        Assert.Equal("access-unavailable", Code(options));
    }

    sealed class Near : IEqualityComparer<double>
    {
        /// <summary>
        /// A tolerance of 1e-4 absorbs rounding in the coordinates read from the game.
        /// </summary>
        public bool Equals(double a, double b) { return Math.Abs(a - b) < 1e-4; }
        /// <summary>
        /// Every value hashes to zero, so values that are equal within the tolerance never get
        /// different hashes.
        /// </summary>
        public int GetHashCode(double value) { return 0; }
    }
}
