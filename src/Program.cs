using System;
using System.Threading;
using System.Windows.Forms;

namespace Bulby
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A failing call in a window (a Windows call under Mono, say) is logged; the program
            // runs on.
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) { Log.Write("Fehler: " + e.Exception.Message); };
            bool firstStart;
            Settings settings = Settings.Load(out firstStart);
            // Written at once, so the next start is no longer the first one.
            if (firstStart) settings.Save();
            TrayApp app = new TrayApp(settings);
            new StartDialog(settings, firstStart, !firstStart, false).Show();
            SplashForm.ShowBriefly();
            Application.Run(app);
        }
    }
}
