/*
 * Tests of part 1's jobs as a user meets them: the top program's package check, its start of the
 * launcher and its warning on an unsupported argument, run from a copy of the built package; the
 * launcher window's states through OrdinaryController and OrdinaryForm as AppEntry joins them (no
 * saved folder, a restored one, consent, a broken settings file, a folder picked in the dialog,
 * Chinese); closing the launcher with no session. Windows need a display (xvfb-run).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Expedition.PlayerLauncher.Ordinary;
using Xunit;

public class LauncherTests
{
    private const string Saved = "{\"schema\":\"eid.source-settings.v1\",\"gameDirectory\":\"D:/SteamLibrary/steamapps/common/Expedition Into Darkness Demo\"}";

    /// <summary>
    /// A fresh folder holding the given files of the built package under the same names.
    /// </summary>
    private static string Copy(params string[] names)
    {
        string folder = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        foreach (string name in names) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name))); File.Copy(Path.Combine(TestSupport.Package, name), Path.Combine(folder, name)); }
        return folder;
    }
    private static Process Run(string exe, string arguments = "")
    {
        return Process.Start(new ProcessStartInfo(exe, arguments) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
    }

    [Fact]
    public void PackageCheckPassesOnTheBuildAndFailsWhenTheLauncherChangesOrGoes()
    {
        string folder = Copy("ExpeditionMapAssistant.exe", "ExpeditionMapAssistant.exe.config", "resources/ExpeditionMapAssistant.exe"), top = Path.Combine(folder, "ExpeditionMapAssistant.exe"), launcher = Path.Combine(folder, "resources", "ExpeditionMapAssistant.exe");
        Func<int> check = () => { using (Process p = Run(top, "--check-package")) { Assert.True(p.WaitForExit(20000)); return p.ExitCode; } };
        Assert.Equal(0, check());
        File.AppendAllText(launcher, "x");
        Assert.Equal(1, check());
        File.Delete(launcher);
        Assert.Equal(1, check());
        Directory.Delete(folder, true);
    }

    [Fact]
    public void StartingThePackageOpensTheLauncherWindow()
    {
        string folder = Copy("ExpeditionMapAssistant.exe", "ExpeditionMapAssistant.exe.config", "resources/ExpeditionMapAssistant.exe", "resources/ExpeditionMapAssistant.exe.config", "resources/libkernel32.so");
        using (Process p = Run(Path.Combine(folder, "ExpeditionMapAssistant.exe")))
        {
            Assert.True(p.WaitForExit(20000));
            Assert.Equal(0, p.ExitCode);
        }
        X.Close(X.Wait("Expedition Map Assistant", "Choose the game folder"));
        // The launcher is no child of the test: it has ended once no process runs from the copy.
        for (int wait = 0; wait < 100 && TestSupport.Pids(folder).Length != 0; wait++) System.Threading.Thread.Sleep(100);
        Assert.Empty(TestSupport.Pids(folder));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void AnUnsupportedArgumentShowsTheWarningAndExitsOne()
    {
        string folder = Copy("ExpeditionMapAssistant.exe", "ExpeditionMapAssistant.exe.config", "resources/ExpeditionMapAssistant.exe");
        using (Process p = Run(Path.Combine(folder, "ExpeditionMapAssistant.exe"), "--start"))
        {
            IntPtr warning = X.Wait("Expedition Map Assistant", "OK");
            Assert.False(p.HasExited);
            X.Close(warning);
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(1, p.ExitCode);
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ClosingTheLauncherWithNoSessionExitsZero()
    {
        string folder = Copy("resources/ExpeditionMapAssistant.exe", "resources/ExpeditionMapAssistant.exe.config", "resources/libkernel32.so");
        using (Process p = Run(Path.Combine(folder, "resources", "ExpeditionMapAssistant.exe")))
        {
            IntPtr window = X.Wait("Expedition Map Assistant", "Choose the game folder");
            X.Close(window);
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(0, p.ExitCode);
        }
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// The launcher's window over the production profile, with source-settings.json in the
    /// package folder, which for these tests is the test assembly's folder, holding text (or
    /// absent when null).
    /// </summary>
    private static OrdinaryForm Window(string settings)
    {
        string path = Path.Combine(OrdinaryFiles.Root(), "source-settings.json");
        if (settings == null) { File.Delete(path); } else { File.WriteAllText(path, settings); }
        return new OrdinaryForm(new OrdinaryController(OrdinaryBinding.Get()));
    }
    private static List<string> Texts(Control control) { List<string> all = new List<string> { control.Text }; foreach (Control child in control.Controls) { all.AddRange(Texts(child)); } return all; }
    private static Control Find(Control control, string text) { return control.Text == text ? control : control.Controls.Cast<Control>().Select(child => Find(child, text)).FirstOrDefault(found => found != null); }
    private static void Click(Control control, string text) { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Find(control, text), new object[] { EventArgs.Empty }); }
    private const string Consent = "I confirm: read only my own position from this game";

    [Fact]
    public void TheWindowShowsEachStateBeforeASession()
    {
        using (OrdinaryForm form = Window(null))
        {
            Assert.Contains("Choose the game folder", Texts(form));
            Assert.False(Find(form, Consent).Enabled);
            Assert.False(Find(form, "Start").Enabled);
        }
        using (OrdinaryForm form = Window(Saved))
        {
            Assert.Contains("Game folder: D:/SteamLibrary/steamapps/common/Expedition Into Darkness Demo", Texts(form));
            Assert.Contains("Confirmation required", Texts(form));
            Click(form, Consent);
            Assert.Contains("Ready to start", Texts(form));
            Assert.True(Find(form, "Start").Enabled);
        }
        using (OrdinaryForm form = Window(Saved.Replace("}", ",\"x\":1}")))
        {
            Assert.Contains("Check the game folder", Texts(form));
            Assert.Contains("Select the Steam Demo folder again.", Texts(form));
        }
    }

    /// <summary>
    /// The dialog is answered from inside its own loop: the first folder under the top one is
    /// picked and OK pressed. That folder has no drive letter, so the choice is refused and the
    /// saved one cleared, while the file stays as it was.
    /// </summary>
    [Fact]
    public void AFolderPickedInTheDialogIsRefused()
    {
        using (OrdinaryForm form = Window(Saved))
        using (Timer answer = new Timer { Interval = 200 })
        {
            Click(form, Consent);
            answer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form && Find(open, "OK") != null);
                if (dialog == null) return;
                answer.Stop();
                TreeView tree = (TreeView)dialog.Controls.Cast<Control>().First(c => c is TreeView);
                tree.SelectedNode = tree.Nodes[0].Nodes[0];
                ((Button)Find(dialog, "OK")).PerformClick();
            };
            answer.Start();
            Click(form, "Choose game folder…");
            Assert.Contains("Check the game folder", Texts(form));
            Assert.Contains("Game folder: not chosen", Texts(form));
            Assert.False(Find(form, "Start").Enabled);
            Assert.Equal(Saved, File.ReadAllText(Path.Combine(OrdinaryFiles.Root(), "source-settings.json")));
        }
    }

    [Fact]
    public void ChineseSwitchesEveryText()
    {
        using (OrdinaryForm form = Window(null))
        {
            List<string> english = Texts(form);
            Click(form, "中文");
            Assert.Contains("请选择游戏目录", Texts(form));
            Assert.Equal(new[] { "", "0.5×", "1×", "2×", "4×", "8×", "16×", "English", "中文" }.OrderBy(t => t), english.Intersect(Texts(form)).OrderBy(t => t));
        }
    }

    /// <summary>
    /// The display the tests run on, to find a program's window by its title and close it as a
    /// window manager's close button does (WM_DELETE_WINDOW). Mono names each control's window
    /// with its text.
    /// </summary>
    private static class X
    {
        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
        [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool existing);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref Message message);
        [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
        [StructLayout(LayoutKind.Sequential, Size = 192)] private struct Message { internal int Type; internal IntPtr Serial; internal int SendEvent; internal IntPtr Display, Window, Kind; internal int Format; internal IntPtr Atom, Time; }
        private static readonly IntPtr Display = XOpenDisplay(IntPtr.Zero);

        private static IEnumerable<IntPtr> Tree(IntPtr window)
        {
            IntPtr root, parent, children; int count;
            yield return window;
            if (XQueryTree(Display, window, out root, out parent, out children, out count) == 0 || count == 0) yield break;
            for (int i = 0; i < count; i++) foreach (IntPtr inner in Tree(Marshal.ReadIntPtr(children, i * IntPtr.Size))) yield return inner;
        }
        private static string Name(IntPtr window) { IntPtr name; return XFetchName(Display, window, out name) != 0 && name != IntPtr.Zero ? Marshal.PtrToStringAnsi(name) : null; }
        /// <summary>
        /// Waits at most 20 s for a window with the title that shows the text among its parts.
        /// </summary>
        internal static IntPtr Wait(string title, string text)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 20000) { IntPtr found = Tree(XDefaultRootWindow(Display)).FirstOrDefault(w => Name(w) == title && Tree(w).Any(part => Name(part) == text)); if (found != IntPtr.Zero) return found; System.Threading.Thread.Sleep(100); }
            throw new TimeoutException(title + ": " + text);
        }
        internal static void Close(IntPtr window)
        {
            Message message = new Message { Type = 33, Display = Display, Window = window, Kind = XInternAtom(Display, "WM_PROTOCOLS", false), Format = 32, Atom = XInternAtom(Display, "WM_DELETE_WINDOW", false) };
            XSendEvent(Display, window, false, IntPtr.Zero, ref message); XFlush(Display);
        }
    }
}
