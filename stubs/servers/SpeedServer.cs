// Stand-in for the speed-test service that SpeedTest (src/SpeedTest.cs) calls, run on this machine.
// Point MelriVan at it with MELRIVAN_SPEEDTEST_BASE=http://127.0.0.1:<port>. It answers the three
// requests SpeedTest makes, moving real bytes over loopback:
//   GET  /__down?bytes=N  streams N bytes (N = 0 for the latency probes)
//   POST /__up            reads and counts the whole body
//   GET  /meta            the JSON fields SpeedTest.Meta reads (clientIp, asOrganization, asn,
//                         city, region, country, colo {city, iata})
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StandIns
{
    public static class SpeedServer
    {
        static readonly byte[] Chunk = NewChunk();

        static byte[] NewChunk()
        {
            var b = new byte[65536];
            new Random(7).NextBytes(b);
            return b;
        }

        /// <summary>Starts listening on http://127.0.0.1:port/ and returns; requests are served on background threads.</summary>
        public static void Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch { break; }
                    new Thread(() => Serve(ctx)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true, Name = "SpeedServer" }.Start();
        }

        static void Serve(HttpListenerContext ctx)
        {
            var resp = ctx.Response;
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (path == "/__down") Down(ctx);
                else if (path == "/__up") Up(ctx);
                else if (path == "/meta") Text(resp, 200, "application/json", Meta(ctx.Request));
                else Text(resp, 404, "text/plain", "not found");
            }
            catch
            {
                // The client aborts downloads it has stopped reading.
                try { resp.Abort(); } catch { }
            }
        }

        static void Down(HttpListenerContext ctx)
        {
            long n;
            if (!long.TryParse(ctx.Request.QueryString["bytes"], out n) || n < 0) n = 0;
            var resp = ctx.Response;
            resp.ContentType = "application/octet-stream";
            resp.ContentLength64 = n;
            using (Stream s = resp.OutputStream)
            {
                while (n > 0)
                {
                    int k = (int)Math.Min(Chunk.Length, n);
                    s.Write(Chunk, 0, k);
                    n -= k;
                }
            }
        }

        static void Up(HttpListenerContext ctx)
        {
            long total = 0;
            var buf = new byte[65536];
            using (Stream s = ctx.Request.InputStream)
            {
                int k;
                while ((k = s.Read(buf, 0, buf.Length)) > 0) total += k;
            }
            Text(ctx.Response, 200, "application/json", "{\"received\":" + total + "}");
        }

        static string Meta(HttpListenerRequest req)
        {
            string ip = req.RemoteEndPoint != null ? req.RemoteEndPoint.Address.ToString() : "127.0.0.1";
            return "{\"clientIp\":\"" + ip + "\",\"asOrganization\":\"Stand-in speed server\",\"asn\":64512," +
                   "\"city\":\"This machine\",\"region\":\"Loopback\",\"country\":\"ZZ\"," +
                   "\"colo\":{\"city\":\"Loopback\",\"iata\":\"LCL\"}}";
        }

        static void Text(HttpListenerResponse resp, int status, string type, string body)
        {
            byte[] b = Encoding.UTF8.GetBytes(body);
            resp.StatusCode = status;
            resp.ContentType = type;
            resp.ContentLength64 = b.Length;
            resp.OutputStream.Write(b, 0, b.Length);
            resp.OutputStream.Close();
        }
    }
}
