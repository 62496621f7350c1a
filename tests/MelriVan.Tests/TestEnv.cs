using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The program keeps its state in statics (Settings.Current, the snapshot folder, the working
// folder), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelriVan.Tests
{
    /// <summary>A private data folder and default settings for each test, and a way to run a window on an STA thread.</summary>
    public abstract class TestEnv : IDisposable
    {
        protected readonly string Dir;
        readonly string oldDir = Environment.CurrentDirectory;

        protected TestEnv()
        {
            Dir = Path.Combine(Path.GetTempPath(), "melrivan-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // Under Mono the data folder (ApplicationData) follows XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            Environment.CurrentDirectory = Dir;
            Environment.SetEnvironmentVariable("MELRIVAN_HOST_DATA", null);
            Settings.Current = new Settings { AutoUpdate = false, Animations = false };
        }

        public virtual void Dispose()
        {
            Environment.CurrentDirectory = oldDir;
            try { Directory.Delete(Dir, true); } catch { }
        }

        /// <summary>Writes a file of the PC's data (stubs/README.md) and points the Windows stand-in at it.</summary>
        protected void HostData(string file, string json)
        {
            string path = Path.Combine(Dir, "host", file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json);
            Environment.SetEnvironmentVariable("MELRIVAN_HOST_DATA", Path.Combine(Dir, "host"));
        }

        /// <summary>Runs UI work on an STA thread and rethrows what it threw.</summary>
        protected static void OnSta(Action a)
        {
            Exception err = null;
            var t = new Thread(() => { try { a(); } catch (Exception ex) { err = ex; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (err != null) throw new Exception("UI thread failed: " + err.Message, err);
        }

        /// <summary>Pumps the message loop until done() is true or the time is up.</summary>
        protected static bool Pump(Func<bool> done, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
            return done();
        }
    }
}
