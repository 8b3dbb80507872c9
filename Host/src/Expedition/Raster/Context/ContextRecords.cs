/*
 * Plain records of the height index and the display context: a facet's layer and vertex indices,
 * a grid cell's slice of the reference list, a facet's bounding box, a query's masks, and one
 * frame in and one view out of DisplayContext.
 */
namespace Expedition.Raster.Context
{
    struct Facet { internal int Layer, A, B, C; }
    struct Cell { internal int X, Z, Offset, Count; }
    struct Limits { internal double MinX, MaxX, MinY, MaxY, MinZ, MaxZ; }
    sealed class QueryResult { internal string Status; internal int Metadata, Exact, DirectMask, NearbyMask; }
    sealed class ContextInput
    {
        internal long Sequence; internal double CapturedMs; internal bool Foreground, TargetValid, PoseAvailable;
        internal int MapEnum, DirectMask, NearbyMask; internal Point3 Position;
    }
    sealed class ContextView
    {
        internal bool DisplayVisible, MarkerVisible, SourcePoseAvailable; internal int Layer; internal string Status;
        internal Point3 Position;
    }
}
