/*
 * Renders the pages, a sensor snapshot and benchmark results either as one HTML document (Html) or
 * as plain text (Text). Both walk the pages in list order and print a group heading whenever a
 * row's group differs from the previous row's. Both then add the sensor and benchmark sections
 * only when those lists are non-null and non-empty. Html also builds a table of contents and turns
 * row links into external or in-page anchors, passing displayed text through E for HTML encoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace MelriVan {

    // Builds a self-contained HTML document (inline CSS, no images or scripts) of every page plus
    // current sensor readings and benchmark results.
    public static class Report {
        public static string Html(List<KeyValuePair<PageDef, RowList>> pages, List<Sensor> sensors, List<BenchResult> bench) {
            var sb = new StringBuilder();
            var title = "MelriVan report - " + Environment.MachineName;
            sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(E(title)).Append("</title><style>");
            sb.Append("body{font-family:'Segoe UI',Arial,sans-serif;font-size:13px;color:#1c1c1e;margin:24px;max-width:1100px}");
            sb.Append("h1{font-size:22px;margin:0 0 4px;color:#18345c}.sub{color:#69707a;margin-bottom:18px}");
            sb.Append("h2{font-size:17px;background:#18345c;color:#fff;padding:7px 10px;margin:26px 0 0;border-radius:4px 4px 0 0;page-break-after:avoid}");
            sb.Append("table{border-collapse:collapse;width:100%;margin-bottom:6px}td{padding:4px 10px;border-bottom:1px solid #e2e5ea;vertical-align:top}");
            sb.Append("td.n{width:32%;color:#3b4250}tr.g td{background:#eaeff6;color:#0066cc;font-weight:600;padding-top:7px}");
            // Rows and sensors pick one of these by writing the class "s" followed by their
            // numeric status, so only statuses 1 to 3 get a colour.
            sb.Append(".s1{color:#16803c;font-weight:600}.s2{color:#b06e00;font-weight:600}.s3{color:#c81e1e;font-weight:600}");
            sb.Append(".toc a{margin-right:12px;color:#0066cc;text-decoration:none}.foot{margin-top:30px;color:#888;font-size:11px}");
            sb.Append("td a{color:inherit;text-decoration:underline dotted}td a:hover{text-decoration:underline}" );
            // When printed, the contents links are hidden and the dark section bars become grey.
            sb.Append("@media print{h2{background:#ddd;color:#000}body{margin:0}.toc{display:none}}</style></head><body>");
            sb.Append("<h1>").Append(E(title)).Append("</h1><div class=\"sub\">Generated ").Append(DateTime.Now.ToString("dddd, MMMM d, yyyy h:mm tt"))
              .Append(" by MelriVan ").Append(Program.Version).Append(" &middot; Belvelor LLC").Append(Native.IsAdmin ? "" : " &middot; <span class=\"s2\">not run as Administrator - some details missing</span>").Append("</div>");
            sb.Append("<div class=\"toc\">");
            // The page Key goes in raw as the anchor target and matches the id written at each
            // section heading; only the Title is encoded.
            foreach (var kv in pages) sb.Append("<a href=\"#").Append(kv.Key.Key).Append("\">").Append(E(kv.Key.Title)).Append("</a>");
            // These two anchors exist only when the matching section below will be written, so the
            // links never point at a missing heading.
            if (sensors != null && sensors.Count > 0) sb.Append("<a href=\"#sensors\">Sensors</a>");
            if (bench != null && bench.Count > 0) sb.Append("<a href=\"#bench\">Benchmarks</a>");
            sb.Append("</div>");

            // Lets a row link that names another page become an in-document jump instead of plain
            // text.
            var pageKeys = new HashSet<string>(pages.Select(x => x.Key.Key));
            foreach (var kv in pages) {
                sb.Append("<h2 id=\"").Append(kv.Key.Key).Append("\">").Append(E(kv.Key.Title)).Append("</h2><table>");
                // Starts as null, so leading rows with no group get no heading. A group that shows
                // up again later, after a different one, gets a second heading.
                string grp = null;
                foreach (var r in kv.Value) {
                    if (r.Group != grp) { grp = r.Group; sb.Append("<tr class=\"g\"><td colspan=\"2\">").Append(E(grp)).Append("</td></tr>"); }
                    // A link starting with "http" becomes an external anchor. A link equal to
                    // another page's key becomes "#key". Anything else, including a link to the
                    // row's own page, is written as plain encoded text.
                    sb.Append("<tr><td class=\"n\">").Append(E(r.Name)).Append("</td><td").Append(r.Status > Status.None ? " class=\"s" + r.Status + "\"" : "").Append(">")
                      .Append((r.Link ?? "").StartsWith("http") ? "<a href=\"" + E(r.Link) + "\">" + E(r.Value) + "</a>"
                             : (pageKeys.Contains(r.Link ?? "") && r.Link != kv.Key.Key) ? "<a href=\"#" + r.Link + "\">" + E(r.Value) + "</a>" : E(r.Value))
                      .Append("</td></tr>");
                }
                sb.Append("</table>");
            }
            if (sensors != null && sensors.Count > 0) {
                sb.Append("<h2 id=\"sensors\">Sensor readings (snapshot)</h2><table>");
                sb.Append("<tr class=\"g\"><td>Sensor</td><td>Current &nbsp;/&nbsp; Min &nbsp;/&nbsp; Max</td></tr>");
                string grp = null;
                foreach (var s in sensors) {
                    if (s.Group != grp) { grp = s.Group; sb.Append("<tr class=\"g\"><td colspan=\"2\">").Append(E(grp)).Append("</td></tr>"); }
                    // Sensor status is compared with 0 directly and mapped to the same s1–s3
                    // colour classes as the page rows.
                    sb.Append("<tr><td class=\"n\">").Append(E(s.Name)).Append("</td><td").Append(s.Status > 0 ? " class=\"s" + s.Status + "\"" : "").Append(">")
                      .Append(E(s.Format(s.Value) + "   /   " + s.Format(s.Min) + "   /   " + s.Format(s.Max))).Append("</td></tr>");
                }
                sb.Append("</table>");
            }
            if (bench != null && bench.Count > 0) {
                sb.Append("<h2 id=\"bench\">Benchmark results (this PC)</h2><table>");
                // Values of 100 or more use "N0", so 12345.6 gives "12,346" with the current
                // culture's separator. Smaller values keep two decimals, so 3.14159 gives "3.14".
                foreach (var b in bench)
                    sb.Append("<tr><td class=\"n\">").Append(E(b.Test)).Append("</td><td>").Append(E(b.Value.ToString(b.Value >= 100 ? "N0" : "0.00") + " " + b.Unit + (string.IsNullOrEmpty(b.Extra) ? "" : "  (" + b.Extra + ")")))
                      .Append(" <span style=\"color:#888\">").Append(b.When.ToString("yyyy-MM-dd HH:mm")).Append("</span></td></tr>");
                sb.Append("</table>");
            }
            sb.Append("<div class=\"foot\">MelriVan ").Append(Program.Version).Append(" - System Information for Windows - &copy; ").Append(DateTime.Now.Year).Append(" Belvelor LLC, Exampleville</div></body></html>");
            return sb.ToString();
        }

        public static string Text(List<KeyValuePair<PageDef, RowList>> pages, List<Sensor> sensors, List<BenchResult> bench) {
            var sb = new StringBuilder();
            sb.AppendLine("MelriVan report - " + Environment.MachineName);
            sb.AppendLine("Generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " by MelriVan " + Program.Version + " (Belvelor LLC)");
            foreach (var kv in pages) {
                sb.AppendLine(); sb.AppendLine(new string('=', 78)); sb.AppendLine(kv.Key.Title.ToUpperInvariant()); sb.AppendLine(new string('=', 78));
                string grp = null;
                // The name column width is the longest name plus 2, clamped to 20 through 40. For
                // example, a longest name of 10 gives 20, and 50 gives 40. The empty check is
                // needed because Max throws on an empty sequence.
                int w = Math.Min(40, Math.Max(20, kv.Value.Count == 0 ? 20 : kv.Value.Max(r => r.Name.Length) + 2));
                foreach (var r in kv.Value) {
                    if (r.Group != grp) { grp = r.Group; sb.AppendLine(); sb.AppendLine("[" + grp + "]"); }
                    string warn = r.Status == Status.Warn ? "  <-- warning" : r.Status == Status.Bad ? "  <-- PROBLEM" : "";
                    // PadRight never truncates, so names longer than the column push their value
                    // further right.
                    sb.AppendLine("  " + (r.Name + ": ").PadRight(w) + r.Value + warn);
                }
            }
            if (sensors != null && sensors.Count > 0) {
                sb.AppendLine(); sb.AppendLine(new string('=', 78)); sb.AppendLine("SENSORS (current / min / max)"); sb.AppendLine(new string('=', 78));
                string grp = null;
                foreach (var s in sensors) {
                    if (s.Group != grp) { grp = s.Group; sb.AppendLine(); sb.AppendLine("[" + grp + "]"); }
                    // Sensors use a fixed 40-character name column, and benchmarks below use 48.
                    sb.AppendLine("  " + (s.Name + ":").PadRight(40) + s.Format(s.Value) + " / " + s.Format(s.Min) + " / " + s.Format(s.Max));
                }
            }
            if (bench != null && bench.Count > 0) {
                sb.AppendLine(); sb.AppendLine(new string('=', 78)); sb.AppendLine("BENCHMARKS"); sb.AppendLine(new string('=', 78));
                foreach (var b in bench)
                    sb.AppendLine("  " + (b.Test + ":").PadRight(48) + b.Value.ToString(b.Value >= 100 ? "N0" : "0.00") + " " + b.Unit + (string.IsNullOrEmpty(b.Extra) ? "" : "  (" + b.Extra + ")"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turns null into an empty string, so callers can pass optional fields without checking
        /// them.
        /// </summary>
        private static string E(string s) { return WebUtility.HtmlEncode(s ?? ""); }
    }
}
