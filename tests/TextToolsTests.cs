/*
 * Checks TextTools' three string helpers on sample input, and that each turns null into an empty
 * string; the cases show which escape codes are removed, when text is cut and how whitespace is
 * collapsed.
 */
using Xunit;

namespace Bulby
{
    public class TextToolsTests
    {
        [Fact]
        public void StripAnsiRemovesColourAndTitleCodes()
        {
            Assert.Equal("> build · tutor", TextTools.StripAnsi("\u001b[0m\u001b]0;titel\u0007> build · \u001b[1;32mtutor\u001b[0m"));
            Assert.Equal("", TextTools.StripAnsi(null));
        }

        [Fact]
        public void ShortenCutsOnlyLongText()
        {
            Assert.Equal("kurz", TextTools.Shorten("  kurz ", 10));
            // "abcdef" has six characters, more than the limit of 3, so it is cut to three and
            // "..." is added, while the trimmed "kurz" (4 ≤ 10) is returned uncut.
            Assert.Equal("abc...", TextTools.Shorten("abcdef", 3));
            Assert.Equal("", TextTools.Shorten(null, 3));
        }

        [Fact]
        public void OneLineJoinsLinesAndSpaces()
        {
            // Line breaks, tabs and runs of spaces become single spaces, and the ends are trimmed.
            Assert.Equal("B, Paris weil", TextTools.OneLine("  B,\r\n Paris\t\tweil \n"));
            Assert.Equal("", TextTools.OneLine(null));
        }
    }
}
