/*
 * Runs Engines.Solve, Ping and ListOpenModels end to end with both engine settings. The tests
 * check short and explained answers, screenshot and URL questions, and the German text each
 * failure is turned into. Each test starts from TestEnv.Fresh. Several tests swap the tool path
 * for a TestEnv.Script or TestEnv.Tool, whose printed output and exit code drive exactly one
 * branch. PATH and ANTHROPIC_API_KEY are process-wide, so tests that change them save the old
 * value and restore it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Bulby
{
    // Through the real Claude Code and OpenCode, against the stand-in service that
    // stubs/with-ai.sh starts around the test run.
    public class EnginesTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this constructor gives each test a fresh
        /// TestEnv before it runs.
        /// </summary>
        public EnginesTests()
        {
            TestEnv.Fresh();
        }

        /// <summary>
        /// Default Settings select the Claude engine, as SettingsTests confirms through UsesClaude.
        /// </summary>
        private static Settings Claude()
        {
            return new Settings();
        }

        /// <summary>
        /// Switching Engine to opencode also needs OpenModel, because Solve rejects an empty model
        /// with a German hint (see MissingModelOrToolGivesGermanMessages).
        /// </summary>
        private static Settings OpenCode()
        {
            Settings s = new Settings();
            s.Engine = "opencode";
            s.OpenModel = "local/tutor";
            return s;
        }

        /// <summary>
        /// Encodes a blank bitmap of the given size as PNG bytes; the expected answer names the
        /// same dimensions, for example 200 by 120.
        /// </summary>
        private static byte[] Png(int width, int height)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream png = new MemoryStream())
            {
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        [Fact]
        public void TypedQuestionIsAnsweredByBothToolsAtEachDepth()
        {
            // Each engine is asked twice: at depth 0 only Short is filled and Explain stays null,
            // while at depth 2 Explain carries the working as well.
            foreach (Settings s in new[] { Claude(), OpenCode() })
            {
                Answer plain = Engines.Solve(s, null, null, "Was ist 12*7?", 0, 150);
                Assert.Equal("84", plain.Short);
                Assert.Null(plain.Explain);
                Answer explained = Engines.Solve(s, null, null, "Was ist 12*7?", 2, 150);
                Assert.Equal("84", explained.Short);
                Assert.Equal("12*7 = 84", explained.Explain);
            }
        }

        [Fact]
        public void ScreenshotIsAnsweredByBothTools()
        {
            foreach (Settings s in new[] { Claude(), OpenCode() })
            {
                // Passes image bytes with their extension and no text; the last check asserts that
                // no screenshot.png is left behind in the arbeit folder under DataDir.
                Answer a = Engines.Solve(s, Png(200, 120), ".png", null, 1, 150);
                Assert.Equal("Bild mit 200×120 Pixeln", a.Short);
                Assert.False(File.Exists(Path.Combine(Settings.DataDir, "arbeit", "screenshot.png")));
            }
        }

        [Fact]
        public void UrlQuestionIsAnsweredFromTheFetchedPage()
        {
            // A local HTTPS page, its certificate handed to Claude Code.
            string dir = Path.Combine(Path.GetTempPath(), "bulby-page-" + Guid.NewGuid().ToString("N"));
            // The page gets its own temporary folder, named by a new Guid, so separate runs never
            // share files.
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "index.html"), "<html><head><title>Hauptstädte</title></head><body><p>Paris</p></body></html>");
            Proc.Execute("/usr/bin/openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1", dir, 30000, true);
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // so the Python server can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string serve = "import http.server, ssl; s = http.server.HTTPServer(('127.0.0.1', " + port + "), http.server.SimpleHTTPRequestHandler); "
                + "c = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); c.load_cert_chain('cert.pem', 'key.pem'); s.socket = c.wrap_socket(s.socket, server_side=True); s.serve_forever()";
            // Runs a one-line Python HTTPS server in the page folder, serving index.html with the
            // generated key and certificate; Proc.Quote keeps the whole script as one argument.
            ProcessStartInfo info = new ProcessStartInfo("python3", "-c " + Proc.Quote(serve));
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            // Node-based clients read NODE_EXTRA_CA_CERTS to trust extra certificates, which lets
            // the Claude call accept the self-signed page.
            Environment.SetEnvironmentVariable("NODE_EXTRA_CA_CERTS", Path.Combine(dir, "cert.pem"));
            using (Process server = Process.Start(info))
            {
                try
                {
                    // Gives the Python server a second to start listening before the first
                    // request.
                    Thread.Sleep(1000);
                    // The expected short answer is the page's title text.
                    Assert.Equal("Hauptstädte", Engines.Solve(Claude(), null, null, "Was steht auf https://127.0.0.1:" + port + "/ ?", 0, 150).Short);
                    // The OpenCode check uses an outside address and expects the unreachable-page
                    // message instead.
                    Assert.Equal("Seite nicht erreichbar", Engines.Solve(OpenCode(), null, null, "Was steht auf www.example.org?", 0, 150).Short);
                }
                finally
                {
                    // Killing the server in finally stops serve_forever even when an assertion
                    // fails.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void PingAnswersOk()
        {
            Assert.Equal("OK", Engines.Ping(Claude()));
            Assert.Equal("OK", Engines.Ping(OpenCode()));
        }

        [Fact]
        public void ListOpenModelsKeepsOnlyModelIds()
        {
            // With the configured tool, the list contains both local models.
            List<string> models = Engines.ListOpenModels(OpenCode());
            Assert.Contains("local/tutor", models);
            Assert.Contains("local/notes", models);
            Settings fake = OpenCode();
            // The scripted tool prints a heading, a colour-coded id, the same id plain, a quoted
            // id, a bare /root and one more id. The result is exactly local/a and local/c in that
            // order, so the heading, the quoted id and /root are dropped, and local/a appears only
            // once.
            fake.OpenPath = TestEnv.Script("Available models:\n\u001b[1mlocal/a\u001b[0m\nlocal/a\n\"quoted/b\"\n/root\nlocal/c", 0);
            Assert.Equal(new[] { "local/a", "local/c" }, Engines.ListOpenModels(fake));
            // With exit code 1 the tool's own output is appended to the German no-models message.
            fake.OpenPath = TestEnv.Script("Fehler: keine Verbindung", 1);
            Exception e = Assert.Throws<Exception>(() => Engines.ListOpenModels(fake));
            Assert.StartsWith("OpenCode hat keine Modelle gemeldet. Fehler: keine Verbindung", e.Message);
        }

        [Fact]
        public void MissingModelOrToolGivesGermanMessages()
        {
            Settings noModel = OpenCode();
            // OpenCode settings without a model fail with a German hint.
            noModel.OpenModel = "";
            Assert.Contains("noch kein Modell gewählt", Assert.Throws<Exception>(() => Engines.Solve(noModel, null, null, "1+1", 0, 150)).Message);
            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                // This PATH holds only /usr/bin and /bin, so the test expects neither tool to be
                // found and the fixed ClaudeMissing and OpenCodeMissing texts to come back word
                // for word.
                Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
                Assert.Equal(Engines.ClaudeMissing, Assert.Throws<Exception>(() => Engines.Solve(Claude(), null, null, "1+1", 0, 150)).Message);
                Assert.Equal(Engines.OpenCodeMissing, Assert.Throws<Exception>(() => Engines.Ping(OpenCode())).Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void ClaudeWithoutKeyIsNotLoggedIn()
        {
            string key = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
            try
            {
                // Clearing the key makes the Claude call report that it is not logged in.
                Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
                Exception e = Assert.Throws<Exception>(() => Engines.Solve(Claude(), null, null, "1+1", 0, 150));
                Assert.StartsWith("Claude Code ist nicht angemeldet.", e.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", key);
            }
        }

        [Fact]
        public void ClaudeErrorResultsAreMappedInOrder()
        {
            Settings s = Claude();
            // Each script prints one result and exits with the given code; subtype error_max_turns
            // maps to the too-many-steps message.
            s.ClaudePath = TestEnv.Script("{\"type\":\"result\",\"subtype\":\"error_max_turns\",\"is_error\":true,\"result\":\"limit\"}", 1);
            Assert.StartsWith("Claude hat zu viele Schritte gebraucht.", Assert.Throws<Exception>(() => Engines.Ping(s)).Message);
            // Exit code 0 does not hide an error: is_error true still throws, and the login
            // wording wins over the rate-limit wording in the same text.
            s.ClaudePath = TestEnv.Script("{\"is_error\":true,\"result\":\"Invalid API key, rate limit · Please run /login\"}", 0);
            Assert.StartsWith("Claude Code ist nicht angemeldet.", Assert.Throws<Exception>(() => Engines.Ping(s)).Message);
            // A JSON array of events is read as well: the result entry is found after a system
            // entry, and its text is appended to the German quota message.
            s.ClaudePath = TestEnv.Script("[{\"type\":\"system\"},{\"type\":\"result\",\"is_error\":true,\"result\":\"Usage limit reached\"}]", 1);
            Assert.Equal("Dein Abo-Kontingent ist gerade aufgebraucht. Usage limit reached", Assert.Throws<Exception>(() => Engines.Ping(s)).Message);
            // Empty output with a failing exit code gives the no-answer message.
            s.ClaudePath = TestEnv.Script("", 1);
            Assert.StartsWith("Claude Code hat keine Antwort geliefert.", Assert.Throws<Exception>(() => Engines.Ping(s)).Message);
        }

        [Fact]
        public void ClaudeRetriesWithBaseOptionsWhenTheFirstCallIsRefused()
        {
            Settings s = Claude();
            // The scripted tool exits with code 2 whenever --safe-mode is among its arguments and
            // otherwise prints a result. Ping still returns the text, so a refused first call is
            // repeated without that option, and only the text between <<< and >>> is returned.
            s.ClaudePath = TestEnv.Tool("case \"$*\" in *--safe-mode*) echo 'unknown option --safe-mode' >&2; exit 2;; esac\necho '{\"type\":\"result\",\"is_error\":false,\"result\":\"<<<zweiter Versuch>>>\"}'\n");
            Assert.Equal("zweiter Versuch", Engines.Ping(s));
        }
    }
}
