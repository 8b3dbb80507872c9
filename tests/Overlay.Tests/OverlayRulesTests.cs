/*
 * The rules under the map window: the package's map data and height index, the raster-state
 * envelope, the presentation and display contexts, the session-state and view-control messages,
 * and the line reader.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Expedition.PlayerWire;
using Expedition.Raster.Context;
using Expedition.Raster.SessionProfile;
using ExpeditionMapHost;
using ExpeditionMapOverlay;
using ExpeditionResourceGuard;
using Xunit;

namespace Overlay.Tests
{
    /// <summary>
    /// Each test drives one rule class directly with hand-built inputs and checks the status it
    /// returns or the message or code of the exception it throws; no window is opened.
    /// </summary>
    public class OverlayRulesTests
    {
        /// <summary>
        /// The map identity that the envelope and presentation rules compare poses against. Its
        /// Build, Space and MapEnum match what Pose writes, so a pose fails identity only when a
        /// test edits it, as the build "1" case below does.
        /// </summary>
        static readonly MapData Map = new MapData { Build = "25132541", Space = "unity-world-unvalidated-map-frame", MapEnum = 1 };
        /// <summary>
        /// The packaged height index. Tests either read it in place through PinIndex or copy its
        /// bytes; they never write to this file.
        /// </summary>
        static readonly string IndexPath = Path.Combine(TestSupport.Resources, "height-index.bin");
        /// <summary>
        /// A fixed Unix-millisecond clock that keeps freshness deterministic. Poses are stamped
        /// relative to it, so Now - 10 is a pose 10 ms old.
        /// </summary>
        const double Now = 1700000000000;

        /// <summary>A pose frame as Engine.Frame writes it; reason null means available.</summary>
        internal static string Pose(long sequence, double unixMs, double x = 80.9, double y = 1.1, double z = 72.1, string reason = null, bool foreground = true)
        {
            // A null reason means available. When a reason is given, position and forward are
            // written as null.
            bool available = reason == null;
            // elapsedMs follows the sequence: sequence 4 gives 401. The envelope test edits the
            // serialized text by exact substrings, so "\"calibrated\":false" and "\"layer\":null"
            // must appear in that form.
            return Wire.Json.Serialize(new Dictionary<string, object> {
                { "protocol", 1 }, { "type", "pose" }, { "sequence", sequence }, { "elapsedMs", sequence * 100.0 + 1 }, { "unixMs", unixMs },
                { "mode", "live" }, { "build", "25132541" }, { "space", "unity-world-unvalidated-map-frame" }, { "mapEnum", 1 }, { "layer", null },
                { "calibrated", false }, { "available", available }, { "foreground", foreground }, { "reason", reason },
                { "position", available ? new { x, y, z } : null }, { "forward", available ? new { x = 0.0, y = 0.0, z = 1.0 } : null },
                { "client", new { x = 0, y = 0, width = 1000, height = 700, dpi = 96 } } });
        }

        /// <summary>
        /// NaN must come back as a query status rather than as an exception or a height.
        /// </summary>
        [Fact]
        public void HeightIndexRefusesAPositionThatIsNoNumber()
        {
            // PinIndex hands back an open stream that the using block disposes. The same call
            // later refuses a copy that is one byte longer.
            using (FileStream file = ContextAssetLocks.PinIndex(IndexPath))
                Assert.Equal("invalid-query-position", HeightIndex.Load(file).Query(new Point3(double.NaN, 0, 0)).Status);
        }

        [Fact]
        public void IndexAndCatalogueRefuseChangedData()
        {
            // The bytes are read once. Each check below works on a clone, so one change never
            // carries into the next.
            byte[] bytes = File.ReadAllBytes(IndexPath);
            // Offsets of the counts, the facets, the cells and the references in the fixed layout.
            Func<int, int, string> changed = (offset, value) =>
            {
                byte[] copy = (byte[])bytes.Clone();
                // Overwrites four bytes at the offset with the value's bytes in BitConverter's
                // layout.
                BitConverter.GetBytes(value).CopyTo(copy, offset);
                // Returns the FormatException message, which names the refused rule, or "loaded"
                // so an accepted change fails with a readable value.
                try { HeightIndex.Load(new MemoryStream(copy)); return "loaded"; } catch (FormatException e) { return e.Message; }
            };
            // Each line changes one field and expects the check named for it, so a wrong validator
            // catching the change would fail the test.
            Assert.Equal("binary-source-pin", changed(20, 0));
            Assert.Equal("fixed-nav28-counts", changed(52, 31374));
            Assert.Equal("facet-index", changed(753195, 7));
            Assert.Equal("cell-order", changed(1365131, 5));
            Assert.Equal("cell-facet-index", changed(1468459, 38246));

            // A fresh temporary folder holding what LayerCatalog.Open reads: the runtime library,
            // catalogue, height index and seven map folders, display-00 to display-06, each with a
            // manifest and image.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            foreach (string name in new[] { "TileRuntime.dll", "catalogue.json", "height-index.bin" }.Concat(Enumerable.Range(0, 7).SelectMany(i => new[] { "maps/display-0" + i + "/manifest.json", "maps/display-0" + i + "/map.png" })))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name)));
                File.Copy(Path.Combine(TestSupport.Resources, name), Path.Combine(folder, name));
            }
            // The unchanged copy must open. It is disposed at once, as the baseline before the
            // tampering.
            LayerCatalog.Open(folder).Dispose();
            // One trailing space changes the manifest's bytes but not its JSON, so the refusal can
            // only come from the hash pin.
            File.AppendAllText(Path.Combine(folder, "maps/display-03/manifest.json"), " ");
            Assert.Equal("executable-hash", Assert.Throws<GuardFailure>(() => LayerCatalog.Open(folder)).Code);
            // Loading that manifest on its own against the entry at index 1 of group 3 is refused
            // too.
            Assert.Throws<InvalidDataException>(() => Expedition.Tiles.V2.TileManifest.Load(Path.Combine(folder, "maps/display-03/manifest.json"), CatalogPins.Groups[3][1]));
            // A single NUL byte changes only the size, which PinIndex checks.
            File.AppendAllText(Path.Combine(folder, "height-index.bin"), "\0");
            Assert.Equal("fixed-height-index-size", Assert.Throws<GuardFailure>(() => ContextAssetLocks.PinIndex(Path.Combine(folder, "height-index.bin"))).Code);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void EnvelopeReadsOnlyWhatWriteMakesForThisCatalogue()
        {
            // layer is the key at index 3 of group 2. keys gathers index 3 of every group, the set
            // Read accepts as layer keys.
            string sha = CatalogPins.CatalogueSha, layer = CatalogPins.Groups[2][3];
            string[] keys = Array.ConvertAll(CatalogPins.Groups, g => g[3]);
            // The reference envelope. Each bad case below alters one substring of it, so every
            // refusal traces to one field.
            string good = ContextEnvelope.Write(Pose(4, Now - 10), sha, layer, "direct-source-reference");
            // The pose is 10 ms old against Now, so freshness passes.
            ContextEnvelope read = ContextEnvelope.Read(good, sha, keys, Map, Now);
            Assert.Equal(layer, read.LayerKey);
            Assert.Equal(4, read.Pose.Sequence);
            // A null layer written with "not-started" reads back with a null LayerKey.
            Assert.Null(ContextEnvelope.Read(ContextEnvelope.Write(Pose(4, Now - 10), sha, null, "not-started"), sha, keys, Map, Now).LayerKey);
            // Write itself refuses an unknown decision word, so "made-up" can reach Read only by
            // editing text.
            Assert.Throws<FormatException>(() => ContextEnvelope.Write(Pose(4, Now - 10), sha, layer, "made-up"));
            // The cases are: another catalogue hash; a layer key outside keys; an unknown
            // decision; a floor claim through calibrated or layer; an extra field; a changed
            // build; and 16385 spaces, one over 16384.
            foreach (var bad in new[] {
                Tuple.Create(good.Replace(sha, new string('0', 64)), "context-envelope-identity"),
                Tuple.Create(good.Replace(layer, "display-0000000000000000"), "context-envelope-decision"),
                Tuple.Create(good.Replace("direct-source-reference", "made-up"), "context-envelope-decision"),
                Tuple.Create(good.Replace("\"calibrated\":false", "\"calibrated\":true"), "context-envelope-no-floor-claim"),
                Tuple.Create(good.Replace("\"layer\":null", "\"layer\":\"" + layer + "\""), "context-envelope-no-floor-claim"),
                Tuple.Create(good.Replace("{\"protocol\":1,\"type\":\"raster-state\"", "{\"protocol\":1,\"extra\":0,\"type\":\"raster-state\""), "context-envelope-fields"),
                Tuple.Create(good.Replace("\"build\":\"25132541\"", "\"build\":\"1\""), "pose-map-identity"),
                Tuple.Create(new string(' ', 16385), "context-envelope-size") })
                Assert.Equal(bad.Item2, Assert.Throws<FormatException>(() => ContextEnvelope.Read(bad.Item1, sha, keys, Map, Now)).Message);
            // With the clock 20 ms earlier, the pose stamped at Now - 10 lies 10 ms in the future
            // and is refused.
            Assert.Equal("pose-time", Assert.Throws<FormatException>(() => ContextEnvelope.Read(good, sha, keys, Map, Now - 20)).Message);
        }

        [Fact]
        public void PresentationShowsOnlyFreshOrderedPosesAndHonoursPause()
        {
            // The state checks each pose against Map. The third argument of Accept rises with
            // every call.
            PresentationState state = new PresentationState(Map);
            Assert.True(state.Accept(Pose(1, Now - 10), Now, 1.0));
            Assert.True(state.Visible && state.MarkerVisible);
            Assert.Equal("reference-uncalibrated", state.Status);
            // A repeated sequence is not just dropped: it sets protocol-invalid and hides the map.
            Assert.False(state.Accept(Pose(1, Now - 5), Now, 1.1));
            Assert.Equal("protocol-invalid", state.Status);
            Assert.False(state.Visible);
            // A pose 600 ms old is refused, while poses 10 ms and 5 ms old pass.
            Assert.False(state.Accept(Pose(2, Now - 600), Now, 1.2));
            Assert.True(state.Accept(Pose(3, Now - 10), Now, 1.3));
            // A pose marked unavailable keeps the map visible but hides the marker.
            Assert.True(state.Accept(Pose(4, Now - 5, reason: "sample-unstable"), Now, 1.4));
            Assert.True(state.Visible && !state.MarkerVisible);
            Assert.Equal("position-unavailable-last-region-reference", state.Status);
            // A background pose is still accepted, but it hides the whole map.
            Assert.True(state.Accept(Pose(5, Now - 5, reason: "background", foreground: false), Now, 1.5));
            Assert.False(state.Visible);
            // A reason the state does not know is reported as source-unavailable.
            Assert.True(state.Accept(Pose(6, Now - 5, reason: "not-a-reason"), Now, 1.6));
            Assert.Equal("source-unavailable", state.Status);
            Assert.True(state.Accept(Pose(7, Now - 5), Now, 1.7));
            // There are 0.6 units between the last accept at 1.7 and this tick at 2.3. Over that
            // gap the state expires and hides.
            state.Tick(Now + 100, 2.3);
            Assert.Equal("heartbeat-expired", state.Status);
            Assert.False(state.Visible);
            // While suspended, even a fresh pose in order, sequence 8, is refused.
            state.Suspend();
            Assert.False(state.Accept(Pose(8, Now - 5), Now, 2.4));
            Assert.Equal("session-paused", state.Status);
            state.Resume();
            // The sequence order survives the pause: 7, already seen, is refused, and 9 passes.
            Assert.False(state.Accept(Pose(7, Now - 5), Now, 2.5));
            Assert.True(state.Accept(Pose(9, Now - 5), Now, 2.6));
            // Reasons counts the single background pose.
            Assert.Equal(1, state.Reasons["background"]);
            // End is final: Resume after it throws HostStop.
            state.End();
            Assert.Throws<HostStop>(() => state.Resume());
        }

        [Fact]
        public void DisplayContextChangesLayerOnlyOnTwoFreshCandidates()
        {
            DisplayContext context = new DisplayContext();
            // Every input is valid apart from the varied fields. The masks choose layers: mask 1
            // settles layer 0, and mask 8 leads to layer 3.
            Func<long, double, int, int, bool, ContextView> update = (sequence, time, direct, nearby, foreground) => context.Update(new ContextInput {
                Sequence = sequence, CapturedMs = time, Foreground = foreground, TargetValid = true, PoseAvailable = true, MapEnum = 1,
                DirectMask = direct, NearbyMask = nearby, Position = new Point3(80, 1.1, 72) }, time);
            Assert.Equal("direct-source-reference", update(0, Now, 1, 1, true).Status);
            // A single candidate for layer 3 stays pending, and the layer remains 0.
            ContextView pending = update(1, Now + 100, 8, 8, true);
            Assert.Equal(0, pending.Layer);
            Assert.Equal("height-change-pending-reference-only", pending.Status);
            // A second fresh candidate, 100 ms later, makes the change.
            ContextView changed = update(2, Now + 200, 8, 8, true);
            Assert.Equal(3, changed.Layer);
            Assert.Equal("changed-after-two-current-candidates", changed.Status);
            // No direct bit and two nearby bits (9) are ambiguous, so the existing layer is kept.
            Assert.Equal("ambiguous-candidates-keep-existing-reference", update(3, Now + 300, 0, 9, true).Status);
            // Reusing sequence 3 is refused.
            Assert.Equal("invalid-time-sequence-or-window-evidence", update(3, Now + 400, 8, 8, true).Status);
            // Sequence 5 is stamped at Now + 250, earlier than the Now + 400 update before it.
            Assert.Equal("time-reversed", update(5, Now + 250, 8, 8, true).Status);
            Assert.Equal("background", update(6, Now + 500, 8, 8, false).Status);
            // Mask 128 is refused as a layer the context does not know.
            Assert.Equal("unknown-display-layer", update(7, Now + 600, 128, 0, true).Status);
            // The refusals above left layer 3 in place.
            ContextView first = update(8, Now + 700, 8, 8, true);
            Assert.Equal(3, first.Layer);
            // 501 ms after the last update at Now + 700, the observation has expired.
            Assert.Equal("observation-expired", context.Tick(Now + 1201).Status);
        }

        [Fact]
        public void SessionStateAcceptsOnlyOrderedFreshPauseAndResume()
        {
            SessionGrant grant = SessionGrant.CreateForUserStart(true, Stopwatch.Frequency, Stopwatch.GetTimestamp);
            Thread.Sleep(20);
            SessionRenderControl control = new SessionRenderControl(grant);
            double now = SessionClock.UnixNow();
            long sequence;
            // The first frame, a pause at sequence 0, is accepted, and its sequence comes back
            // through the out parameter.
            Assert.Equal("pause", control.Accept(SessionRenderControl.Write(0, "pause", now, 1), now, out sequence));
            Assert.Equal(0, sequence);
            // Each of these is refused as invalid-session-render-control: a reused sequence 0, a
            // stop, the last argument falling from 1 to 0.5, and an extra field.
            foreach (string bad in new[] {
                SessionRenderControl.Write(0, "resume", now, 2),
                SessionRenderControl.Write(1, "stop", now, 2),
                SessionRenderControl.Write(1, "resume", now, 0.5),
                SessionRenderControl.Write(1, "resume", now, 2).Replace("}", ",\"extra\":0}") })
                Assert.Equal("invalid-session-render-control", Assert.Throws<SessionStopped>(() => control.Accept(bad, now, out sequence)).Code);
            // A timestamp 600 old raises HostStop rather than SessionStopped, so the exception
            // type separates time faults from frame faults.
            Assert.Equal("stale-or-future-frame", Assert.Throws<HostStop>(() => control.Accept(SessionRenderControl.Write(1, "resume", now - 600, 2), now, out sequence)).Code);
            // A last argument far past the grant is refused as outside it.
            Assert.Equal("session-frame-outside-grant", Assert.Throws<SessionStopped>(() => control.Accept(SessionRenderControl.Write(1, "resume", now, 1000000), now, out sequence)).Code);
            // The refused frames did not advance the state, so sequence 1 is still accepted next.
            Assert.Equal("resume", control.Accept(SessionRenderControl.Write(1, "resume", now, 2), now, out sequence));
            Assert.Equal(1, sequence);
        }

        [Fact]
        public void ViewPacketCarriesOnlyValidActionsAndItsResultMatchesTheSequence()
        {
            string sha = CatalogPins.CatalogueSha;
            // The zoom command's last argument, 2, comes out as pixelsPerMetre 2.0 in the args.
            var zoom = Wire.Object(Wire.Json.DeserializeObject(SessionViewPacket.Write(new PlayerCommand(7, "follow-zoom", 1000, true, 2), sha)));
            Assert.Equal("view-control", zoom["type"]);
            Assert.Equal(2.0, Wire.Number(Wire.Object(zoom["args"]), "pixelsPerMetre"));
            // A route command with 0 carries empty args.
            Assert.Empty(Wire.Object(Wire.Object(Wire.Json.DeserializeObject(SessionViewPacket.Write(new PlayerCommand(8, "route-abbey", 1000, true, 0), sha)))["args"]));
            // Each is refused: zoom 3, overview with 1, pause with false, and an unknown route.
            foreach (PlayerCommand bad in new[] {
                new PlayerCommand(7, "follow-zoom", 1000, true, 3), new PlayerCommand(7, "overview", 1000, true, 1),
                new PlayerCommand(7, "pause", 1000, false, 0), new PlayerCommand(7, "route-nowhere", 1000, true, 0) })
                Assert.Throws<LauncherWireError>(() => SessionViewPacket.Write(bad, sha));
            // A hash that is not the catalogue's is refused.
            Assert.Throws<LauncherWireError>(() => SessionViewPacket.Write(new PlayerCommand(7, "overview", 1000, true, 0), "sha"));
            Assert.Equal("VIEWRESULT2 7 applied", SessionViewPacket.Result(7, true));
            Assert.True(SessionViewPacket.AcceptResult("VIEWRESULT2 7 applied", 7));
            // An "unavailable" result returns false. A result for another sequence throws instead.
            Assert.False(SessionViewPacket.AcceptResult("VIEWRESULT2 7 unavailable", 7));
            Assert.Throws<LauncherWireError>(() => SessionViewPacket.AcceptResult("VIEWRESULT2 6 applied", 7));
            Assert.Throws<LauncherWireError>(() => SessionViewPacket.Result(-1, true));
        }

        [Fact]
        public void LinesSplitOnAnyEndingAfterOneByteOrderMarkAndRefuseBadText()
        {
            // Collects every line that the reader hands to the callback.
            Func<byte[], List<string>> read = bytes => { var lines = new List<string>(); Utf8JsonLines.Read(new MemoryStream(bytes), lines.Add); return lines; };
            Func<string, byte[]> utf8 = text => Encoding.UTF8.GetBytes(text);
            byte[] bom = { 0xEF, 0xBB, 0xBF };
            Assert.Equal(new[] { "a", "", "b", "c", "\uFEFFd", "é" }, read(bom.Concat(utf8("a\r\n\nb\rc\n\uFEFFd\né")).ToArray()));
            // 0x41 cannot follow 0xEF in UTF-8, so the strict decoder throws instead of
            // substituting.
            Assert.Throws<DecoderFallbackException>(() => read(new byte[] { 0xEF, 0x41, 10 }));
            Assert.Throws<DecoderFallbackException>(() => read(new byte[] { 0x41, 0xC3, 0x28 }));
            // One line of 16385 characters is refused, and so are 70000 zero bytes with no line
            // ending.
            Assert.Throws<FormatException>(() => read(utf8(new string('x', 16 * 1024 + 1))));
            Assert.Throws<FormatException>(() => read(new byte[70000]));
        }
    }
}
