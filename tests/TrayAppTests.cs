using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Bulby
{
    public class TrayAppTests
    {
        public TrayAppTests()
        {
            TestEnv.Fresh();
        }

        [Fact]
        public void StartsWithTrayIconAndOverlayAndBeendenEndsIt()
        {
            bool firstStart;
            Settings settings = Settings.Load(out firstStart);
            TrayApp app = new TrayApp(settings);
            bool ended = false;
            app.ThreadExit += delegate { ended = true; };
            NotifyIcon tray = (NotifyIcon)TestEnv.Get(app, "tray");
            OverlayForm overlay = (OverlayForm)TestEnv.Get(app, "overlay");
            Assert.True(tray.Visible);
            Assert.Equal(new[] { "Neuerungen", "Beenden" }, tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.True(overlay.Visible);
            Assert.Equal(OverlayForm.DefaultLocation(320), overlay.Location);
            tray.ContextMenuStrip.Items[1].PerformClick();
            Assert.True(ended);
            Assert.True(overlay.IsDisposed);
        }

        [Fact]
        public void LogAppendsTimeStampedLines()
        {
            Log.Write("erste Zeile");
            Log.Write("zweite Zeile");
            string[] lines = File.ReadAllLines(Path.Combine(Settings.DataDir, "protokoll.txt"));
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  zweite Zeile$", lines[1]);
        }
    }
}
