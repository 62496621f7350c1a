using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace MelriVan
{
    /// <summary>One pass of the memory test: how much was tested (read back at least once) and how many bits read back wrong.</summary>
    public class MemPass
    {
        public long Bytes, Errors;
        public bool Cancelled;
        public TimeSpan Took;
    }

    /// <summary>
    /// Writes test patterns into memory and reads them back; every bit that comes back changed is
    /// an error. Memory is taken in blocks so a machine short of one large free region still gets
    /// tested, as far as it can be allocated.
    /// </summary>
    public static class MemTest
    {
        const long Block = 64L << 20;
        // Solid patterns, alternating bits both ways, and each word holding its own address
        // (which catches address lines that are shorted or stuck).
        static readonly ulong[] Patterns = { 0x0000000000000000UL, 0xFFFFFFFFFFFFFFFFUL, 0x5555555555555555UL, 0xAAAAAAAAAAAAAAAAUL, 0 };
        const int AddressPattern = 4;

        /// <summary>How much to test: most of the free memory, or 256 MB where the free amount is unknown (as under Mono).</summary>
        public static long DefaultSize()
        {
            ulong free = Native.Memory().ullAvailPhys;
            // A quarter of the free memory, at least 256 MB, is left to Windows and the other
            // programs so the test does not push them into the page file.
            long size = free == 0 ? 256L << 20 : (long)free - Math.Max(256L << 20, (long)free / 4);
            // A 32-bit process can't address much more than 1 GB in one piece of work.
            if (IntPtr.Size == 4) size = Math.Min(size, 1L << 30);
            return Math.Max(size, 16L << 20);
        }

        public static unsafe MemPass RunPass(long bytes, Action<double> progress, Func<bool> cancel)
        {
            var sw = Stopwatch.StartNew();
            var pass = new MemPass();
            var blocks = new System.Collections.Generic.List<IntPtr>();
            var sizes = new System.Collections.Generic.List<long>();
            long size = 0;
            try
            {
                for (long left = bytes & ~7L; left > 0; left -= Block)
                {
                    long n = Math.Min(Block, left);
                    try { blocks.Add(Marshal.AllocHGlobal(new IntPtr(n))); sizes.Add(n); size += n; }
                    catch (OutOfMemoryException) { break; }
                }
                // Each pattern is written across all blocks, then all of it is read back, so the
                // data sits in memory for a while before being checked.
                double steps = Patterns.Length * 2.0 * Math.Max(1, size), done = 0;
                const long Slice = 4L << 20;
                for (int p = 0; p < Patterns.Length; p++)
                    for (int verify = 0; verify < 2; verify++)
                    {
                        ulong index = 0;
                        for (int b = 0; b < blocks.Count; b++)
                            for (long off = 0; off < sizes[b]; off += Slice)
                            {
                                if (cancel()) { pass.Cancelled = true; return pass; }
                                ulong* w = (ulong*)((byte*)blocks[b] + off);
                                long words = Math.Min(Slice, sizes[b] - off) / 8;
                                ulong pat = Patterns[p];
                                bool addr = p == AddressPattern;
                                if (verify == 0)
                                    for (long i = 0; i < words; i++) w[i] = addr ? ~(index + (ulong)i) : pat;
                                else
                                    for (long i = 0; i < words; i++)
                                    {
                                        ulong diff = w[i] ^ (addr ? ~(index + (ulong)i) : pat);
                                        if (diff != 0) pass.Errors += Bits(diff);
                                    }
                                // The first read-back reaches every byte once; the later ones test the same bytes again.
                                if (verify == 1 && p == 0) pass.Bytes += words * 8;
                                index += (ulong)words;
                                done += words * 8;
                                progress(done / steps);
                            }
                    }
                return pass;
            }
            finally
            {
                foreach (IntPtr b in blocks) Marshal.FreeHGlobal(b);
                pass.Took = sw.Elapsed;
            }
        }

        static int Bits(ulong v)
        {
            int n = 0;
            for (; v != 0; v &= v - 1) n++;
            return n;
        }

        /// <summary>
        /// The newest Windows Memory Diagnostic result in the System log: its time, whether it
        /// found errors (event 1202) or not (1201), and its text. Null when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Tuple<DateTime?, bool, string> LastWindowsResult()
        {
            var q = new EventLogQuery("System", PathType.LogName,
                "*[System[Provider[@Name='Microsoft-Windows-MemoryDiagnostics-Results'] and (EventID=1201 or EventID=1202)]]")
                { ReverseDirection = true };
            using (var r = new EventLogReader(q))
            using (EventRecord e = r.ReadEvent())
            {
                if (e == null) return null;
                string text = null;
                try { text = e.FormatDescription(); } catch { }
                return Tuple.Create(e.TimeCreated, e.Id == 1202, text);
            }
        }
    }

    // The Memory Test page: a pattern test of the free memory on a worker thread, a button for
    // Windows Memory Diagnostic (a full test at restart), and the last result that one recorded.
    public class MemTestView : UserControl
    {
        Button start, cancel, mdsched;
        ProgressBar progress;
        Label status;
        InfoView info;
        ToolTip tip;
        volatile bool stop, running;
        MemPass last;
        RowList windows;

        public bool Running { get { return running; } }

        public MemTestView()
        {
            tip = new ToolTip { AutoPopDelay = 30000 };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Tag = "panel",
                Padding = new Padding(Dpi.S(6)), WrapContents = true };
            start = Btn("Start test");
            cancel = Btn("Cancel");
            cancel.Enabled = false;
            mdsched = Btn("Windows Memory Diagnostic...");
            bar.Controls.AddRange(new Control[] { start, cancel, mdsched });

            var statusBar = new Panel { Dock = DockStyle.Top, Height = Dpi.S(30), Tag = "panel",
                Padding = new Padding(Dpi.S(8), Dpi.S(4), Dpi.S(8), Dpi.S(4)) };
            progress = new ProgressBar { Dock = DockStyle.Right, Width = Dpi.S(260), Maximum = 1000 };
            status = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true,
                Text = "Ready. The test uses " + Fmt.Bytes(MemTest.DefaultSize()) + " of the free memory; close other programs to test more of it." };
            statusBar.Controls.Add(status);
            statusBar.Controls.Add(progress);

            info = new InfoView { Dock = DockStyle.Fill };
            Controls.Add(info);
            Controls.Add(statusBar);
            Controls.Add(bar);

            tip.SetToolTip(start, "Write test patterns into the free memory and read them back; any bit that changed is a memory error.\n"
                + "Windows itself and running programs keep their memory, so only the free part is tested - Windows Memory Diagnostic tests all of it.");
            tip.SetToolTip(cancel, "Stop the test and free the memory it holds.");
            tip.SetToolTip(mdsched, "Start Windows Memory Diagnostic, which tests all of the memory while the PC restarts.\n"
                + "Its result appears in the event log and on this page afterwards.");

            start.Click += (s, e) => Run();
            cancel.Click += (s, e) => { stop = true; cancel.Enabled = false; };
            mdsched.Click += (s, e) => StartWindowsDiagnostic();

            ShowRows();
            ApplySettings();
        }

        Button Btn(string t) { return new Button { Text = t, AutoSize = true, Margin = new Padding(3, Dpi.S(3), 3, 3), Padding = new Padding(Dpi.S(6), 2, Dpi.S(6), 2) }; }

        public void ApplySettings()
        {
            Theme.Apply(this);
            info.ApplySettings();
            tip.Active = Settings.Current.ShowTooltips;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (windows != null) return;
            windows = new RowList();
            new Thread(() => { var w = ReadWindowsResult(); UI(() => { windows = w; ShowRows(); }); }) { IsBackground = true }.Start();
        }

        static RowList ReadWindowsResult()
        {
            var l = new RowList();
            l.G("Windows Memory Diagnostic");
            try
            {
                var r = MemTest.LastWindowsResult();
                if (r == null) l.Add("Last result", "none recorded", Status.None, "Windows Memory Diagnostic has not been run on this PC, or its result has left the System event log.");
                else
                {
                    l.Add("Last result", r.Item2 ? "hardware errors found" : "no errors found", r.Item2 ? Status.Bad : Status.Good,
                          r.Item3 == null ? null : InfoView.Wrap(r.Item3, 90));
                    l.Add("Tested", Fmt.Date(r.Item1));
                }
            }
            catch (Exception ex)
            {
                // Where the event log API is missing (as under Mono) the reason goes in the tip.
                l.Add("Last result", "the event log can't be read here", Status.None, InfoView.Wrap(ex.Message, 90));
            }
            return l;
        }

        void ShowRows()
        {
            var l = new RowList();
            l.G("Memory test");
            if (last == null) l.Add("Result", "not run yet", Status.None, "Press Start test.");
            else
            {
                string what = last.Cancelled ? "cancelled" + (last.Errors > 0 ? " - " + last.Errors + " bit errors before that" : "")
                    : last.Errors == 0 ? "no errors" : last.Errors + " bits read back wrong - the memory is faulty";
                l.Add("Result", what, last.Errors > 0 ? Status.Bad : last.Cancelled ? Status.None : Status.Good,
                      last.Errors > 0 ? "Run Windows Memory Diagnostic to confirm, then test the modules one at a time to find the faulty one." : null);
                l.Add("Memory tested", Fmt.Bytes(last.Bytes), Status.None, "Only memory that was free could be tested. Windows Memory Diagnostic tests all of it at restart.");
                l.Add("Time taken", last.Took.TotalSeconds.ToString("0.0") + " s");
            }
            ulong free = Native.Memory().ullAvailPhys;
            l.Add("Free memory now", free == 0 ? "unknown" : Fmt.Bytes(free));
            if (windows != null) l.AddRange(windows);
            info.SetRows(l);
        }

        void Run()
        {
            if (running) return;
            running = true;
            stop = false;
            start.Enabled = false;
            cancel.Enabled = true;
            progress.Value = 0;
            long size = MemTest.DefaultSize();
            status.Text = "Testing " + Fmt.Bytes(size) + " of memory...";
            int shown = -1;
            new Thread(() =>
            {
                MemPass r;
                try
                {
                    r = MemTest.RunPass(size, f =>
                    {
                        int v = (int)(f * 1000);
                        if (v == shown) return;
                        shown = v;
                        UI(() => progress.Value = Math.Max(0, Math.Min(1000, v)));
                    }, () => stop);
                }
                catch (Exception ex) { r = null; UI(() => status.Text = "The test failed: " + ex.Message); }
                running = false;
                UI(() =>
                {
                    start.Enabled = true;
                    cancel.Enabled = false;
                    progress.Value = 0;
                    if (r == null) return;
                    last = r;
                    status.Text = r.Cancelled ? "Cancelled." : "Done: " + (r.Errors == 0 ? "no errors." : r.Errors + " bit errors.");
                    ShowRows();
                });
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "MemTest" }.Start();
        }

        void StartWindowsDiagnostic()
        {
            try
            {
                string exe = "mdsched.exe";
                // A 32-bit process on 64-bit Windows is redirected away from System32, where
                // mdsched lives; Sysnative reaches the real folder.
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    string native = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative", exe);
                    if (File.Exists(native)) exe = native;
                }
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Windows Memory Diagnostic could not be started: " + ex.Message + "\r\n\r\n"
                    + "On Windows, type \"Windows Memory Diagnostic\" in the Start menu to run it.", "MelriVan",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void UI(Action a) { try { if (IsDisposed || !IsHandleCreated) return; BeginInvoke(a); } catch { } }

        /// <summary>Stops a running test; its memory is freed as the worker ends.</summary>
        public void Shutdown()
        {
            stop = true;
        }
    }
}
