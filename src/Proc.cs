using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Bulby
{
    // Findet und startet die Kommandozeilen-Werkzeuge.
    internal static class Proc
    {
        // The configured path when it exists, else each name on PATH, else each candidate with
        // its %VAR%s expanded; null when none exists.
        public static string Find(string configured, string[] names, string[] candidates)
        {
            if (!string.IsNullOrEmpty(configured) && File.Exists(configured.Trim())) return configured.Trim();
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string name in names)
            {
                foreach (string dir in path.Split(Path.PathSeparator))
                {
                    if (dir.Trim().Length == 0) continue;
                    try
                    {
                        string file = Path.Combine(dir.Trim(), name);
                        if (File.Exists(file)) return file;
                    }
                    catch (ArgumentException) { }
                }
            }
            foreach (string candidate in candidates)
            {
                string file = Environment.ExpandEnvironmentVariables(candidate);
                if (File.Exists(file)) return file;
            }
            return null;
        }

        // One argument as Windows splits a command line: quoted when it is empty or holds white
        // space or quotes; backslashes are doubled only before a quote.
        public static string Quote(string arg)
        {
            if (arg == null) arg = "";
            if (arg.Length > 0 && arg.IndexOfAny(new char[] { ' ', '\t', '\n', '"' }) < 0) return arg;
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { slashes++; continue; }
                if (c == '"') sb.Append('\\', slashes * 2 + 1);
                else sb.Append('\\', slashes);
                slashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', slashes * 2);
            return sb.Append('"').ToString();
        }

        // closeInput closes the child's standard input at once, for tools that read piped input.
        public static ProcessResult Execute(string exe, string arguments, string dir, int timeoutMs, bool closeInput)
        {
            ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
            string ext = Path.GetExtension(exe).ToLowerInvariant();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && (ext == ".cmd" || ext == ".bat"))
            {
                info.FileName = "cmd.exe";
                info.Arguments = "/d /s /c \"" + Quote(exe) + " " + arguments + "\"";
            }
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = closeInput;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
            ProcessResult result = new ProcessResult();
            using (Process process = Process.Start(info))
            {
                if (closeInput) process.StandardInput.Close();
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMs))
                {
                    result.TimedOut = true;
                    try { process.Kill(); }
                    catch (Exception) { }
                }
                // A grandchild may keep the pipes open; the text read so far is enough then.
                Task.WaitAll(new Task[] { output, error }, 5000);
                if (!result.TimedOut) result.ExitCode = process.ExitCode;
                result.Output = output.IsCompleted ? output.Result : "";
                result.Error = error.IsCompleted ? error.Result : "";
            }
            return result;
        }
    }
}
