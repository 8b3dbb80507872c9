/*
 * The live source: reads the player's own pose from the running game that the saved folder names,
 * through the calls any reader of another process makes (psapi, kernel32, user32). Attach checks
 * the folder's game files and the build its app manifest names, finds that folder's game among the
 * running processes by its image path, opens it and finds its GameAssembly.dll module. Each Read
 * takes the pose at the probed address in that module, whether the game's window is in the
 * foreground, and where its client area lies on screen. Every failure is a player code:
 * game-files-missing, game-version-unsupported, game-not-running, selected-game-mismatch,
 * access-unavailable or game-session-ended.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Expedition.Raster.SessionProfile;
using ExpeditionMapHost;
using ExpeditionMapOverlay;
using ExpeditionResourceGuard;

namespace ExpeditionMap.Portable
{
    internal sealed class LiveSource : ISource
    {
        const string Game = "Expedition Into Darkness.exe", Build = "25132541";
        static readonly string[] Files = { Game, "GameAssembly.dll", "UnityPlayer.dll", "Expedition Into Darkness_Data/il2cpp_data/Metadata/global-metadata.dat" };
        /// <summary>
        /// The player's pose inside GameAssembly.dll: position and facing as six floats, then the
        /// map number as an int.
        /// </summary>
        static readonly CodeProbe PoseProbe = new CodeProbe { FileName = "GameAssembly.dll", Rva = 0x1000, Size = 28 };
        const uint QueryLimited = 0x1000, VmRead = 0x10, Synchronize = 0x100000;
        [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] struct Point { public int X, Y; }
        delegate bool WindowVisit(IntPtr window, IntPtr data);
        [DllImport("psapi.dll", SetLastError = true)] static extern bool EnumProcesses([Out] uint[] ids, uint bytes, out uint needed);
        [DllImport("psapi.dll", SetLastError = true)] static extern bool EnumProcessModules(IntPtr process, [Out] IntPtr[] modules, uint bytes, out uint needed);
        [DllImport("psapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetModuleFileNameExW")] static extern uint GetModuleFileNameEx(IntPtr process, IntPtr module, StringBuilder name, uint size);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool ReadProcessMemory(IntPtr process, IntPtr address, [Out] byte[] buffer, UIntPtr size, out UIntPtr read);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool EnumWindows(WindowVisit visit, IntPtr data);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll", SetLastError = true)] static extern bool GetClientRect(IntPtr window, out Rect rect);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr window, ref Point point);
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr window);

        readonly Options options;
        uint pid;
        IntPtr process;
        ModuleEntry module;
        internal LiveSource(Options value) { options = value; }

        static bool Same(string a, string b) { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        static string ImagePath(uint id)
        {
            IntPtr handle = NativeJob.OpenProcess(QueryLimited, false, id);
            if (handle == IntPtr.Zero) return null;
            try
            {
                uint size = 1024; StringBuilder image = new StringBuilder((int)size);
                return NativeJob.QueryFullProcessImageName(handle, 0, image, ref size) ? image.ToString() : null;
            }
            finally { NativeJob.CloseHandle(handle); }
        }

        public void Attach(Gate gate)
        {
            gate.Check();
            foreach (string file in Files)
                if (!File.Exists(Path.Combine(options.GameDirectory, file))) throw new HostStop("game-files-missing");
            // Steam's app manifest is key-value text; its buildid must name the supported build.
            Match build = File.Exists(options.Manifest) ? Regex.Match(File.ReadAllText(options.Manifest), "\"buildid\"\\s+\"([0-9]+)\"") : Match.Empty;
            if (build.Groups[1].Value != Build) throw new HostStop("game-version-unsupported");
            gate.Check();
            uint[] ids = new uint[16384]; uint bytes; bool elsewhere = false;
            if (!EnumProcesses(ids, (uint)ids.Length * 4, out bytes)) throw new HostStop("access-unavailable");
            // The game is found by its image path; one running from another folder is not taken.
            for (int index = 0; index < bytes / 4 && pid == 0; index++)
            {
                string image = ImagePath(ids[index]);
                if (image == null || !string.Equals(Path.GetFileName(image), Game, StringComparison.OrdinalIgnoreCase)) continue;
                if (Same(image, Path.Combine(options.GameDirectory, Game))) pid = ids[index]; else elsewhere = true;
            }
            if (pid == 0) throw new HostStop(elsewhere ? "selected-game-mismatch" : "game-not-running");
            process = NativeJob.OpenProcess(QueryLimited | VmRead | Synchronize, false, pid);
            if (process == IntPtr.Zero) throw new HostStop("access-unavailable");
            IntPtr[] modules = new IntPtr[1024];
            if (!EnumProcessModules(process, modules, (uint)(modules.Length * IntPtr.Size), out bytes)) throw new HostStop("access-unavailable");
            for (int index = 0; index < Math.Min(bytes / IntPtr.Size, modules.Length) && module == null; index++)
            {
                StringBuilder name = new StringBuilder(1024);
                if (GetModuleFileNameEx(process, modules[index], name, (uint)name.Capacity) > 0 && Same(name.ToString(), Path.Combine(options.GameDirectory, PoseProbe.FileName)))
                    module = new ModuleEntry { Address = modules[index].ToInt64(), Path = name.ToString() };
            }
            if (module == null) throw new HostStop("access-unavailable");
        }

        public Observation Read(Gate gate)
        {
            gate.Check();
            byte[] data = new byte[PoseProbe.Size]; UIntPtr read;
            // A read refused once the game has quit means its session has ended.
            if (!ReadProcessMemory(process, new IntPtr(module.Address + PoseProbe.Rva), data, (UIntPtr)(uint)data.Length, out read) || read.ToUInt64() != (ulong)data.Length)
                throw new HostStop(NativeJob.Exited(process) ? "game-session-ended" : "access-unavailable");
            Observation observation = new Observation { CapturedUnixMs = gate.Clock.UnixMs };
            IntPtr front = GetForegroundWindow(), window = IntPtr.Zero; uint owner;
            observation.Foreground = front != IntPtr.Zero && GetWindowThreadProcessId(front, out owner) != 0 && owner == pid;
            EnumWindows(delegate(IntPtr each, IntPtr unused)
            {
                if (GetWindowThreadProcessId(each, out owner) != 0 && owner == pid && IsWindowVisible(each)) window = each;
                return window == IntPtr.Zero;
            }, IntPtr.Zero);
            Rect rect; Point origin = new Point();
            if (window != IntPtr.Zero && GetClientRect(window, out rect) && ClientToScreen(window, ref origin))
                observation.Client = new ClientRect { X = origin.X, Y = origin.Y, Width = rect.Right - rect.Left, Height = rect.Bottom - rect.Top, Dpi = (int)GetDpiForWindow(window) };
            float[] v = new float[6];
            Buffer.BlockCopy(data, 0, v, 0, 24);
            // A pose caught while the game writes it may hold no numbers: that read has no pose.
            foreach (float value in v)
                if (!Policy.Finite(value)) { observation.Reason = "sample-unstable"; return observation; }
            observation.Pose = new Pose { position = new Vec3(v[0], v[1], v[2]), forward = new Vec3(v[3], v[4], v[5]), mapEnum = BitConverter.ToInt32(data, 24) };
            return observation;
        }

        public void Dispose()
        {
            if (process != IntPtr.Zero) NativeJob.CloseHandle(process);
            process = IntPtr.Zero;
        }
    }
}
