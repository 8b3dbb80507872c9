/*
 * The map window's start, as the host runs it: RasterOverlay.exe session-catacomb eid-raster-HEX
 * HOSTPID RUN. It pins the layer catalogue, connects to the host's frame pipe, refuses a server
 * whose process id is not HOSTPID and sends READY with the catalogue hash. A background thread then
 * reads the pipe's lines (the GO2 grant first, then JSON) and hands each to the window on the UI
 * thread. The window's exit code is the program's: 0 after end, 1 on any failure, 2 for bad
 * arguments.
 */
using System;
using System.IO.Pipes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Expedition.Raster.Context;
using Expedition.Raster.SessionProfile;
using ExpeditionResourceGuard;

namespace ExpeditionMapOverlay
{
    internal static class OverlayMain
    {
        [STAThread]
        private static int Main(string[] args)
        {
            uint hostProcessId;
            if (args.Length != 4 || !SessionScenario.Allowed(args[0]) ||
                !Regex.IsMatch(args[1], @"\Aeid-raster-[a-f0-9]{32}\z") ||
                !uint.TryParse(args[2], out hostProcessId)) return 2;
            try
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                using (LayerCatalog catalog = LayerCatalog.Open(folder))
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", args[1], PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    pipe.Connect(5000);
                    uint actual;
                    NativeJob.Require(NativeJob.GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out actual), "overlay-host-pid");
                    if (actual != hostProcessId) throw new GuardFailure("overlay-host-mismatch");
                    GuardSupport.Send(pipe, "READY " + CatalogPins.CatalogueSha);
                    OverlayWindow window = new OverlayWindow(catalog, folder, pipe);
                    // Lines are read once the window can take them; whatever ends the reading (the
                    // host closing the pipe, a broken line) ends the window unless end came first.
                    window.Load += delegate
                    {
                        Thread reader = new Thread(delegate()
                        {
                            try { Utf8JsonLines.Read(pipe, line => window.Invoke((Action)(() => window.Receive(line)))); }
                            catch { }
                            try { window.BeginInvoke((Action)(() => window.Finish(1))); } catch { }
                        });
                        reader.IsBackground = true;
                        reader.Start();
                    };
                    Application.Run(window);
                    return window.ExitCode;
                }
            }
            catch { return 1; }
        }
    }
}
