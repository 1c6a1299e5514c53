namespace Bulby
{
    // Antwort der KI: kurzes Ergebnis und, wenn verlangt, die Erklärung.
    internal sealed class Answer
    {
        public string Short = "";
        public string Explain;
    }
}
