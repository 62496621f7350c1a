/*
 * Finds browsers registered as Start-menu internet clients in the machine-wide and per-user
 * registry and opens URLs in a chosen one. Installed reads each entry's display name and open
 * command, pulls the executable path out with Exe, keeps only files that exist, drops duplicate
 * paths and sorts by name. The list is cached for the life of the process. Open finds a browser by
 * that display name or falls back to the default handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace MelriVan {
    // browsers installed on this machine (Start-menu internet clients), for
    // the "open in which browser" choice
    public static class Browsers {
        public class Browser {
            public string Name;
            public string Exe;
        }

        /// <summary>
        /// Never cleared, so a browser installed after the first call is not listed until restart.
        /// </summary>
        static List<Browser> cached;

        public static List<Browser> Installed() {
            if (cached != null) return cached;
            var found = new List<Browser>();
            // LocalMachine is read first, so a per-user entry with the same executable is dropped
            // as a duplicate.
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser }) {
                // A failure inside one hive skips the rest of that hive only.
                try {
                    using (RegistryKey k = hive.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet")) {
                        if (k == null) continue;
                        foreach (string sub in k.GetSubKeyNames()) {
                            using (RegistryKey bk = k.OpenSubKey(sub))
                            using (RegistryKey cmd = bk == null ? null : bk.OpenSubKey(@"shell\open\command")) {
                                // The key's default value is the display name; the subkey name is
                                // used when it is empty.
                                string name = bk == null ? null : Convert.ToString(bk.GetValue(""));
                                string exe = cmd == null ? null : Exe(Convert.ToString(cmd.GetValue("")));
                                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) continue;
                                if (string.IsNullOrEmpty(name)) name = sub;
                                if (name.IndexOf("Internet Explorer", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                if (!found.Any(x => string.Equals(x.Exe, exe, StringComparison.OrdinalIgnoreCase)))
                                    found.Add(new Browser { Name = name, Exe = exe });
                            }
                        }
                    }
                } catch { }
            }
            return cached = found.OrderBy(b => b.Name).ToList();
        }

        static string Exe(string cmd) {
            if (string.IsNullOrEmpty(cmd)) return null;
            cmd = cmd.Trim();
            // Quoted commands give the text inside the first quote pair, so "\"C:\\a b\\x.exe\" --
            // \"%1\"" gives C:\a b\x.exe; an empty or unclosed pair gives null.
            if (cmd.StartsWith("\"")) { int e = cmd.IndexOf('"', 1); return e > 1 ? cmd.Substring(1, e - 1) : null; }
            int x = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // Unquoted commands are cut just after the first ".exe", and without one the whole
            // string is returned.
            return x > 0 ? cmd.Substring(0, x + 4) : cmd;
        }

        // open a URL in the named browser from settings, falling back to the
        // system default when that isn't installed
        public static void Open(string url, string browser) {
            Browser b = string.IsNullOrEmpty(browser) ? null : Installed().FirstOrDefault(x => x.Name == browser);
            // Quotes in the URL become %22 so it stays a single argument; the executable is
            // started directly, while the fallback lets the shell open the URL.
            if (b != null)
                Process.Start(new ProcessStartInfo(b.Exe, "\"" + (url ?? "").Replace("\"", "%22") + "\"") { UseShellExecute = false });
            else
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
