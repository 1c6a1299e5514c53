using System;
using System.IO;
using System.Text;

namespace Bulby
{
    // Protokoll im Datenordner; ein Fehler beim Schreiben wird verschluckt.
    internal static class Log
    {
        private static readonly object Gate = new object();

        public static void Write(string message)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Settings.DataDir);
                    File.AppendAllText(Path.Combine(Settings.DataDir, "protokoll.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch (Exception) { }
        }
    }
}
