/*
 * Plain data holders for a pose report (position, facing vector, client window rectangle) and for
 * map data with its features; no behavior lives here.
 */
using System.Collections.Generic;

namespace ExpeditionMapOverlay
{
    internal sealed class V3 { public double X, Y, Z; }
    internal sealed class ClientRect { public int X, Y, Width, Height, Dpi; }
    internal sealed class Pose
    {
        public long Sequence; public double ElapsedMs, UnixMs;
        public string Mode, Build, Space, Layer;
        public int MapEnum; public bool Available, Foreground, Calibrated; public V3 Position, Forward; public ClientRect Client;
    }
    internal sealed class MapData
    {
        public string Build, Space; public int MapEnum; public bool Calibrated, Synthetic;
        /// <summary>
        /// Features starts as an empty list, never null.
        /// </summary>
        public List<object> Features=new List<object>();
    }
}
