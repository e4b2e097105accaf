namespace WelleTro.Models;

/// <summary>One call kept in the history list.</summary>
public sealed record HistoryEntry : CallEvent
{
    public HistoryEntry() { }

    public HistoryEntry(CallEvent call) : base(call) { }
}
