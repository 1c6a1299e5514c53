/*
 * Checks Settings.Load and Save against einstellungen.json in DataDir, along with the ParseColor
 * and CleanToken helpers. Load must return defaults when the file is missing, broken or empty, and
 * every changed value must survive a round trip. The constructor gives each test a fresh
 * environment, so no file exists until a test writes one.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace Bulby
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            TestEnv.Fresh();
        }

        [Fact]
        public void MissingFileGivesDefaultsAndFirstStart()
        {
            bool firstStart;
            // With no file yet, defaults are returned and firstStart is true.
            Settings s = Settings.Load(out firstStart);
            Assert.True(firstStart);
            Assert.True(s.UsesClaude);
            Assert.Equal("sonnet", s.ClaudeModel);
            Assert.Equal(320, s.OverlayWidth);
            Assert.Equal(45, s.OverlayOpacity);
            Assert.Equal("", s.OpenModel);
        }

        [Fact]
        public void SaveThenLoadKeepsEveryValue()
        {
            Settings s = new Settings();
            s.Engine = "opencode";
            s.OpenModel = "local/tutor";
            s.Depth = 2;
            s.OverlayFontSize = 12.5f;
            s.OverlayPlaced = true;
            // A negative left position is kept as it is.
            s.OverlayLeft = -40;
            s.Save();
            bool firstStart;
            Settings loaded = Settings.Load(out firstStart);
            Assert.False(firstStart);
            Assert.False(loaded.UsesClaude);
            Assert.Equal("local/tutor", loaded.OpenModel);
            Assert.Equal(2, loaded.Depth);
            Assert.Equal(12.5f, loaded.OverlayFontSize);
            Assert.True(loaded.OverlayPlaced);
            Assert.Equal(-40, loaded.OverlayLeft);
        }

        [Fact]
        public void BrokenFileGivesDefaults()
        {
            Directory.CreateDirectory(Settings.DataDir);
            // Unreadable JSON still counts as an existing file, so defaults come back without
            // firstStart.
            File.WriteAllText(Path.Combine(Settings.DataDir, "einstellungen.json"), "{ kaputt");
            bool firstStart;
            Assert.Equal(320, Settings.Load(out firstStart).OverlayWidth);
            Assert.False(firstStart);
            // An empty file, as an interrupted save leaves it.
            File.WriteAllText(Path.Combine(Settings.DataDir, "einstellungen.json"), "");
            Assert.Equal(320, Settings.Load(out firstStart).OverlayWidth);
        }

        [Fact]
        public void ParseColorReadsHexAndNamesElseFallback()
        {
            // Hex 12, 34, 56 are 18, 52, 86 in decimal, with alpha 255.
            Assert.Equal(Color.FromArgb(255, 18, 52, 86).ToArgb(), Settings.ParseColor("#123456", Color.White).ToArgb());
            // Names are trimmed before lookup.
            Assert.Equal(Color.Red.ToArgb(), Settings.ParseColor(" Red ", Color.White).ToArgb());
            Assert.Equal(Color.White, Settings.ParseColor("", Color.White));
            // Too-short hex, like empty text and unknown names, gives the fallback.
            Assert.Equal(Color.White, Settings.ParseColor("#12", Color.White));
            Assert.Equal(Color.White, Settings.ParseColor("keine Farbe", Color.White));
        }

        [Fact]
        public void CleanTokenKeepsOnlyModelIdCharacters()
        {
            // Surrounding spaces and quotes are removed.
            Assert.Equal("local/tutor", Settings.CleanToken(" \"local/tutor\" "));
            Assert.Equal("ollama/llama3:8b", Settings.CleanToken("ollama/llama3:8b"));
            // Inner spaces are removed too, while letters and the colon stay; null gives empty
            // text.
            Assert.Equal("Availablemodels:", Settings.CleanToken("Available models:"));
            Assert.Equal("", Settings.CleanToken(null));
        }
    }
}
