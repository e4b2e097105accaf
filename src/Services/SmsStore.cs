/*
 * Groups text messages into conversations by peer and rewrites all of sms.json after each Add or
 * MarkRead. Add creates a conversation for a peer not seen before and counts only inbound messages
 * as unread; MarkRead sets that count back to zero.
 */
using WelleTro.Models;

namespace WelleTro.Services;

/// <summary>The text conversations, kept in sms.json.</summary>
public sealed class SmsStore
{
    const string FileName = "sms.json";

    List<SmsConversation> _conversations = [];

    /// <summary>The conversation with the newest message first.</summary>
    public List<SmsConversation> Conversations => _conversations.OrderByDescending(c => c.LastAt).ToList();

    public int TotalUnread => _conversations.Sum(c => c.Unread);

    public void Load() => _conversations = AppSettings.ReadJson<List<SmsConversation>>(FileName) ?? [];

    public SmsConversation? Get(string peer) => _conversations.Find(c => c.Peer == peer);

    public void Add(SmsMessage message)
    {
        var conversation = Get(message.Peer);
        if (conversation is null) _conversations.Add(conversation = new SmsConversation { Peer = message.Peer });
        conversation.Messages.Add(message);
        if (message.Inbound) conversation.Unread++;
        AppSettings.WriteJson(FileName, _conversations);
    }

    public void MarkRead(string peer)
    {
        if (Get(peer) is not { } conversation) return;
        conversation.Unread = 0;
        AppSettings.WriteJson(FileName, _conversations);
    }
}
