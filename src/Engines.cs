using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Bulby
{
    /// <summary>
    /// Runs one question through either the claude or the opencode command-line tool and turns its
    /// raw output into an Answer. Every run works in the same "arbeit" folder under the data
    /// directory.
    /// </summary>
    internal static class Engines
    {
        private const int RunTimeoutMs = 180000;
        private const int ListTimeoutMs = 60000;
        private const string StartMark = "<<<";
        private const string EndMark = ">>>";
        private const string Separator = "|||";

        public const string ClaudeMissing = "Claude Code wurde nicht gefunden. In PowerShell installieren:  irm https://claude.ai/install.ps1 | iex  und danach einmal claude starten und anmelden. Oder den Pfad zu claude.exe eintragen.";
        public const string OpenCodeMissing = "OpenCode wurde nicht gefunden. In PowerShell installieren:  npm install -g opencode-ai  oder den Pfad zu opencode.exe eintragen.";

        private static string WorkDir
        {
            get { return Path.Combine(Settings.DataDir, "arbeit"); }
        }

        public static string FindClaude(Settings s)
        {
            return Proc.Find(s.ClaudePath, new string[] { "claude.exe", "claude.cmd" }, new string[] {
                "%USERPROFILE%\\.local\\bin\\claude.exe",
                "%LOCALAPPDATA%\\Microsoft\\WinGet\\Links\\claude.exe",
                "%APPDATA%\\npm\\claude.cmd"
            });
        }

        public static string FindOpenCode(Settings s)
        {
            return Proc.Find(s.OpenPath, new string[] { "opencode.exe", "opencode.cmd" }, new string[] {
                "%USERPROFILE%\\.opencode\\bin\\opencode.exe",
                "%USERPROFILE%\\scoop\\shims\\opencode.exe",
                "%USERPROFILE%\\scoop\\apps\\opencode\\current\\opencode.exe",
                "%LOCALAPPDATA%\\Programs\\opencode\\opencode.exe",
                "%ProgramData%\\chocolatey\\bin\\opencode.exe",
                "%APPDATA%\\npm\\opencode.cmd"
            });
        }

        public static bool LooksLikeLimit(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            string m = message.ToLowerInvariant();
            return m.Contains("limit") || m.Contains("quota") || m.Contains("kontingent")
                || m.Contains("credit") || m.Contains("429") || m.Contains("billing");
        }

        public static bool ContainsUrl(string text)
        {
            return !string.IsNullOrEmpty(text)
                && Regex.IsMatch(text, @"(https?://|www\.)\S+", RegexOptions.IgnoreCase);
        }

        public static Answer Solve(Settings s, byte[] image, string extension, string question, int depth, int explainChars)
        {
            string work = WorkDir;
            Directory.CreateDirectory(work);
            // A typed question takes precedence: an image counts only when question is null, so
            // passing both sends just the text.
            bool hasImage = image != null && question == null;
            // URL detection applies only to typed text. It switches the rules and the allowed
            // tools to include WebFetch.
            bool web = !hasImage && ContainsUrl(question);
            // The file name is fixed, so each run overwrites the previous screenshot. The finally
            // block below removes it again.
            string imagePath = hasImage ? Path.Combine(work, "screenshot" + extension) : null;
            string rulesPath = Path.Combine(work, "regeln.txt");
            try
            {
                if (hasImage) File.WriteAllBytes(imagePath, image);
                string raw;
                if (s.UsesClaude)
                {
                    // The claude path gets the image path written into the rules and reads the
                    // file itself with the Read tool. The encoding is UTF-8 without a BOM, so the
                    // file starts directly with rule text.
                    File.WriteAllText(rulesPath, BuildRules(s, depth, explainChars, hasImage, imagePath, question, web), new UTF8Encoding(false));
                    string prompt = hasImage ? "Lies jetzt den Screenshot und antworte genau nach deinen Regeln." : "Beantworte jetzt die Eingabe aus deinen Regeln und halte dich genau an das Format.";
                    raw = RunClaude(s, work, rulesPath, prompt, web);
                }
                else
                {
                    // This is checked before any file is written, so a missing model fails without
                    // touching the work folder.
                    if (s.OpenModel.Length == 0) throw new Exception("Für OpenCode ist noch kein Modell gewählt. Rechtsklick auf das Symbol > Einstellungen.");
                    // The opencode path passes null for the image path because the screenshot is
                    // attached with -f instead of being read by a tool.
                    File.WriteAllText(rulesPath, BuildRules(s, depth, explainChars, hasImage, null, question, web), new UTF8Encoding(false));
                    string args = "run " + Proc.Quote(hasImage ? "Folge genau den Regeln in der angehaengten Datei regeln.txt und loese die Aufgabe im angehaengten Screenshot." : "Folge genau den Regeln in der angehaengten Datei regeln.txt und beantworte die Eingabe darin.") + OpenModelArguments(s) + " -f " + Proc.Quote(rulesPath);
                    if (hasImage) args = args + " -f " + Proc.Quote(imagePath);
                    raw = RunOpenCode(s, work, args);
                }
                return ParseAnswer(raw);
            }
            finally
            {
                // Failures while deleting are swallowed so they cannot replace the answer or the
                // exception already in flight.
                try { if (imagePath != null && File.Exists(imagePath)) File.Delete(imagePath); }
                catch (Exception) { }
            }
        }

        public static string Ping(Settings s)
        {
            string work = WorkDir;
            Directory.CreateDirectory(work);
            string raw;
            if (s.UsesClaude)
            {
                string path = Path.Combine(work, "test.txt");
                File.WriteAllText(path, "Antworte nur mit genau diesem Text: <<<OK>>> Benutze keine Werkzeuge.", new UTF8Encoding(false));
                raw = RunClaude(s, work, path, "Antworte jetzt.", false);
            }
            else
            {
                if (s.OpenModel.Length == 0) throw new Exception("Bitte zuerst ein OpenCode-Modell wählen.");
                raw = RunOpenCode(s, work, "run " + Proc.Quote("Antworte nur mit genau diesem Text: <<<OK>>>") + OpenModelArguments(s));
            }
            // A working setup is expected to return the text between the markers, "OK".
            return ParseAnswer(raw).Short;
        }

        public static List<string> ListOpenModels(Settings s)
        {
            string exe = FindOpenCode(s);
            if (exe == null) throw new Exception(OpenCodeMissing);
            Directory.CreateDirectory(WorkDir);
            ProcessResult result = Proc.Execute(exe, "models", WorkDir, ListTimeoutMs, false);
            if (result.TimedOut) throw new Exception("OpenCode hat die Modellliste nicht rechtzeitig geliefert.");
            List<string> models = new List<string>();
            string text = TextTools.StripAnsi(result.Output);
            // Only lines shaped like "provider/model" are kept: no spaces, a slash that is not the
            // first character, and unchanged by CleanToken. For example, a header such as
            // "Available models:" is dropped. Duplicates keep their first position.
            foreach (string line0 in text.Split('\n'))
            {
                string line = line0.Trim();
                if (line.Length == 0) continue;
                if (line.IndexOf(' ') >= 0) continue;
                if (line.IndexOf('/') <= 0) continue;
                if (Settings.CleanToken(line) != line) continue;
                if (!models.Contains(line)) models.Add(line);
            }
            if (models.Count == 0)
            {
                // When nothing matched, both streams go into the message so the user sees what the
                // tool printed instead.
                string detail = TextTools.Shorten(TextTools.StripAnsi(result.Error + " " + result.Output), 200);
                throw new Exception("OpenCode hat keine Modelle gemeldet. " + detail);
            }
            return models;
        }

        /// <summary>
        /// Explanation budget for depth 2 and above, with a floor of 1200. For example, 150 gives
        /// max(1200, 900) = 1200 and 300 gives 1800.
        /// </summary>
        public static int DetailChars(int explainChars)
        {
            return Math.Max(1200, explainChars * 6);
        }

        private static string BuildRules(Settings s, int depth, int explainChars, bool hasImage, string imagePathForRead, string question, bool web)
        {
            StringBuilder sb = new StringBuilder();
            if (hasImage)
            {
                if (imagePathForRead != null)
                {
                    sb.Append("Lies zuerst mit dem Werkzeug Read diese Bilddatei: ").Append(imagePathForRead).Append("\n");
                    sb.Append("Benutze außer diesem einen Read-Aufruf keine weiteren Werkzeuge und lies keine anderen Dateien.\n");
                    sb.Append("Das Bild ist ein Screenshot. ");
                }
                else
                {
                    sb.Append("Benutze keine Werkzeuge, führe keine Befehle aus und ändere keine Dateien. Antworte nur mit Text.\n");
                    sb.Append("Im angehängten Bild ist ein Screenshot. ");
                }
                sb.Append("Darauf ist im Browser eine Aufgabe oder Quizfrage zu sehen. Löse sie sorgfältig.\n");
            }
            else if (web)
            {
                sb.Append("In der Eingabe steht eine Webadresse. Rufe diese Seite mit dem Werkzeug WebFetch ab und beziehe dich auf ihren Inhalt. ");
                sb.Append("Benutze außer WebFetch keine Werkzeuge, führe keine Befehle aus und ändere keine Dateien.\n");
            }
            else
            {
                sb.Append("Benutze keine Werkzeuge, führe keine Befehle aus und ändere keine Dateien. Antworte nur mit Text.\n");
            }
            if (!hasImage)
            {
                sb.Append("Der Nutzer lernt gerade und hat diese Frage oder Notiz eingetippt (zwischen den Linien):\n");
                sb.Append("-----\n").Append(question).Append("\n-----\n");
                sb.Append("Beantworte sie sorgfältig. Ist es eine Aufgabe, löse sie. Ist es ein Begriff, erkläre ihn.\n");
            }
            // The single-line format with <<< >>> markers and ||| is what ParseAnswer depends on.
            // Depth 0 asks for no separator, so Explain stays unset.
            sb.Append("Halte dich genau an dieses Format:\n");
            if (depth >= 2)
            {
                sb.Append("- Schreibe genau eine Zeile in dieser Form: <<<ERGEBNIS ||| ERKLÄRUNG>>>\n");
                sb.Append("- ERKLÄRUNG: eine ausführliche, gut verständliche Erklärung Schritt für Schritt (Rechenweg, Begründung, ");
                sb.Append("warum die anderen Optionen falsch sind), höchstens ").Append(DetailChars(explainChars)).Append(" Zeichen. ");
                sb.Append("Trenne die Schritte mit Strichpunkten statt mit Zeilenumbrüchen.\n");
            }
            else if (depth == 1)
            {
                sb.Append("- Schreibe genau eine Zeile in dieser Form: <<<ERGEBNIS ||| ERKLÄRUNG>>>\n");
                sb.Append("- ERKLÄRUNG: eine sehr kurze Begründung, höchstens ").Append(explainChars).Append(" Zeichen.\n");
            }
            else
            {
                sb.Append("- Schreibe genau eine Zeile in dieser Form: <<<ERGEBNIS>>>\n");
                sb.Append("- Keine Begründung, nur das Ergebnis.\n");
            }
            sb.Append("- ERGEBNIS: nur die Lösung, so kurz wie möglich.\n");
            sb.Append("- Multiple Choice: Buchstabe oder Nummer UND den Text der richtigen Option nennen. Sind mehrere richtig, alle nennen.\n");
            sb.Append("- Sind mehrere Fragen zu sehen, beantworte sie der Reihe nach im ERGEBNIS, getrennt durch Strichpunkte, zum Beispiel: 1) B, Paris; 2) falsch\n");
            sb.Append("- Lückentext oder Zuordnung: die Lösungen in der richtigen Reihenfolge, mit Komma getrennt.\n");
            sb.Append("- Keine Zeilenumbrüche, kein Markdown, keine Einleitung. Antworte in der Sprache der Aufgabe.\n");
            sb.Append("- Das ERGEBNIS darf nicht wie eine Webadresse aussehen (nicht mit http oder www beginnen).\n");
            sb.Append("- Wenn du dir nicht sicher bist, hänge an das ERGEBNIS (unsicher) an.\n");
            if (hasImage)
            {
                sb.Append("- Ist keine Aufgabe erkennbar: <<<Keine Aufgabe erkannt>>>\n");
                sb.Append("- Kannst du das Bild nicht sehen: <<<Dieses Modell kann keine Bilder lesen>>>");
            }
            else if (web)
            {
                sb.Append("- Kannst du die Seite nicht abrufen: <<<Seite nicht erreichbar>>>");
            }
            if (s.Extra.Trim().Length > 0) sb.Append("\nZusätzlicher Hinweis des Nutzers: ").Append(s.Extra.Trim());
            return sb.ToString();
        }

        /// <summary>
        /// Takes the last "&gt;&gt;&gt;" and the nearest "&lt;&lt;&lt;" before it, so marker
        /// examples echoed earlier in the output are ignored. For example, "x &lt;&lt;&lt;B, Paris
        /// ||| weil ...&gt;&gt;&gt;" gives Short "B, Paris" and Explain "weil ...". Without
        /// markers, the last non-empty line is used. Null input yields an empty Short.
        /// </summary>
        private static Answer ParseAnswer(string text)
        {
            Answer a = new Answer();
            string t = text == null ? "" : text.Trim();
            int end = t.LastIndexOf(EndMark, StringComparison.Ordinal);
            if (end > 0)
            {
                int start = t.LastIndexOf(StartMark, end, StringComparison.Ordinal);
                if (start >= 0) t = t.Substring(start + StartMark.Length, end - (start + StartMark.Length));
            }
            else
            {
                string[] lines = t.Split('\n');
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    if (lines[i].Trim().Length > 0) { t = lines[i]; break; }
                }
            }
            // Only the first separator splits. Any later "|||" stays inside Explain.
            int sep = t.IndexOf(Separator, StringComparison.Ordinal);
            if (sep >= 0)
            {
                a.Short = TextTools.OneLine(t.Substring(0, sep));
                a.Explain = TextTools.OneLine(t.Substring(sep + Separator.Length));
            }
            else
            {
                a.Short = TextTools.OneLine(t);
            }
            return a;
        }

        private static string RunClaude(Settings s, string dir, string rulesPath, string prompt, bool web)
        {
            string exe = FindClaude(s);
            if (exe == null) throw new Exception(ClaudeMissing);
            // The first attempt uses the full option set.
            ProcessResult result = Proc.Execute(exe, ClaudeArguments(s, rulesPath, prompt, true, web), dir, RunTimeoutMs, true);
            // Retries once with only the base options when the call exited non-zero, printed no
            // usable JSON, and wrote to stderr.
            if (!result.TimedOut && result.ExitCode != 0 && ParseClaudeJson(result.Output) == null && result.Error.Trim().Length > 0)
            {
                Log.Write("Claude Code lehnte den Aufruf ab, zweiter Versuch: " + TextTools.Shorten(result.Error, 400));
                result = Proc.Execute(exe, ClaudeArguments(s, rulesPath, prompt, false, web), dir, RunTimeoutMs, true);
            }
            if (result.TimedOut) throw new Exception("Claude Code hat nach 3 Minuten nicht geantwortet. Versuch es noch einmal.");
            string json = result.Output.Trim();
            bool isError = result.ExitCode != 0;
            string message = null;
            string subtype = null;
            IDictionary<string, object> dict = ParseClaudeJson(json);
            if (dict != null)
            {
                message = GetString(dict, "result");
                subtype = GetString(dict, "subtype");
                object isErr;
                // An is_error flag in the JSON marks the run as failed even when the exit code is
                // 0.
                if (dict.TryGetValue("is_error", out isErr) && isErr is bool && (bool)isErr) isError = true;
            }
            else if (json.Length > 0)
            {
                message = json;
            }
            if (!isError && !string.IsNullOrEmpty(message)) return message;
            string detail;
            if (!string.IsNullOrEmpty(message)) detail = message;
            else detail = result.Error.Trim();
            if (detail.Length == 0 && subtype != null) detail = subtype;
            Log.Write("Claude Code meldet (Code " + result.ExitCode + "): " + TextTools.Shorten(detail, 600));
            string low = detail.ToLowerInvariant();
            // The order of these checks matters. The max-turns subtype is checked first, and login
            // wording is checked before "limit", so a login message that mentions a limit is still
            // reported as a login problem.
            if (subtype == "error_max_turns") throw new Exception("Claude hat zu viele Schritte gebraucht. Versuch es noch einmal.");
            if (low.Contains("/login") || low.Contains("not logged in") || low.Contains("authenticat") || low.Contains("oauth") || low.Contains("api key") || low.Contains("unauthorized"))
                throw new Exception("Claude Code ist nicht angemeldet. PowerShell öffnen, claude eingeben und anmelden.");
            if (low.Contains("limit")) throw new Exception("Dein Abo-Kontingent ist gerade aufgebraucht. " + TextTools.Shorten(detail, 150));
            if (detail.Length == 0) throw new Exception("Claude Code hat keine Antwort geliefert. Details stehen im Protokoll.");
            throw new Exception("Claude Code meldet: " + TextTools.Shorten(detail, 180));
        }

        /// <summary>
        /// --allowedTools is always sent. The remaining options go only into the first attempt and
        /// are dropped on the retry. WebFetch is allowed only for web questions.
        /// </summary>
        private static string ClaudeArguments(Settings s, string rulesPath, string prompt, bool allOptions, bool web)
        {
            string read = web ? "Read,WebFetch" : "Read";
            StringBuilder sb = new StringBuilder();
            sb.Append("-p ").Append(Proc.Quote(prompt));
            sb.Append(" --output-format json");
            sb.Append(" --model ").Append(Proc.Quote(s.ClaudeModel));
            sb.Append(" --system-prompt-file ").Append(Proc.Quote(rulesPath));
            sb.Append(" --allowedTools ").Append(read);
            if (allOptions)
            {
                sb.Append(" --tools ").Append(read);
                sb.Append(" --permission-mode dontAsk");
                // When this turn cap is hit, the run ends with subtype error_max_turns, which
                // RunClaude maps to its own message.
                sb.Append(" --max-turns 6");
                sb.Append(" --no-session-persistence");
                sb.Append(" --safe-mode");
                if (s.ClaudeEffort.Length > 0) sb.Append(" --effort ").Append(Proc.Quote(s.ClaudeEffort));
            }
            return sb.ToString();
        }

        private static IDictionary<string, object> ParseClaudeJson(string text)
        {
            if (text == null) return null;
            text = text.Trim();
            if (text.Length == 0) return null;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // This lifts the default length cap so that long output still deserializes.
            serializer.MaxJsonLength = int.MaxValue;
            IDictionary<string, object> result = TryParseJson(serializer, text);
            if (result != null) return result;
            // Fallback when the whole text is not a single JSON value: it scans from the bottom
            // for the last line that parses as a result object.
            string[] lines = text.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] != '{') continue;
                result = TryParseJson(serializer, line);
                if (result != null) return result;
            }
            return null;
        }

        private static IDictionary<string, object> TryParseJson(JavaScriptSerializer serializer, string json)
        {
            try
            {
                object raw = serializer.DeserializeObject(json);
                IDictionary<string, object> dict = raw as IDictionary<string, object>;
                // Objects count only when they carry "result" or "is_error", which filters out
                // unrelated JSON lines.
                if (dict != null) return dict.ContainsKey("result") || dict.ContainsKey("is_error") ? dict : null;
                // A string is enumerable as characters and must not be treated as an event list.
                if (raw is string) return null;
                IEnumerable list = raw as IEnumerable;
                if (list == null) return null;
                IDictionary<string, object> best = null;
                foreach (object item in list)
                {
                    IDictionary<string, object> d = item as IDictionary<string, object>;
                    if (d == null) continue;
                    // The last element of type "result" wins.
                    if (GetString(d, "type") == "result") best = d;
                }
                return best;
            }
            catch (Exception) { return null; }
        }

        private static string GetString(IDictionary<string, object> dictionary, string key)
        {
            object value;
            if (dictionary.TryGetValue(key, out value) && value != null)
            {
                string text = value as string;
                // Non-string values come back through ToString, so a bool becomes "True" or
                // "False".
                return text == null ? value.ToString() : text;
            }
            return null;
        }

        private static string OpenModelArguments(Settings s)
        {
            string arguments = " -m " + Proc.Quote(s.OpenModel);
            if (s.OpenVariant.Length > 0) arguments = arguments + " --variant " + Proc.Quote(s.OpenVariant);
            return arguments;
        }

        private static string RunOpenCode(Settings s, string dir, string arguments)
        {
            string exe = FindOpenCode(s);
            if (exe == null) throw new Exception(OpenCodeMissing);
            ProcessResult result = Proc.Execute(exe, arguments, dir, RunTimeoutMs, false);
            if (result.TimedOut) throw new Exception("OpenCode hat nach 3 Minuten nicht geantwortet. Versuch es noch einmal oder nimm ein anderes Modell.");
            string output = TextTools.StripAnsi(result.Output).Trim();
            string error = TextTools.StripAnsi(result.Error).Trim();
            // Output that contains the end marker is accepted even on a non-zero exit code.
            if (output.IndexOf(EndMark, StringComparison.Ordinal) > 0) return output;
            if (result.ExitCode == 0 && output.Length > 0) return output;
            string detail = error.Length > 0 ? error : output;
            Log.Write("OpenCode meldet (Code " + result.ExitCode + "): " + TextTools.Shorten(detail, 800));
            if (detail.Length == 0) throw new Exception("OpenCode hat keine Antwort geliefert. Details stehen im Protokoll.");
            // Keeps the last 200 characters. For example, a 500-character error becomes "..."
            // followed by its final 200 characters.
            if (detail.Length > 200) detail = "..." + detail.Substring(detail.Length - 200);
            throw new Exception("OpenCode meldet: " + detail.Replace("\r", " ").Replace("\n", " "));
        }
    }
}
