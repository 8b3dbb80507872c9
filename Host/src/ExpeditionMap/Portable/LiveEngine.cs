/*
 * The host's source side: what a source is and what one read of it gives, the options and map
 * package the host hands it, Engine.Frame, which writes a read as the pose frame that
 * Wire.ParsePose reads back, and PlayerErrors.From, which names a failure with a code the player
 * may be shown (FailureNotice's list).
 */
using System;
using Expedition.Raster.PortableProfile;
using Expedition.Raster.SessionProfile;
using ExpeditionMapHost;
using ExpeditionMapOverlay;
using ExpeditionResourceGuard;

namespace ExpeditionMap.Portable
{
    internal interface ISource : IDisposable
    {
        void Attach(Gate gate);
        Observation Read(Gate gate);
    }

    /// <summary>
    /// The player's pose as the source reads it.
    /// </summary>
    internal sealed class Pose
    {
        public Vec3 position, forward;
        public int mapEnum;
    }

    /// <summary>
    /// One read. Pose is null when the read gave none, and Reason then says why.
    /// </summary>
    internal sealed class Observation
    {
        internal double CapturedUnixMs;
        internal bool Foreground;
        internal ClientRect Client;
        internal Pose Pose;
        internal string Reason;
    }

    internal sealed class Options
    {
        internal string Mode, GameDirectory, Manifest;
        internal bool Confirmation;
    }

    internal sealed class MapPackage
    {
        internal MapData Map;
        internal string Sha256;
    }

    internal static class Engine
    {
        static object Vector(Vec3 value) { return new { x = value.x, y = value.y, z = value.z }; }
        /// <summary>
        /// Writes the frame in the form Wire's header gives, timed by the grant's elapsed time.
        /// </summary>
        internal static string Frame(Observation observation, MapPackage package, string mode, int sequence, Gate gate)
        {
            Pose pose = observation.Pose;
            ClientRect client = observation.Client;
            return Wire.Json.Serialize(new
            {
                protocol = 1, type = "pose", sequence = sequence, elapsedMs = gate.Grant.ElapsedMilliseconds(),
                unixMs = observation.CapturedUnixMs, mode = mode, build = package.Map.Build, space = package.Map.Space,
                mapEnum = pose == null ? -1 : pose.mapEnum, layer = (string)null, calibrated = false,
                available = pose != null, foreground = observation.Foreground,
                reason = pose == null ? Availability.Safe(observation.Reason) : null,
                position = pose == null ? null : Vector(pose.position), forward = pose == null ? null : Vector(pose.forward),
                client = client == null ? null : (object)new { x = client.X, y = client.Y, width = client.Width, height = client.Height, dpi = client.Dpi }
            });
        }
    }

    internal static class PlayerErrors
    {
        /// <summary>
        /// The failure's own code where the player may be shown it, map-window-stopped when the
        /// map window has ended, otherwise assistant-stopped.
        /// </summary>
        internal static string From(Exception failure)
        {
            string code = failure is HostStop ? ((HostStop)failure).Code : failure is ProfileFailure ? ((ProfileFailure)failure).Code :
                failure is GuardFailure ? ((GuardFailure)failure).Code : failure is SessionStopped ? ((SessionStopped)failure).Code : null;
            if (code == "own-child-ended") return "map-window-stopped";
            return FailureNotice.IsAllowed(code) ? code : "assistant-stopped";
        }
    }
}
