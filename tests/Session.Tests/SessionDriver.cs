/*
 * What the session tests run on: a copy of the built package with the game stand-in laid out in
 * it and the folder saved, the launcher's own code run with that copy as its package folder (an
 * app domain whose base folder is the copy's resources/, so OrdinaryFiles.Root() is that folder),
 * the game moved by typed input, and the processes a session starts found by the copy's path, so
 * that every one is ended afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Expedition.PlayerLauncher.Ordinary;
using Xunit;

/// <summary>
/// What the launcher shows and holds at one moment; the heading and detail are in the selected
/// language.
/// </summary>
[Serializable]
public sealed class Seen
{
    public string Stage, Final, Error, Route, Language, Heading, Detail, Run;
    public int Zoom, Remaining;
    public bool Pending, CanStart, Begun;
    public override string ToString() { return Stage + " " + Final + " " + Error + " " + Heading + ": " + Detail; }
}

/// <summary>
/// The launcher's controller over the production pins, inside the package copy's domain. A thread
/// of its own ticks it every 20 ms, as the launcher window's timer does, so that the test may
/// wait on other things meanwhile.
/// </summary>
public sealed class Launcher : MarshalByRefObject
{
    private readonly OrdinaryController controller = new OrdinaryController(OrdinaryBinding.Get());
    private volatile bool stopped;
    private readonly Thread ticker;

    public Launcher()
    {
        ticker = new Thread(() => { while (!stopped) { lock (controller) controller.Tick(); Thread.Sleep(20); } }) { IsBackground = true };
        ticker.Start();
    }
    public override object InitializeLifetimeService() { return null; }

    /// <summary>
    /// One player action (consent, start, pause, resume, stop, or a view action with its
    /// density) and what the launcher shows right after it.
    /// </summary>
    public Seen Do(string action, double density = 0)
    {
        lock (controller)
        {
            if (action == "consent") controller.SetConsent(true);
            else if (action == "start") controller.Start();
            else if (action == "pause" || action == "resume") controller.PauseOrResume();
            else if (action == "stop") controller.Stop();
            else controller.View(action, density);
            return Look();
        }
    }

    public Seen Look()
    {
        lock (controller)
        {
            OrdinaryPolicy p = controller.Policy;
            SessionText text = OrdinaryText.Read(p, controller.SelectedLanguage == "zh");
            return new Seen {
                Stage = p.Stage.ToString(), Final = p.Final.ToString(), Error = p.ErrorCode, Route = p.ConfirmedRouteAction, Run = p.RunId,
                Language = (string)typeof(OrdinaryController).GetField("confirmedLanguage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller),
                Heading = text.Heading, Detail = text.Detail, Zoom = controller.ConfirmedZoomIndex, Remaining = controller.DisplayRemainingMs,
                Pending = p.Pending, CanStart = p.CanStart, Begun = p.BeginIssued };
        }
    }

    /// <summary>
    /// The process id of the guard the launcher started for the session it owns.
    /// </summary>
    public int GuardPid
    {
        get
        {
            object guard = typeof(OrdinaryController).GetField("operation", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
            return (int)(uint)guard.GetType().GetField("pid", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(guard);
        }
    }

    /// <summary>
    /// Stops ticking and ends a session still owned as the launcher does when it fails.
    /// </summary>
    public void End() { stopped = true; ticker.Join(); controller.FatalOriginalStop(); }
}

/// <summary>
/// The launcher program itself in the package copy's domain: AppEntry.Main on an STA thread, its
/// window driven through its controls as a player clicks them.
/// </summary>
public sealed class LauncherProgram : MarshalByRefObject
{
    private Thread ui;
    private object exit;
    private Form form;

    public override object InitializeLifetimeService() { return null; }

    public void Run()
    {
        MethodInfo main = typeof(OrdinaryForm).Assembly.GetType("Expedition.PlayerLauncher.Ordinary.AppEntry").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        ui = new Thread(() => exit = main.Invoke(null, new object[] { new string[0] }));
        ui.IsBackground = true;
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        for (Stopwatch clock = Stopwatch.StartNew(); form == null && clock.ElapsedMilliseconds < 30000; Thread.Sleep(50))
            form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated);
    }

    private static IEnumerable<Control> All(Control control) { yield return control; foreach (Control child in control.Controls) foreach (Control inner in All(child)) yield return inner; }
    /// <summary>
    /// The texts the window shows.
    /// </summary>
    public string[] Texts() { return (string[])form.Invoke((Func<string[]>)(() => All(form).Where(c => c.Visible).Select(c => c.Text).ToArray())); }
    public void Click(string text)
    {
        form.Invoke((Action)(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(All(form).First(c => c.Text == text), new object[] { EventArgs.Empty })));
    }
    public void Close() { form.Invoke((Action)form.Close); }
    public bool Open { get { return ui.IsAlive && !form.IsDisposed; } }
    /// <summary>
    /// Main's return value once it has returned within the time given, else null.
    /// </summary>
    public object Exit(int milliseconds) { return ui.Join(milliseconds) ? exit : null; }
}

/// <summary>
/// A copy of the built package in a folder of its own, with the game laid out in it (D: unless
/// another drive is given), the D: folder saved as the chosen one, the game started from there
/// unless asked not to, and the launcher in the copy's domain.
/// </summary>
public sealed class Package : IDisposable
{
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "eid-session-" + Guid.NewGuid().ToString("N"));
    internal string Resources { get { return Path.Combine(Folder, "resources"); } }
    internal readonly AppDomain Domain;
    internal readonly Launcher Launcher;
    internal Process Game;
    private readonly List<Process> games = new List<Process>();

    internal Package(bool play = true)
    {
        // The launcher's pipe writes wait at most 100 ms for a pool thread, and the tests run on
        // (and block) pool threads, which the launcher program does not.
        ThreadPool.SetMinThreads(16, 16);
        foreach (string file in Directory.GetFiles(TestSupport.Package, "*", SearchOption.AllDirectories))
        {
            string name = file.Substring(TestSupport.Package.Length + 1);
            if (name.StartsWith("resources/runs/") || name.StartsWith("resources/D:/") || name.StartsWith("resources/E:/") || name == "resources/source-settings.json") continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, name)));
            File.Copy(file, Path.Combine(Folder, name));
        }
        string game = Lay("D:");
        File.WriteAllText(Path.Combine(Resources, "source-settings.json"), "{\"schema\":\"eid.source-settings.v1\",\"gameDirectory\":\"D:/SteamLibrary/steamapps/common/Expedition Into Darkness Demo\"}");
        if (play) Game = Play(game);
        Domain = AppDomain.CreateDomain(Folder, null, new AppDomainSetup { ApplicationBase = Resources });
        Launcher = (Launcher)Domain.CreateInstanceFromAndUnwrap(typeof(Launcher).Assembly.Location, typeof(Launcher).FullName);
    }

    /// <summary>
    /// Lays out the game under the drive with stubs/game/layout.sh and gives its folder.
    /// </summary>
    internal string Lay(string drive)
    {
        using (Process layout = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(TestSupport.Root, "stubs/game/layout.sh") + "\" \"" + Resources + "\" " + drive) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string folder = layout.StandardOutput.ReadLine();
            layout.WaitForExit();
            return folder;
        }
    }
    internal Process Play(string folder)
    {
        Process game = Process.Start(new ProcessStartInfo(Path.Combine(folder, "Expedition Into Darkness.exe")) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = folder });
        games.Add(game);
        game.StandardOutput.ReadLine();
        return game;
    }
    /// <summary>
    /// Types a line into the game and takes its answer.
    /// </summary>
    internal void Type(string line) { Game.StandardInput.WriteLine(line); Game.StandardOutput.ReadLine(); }

    /// <summary>
    /// Waits at most the time given for what the launcher shows to satisfy the condition.
    /// </summary>
    internal Seen Until(Func<Seen, bool> done, int milliseconds = 30000)
    {
        Seen seen = Launcher.Look();
        for (Stopwatch clock = Stopwatch.StartNew(); !done(seen); seen = Launcher.Look())
        {
            if (clock.ElapsedMilliseconds > milliseconds) throw new TimeoutException(seen.ToString());
            Thread.Sleep(20);
        }
        return seen;
    }
    /// <summary>
    /// Consent, Start, and the session running.
    /// </summary>
    internal Seen Start()
    {
        Launcher.Do("consent");
        Assert.Equal("Preparing…", Launcher.Do("start").Heading);
        return Until(s => s.Stage == "Running");
    }
    /// <summary>
    /// Consent, Start, and the session's end.
    /// </summary>
    internal Seen Ended()
    {
        Launcher.Do("consent");
        Launcher.Do("start");
        return Until(s => s.Stage == "Ended");
    }
    /// <summary>
    /// A view action sent once 100 ms have passed since the last and confirmed back.
    /// </summary>
    internal Seen View(string action, double density = 0)
    {
        Thread.Sleep(150);
        Assert.True(Launcher.Do(action, density).Pending, action);
        return Until(s => !s.Pending);
    }
    /// <summary>
    /// A report written in the run's folder (host.json, guard.json).
    /// </summary>
    internal Dictionary<string, object> Report(string run, string name)
    {
        return (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(Resources, "runs", run, name)));
    }
    /// <summary>
    /// The processes running a program of this copy whose command line holds all the words.
    /// </summary>
    internal int[] Pids(params string[] words) { return TestSupport.Pids(Folder, words); }
    /// <summary>
    /// Waits at most 5 s for every process of the run to end.
    /// </summary>
    internal void Gone(string run)
    {
        for (Stopwatch clock = Stopwatch.StartNew(); Pids(run).Length != 0; Thread.Sleep(50)) Assert.True(clock.ElapsedMilliseconds < 5000, "still running");
    }
    internal static void Kill(int pid) { try { using (Process process = Process.GetProcessById(pid)) { process.Kill(); process.WaitForExit(5000); } } catch (ArgumentException) { } catch (InvalidOperationException) { } }

    public void Dispose()
    {
        try { Launcher.End(); } catch (Exception) { }
        foreach (string part in new[] { "RasterGuard.exe", "RasterHost.exe", "RasterOverlay.exe", "" }) foreach (int pid in Pids(part)) Kill(pid);
        foreach (Process game in games) { if (!game.HasExited) game.Kill(); game.WaitForExit(); game.Dispose(); }
        try { AppDomain.Unload(Domain); } catch (Exception) { }
        Directory.Delete(Folder, true);
    }
}
