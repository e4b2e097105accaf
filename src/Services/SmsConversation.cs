using WelleTro.Models;

namespace WelleTro.Services;

/// <summary>One conversation thread, keyed by the phone number it is with.</summary>
public sealed class SmsConversation
{
    public string Peer { get; init; } = "";
    public List<SmsMessage> Messages { get; init; } = new();
    /// <summary>
    /// MinValue lets empty threads sort last when ordered newest first; the last appended message
    /// is taken as the latest.
    /// </summary>
    public DateTimeOffset LastAt => Messages.Count == 0 ? DateTimeOffset.MinValue : Messages[^1].At;
    public string Preview => Messages.Count == 0 ? "" : Messages[^1].Body;
    public int Unread { get; set; }

    /// <summary>What the sidebar shows: the number, with a marker when unread.</summary>
    public string Summary => Unread > 0 ? $"{Peer}  ({Unread} new)" : Peer;
}
