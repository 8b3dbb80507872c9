/*
 * Finds which of seven ground layers lie near a 3D point. Triangle facets are bucketed into 2-unit
 * grid cells on the X/Z plane, with Y as height. Load reads a fixed binary file; Validate checks
 * every count, index and ordering and builds a bounding box per facet. Query binary-searches the
 * point's cell, prefilters its facets by those boxes and tests the survivors with Nearest. Query
 * needs bounds, and only Validate fills them; Save writes the layout Load reads.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Expedition.Raster.Context
{
    struct Point3
    {
        internal double X, Y, Z;
        internal Point3(double x, double y, double z) { X = x; Y = y; Z = z; }
        internal bool Valid { get { return Numbers.Finite(X) && Numbers.Finite(Y) && Numbers.Finite(Z) && Math.Abs(X) <= 10000 && Math.Abs(Y) <= 10000 && Math.Abs(Z) <= 10000; } }
    }
    static class Numbers
    {
        internal static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
        internal static void Need(bool ok, string reason) { if (!ok) throw new FormatException(reason); }
    }
    sealed class HeightIndex
    {
        /// <summary>
        /// A cell index is floor(coordinate / 2), so X -0.5 maps to -1 and X 3.9 maps to 1. Radius
        /// is the horizontal tolerance and HeightWindow the vertical one.
        /// </summary>
        internal const double CellSize = 2.0, Radius = 0.33, HeightWindow = 0.35;
        internal string[] Layers;
        internal Point3[] Vertices;
        internal Facet[] Facets;
        internal Cell[] Cells;
        internal int[] References;
        Limits[] bounds;
        /// <summary>
        /// Element sizes are 24 bytes per vertex, 16 per facet, 16 per cell and 4 per reference,
        /// plus 48 per facet for the bounds.
        /// </summary>
        internal long ArrayBytes { get { return Vertices.Length * 24L + Facets.Length * 16L + Cells.Length * 16L + References.Length * 4L + Facets.Length * 48L; } }
        internal void Validate()
        {
            // Exactly seven layers keeps every f.Layer below 7, so a layer bit fits the int masks
            // in Query.
            Numbers.Need(Layers != null && Layers.Length == 7 && Vertices != null && Vertices.Length > 0 && Vertices.Length <= 45000
                && Facets != null && Facets.Length > 0 && Facets.Length <= 45000 && Cells != null && Cells.Length > 0 && Cells.Length <= 10000
                && References != null && References.Length <= 1000000, "index-count-bound");
            for (int i = 0; i < Layers.Length; i++)
            {
                // Keys are display- plus 16 lowercase hex digits, 24 ASCII characters in all,
                // which matches the length byte Load requires.
                Numbers.Need(Regex.IsMatch(Layers[i], "\\Adisplay-[a-f0-9]{16}\\z"), "display-key");
                for (int j = 0; j < i; j++) Numbers.Need(Layers[i] != Layers[j], "duplicate-key");
            }
            foreach (Point3 p in Vertices) Numbers.Need(p.Valid, "index-coordinate");
            bounds = new Limits[Facets.Length];
            for (int i = 0; i < Facets.Length; i++)
            {
                Facet f = Facets[i];
                Numbers.Need(f.Layer >= 0 && f.Layer < Layers.Length && f.A >= 0 && f.A < Vertices.Length
                          && f.B >= 0 && f.B < Vertices.Length && f.C >= 0 && f.C < Vertices.Length, "facet-index");
                var a = Vertices[f.A];
                var b = Vertices[f.B];
                var c = Vertices[f.C];
                bounds[i] = new Limits {
                    MinX = Math.Min(a.X, Math.Min(b.X, c.X)),
                    MaxX = Math.Max(a.X, Math.Max(b.X, c.X)),
                    MinY = Math.Min(a.Y, Math.Min(b.Y, c.Y)),
                    MaxY = Math.Max(a.Y, Math.Max(b.Y, c.Y)),
                    MinZ = Math.Min(a.Z, Math.Min(b.Z, c.Z)),
                    MaxZ = Math.Max(a.Z, Math.Max(b.Z, c.Z))
                };
            }
            int total = 0;
            for (int i = 0; i < Cells.Length; i++)
            {
                Cell cell = Cells[i];
                // Cells must tile References without gaps: each Offset equals the sum of the
                // earlier Counts, so counts 3 and 5 force offsets 0, 3 and 8.
                Numbers.Need(Math.Abs((long)cell.X) <= 5001 && Math.Abs((long)cell.Z) <= 5001 && cell.Offset == total
                          && cell.Count >= 0 && cell.Count <= 512 && (long)cell.Offset + cell.Count <= References.Length, "cell-range");
                // Cells must be strictly ascending by X then Z. This forbids duplicate cells and
                // gives the order Query's binary search relies on.
                if (i > 0) Numbers.Need(Cells[i - 1].X < cell.X || (Cells[i - 1].X == cell.X && Cells[i - 1].Z < cell.Z), "cell-order");
                total += cell.Count;
            }
            Numbers.Need(total == References.Length, "cell-ref-total");
            foreach (int r in References) Numbers.Need(r >= 0 && r < Facets.Length, "cell-facet-index");
        }

        internal static HeightIndex Load(Stream stream)
        {
            using (var reader = new BinaryReader(stream, new UTF8Encoding(false, true), true))
            {
                // Length and Position are read, so the stream must be seekable. An 8-byte ASCII
                // tag and three fixed integers must match. A short read of a fixed-size value
                // throws EndOfStreamException from BinaryReader rather than a reason code.
                Numbers.Need(stream.Length <= 4000000 && Encoding.ASCII.GetString(reader.ReadBytes(8)) == "EIDHIDX1" && reader.ReadInt32() == 1 && reader.ReadInt32() == 25132541 && reader.ReadInt32() == 1, "binary-identity");
                Numbers.Need(BitConverter.ToString(reader.ReadBytes(32)).Replace("-", "") == "D462E03D62E170614B8A7B5777D73185140621A5733C838D1C8E774A2356293F", "binary-source-pin");
                int vertices = reader.ReadInt32(), facets = reader.ReadInt32(), cells = reader.ReadInt32(), references = reader.ReadInt32();
                // With the counts pinned, the file is exactly 68 + 7×25 + 31373×24 + 38246×16 +
                // 6458×16 + 176183×4 = 2,173,191 bytes. That is under the 4,000,000 cap, and the
                // trailing-data check below enforces the exact end.
                Numbers.Need(vertices == 31373 && facets == 38246 && cells == 6458 && references == 176183, "fixed-nav28-counts");
                var index = new HeightIndex { Layers = new string[7], Vertices = new Point3[vertices], Facets = new Facet[facets], Cells = new Cell[cells], References = new int[references] };
                for (int i = 0; i < 7; i++) { int n = reader.ReadByte(); Numbers.Need(n == 24, "binary-layer-length"); var b = reader.ReadBytes(n);
                    Numbers.Need(b.Length == n, "binary-truncated"); index.Layers[i] = Encoding.ASCII.GetString(b); }
                for (int i = 0; i < vertices; i++) index.Vertices[i] = new Point3(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
                for (int i = 0; i < facets; i++) index.Facets[i] = new Facet { Layer = reader.ReadInt32(), A = reader.ReadInt32(), B = reader.ReadInt32(), C = reader.ReadInt32() };
                for (int i = 0; i < cells; i++) index.Cells[i] = new Cell { X = reader.ReadInt32(), Z = reader.ReadInt32(), Offset = reader.ReadInt32(), Count = reader.ReadInt32() };
                for (int i = 0; i < references; i++) index.References[i] = reader.ReadInt32();
                Numbers.Need(stream.Position == stream.Length, "binary-trailing-data"); index.Validate(); return index;
            }
        }
        internal void Save(Stream stream)
        {
            // Validation comes first, so an inconsistent index is never written. Load reads the
            // output back only when its counts equal the pinned ones.
            Validate();
            using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true), true))
            {
                writer.Write(Encoding.ASCII.GetBytes("EIDHIDX1")); writer.Write(1); writer.Write(25132541); writer.Write(1);
                string hash = "D462E03D62E170614B8A7B5777D73185140621A5733C838D1C8E774A2356293F";
                // Writes the pinned hex string as 32 raw bytes, two hex digits per byte, in the
                // form Load compares.
                for (int i = 0; i < 64; i += 2) writer.Write(Convert.ToByte(hash.Substring(i, 2), 16));
                writer.Write(Vertices.Length); writer.Write(Facets.Length); writer.Write(Cells.Length); writer.Write(References.Length);
                foreach (string layer in Layers) { var b = Encoding.ASCII.GetBytes(layer); writer.Write((byte)b.Length); writer.Write(b); }
                foreach (Point3 p in Vertices) { writer.Write(p.X); writer.Write(p.Y); writer.Write(p.Z); }
                foreach (Facet f in Facets) { writer.Write(f.Layer); writer.Write(f.A); writer.Write(f.B); writer.Write(f.C); }
                foreach (Cell c in Cells) { writer.Write(c.X); writer.Write(c.Z); writer.Write(c.Offset); writer.Write(c.Count); }
                foreach (int r in References) writer.Write(r);
            }
        }
        /// <summary>
        /// Projects (x, z) onto segment a-b in the X/Z plane and clamps the result to the segment.
        /// It keeps the result if it is closer, with ties going to the lower height. Example: a at
        /// X 0, Y 1, Z 0 and b at X 2, Y 3, Z 0, with the point at (1, 0.5), gives t 0.5, distance
        /// 0.5 and height 2. Near-zero-length segments are skipped.
        /// </summary>
        static void Edge(Point3 a, Point3 b, double x, double z, ref double distance, ref double height)
        {
            double ex = b.X - a.X, ez = b.Z - a.Z, len = ex * ex + ez * ez;
            if (len <= 0.00000000000000000001) return;
            double t = ((x - a.X) * ex + (z - a.Z) * ez) / len;
            t = Math.Max(0, Math.Min(1, t));
            double dx = a.X + t * ex - x, dz = a.Z + t * ez - z, d = Math.Sqrt(dx * dx + dz * dz);
            double h = a.Y + t * (b.Y - a.Y);
            if (d < distance || (d == distance && h < height)) { distance = d; height = h; }
        }
        /// <summary>
        /// Inside the triangle in X/Z, where beta ≥ 0, gamma ≥ 0 and beta + gamma ≤ 1, the distance
        /// is 0 and the height is the plane's Y there. Otherwise the nearest edge wins.
        /// </summary>
        internal static void Nearest(Point3 a, Point3 b, Point3 c, double x, double z, out double distance, out double height)
        {
            double denominator = (b.X - a.X) * (c.Z - a.Z) - (b.Z - a.Z) * (c.X - a.X);
            if (Math.Abs(denominator) > 1e-12)
            {
                double beta = ((x - a.X) * (c.Z - a.Z) - (z - a.Z) * (c.X - a.X)) / denominator;
                double gamma = ((b.X - a.X) * (z - a.Z) - (b.Z - a.Z) * (x - a.X)) / denominator;
                if (beta >= 0 && gamma >= 0 && beta + gamma <= 1)
                { distance = 0; height = a.Y + beta * (b.Y - a.Y) + gamma * (c.Y - a.Y); return; }
            }
            // A near-degenerate triangle skips to the edges. If every edge is degenerate too, both
            // outputs stay infinite and fail Query's thresholds.
            distance = double.PositiveInfinity; height = double.PositiveInfinity;
            Edge(a, b, x, z, ref distance, ref height); Edge(b, c, x, z, ref distance, ref height); Edge(c, a, x, z, ref distance, ref height);
        }
        internal QueryResult Query(Point3 p)
        {
            var result = new QueryResult { Status = "bounded-query-complete" };
            if (!p.Valid) { result.Status = "invalid-query-position"; return result; }
            int cx = (int)Math.Floor(p.X / CellSize), cz = (int)Math.Floor(p.Z / CellSize);
            int low = 0, high = Cells.Length - 1, search = -1;
            // Only the point's own cell is examined; a point that lies in no cell keeps the
            // complete status with empty masks.
            while (low <= high)
            {
                int mid = low + (high - low) / 2; Cell c = Cells[mid];
                if (c.X == cx && c.Z == cz) { search = mid; break; }
                if (c.X < cx || (c.X == cx && c.Z < cz)) low = mid + 1; else high = mid - 1;
            }
            if (search < 0) return result;
            Cell hit = Cells[search]; if (hit.Count > 512) { result.Status = "metadata-budget-unresolved"; return result; }
            result.Metadata = hit.Count;
            int exactCount = 0;
            var exact = new int[64];
            for (int i = 0; i < hit.Count; i++)
            {
                int fi = References[hit.Offset + i];
                Limits b = bounds[fi];
                if (p.X < b.MinX - Radius || p.X > b.MaxX + Radius || p.Z < b.MinZ - Radius || p.Z > b.MaxZ + Radius ||
                    p.Y < b.MinY - HeightWindow || p.Y > b.MaxY + HeightWindow) continue;
                // If more than 64 boxes pass the prefilter, the query is abandoned with no masks
                // set.
                if (exactCount == 64) { result.Status = "exact-budget-unresolved"; return result; }
                exact[exactCount++] = fi;
            }
            result.Exact = exactCount;
            for (int i = 0; i < exactCount; i++)
            {
                Facet f = Facets[exact[i]]; double d, h;
                Nearest(Vertices[f.A], Vertices[f.B], Vertices[f.C], p.X, p.Z, out d, out h);
                // A facet counts as nearby within Radius horizontally and HeightWindow vertically;
                // layer 3 sets bit 8. DirectMask also needs the point to lie directly over the
                // facet.
                if (d <= Radius && Math.Abs(p.Y - h) <= HeightWindow)
                {
                    result.NearbyMask |= 1 << f.Layer;
                    if (d == 0) result.DirectMask |= 1 << f.Layer;
                }
            }
            return result;
        }
    }
}
