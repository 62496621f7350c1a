/*
 * Runs processor, memory and disk benchmarks on a background thread and shows saved results in a
 * scrolling canvas. The constructor builds a toolbar, a status bar and the canvas, and wires the
 * buttons and combo boxes to Settings. It then loads the drive list, starts leftover cleanup and
 * loads saved results. Run filters Bench.Tests by group and checks the target drive. It then
 * starts a worker that runs each test, saves each result with Bench.Save and sends display updates
 * back through UI. The loading flag keeps combo boxes that are filled from code from writing
 * Settings back, and Shutdown cancels a run and removes the temporary disk file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace MelriVan
{
    // The Benchmarks tab: run CPU/memory/disk microbenchmarks and show the saved results per PC.
    public class BenchView : UserControl
    {
        Button runAll, runCpu, runMem, runDisk, cancel, openResults;
        ComboBox drive, size;
        ProgressBar progress;
        Label status;
        BenchCanvas canvas;
        Panel scroller;
        ToolTip tip;
        /// <summary>
        /// Replaced on every Run; the Cancel button and Shutdown both cancel whichever run is
        /// current.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// True while the combo boxes are filled from code, so their change handlers skip writing
        /// to Settings.
        /// </summary>
        bool loading;
        /// <summary>
        /// Holds one result per test label from this session; a rerun of a test replaces its
        /// earlier entry.
        /// </summary>
        public readonly List<BenchResult> ThisRun = new List<BenchResult>();
        /// <summary>
        /// Set on the UI thread before the worker starts and cleared by the worker in its finally
        /// block; Shutdown polls it.
        /// </summary>
        public bool Running;

        public BenchView()
        {
            tip = new ToolTip { AutoPopDelay = 30000 };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Tag = "panel",
                Padding = new Padding(Dpi.S(6)), WrapContents = true };
            runAll = Btn("Run all tests");
            runCpu = Btn("Processor");
            runMem = Btn("Memory");
            runDisk = Btn("Disk");
            cancel = Btn("Cancel");
            cancel.Enabled = false;
            openResults = Btn("Results file...");
            drive = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(230), Margin = new Padding(Dpi.S(10), Dpi.S(5), 3, 3) };
            size = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(90), Margin = new Padding(3, Dpi.S(5), 3, 3) };
            // The order must match the mb arrays in the size handler and ApplySettings, which map
            // an index to megabytes.
            size.Items.AddRange(new object[] { "256 MB", "512 MB", "1 GB", "2 GB", "4 GB", "8 GB" });
            bar.Controls.AddRange(new Control[] { runAll, runCpu, runMem, runDisk, cancel,
                new Label { Text = "Drive to test:", AutoSize = true, Margin = new Padding(Dpi.S(12), Dpi.S(9), 0, 0) },
                drive,
                new Label { Text = "Test size:", AutoSize = true, Margin = new Padding(Dpi.S(6), Dpi.S(9), 0, 0) },
                size, openResults });

            var statusBar = new Panel { Dock = DockStyle.Top, Height = Dpi.S(30), Tag = "panel",
                Padding = new Padding(Dpi.S(8), Dpi.S(4), Dpi.S(8), Dpi.S(4)) };
            progress = new ProgressBar { Dock = DockStyle.Right, Width = Dpi.S(260) };
            status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Text = "Ready. Close other programs for the most accurate results." };
            statusBar.Controls.Add(status);
            statusBar.Controls.Add(progress);

            scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            canvas = new BenchCanvas();
            scroller.Controls.Add(canvas);
            scroller.Resize += (s, e) => LayoutCanvas();

            // The Fill panel is added first and the toolbar last, so the toolbar docks at the very
            // top, the status bar below it, and the scroller takes the remaining space.
            Controls.Add(scroller);
            Controls.Add(statusBar);
            Controls.Add(bar);

            tip.SetToolTip(runAll, "Run every processor, memory and disk test in a row (takes about 1-2 minutes).\n"
                + "The PC will feel slow while the tests run. Results are saved automatically.");
            tip.SetToolTip(runCpu, "Run the processor tests only: integer and floating point math on one core and on all cores, plus SHA-256 hashing. About 15 seconds.");
            tip.SetToolTip(runMem, "Run the memory tests only: read, write and copy speed, and latency. About 10 seconds. Uses about 512 MB of RAM temporarily.");
            tip.SetToolTip(runDisk, "Run the disk tests on the selected drive: sequential and 4K random read/write.\n"
                + "A temporary file of the chosen size is written to the drive and deleted afterwards.\n"
                + "Testing a USB stick or SD card shows its real speed - and slow results can reveal fake drives.");
            tip.SetToolTip(cancel, "Stop the test that is running. Partial results are not saved.");
            tip.SetToolTip(drive, "Which drive the disk tests write their temporary file to. The drive needs free space larger than the test size.");
            tip.SetToolTip(size, "Size of the temporary disk test file. Larger files get past the drive's fast cache and show sustained speed,\n"
                + "but take longer. 1 GB is a good default; use 4-8 GB to see cache exhaustion on cheap SSDs.\n"
                + "Changes are saved and apply to the next test immediately.");
            tip.SetToolTip(openResults, "Open the folder where benchmark results are saved (a CSV spreadsheet).\n"
                + "When MelriVan runs from a USB stick, results are saved on the stick, so every PC you test is compared here.");

            runAll.Click += (s, e) => Run(null);
            runCpu.Click += (s, e) => Run("Processor");
            runMem.Click += (s, e) => Run("Memory");
            runDisk.Click += (s, e) => Run("Disk");
            cancel.Click += (s, e) => { if (cts != null) cts.Cancel(); };
            // The /select switch opens Explorer with the results file highlighted; any failure to
            // start it is ignored.
            openResults.Click += (s, e) => { try { Process.Start("explorer.exe", "/select,\"" + Bench.ResultsFile + "\""); } catch { } };
            size.SelectedIndexChanged += (s, e) =>
            {
                if (loading) return;
                int[] mb = { 256, 512, 1024, 2048, 4096, 8192 };
                // Math.Max turns an index of -1 into 256 MB; for example, index 2 stores 1024.
                Settings.Current.BenchDiskMB = mb[Math.Max(0, size.SelectedIndex)];
                Settings.Apply();
            };
            drive.SelectedIndexChanged += (s, e) =>
            {
                if (loading || drive.SelectedItem == null) return;
                // Each item's text starts with the drive root from LoadDrives, so the first three
                // characters give a root such as "D:\".
                Settings.Current.BenchDiskDrive = drive.SelectedItem.ToString().Substring(0, 3);
                Settings.Apply();
            };

            LoadDrives();
            // Cleanup runs on a background thread so building the control does not wait on disk
            // work.
            new Thread(Bench.CleanLeftovers) { IsBackground = true }.Start();
            canvas.Results = Bench.Load();
            ApplySettings();
        }

        Button Btn(string t) { return new Button { Text = t, AutoSize = true, Margin = new Padding(3, Dpi.S(3), 3, 3), Padding = new Padding(Dpi.S(6), 2, Dpi.S(6), 2) }; }

        void LoadDrives()
        {
            loading = true;
            drive.Items.Clear();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Only fixed and removable drives that are ready are listed; a drive whose
                    // properties throw is skipped.
                    if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                    if (!d.IsReady) continue;
                    drive.Items.Add(d.Name + "  " + (string.IsNullOrEmpty(d.VolumeLabel) ? "" : d.VolumeLabel + "  ")
                        + "(" + Fmt.Bytes(d.AvailableFreeSpace) + " free)");
                }
                catch { }
            }
            // Index 0 is selected unless a listed drive starts with the saved root; if several
            // match, the last one wins. An empty saved value never matches because of the length
            // check.
            int want = 0;
            for (int i = 0; i < drive.Items.Count; i++)
                if (drive.Items[i].ToString().StartsWith(Settings.Current.BenchDiskDrive ?? "~", StringComparison.OrdinalIgnoreCase) && Settings.Current.BenchDiskDrive.Length > 0) want = i;
            if (drive.Items.Count > 0) drive.SelectedIndex = want;
            loading = false;
        }

        public void ApplySettings()
        {
            Theme.Apply(this);
            loading = true;
            int[] mb = { 256, 512, 1024, 2048, 4096, 8192 };
            int idx = Array.IndexOf(mb, Settings.Current.BenchDiskMB);
            // A saved size that is not in the list falls back to index 2, which is 1 GB.
            size.SelectedIndex = idx < 0 ? 2 : idx;
            loading = false;
            tip.Active = Settings.Current.ShowTooltips;
            canvas.TipActive = Settings.Current.ShowTooltips;
            canvas.Invalidate();
            LayoutCanvas();
        }

        void LayoutCanvas()
        {
            int need = canvas.RequiredHeight();
            // The scrollbar width is subtracted only when the content is taller than the viewport,
            // so the canvas never triggers a horizontal scrollbar.
            int w = scroller.Width - (need > scroller.Height ? SystemInformation.VerticalScrollBarWidth : 0) - 2;
            canvas.Width = Math.Max(Dpi.S(500), w);
            // The canvas is at least as tall as the viewport so it fills the area even with few
            // results.
            canvas.Height = Math.Max(scroller.ClientSize.Height, need);
        }

        void SetBusy(bool b)
        {
            // Drive and size are locked during a run, because the worker has already captured both
            // values.
            runAll.Enabled = runCpu.Enabled = runMem.Enabled = runDisk.Enabled = drive.Enabled = size.Enabled = !b;
            cancel.Enabled = b;
        }

        // Run tests (null group = all) for the selected drive/size; results are recorded per PC.
        void Run(string group)
        {
            // The drive root is read once on the UI thread; the lambda passed to Bench.Tests
            // returns this fixed value.
            string drv = drive.SelectedItem == null ? null : drive.SelectedItem.ToString().Substring(0, 3);
            var tests = Bench.Tests(() => drv).Where(t => group == null || t.Group == group).ToList();
            bool hasDisk = tests.Any(t => t.Group == "Disk");
            if (hasDisk)
            {
                if (drv == null) { MessageBox.Show(this, "No drive available to test.", "MelriVan"); return; }
                try
                {
                    var di = new DriveInfo(drv);
                    // Free space must cover the test file plus 256 MB. For example, a 1024 MB test
                    // needs 1,342,177,280 bytes.
                    long need = Settings.Current.BenchDiskMB * 1024L * 1024 + 256L * 1024 * 1024;
                    if (di.DriveFormat.StartsWith("FAT", StringComparison.OrdinalIgnoreCase) && Settings.Current.BenchDiskMB >= 4096)
                    {
                        MessageBox.Show(this, "Drive " + drv + " uses the " + di.DriveFormat + " file system, which can't hold a file of 4 GB or more.\r\n\r\nPick a test size of 2 GB or smaller for this drive.", "MelriVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    if (di.AvailableFreeSpace < need) { MessageBox.Show(this, "Drive " + drv + " needs at least " + Fmt.Bytes(need) + " free for a " + Settings.Current.BenchDiskMB + " MB test. Pick a smaller test size or another drive.", "MelriVan", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                }
                catch { }
            }
            SetBusy(true);
            Running = true;
            cts = new CancellationTokenSource();
            var ct = cts.Token;
            string machine = Environment.MachineName;
            var th = new Thread(() =>
            {
                // The CPU name is read once on the worker thread and shared by every result of
                // this run.
                string cpu = Bench.CpuName();
                int done = 0;
                try
                {
                    foreach (var t in tests)
                    {
                        if (ct.IsCancellationRequested) break;
                        // An older benchmark file is deleted before each sequential write test, so
                        // the write starts from no file.
                        if (t.Group == "Disk" && t.Name.StartsWith("Sequential write")) Bench.DeleteBenchFile(drv);
                        done++;
                        // n copies done because the BeginInvoke callback runs later, after done
                        // may have moved on.
                        int n = done;
                        UI(() => { status.Text = "Running " + n + " of " + tests.Count + ": " + t.Group + " - " + t.Name + "..."; progress.Value = 0; });
                        double value;
                        try
                        {
                            // The test reports progress as a fraction; for example, 0.42 becomes
                            // 42. The value is clamped to 0–100 for the ProgressBar.
                            value = t.Run(ct, p => UI(() => progress.Value = Math.Max(0, Math.Min(100, (int)(p * 100)))));
                        }
                        catch (Exception ex)
                        {
                            string msg = ex.Message;
                            UI(() => status.Text = t.Name + " failed: " + msg);
                            // The pause leaves the failure message visible before the next test
                            // overwrites the status.
                            Thread.Sleep(1500);
                            continue;
                        }
                        // A value from a test that was running when Cancel was pressed is dropped,
                        // not saved.
                        if (ct.IsCancellationRequested) break;
                        var r = new BenchResult { When = DateTime.Now, Machine = machine, Cpu = cpu,
                            Test = t.Group + ": " + t.Name, Value = value, Unit = t.Unit, HigherIsBetter = t.HigherIsBetter,
                            ThisRun = true, Extra = t.Group == "Disk" ? DriveDesc(drv) : "" };
                        Bench.Save(r);
                        UI(() =>
                        {
                            // The result is saved from the worker first, then the UI copy replaces
                            // any earlier entry with the same label.
                            ThisRun.RemoveAll(x => x.Test == r.Test);
                            ThisRun.Add(r);
                            canvas.Results = Bench.Load();
                            canvas.ThisRun = ThisRun;
                            // Tips are keyed by the same "Group: Name" label used in
                            // BenchResult.Test, so the canvas can match them.
                            canvas.Tips = Bench.Tests(() => drv).ToDictionary(x => x.Group + ": " + x.Name, x => x.Tip);
                            LayoutCanvas();
                            canvas.Invalidate();
                        });
                    }
                }
                finally
                {
                    // The finally block runs after completion, cancel or an unexpected exception,
                    // and removes the temporary disk file and the memory used by the tests.
                    if (tests.Any(m => m.Group == "Disk") && drv != null) Bench.DeleteBenchFile(drv);
                    if (tests.Any(m => m.Group == "Memory")) Bench.FreeMem();
                    bool canceled = ct.IsCancellationRequested;
                    Running = false;
                    // LoadDrives refreshes the free-space figures, which the disk tests may have
                    // changed.
                    UI(() => { SetBusy(false); progress.Value = 0; status.Text = canceled ? "Canceled." : "Done. Results saved to " + Bench.ResultsFile; LoadDrives(); });
                }
            });
            th.IsBackground = true;
            // Above-normal priority reduces interference from other work while timing.
            th.Priority = ThreadPriority.AboveNormal;
            th.Start();
        }

        /// <summary>
        /// Follows WMI associations from the logical disk to its partition and then to the physical
        /// drive. It returns text such as "D: " plus the model for the first drive found, only the
        /// letter if there is no association, or the input unchanged on error.
        /// </summary>
        static string DriveDesc(string drv)
        {
            try
            {
                string letter = drv.Substring(0, 2);
                foreach (ManagementBaseObject part in Wmi.Query("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + letter + "'} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                    foreach (ManagementBaseObject d in Wmi.Query("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + Wmi.S(part, "DeviceID") + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                        return letter + " " + Fmt.Clean(Wmi.S(d, "Model"));
                return letter;
            }
            catch { return drv; }
        }

        /// <summary>
        /// Queues the action on the UI thread without waiting; it does nothing once the control is
        /// disposed or has no handle, and exceptions from BeginInvoke are ignored.
        /// </summary>
        void UI(Action a) { try { if (IsDisposed || !IsHandleCreated) return; BeginInvoke(a); } catch { } }

        public void Shutdown()
        {
            if (cts != null) cts.Cancel();
            // Waits at most 40 × 50 ms, which is 2 seconds, for the worker to clear Running.
            for (int i = 0; i < 40 && Running; i++) Thread.Sleep(50);
            string drv = drive.SelectedItem == null ? null : drive.SelectedItem.ToString().Substring(0, 3);
            // Removes the temporary file on the currently selected drive, even if the worker did
            // not finish in time.
            if (drv != null) Bench.DeleteBenchFile(drv);
        }

        /// <summary>
        /// Reloads saved results only; the canvas's current-run entries are left as they are.
        /// </summary>
        public void RefreshResults()
        {
            canvas.Results = Bench.Load();
            LayoutCanvas();
            canvas.Invalidate();
        }
    }
}
