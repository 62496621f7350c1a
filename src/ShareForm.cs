/*
 * Builds an editable share message and hands it to a mail program, a web compose or share page, or
 * the clipboard. The constructor stacks three docked regions: a recipient, subject and message
 * grid, a wrapping panel of send buttons, and a bottom bar holding a status label. Every handler
 * reads the text boxes when it is clicked, so the user's edits are what gets sent. Each click runs
 * inside Btn, which turns any exception into a status message. Open, CopyThenOpen, Copy and Email
 * each report their own outcome in that same label.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace MelriVan
{
    // "Share MelriVan": a ready-made message with the MelriVan download link, and buttons that hand it to
    // the usual ways to send it - email, Gmail, Outlook.com/365, Facebook, Messenger, WhatsApp,
    // text message (via Google Messages / Phone Link), Teams, plus copy-to-clipboard options.
    public class ShareForm : Form
    {
        /// <summary>
        /// The page link goes into the default message and into every share link that takes only a
        /// URL; the download link appears only in the default message.
        /// </summary>
        public const string PageUrl = "https://github.com/Belvelor/melrivan";
        public const string DownloadUrl = "https://github.com/Belvelor/melrivan/raw/main/MelriVan.exe";

        /// <summary>
        /// These are assigned in the constructor and read by the button lambdas at click time, not
        /// when the lambdas are created.
        /// </summary>
        private readonly TextBox to, subject, body;
        private readonly Label status;
        private readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 300 };

        public ShareForm()
        {
            Text = "Share MelriVan";
            Icon = Program.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", Settings.Current.FontSize);
            ClientSize = new Size(Dpi.S(640), Dpi.S(480));
            tip.Active = Settings.Current.ShowTooltips;

            var header = new Label
            {
                Dock = DockStyle.Top, Height = Dpi.S(60),
                Padding = new Padding(Dpi.S(16), Dpi.S(12), Dpi.S(16), 0),
                Text = "Tell someone about MelriVan\r\nEdit the message if you like, then pick how to send it.",
                Tag = "header",
                Font = new Font("Segoe UI", Settings.Current.FontSize + 1)
            };

            // --- recipient / subject / message ---
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = Dpi.S(250), ColumnCount = 2,
                Padding = new Padding(Dpi.S(14), Dpi.S(10), Dpi.S(14), 0)
            };
            // The label column is a fixed width, and the input column takes whatever width is
            // left.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.S(80)));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            to = new TextBox { Dock = DockStyle.Fill };
            subject = new TextBox { Dock = DockStyle.Fill, Text = "Check out MelriVan - free system information tool for Windows" };
            body = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical,
                Height = Dpi.S(170), Text = DefaultMessage()
            };
            // Each AddRow call adds two controls to a two-column table, so every call fills
            // exactly one row: To, Subject, then Message.
            AddRow(grid, "To:", to, "Email address(es) to send to - separate several with semicolons. Optional: you can also fill this in your email program.\nOnly used for email; other apps let you pick the person there.");
            AddRow(grid, "Subject:", subject, "Subject line for email. Other apps don't use a subject.");
            AddRow(grid, "Message:", body, "The message that will be sent. Change it however you like - the download link is included at the end.\nThis same text is used for every option below.");
            // Row styles match rows by position: the To and Subject rows get fixed heights, and
            // the third row (the message) stretches to fill the rest.
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(32)));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(32)));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // --- how it's handed on ---
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(Dpi.S(14), Dpi.S(6), Dpi.S(14), 0),
                WrapContents = true
            };
            Btn(buttons, "Email", "Open your email program (Outlook, Mail, Thunderbird...) with a new message already filled in. Just press Send.\nUses whatever email program Windows has set as the default.", Email);
            // Each field goes through E, so ampersands, equals signs and line breaks in the user's
            // text can't break the query string.
            Btn(buttons, "Gmail", "Open a new Gmail message in your web browser, already filled in. You need to be signed in to Gmail.", () =>
                Open("https://mail.google.com/mail/?view=cm&fs=1&to=" + E(to.Text) + "&su=" + E(subject.Text) + "&body=" + E(body.Text)));
            Btn(buttons, "Outlook.com / Microsoft 365", "Open a new message in Outlook on the web (Outlook.com or work Microsoft 365 mail), already filled in.", () =>
                Open("https://outlook.office.com/mail/deeplink/compose?to=" + E(to.Text) + "&subject=" + E(subject.Text) + "&body=" + E(body.Text)));
            Btn(buttons, "Facebook Messenger", "Copies the message, then opens Messenger in your browser.\nPick the person, click in the message box and press Ctrl+V to paste, then send.\n(Facebook doesn't allow other programs to fill in a Messenger message directly.)",
                () => CopyThenOpen("https://www.messenger.com/new", "Messenger"));
            // Only the page link is passed here; the edited message is not sent to this page.
            Btn(buttons, "Facebook post", "Share the MelriVan link on your Facebook timeline or in a group. Facebook opens with the link attached - add your own words.", () =>
                Open("https://www.facebook.com/sharer/sharer.php?u=" + E(PageUrl)));
            Btn(buttons, "WhatsApp", "Open WhatsApp (the app if installed, otherwise WhatsApp Web) with the message filled in - just pick who to send it to.", () =>
                Open("https://wa.me/?text=" + E(body.Text)));
            Btn(buttons, "Text message", "Copies the message, then opens Google Messages for web (for Android phones).\nPick the person, paste with Ctrl+V and send. On a Windows PC linked to your phone you can also use Phone Link.",
                () => CopyThenOpen("https://messages.google.com/web/conversations/new", "Google Messages"));
            // Teams, X and Telegram receive FirstLine's fixed sentence plus the page link, so
            // edits in the message box never reach them.
            Btn(buttons, "Microsoft Teams", "Share the MelriVan link in a Teams chat or channel. Teams opens and asks who to send it to.", () =>
                Open("https://teams.microsoft.com/share?href=" + E(PageUrl) + "&msgText=" + E(FirstLine())));
            Btn(buttons, "LinkedIn", "Share the MelriVan link in a LinkedIn post or message.", () =>
                Open("https://www.linkedin.com/sharing/share-offsite/?url=" + E(PageUrl)));
            Btn(buttons, "X (Twitter)", "Post about MelriVan on X (formerly Twitter) with the link included.", () =>
                Open("https://x.com/intent/post?text=" + E(FirstLine()) + "&url=" + E(PageUrl)));
            Btn(buttons, "Telegram", "Share the message with someone on Telegram.", () =>
                Open("https://t.me/share/url?url=" + E(PageUrl) + "&text=" + E(FirstLine())));
            Btn(buttons, "Copy message", "Copy the whole message to the clipboard, to paste anywhere - Slack, Discord, a ticket, a document.", () =>
            {
                // The status changes only when the copy succeeds; on failure Copy has already
                // written its own message.
                if (Copy(body.Text)) status.Text = "Message copied - paste it anywhere with Ctrl+V.";
            });
            Btn(buttons, "Copy link", "Copy just the MelriVan web page link:\n" + PageUrl, () =>
            {
                if (Copy(PageUrl)) status.Text = "Link copied: " + PageUrl;
            });

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = Dpi.S(46), Padding = new Padding(Dpi.S(14), Dpi.S(8), Dpi.S(14), Dpi.S(8)), Tag = "panel" };
            // AutoEllipsis cuts off long texts, such as exception messages from Btn, instead of
            // wrapping them in the short bar.
            status = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true };
            // DialogResult closes the form when it is shown modally, and making it the
            // CancelButton lets Esc do the same.
            var close = new Button { Text = "Close", Dock = DockStyle.Right, Width = Dpi.S(90), DialogResult = DialogResult.OK };
            var reset = new Button { Text = "Reset message", Dock = DockStyle.Right, AutoSize = true };
            tip.SetToolTip(reset, "Put the original message back.");
            // Only the body is restored; whatever is in To and Subject stays as the user typed it.
            reset.Click += (s, e) => body.Text = DefaultMessage();
            // WinForms docks the last-added control first, so Close sits at the far right, Reset
            // just left of it, and the status label fills the remaining space.
            bottom.Controls.Add(status);
            bottom.Controls.Add(reset);
            bottom.Controls.Add(close);
            CancelButton = close;

            // By the same reverse order, the bottom bar docks first, then the header at the top,
            // then the grid below it, and the buttons fill what remains.
            Controls.Add(buttons);        // fills the middle
            Controls.Add(grid);
            Controls.Add(header);
            Controls.Add(bottom);
            Theme.Apply(this);
        }

        /// <summary>
        /// Lines are separated with CRLF because a multiline TextBox needs CRLF to show line
        /// breaks; E turns them back into LF for URLs.
        /// </summary>
        private static string DefaultMessage()
        {
            return
                "Hi,\r\n\r\n" +
                "I've been using MelriVan, a free system information tool for Windows. It shows everything about a PC - processor, memory, drives and their health, network, security software, problems from the event logs - all explained in plain English, plus live sensors and speed tests.\r\n\r\n" +
                "No installation needed - just download and run:\r\n" +
                PageUrl + "\r\n\r\n" +
                "Direct download: " + DownloadUrl;
        }

        /// <summary>
        /// This returns the same sentence every time and ignores the message box.
        /// </summary>
        private string FirstLine() { return "MelriVan - a free system information tool for Windows. Everything about your PC, explained in plain English."; }

        /// <summary>
        /// The tip goes on both the label and its input, so hovering either one shows it.
        /// </summary>
        private void AddRow(TableLayoutPanel g, string label, Control c, string tipText)
        {
            var l = new Label { Text = label, AutoSize = true, Margin = new Padding(0, Dpi.S(6), 0, 0) };
            g.Controls.Add(l);
            g.Controls.Add(c);
            tip.SetToolTip(l, tipText);
            tip.SetToolTip(c, tipText);
        }

        private void Btn(FlowLayoutPanel p, string text, string tipText, Action click)
        {
            var b = new Button
            {
                Text = text, AutoSize = true,
                Margin = new Padding(Dpi.S(3)), Padding = new Padding(Dpi.S(6), Dpi.S(2), Dpi.S(6), Dpi.S(2))
            };
            b.Click += (s, e) =>
            {
                // Failures such as Process.Start finding nothing to open a link end up in the
                // status label instead of crashing the dialog.
                try { click(); }
                catch (Exception ex) { status.Text = "Couldn't open that: " + ex.Message; }
            };
            tip.SetToolTip(b, tipText);
            p.Controls.Add(b);
        }

        /// <summary>
        /// Null becomes empty, and CRLF becomes LF first, so a line break encodes once: "a\r\nb"
        /// becomes "a%0Ab" rather than "a%0D%0Ab". Spaces become %20.
        /// </summary>
        private static string E(string s) { return Uri.EscapeDataString((s ?? string.Empty).Replace("\r\n", "\n")); }
        /// <summary>
        /// UseShellExecute lets Windows pass the URL to its registered browser or app handler; if
        /// Start throws, the status line below is skipped and Btn reports the error.
        /// </summary>
        private void Open(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); status.Text = "Opened in your browser / app."; }

        /// Copies the message and opens a service that doesn't allow prefilling - explain the paste step.
        private void CopyThenOpen(string url, string app)
        {
            // Nothing opens if the copy fails, because the paste instructions would be useless;
            // Copy has already set the status.
            if (!Copy(body.Text)) return;
            Open(url);
            // This replaces the generic status that Open just set.
            status.Text = "Message copied. In " + app + ", choose the person, click in the message box and press Ctrl+V.";
        }

        /// <summary>
        /// Returns whether the copy worked. Any exception is caught, including an empty message
        /// (Clipboard.SetText rejects empty or null text) and a clipboard held by another process.
        /// </summary>
        private bool Copy(string s)
        {
            try { Clipboard.SetText(s); return true; }
            catch { status.Text = "Couldn't use the clipboard - try again."; return false; }
        }

        /// <summary>
        /// The To text is trimmed and escaped with EscapeUriString, which leaves ';' and '@' as
        /// they are, so semicolon-separated addresses stay separate; subject and body use E.
        /// </summary>
        private void Email()
        {
            // mailto: gives subject and body; the address (if any) lands in To.
            var uri = "mailto:" + Uri.EscapeUriString((to.Text ?? string.Empty).Trim()) + "?subject=" + E(subject.Text) + "&body=" + E(body.Text);
            try
            {
                // Any exception from Start, whatever its cause, goes to the fallback below.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                status.Text = "Your email program should now show the message - press Send.";
            }
            catch
            {
                // Fallback: put the body on the clipboard so the user can still paste it
                // somewhere; the message says whether that worked.
                bool copied = Copy(body.Text);
                // The box is owned by this form, so it stays in front of the dialog until the user
                // dismisses it.
                MessageBox.Show(this,
                    "Windows doesn't have a default email program set up, so nothing opened.\r\n\r\n" +
                    (copied ? "The message has been copied - paste it into any email (or use the Gmail / Outlook.com buttons)."
                            : "The message couldn't be copied either - use the Gmail / Outlook.com buttons, or try again."),
                    "Share MelriVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
