namespace Bulby
{
    // Ergebnis eines Aufrufs von Proc.Execute.
    internal sealed class ProcessResult
    {
        public bool TimedOut;
        public int ExitCode;
        public string Output = "";
        public string Error = "";
    }
}
