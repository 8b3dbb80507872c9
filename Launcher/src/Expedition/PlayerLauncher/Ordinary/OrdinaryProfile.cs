/*
 * Turns a finished reader run into one of the FinalKind outcomes, and turns the session state into
 * bilingual status text. OrdinaryProfile holds six hash pins, each format-checked by
 * LauncherWire.Sha when the profile is built, plus a synthetic flag that selects the expected
 * mode, scenario and wall limit. OrdinaryReceipts.Evaluate parses the reader's final JSON report
 * with StrictJson. It matches the report's identity fields against the profile and run id, then
 * checks its exit, job, memory, grant and source counters, and returns an OrdinaryResult.
 * OrdinaryText.Read maps an OrdinaryPolicy's stage, final kind and error code to a SessionText
 * heading and detail.
 */
using System;

namespace Expedition.PlayerLauncher.Ordinary
{
    /// <summary>
    /// Immutable set of expected hashes; an instance exists only if all six pins passed the format
    /// check in the constructor.
    /// </summary>
    internal sealed class OrdinaryProfile
    {
        internal readonly string GuardSha;
        internal readonly string PackageSha;
        internal readonly string HostSha;
        internal readonly string ChildSha;
        internal readonly string RuntimeSha;
        internal readonly string CatalogueSha;
        /// <summary>
        /// Flips what Evaluate expects for mode, scenario, realGameAccess, liveSupported and the
        /// compiled-out flag, as well as the wall limit below.
        /// </summary>
        internal readonly bool SyntheticOnly;
        internal int HardLimitMs
        {
            // Synthetic runs get 10 000 ms, otherwise 2*60*60*1000 = 7 200 000 ms; Evaluate
            // requires the report's hardWallDeadlineMs to equal this exactly.
            get { return SyntheticOnly ? 10 * 1000 : 2 * 60 * 60 * 1000; }
        }

        internal OrdinaryProfile(string guard, string package, string host, string child, string runtime, string catalogue, bool syntheticOnly)
        {
            // One bad pin throws ArgumentException before any field is assigned, so a partly
            // filled profile is never created.
            foreach (string value in new string[] { guard, package, host, child, runtime, catalogue })
            {
                if (!Expedition.PlayerWire.LauncherWire.Sha(value)) throw new ArgumentException("profile-pins");
            }
            GuardSha = guard; PackageSha = package; HostSha = host; ChildSha = child; RuntimeSha = runtime; CatalogueSha = catalogue; SyntheticOnly = syntheticOnly;
        }
    }

    internal static class OrdinaryBinding
    {
        internal static OrdinaryProfile Get()
        {
            // Evaluate treats a null profile as Unverified.
            return OrdinaryProductionPins.Profile();
        }
    }

    /// <summary>
    /// Error carries a player error code only when Kind is Failed; Evaluate leaves it null for
    /// every other kind.
    /// </summary>
    internal sealed class OrdinaryResult
    {
        internal readonly FinalKind Kind;
        internal readonly string Error;
        internal readonly bool SyntheticOnly;
        internal OrdinaryResult(FinalKind kind, string error, bool synthetic) { Kind = kind; Error = error; SyntheticOnly = synthetic; }
    }

    internal static class OrdinaryReceipts
    {
        /// <summary>
        /// Exact match including runtime type: a report value parsed as long 0 matches 0L but not
        /// int 0 or double 0.0; a missing key or a JSON null gives false.
        /// </summary>
        private static bool Is(System.Collections.Generic.Dictionary<string, object> d, string k, object v)
        {
            object value;
            return d.TryGetValue(k, out value) && value != null && value.GetType() == v.GetType() && value.Equals(v);
        }

