/*
 * One display layer's manifest: the map identity LayerCatalog checks, the shared frame (origin and
 * bounds in world X/Z) and the layer's image with its scale. Load reads it only after its bytes hash
 * to the pinned SHA-256.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Expedition.Tiles.V2
{
    public sealed class TileManifest
    {
        public string Build, Space, RegionId, SourceSha256, LayerKey;
        public int MapEnum;
        public bool Synthetic;
        public double OriginX, OriginZ, MinX, MaxX, MinZ, MaxZ;
        /// <summary>
        /// The layer's image beside the manifest; its top-left pixel lies at the origin, and each
        /// pixel spans MetresPerPixel in X and in Z.
        /// </summary>
        public string Image;
        public double MetresPerPixel;

        /// <summary>
        /// sha is uppercase hex; a file with any other hash is refused before it is parsed.
        /// </summary>
        public static TileManifest Load(string path, string sha)
        {
            byte[] bytes = File.ReadAllBytes(path);
            using (SHA256 hash = SHA256.Create())
                if (BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "") != sha) throw new InvalidDataException("tile-manifest-sha");
            return new JavaScriptSerializer().Deserialize<TileManifest>(new UTF8Encoding(false, true).GetString(bytes));
        }
    }
}
