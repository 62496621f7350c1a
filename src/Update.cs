using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;

namespace MelriVan {
    /// <summary>Newest version info read from the update manifest.</summary>
    public class UpdateInfo {
        /// <summary>
        /// Already passed through Normalize, so Build and Revision are never -1.
        /// </summary>
        public Version Version;
        public string VersionText, DownloadUrl, Sha256, Notes, PageUrl;
        public long Size;
        public DateTime Published;
    }

    public static class Updater {
        /// <summary>
        /// Used when the UpdateUrl setting is blank or whitespace.
        /// </summary>
        public const string DefaultUrl = "https://raw.githubusercontent.com/Belvelor/melrivan/main/latest.json";

        /// <summary>Set when this run is the new version that replaced an older one (so it can say so once).</summary>
        public static string JustUpdatedFrom;

        /// <summary>
        /// Assembly version. It is normalized before every comparison.
        /// </summary>
        public static Version Current { get { return Assembly.GetExecutingAssembly().GetName().Version; } }

        static void Tls() {
            // Adds to the protocols already enabled rather than replacing them. If the combined
            // value is rejected, only TLS 1.2 is added.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch {
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            }
        }
        static WebClient Client() {
            Tls();
            return new WebClient {
                Headers = { [HttpRequestHeader.UserAgent] = "MelriVan/" + AppVersion + " (Belvelor LLC)" },
                Encoding = System.Text.Encoding.UTF8
            };
        }

