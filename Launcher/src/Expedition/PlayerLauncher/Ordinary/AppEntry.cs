/*
 * Runs the launcher's Windows Forms loop only when given no arguments, and sends UI-thread
 * exceptions and domain-wide unhandled exceptions to the controller. Exit code 2 means an argument
 * was given, 1 means a failure or a forced stop, and 0 means a normal exit.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Expedition.PlayerLauncher.Ordinary {
    internal static class AppEntry {
        [STAThread]
        private static int Main(string[] args) {
            if (args.Length != 0) { return 2; }
            OrdinaryController controller = null; OrdinaryForm form = null; int exit = 0;
            // Both handlers read controller and form through the captured locals, so they do
            // nothing until the construction below has assigned them.
            ThreadExceptionEventHandler threadHandler = delegate {
                try { if (controller != null) { controller.UiFailure(); } } catch { }
                try { if (form != null && !form.IsDisposed) { form.RefreshState(); } } catch { }
            };
            UnhandledExceptionEventHandler domainHandler = delegate { if (controller != null) { controller.FatalOriginalStop(); } };
            try {
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += threadHandler;
                AppDomain.CurrentDomain.UnhandledException += domainHandler;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                controller = new OrdinaryController(OrdinaryBinding.Get()); form = new OrdinaryForm(controller);
                Application.Run(form);
            } catch { exit = 1; if (controller != null) { try { controller.UiFailure(); } catch { } } }
            finally {
                // If an operation is still owned after the message loop ends, the exit code
                // becomes 1 and an emergency stop is requested. Tick is then polled every 5 ms for
                // at most 1000 ms so the controller can release the operation.
                if (controller != null && controller.Policy.HasOwnedOperation) {
                    exit = 1; controller.FatalOriginalStop(); Stopwatch sw = Stopwatch.StartNew();
                    while (controller.Policy.HasOwnedOperation && sw.ElapsedMilliseconds < 1000) { try { controller.Tick(); } catch { } Thread.Sleep(5); }
                }
                // The form is disposed only when no owned operation remains.
                if (form != null && (controller == null || !controller.Policy.HasOwnedOperation)) { form.Dispose(); }
                Application.ThreadException -= threadHandler; AppDomain.CurrentDomain.UnhandledException -= domainHandler;
            }
            return exit;
        }
    }
}
