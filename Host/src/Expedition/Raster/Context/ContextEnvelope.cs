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
        internal const string RuntimeSha = "758AC99771D4977054C0CB6D14209F0FEC8B103ADDD9C6DC8576DA4F18F969D0";
        internal const string CatalogueSha = "6EC483B6EA9F032A065473AAFE5A6BEE67F67B04BFBACB0B28DA024C95514E9A";
        internal static readonly string[][] Groups = {
            new string[]{"maps/display-00/manifest.json","BB40C928A0A0107EE39A3DEFDC5671016D49E2881F4411B99A4C6FC5A351F6BD","37AE1AFA99DE0A5D6992E6AFC380D2C316BD8F7C9B8AACB72593E27508F57BA1","display-8fdf0f0daa885a76"},
            new string[]{"maps/display-01/manifest.json","B10BD6EA88A4CCFA6F13C6F65DF7BD0B6C1FB2A223F6D70E7C4106B1D8F32F8C","2306FE97C48833A6B441842EA50B7114FAC3528BE44DD672E3613CF1171F36D7","display-9d3cbf7761633ba4"},
            new string[]{"maps/display-02/manifest.json","0F5F22A06B48A5D6769C8240F1F3F0FAE77CA7606DC55A91CC33246AF0808062","2997539D003A46DDC254E0B92638ABB43C00CA43EB6B5DE449C70ED3B2959AFC","display-9d627e17b9f6975b"},
            new string[]{"maps/display-03/manifest.json","C104B7B87ED74FAA6640DFDCD93EE97825E4D6298F501823CD2787D94266270F","E131F07D6E5AB9AD4C14C580EA90B1CA320F616E45A4C68C937281B62EBCA963","display-88888099ee0a9217"},
            new string[]{"maps/display-04/manifest.json","743D106865FA77AFB6676A7711DA31675DBF367AB0BA32FECFAD0A3075348603","938E67337F1A011E6BFE7BCCE129C944E20FDD6E3541A1D18ED3000765E5AF85","display-fdd2a5b78d57b9b6"},
            new string[]{"maps/display-05/manifest.json","03BBB3FA4EC013B95756A9947279404FD708BE1386E4AC26494AC3CDDD3B2BF3","168F756FCEEA7C8E55AD88926A140326B9F1084268C11C348D05B3020EE429C6","display-d52cd06d05de5f39"},
            new string[]{"maps/display-06/manifest.json","87142337CDE92F271F0C3164EC1BDE9C0F42A9F223C48EB98EAD236FAD7C4A99","B9E7665C8DA81BD7098385C4F3434631D4AAEE4CCFB72F7EE95B80C5C24285D6","display-d8c3f729a99ab468"}
        };
    }
}
