/*
 * Builds and strictly parses the space-separated ASCII lines exchanged with the helper: the HELLO2
 * and BEGIN2 handshakes, CONTROL2 and VIEW2 commands, STATUS2 reports and VIEWACK2 answers. Every
 * check goes through Need, which throws LauncherWireError, so a parser either returns a fully
 * validated object or throws. The builders run their own output back through the matching parser
 * before returning it. PlayerCommandGate adds ordering, freshness and rate rules on top of
 * ParseCommand.
 */
using System;
using System.Globalization;

namespace Expedition.PlayerWire {
    internal sealed class LauncherWireError : Exception { internal LauncherWireError() : base("player-channel-protocol") { } }
    internal sealed class PlayerCommand { internal readonly long Sequence; internal readonly string Action; internal readonly double CapturedUnixMs, PixelsPerMetre; internal readonly bool IsView; internal PlayerCommand(long seq, string action, double captured, bool view, double density) { Sequence = seq; Action = action; CapturedUnixMs = captured; IsView = view; PixelsPerMetre = density; } }
    internal sealed class PlayerStatus { internal readonly long EventSequence, AcknowledgedSequence; internal readonly string State, ErrorCode; internal readonly int RemainingMs; internal PlayerStatus(long seq, string state, long ack, int remaining, string error) { EventSequence = seq; State = state; AcknowledgedSequence = ack; RemainingMs = remaining; ErrorCode = error; } }
    internal sealed class PlayerViewAck { internal readonly long Sequence; internal readonly bool Applied; internal readonly int RemainingMs; internal PlayerViewAck(long seq, bool applied, int remaining) { Sequence = seq; Applied = applied; RemainingMs = remaining; } }
    internal static class LauncherWire {
        /// <summary>
        /// MaximumLineBytes bounds STATUS2 lines and every other line kind uses
        /// MaximumCommandBytes. Fields admits only printable ASCII, so characters and bytes count
        /// the same. OrdinaryLimitMs is the two-hour ceiling for every remaining-time field.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture; internal const int MaximumLineBytes = 512, MaximumCommandBytes = 255, OrdinaryLimitMs = 7200000; internal const string Profile = "ordinary-2h";
        private static void Need(bool ok) { if (!ok) { throw new LauncherWireError(); } }
        internal static bool Finite(double value) { return !Double.IsNaN(value) && !Double.IsInfinity(value); }
        /// <summary>
        /// A run id is 1 to 49 lowercase letters, digits or hyphens and starts with a letter or
        /// digit. For example, the controller's "ordinary-" plus 32 hex digits is 41 characters.
        /// </summary>
        internal static bool RunId(string value) {
            if (String.IsNullOrEmpty(value) || value.Length > 49 || !AlphaNum(value[0])) { return false; }
            foreach (char c in value) { if (!AlphaNum(c) && c != '-') { return false; } }
            return true;
        }
        private static bool AlphaNum(char c) { return c >= 'a' && c <= 'z' || c >= '0' && c <= '9'; }
        /// <summary>
        /// Accepts exactly the prefix followed by 32 lowercase hexadecimal digits; unlike Sha,
        /// uppercase hex is refused.
        /// </summary>
        internal static bool PipeName(string value) {
            if (value == null || value.Length != "eid-player-".Length + 32 || !value.StartsWith("eid-player-", StringComparison.Ordinal)) { return false; }
            for (int i = "eid-player-".Length; i < value.Length; i++) { if (!(value[i] >= '0' && value[i] <= '9') && !(value[i] >= 'a' && value[i] <= 'f')) { return false; } }
            return true;
        }
        /// <summary>
        /// Accepts 64 hex digits in either case. Hello uppercases the value and AcceptHello
        /// compares ignoring case.
        /// </summary>
        internal static bool Sha(string value) {
            if (value == null || value.Length != 64) { return false; }
            foreach (char c in value) { if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f') && !(c >= 'A' && c <= 'F')) { return false; } }
            return true;
        }
        /// <summary>
        /// Requires exactly length non-empty fields. The printable-ASCII check rejects tabs, CR and
        /// LF, and the non-empty rule rejects leading, trailing or doubled spaces.
        /// </summary>
        private static string[] Fields(string line, int length, int max) {
            Need(line != null && line.Length > 0 && line.Length <= max);
            foreach (char c in line) { Need(c >= 0x20 && c <= 0x7E); }
            string[] f = line.Split(' '); Need(f.Length == length);
            foreach (string p in f) { Need(p.Length > 0); } return f;
        }
        /// <summary>
        /// Only canonical decimal text from 0 to 2147483647 passes. NumberStyles.None refuses signs
        /// and spaces, and the round-trip comparison refuses leading zeros, so "007" throws. With
        /// minusOne set, the literal "-1" stands for no acknowledgement yet.
        /// </summary>
        private static long Sequence(string text, bool minusOne) {
            if (minusOne && text == "-1") { return -1; }
            long v; Need(Int64.TryParse(text, NumberStyles.None, C, out v) && v >= 0 && v <= 2147483647 && v.ToString(C) == text); return v;
        }
        private static double Number(string text) { double v; Need(Double.TryParse(text, NumberStyles.Float, C, out v) && Finite(v) && v >= 0 && v <= 2.534023e14); return v; }
        /// <summary>
        /// A command is fresh only if it was captured no later than now and at most 500 ms earlier.
        /// For example, captured 1000 passes with now 1400 but throws with now 1501.
        /// </summary>
        internal static void Fresh(double captured, double now) { Need(Finite(captured) && Finite(now) && captured >= 0 && now >= 0 && captured <= now && now - captured <= 500.0); }
        /// <summary>
        /// Exact equality works because all six levels are exactly representable doubles, and
        /// Command writes them with round-trip formatting.
        /// </summary>
        internal static bool Zoom(double value) { return value == 0.5 || value == 1.0 || value == 2.0 || value == 4.0 || value == 8.0 || value == 16.0; }
        internal static bool IsLanguageAction(string action) { return action == "language-en" || action == "language-zh"; }
        internal static bool IsRouteAction(string action) { return action == "route-auto" || action == "route-four-maidens" || action == "route-library" || action == "route-library-center" || action == "route-abbey" || action == "route-masonry-rope" || action == "route-library-crack"; }
        internal static bool Error(string value) { switch (value) {
            case "source-settings-invalid": case "source-settings-required": case "source-layout-unsupported": case "package-location-invalid": case "path-depth-exceeded": case "reparse-path-refused":
            case "game-files-missing": case "access-unavailable": case "resource-limit": case "game-not-running": case "game-version-unsupported": case "selected-game-mismatch": case "game-session-ended":
            case "map-window-stopped": case "assistant-stopped": case "session-time-ended": case "user-stopped": case "control-unavailable": case "package-unavailable": return true; default: return false; } }
        private static bool State(string value) { switch (value) {
            case "preparing": case "prepared": case "running": case "pause-pending": case "paused": case "resume-pending": case "running-awaiting-pose": case "stop-pending": case "stopping": case "stopped": case "failed": return true; default: return false; } }
        internal static string Hello(string run, string manifestSha) { Need(RunId(run) && Sha(manifestSha)); return "HELLO2 " + run + " " + Profile + " " + manifestSha.ToUpperInvariant(); }
        internal static void AcceptHello(string line, string run, string manifestSha) { Need(RunId(run) && Sha(manifestSha)); string[] f = Fields(line, 4, MaximumCommandBytes); Need(f[0] == "HELLO2" && f[1] == run && f[2] == Profile && Sha(f[3]) && String.Equals(f[3], manifestSha, StringComparison.OrdinalIgnoreCase)); }
        internal static string Begin(string run) { Need(RunId(run)); return "BEGIN2 " + run; }
        internal static void AcceptBegin(string line, string run) { Need(RunId(run)); string[] f = Fields(line, 2, MaximumCommandBytes); Need(f[0] == "BEGIN2" && f[1] == run); }
        internal static PlayerCommand ParseCommand(string line, string run) {
            // A VIEW2 prefix selects six fields instead of five. Any other line is parsed as
            // CONTROL2 and fails the first-field check if it is not one.
            Need(RunId(run) && line != null); bool view = line.StartsWith("VIEW2 ", StringComparison.Ordinal); string[] f = Fields(line, view ? 6 : 5, MaximumCommandBytes);
            Need(f[0] == (view ? "VIEW2" : "CONTROL2") && f[1] == run); long sequence = Sequence(f[2], false); string action = f[3]; double density = 0; double captured = Number(f[view ? 5 : 4]);
            // Only follow-zoom carries a density, and it must be one of the zoom levels. Every
            // other view action must send a hyphen in that slot.
            if (view) { Need(action == "overview" || action == "restore-follow" || action == "follow-zoom" || IsRouteAction(action) || IsLanguageAction(action)); if (action == "follow-zoom") { density = Number(f[4]); Need(Zoom(density)); } else { Need(f[4] == "-"); } }
            else { Need(action == "pause" || action == "resume" || action == "stop"); }
            return new PlayerCommand(sequence, action, captured, view, density);
        }
        /// <summary>
        /// Re-parsing the built line makes an invalid run, action or density throw here instead of
        /// being sent. Freshness is not checked at this point.
        /// </summary>
        internal static string Command(string run, long sequence, string action, double captured, bool view = false, double density = 0) { string line = (view ? "VIEW2 " : "CONTROL2 ") + run + " " + sequence.ToString(C) + " " + action + " " + (view ? ((action == "follow-zoom" ? density.ToString("R", C) : "-") + " ") : "") + captured.ToString("R", C); ParseCommand(line, run); return line; }
        internal static PlayerStatus ParseStatus(string line, string run) {
            // Field order is tag, run, event sequence, state, acknowledged sequence, remaining
            // milliseconds, then an error code or a hyphen.
            Need(RunId(run)); string[] f = Fields(line, 7, MaximumLineBytes); Need(f[0] == "STATUS2" && f[1] == run && State(f[3])); long ev = Sequence(f[2], false), ack = Sequence(f[4], true), rem = Sequence(f[5], false); Need(rem <= OrdinaryLimitMs);
            // A hyphen means no error, and the failed state must carry one of the known codes.
            string error = f[6] == "-" ? null : f[6]; Need(error == null || Error(error)); Need(f[3] != "failed" || error != null);
            // The states preparing, prepared and running must report -1. Pending, paused,
            // awaiting-pose and stopping states must acknowledge a real sequence, while stopped
            // and failed accept either.
            if (f[3] == "preparing" || f[3] == "prepared" || f[3] == "running") { Need(ack == -1); }
            if (f[3] == "pause-pending" || f[3] == "paused" || f[3] == "resume-pending" || f[3] == "running-awaiting-pose" || f[3] == "stop-pending" || f[3] == "stopping") { Need(ack >= 0); }
            return new PlayerStatus(ev, f[3], ack, (int)rem, error);
        }
        internal static string Status(string run, long eventSequence, string state, long ack, int remaining, string error = null) { string line = "STATUS2 " + run + " " + eventSequence.ToString(C) + " " + state + " " + ack.ToString(C) + " " + remaining.ToString(C) + " " + (error ?? "-"); ParseStatus(line, run); return line; }
        /// <summary>
        /// As with Command, the built acknowledgement is re-parsed, so a bad run or an out-of-range
        /// remaining time throws before the line is returned.
        /// </summary>
        internal static string ViewAck(string run, long sequence, bool applied, int remaining) { string line = "VIEWACK2 " + run + " " + sequence.ToString(C) + " " + (applied ? "applied" : "unavailable") + " " + remaining.ToString(C); ParseViewAck(line, run); return line; }
        internal static PlayerViewAck ParseViewAck(string line, string run) { Need(RunId(run)); string[] f = Fields(line, 5, MaximumCommandBytes); Need(f[0] == "VIEWACK2" && f[1] == run && (f[3] == "applied" || f[3] == "unavailable")); long rem = Sequence(f[4], false); Need(rem <= OrdinaryLimitMs); return new PlayerViewAck(Sequence(f[2], false), f[3] == "applied", (int)rem); }
    }
    /// <summary>
    /// Holds state for one command stream. A rejected line throws before any counter is updated, so
    /// the gate's state is unchanged afterwards.
    /// </summary>
    internal sealed class PlayerCommandGate {
        private long sessionSequence = -1, viewSequence = -1; private double lastTime = -1, lastViewCaptured = -1; private int accepted; internal int Accepted { get { return accepted; } }
        internal PlayerCommand Accept(string line, string run, double nowUnix, double monotonic, bool exactOwnedPeer) {
            PlayerCommand c = LauncherWire.ParseCommand(line, run);
            // Apart from the peer check, the monotonic time must never go backwards, and at most
            // 72000 commands are accepted over the gate's lifetime.
            if (!exactOwnedPeer || !LauncherWire.Finite(monotonic) || monotonic < 0 || monotonic < lastTime || accepted >= 72000) { throw new LauncherWireError(); }
            LauncherWire.Fresh(c.CapturedUnixMs, nowUnix);
            // A view command needs a higher view sequence and at least 100 ms of capture time
            // since the last accepted view; for example, views captured at 1000 and 1080 reject
            // the second. A session command only needs a higher session sequence, so the two
            // counters advance independently.
            if (c.IsView) { if (c.Sequence <= viewSequence || lastViewCaptured >= 0 && c.CapturedUnixMs - lastViewCaptured < 100.0) { throw new LauncherWireError(); } }
            else if (c.Sequence <= sessionSequence) { throw new LauncherWireError(); }
            if (c.IsView) { viewSequence = c.Sequence; lastViewCaptured = c.CapturedUnixMs; } else { sessionSequence = c.Sequence; }
            lastTime = monotonic; accepted++; return c;
        }
    }
}
