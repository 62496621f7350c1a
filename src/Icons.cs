/*
 * Reads a gzip-compressed resource of PNG images once and keeps them by name and pixel size, then
 * hands out bitmaps scaled to a requested size. Public calls lock `sync`, and `Load` runs lazily
 * inside that lock, so the table is filled before any lookup. `Get` picks a dark variant if needed
 * and reuses a cached bitmap for the same key and size. Otherwise it picks a stored size and
 * redraws it at the request. Repeated calls with the same key and size return the same `Image`
 * object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MelriVan {
    // Icons: PNG bitmaps embedded as one compressed resource. A "~d" variant, when present,
    // is used in dark mode.
    public static class Icons {
        private static bool loaded;

        private static void Load() {
            if (loaded) return;
            // Set before reading, so a missing or unreadable resource leaves an empty table and is
            // not read again on later calls.
            loaded = true;
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MelriVan.icons.pack")) {
                    // Without the resource the table stays empty, and `Get` returns blank bitmaps.
                    if (s == null) return;
                    byte[] data;
                    using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress))
                    using (MemoryStream ms = new MemoryStream()) { gz.CopyTo(ms); data = ms.ToArray(); }
                    int pos = 0;
                    // Each record is a 2-byte name length, the UTF-8 name, a 2-byte size, a 4-byte
                    // PNG length and the PNG bytes, read in machine byte order. The loop stops
                    // when fewer than 2 bytes remain. A truncated record throws, and the catch
                    // keeps the entries already read.
                    while (pos + 2 <= data.Length) {
                        int nl = BitConverter.ToUInt16(data, pos); pos += 2;
                        string name = System.Text.Encoding.UTF8.GetString(data, pos, nl); pos += nl;
                        int size = BitConverter.ToUInt16(data, pos); pos += 2;
                        int len = BitConverter.ToInt32(data, pos); pos += 4;
                        byte[] png = new byte[len]; Buffer.BlockCopy(data, pos, png, 0, len); pos += len;
                        SortedDictionary<int, byte[]> d;
                        if (!Icons.png.TryGetValue(name, out d)) Icons.png[name] = d = new SortedDictionary<int, byte[]>();
                        // If a name and size pair appears twice, the later record replaces the
                        // earlier one.
                        d[size] = png;
                    }
                }
            } catch { }
        }

        public static bool Has(string name) { lock (sync) { Load(); return name != null && png.ContainsKey(name); } }

        // Best available size >= the request, scaled with high quality; a blank box when missing.
        public static Image Get(string name, int size) {
            lock (sync) {
                Load();
                // Strokes render faint directly on dark surfaces, so use the bright variant there.
                string key = (Settings.Current.DarkTheme && png.ContainsKey(name + "~d")) ? name + "~d" : name;
                string ck = key + "@" + size;
                Image got;
                if (cache.TryGetValue(ck, out got)) return got;
                SortedDictionary<int, byte[]> d;
                // An unknown name yields a transparent bitmap at least 1x1, which is cached like a
                // real icon.
                if (name == null || !png.TryGetValue(key, out d)) { got = new Bitmap(Math.Max(1, size), Math.Max(1, size)); cache[ck] = got; return got; }
                // Keys ascend, so this finds the smallest stored size that is not below the
                // request. With stored sizes 16, 32 and 64, a request of 24 gives 32. A request of
                // 100 finds none, so this returns 0 and the line below falls back to 64.
                int srcSize = d.Keys.FirstOrDefault(k => k >= size);
                if (srcSize == 0) srcSize = d.Keys.Last();
                using (Bitmap src = new Bitmap(new MemoryStream(d[srcSize]))) {
                    Bitmap b = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(b)) {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        // Drawing into the full rectangle scales the source up or down to exactly
                        // size by size.
                        g.DrawImage(src, new Rectangle(0, 0, size, size));
                    }
                    got = b;
                }
                cache[ck] = got;
                return got;
            }
        }

        /// <summary>
        /// Maps each name to its sizes and PNG bytes; the sorted inner map gives `Get` its
        /// ascending size search.
        /// </summary>
        private static readonly Dictionary<string, SortedDictionary<int, byte[]>> png = new Dictionary<string, SortedDictionary<int, byte[]>>();
        /// <summary>
        /// Scaled bitmaps keyed as "name@size", where the name already includes any dark suffix.
        /// </summary>
        private static readonly Dictionary<string, Image> cache = new Dictionary<string, Image>();
        private static readonly object sync = new object();
    }
}
