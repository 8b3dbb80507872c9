/*
 * Defines a line protocol between a launcher and a player process for one run. The handshake uses
 * HELLO2 and BEGIN2, CONTROL2 carries pause, resume and stop, VIEW2 carries map view changes, and
 * the replies are STATUS2 and VIEWACK2. Every builder composes its line and then runs it through
 * the matching parser, so it throws rather than return a line the parser would reject. Every
 * failed check throws LauncherWireError, whose message is the same for every failure.
 * PlayerCommandGate adds ordering state on top of ParseCommand, so one gate instance has to see
 * every command of a run in arrival order.
 */
using System;
using System.Globalization;

namespace Expedition.PlayerWire {
    /// <summary>
    /// The message is fixed, so a caller cannot tell which check failed.
    /// </summary>
    internal sealed class LauncherWireError : Exception { internal LauncherWireError() : base("player-channel-protocol") { } }

    /// <summary>
    /// A parsed CONTROL2 or VIEW2 line; PixelsPerMetre stays 0.0 unless the action is follow-zoom.
    /// </summary>
    internal sealed class PlayerCommand {
        internal readonly long Sequence;
        internal readonly string Action;
        internal readonly double CapturedUnixMs;
        internal readonly double PixelsPerMetre;
        internal readonly bool IsView;
        internal PlayerCommand(long seq, string action, double captured, bool view, double density) {
            Sequence = seq; Action = action; CapturedUnixMs = captured; IsView = view; PixelsPerMetre = density;
        }
    }

    /// <summary>
    /// A parsed STATUS2 line; AcknowledgedSequence may be -1 when no command is acknowledged, and
    /// ErrorCode is null when the wire field is "-".
    /// </summary>
    internal sealed class PlayerStatus {
        internal readonly long EventSequence;
        internal readonly long AcknowledgedSequence;
        internal readonly string State;
        internal readonly string ErrorCode;
        internal readonly int RemainingMs;
        internal PlayerStatus(long seq, string state, long ack, int remaining, string error) {
            EventSequence = seq; State = state; AcknowledgedSequence = ack; RemainingMs = remaining; ErrorCode = error;
        }
    }

    internal sealed class PlayerViewAck {
        internal readonly long Sequence;
        internal readonly bool Applied;
        internal readonly int RemainingMs;
        internal PlayerViewAck(long seq, bool applied, int remaining) { Sequence = seq; Applied = applied; RemainingMs = remaining; }
    }

