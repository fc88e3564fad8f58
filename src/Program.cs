using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Quarirel
{
    static class Program
    {
        /// <summary>
        /// The elevated TUN helper and the update worker are this same executable started with
        /// their own first argument; everything else starts the tray client.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Only the first argument selects these modes, and they return before any UI or data
            // store is set up.
            if (args.Length > 0 && args[0] == "--tun-helper") return TunHost.Run(args);
            if (args.Length > 0 && args[0] == "--update-worker") return InstalledUpdate.RunWorker(args);
            string dataRoot = null, cleanup = null, language = null, smoke = null;
            var windowsStartup = false;
            // The startup flag is recognised anywhere. A flag that needs a value stops the parse
            // when nothing follows it, and unknown arguments are skipped one by one.
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == StartupRegistration.LaunchArgument) windowsStartup = true;
                else if (i + 1 >= args.Length) break;
                else if (args[i] == "--data-root") dataRoot = args[++i];
                else if (args[i] == "--update-cleanup") cleanup = args[++i];
                else if (args[i] == "--language") language = args[++i];
                else if (args[i] == "--smoke") smoke = Path.GetFullPath(args[++i]);
            }
            // This sets both the current thread's UI culture and the default for threads created
            // later.
            if (!string.IsNullOrEmpty(language))
                CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var store = new DataStore(dataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarirel"));
            var log = new EncryptedLog(store);
            var transport = new HttpTransport();
            var core = new Core(store, log);
            // A system proxy or core left by a crashed run is undone before anything else.
            core.Recover();
            var controller = new Controller(store, log, transport, core);
            // The cleanup task is started but not awaited, so the tray comes up while it runs.
            if (cleanup != null) _ = InstalledUpdate.CleanupAfterRestart(store.Root, cleanup);
            using (var tray = new TrayApplication(controller, core, transport, log, smoke, windowsStartup))
                Application.Run(tray);
            return 0;
        }
    }
}