        /// <summary>
        /// Reads the newest published version.  Accepts two sources: the GitHub Releases API (api.github.com/...) or
        /// a plain JSON file shaped like latest.json.
        /// </summary>
        public static UpdateInfo Check() {
            // A custom address is trimmed. A blank one falls back to the default.
            string url = string.IsNullOrWhiteSpace(Settings.Current.UpdateUrl) ? DefaultUrl : Settings.Current.UpdateUrl.Trim();
            string json;
            using (WebClient c = Client()) {
                // The Releases API is asked for its JSON media type. A plain file is requested
                // with no-cache so a cached copy doesn't hide a new release.
                if (url.Contains("api.github.com")) c.Headers[HttpRequestHeader.Accept] = "application/vnd.github+json";
                else c.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                try { json = c.DownloadString(url); }
                catch (WebException ex) {
                    // Only a 404 gets its own message. Every other failure, including ones with no
                    // response, is reported as unreachable.
                    HttpWebResponse r = ex.Response as HttpWebResponse;
                    if (r != null && r.StatusCode == HttpStatusCode.NotFound)
                        throw new Exception("No published version was found at the update address (" + url + "). The repository must be public and contain latest.json.");
                    throw new Exception("Couldn't reach the update server: " + ex.Message);
                }
            }
            JavaScriptSerializer js = new JavaScriptSerializer();
            Dictionary<string, object> d = js.Deserialize<Dictionary<string, object>>(json);
            UpdateInfo i = new UpdateInfo();
            // The presence of tag_name is what marks a Releases API reply. Anything else is read
            // as the plain manifest shape.
            if (d.ContainsKey("tag_name")) {                                   // GitHub Releases API
                i.VersionText = Convert.ToString(d["tag_name"]).TrimStart('v', 'V');
                i.Notes = d.ContainsKey("body") ? Convert.ToString(d["body"]) : string.Empty;
                i.PageUrl = d.ContainsKey("html_url") ? Convert.ToString(d["html_url"]) : null;
                DateTime pub;
                if (d.ContainsKey("published_at") && DateTime.TryParse(Convert.ToString(d["published_at"]), out pub)) i.Published = pub;
                ArrayList assets = d.ContainsKey("assets") ? d["assets"] as ArrayList : null;
                // Picks the first .exe asset, but a later asset named MelriVan.exe replaces it. An
                // asset of that name therefore wins whenever one exists.
                if (assets != null) foreach (Dictionary<string, object> a in assets) {
                    string an = Convert.ToString(a["name"]);
                    if (!an.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                    if (i.DownloadUrl != null && !an.Equals("MelriVan.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    i.DownloadUrl = Convert.ToString(a["browser_download_url"]);
                    i.Size = a.ContainsKey("size") ? Convert.ToInt64(a["size"]) : 0;
                    string digest = a.ContainsKey("digest") ? Convert.ToString(a["digest"]) : null;
                    // Strips the 7-character "sha256:" prefix, leaving the hex digest.
                    if (!string.IsNullOrEmpty(digest) && digest.StartsWith("sha256:")) i.Sha256 = digest.Substring(7);
                }
            } else {                                                           // plain latest.json
                // A plain manifest must have a version key.
                i.VersionText = Convert.ToString(d["version"]).TrimStart('v', 'V');
                i.DownloadUrl = d.ContainsKey("url") ? Convert.ToString(d["url"]) : null;
                i.Sha256 = d.ContainsKey("sha256") ? Convert.ToString(d["sha256"]) : null;
                i.Notes = d.ContainsKey("notes") ? Convert.ToString(d["notes"]) : string.Empty;
                i.PageUrl = d.ContainsKey("page") ? Convert.ToString(d["page"]) : null;
                if (d.ContainsKey("size")) try { i.Size = Convert.ToInt64(d["size"]); } catch { }
                DateTime rel;
                if (d.ContainsKey("released") && DateTime.TryParse(Convert.ToString(d["released"]), out rel)) i.Published = rel;
            }
            Version v;
            // Keeps only the leading digits and dots, so "1.9.3-beta" becomes "1.9.3".
            string vt = i.VersionText, digits = new string(vt.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
            // Version needs at least two parts, so a bare "2" is parsed as "2.0".
            if (!Version.TryParse(digits.Contains(".") ? digits : digits + ".0", out v))
                throw new Exception("The update server sent an unreadable version number (\"" + i.VersionText + "\").");
            i.Version = Normalize(v);
            if (string.IsNullOrEmpty(i.DownloadUrl))
                throw new Exception("The newest release (" + i.VersionText + ") doesn't include a MelriVan.exe download.");
            return i;
        }

        /// <summary>Version.Build/Revision are -1 when unset and sort below 1.9 (e.g. 1.9 < 1.9.3) - treat them as 0.</summary>
        static Version Normalize(Version v) { return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision)); }
        /// <summary>
        /// A null result is never newer. Both sides are normalized, so 1.9.3 &gt; 1.9.0.0.
        /// </summary>
        public static bool IsNewer(UpdateInfo u) { return u != null && u.Version > Normalize(Current); }

        /// <summary>
        /// Downloads the release, verifies it, and swaps it in for the running copy. Returns null on success (MelriVan
        /// is about to restart as the new version), or an error message.  progress: 0-100.
        /// </summary>
        public static string Install(UpdateInfo u, Action<int> progress, CancellationToken ct) {
            string path = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(path);
            // The temp name is per version. A leftover from an earlier attempt is deleted first so
            // it is never taken for a fresh download.
            string tmp = Path.Combine(Path.GetTempPath(), "MelriVan-update-" + u.VersionText + ".exe");
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }

            using (WebClient c = Client()) {
                // The download runs asynchronously so that cancellation can be polled every 100
                // ms. The completed handler records the outcome and releases the wait.
                ManualResetEvent done = new ManualResetEvent(false);
                Exception err = null;
                c.DownloadProgressChanged += (s, e) => { if (progress != null) progress(e.ProgressPercentage); };
                c.DownloadFileCompleted += (s, e) => { err = e.Cancelled ? new OperationCanceledException() : e.Error; done.Set(); };
                c.DownloadFileAsync(new Uri(u.DownloadUrl), tmp);
                while (!done.WaitOne(100)) if (ct.IsCancellationRequested) c.CancelAsync();
                if (err is OperationCanceledException) { TryDelete(tmp); return "Update canceled."; }
                if (err != null) { TryDelete(tmp); return "Download failed: " + err.Message; }
            }

            // Verify before it goes anywhere near the install folder.
            FileInfo fi = new FileInfo(tmp);
            // Any file under 50000 bytes is rejected as truncated, whatever the manifest says.
            if (!fi.Exists || fi.Length < 50000) { TryDelete(tmp); return "The downloaded file is incomplete."; }
            // A size of 0 means the source gave none, so the check is skipped.
            if (u.Size > 0 && fi.Length != u.Size) { TryDelete(tmp); return "The downloaded file is the wrong size - it may be damaged. Please try again."; }
            if (!string.IsNullOrEmpty(u.Sha256)) {
                string h;
                // The hex digest is compared in lowercase against the trimmed, lowercased expected
                // value. Without a published hash this check is skipped.
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(tmp)) h = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty).ToLowerInvariant();
                if (!h.Equals(u.Sha256.Trim().ToLowerInvariant())) { TryDelete(tmp); return "The downloaded file failed its security check (checksum mismatch) and was deleted. Nothing was changed."; }
            }
            try {
                // Throws if the file isn't a .NET assembly, which lands in the catch below.
                AssemblyName an = AssemblyName.GetAssemblyName(tmp);
                FileVersionInfo fv = FileVersionInfo.GetVersionInfo(tmp);
                // Both the assembly name and the company name in the file's version info must
                // match before anything is replaced.
                if (!"MelriVan".Equals(an.Name, StringComparison.OrdinalIgnoreCase) || !"Belvelor LLC".Equals(fv.CompanyName))
                    { TryDelete(tmp); return "The downloaded file isn't a MelriVan build from Belvelor LLC, so it was not installed."; }
                // A download that isn't strictly newer than the running copy is refused, so the
                // same or an older build is never installed.
                if (Normalize(an.Version) <= Normalize(Current)) { TryDelete(tmp); return "The downloaded file (version " + an.Version + ") isn't newer than this copy."; }
            } catch (Exception ex) { TryDelete(tmp); return "The downloaded file isn't a valid program: " + ex.Message; }

