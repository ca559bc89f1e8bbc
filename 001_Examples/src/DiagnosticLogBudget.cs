/// <summary>Lets at most count log lines through per period of seconds and counts the ones held back.</summary>
public sealed class DiagnosticLogBudget
{
    readonly int count;
    readonly double seconds;
    double periodStart = double.NegativeInfinity;
    int used, suppressed;

    public DiagnosticLogBudget(int count, double seconds)
    {
        this.count = count;
        this.seconds = seconds;
    }

    public bool TryAcquire(double now)
    {
        if (now - periodStart >= seconds) { periodStart = now; used = 0; }
        if (used < count) { used++; return true; }
        suppressed++;
        return false;
    }

    /// <summary>Lines held back since the last call.</summary>
    public int TakeSuppressed()
    {
        int value = suppressed;
        suppressed = 0;
        return value;
    }
}