    internal static class LauncherWire {
        /// <summary>
        /// Only STATUS2 lines may use the 512 limit; every other line is held to 255.
        /// OrdinaryLimitMs is two hours, caps any remaining-time field, and so keeps the later
        /// casts to int in range.
        /// </summary>
        internal const int MaximumLineBytes = 512;
        internal const int MaximumCommandBytes = 255;
        internal const int OrdinaryLimitMs = 7200000;
        internal const string Profile = "ordinary-2h";
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        private static void Need(bool ok) { if (!ok) { throw new LauncherWireError(); } }
        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Accepts 1 to 49 characters of lowercase ASCII letters, digits and hyphens, starting with
        /// a letter or digit. For example, "run-7" passes, while "-run" and "Run7" fail.
        /// </summary>
        internal static bool RunId(string value) {
            if (string.IsNullOrEmpty(value) || value.Length > 49 || !AlphaNum(value[0])) { return false; }
            foreach (char c in value) { if (!AlphaNum(c) && c != '-') { return false; } }
            return true;
        }
        private static bool AlphaNum(char c) { return (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'); }
        /// <summary>
        /// Requires the prefix followed by exactly 32 lowercase hex digits, so the total length is
        /// 43.
        /// </summary>
        internal static bool PipeName(string value) {
            if (value == null || value.Length != "eid-player-".Length + 32 || !value.StartsWith("eid-player-", StringComparison.Ordinal)) {
                return false;
            }
            for (int i = "eid-player-".Length; i < value.Length; i++) {
                if ((value[i] < '0' || value[i] > '9') && (value[i] < 'a' || value[i] > 'f')) { return false; }
            }
            return true;
        }
        /// <summary>
        /// Accepts hex in either case; Hello uppercases the value, and AcceptHello compares without
        /// regard to case.
        /// </summary>
        internal static bool Sha(string value) {
            if (value == null || value.Length != 64) { return false; }
            foreach (char c in value) { if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F')) { return false; } }
            return true;
        }
        /// <summary>
        /// Rejects null, empty or overlong lines and any non-printable ASCII. Because the split is
        /// on single spaces, a doubled, leading or trailing space yields an empty field, which the
        /// last check rejects.
        /// </summary>
        private static string[] Fields(string line, int length, int max) {
            Need(line != null && line.Length > 0 && line.Length <= max);
            foreach (char c in line) { Need(c >= 0x20 && c <= 0x7e); }
            string[] f = line.Split(' ');
            Need(f.Length == length);
            foreach (string s in f) { Need(s.Length > 0); }
            return f;
        }
        /// <summary>
        /// NumberStyles.None allows digits only, with no sign or whitespace, and the round-trip
        /// test rejects leading zeros: "007" parses to 7, but "7" does not equal "007". The text
        /// "-1" is accepted only when minusOne is set.
        /// </summary>
        private static long Sequence(string text, bool minusOne) {
            if (minusOne && text == "-1") { return -1; }
            long value;
            Need(long.TryParse(text, NumberStyles.None, C, out value) && value >= 0 && value <= 2147483647L &&
                value.ToString(C) == text);
            return value;
        }
        /// <summary>
        /// Float style allows a decimal point and an exponent, and the value must then be finite
        /// and within the fixed non-negative range.
        /// </summary>
        private static double Number(string text) {
            double value;
            Need(double.TryParse(text, NumberStyles.Float, C, out value) && Finite(value) && value >= 0.0 && value <= 2.534023e14);
            return value;
        }
        /// <summary>
        /// The capture time must be no later than now and at most 500 ms earlier. For example,
        /// captured 1000 and now 1400 passes, but now 1600 throws.
        /// </summary>
        internal static void Fresh(double captured, double now) {
            Need(Finite(captured) && Finite(now) && captured >= 0.0 && now >= 0.0 && captured <= now && now - captured <= 500.0);
        }
        /// <summary>
        /// Exact equality works because each listed value is exactly representable, so "2" and
        /// "2.0" both match, while "2.5" matches nothing.
        /// </summary>
        internal static bool Zoom(double value) {
            return value == 0.5 || value == 1.0 || value == 2.0 || value == 4.0 || value == 8.0 || value == 16.0;
        }
        internal static bool IsLanguageAction(string action) { return action == "language-en" || action == "language-zh"; }
        internal static bool IsRouteAction(string action) {
            return action == "route-auto" || action == "route-four-maidens" || action == "route-library" || action == "route-library-center" ||
                action == "route-abbey" || action == "route-masonry-rope" || action == "route-library-crack";
        }
        /// <summary>
        /// Allow-list for the error field of STATUS2.
        /// </summary>
        internal static bool Error(string value) {
            switch (value) {
                case "source-settings-invalid": case "source-settings-required": case "source-layout-unsupported":
                case "package-location-invalid": case "path-depth-exceeded": case "reparse-path-refused": case "game-files-missing":
                case "access-unavailable": case "resource-limit": case "game-not-running": case "game-version-unsupported":
                case "selected-game-mismatch": case "game-session-ended": case "map-window-stopped": case "assistant-stopped":
                case "session-time-ended": case "user-stopped": case "control-unavailable": case "package-unavailable":
                    return true;
                default: return false;
            }
        }
        private static bool State(string value) {
            switch (value) {
                case "preparing": case "prepared": case "running": case "pause-pending": case "paused": case "resume-pending":
                case "running-awaiting-pose": case "stop-pending": case "stopping": case "stopped": case "failed": return true;
                default: return false;
            }
        }
        internal static string Hello(string run, string manifestSha) {
            Need(RunId(run) && Sha(manifestSha));
            return "HELLO2 " + run + " " + Profile + " " + manifestSha.ToUpperInvariant();
        }
        /// <summary>
        /// The peer must echo the same run, the fixed profile and the same manifest hash, in any
        /// letter case.
        /// </summary>
        internal static void AcceptHello(string line, string run, string manifestSha) {
            Need(RunId(run) && Sha(manifestSha));
            string[] f = Fields(line, 4, MaximumCommandBytes);
            Need(f[0] == "HELLO2" && f[1] == run && f[2] == Profile && Sha(f[3]) && string.Equals(f[3], manifestSha, StringComparison.OrdinalIgnoreCase));
        }
        internal static string Begin(string run) { Need(RunId(run)); return "BEGIN2 " + run; }
        internal static void AcceptBegin(string line, string run) { Need(RunId(run)); string[] f = Fields(line, 2, MaximumCommandBytes); Need(f[0] == "BEGIN2" && f[1] == run); }

        /// <summary>
        /// The VIEW2 prefix selects the six-field form. Any other line takes the five-field form
        /// and must then begin with CONTROL2.
        /// </summary>
        internal static PlayerCommand ParseCommand(string line, string run) {
            Need(RunId(run) && line != null);
            bool view = line.StartsWith("VIEW2 ", StringComparison.Ordinal);
            string[] f = Fields(line, view ? 6 : 5, MaximumCommandBytes);
            Need(f[0] == (view ? "VIEW2" : "CONTROL2") && f[1] == run);
            long seq = Sequence(f[2], false);
            string action = f[3];
            double density = 0.0;
            // The capture time is always the last field: index 5 for VIEW2 and index 4 for
            // CONTROL2.
            double captured = Number(f[view ? 5 : 4]);
            if (view) {
                Need((action == "overview" || action == "restore-follow" || action == "follow-zoom" || IsRouteAction(action) || IsLanguageAction(action)));
                // Field 4 carries a density only for follow-zoom and must otherwise be "-".
                if (action == "follow-zoom") { density = Number(f[4]); Need(Zoom(density)); } else { Need(f[4] == "-"); }
            } else {
                Need(action == "pause" || action == "resume" || action == "stop");
            }
            return new PlayerCommand(seq, action, captured, view, density);
        }
        internal static string Command(string run, long sequence, string action, double captured, bool view = false, double density = 0.0) {
            // The "R" format prints doubles so they parse back to the same value, which keeps the
            // self-check below from failing on rounding.
            string result = (view ? "VIEW2 " : "CONTROL2 ") + run + " " + sequence.ToString(C) + " " + action + " " + (view ? (action == "follow-zoom" ? density.ToString("R", C) : "-") + " " : "") + captured.ToString("R", C);
            ParseCommand(result, run); return result;
        }
        internal static PlayerStatus ParseStatus(string line, string run) {
            Need(RunId(run));
            string[] f = Fields(line, 7, MaximumLineBytes);
            // The state in field 3 is checked against its list before any number is parsed.
            Need(f[0] == "STATUS2" && f[1] == run && State(f[3]));
            long seq = Sequence(f[2], false);
            long ack = Sequence(f[4], true);
            long remainingLong = Sequence(f[5], false);
            Need(remainingLong <= OrdinaryLimitMs);
            string error = f[6] == "-" ? null : f[6];
            Need(error == null || Error(error));
            // A failed state must carry an error code, but other states may carry one too.
            Need(f[3] != "failed" || error != null);
            // States before any command must report ack -1, and pending, paused or stopping states
            // must name a real command. The stopped and failed states accept either.
            if (f[3] == "preparing" || f[3] == "prepared" || f[3] == "running") { Need(ack == -1); }
            if (f[3] == "pause-pending" || f[3] == "paused" || f[3] == "resume-pending" || f[3] == "running-awaiting-pose" ||
                f[3] == "stop-pending" || f[3] == "stopping") { Need(ack >= 0); }
            return new PlayerStatus(seq, f[3], ack, (int)remainingLong, error);
        }
        internal static string Status(string run, long eventSequence, string state, long ack, int remaining, string error = null) {
            string line = "STATUS2 " + run + " " + eventSequence.ToString(C) + " " + state + " " + ack.ToString(C) + " " + remaining.ToString(C) + " " + (error ?? "-");
            ParseStatus(line, run); return line;
        }
        internal static string ViewAck(string run, long sequence, bool applied, int remaining) {
            string line = "VIEWACK2 " + run + " " + sequence.ToString(C) + " " + (applied ? "applied" : "unavailable") + " " + remaining.ToString(C);
            ParseViewAck(line, run); return line;
        }
        internal static PlayerViewAck ParseViewAck(string line, string run) {
            Need(RunId(run)); string[] f = Fields(line, 5, MaximumCommandBytes);
            Need(f[0] == "VIEWACK2" && f[1] == run && (f[3] == "applied" || f[3] == "unavailable"));
            long remainingLong = Sequence(f[4], false); Need(remainingLong <= OrdinaryLimitMs);
            return new PlayerViewAck(Sequence(f[2], false), f[3] == "applied", (int)remainingLong);
        }
    }

    /// <summary>
    /// Keeps separate sequence counters for the control and view streams, so a view sequence of 5
    /// may follow a control sequence of 9. It accepts at most 72000 commands in total.
    /// </summary>
    internal sealed class PlayerCommandGate {
        private long sessionSequence = -1;
        private long viewSequence = -1;
        private double lastTime = -1.0;
        private double lastViewCaptured = -1.0;
        private int accepted;
        internal int Accepted { get { return accepted; } }
        internal PlayerCommand Accept(string line, string run, double nowUnix, double monotonic,
            bool exactOwnedPeer) {
            PlayerCommand command = LauncherWire.ParseCommand(line, run);
            // The line is parsed first, so a malformed line throws before the peer and clock
            // checks. The monotonic clock may not step back from the last accepted command.
            if (!exactOwnedPeer || !LauncherWire.Finite(monotonic) || monotonic < 0.0 || monotonic < lastTime || accepted >= 72000) {
                throw new LauncherWireError();
            }
            LauncherWire.Fresh(command.CapturedUnixMs, nowUnix);
            if (command.IsView) {
                // Besides a rising sequence, view commands need capture times at least 100 ms
                // apart. For example, after 1000, a capture of 1080 is rejected; the -1 start lets
                // the first view through.
                if (command.Sequence <= viewSequence || (lastViewCaptured >= 0.0 && command.CapturedUnixMs - lastViewCaptured < 100.0)) { throw new LauncherWireError(); }
            } else if (command.Sequence <= sessionSequence) { throw new LauncherWireError(); }
            // State changes only after every check passes, so a rejected command leaves the gate
            // unchanged.
            if (command.IsView) { viewSequence = command.Sequence; lastViewCaptured = command.CapturedUnixMs; }
            else { sessionSequence = command.Sequence; }
            lastTime = monotonic;
            accepted++;
            return command;
        }
    }
}
