/*
 * The fixed context assets that ContextAssetLocks.Open would pin, as name and SHA-256 pairs.
 * Nothing calls Open, and this package ships no such assets, so the table is empty.
 */
namespace Expedition.Raster.Context
{
    internal static class ContextFixedAssets
    {
        internal static readonly string[][] All = new string[0][];
    }
}
