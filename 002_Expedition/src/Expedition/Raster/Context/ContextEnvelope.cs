/*
 * Wraps each raw pose frame in a versioned raster-state envelope that carries the chosen layer key
 * and a status, and reads such envelopes back under strict checks. LayerCatalog pins the seven
 * layer manifests at startup and supplies the shared map identity. ContextProducer feeds each pose
 * to a display context, queries the height index for layer masks, and writes the resulting layer
 * into the envelope. Read accepts only what Write produces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ExpeditionMapHost;
using ExpeditionMapOverlay;

namespace Expedition.Raster.Context {
    internal sealed class ContextEnvelope {
        internal string PoseJson, LayerKey, Status;
        internal Pose Pose;
        /// <summary>
        /// Both Read and Write accept only these exact status strings. Any other status raises
        /// FormatException.
        /// </summary>
        static readonly HashSet<string> Statuses = new HashSet<string> { "not-started", "observation-expired", "invalid-time-sequence-or-window-evidence", "time-reversed", "map-or-target-invalid", "background", "source-unavailable-reference-only", "unknown-display-layer", "height-unresolved-no-prior-reference", "direct-source-reference", "nearby-ground-reference", "changed-after-two-current-candidates", "height-change-pending-reference-only", "ambiguous-candidates-keep-existing-reference", "continuous-pose-keep-regional-reference", "current-height-uncertain-reference-only" };
        /// <summary>
        /// Matching the count and checking that each allowed name is present means no field is
        /// missing and none is extra.
        /// </summary>
        static void Keys(Dictionary<string, object> data, params string[] allowed) {
            if (data.Count != allowed.Length) throw new FormatException("context-envelope-fields");
            foreach (string name in allowed) if (!data.ContainsKey(name)) throw new FormatException("context-envelope-fields");
        }
        internal static ContextEnvelope Read(string json, string catalogueSha, string[] knownLayers, MapData map, double now) {
            // Null text, or text over 16384 characters, is refused before any JSON parsing.
            if (json == null || json.Length > 16384) throw new FormatException("context-envelope-size");
            Dictionary<string, object> data = Wire.Object(Wire.Json.DeserializeObject(json));
            Keys(data, "protocol", "type", "catalogueSha256", "pose", "display");
            Wire.Integer(data, "protocol", 1, 1);
            // The catalogue hash must equal the caller's, so an envelope built against another
            // catalogue fails here.
            if (Wire.Text(data, "type", false) != "raster-state" || Wire.Text(data, "catalogueSha256", false) != catalogueSha) throw new FormatException("context-envelope-identity");
            Dictionary<string, object> display = Wire.Object(Wire.Required(data, "display"));
            Keys(display, "layerKey", "status");
            string layer = Wire.Text(display, "layerKey", true), status = Wire.Text(display, "status", false);
            // A null layer passes, meaning no layer was chosen. A non-null layer must appear in
            // knownLayers.
            if ((layer != null && Array.IndexOf(knownLayers, layer) < 0) || !Statuses.Contains(status)) throw new FormatException("context-envelope-decision");
            // The pose object is written back to JSON text so that it passes through the same
            // ParsePose used for raw frames, and that text is kept as PoseJson.
            string pose = Wire.Json.Serialize(Wire.Object(Wire.Required(data, "pose")));
            Pose value = Wire.ParsePose(pose, map, now);
            // The pose may not be calibrated or name its own layer. The layer decision travels
            // only in display.layerKey.
            if (value.Calibrated || value.Layer != null) throw new FormatException("context-envelope-no-floor-claim");
            return new ContextEnvelope { PoseJson = pose, Pose = value, LayerKey = layer, Status = status };
        }
        internal static string Write(string poseJson, string catalogueSha, string layerKey, string status) {
            if (!Statuses.Contains(status)) throw new FormatException("context-envelope-status");
            // Emits exactly the five top-level fields and two display fields that Read checks. The
            // pose text is parsed into an object so it nests as JSON rather than as a quoted
            // string.
            return Wire.Json.Serialize(new { protocol = 1, type = "raster-state", catalogueSha256 = catalogueSha, pose = Wire.Object(Wire.Json.DeserializeObject(poseJson)), display = new { layerKey, status } });
        }
    }

    internal sealed class ContextProducer {
        readonly HeightIndex index;
        readonly MapData map;
        readonly string catalogueSha;
        readonly DisplayContext context = new DisplayContext();
        /// <summary>
        /// lastLayer is -1 while no layer is shown. The public counters accumulate across frames.
        /// </summary>
        int lastLayer = -1; internal int Queries, MaximumMetadata, MaximumExact, Changes; bool suspended;
        internal ContextProducer(HeightIndex value, MapData identity, string catalogue) { index = value; map = identity; catalogueSha = catalogue; }
        /// <summary>
        /// Suspend and Resume both clear the context and forget the last layer. As a result, no
        /// layer carries across a pause, and the first layer after Resume is not counted as a
        /// change.
        /// </summary>
        internal void Suspend() { suspended = true; context.Clear(); lastLayer = -1; }
        internal void Resume() { context.Clear(); lastLayer = -1; suspended = false; }
        /// <summary>
        /// While suspended, every call throws HostStop, so the caller must call Resume first.
        /// </summary>
        internal string Frame(string sourceFrame, double now) {
            if (suspended) throw new HostStop("session-paused-no-pose");
            context.Tick(now);
            Pose pose = Wire.ParsePose(sourceFrame, map, now);
            Dictionary<string, object> data = Wire.Object(Wire.Json.DeserializeObject(sourceFrame));
            // An available pose is labelled "available". For any other pose, the reason is read
            // from the raw JSON and passed through Availability.Safe.
            string reason = pose.Available ? "available" : Availability.Safe(Wire.Required(data, "reason") as string);
            // A frame is useful only if the client target is valid and either the pose is
            // available on map 1 or the reason is "sample-unstable". A valid but unavailable
            // "sample-unstable" frame is useful yet gets no height query.
            bool targetValid = Availability.ClientValid(pose.Client), useful = targetValid && ((pose.Available && pose.MapEnum == 1) || reason == "sample-unstable");
            // TargetValid receives the combined useful flag, and MapEnum is set to 1 or -1 from
            // that flag.
            ContextInput input = new ContextInput { Sequence = pose.Sequence, CapturedMs = pose.UnixMs, Foreground = pose.Foreground, TargetValid = useful, PoseAvailable = pose.Available, MapEnum = useful ? 1 : -1 };
            if (pose.Available) input.Position = new Point3(pose.Position.X, pose.Position.Y, pose.Position.Z);
            // The height index is queried only for a pose that is available, in the foreground and
            // useful. Otherwise the masks keep their defaults.
            if (pose.Available && pose.Foreground && useful) {
                    QueryResult result = index.Query(input.Position);
                    Queries++; MaximumMetadata = Math.Max(MaximumMetadata, result.Metadata); MaximumExact = Math.Max(MaximumExact, result.Exact);
                    input.DirectMask = result.DirectMask; input.NearbyMask = result.NearbyMask;
            }
            ContextView view = context.Update(input, now);
            // A change counts only between two real layers. For example, 2 then 3 counts one, but
            // 2, then -1, then 3 counts none, because lastLayer is -1 when 3 arrives.
            if (view.Layer >= 0 && lastLayer >= 0 && view.Layer != lastLayer) Changes++;
            lastLayer = view.Layer;
            // A negative layer becomes a null layerKey. Otherwise the key comes from the height
            // index's layer list, and the raw source frame is embedded as the pose.
            return ContextEnvelope.Write(sourceFrame, catalogueSha, view.Layer < 0 ? null : index.Layers[view.Layer], view.Status);
        }
    }

    /// <summary>
    /// Keeps the seven manifests and their keys in matching slots, and holds every pinned file open
    /// until Dispose.
    /// </summary>
    internal sealed class LayerCatalog : IDisposable {
        readonly List<FileStream> held = new List<FileStream>();
        internal readonly Expedition.Tiles.V2.TileManifest[] Maps = new Expedition.Tiles.V2.TileManifest[7];
        internal readonly string[] Keys = new string[7];
        /// <summary>
        /// StartupFileCalls counts every pin and every manifest read, so each manifest path counts
        /// twice. PngFilesRead counts only paths ending in .png, ignoring case.
        /// </summary>
        internal int ManifestFilesRead, PngFilesRead, StartupFileCalls;
        internal double LoadMs;

        void TrackFileCall(string path) {
            StartupFileCalls++;
            if (string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase)) PngFilesRead++;
        }
        void Pin(string path, string sha) { TrackFileCall(path); held.Add(ExpeditionResourceGuard.GuardSupport.Pin(path, sha)); }
        Expedition.Tiles.V2.TileManifest ReadManifest(string path, string sha) {
            TrackFileCall(path);
            return Expedition.Tiles.V2.TileManifest.Load(path, sha);
        }
        internal static LayerCatalog Open(string folder) {
            LayerCatalog self = new LayerCatalog();
            Stopwatch timer = Stopwatch.StartNew();
            // Any failure disposes every file pinned so far and rethrows, so a failed Open holds
            // nothing open and LoadMs is set only on success.
            try {
                // The runtime library and the catalogue are pinned first. Each manifest is then
                // pinned and read against the same expected hash.
                self.Pin(Path.Combine(folder, "TileRuntime.dll"), CatalogPins.RuntimeSha);
                self.Pin(Path.Combine(folder, "catalogue.json"), CatalogPins.CatalogueSha);
                if (CatalogPins.Groups.Length != 7) throw new ExpeditionResourceGuard.GuardFailure("catalogue-fixed-count", 0);
                for (int index = 0; index < 7; index++) {
                    string[] group = CatalogPins.Groups[index];
                    string relative = "maps/display-" + index.ToString("00") + "/manifest.json";
                    // Each group holds a path, a manifest hash, a source hash and a layer key, and
                    // its path must match its slot. For example, index 3 needs
                    // "maps/display-03/manifest.json".
                    if (group.Length != 4 || group[0] != relative) throw new ExpeditionResourceGuard.GuardFailure("catalogue-fixed-path", 0);
                    string manifestPath = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
                    self.Pin(manifestPath, group[1]);
                    Expedition.Tiles.V2.TileManifest manifest = self.ReadManifest(manifestPath, group[1]); self.ManifestFilesRead++;
                    // Each manifest must carry the fixed build, map 1, the fixed space and region,
                    // and must not be synthetic. Its source hash and layer key must also match its
                    // group.
                    if (manifest.Build != "25132541" || manifest.MapEnum != 1 || manifest.Space != "unity-world-unvalidated-map-frame" || manifest.Synthetic || manifest.RegionId != "nav28-display-collection" || manifest.SourceSha256 != group[2] || manifest.LayerKey != group[3]) throw new ExpeditionResourceGuard.GuardFailure("catalogue-map-identity", 0);
                    // Layer 0 is the reference, so every later manifest must match its frame
                    // exactly.
                    if (index > 0 && !SameFrame(manifest, self.Maps[0])) throw new ExpeditionResourceGuard.GuardFailure("catalogue-frame-mismatch", 0);
                    // Each layer key is checked against all earlier slots, so a repeated key is
                    // rejected.
                    for (int previous = 0; previous < index; previous++) if (self.Keys[previous] == manifest.LayerKey) throw new ExpeditionResourceGuard.GuardFailure("catalogue-duplicate-layer", 0);
                    self.Maps[index] = manifest; self.Keys[index] = manifest.LayerKey;
                }
                self.LoadMs = timer.Elapsed.TotalMilliseconds;
                return self;
            } catch { self.Dispose(); throw; }
        }
        /// <summary>
        /// Compares identity fields, origin and bounds with exact equality, so any difference
        /// counts as a mismatch.
        /// </summary>
        internal static bool SameFrame(Expedition.Tiles.V2.TileManifest a, Expedition.Tiles.V2.TileManifest b) {
            return a.Build == b.Build && a.MapEnum == b.MapEnum && a.Space == b.Space && a.Synthetic == b.Synthetic &&
                a.OriginX == b.OriginX && a.OriginZ == b.OriginZ && a.MinX == b.MinX && a.MaxX == b.MaxX && a.MinZ == b.MinZ && a.MaxZ == b.MaxZ;
        }
        internal Expedition.Tiles.V2.TileManifest Find(string layer) {
            int index = Array.IndexOf(Keys, layer);
            if (index < 0) throw new FormatException("unknown-catalogue-layer");
            return Maps[index];
        }
        /// <summary>
        /// Builds the identity from layer 0 alone, since Open has checked that every layer shares
        /// its frame. Synthetic and Calibrated are always false here.
        /// </summary>
        internal MapData Identity() { return new MapData { Build = Maps[0].Build, Space = Maps[0].Space, MapEnum = Maps[0].MapEnum, Synthetic = false, Calibrated = false }; }
        /// <summary>
        /// Clearing the list means a second Dispose closes nothing.
        /// </summary>
        public void Dispose() { foreach (FileStream stream in held) stream.Dispose(); held.Clear(); }
    }

    internal static class CatalogPins {
        internal const string RuntimeSha = "6AA0CF4AFD3B2B396E0779D7475CD04481827A82A7B407539D47CCEB187E1870";
        internal const string CatalogueSha = "7CDE567FC2BBFF5574DB99BF6F97D7902611263E2A8614BC4C6789E2AC8C3399";
        internal static readonly string[][] Groups = {
            new string[]{"maps/display-00/manifest.json","8A754D94B2F28E53295685AD681BBBEB01FFE6883A0910FDD6680F3440F0AC4C","9400FCCD3842605AC0A7153C3F11A24C17480BD0817C3190EB9C8AD889F3FE04","display-8fdf0f0daa885a76"},
            new string[]{"maps/display-01/manifest.json","FD8A035AA347EC319ECD12202F1709AB2F4A2D78241B2340D85DA2A8D7190F04","E16243A4EE3C65F59154886F4F98CA85A5636005B4109E98857B49EC09819520","display-9d3cbf7761633ba4"},
            new string[]{"maps/display-02/manifest.json","527760361C5B6907A6A600597E54D1DCEB9C07872EAE76AC8620423588AE9DFF","9633221BB1E2B3490DDD14086FFFFDFB95B57BF191E2547E2A1DA20B308C0693","display-9d627e17b9f6975b"},
            new string[]{"maps/display-03/manifest.json","FBC6BC0EDE2C406D980565AA3F2057CAC51F7E723C1FC2FBF45A431889C95026","9FD4EF523BFFB546D16FD082C1AF7F324BDD7191AFB6C9545ED0AFC3F5116159","display-88888099ee0a9217"},
            new string[]{"maps/display-04/manifest.json","CAD12296E98D1E22C1C16D7F623987F1F478ED8219222C5F6A032301F8097F5C","B091FF642D0997249679AD851E53E332739C147A925E2D54E84AC4A343CCE44F","display-fdd2a5b78d57b9b6"},
            new string[]{"maps/display-05/manifest.json","4EB789E59F78E7454EF4C1E0E73445FBE2BAAFE67524C53B108883D612D34012","8694A8FA9A042EE6EA0C4D448509480047412CDA7260E38C5572F48DDC79F470","display-d52cd06d05de5f39"},
            new string[]{"maps/display-06/manifest.json","D83195BD16FE86D0B0F6276C80F600DB9403530554D28F0D98F1C2307006032F","16F5B2E52D7485166098F730813F6561EBD8C905F4F46E53FA8DC0C779F658F1","display-d8c3f729a99ab468"}
        };
    }
}
