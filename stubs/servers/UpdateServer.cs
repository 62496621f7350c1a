// Stand-in for MelriVan's update server (by default raw.githubusercontent.com/Belvelor/melrivan/main/latest.json),
// for runs and tests on this machine. It serves the files of one folder at http://127.0.0.1:<port>/<name>:
// put latest.json there ({ "version": "2.0.0", "url": "http://127.0.0.1:<port>/MelriVan.exe", "sha256": "...",
// "size": 123456, "notes": "...", "released": "2026-12-01", "page": "..." }) and the exe it names, and point
// Settings.UpdateUrl at http://127.0.0.1:<port>/latest.json. Missing files answer 404, as GitHub does.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace StandIns
{
    public static class UpdateServer
    {
        /// <summary>Starts listening on a background thread and returns; the listener lives as long as the process.</summary>
        public static void Start(int port, string folder)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(() =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(c, root));
                }
            }) { IsBackground = true, Name = "update stand-in" }.Start();
        }

        static void Serve(HttpListenerContext c, string root)
        {
            try
            {
                string name = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
                string path = Path.GetFullPath(Path.Combine(root, name));
                bool found = name.Length > 0 && path.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(path);
                Console.WriteLine("update stand-in: " + c.Request.HttpMethod + " /" + name + (found ? "" : " -> 404"));
                if (!found) { c.Response.StatusCode = 404; return; }
                c.Response.ContentType = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json; charset=utf-8" : "application/octet-stream";
                using (FileStream f = File.OpenRead(path))
                {
                    c.Response.ContentLength64 = f.Length;          // WebClient's download progress needs the length
                    if (c.Request.HttpMethod != "HEAD") f.CopyTo(c.Response.OutputStream);
                }
            }
            catch (Exception ex) { Console.Error.WriteLine("update stand-in: " + ex.Message); }
            finally { try { c.Response.Close(); } catch { } }
        }
    }
}
