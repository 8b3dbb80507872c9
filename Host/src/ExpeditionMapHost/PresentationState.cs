/*
 * Turns a stream of JSON position frames into what the overlay shows: whether the map and marker
 * are visible, a status code and the last reference center. Accept checks each frame and its order
 * against the one before, counts its reason code, then picks one of three display outcomes. Tick
 * hides everything when frames stop arriving in time. Suspend, Resume and End gate Accept, and End
 * is permanent; every path resets through Clear, so visibility never outlives a rejected frame.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using ExpeditionMap.Portable;
using ExpeditionMapOverlay;

namespace ExpeditionMapHost
{
    sealed class PresentationState
    {
        readonly MapData map;
        bool hasReference, ended, suspended;
        long sequence = -1;
        double elapsed = -1, receivedMonotonic, heartbeatUnix;
        internal bool Visible, MarkerVisible;
        internal string Status = "waiting-for-position";
        internal readonly Dictionary<string, int> Reasons = new Dictionary<string, int>();
        internal Vec3 ReferenceCenter, MarkerPosition, MarkerForward;
        internal double? ReferenceCapturedUnixMs, MarkerCapturedUnixMs;

        internal PresentationState(MapData value) { map = value; }
        void Clear(bool reference)
        {
            Visible = MarkerVisible = false;
            MarkerPosition = MarkerForward = null;
            MarkerCapturedUnixMs = null;
            if (reference) { hasReference = false; ReferenceCenter = null; ReferenceCapturedUnixMs = null; }
        }
        void Count(string code) { int current; Reasons.TryGetValue(code, out current); Reasons[code] = current + 1; }
        static Vec3 Vector(object raw) { var o = Wire.Object(raw); return new Vec3(Wire.Number(o, "x"), Wire.Number(o, "y"), Wire.Number(o, "z")); }
        internal bool Accept(string json, double nowUnix, double monotonic)
        {
            // A paused or ended session refuses frames without touching state or the reason
            // counters.
            if (ended || suspended) return false;
            try
            {
                Wire.ParsePose(json, map, nowUnix);
                var o = Wire.Object(Wire.Json.DeserializeObject(json));
                long received = (long)Wire.Number(o, "sequence");
                double elapsedMs = Wire.Number(o, "elapsedMs"), unixMs = Wire.Number(o, "unixMs");
                Availability.Fresh(unixMs, nowUnix);
                // Sequence and elapsedMs must strictly increase, and the monotonic clock must not
                // step back once a frame is held. For example, after sequence 5 a repeated 5
                // throws into the catch. The fields below are assigned only after this check, so a
                // rejected frame leaves the last good sequence as the bar to beat.
                if (!Policy.Finite(monotonic) || monotonic < 0 || (sequence >= 0 && monotonic < receivedMonotonic)
                    || received <= sequence || elapsedMs <= elapsed) throw new FormatException();
                sequence = received; elapsed = elapsedMs; receivedMonotonic = monotonic; heartbeatUnix = unixMs;
                bool available = Wire.Boolean(o, "available"), foreground = Wire.Boolean(o, "foreground");
                bool hasClient = Wire.Required(o, "client") != null;
                string code = available ? "available" : Availability.Safe(Wire.Required(o, "reason") as string);
                // Every well-formed frame is counted under its code first; Clear(false) drops the
                // old marker but keeps the reference for the second branch.
                Count(code); Clear(false);
                if (available && foreground && hasClient)
                {
                    MarkerPosition = Vector(Wire.Required(o, "position"));
                    MarkerForward = Vector(Wire.Required(o, "forward"));
                    ReferenceCenter = new Vec3(MarkerPosition.x, MarkerPosition.y, MarkerPosition.z);
                    hasReference = true;
                    ReferenceCapturedUnixMs = MarkerCapturedUnixMs = unixMs;
                    Visible = MarkerVisible = true; Status = "reference-uncalibrated"; return true;
                }
                // With a reference from an earlier frame, an unstable sample keeps the map on that
                // region while the marker stays hidden.
                if (code == "sample-unstable" && foreground && hasClient && hasReference)
                {
                    Visible = true;
                    Status = "position-unavailable-last-region-reference"; return true;
                }
                // Any other reason hides everything, drops the reference and becomes the status.
                Clear(true); Status = code; return true;
            }
            catch { Clear(true); Status = "protocol-invalid"; Count("protocol-invalid"); return false; }
        }
        internal void Tick(double nowUnix, double monotonic)
        {
            if (ended || sequence < 0) return;
            // Expires when either clock runs backward, when the wall clock is more than 500 past
            // the frame's unixMs, or when the monotonic clock is more than 0.5 past receipt. The
            // sequence is kept, so later frames must continue the numbering.
            if (!Policy.Finite(nowUnix) || !Policy.Finite(monotonic) || nowUnix < heartbeatUnix || monotonic < receivedMonotonic
                || nowUnix - heartbeatUnix > 500 || monotonic - receivedMonotonic > 0.5)
            { Clear(true); Status = "heartbeat-expired"; }
        }
        internal void Suspend() { if (!ended) { suspended = true; Clear(true); Status = "session-paused"; } }
        /// <summary>
        /// Sequence and elapsed survive the pause, so the next frame must still exceed the last one
        /// accepted.
        /// </summary>
        internal void Resume() { if (ended) throw new HostStop("session-ended"); suspended = false; Clear(true); Status = "waiting-for-new-position"; }
        internal void End() { ended = true; Clear(true); Status = "ended"; }
    }
}
