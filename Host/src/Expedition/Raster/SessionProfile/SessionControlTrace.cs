/*
 * Records timing for one player command at a time and exposes it as a snapshot. Before captures
 * the command's sequence, age and gaps, and Accepted or Rejected then sets the outcome. Only
 * Accepted moves the previous-view baseline, so gaps measure from the last accepted view command.
 */
namespace Expedition.Raster.SessionProfile {
    internal sealed class SessionControlTrace {
        private double? previousViewCaptured, previousViewReceived;
        private long? sequence;
        private double? capturedGap, receivedGap, age;
        private bool view;
        private string result = "not-observed";

        internal void Before(Expedition.PlayerWire.PlayerCommand command, double now, double monotonic) {
            sequence = command.Sequence;
            view = command.IsView;
            age = now - command.CapturedUnixMs;
            capturedGap = view && previousViewCaptured.HasValue ? command.CapturedUnixMs - previousViewCaptured.Value : (double?)null;
            // Gaps stay null for non-view commands and until a view command has been accepted. The
            // monotonic clock is scaled by 1000, so accepted readings of 10.00 and then 10.05 give
            // a 50 ms received gap.
            receivedGap = view && previousViewReceived.HasValue ? (monotonic - previousViewReceived.Value) * 1000.0 : (double?)null;
            result = "validation-pending";
        }
        internal void Accepted(Expedition.PlayerWire.PlayerCommand command, double monotonic) {
            if (command.IsView) { previousViewCaptured = command.CapturedUnixMs; previousViewReceived = monotonic; }
            result = "accepted";
        }
        internal void Rejected() { result = "player-command-rejected"; }
        internal object Snapshot() {
            return new { phase = result, sequence, isView = view, capturedGapMs = capturedGap, receivedGapMs = receivedGap, ageAtReceiveMs = age };
        }
    }
}
