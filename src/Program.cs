using System;
using System.Windows.Forms;

namespace MimeRex
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(uint processId);

        [STAThread]
        static void Main(string[] args)
        {
            // "--report" writes a static HTML file; "--text" a plain-text dump.
            if (args.Length > 0 && (args[0] == "--report" || args[0] == "-r" || args[0] == "--text" || args[0] == "-t"))
            {
                // Only -r and --report choose HTML; -t and --text choose text. A second argument,
                // if present, is the output path.
                Environment.ExitCode = WriteFile(args[0] == "--report" || args[0] == "-r",
                    args.Length > 1 ? args[1] : null);
                // Returns without starting the message loop, so command-line runs never show a
                // window.
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>The only time the tool writes to disk - and only when asked to.</summary>
        static int WriteFile(bool html, string path)
        {
            // The console is detached in a WinExe process - attach to the parent's so a
            // script or CI step can still read the path back. Harmless when there is none.
            try { AttachConsole(0xFFFFFFFF); } catch { }
            try
            {
                // The file name is built after the read so it can carry the machine stem and the
                // capture time, for example mimerex_STEM_20240131_0915.html.
                var d = HardwareReader.Read();
                path = path ?? System.IO.Path.Combine(Environment.CurrentDirectory,
                    "mimerex_" + d.FileStem + "_" + d.Taken.ToString("yyyyMMdd_HHmm") + (html ? ".html" : ".txt"));

                if (html)
                {
                    ReportBuilder.MainFormVersion = MainForm.VersionText;
                    ReportBuilder.AppCopyright = "(C) VENDOR.EXAMPLE";
                    // HTML is written without a byte order mark; the page declares utf-8 in its
                    // meta tag.
                    System.IO.File.WriteAllText(path, ReportBuilder.Build(d), new System.Text.UTF8Encoding(false));
                }
                else
                {
                    // The text dump is written with a byte order mark so editors detect UTF-8
                    // without a charset hint.
                    System.IO.File.WriteAllText(path, MainForm.TextDump(d), new System.Text.UTF8Encoding(true));
                }
                Console.WriteLine("Written: " + path);
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure, from the hardware read or the file write, gives exit code 1 and a
                // message on stderr.
                Console.Error.WriteLine("Failed: " + ex.Message);
                return 1;
            }
        }
    }
}
