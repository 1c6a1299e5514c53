using System.Text.RegularExpressions;

namespace Bulby
{
    internal static class TextTools
    {
        // Terminal colour and cursor codes (CSI) and window titles (OSC).
        private static readonly Regex Ansi = new Regex(@"\x1B(\[[0-?]*[ -/]*[@-~]|\][^\x07\x1B]*(\x07|\x1B\\)|[@-Z\\-_])");

        public static string StripAnsi(string text)
        {
            return text == null ? "" : Ansi.Replace(text, "");
        }

        public static string Shorten(string text, int max)
        {
            string t = text == null ? "" : text.Trim();
            return t.Length <= max ? t : t.Substring(0, max) + "...";
        }

        public static string OneLine(string text)
        {
            return text == null ? "" : Regex.Replace(text, @"\s+", " ").Trim();
        }
    }
}
