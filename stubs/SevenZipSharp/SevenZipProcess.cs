// Stand-in for SevenZipSharp (the managed wrapper over the Windows-only 7z.dll), which no
// registry here serves: this runs the 7zz command from Debian's 7zip package.
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SevenZip
{
    internal static class SevenZipProcess
    {
        private static readonly Regex PercentRegex = new Regex(@"^(\d+)%");

        /// <summary>
        /// Runs 7zz in the current folder. Each piece of its output, as the backspaces and line
        /// breaks of its progress display cut it, goes to onOutput with the last percentage seen.
        /// A failure throws with 7zz's own message.
        /// </summary>
        public static void Run(string arguments, Action<string, int> onOutput)
        {
            ProcessStartInfo psi = new ProcessStartInfo("7zz", arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            psi.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            using (Process p = Process.Start(psi))
            {
                Task<string> errors = p.StandardError.ReadToEndAsync();
                StringBuilder piece = new StringBuilder();
                int percent = 0;
                int c;
                while ((c = p.StandardOutput.Read()) >= 0)
                {
                    if (c != '\b' && c != '\r' && c != '\n')
                    {
                        piece.Append((char)c);
                        continue;
                    }
                    string text = piece.ToString().Trim();
                    piece.Clear();
                    Match m = PercentRegex.Match(text);
                    if (m.Success)
                    {
                        percent = int.Parse(m.Groups[1].Value);
                    }
                    if (text.Length > 0)
                    {
                        onOutput(text, percent);
                    }
                }
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new Exception("7zz: " + errors.Result.Trim());
                }
            }
        }

        public static string Quote(string path)
        {
            // The updater's paths use '\', which 7zz on Linux does not take as a separator.
            return "\"" + path.Replace('\\', '/') + "\"";
        }
    }
}
