/*
 * The map window as the host runs it: RasterOverlay.exe from the built package under the test's X
 * display, with the test as the host's end of the frame pipe (READY, GO2/GRANTED, frames from the
 * real ContextProducer and height index, view messages). What the window draws is read back from a
 * screenshot of the display.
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
    /// <summary>
    /// Runs the map window executable under mono as the host would, with the test holding the
    /// server end of a named pipe that the window connects to. Host creates the pipe, starts the
    /// window with the pipe name and a host process id, and reads the window's ASCII lines while
    /// writing its own under a lock that the test thread and the pump thread share. The handshake
    /// has to go READY, grant, GRANTED before frames are pumped and view messages are sent.
    /// Screenshots taken through Shot then check which layer colours the window drew.
    /// </summary>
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
            readonly object sync = new object();
            /// <summary>
            /// The pump reads this array once per frame, so the test swaps in a whole new array
            /// rather than editing elements; that keeps the three coordinates of a pose together.
            /// </summary>
            internal volatile double[] Target = { 80.9, 1.1, 72.1 };
            internal bool Stopped;
            long sequence;
            internal Host(int hostPid)
            {
                // A fresh GUID in "N" form gives each test its own pipe name.
                string name = "eid-raster-" + Guid.NewGuid().ToString("N");
                pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Accepting starts before the window is launched, so the window's connect cannot
                // arrive before the server is listening.
                IAsyncResult connection = pipe.BeginWaitForConnection(null, null);
                Window = Start("session-catacomb " + name + " " + hostPid + " r1");
                Assert.True(connection.AsyncWaitHandle.WaitOne(20000));
                pipe.EndWaitForConnection(connection);
                reader = new StreamReader(pipe, Encoding.ASCII);
            }
            internal string Line()
            {
                var line = reader.ReadLineAsync();
                // Each read is bounded at 3 s; a null result means the window closed its end,
                // which the refusal test relies on.
                Assert.True(line.Wait(3000));
                return line.Result;
            }
            /// <summary>
            /// The lock stops a pump frame and a view message from interleaving their bytes on the
            /// pipe.
            /// </summary>
            internal void Send(string line) { lock (sync) { byte[] bytes = Encoding.UTF8.GetBytes(line + "\n"); pipe.Write(bytes, 0, bytes.Length); } }
            internal void Pump(ContextProducer producer)
            {
                new Thread(delegate()
                {
                    while (!Stopped)
                    {
                        // Each pose is stamped one second before now, with a sequence that rises
                        // by one per frame, at about ten frames a second.
                        double now = SessionClock.UnixNow(); double[] p = Target;
                        Send(producer.Frame(OverlayRulesTests.Pose(sequence++, now - 1, p[0], p[1], p[2]), now));
                        Thread.Sleep(100);
                    }
                }) { IsBackground = true }.Start();
            }
            /// <summary>
            /// Setting Stopped ends the pump loop before the pipe is disposed under it.
            /// </summary>
            public void Dispose() { Stopped = true; if (!Window.HasExited) Window.Kill(); pipe.Dispose(); }
        }

        static string View(Host host, long sequence, string action, double density, string sha)
        {
            // The packet is built with the pinned catalogue sha and then has it swapped for the
            // given one, so a test can claim a different catalogue.
            host.Send(SessionViewPacket.Write(new PlayerCommand(sequence, action, SessionClock.UnixNow(), true, density), CatalogPins.CatalogueSha).Replace(CatalogPins.CatalogueSha, sha));
            return host.Line();
        }

        [Fact]
        public void MapWindowDrawsTheFloorTheHeightIndexNamesAndRefusesAnotherCatalogue()
        {
            using (LayerCatalog catalog = LayerCatalog.Open(TestSupport.Resources))
            using (FileStream file = ContextAssetLocks.PinIndex(Path.Combine(TestSupport.Resources, "height-index.bin")))
            using (Host host = new Host(Process.GetCurrentProcess().Id))
            {
                ContextProducer producer = new ContextProducer(HeightIndex.Load(file), catalog.Identity(), CatalogPins.CatalogueSha);
                Assert.Equal("READY " + CatalogPins.CatalogueSha, host.Line());
                host.Send(SessionGrant.CreateForUserStart(true, Stopwatch.Frequency, Stopwatch.GetTimestamp).ReadyMessage());
                Assert.Equal("GRANTED", host.Line());
                host.Pump(producer);
                Assert.Equal("VIEWRESULT2 0 applied", View(host, 0, "overview", 0, CatalogPins.CatalogueSha));
                Thread.Sleep(800);
                // The third element of a box is -1 when no pixel of that colour is on screen.
                int[] layer0 = new Shot().Box(Shot.LayerColour(0));
                Assert.NotEqual(-1, layer0[2]);
                // Three floors up the height index names layer 3, and the window draws its map.
                host.Target = new[] { 80.9, 13.1, 72.1 };
                Thread.Sleep(800);
                Shot upstairs = new Shot();
                Assert.Equal(-1, upstairs.Box(Shot.LayerColour(0))[2]);
                // Layer 3's map fills exactly the box that layer 0 filled, and layer 0's colour is
                // gone.
                Assert.Equal(layer0, upstairs.Box(Shot.LayerColour(3)));
                Assert.Equal("VIEWRESULT2 1 unavailable", View(host, 1, "overview", 0, new string('0', 64)));
            }
        }

        [Fact]
        public void MapWindowRefusesBadArgumentsAndAServerThatIsNotTheHost()
        {
            // The id one above the test's own names a process that is not this host, so the window
            // closes the pipe without READY and exits with 1.
            using (Host host = new Host(Process.GetCurrentProcess().Id + 1))
            {
                Assert.Null(host.Line());
                Assert.True(host.Window.WaitForExit(5000));
                Assert.Equal(1, host.Window.ExitCode);
            }
            // With no server, a pipe name whose suffix is not hex makes the window exit with 2.
            using (Process window = Start("session-catacomb eid-raster-NOTHEX 1 r1"))
            {
                Assert.True(window.WaitForExit(20000));
                Assert.Equal(2, window.ExitCode);
            }
        }
    }
}
