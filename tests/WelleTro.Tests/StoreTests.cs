/*
 * Checks what is persisted in the settings folder, which TestSetup points at a temporary
 * XDG_CONFIG_HOME: app settings, the platforms list, call history and text conversations. Each
 * store is written through one instance and read back through a new one, so the assertions show
 * the data reached disk rather than staying in memory. The "settings" collection keeps these tests
 * from running in parallel with other tests in it that write the same files.
 */
using WelleTro.Models;
using WelleTro.Services;

namespace WelleTro.Tests;

/// <summary>What is kept in the settings folder across runs.</summary>
[Collection("settings")]
public sealed class StoreTests
{
    [Fact]
    public void Settings_SavedAndLoadedBack_DefaultsWhenAbsent()
    {
        // An earlier test may have saved settings; removing the file makes Load fall back to its
        // defaults: light theme, port 5060, UDP.
        File.Delete(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "WelleTro", "settings.json"));
        var defaults = AppSettings.Load();
        Assert.Equal(("light", 5060, "udp"), (defaults.Theme, defaults.CustomPort, defaults.CustomTransport));

        // Saved through one instance and loaded through another, so every field shown must survive
        // the round trip.
        new AppSettings { Theme = "dark", Username = "alice", CustomPort = 5070, DoNotDisturb = true }.Save();
        var loaded = AppSettings.Load();
        Assert.Equal(("dark", "alice", 5070, true), (loaded.Theme, loaded.Username, loaded.CustomPort, loaded.DoNotDisturb));
    }

    [Fact]
    public void Platforms_FromFileBeforeCustom_UnknownKeyGivesFirstDefault()
    {
        // The two platforms from platforms.json come first, in file order, and the built-in custom
        // entry comes last.
        Assert.Equal(["nowhere", "local-tls", "custom"], VoicePlatform.All().Select(p => p.Key));
        Assert.Equal("udp", VoicePlatform.ByKey("local-tls").FallbackTransport);
        Assert.Equal(VoicePlatform.ByKey("local-tls"), VoicePlatform.ByKey("local-tls"));
        // A key that matches nothing yields the first entry of Defaults().
        Assert.Equal(VoicePlatform.Defaults()[0], VoicePlatform.ByKey("gone"));
    }

    [Fact]
    public void Platform_ResolvesUserAndDomain()
    {
        var platform = new VoicePlatform { ProxyHost = "proxy.example", Domain = "voice.example" };
        // With an @ part, the auth user is the text before it with the leading space trimmed, and
        // the domain is the text after it.
        Assert.Equal(("bob", "other.example"), (platform.ResolveAuthUser(" bob@other.example"), platform.ResolveDomain("bob@other.example")));
        // Without @, the domain is the platform's Domain.
        Assert.Equal(("bob", "voice.example"), (platform.ResolveAuthUser("bob"), platform.ResolveDomain("bob")));
        // With an empty Domain, the proxy host serves as the domain.
        Assert.Equal("proxy.example", (platform with { Domain = "" }).ResolveDomain("bob"));
    }

    [Fact]
    public void History_NewestFirst_KeptAndCleared()
    {
        var history = new CallHistoryStore();
        history.Add(new CallEvent { Number = "100", Outcome = "Completed" });
        history.Add(new CallEvent { Number = "200", Outcome = "Declined" });
        // Newest first: the second Add is listed first.
        Assert.Equal(["200", "100"], history.Entries.Select(e => e.Number));

        var again = new CallHistoryStore();
        // A new store loads the same two entries, in the same order, from disk.
        again.Load();
        Assert.Equal(["Declined", "Completed"], again.Entries.Select(e => e.Outcome));

        // Clearing through one instance empties the saved history, so reloading the other instance
        // finds nothing.
        again.Clear();
        history.Load();
        Assert.Empty(history.Entries);
    }

    [Fact]
    public void Texts_GroupedByPeer_UnreadForInboundOnly_Kept()
    {
        var sms = new SmsStore();
        var start = DateTimeOffset.Now;
        sms.Add(new SmsMessage("100", true, "hi", start, "received"));
        sms.Add(new SmsMessage("200", false, "hello", start.AddMinutes(1), "sending"));
        sms.Add(new SmsMessage("100", true, "there?", start.AddMinutes(2), "received"));
        // Conversations are ordered by their latest message: 100's last text (minute 2) is newer
        // than 200's (minute 1).
        Assert.Equal(["100", "200"], sms.Conversations.Select(c => c.Peer));
        // Only inbound messages count as unread: two from 100 and none for 200, where only an
        // outbound text was sent.
        Assert.Equal((2, 2, 0), (sms.TotalUnread, sms.Get("100")!.Unread, sms.Get("200")!.Unread));
        Assert.Null(sms.Get("300"));

        // After 100 is marked read and 200 gets a message at minute 3, a new store loads no unread
        // texts and lists 200 first.
        sms.MarkRead("100");
        sms.Add(new SmsMessage("200", false, "bye", start.AddMinutes(3), "sending"));
        var again = new SmsStore();
        again.Load();
        Assert.Equal(0, again.TotalUnread);
        Assert.Equal(["200", "100"], again.Conversations.Select(c => c.Peer));
        // Messages within a conversation keep the order they were added in.
        Assert.Equal(["hello", "bye"], again.Get("200")!.Messages.Select(m => m.Body));
    }
}
