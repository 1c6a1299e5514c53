using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bulby
{
    // Shared by the tests: a data folder of their own, message pumping, and reaching into the
    // windows the way a click or key does.
    internal static class TestEnv
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        static TestEnv()
        {
            // Under Mono, Settings.DataDir lies below XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "bulby-tests-" + Guid.NewGuid().ToString("N")));
        }

        // Starts every test with an empty data folder.
        public static void Fresh()
        {
            if (Directory.Exists(Settings.DataDir)) Directory.Delete(Settings.DataDir, true);
        }

        public static bool Pump(Func<bool> done, int timeoutMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        public static object Get(object target, string name)
        {
            return target.GetType().GetField(name, Any).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, Any | BindingFlags.DeclaredOnly);
                if (method != null) return method.Invoke(target, args);
            }
            throw new MissingMethodException(name);
        }

        public static void Click(Control control, Point p)
        {
            Call(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
            Call(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        }

        public static void Key(Control control, Keys key)
        {
            Call(control, "OnKeyDown", new KeyEventArgs(key));
        }

        // A fake tool: a shell script with this body.
        public static string Tool(string body)
        {
            string path = Path.Combine(Path.GetTempPath(), "bulby-tool-" + Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(path, "#!/bin/sh\n" + body);
            System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        // A fake tool that prints the text and exits with the code.
        public static string Script(string text, int exitCode)
        {
            return Tool("cat <<'END'\n" + text + "\nEND\nexit " + exitCode + "\n");
        }
    }
}
