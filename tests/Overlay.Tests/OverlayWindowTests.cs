/*
 * The map window as the host runs it: RasterOverlay.exe from the built package under the test's X
 * display, with the test as the host's end of the frame pipe (READY, GO2/GRANTED, frames from the
 * real ContextProducer and height index, view and state messages, end). What the window draws is
 * read back from a screenshot of the display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Expedition.PlayerWire;
using Expedition.Raster.Context;
using Expedition.Raster.SessionProfile;
using Xunit;

namespace Overlay.Tests
{
    public class OverlayWindowTests
    {
        static string Exe { get { return Path.Combine(TestSupport.Resources, "RasterOverlay.exe"); } }
        static Process Start(string arguments) { return Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments) { UseShellExecute = false }); }

        /// <summary>The test's side of the frame pipe, and a frame pump standing for the host's loop.</summary>
        sealed class Host : IDisposable
        {
            readonly NamedPipeServerStream pipe;
            readonly StreamReader reader;
            internal readonly Process Window;
            internal readonly object Sync = new object();
            internal volatile double[] Target = { 80.9, 1.1, 72.1 };
            internal bool Paused, Stopped;
            long sequence;
            internal Host(int hostPid)
            {
                string name = "eid-raster-" + Guid.NewGuid().ToString("N");
                pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                IAsyncResult connection = pipe.BeginWaitForConnection(null, null);
                Window = Start("session-catacomb " + name + " " + hostPid + " r1");
                Assert.True(connection.AsyncWaitHandle.WaitOne(20000));
                pipe.EndWaitForConnection(connection);
                reader = new StreamReader(pipe, Encoding.ASCII);
            }
            internal string Line()
            {
                var line = reader.ReadLineAsync();
                Assert.True(line.Wait(3000));
                return line.Result;
            }
            internal void Send(string line) { lock (Sync) { byte[] bytes = Encoding.UTF8.GetBytes(line + "\n"); pipe.Write(bytes, 0, bytes.Length); } }
            internal void Pump(ContextProducer producer)
            {
                new Thread(delegate()
                {
                    while (!Stopped)
                    {
                        lock (Sync) if (!Paused) { double now = SessionClock.UnixNow(); double[] p = Target; Send(producer.Frame(OverlayRulesTests.Pose(sequence++, now - 1, p[0], p[1], p[2]), now)); }
                        Thread.Sleep(100);
                    }
                }) { IsBackground = true }.Start();
            }
            public void Dispose() { Stopped = true; if (!Window.HasExited) Window.Kill(); pipe.Dispose(); }
        }

        static string View(Host host, long sequence, string action, double density, string sha)
        {
            host.Send(SessionViewPacket.Write(new PlayerCommand(sequence, action, SessionClock.UnixNow(), true, density), CatalogPins.CatalogueSha).Replace(CatalogPins.CatalogueSha, sha));
            return host.Line();
        }

        [Fact]
        public void MapWindowFollowsFramesChangesLayerAppliesViewsPausesAndEnds()
        {
            int[] layer0, layer3;
            using (LayerCatalog catalog = LayerCatalog.Open(TestSupport.Resources))
            using (FileStream file = ContextAssetLocks.PinIndex(Path.Combine(TestSupport.Resources, "height-index.bin")))
            using (Host host = new Host(Process.GetCurrentProcess().Id))
            {
                ContextProducer producer = new ContextProducer(HeightIndex.Load(file), catalog.Identity(), CatalogPins.CatalogueSha);
                Assert.Equal("READY " + CatalogPins.CatalogueSha, host.Line());
                SessionGrant grant = SessionGrant.CreateForUserStart(true, Stopwatch.Frequency, Stopwatch.GetTimestamp);
                host.Send(grant.ReadyMessage());
                Assert.Equal("GRANTED", host.Line());
                host.Pump(producer);
                Assert.Equal("VIEWRESULT2 0 applied", View(host, 0, "overview", 0, CatalogPins.CatalogueSha));
                Thread.Sleep(800);
                Shot first = new Shot();
                layer0 = first.Box(Shot.LayerColour(0));
                Assert.Equal(layer0[2] - layer0[0], layer0[3] - layer0[1]);
                Assert.Equal(Shot.Marker, first.At(layer0, 80.9, 72.1));
                host.Target = new[] { 120.0, 1.1, 100.0 };
                Thread.Sleep(800);
                Shot moved = new Shot();
                Assert.Equal(Shot.Marker, moved.At(layer0, 120, 100));
                Assert.Equal(Shot.LayerColour(0), moved.At(layer0, 80.9, 72.1));
                // Three floors up the height index names layer 3, and the window draws its map.
                host.Target = new[] { 120.0, 13.1, 100.0 };
                Thread.Sleep(800);
                Shot upstairs = new Shot();
                Assert.Equal(-1, upstairs.Box(Shot.LayerColour(0))[2]);
                layer3 = upstairs.Box(Shot.LayerColour(3));
                Assert.Equal(layer0, layer3);
                Assert.Equal(Shot.Marker, upstairs.At(layer3, 120, 100));

                string[] actions = { "restore-follow", "route-auto", "route-four-maidens", "route-library", "route-library-center", "route-abbey", "route-masonry-rope", "route-library-crack", "language-zh", "language-en" };
                Assert.Equal("VIEWRESULT2 1 applied", View(host, 1, "follow-zoom", 16, CatalogPins.CatalogueSha));
                for (int i = 0; i < actions.Length; i++) Assert.Equal("VIEWRESULT2 " + (i + 2) + " applied", View(host, i + 2, actions[i], 0, CatalogPins.CatalogueSha));
                Assert.Equal("VIEWRESULT2 20 unavailable", View(host, 20, "overview", 0, new string('0', 64)));

                lock (host.Sync) { host.Paused = true; producer.Suspend(); }
                host.Send(SessionRenderControl.Write(0, "pause", SessionClock.UnixNow(), grant.ElapsedMilliseconds()));
                Assert.Equal("STATEACK 0 pause", host.Line());
                Thread.Sleep(300);
                Shot paused = new Shot();
                Assert.Equal(-1, paused.Box(Shot.LayerColour(3))[2]);
                Assert.Equal(-1, paused.Box(Shot.Marker)[2]);
                host.Send(SessionRenderControl.Write(1, "resume", SessionClock.UnixNow(), grant.ElapsedMilliseconds()));
                Assert.Equal("STATEACK 1 resume", host.Line());
                lock (host.Sync) { producer.Resume(); host.Paused = false; }
                Thread.Sleep(800);
                Shot resumed = new Shot();
                Assert.NotEqual(-1, resumed.Box(Shot.LayerColour(3))[2]);
                Assert.NotEqual(-1, resumed.Box(Shot.Marker)[2]);

                host.Stopped = true;
                Thread.Sleep(200);
                host.Send("{\"protocol\":1,\"type\":\"end\",\"reason\":\"bounded-session-complete\"}");
                Assert.True(host.Window.WaitForExit(500));
                Assert.Equal(0, host.Window.ExitCode);
            }
        }

        [Fact]
        public void MapWindowRefusesBadArgumentsAndAServerThatIsNotTheHost()
        {
            using (Host host = new Host(Process.GetCurrentProcess().Id + 1))
            {
                Assert.Null(host.Line());
                Assert.True(host.Window.WaitForExit(5000));
                Assert.Equal(1, host.Window.ExitCode);
            }
            using (Process window = Start("session-catacomb eid-raster-NOTHEX 1 r1"))
            {
                Assert.True(window.WaitForExit(20000));
                Assert.Equal(2, window.ExitCode);
            }
        }
    }
}
