/*
 * Drives StartDialog through its painted buttons and its keys. Each Redraw fills a private list of
 * rectangles tagged with button ids, and Press clicks the centre of the matching rectangle. The
 * tests check that yes starts the tour and no shows the changelog. They also check that skip
 * appears only after the first start, and that Escape, the last tour step and skip each dispose
 * the dialog.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Bulby
{
    public class StartDialogTests
    {
        public StartDialogTests()
        {
            TestEnv.Fresh();
        }

        private static StartDialog Open(bool firstStart, bool openChangelog)
        {
            // Uses default settings; the flags come from the test, and the third argument is
            // always the opposite of firstStart.
            StartDialog dialog = new StartDialog(new Settings(), firstStart, !firstStart, openChangelog);
            dialog.Show();
            TestEnv.Pump(() => false, 100);
            return dialog;
        }

        private static List<string> Buttons(StartDialog dialog)
        {
            // Redraw refreshes the buttons list before it is read.
            dialog.Redraw();
            return ((List<KeyValuePair<RectangleF, string>>)TestEnv.Get(dialog, "buttons")).Select(b => b.Value).ToList();
        }

        private static void Press(StartDialog dialog, string id)
        {
            dialog.Redraw();
            RectangleF r = ((List<KeyValuePair<RectangleF, string>>)TestEnv.Get(dialog, "buttons")).First(b => b.Value == id).Key;
            // Clicks at the rectangle's centre, truncated to whole pixels.
            TestEnv.Click(dialog, new Point((int)(r.X + r.Width / 2), (int)(r.Y + r.Height / 2)));
        }

        [Fact]
        public void YesRunsTheTourAndTheLastStepCloses()
        {
            StartDialog dialog = Open(true, false);
            Press(dialog, "yes");
            Assert.Equal("Tutorial", TestEnv.Get(dialog, "page").ToString());
            Assert.Contains("close", Buttons(dialog));
            // Right five times moves from step 0 to step 5; then Left and back each go one step
            // down, to 3.
            for (int i = 0; i < 5; i++) TestEnv.Key(dialog, Keys.Right);
            Assert.Equal(5, TestEnv.Get(dialog, "step"));
            TestEnv.Key(dialog, Keys.Left);
            Press(dialog, "back");
            Assert.Equal(3, TestEnv.Get(dialog, "step"));
            Press(dialog, "next");
            // Two nexts reach step 5 again, where the dialog stays open until Return closes it.
            Press(dialog, "next");
            Assert.False(dialog.IsDisposed);
            TestEnv.Key(dialog, Keys.Return);
            Assert.True(dialog.IsDisposed);
        }

        [Fact]
        public void NoShowsTheChangelogWithTourAndClose()
        {
            StartDialog dialog = Open(false, false);
            Press(dialog, "no");
            // The changelog page offers only tour and close, in that order.
            Assert.Equal(new[] { "tour", "close" }, Buttons(dialog));
            Press(dialog, "tour");
            Assert.Equal("Tutorial", TestEnv.Get(dialog, "page").ToString());
            // A tour started from the changelog begins at step 0.
            Assert.Equal(0, TestEnv.Get(dialog, "step"));
            dialog.Close();
        }

        [Fact]
        public void SkipLinkOnlyWhenNotTheFirstStart()
        {
            StartDialog first = Open(true, false);
            Assert.DoesNotContain("skip", Buttons(first));
            first.Close();
            StartDialog later = Open(false, false);
            // Skip closes the dialog at once.
            Press(later, "skip");
            Assert.True(later.IsDisposed);
        }

        [Fact]
        public void EscapeClosesFromEveryPage()
        {
            // With openChangelog true, the dialog opens on the Changelog page.
            StartDialog changelog = Open(false, true);
            Assert.Equal("Changelog", TestEnv.Get(changelog, "page").ToString());
            TestEnv.Key(changelog, Keys.Escape);
            Assert.True(changelog.IsDisposed);
            StartDialog tour = Open(true, false);
            // Return moves past the first page, and Escape closes from the page it reaches.
            TestEnv.Key(tour, Keys.Return);
            TestEnv.Key(tour, Keys.Escape);
            Assert.True(tour.IsDisposed);
        }
    }
}
