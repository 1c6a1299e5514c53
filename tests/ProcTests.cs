/*
 * Tests three helpers. Proc.Execute runs a program in a working folder with a millisecond timeout
 * and an option to close standard input, and returns output, error, exit code and a timed-out
 * flag. Proc.Find picks a tool path from a configured path, names on PATH or candidate paths.
 * Proc.Quote builds command-line arguments under Windows quoting rules.
 */
using System;
using System.IO;
using Xunit;

namespace Bulby
{
    public class ProcTests
    {
        [Fact]
        public void ExecuteReturnsOutputErrorAndExitCode()
        {
            // The script writes to both streams and exits with 3; the umlaut checks that non-ASCII
            // text survives, and trailing newlines are kept.
            ProcessResult r = Proc.Execute("/bin/sh", "-c " + Proc.Quote("echo Grüße; echo fehlt >&2; exit 3"), Path.GetTempPath(), 10000, false);
            Assert.False(r.TimedOut);
            Assert.Equal(3, r.ExitCode);
            Assert.Equal("Grüße\n", r.Output);
            Assert.Equal("fehlt\n", r.Error);
        }

        [Fact]
        public void ExecuteStopsAtTheTimeOut()
        {
            DateTime start = DateTime.Now;
            // A 20-second sleep with a 500 ms limit must come back flagged well within 10 seconds,
            // so the child is not awaited to its end.
            ProcessResult r = Proc.Execute("/bin/sleep", "20", Path.GetTempPath(), 500, false);
            Assert.True(r.TimedOut);
            Assert.True((DateTime.Now - start).TotalSeconds < 10);
        }

        [Fact]
        public void ExecuteClosesStandardInputWhenAsked()
        {
            // cat reads standard input until end of file, so closing it lets cat exit at once with
            // no output.
            ProcessResult r = Proc.Execute("/bin/cat", "", Path.GetTempPath(), 5000, true);
            Assert.False(r.TimedOut);
            Assert.Equal("", r.Output);
        }

        [Fact]
        public void FindTakesConfiguredThenPathThenCandidates()
        {
            string tool = TestEnv.Script("x", 0);
            // An existing configured path wins over names looked up on PATH.
            Assert.Equal(tool, Proc.Find(tool, new[] { "sh" }, new string[0]));
            // A missing configured path falls through to the first name found on PATH; Replace
            // makes /usr/bin/sh and /bin/sh compare equal.
            Assert.Equal("/bin/sh", Proc.Find("/gibt/es/nicht", new[] { "fehlt-hier", "sh" }, new string[0]).Replace("/usr/bin/", "/bin/"));
            Environment.SetEnvironmentVariable("BULBY_TOOL_DIR", Path.GetDirectoryName(tool));
            // Candidates have %VAR% expanded from the environment and the first existing one is
            // taken; the next line shows null when none exists.
            Assert.Equal(tool, Proc.Find("", new[] { "fehlt-hier" }, new[] { "/nein", "%BULBY_TOOL_DIR%/" + Path.GetFileName(tool) }));
            Assert.Null(Proc.Find("", new[] { "fehlt-hier" }, new[] { "%BULBY_TOOL_DIR%/fehlt" }));
        }

        [Fact]
        public void QuoteFollowsWindowsRules()
        {
            Assert.Equal("plain", Proc.Quote("plain"));
            Assert.Equal("\"\"", Proc.Quote(""));
            Assert.Equal("\"zwei Worte\"", Proc.Quote("zwei Worte"));
            Assert.Equal("\"sag \\\"ja\\\"\"", Proc.Quote("sag \"ja\""));
            // Backslashes just before the closing quote are doubled, while backslashes elsewhere
            // stay single, as the next line shows.
            Assert.Equal("\"C:\\Pfad mit\\\\\"", Proc.Quote("C:\\Pfad mit\\"));
            Assert.Equal("C:\\a\\b", Proc.Quote("C:\\a\\b"));
        }

        [Fact]
        public void QuotedArgumentsArriveWhole()
        {
            // printf reuses its format for each argument, so each bracket pair shows one argument
            // arriving intact, the empty one included.
            ProcessResult r = Proc.Execute("/usr/bin/printf", Proc.Quote("[%s]") + " " + Proc.Quote("a b") + " " + Proc.Quote("sag \"ja\"") + " " + Proc.Quote(""), Path.GetTempPath(), 5000, false);
            Assert.Equal("[a b][sag \"ja\"][]", r.Output);
        }
    }
}
