/*
 * Measures processor, memory and disk speed and keeps a CSV history of the results. The CPU tests
 * run a repeatable unit of work on one or many threads through RunTimed, which turns the count of
 * finished units into a per-second rate. The memory tests share two large static arrays that
 * EnsureMem allocates once and FreeMem drops. The disk tests use raw Win32 handles with caching
 * turned off on a temp file in a per-drive folder. Sequential write creates and sizes that file,
 * and the read and random tests then reuse it, so the write must run first. Tests pairs each
 * measurement with its label, unit and scaling, and Save and Load append and read rows through a
 * small CSV encoder and parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using Microsoft.Win32.SafeHandles;

namespace MelriVan
{
    // Benchmarks — processor, memory and disk.
    public static class Bench
    {
        /// <summary>
        /// The CPU tests run for a fixed time rather than a fixed amount of work. So a slow and a
        /// fast machine both take about 3 s, and only the number of completed units differs.
        /// </summary>
        const double CpuSeconds = 3.0;      // length of each CPU test

        // ---------- shared worker ----------
        // Runs unitOfWork on threadCount threads for ~CpuSeconds, reports progress
        // (0..1), and returns total throughput (units/second).
        static double RunTimed(CancellationToken ct, int threads, Func<long> unitOfWork,
                               Action<double> progress, double p0, double p1)
        {
            // Shared by all workers, but each one adds to it only once, through Interlocked.Add
            // after its loop ends. This keeps atomic traffic out of the timed loop.
            long total = 0;
            var sw = Stopwatch.StartNew();
            // A single event that tells every worker to stop. Workers check it only between units,
            // so a unit that has already started always runs to completion.
            var stop = new ManualResetEventSlim(false);
            var list = new List<Thread>();
            for (int i = 0; i < threads; i++)
            {
                var t = new Thread(() =>
                {
                    // Each worker keeps a private count and publishes it once at the end. Units
                    // still in progress when stop is set are counted, because the loop only exits
                    // after unitOfWork returns.
                    long local = 0;
                    while (!stop.IsSet && !ct.IsCancellationRequested)
                        local += unitOfWork();
                    Interlocked.Add(ref total, local);
                })
                { IsBackground = true, Priority = ThreadPriority.Normal };
                list.Add(t);
            }
            // Threads are all created first and then started in a tight loop, so they begin as
            // close together as possible.
            foreach (var t in list) t.Start();
            // The main thread only polls and reports progress. Progress is scaled into the p0..p1
            // band so a caller can place this run inside a larger bar. Example: p0=0.5, p1=1 and
            // 1.5 s elapsed give 0.5+0.5*0.5 = 0.75.
            while (sw.Elapsed.TotalSeconds < CpuSeconds && !ct.IsCancellationRequested)
            {
                Thread.Sleep(50);
                progress(p0 + (p1 - p0) * Math.Min(1.0, sw.Elapsed.TotalSeconds / CpuSeconds));
            }
            stop.Set();
            // Join ensures every local count has been added to total before the division below.
            foreach (var t in list) t.Join();
            // The elapsed time is read after the joins, so the last partial unit on each thread
            // and the join time are included. Example: 300 sieves in 3.02 s give about 99.3
            // sieves/s.
            double seconds = sw.Elapsed.TotalSeconds;
            return total / seconds;
        }

        /// <summary>
        /// ThreadStatic gives each worker thread its own buffers, so threads never share state.
        /// They are allocated on a thread's first call, and each fresh thread from RunTimed
        /// allocates its own again.
        /// </summary>
        [ThreadStatic] static bool[] sieve;
        [ThreadStatic] static System.Security.Cryptography.SHA256 sha;
        [ThreadStatic] static byte[] shaBuf;

        // SieveUnit: counts primes < 200,000 using a per-thread bool array (reused across calls)
        static long SieveUnit()
        {
            const int n = 200000;
            // The array holds n+1 entries so index n itself is valid. It is allocated on the first
            // call and cleared on later calls, so each sieve starts with every number still
            // unmarked.
            if (sieve == null) sieve = new bool[n + 1];
            else Array.Clear(sieve, 0, sieve.Length);
            int count = 0;
            for (int i = 2; i <= n; i++)
            {
                if (sieve[i]) continue;
                count++;
                // Marking starts at i*i, computed in long because i*i overflows int for i above
                // 46340, even though the j <= n check ends the loop early.
                for (long j = (long)i * i; j <= n; j += i) sieve[j] = true;
            }
            // The prime count is only used to return one unit per completed sieve. That makes
            // RunTimed's rate read as sieves per second.
            return count > 0 ? 1 : 0;
        }

        // MandelUnit: renders a small 64x64 escape-iteration Mandelbrot
        static long MandelUnit()
        {
            long iters = 0;
            // Fixed size and iteration cap, so every call does the same work.
            int w = 64, h = 64, maxIt = 256;
            for (int py = 0; py < h; py++)
            {
                // Rows cover imaginary values from -1.2 up to just below 1.2 in steps of 2.4/64 =
                // 0.0375. Columns cover real values from -2.0 up to just below 1.0 in steps of
                // 3/64.
                double ci = -1.2 + py * (2.4 / h);
                for (int px = 0; px < w; px++)
                {
                    double cr = -2.0 + px * (3.0 / w);
                    double zr = 0, zi = 0;
                    int it = 0;
                    // The point escapes once |z|^2 reaches 4, or the loop gives up after 256
                    // iterations.
                    while (it < maxIt && zr * zr + zi * zi < 4)
                    {
                        double t = zr * zr - zi * zi + cr;
                        zi = 2 * zr * zi + ci;
                        zr = t;
                        it++;
                    }
                    // This counts pixels, not iterations, so every call returns 64*64 = 4096.
                    // Tests divides the rate by 1e6 to report Mpixels/s.
                    iters++;
                }
            }
            return iters;
        }

        // ShaUnit: SHA-256 (hardware-accelerated via CNG) of a 1 MB random buffer
        static long ShaUnit()
        {
            // The hasher and a 1 MB buffer are created once per thread. The fixed seed 1 gives
            // every thread and every run the same bytes.
            if (sha == null)
            {
                sha = new System.Security.Cryptography.SHA256Cng();   // native path
                shaBuf = new byte[1024 * 1024];
                new Random(1).NextBytes(shaBuf);
            }
            sha.ComputeHash(shaBuf);
            // Returns the number of bytes hashed (1,048,576), so RunTimed's rate is bytes/s. Tests
            // divides it by 1e6 for MB/s.
            return shaBuf.Length;
        }

        // ---------- 256 MB memory arrays (allocated on first memory test) ----------
        static long[] memA, memB;
        /// <summary>
        /// Allocates both arrays once and reuses them for the read, write and copy tests. Each
        /// holds 33,554,432 longs, which is 256 MB each and 512 MB together.
        /// </summary>
        static void EnsureMem()
        {
            // Once memA exists, both arrays are taken to exist, because they are set together here
            // and cleared together in FreeMem.
            if (memA != null) return;
            int n = 32 * 1024 * 1024; // 256 MB of longs
            memA = new long[n];
            memB = new long[n];
            for (int i = 0; i < n; i++) memA[i] = i;   // touch memory so it really exists
        }
        /// <summary>
        /// Drops both arrays and forces a collection so the 512 MB can be returned before a test
        /// that allocates its own large array.
        /// </summary>
        public static void FreeMem()
        {
            memA = null;
            memB = null;
            GC.Collect();
        }

        // MemRead: parallel sum over memA (chunked across threads)
        static double MemRead(CancellationToken ct, Action<double> progress)
        {
            EnsureMem();
            // Every repetition splits the array evenly across one thread per logical processor.
            int threads = Environment.ProcessorCount;
            int n = memA.Length;
            double best = 0;
            // Five repetitions, keeping the fastest. A cancel stops further repetitions, and best
            // is returned as measured so far, which is 0 if none finished.
            for (int rep = 0; rep < 5 && !ct.IsCancellationRequested; rep++)
            {
                var sw = Stopwatch.StartNew();
                long[] sums = new long[threads];
                Parallel(threads, t =>
                {
                    // The slice bounds are computed in long before dividing because n*t can exceed
                    // int. Example: 33,554,432 * 64 = 2,147,483,648, one more than int.MaxValue.
                    // Thread t gets [n*t/threads, n*(t+1)/threads), so the slices cover the array
                    // with no gaps or overlaps.
                    int a = (int)((long)n * t / threads), b = (int)((long)n * (t + 1) / threads);
                    long s = 0;
                    // Copies the static field into a local so the inner loop reads a local array
                    // reference.
                    var buf = memA;
                    for (int i = a; i < b; i++) s += buf[i];
                    // Each partial sum is stored per thread, so the summing loop has an observable
                    // result.
                    sums[t] = s;
                });
                double secs = sw.Elapsed.TotalSeconds;
                // Bytes read per second. The timing includes creating and joining the threads.
                double bps = (n * 8.0) / secs;
                best = Math.Max(best, bps);
                progress((rep + 1) / 5.0);
            }
            return best;
        }

        /// <summary>
        /// Same slicing and best-of-five scheme as MemRead, but it fills memB with the repetition
        /// number and measures write bandwidth.
        /// </summary>
        static double MemWrite(CancellationToken ct, Action<double> progress)
        {
            EnsureMem();
            int threads = Environment.ProcessorCount;
            int n = memB.Length;
            double best = 0;
            for (int rep = 0; rep < 5 && !ct.IsCancellationRequested; rep++)
            {
                var sw = Stopwatch.StartNew();
                // A local copy of rep that the worker lambda captures. Each slice is filled with
                // the current repetition's value.
                long val = rep;
                Parallel(threads, t =>
                {
                    int a = (int)((long)n * t / threads), b = (int)((long)n * (t + 1) / threads);
                    var buf = memB;
                    for (int i = a; i < b; i++) buf[i] = val;
                });
                double secs = sw.Elapsed.TotalSeconds;
                best = Math.Max(best, (n * 8.0) / secs);
                progress((rep + 1) / 5.0);
            }
            return best;
        }

        /// <summary>
        /// Copies memA into memB in per-thread slices using Buffer.BlockCopy, again best of five.
        /// </summary>
        static double MemCopy(CancellationToken ct, Action<double> progress)
        {
            EnsureMem();
            int threads = Environment.ProcessorCount;
            int n = memA.Length;
            double best = 0;
            for (int rep = 0; rep < 5 && !ct.IsCancellationRequested; rep++)
            {
                var sw = Stopwatch.StartNew();
                Parallel(threads, t =>
                {
                    int a = (int)((long)n * t / threads), b = (int)((long)n * (t + 1) / threads);
                    // BlockCopy takes byte offsets and counts, hence the factor of 8 per long. The
                    // largest offset, 33,554,432*8 = 268,435,456, still fits in int.
                    Buffer.BlockCopy(memA, a * 8, memB, a * 8, (b - a) * 8);
                });
                double secs = sw.Elapsed.TotalSeconds;
                // copy counts as read + write: 2 * n * 8 bytes
                best = Math.Max(best, (n * 8.0 * 2) / secs);
                progress((rep + 1) / 5.0);
            }
            return best;
        }

        // dependent-chain pointer chasing in a big shuffled array -> nanoseconds per access
        static double MemLatency(CancellationToken ct, Action<double> progress)
        {
            // The latency test allocates its own array, separate from memA and memB. Tests calls
            // FreeMem first so the 512 MB is released before this one is built.
            int n = 32 * 1024 * 1024;              // 128 MB of ints
            int[] next = new int[n];
            for (int i = 0; i < n; i++) next[i] = i;
            // Sattolo shuffle to a single cycle
            Random rnd = new Random(12345);
            for (int i = n - 1; i > 0; i--)
            {
                // Drawing j from [0, i), which excludes i itself, is what makes this Sattolo's
                // variant. The result is one cycle through all n entries, so following next[] from
                // 0 visits every slot before returning.
                int j = rnd.Next(i);
                int tmp = next[i]; next[i] = next[j]; next[j] = tmp;
            }
            // Building and shuffling the array is reported as the first 40% of progress. The timed
            // walk is the rest.
            progress(0.4);
            int x = 0;
            // warm up a little
            for (int i = 0; i < 1000000; i++) x = next[x];
            var sw = Stopwatch.StartNew();
            int hops = 20000000;
            // Each load depends on the previous value, so the processor cannot overlap the
            // accesses. The average time per hop approximates memory latency.
            for (int i = 0; i < hops; i++) x = next[x];
            // Milliseconds times 1e6 gives nanoseconds, divided by the hop count. Example: 1600 ms
            // over 20,000,000 hops is 80 ns.
            double ns = sw.Elapsed.TotalMilliseconds * 1e6 / hops;
            // Reading x after the loop makes the walk's result used, so the loop is not removed as
            // dead code.
            if (x == -1) Console.Write("");        // keep x alive
            progress(1.0);
            return ns;
        }

        /// <summary>
        /// Runs body(0) through body(threads-1) on dedicated threads and blocks until all of them
        /// finish.
        /// </summary>
        static void Parallel(int threads, Action<int> body)
        {
            var ts = new Thread[threads];
            for (int i = 0; i < threads; i++)
            {
                // A per-iteration copy of i. Without it, every lambda would capture the same loop
                // variable and could see its final value.
                int tt = i;
                ts[i] = new Thread(() => body(tt)) { IsBackground = true };
                ts[i].Start();
            }
            foreach (var t in ts) t.Join();
        }

        // ---------- disk ----------
        const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// Together these open files with the system cache bypassed and writes sent straight to the
        /// device. Unbuffered I/O requires sector-aligned buffers, offsets and sizes.
        /// </summary>
        const uint FILE_FLAG_NO_BUFFERING = 0x20000000, FILE_FLAG_WRITE_THROUGH = 0x80000000;
        /// <summary>
        /// OPEN_ALWAYS opens or creates the file. OPEN_EXISTING fails if the file does not exist.
        /// </summary>
        const uint OPEN_ALWAYS = 4, OPEN_EXISTING = 3;
        /// <summary>
        /// Set by Guard and cleared by Unguard. At most one guard handle is held at a time, because
        /// Guard calls Unguard first.
        /// </summary>
        static SafeFileHandle guard;   // holds the file for the whole benchmark

        /// <summary>
        /// SetLastError=true is needed for Marshal.GetLastWin32Error to report the failure code
        /// used in the IOException messages.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec, uint disp, uint flags, IntPtr tmpl);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(SafeFileHandle h, IntPtr buf, uint n, out uint written, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(SafeFileHandle h, IntPtr buf, uint n, out uint read, IntPtr ov);
        // SetFilePointerEx with a 64-bit size (method 0 = move relative to beginning)
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFilePointerEx(SafeFileHandle h, long dist, out long newPos, uint method);
        /// <summary>
        /// Used instead of managed arrays so that buffers are page-aligned and do not move, as
        /// unbuffered I/O needs.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr VirtualAlloc(IntPtr addr, UIntPtr size, uint type, uint protect);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool VirtualFree(IntPtr addr, UIntPtr size, uint type);

        /// <summary>
        /// Reads the processor name through WMI. If the cleaned name comes back null, it falls back
        /// to "Unknown CPU".
        /// </summary>
        public static string CpuName()
        {
            var o = Wmi.First("SELECT Name FROM Win32_Processor");
            return Fmt.Clean(Wmi.S(o, "Name")) ?? "Unknown CPU";
        }

        /// <summary>
        /// Builds a fixed path under a folder at the root of the given drive. Folder creation
        /// errors are ignored, so a bad drive only shows up later when the file is opened.
        /// </summary>
        public static string BenchFile(string drive)
        {
            string folder = Path.Combine(drive, "MelriVan-benchmark");
            try { Directory.CreateDirectory(folder); } catch { }
            return Path.Combine(folder, "MelriVan-benchmark.tmp");
        }
        // open the test file and KEEP the handle open for the whole benchmark, so
        // Explorer / other apps can't enumerate or hold onto it (no Access Denied).
        // The file is deleted when this handle is closed.
        public static void Guard(string drive)
        {
            // Releases any earlier guard handle before opening a new one.
            Unguard();
            try
            {
                var h = CreateFile(BenchFile(drive), GENERIC_READ | 0x10000, 7,          // DELETE access
                                   IntPtr.Zero, OPEN_ALWAYS, 0x04000000, IntPtr.Zero);   // FILE_FLAG_DELETE_ON_CLOSE
                // The handle is kept only if the open succeeded. Both failures and exceptions
                // leave guard null without reporting anything.
                if (!h.IsInvalid) guard = h;
            }
            catch { }
        }
        /// <summary>
        /// Disposes the guard handle if one is held, ignores errors, and always clears the field.
        /// </summary>
        public static void Unguard()
        { try { if (guard != null) guard.Dispose(); } catch { } guard = null; }

        // aligned buffer via VirtualAlloc (4 KB alignment for unbuffered I/O)
        static IntPtr AllocAligned(int size, bool random)
        {
            // Requests a zeroed page-aligned region. A null return is turned into
            // OutOfMemoryException so callers need no separate check.
            IntPtr p = VirtualAlloc(IntPtr.Zero, (UIntPtr)(uint)size, 0x1000 | 0x2000, 0x04); // COMMIT|RESERVE, PAGE_READWRITE
            if (p == IntPtr.Zero) throw new OutOfMemoryException();
            // Write buffers are filled with random bytes. Read buffers are left as allocated
            // because their contents will be overwritten.
            if (random)
            {
                var b = new byte[size]; new Random().NextBytes(b);
                Marshal.Copy(b, 0, p, size);
            }
            return p;
        }
        /// <summary>
        /// Frees a region from AllocAligned. A zero pointer is ignored, so a finally block may call
        /// this unconditionally.
        /// </summary>
        static void FreeAligned(IntPtr p) { if (p != IntPtr.Zero) VirtualFree(p, UIntPtr.Zero, 0x8000); }

        /// <summary>
        /// Every benchmark handle uses the unbuffered, write-through flags. Opening for write
        /// creates the file if it is missing, while opening for read needs an existing file; a
        /// failure throws with the Win32 error code.
        /// </summary>
        static SafeFileHandle Open(string file, bool write)
        {
            var h = CreateFile(file, GENERIC_READ | (write ? GENERIC_WRITE : 0), 7,
                               IntPtr.Zero, write ? OPEN_ALWAYS : OPEN_EXISTING, FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH, IntPtr.Zero);
            if (h.IsInvalid) throw new IOException("Could not open the test file (error " + Marshal.GetLastWin32Error() + "). Make sure the drive is writable.");
            return h;
        }

        // sequential 1 MB writes until size reached
        static double DiskSeqWrite(string drive, CancellationToken ct, Action<double> progress)
        {
            string file = BenchFile(drive);
            // Holds the guard handle on the file while this test and the following ones run.
            Guard(drive);
            // The target size comes from settings in MB. Example: 1024 gives 1,073,741,824 bytes,
            // which is 1024 writes of 1 MB.
            long target = Settings.Current.BenchDiskMB * 1024L * 1024L;
            const int bs = 1024 * 1024;
            // A 1 MB random buffer is written again and again. Its size is a whole number of
            // pages, which unbuffered I/O needs.
            IntPtr buf = AllocAligned(bs, true);
            try
            {
                using (var h = Open(file, true))
                {
                    long written = 0;
                    uint w;
                    var sw = Stopwatch.StartNew();
                    // Writes continue until the target is reached or the test is cancelled. On
                    // cancel, the rate covers only the bytes written so far.
                    while (written < target && !ct.IsCancellationRequested)
                    {
                        if (!WriteFile(h, buf, (uint)bs, out w, IntPtr.Zero))
                            throw new IOException("Write failed (error " + Marshal.GetLastWin32Error() + ")");
                        written += w;
                        // Progress is reported only when the running total is a whole multiple of
                        // 16 MB. Example: after the 16th, 32nd and 48th 1 MB write.
                        if (written / (1024 * 1024) % 16 == 0) progress((double)written / target);
                    }
                    double seconds = sw.Elapsed.TotalSeconds;
                    // Bytes per second. Write-through timing includes the time for the device to
                    // accept each write.
                    return written / seconds;
                }
            }
            finally { FreeAligned(buf); }
        }

        static double DiskSeqRead(string drive, CancellationToken ct, Action<double> progress)
        {
            string file = BenchFile(drive);
            const int bs = 1024 * 1024;
            IntPtr buf = AllocAligned(bs, false);
            try
            {
                using (var h = Open(file, false))
                {
                    // The file size sets how much to read, so this relies on the file Sequential
                    // write left behind.
                    long size = new FileInfo(file).Length;
                    long total = 0;
                    uint r;
                    var sw = Stopwatch.StartNew();
                    while (total < size && !ct.IsCancellationRequested)
                    {
                        // A failed read or a zero-byte read (end of file) ends the loop early
                        // instead of throwing. The rate then covers whatever was read.
                        if (!ReadFile(h, buf, (uint)bs, out r, IntPtr.Zero) || r == 0) break;
                        total += r;
                        // Same reporting rule as the write test: progress every 16 MB.
                        if (total / (1024 * 1024) % 16 == 0) progress((double)total / size);
                    }
                    double seconds = sw.Elapsed.TotalSeconds;
                    return total / seconds;
                }
            }
            finally { FreeAligned(buf); }
        }

        // random 4K reads/writes for a fixed duration
        static double DiskRandom(string drive, bool write, int threads, CancellationToken ct, Action<double> progress)
        {
            string file = BenchFile(drive);
            // Random offsets are chosen inside the existing file, so the file must already be
            // filled. Fewer than 16 blocks (64 KB) is rejected.
            long size = new FileInfo(file).Length;
            const int bs = 4096;
            long blocks = size / bs;
            if (blocks < 16) throw new IOException("Test file too small.");
            long ops = 0;
            // Random tests run for a fixed 5 seconds instead of a fixed byte count.
            double seconds = 5.0;
            var sw = Stopwatch.StartNew();
            var stop = new ManualResetEventSlim(false);
            var list = new List<Thread>();
            // Set by whichever worker fails last. The main loop watches it to end early, and it is
            // rethrown after all workers have joined.
            Exception err = null;
            for (int i = 0; i < threads; i++)
            {
                // Different per thread and per run, so parallel workers pick different offsets.
                int seed = i * 7919 + Environment.TickCount;
                var t = new Thread(() =>
                {
                    // Each worker has its own aligned buffer and its own file handle, so the
                    // handles' file positions are independent.
                    IntPtr buf = AllocAligned(bs, write);
                    try
                    {
                        using (var h = Open(file, write))
                        {
                            var rnd = new Random(seed);
                            long localOps = 0;
                            while (!stop.IsSet && !ct.IsCancellationRequested)
                            {
                                uint n; long newPos;
                                // Scaling NextDouble by the block count and truncating picks a
                                // block index in [0, blocks), which is then turned back into a
                                // byte offset. Every offset is a multiple of 4096. Example: 0.5
                                // with 262,144 blocks gives block 131,072 at byte 536,870,912.
                                long off = (long)(rnd.NextDouble() * blocks) * bs;
                                SetFilePointerEx(h, off, out newPos, 0); // method 0 = FILE_BEGIN
                                bool ok = write ? WriteFile(h, buf, (uint)bs, out n, IntPtr.Zero)
                                                : ReadFile(h, buf, (uint)bs, out n, IntPtr.Zero);
                                if (!ok) throw new IOException((write ? "Write" : "Read") + " failed (error " + Marshal.GetLastWin32Error() + ")");
                                localOps++;
                            }
                            // Operations are added to the total only when the loop ends normally.
                            // A worker that throws contributes nothing.
                            Interlocked.Add(ref ops, localOps);
                        }
                    }
                    catch (Exception ex) { err = ex; }
                    finally { FreeAligned(buf); }
                })
                { IsBackground = true };
                list.Add(t);
            }
            foreach (var t in list) t.Start();
            // Polling also stops when a worker has recorded an error, so the test does not keep
            // running for the full 5 seconds.
            while (sw.Elapsed.TotalSeconds < seconds && !ct.IsCancellationRequested && err == null)
            {
                Thread.Sleep(50);
                progress(sw.Elapsed.TotalSeconds / seconds);
            }
            stop.Set();
            foreach (var t in list) t.Join();
            // Rethrown only after every thread has joined and freed its buffer.
            if (err != null) throw err;
            seconds = sw.Elapsed.TotalSeconds;
            // Operations times 4096 bytes over the real elapsed time gives bytes per second.
            // Example: 10,000 ops in 5 s is about 8.2 MB/s.
            return (ops * (double)bs) / seconds;
        }

        // always remove the test file and folder (used on explicit request / cancel)
        public static void DeleteBenchFile(string drive)
        {
            // The guard handle is closed first, because it keeps the file open. Each delete step
            // then ignores its own errors.
            Unguard();
            try { string f = BenchFile(drive); if (File.Exists(f)) File.Delete(f); } catch { }
            // The non-recursive delete only removes the folder when it is empty. Otherwise it
            // fails silently.
            try { Directory.Delete(Path.Combine(drive, "MelriVan-benchmark"), false); } catch { }
        }
        // sweep stale test files left behind by crashes / power loss
        public static void CleanLeftovers()
        {
            // Only fixed and removable drives are checked, so network and optical drives are
            // skipped.
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // The try covers each drive on its own, so an error on one drive does not stop
                    // the sweep of the others.
                    if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                    string folder = Path.Combine(d.Name, "MelriVan-benchmark");
                    if (Directory.Exists(folder))
                    {
                        // Deletes the matching temp files and then the folder itself, which must
                        // then be empty.
                        foreach (var f in Directory.GetFiles(folder, "MelriVan-benchmark*.tmp")) File.Delete(f);
                        Directory.Delete(folder, false);
                    }
                    // Also removes a test file of the same name sitting directly at the drive
                    // root.
                    string legacy = Path.Combine(d.Name, "MelriVan-benchmark.tmp");
                    if (File.Exists(legacy)) File.Delete(legacy);
                }
                catch { }
            }
        }

        // ---------- tests ----------
        public static List<BenchTest> Tests(Func<string> drive)
        {
            // Read once, so the thread count in the tip text matches the count the all-thread
            // tests use.
            int cpus = Environment.ProcessorCount;
            // Builds fourteen tests. The drive is passed as a function and only called when a disk
            // test runs, so it picks up the drive chosen at that moment. The read and random disk
            // tests use the file Sequential write creates, and latency calls FreeMem before
            // running.
            return new List<BenchTest>
            {
                new BenchTest { Group = "Processor", Name = "Integer - single thread", Unit = "sieves/s",
                    Tip = "Finds all prime numbers up to 200,000 over and over on ONE core for 3 seconds. Measures single-core integer speed - what most everyday apps, Office and web browsing depend on.",
                    Run = (ct, p) => RunTimed(ct, 1, SieveUnit, p, 0, 1) },
                new BenchTest { Group = "Processor", Name = "Integer - all threads", Unit = "sieves/s",
                    Tip = "The same prime number test running on all " + cpus + " threads at once. Measures total integer power for heavy multitasking, compiling and file compression.",
                    Run = (ct, p) => RunTimed(ct, cpus, SieveUnit, p, 0, 1) },
                new BenchTest { Group = "Processor", Name = "Floating point - single thread", Unit = "Mpixels/s",
                    Tip = "Draws Mandelbrot fractal pixels (decimal math) on one core. Measures single-core floating point speed used by spreadsheets, games and scientific apps.",
                    Run = (ct, p) => RunTimed(ct, 1, MandelUnit, p, 0, 1) / 1e6 },
                new BenchTest { Group = "Processor", Name = "Floating point - all threads", Unit = "Mpixels/s",
                    Tip = "Mandelbrot fractal math on all " + cpus + " threads. Measures total floating point power for rendering, video and 3D work.",
                    Run = (ct, p) => RunTimed(ct, cpus, MandelUnit, p, 0, 1) / 1e6 },
                new BenchTest { Group = "Processor", Name = "SHA-256 hashing - all threads", Unit = "MB/s",
                    Tip = "Computes SHA-256 checksums of 1 MB blocks on all threads using Windows' crypto library. CPUs with SHA hardware acceleration score much higher. Relevant for encryption, VPNs, BitLocker and file verification.",
                    Run = (ct, p) => RunTimed(ct, cpus, ShaUnit, p, 0, 1) / 1e6 },
                new BenchTest { Group = "Memory", Name = "Memory read", Unit = "MB/s",
                    Tip = "Reads a 256 MB block of memory using all threads (best of 5). Dual-channel memory scores about twice single-channel. Faster memory helps integrated graphics a lot.",
                    Run = (ct, p) => MemRead(ct, p) / 1e6 },
                new BenchTest { Group = "Memory", Name = "Memory write", Unit = "MB/s",
                    Tip = "Writes a 256 MB block of memory using all threads (best of 5).",
                    Run = (ct, p) => MemWrite(ct, p) / 1e6 },
                new BenchTest { Group = "Memory", Name = "Memory copy", Unit = "MB/s",
                    Tip = "Copies 256 MB from one place in memory to another (read + write counted) using all threads (best of 5).",
                    Run = (ct, p) => MemCopy(ct, p) / 1e6 },
                new BenchTest { Group = "Memory", Name = "Memory latency", Unit = "ns", HigherIsBetter = false,
                    Tip = "Average time to fetch a random value from main memory (lower is better). Typical results: 60-90 ns desktop, 80-130 ns laptops. Lower latency makes games and the whole system feel snappier.",
                    Run = (ct, p) => { FreeMem(); return MemLatency(ct, p); } },
                new BenchTest { Group = "Disk", Name = "Sequential write", Unit = "MB/s",
                    Tip = "Writes a large test file in 1 MB chunks with Windows caching turned off - like copying big files TO the drive. Typical: HDD 100-250, SATA SSD 400-520, NVMe 1,500-7,000+, USB 2.0 stick under 30.",
                    Run = (ct, p) => DiskSeqWrite(drive(), ct, p) / 1e6 },
                new BenchTest { Group = "Disk", Name = "Sequential read", Unit = "MB/s",
                    Tip = "Reads the test file back in 1 MB chunks with caching off - like copying big files FROM the drive or loading games. Typical: HDD 100-250, SATA SSD 500-560, NVMe 2,000-7,000+.",
                    Run = (ct, p) => DiskSeqRead(drive(), ct, p) / 1e6 },
                new BenchTest { Group = "Disk", Name = "4K random read (1 thread)", Unit = "MB/s",
                    Tip = "Reads small 4 KB pieces from random spots, one at a time, for 5 seconds. This is what makes Windows boot and apps open fast - SSDs are often 50-100x faster than hard drives here. Typical: HDD 0.5-1, SATA SSD 25-45, NVMe 40-90.",
                    Run = (ct, p) => DiskRandom(drive(), false, 1, ct, p) / 1e6 },
                new BenchTest { Group = "Disk", Name = "4K random write (1 thread)", Unit = "MB/s",
                    Tip = "Writes small 4 KB pieces to random spots, one at a time, for 5 seconds. Matters for databases, browser caches and Windows updates.",
                    Run = (ct, p) => DiskRandom(drive(), true, 1, ct, p) / 1e6 },
                new BenchTest { Group = "Disk", Name = "4K random read (8 threads)", Unit = "MB/s",
                    Tip = "Random 4 KB reads with 8 requests in flight at once for 5 seconds. Shows how well the drive handles busy multitasking. NVMe drives pull far ahead of SATA here.",
                    Run = (ct, p) => DiskRandom(drive(), false, 8, ct, p) / 1e6 }
            };
        }

        /// <summary>
        /// Picks where to keep the results CSV. It prefers the application folder when a file
        /// already exists there and can be opened for append. Failing that, it uses that folder
        /// when a probe file can be written and the folder is not under Program Files. Any failure
        /// falls back to the settings data folder.
        /// </summary>
        public static string ResultsFile
        {
            get
            {
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string beside = Path.Combine(appDir, "MelriVan-benchmarks.csv");
                try
                {
                    // Opening for append and closing again checks that the existing file is
                    // writable without changing it.
                    if (File.Exists(beside)) { using (File.Open(beside, FileMode.Append)) { } return beside; }
                    string probe = Path.Combine(appDir, "melrivan-write-test.tmp");
                    // Writes and deletes a throwaway file to test write access to the folder. Any
                    // exception skips straight to the data-folder fallback.
                    File.WriteAllText(probe, "x"); File.Delete(probe);
                    if (!appDir.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase)) return beside;
                }
                catch { }
                return Path.Combine(Settings.DataFolder, "benchmarks.csv");
            }
        }
        /// <summary>
        /// Appends one row per result. Any I/O error is swallowed, so saving never throws to the
        /// caller.
        /// </summary>
        public static void Save(BenchResult r)
        {
            try
            {
                string f = ResultsFile;
                // Checked before the writer is opened, because opening for append creates the
                // file. The header is written only into a new file.
                bool exists = File.Exists(f);
                using (var w = new StreamWriter(f, true))
                {
                    if (!exists) w.WriteLine("Date,Computer,CPU,Test,Value,Unit,Details");
                    // The date and value use the invariant culture, so the decimal point is always
                    // '.' and Load can parse them back. Values keep at most three decimals, e.g.
                    // 1234.56789 becomes "1234.568".
                    w.WriteLine(string.Join(",",
                        new[] { r.When.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                                Csv(r.Machine), Csv(r.Cpu), Csv(r.Test),
                                r.Value.ToString("0.###", CultureInfo.InvariantCulture), Csv(r.Unit), Csv(r.Extra) }));
                }
            }
            catch { }
        }
        public static List<BenchResult> Load()
        {
            var list = new List<BenchResult>();
            try
            {
                string f = ResultsFile;
                if (!File.Exists(f)) return list;
                // Skips the header line. Each remaining line is parsed as one record.
                foreach (var line in File.ReadAllLines(f).Skip(1))
                {
                    var p = SplitCsv(line);
                    // Rows with fewer than six fields, or with a value that does not parse, are
                    // dropped.
                    if (p.Count < 6) continue;
                    double v;
                    if (!double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                    // A date that fails to parse leaves d at DateTime's default value instead of
                    // dropping the row.
                    DateTime d; DateTime.TryParse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
                    // Direction is derived from the unit: only "ns" rows count as lower-is-better,
                    // which matches the latency test.
                    list.Add(new BenchResult {
                        When = d, Machine = p[1], Cpu = p[2], Test = p[3], Value = v,
                        Unit = p[5], Extra = p.Count > 6 ? p[6] : "", HigherIsBetter = p[5] != "ns" });
                }
            }
            catch { }
            return list;
        }
        /// <summary>
        /// Null becomes empty. A field containing a comma, quote or newline is wrapped in quotes
        /// with its quotes doubled, e.g. a"b,c becomes "a""b,c".
        /// </summary>
        static string Csv(string s)
        {
            s = s ?? ""; return s.IndexOfAny(new[] { ',', '\"', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }
        /// <summary>
        /// The inverse of Csv for one line. Commas outside quotes split fields, a quote opens or
        /// closes a quoted section, and "" inside quotes becomes one quote. Example: x,"a""b,c"
        /// gives [x, a"b,c].
        /// </summary>
        static List<string> SplitCsv(string line)
        {
            var result = new List<string>(); var sb = new StringBuilder(); bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (q)
                {
                    if (ch == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else q = false; }
                    else sb.Append(ch);
                }
                else { if (ch == '"') q = true; else if (ch == ',') { result.Add(sb.ToString()); sb.Clear(); } else sb.Append(ch); }
            }
            // The last field is always added, so an empty line yields one empty field and a
            // trailing comma yields a final empty field.
            result.Add(sb.ToString()); return result;
        }
    }
}
