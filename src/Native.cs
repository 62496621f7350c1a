/*
 * Wraps the kernel32 and advapi32 calls the pages use, and most methods catch a missing DLL or
 * entry point and answer with a neutral value. IsAdmin is worked out once and then cached.
 * Topology sizes a buffer with a first call, fills it with a second and walks its variable-length
 * records. EnablePrivilege opens the process token, looks up the privilege's LUID, enables it and
 * closes the token.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MelriVan
{
    /// <summary>The row status codes of InfoRow.Status.</summary>
    public static class Status
    {
        /// <summary>
        /// Ok and Good share the value 1, so the two names are interchangeable.
        /// </summary>
        public const int None = 0, Good = 1, Ok = 1, Warn = 2, Bad = 3;
    }

    /// <summary>
    /// The Windows calls the pages need. Where a call can't be made (not Windows, or an older
    /// version), it answers "unknown": null, 0, false or an empty list.
    /// </summary>
    public static class Native
    {
        /// <summary>
        /// Field order and widths must match the native MEMORYSTATUSEX, and dwLength must hold the
        /// struct size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORYSTATUSEX
        {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        /// <summary>Cores and threads of the whole machine, cores per efficiency class, and the caches as "name|value".</summary>
        public class CpuTopology
        {
            public int Cores, Threads;
            public Dictionary<int, int> CoresByEfficiencyClass = new Dictionary<int, int>();
            public List<string> Caches = new List<string>();
        }

        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
        [DllImport("kernel32.dll")] static extern bool GetPhysicallyInstalledSystemMemory(out ulong kb);
        [DllImport("kernel32.dll")] static extern bool GetFirmwareType(out int type);
        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();
        [DllImport("kernel32.dll", EntryPoint = "IsProcessorFeaturePresent")] static extern bool IsProcessorFeaturePresentNative(int feature);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetLogicalProcessorInformationEx(int relation, IntPtr buffer, ref int length);
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool LookupPrivilegeValue(string system, string name, out long luid);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, int len, IntPtr prev, IntPtr retLen);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Pack = 4 keeps Luid at offset 4, right after Count, as in the native struct with one
        /// LUID_AND_ATTRIBUTES entry; default packing would move the long to offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct TOKEN_PRIVILEGES { public int Count; public long Luid; public int Attributes; }

        /// <summary>
        /// Stays null until IsAdmin is first read, then holds the answer for the life of the
        /// process; a failure counts as not an administrator.
        /// </summary>
        static bool? admin;
        public static bool IsAdmin
        {
            get
            {
                if (admin == null)
                {
                    try { admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
                    catch { admin = false; }
                }
                return admin.Value;
            }
        }

        public static MEMORYSTATUSEX Memory()
        {
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            try { if (GlobalMemoryStatusEx(ref m)) return m; } catch { }
            // On failure every figure is zero, and the memory test reads ullAvailPhys == 0 as
            // unknown.
            return new MEMORYSTATUSEX { dwLength = m.dwLength };
        }

        /// <summary>The RAM fitted in the PC in KB, or 0 where Windows doesn't say.</summary>
        public static ulong InstalledMemoryKb()
        {
            ulong kb;
            try { if (GetPhysicallyInstalledSystemMemory(out kb)) return kb; } catch { }
            return 0;
        }

        /// <summary>"UEFI" or "Legacy BIOS", or null when unknown.</summary>
        public static string FirmwareType()
        {
            int t;
            try { if (GetFirmwareType(out t)) return t == 2 ? "UEFI" : t == 1 ? "Legacy BIOS" : null; } catch { }
            return null;
        }

        public static TimeSpan Uptime()
        {
            // Masking off the sign bit keeps the fallback non-negative once Environment.TickCount
            // wraps past int.MaxValue milliseconds.
            try { return TimeSpan.FromMilliseconds(GetTickCount64()); }
            catch { return TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue); }
        }

        public static bool IsProcessorFeaturePresent(int feature) { return IsProcessorFeaturePresentNative(feature); }

        /// <summary>
        /// These are parallel arrays: each id is reported under the name at the same index, so both
        /// must keep the same length and order.
        /// </summary>
        static readonly int[] featureIds = { 3, 6, 10, 13, 36, 37, 38, 39, 40, 41, 28 };
        static readonly string[] featureNames = { "MMX", "SSE", "SSE2", "SSE3", "SSSE3", "SSE4.1", "SSE4.2", "AVX", "AVX2", "AVX-512", "RDRAND" };

        /// <summary>The instruction sets Windows reports; empty where it can't be asked.</summary>
        public static List<string> CpuFeatures()
        {
            var l = new List<string>();
            // An exception part way through clears the list, so callers get all the answers or
            // none.
            try { for (int i = 0; i < featureIds.Length; i++) if (IsProcessorFeaturePresentNative(featureIds[i])) l.Add(featureNames[i]); }
            catch { l.Clear(); }
            return l;
        }

        public static CpuTopology Topology()
        {
            var t = new CpuTopology();
            IntPtr buf = IntPtr.Zero;
            try
            {
                int len = 0;
                // With no buffer this call writes the needed byte count into len; 0xFFFF asks for
                // every relationship type.
                GetLogicalProcessorInformationEx(0xFFFF, IntPtr.Zero, ref len);
                if (len <= 0) return t;
                buf = Marshal.AllocHGlobal(len);
                if (!GetLogicalProcessorInformationEx(0xFFFF, buf, ref len)) return t;
                var caches = new Dictionary<string, int>();
                var sizes = new Dictionary<string, long>();
                // Each record holds its type at offset 0 and its own byte size at offset 4, and
                // the walk advances by that size; a non-positive size ends the walk.
                for (int off = 0; off < len; )
                {
                    IntPtr p = buf + off;
                    int rel = Marshal.ReadInt32(p), size = Marshal.ReadInt32(p, 4);
                    if (size <= 0) break;
                    if (rel == 0)   // RelationProcessorCore: flags, efficiency class, then the group masks
                    {
                        t.Cores++;
                        // Offset 9 holds the core's efficiency class; each core adds one to its
                        // class's count.
                        int cls = Marshal.ReadByte(p, 9);
                        int n; t.CoresByEfficiencyClass.TryGetValue(cls, out n); t.CoresByEfficiencyClass[cls] = n + 1;
                        // GroupCount is at offset 30 and the GROUP_AFFINITY array at 32, each
                        // entry 16 bytes in a 64-bit process and 12 in a 32-bit one.
                        int groups = Marshal.ReadInt16(p, 30);
                        for (int g = 0; g < groups; g++)
                        {
                            ulong mask = IntPtr.Size == 8 ? (ulong)Marshal.ReadInt64(p, 32 + g * 16) : (uint)Marshal.ReadInt32(p, 32 + g * 12);
                            // Each round clears the lowest set bit, so a mask of 0b1010 adds two
                            // threads.
                            for (; mask != 0; mask &= mask - 1) t.Threads++;
                        }
                    }
                    else if (rel == 2)   // RelationCache: level, associativity, line size, size, type
                    {
                        int level = Marshal.ReadByte(p, 8), type = Marshal.ReadInt32(p, 16);
                        long bytes = (uint)Marshal.ReadInt32(p, 12);
                        string name = "L" + level + (type == 1 ? " instruction" : type == 2 ? " data" : "") + " cache";
                        // Caches with the same name are counted together, and the size kept is the
                        // last one seen for that name.
                        int c; caches.TryGetValue(name, out c); caches[name] = c + 1; sizes[name] = bytes;
                    }
                    off += size;
                }
                // Four L1 data caches, for example, become "L1 data cache|4 x " followed by the
                // formatted size; a single cache gets no count.
                foreach (var kv in caches)
                    t.Caches.Add(kv.Key + "|" + (kv.Value > 1 ? kv.Value + " x " : "") + Fmt.Bytes(sizes[kv.Key]));
            }
            catch { }
            finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); }
            return t;
        }

        /// <summary>Turns on a privilege in this process's token; false where it can't.</summary>
        public static bool EnablePrivilege(string name)
        {
            try
            {
                IntPtr token;
                if (!OpenProcessToken(GetCurrentProcess(), 0x28, out token)) return false;   // adjust + query
                try
                {
                    var tp = new TOKEN_PRIVILEGES { Count = 1, Attributes = 2 };   // SE_PRIVILEGE_ENABLED
                    if (!LookupPrivilegeValue(null, name, out tp.Luid)) return false;
                    // AdjustTokenPrivileges returns true even when the token lacks the privilege
                    // and reports that through the last error, so success also needs that error to
                    // be 0.
                    return AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero) && Marshal.GetLastWin32Error() == 0;
                }
                finally { CloseHandle(token); }
            }
            catch { return false; }
        }
    }
}