            // Swap: a running exe can't be deleted, but it can be renamed.  The renamed old copy is removed by the
            // new version at startup, once this process has exited.
            string old = path + ".old";
            try {
                // Clears a leftover .old file so the rename below doesn't fail on an existing
                // target.
                TryDelete(old);
                // The running exe is renamed, not deleted, to free its path for the new file.
                File.Move(path, old);
                // If the copy fails, the old exe is moved back before rethrowing, so the install
                // path is never left empty.
                try { File.Copy(tmp, path); }
                catch { File.Move(old, path); throw; }
            } catch (UnauthorizedAccessException) {
                // Only access and IO errors fall back to saving the download elsewhere. Other
                // exceptions leave this method.
                return SaveElsewhere(tmp, u, "MelriVan isn't allowed to change files in " + dir + ".");
            } catch (IOException ex) {
                return SaveElsewhere(tmp, u, "MelriVan couldn't replace itself (" + ex.Message + ").");
            }
            // The file was copied rather than moved, so the temp copy is removed here.
            TryDelete(tmp);

            try {
                // Passes this process's id so the new copy waits for it to exit before deleting
                // the .old file.
                ProcessStartInfo psi = new ProcessStartInfo(path, "--updated-from " + AppVersion + " --wait-pid " + Process.GetCurrentProcess().Id);
                psi.UseShellExecute = true; psi.WorkingDirectory = dir;
                Process.Start(psi);
            } catch (Exception ex) {
                return "The update was installed, but MelriVan couldn't restart itself (" + ex.Message + "). Please start MelriVan again.";
            }
            return null;
        }

        /// <summary>
        /// When the running copy can't be replaced, moves the download to the user's Downloads folder (or the
        /// Desktop) and shows it in Explorer so it can be copied over by hand.
        /// </summary>
        static string SaveElsewhere(string tmp, UpdateInfo u, string why) {
            try {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!Directory.Exists(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string dest = Path.Combine(dir, "MelriVan-" + u.VersionText + ".exe");
                TryDelete(dest);
                File.Move(tmp, dest);
                try { Process.Start("explorer.exe", "/select,\"" + dest + "\""); } catch { }
                return why + "\r\n\r\nThe new version was saved as " + dest + " instead - close MelriVan and copy it over the old MelriVan.exe.";
            } catch (Exception ex) { return why + " Saving it elsewhere also failed: " + ex.Message; }
        }
        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        /// <summary>
        /// The old process passes --wait-pid; wait for it to exit so it no longer holds its file, remember the
        /// --updated-from version, then remove the leftover .old copy.
        /// </summary>
        public static void StartupHousekeeping(string[] args) {
            // Stops one short of the end so args[i + 1] always exists. A flag given as the last
            // argument is ignored.
            for (int i = 0; i < args.Length - 1; i++) {
                int pid;
                if (args[i] == "--wait-pid" && int.TryParse(args[i + 1], out pid)) {
                    // Waits at most 15 s. An unknown or already-exited process id just fails
                    // silently.
                    try { using (Process p = Process.GetProcessById(pid)) p.WaitForExit(15000); } catch { }
                }
                if (args[i] == "--updated-from") JustUpdatedFrom = args[i + 1];
            }
            string old = Application.ExecutablePath + ".old";
            // Up to 10 tries 300 ms apart, about 3 s in all. After that the .old file is left for
            // the next start.
            for (int n = 0; n < 10 && File.Exists(old); n++) {
                TryDelete(old);
                if (File.Exists(old)) Thread.Sleep(300);       // the old process may not have fully exited yet
            }
        }

        const string AppVersion = Program.Version;

        /// <summary>
        /// Keeps the per-user uninstall entry's DisplayVersion current. Only patches HKCU when the registered
        /// InstallLocation matches this exe's directory - a portable copy never touches it.
        /// </summary>
        public static void SyncInstalledVersion() {
            try {
                // This is the per-user key, opened for writing.
                using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MelriVan", true)) {
                    if (uninstall == null) return;                 // not installed (portable use)
                    // Trailing backslashes are trimmed on both sides, so "C:\Apps\MelriVan\"
                    // matches "C:\Apps\MelriVan".
                    string location = (uninstall.GetValue("InstallLocation") as string ?? string.Empty).TrimEnd('\\');
                    string dir = (Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty).TrimEnd('\\');
                    if (!string.Equals(location, dir, StringComparison.OrdinalIgnoreCase)) return;     // running a portable, not this install
                    // Writes only when the value differs.
                    if ((uninstall.GetValue("DisplayVersion") as string) != AppVersion)
                        uninstall.SetValue("DisplayVersion", AppVersion);
                }
            } catch { }
        }

        /// <summary>Checks at most once every 20 h, on a background thread, and only calls back when there's something newer.</summary>
        public static void AutoCheck(Action<UpdateInfo> found) {
            // Nothing happens when AutoUpdate is off, not even a log entry.
            if (!Settings.Current.AutoUpdate) return;
            // The time is compared with LastUpdateCheck, which is stored only after a successful
            // check. A failed check is retried on the next call.
            if ((DateTime.Now - Settings.Current.LastUpdateCheck).TotalHours < 20) return;
            // found runs on this background thread, so UI work in the callback has to be
            // marshalled back to the UI thread.
            Thread t = new Thread(() => {
                Thread.Sleep(4000);                              // don't compete with the window's own startup work
                try {
                    UpdateInfo u = Check();
                    Settings.Current.LastUpdateCheck = DateTime.Now;
                    Settings.Current.Save();
                    StartLog.Write("update check: newest is " + u.VersionText + ", this is " + AppVersion);
                    // A version the user chose to skip is matched by its exact text.
                    if (IsNewer(u) && u.VersionText != Settings.Current.SkippedVersion) found(u);
                } catch (Exception ex) { StartLog.Write("update check failed: " + ex.Message); }
            });
            // As a background thread it doesn't keep the process alive at exit.
            t.IsBackground = true; t.Priority = ThreadPriority.BelowNormal;
            t.Start();
        }
    }
}
