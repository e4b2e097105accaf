namespace WelleTro.Models;

/// <summary>A call that has ended, as SipService reports it.</summary>
public record CallEvent
{
    public string Number { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public bool Inbound { get; init; }
    public DateTimeOffset At { get; init; } = DateTimeOffset.Now;
    public TimeSpan Duration { get; init; }
    public string Outcome { get; init; } = "";
}
