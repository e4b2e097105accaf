using System.Text.Json.Serialization;

namespace WelleTro.Models;

/// <summary>One text message, sent or received.</summary>
public sealed record SmsMessage(string Peer, bool Inbound, string Body, DateTimeOffset At, string Status)
{
    /// <summary>What the thread view shows under the message.</summary>
    [JsonIgnore]
    public string Time => At.ToLocalTime().ToString("t");
}
