/// <summary>How a status or chat line is tinted.</summary>
public enum UiSeverity
{
    Info,
    Warning,
    Error,
    Success,
}
