/*
 * Starts the Windows Forms application. Main hooks both exception paths into Crash, loads
 * settings, and then either runs the command-line mode and exits with its result, or does updater
 * housekeeping, claims the single instance, shows the splash and runs the main window. The icon
 * and logo are loaded lazily with fallbacks. Crash appends each error to error.log and chooses
 * between exiting, a closing dialog or a one-time warning.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MelriVan
{
    internal static class Program
    {
        public const string Version = "1.9.7";
        static Icon icon;
        static Bitmap logo;
        public static Splash Splash;
        static bool shownError;
        public static bool Quiet;

        public static Icon AppIcon
        {
            // Extracted from the executable once and cached. If extraction fails or returns
            // nothing, the stock information icon is used instead.
            get { if (icon == null) { try { icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { } if (icon == null) icon = SystemIcons.Information; } return icon; }
        }

        public static Bitmap Logo
        {
            get
            {
                // Loaded once from the embedded logo.png resource. When the resource is missing or
                // unreadable, the app icon's bitmap stands in.
                if (logo == null)
                {
                    try
                    {
                        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MelriVan.logo.png"))
                            if (s != null) logo = new Bitmap(s);
                    }
                    catch { }
                    if (logo == null) logo = AppIcon.ToBitmap();
                }
                return logo;
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to ThreadException, where they are treated
            // as non-fatal. Exceptions on other threads reach the AppDomain handler and are
            // treated as fatal.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Crash(e.Exception, false);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception, true);

            StartLog.Write("program started");
            Dpi.Init();
            Settings.Load();
            StartLog.Write("settings loaded");
            DateTime opened = Snapshot.SessionStart;   // start the clock before any window appears

            // Command-line mode returns before the single-instance check and the splash. Setting
            // Quiet makes Crash skip every dialog.
            if (Cli.Wanted(args)) { Quiet = true; Environment.ExitCode = Cli.Run(args); return; }

            Updater.StartupHousekeeping(args);
            Updater.SyncInstalledVersion();

            // A second copy stops here, after settings and updater housekeeping have run.
            if (!SingleInstance.Claim()) return;

            Splash = new Splash();
            Splash.Show();
            Splash.Status("Opening the main window...");
            MainForm main;
            // A failure while building the main window is reported as fatal, and the loop never
            // starts.
            try { main = new MainForm(); }
            catch (Exception ex) { Crash(ex, true); return; }
            StartLog.Write("main window created");
            Application.Run(main);
            StartLog.Write("closed normally");
        }

        /// <summary>Close the startup splash (no-op if it's already gone).</summary>
        public static void CloseSplash()
        {
            // The field is cleared first, so a repeated call finds null and does nothing.
            Splash sp = Splash;
            Splash = null;
            if (sp == null) return;
            // Fades out over 250 ms and then closes and disposes the splash. If starting the fade
            // throws, the splash is closed at once instead.
            try { Anim.FadeOut(sp, 250, () => { try { sp.Close(); sp.Dispose(); } catch { } }); }
            catch { try { sp.Close(); } catch { } }
        }

        /// <summary>
        /// Each error is appended to error.log in the data folder before anything is shown. Any
        /// failure inside, including writing the log, is swallowed.
        /// </summary>
        static void Crash(Exception ex, bool fatal)
        {
            try
            {
                string log = Path.Combine(Settings.DataFolder, "error.log");
                File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  MelriVan " + Version + "\r\n" + ex + "\r\n\r\n");
                StartLog.Write("ERROR: " + (ex == null ? "unknown" : ex.GetType().Name + ": " + ex.Message));
                CloseSplash();
                // In quiet mode no dialog is shown: fatal errors exit with code 1, and others are
                // only logged.
                if (Quiet) { if (fatal) Environment.Exit(1); return; }
                if (fatal)
                    MessageBox.Show("MelriVan ran into a problem and has to close." + "\r\n\r\n" + (ex != null ? ex.Message + "\r\n\r\n" : "") + "Details were saved to:" + "\r\n" + log,
                        "MelriVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else if (!shownError)
                {
                    shownError = true;   // only the first one is shown
                    MessageBox.Show("MelriVan hit a problem but will keep running:" + "\r\n\r\n" + (ex != null ? ex.Message : "") + "\r\n\r\nDetails were saved to:" + "\r\n" + log,
                        "MelriVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch { }
        }
    }
}