        /// <summary>
        /// Compares case-insensitively, so upper- and lower-case hex both match; a missing or
        /// non-string value gives false.
        /// </summary>
        private static bool Hash(System.Collections.Generic.Dictionary<string, object> d, string k, string v)
        {
            object value;
            return d.TryGetValue(k, out value) && value is string && string.Equals((string)value, v, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws FormatException on a missing or non-integer value; Evaluate's catch turns that
        /// into Unverified.
        /// </summary>
        private static long Num(System.Collections.Generic.Dictionary<string, object> d, string k)
        {
            object value;
            if (!d.TryGetValue(k, out value) || !(value is long)) throw new FormatException();
            return (long)value;
        }

        /// <summary>
        /// True only for a JSON array with no elements; a missing key, null or any other type gives
        /// false.
        /// </summary>
        private static bool Empty(System.Collections.Generic.Dictionary<string, object> d, string k)
        {
            object value;
            return d.TryGetValue(k, out value) && value is System.Collections.Generic.List<object> && ((System.Collections.Generic.List<object>)value).Count == 0;
        }

        /// <summary>
        /// Checks run in a fixed order: still running gives None, forced gives Interrupted, then
        /// profile and run id, report identity, player code and clean checks; any exception ends as
        /// Unverified.
        /// </summary>
        internal static OrdinaryResult Evaluate(string json, string run, OrdinaryProfile profile, bool originalExited, uint exitCode, bool forced)
        {
            // Computed first so every result, including the early returns, carries the synthetic
            // flag.
            bool synthetic = profile != null && profile.SyntheticOnly;
            // While the reader has not exited, the report is ignored entirely.
            if (!originalExited) return new OrdinaryResult(FinalKind.None, null, synthetic);
            // A forced termination is reported as Interrupted whatever the report says.
            if (forced) return new OrdinaryResult(FinalKind.Interrupted, null, synthetic);
            if (profile == null || !Expedition.PlayerWire.LauncherWire.RunId(run)) return new OrdinaryResult(FinalKind.Unverified, null, synthetic);
            try
            {
                // Malformed or oversized text throws here and is caught below as Unverified.
                var r = Expedition.PlayerLauncher.Binding.StrictJson.Object(json);
                // Identity gate: schema, run id, mode and scenario chosen by the synthetic flag,
                // the pinned hashes, and the three channel flags; any mismatch returns Unverified
                // even if the report carries a valid player error code.
                bool accepted = Is(r, "schema", "expedition.resource-guard.report.v1") && Is(r, "runId", run) &&
                    Is(r, "mode", synthetic ? "synthetic" : "ordinary-confirmed-self-only") &&
                    Is(r, "scenario", synthetic ? "session-normal" : "session-catacomb") &&
                    Hash(r, "hostSha256", profile.HostSha) && Hash(r, "childSha256", profile.ChildSha) &&
                    Hash(r, "manifestSha256", profile.CatalogueSha) && Hash(r, "runtimeSha256", profile.RuntimeSha) &&
                    Hash(r, "catalogueSha256", profile.CatalogueSha) && Hash(r, "launcherManifestSha256", profile.PackageSha) &&
                    Is(r, "launcherChannelUsed", true) && Is(r, "launcherPeerVerified", true) && Is(r, "launcherBeginAccepted", true);
                if (!accepted) return new OrdinaryResult(FinalKind.Unverified, null, synthetic);
                object codeValue;
                r.TryGetValue("playerErrorCode", out codeValue);
                string playerCode = codeValue as string;
                // Codes that LauncherWire.Error does not accept are dropped, so unknown strings
                // never reach the message table.
                if (playerCode != null && !Expedition.PlayerWire.LauncherWire.Error(playerCode)) playerCode = null;
                // Read before the clean check, so if any of these four is missing or not an
                // integer, the whole result becomes Unverified through the catch, even when a
                // valid player code is present.
                long frames = Num(r, "sourceReadsObserved"), grant = Num(r, "ordinaryGrantFrequency"), grantStarted = Num(r, "ordinaryGrantStartedTicks"), grantDeadline = Num(r, "ordinaryGrantDeadlineTicks");
                const long twoHoursMs = 2L * 60L * 60L * 1000L;
                // Limits are 134217728 bytes (128 MiB) per job and 100663296 bytes (96 MiB) per
                // process. The grant span must equal grant × 7200 exactly: with grant 10 000 000
                // and started 5 000 000 000, the deadline must be 77 000 000 000. Decimal keeps
                // the multiplication from overflowing long. Frames must be between 1 and 72000 and
                // must equal sourceDoneReads.
                bool clean = exitCode == 0u && Is(r, "successfulCompletion", true) && Is(r, "stopReason", "completed") &&
                    Is(r, "realGameAccess", !synthetic) && Is(r, "liveSupported", !synthetic) &&
                    Is(r, "ordinaryLiveEntrypointCompiledOut", synthetic) && Is(r, "hostExitConfirmed", true) &&
                    Is(r, "hostExitCode", 0L) && Is(r, "childExitConfirmed", true) && Is(r, "childExitCode", 0L) &&
                    Is(r, "childFinalWaitResult", 0L) && Is(r, "jobEmptyConfirmed", true) && Is(r, "activeJobProcessesAtEnd", 0L) &&
                    Is(r, "totalJobProcesses", 2L) && Is(r, "jobLimitTerminations", 0L) && Is(r, "assignedBeforeResume", true) &&
                    Is(r, "sameJobReadyAck", true) && Is(r, "handleInheritance", false) && Is(r, "breakawayAllowed", false) &&
                    Is(r, "jobMemoryLimitBytes", 134217728L) && Is(r, "processMemoryLimitBytes", 100663296L) && Is(r, "activeProcessLimit", 2L) &&
                    Is(r, "hardWallDeadlineMs", (long)profile.HardLimitMs) && Is(r, "ordinaryGrantLimitMs", twoHoursMs) &&
                    grant > 0L && grantStarted >= 0L && grantDeadline > grantStarted && (decimal)grantDeadline - (decimal)grantStarted == (decimal)grant * 7200m &&
                    Is(r, "sourceFactoriesObserved", 1L) && Is(r, "sourceConstructorsObserved", 1L) && Is(r, "sourceAttachesObserved", 1L) &&
                    frames > 0L && frames <= 72000L && Num(r, "sourceDoneReads") == frames && Is(r, "hostFailureNoticeReceived", false) &&
                    Empty(r, "cleanupErrors") && Num(r, "peakJobCommitBytes") > 0L && Num(r, "peakJobCommitBytes") <= 134217728L &&
                    Num(r, "peakAnyProcessCommitBytes") > 0L && Num(r, "peakAnyProcessCommitBytes") <= 100663296L;
                // CleanStopped needs playerErrorCode present as JSON null; if the key is absent, a
                // fully clean report falls through to Unverified.
                if (clean && r.ContainsKey("playerErrorCode") && codeValue == null) return new OrdinaryResult(FinalKind.CleanStopped, null, synthetic);
                // A valid player code yields Failed whether or not the clean checks passed.
                if (playerCode != null) return new OrdinaryResult(FinalKind.Failed, playerCode, synthetic);
                return new OrdinaryResult(FinalKind.Unverified, null, synthetic);
            }
            catch { return new OrdinaryResult(FinalKind.Unverified, null, synthetic); }
        }
    }

    /// <summary>
    /// Heading and detail pair shown together in the status area.
    /// </summary>
    internal sealed class SessionText
    {
        internal readonly string Heading;
        internal readonly string Detail;
        internal SessionText(string heading, string detail) { Heading = heading; Detail = detail; }
    }

    internal static class OrdinaryText
    {
        /// <summary>
        /// Every message in this class goes through this selector, with the English text first and
        /// the Chinese text second.
        /// </summary>
        internal static string T(bool zh, string en, string chinese) { return zh ? chinese : en; }

        /// <summary>
        /// Several codes share one message; an unknown code or null falls to the default.
        /// </summary>
        internal static string Error(string code, bool zh)
        {
            switch (code)
            {
                case "source-settings-required": return T(zh, "Select your game folder first.", "请先选择游戏目录。");
                case "source-settings-invalid": return T(zh, "Select the Steam Demo folder again.", "请重新选择 Steam Demo 游戏目录。");
                case "source-layout-unsupported": return T(zh, "Choose the game folder inside Steam's common folder.", "请选择 Steam 的 common 目录内的游戏文件夹。");
                case "package-location-invalid": case "path-depth-exceeded": case "reparse-path-refused": return T(zh, "Move the complete helper to an ordinary local folder.", "请将完整助手放到普通本机文件夹。");
                case "game-files-missing": return T(zh, "Required game files are missing.", "没有找到所需游戏文件。");
                case "game-not-running": return T(zh, "Enter Catacomb in the game, then try again.", "请进入游戏中的地下墓穴后再试。");
                case "game-version-unsupported": return T(zh, "This game version is not supported yet.", "这个游戏版本暂不支持。");
                case "selected-game-mismatch": return T(zh, "The running game does not match the selected folder.", "运行中的游戏与所选目录不符。");
                case "access-unavailable": return T(zh, "Your position could not be read.", "暂时无法读取本人位置。");
                case "resource-limit": return T(zh, "The helper stopped to protect resource usage.", "助手已停止，以保护资源占用。");
                case "game-session-ended": return T(zh, "The game session changed. Start again when ready.", "游戏会话已变化，准备好后可以重新开始。");
                case "map-window-stopped": return T(zh, "The map window stopped.", "地图窗口已停止。");
                case "session-time-ended": return T(zh, "The 2-hour session has ended.", "本次 2 小时会话已结束。");
                case "control-unavailable": return T(zh, "The helper connection was lost. Please try again.", "与助手的连接中断，请重新开始。");
                case "package-unavailable": return T(zh, "The complete helper package could not be checked.", "未能核对完整助手程序包。");
                case "user-stopped": return T(zh, "Stopped at your request.", "已按你的要求停止。");
                default: return T(zh, "The helper stopped unexpectedly. Please try again.", "助手意外停止，请重新开始。");
            }
        }

        /// <summary>
        /// Priority order: the stage of an owned operation, then the final outcome, then a pending
        /// error code, then profile, folder and consent prerequisites, and finally the ready text.
        /// </summary>
        internal static SessionText Read(OrdinaryPolicy p, bool zh)
        {
            // While an operation is owned, the stage text wins over any final kind or error code
            // left from earlier.
            if (p.HasOwnedOperation)
            {
                switch (p.Stage)
                {
                    case SessionStage.Preparing: return new SessionText(T(zh, "Preparing…", "正在准备……"), T(zh, "You can stop at any time.", "随时可以停止。"));
                    case SessionStage.PausePending: return new SessionText(T(zh, "Pausing…", "正在暂停……"), T(zh, "Waiting for the helper to finish pausing.", "正在等待助手完成暂停。"));
                    case SessionStage.Paused: return new SessionText(T(zh, "Paused", "已暂停"), T(zh, "Position updates are paused. Resume when you are ready.", "位置读取已暂停，准备好后可恢复。"));
                    case SessionStage.ResumePending: return new SessionText(T(zh, "Resuming…", "正在恢复……"), T(zh, "Waiting for the helper to resume.", "正在等待助手恢复。"));
                    case SessionStage.AwaitingPose: return new SessionText(T(zh, "Session active", "会话进行中"), T(zh, "The map will appear when a fresh position is available.", "定位恢复后地图会显示。"));
                    // All three stop stages show the same text.
                    case SessionStage.StopPending: case SessionStage.Stopping: case SessionStage.Cleanup: return new SessionText(T(zh, "Stopping…", "正在停止……"), T(zh, "Waiting for this helper to exit. Stop remains available.", "正在等待本次助手退出，仍然可以停止。"));
                    // Covers Running and any stage not listed above.
                    default: return new SessionText(T(zh, "Session active", "会话进行中"), T(zh, "The map follows you automatically.", "地图会自动跟随，无须反复操作。"));
                }
            }
            // Failed shows the error code's text. Interrupted says "Stopped at your request" when
            // there is no code. Unverified has fixed text. The remaining kind, CleanStopped, shows
            // the time-ended message only for session-time-ended.
            if (p.Final != FinalKind.None) return p.Final == FinalKind.Failed ? new SessionText(T(zh, "Could not continue", "未能继续"), Error(p.ErrorCode, zh)) : p.Final == FinalKind.Interrupted ? new SessionText(T(zh, "Session stopped", "会话已停止"), p.ErrorCode == null ? T(zh, "Stopped at your request.", "已按你的要求停止。") : Error(p.ErrorCode, zh)) : p.Final == FinalKind.Unverified ? new SessionText(T(zh, "Session stopped", "会话已停止"), T(zh, "The helper exited. Its final report could not be checked.", "助手已退出，未能核对最终报告。")) : new SessionText(T(zh, "Session ended", "会话已结束"), p.ErrorCode == "session-time-ended" ? Error(p.ErrorCode, zh) : T(zh, "Start a new session when you are ready.", "准备好后可以开始新的会话。"));
            // An error code outside a final outcome is presented as a game-folder problem.
            if (p.ErrorCode != null) return new SessionText(T(zh, "Check the game folder", "请核对游戏目录"), Error(p.ErrorCode, zh));
            if (!p.ProfileAvailable) return new SessionText(T(zh, "Session unavailable", "暂不能开始会话"), T(zh, "This preview has no game connection.", "此预览未连接游戏。"));
            if (!p.SourceChosen) return new SessionText(T(zh, "Choose the game folder", "请选择游戏目录"), T(zh, "Select the Steam Demo folder. Nothing is searched automatically.", "请选择 Steam Demo 目录，不会自动搜索。"));
            if (!p.Consent) return new SessionText(T(zh, "Confirmation required", "请先确认读取范围"), T(zh, "A session starts only when you click Start.", "只会在你点击开始后启动。"));
            // Reached only when the profile, folder and consent are all present.
            return new SessionText(T(zh, "Ready to start", "可以开始"), T(zh, "Each session lasts up to 2 hours.", "每次会话最多 2 小时。"));
        }
    }

    /// <summary>
    /// Read-only state for drawing, plus one method per user action.
    /// </summary>
    internal interface IOrdinaryUiController
    {
        OrdinaryPolicy Policy { get; }
        string SourceLabel { get; }
        int ConfirmedZoomIndex { get; }
        int DisplayRemainingMs { get; }
        void ChooseSource();
        void SetConsent(bool value);
        void Start();
        void PauseOrResume();
        void Stop();
        void Close();
        void View(string action, double density);
        void Tick();
        void UiFailure();
    }

    /// <summary>
    /// None means no finished reader run has been judged yet.
    /// </summary>
    internal enum FinalKind
    {
        None,
        CleanStopped,
        Interrupted,
        Failed,
        Unverified
    }

    /// <summary>
    /// kernel32 declarations; the constants are the Win32 values for a wait timeout, suspended
    /// process creation and the no-window creation flag.
    /// </summary>
    internal static class OrdinaryNative
    {
        internal const uint Timeout = 0x00000102;
        internal const uint Suspended = 0x00000004;
        internal const uint NoWindow = 0x08000000;

        /// <summary>
        /// Sequential Unicode layout in STARTUPINFOW field order; Windows expects Size to hold the
        /// structure's byte size.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal struct Startup
        {
            internal uint Size; internal string Reserved, Desktop, Title;
            internal uint X, Y, Width, Height, CountX, CountY, Fill, Flags;
            internal ushort ShowWindow, ReservedLength; internal IntPtr ReservedBytes, StdInput, StdOutput, StdError;
        }
        /// <summary>
        /// Mirrors PROCESS_INFORMATION; both returned handles need CloseHandle.
        /// </summary>
        internal struct Created { internal IntPtr Process, Thread; internal uint ProcessId, ThreadId; }

        /// <summary>
        /// The command line is a StringBuilder because CreateProcess may write into that buffer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode)] internal static extern bool CreateProcess(string application, System.Text.StringBuilder command, IntPtr ps, IntPtr ts, bool inherit, uint flags, IntPtr env, string cwd, ref Startup startup, out Created created);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)] internal static extern uint ResumeThread(IntPtr thread);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)] internal static extern uint WaitForSingleObject(IntPtr process, uint milliseconds);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)] internal static extern bool GetExitCodeProcess(IntPtr process, out uint code);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)] internal static extern bool TerminateProcess(IntPtr process, uint code);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)] internal static extern bool CloseHandle(IntPtr handle);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] internal static extern uint GetCurrentProcessId();
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)] internal static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)] internal static extern bool PeekNamedPipe(IntPtr pipe, IntPtr buffer, uint size, IntPtr read, out uint available, IntPtr left);
    }
}
