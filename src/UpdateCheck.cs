using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MimeRex
{
    /// <summary>
    /// Asks the vendor's site, once the window is shown, for the newest version and says so on the
    /// footer's version label when it is newer than this one. No answer, a malformed one or any
    /// failure leaves the label as it is.
    /// </summary>
    static class UpdateCheck
    {
        const string DefaultUrl = "https://www.soltavex.example/mimerex/version.txt";

        public static void Attach(Form form, Label versionLabel)
        {
            string url = ConfigurationManager.AppSettings["UpdateUrl"] ?? DefaultUrl;
            form.Shown += delegate
            {
                Task.Run(() => NewerVersion(url, MainForm.VersionText)).ContinueWith(t =>
                {
                    if (t.Result == null || form.IsDisposed) return;
                    try { form.BeginInvoke(new Action(() => Announce(versionLabel, t.Result, url))); }
                    catch (InvalidOperationException) { }     // the window closed meanwhile
                });
            };
        }

        static void Announce(Label label, string newer, string url)
        {
            label.Text = MainForm.VersionText + " · " + newer + " available";
            label.AutoSize = true;
            label.ForeColor = Palette.Series;
            label.Cursor = Cursors.Hand;
            // The download page is the folder that holds the version file.
            string page = new Uri(new Uri(url), "./").ToString();
            label.Click += delegate
            {
                try { Process.Start(new ProcessStartInfo(page) { UseShellExecute = true }); } catch { }
            };
        }

        /// <summary>The version the address offers, as "v.1.2.0", when it is newer than <paramref name="running"/>; otherwise null.</summary>
        internal static string NewerVersion(string url, string running)
        {
            try
            {
                var request = WebRequest.Create(url);
                request.Timeout = 5000;
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    Version offered = Parse(reader.ReadLine()), current = Parse(running);
                    return offered != null && current != null && offered > current
                        ? "v." + offered.Major + "." + offered.Minor + "." + offered.Build
                        : null;
                }
            }
            catch { return null; }
        }

        /// <summary>"1.2.0", "v1.2" or "v.1.2.0.0" as a four-part version; null when it is none.</summary>
        static Version Parse(string text)
        {
            if (text == null || !Version.TryParse(text.Trim().TrimStart('v', 'V').TrimStart('.'), out var v)) return null;
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }
    }
}
