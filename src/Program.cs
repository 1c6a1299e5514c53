using System;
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
            bool firstStart;
            Settings settings = Settings.Load(out firstStart);
            // Written at once, so the next start is no longer the first one.
            if (firstStart) settings.Save();
            TrayApp app = new TrayApp(settings);
            SplashForm.ShowBriefly();
            new StartDialog(settings, firstStart, !firstStart, false).Show();
            Application.Run(app);
        }
    }
}
