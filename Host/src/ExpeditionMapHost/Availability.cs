/*
 * Checks shared by the host and the map window: the reason codes a frame may carry, whether a
 * client rectangle can hold the map, and whether a capture time is fresh. HostStop ends a session
 * with a short code; Vec3 is a plain position or facing vector.
 */
using System;

namespace ExpeditionMapHost
{
    internal sealed class HostStop : Exception
    {
        internal readonly string Code;
        internal HostStop(string code) : base(code) { Code = code; }
    }

    internal sealed class Vec3
    {
        public double x, y, z;
        public Vec3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    }

    internal static class Policy
    {
        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    internal static class Availability
    {
        /// <summary>
        /// The reasons a frame without a pose may give; any other text, or none, is reported as
        /// source-unavailable.
        /// </summary>
        static readonly string[] Reasons = { "sample-unstable", "background", "game-not-running", "game-session-ended", "unknown-map", "access-unavailable", "source-unavailable" };
        internal static string Safe(string reason) { return reason != null && Array.IndexOf(Reasons, reason) >= 0 ? reason : "source-unavailable"; }
        /// <summary>
        /// A client area is usable when it has a positive size within 16384 pixels and a DPI from
        /// 48 to 960.
        /// </summary>
        internal static bool ClientValid(ExpeditionMapOverlay.ClientRect client)
        {
            return client != null && client.Width > 0 && client.Height > 0 && client.Width <= 16384 && client.Height <= 16384 && client.Dpi >= 48 && client.Dpi <= 960;
        }
        /// <summary>
        /// A capture is fresh when it is not after now and at most 500 ms before it.
        /// </summary>
        internal static void Fresh(double captured, double now)
        {
            if (!Policy.Finite(captured) || !Policy.Finite(now) || captured < 0 || captured > now || now - captured > 500) throw new HostStop("stale-or-future-frame");
        }
    }
}
