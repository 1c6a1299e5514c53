using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Bulby
{
    // Alle Einstellungen; liegen als JSON im Datenordner.
    internal sealed class Settings
    {
        public string Engine = "claude";
        public string ClaudePath = "";
        public string ClaudeModel = "sonnet";
        public string ClaudeEffort = "";
        public string OpenPath = "";
        public string OpenModel = "";
        public string OpenModels = "";
        public string OpenVariant = "";
        public string Extra = "";
        public string MainHotkey = "Strg+Umschalt+Q";
        public string InputHotkey = "Strg+Umschalt+E";
        public int Depth;
        public int ExplainChars = 150;
        public string OverlayBack = "";
        public string OverlayFore = "";
        public int OverlayOpacity = 45;
        public int OverlayWidth = 320;
        public float OverlayFontSize = 10f;
        // Position of the overlay; OverlayPlaced stays false until it was moved once.
        public bool OverlayPlaced;
        public int OverlayLeft;
        public int OverlayTop;

        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bulby"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(DataDir, "einstellungen.json"); }
        }

        [ScriptIgnore]
        public bool UsesClaude
        {
            get { return Engine != "opencode"; }
        }

        // firstStart is true when there was no settings file yet.
        public static Settings Load(out bool firstStart)
        {
            firstStart = !File.Exists(FilePath);
            if (firstStart) return new Settings();
            try
            {
                // An empty file deserializes to null: defaults then, too.
                return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new Settings();
            }
            catch (Exception ex)
            {
                Log.Write("Einstellungen nicht lesbar, Standardwerte: " + ex.Message);
                return new Settings();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
        }

        public Settings Copy()
        {
            return (Settings)MemberwiseClone();
        }

        // "#RRGGBB" or a colour name; anything else, a see-through colour too, gives the fallback.
        public static Color ParseColor(string text, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            try
            {
                Color color = ColorTranslator.FromHtml(text.Trim());
                return color.A == 255 ? color : fallback;
            }
            catch (Exception) { return fallback; }
        }

        // Keeps only what a model id may contain: letters, digits and - _ . / : @ +
        public static string CleanToken(string text)
        {
            if (text == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c) || "-_./:@+".IndexOf(c) >= 0) sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
