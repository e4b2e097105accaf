/*
 * Tests UpdateService against a feed served by an HttpListener on a free loopback port. Serve
 * answers a fixed number of requests: /feed.json gets a JSON version and a relative installer url,
 * and any other path gets the installer bytes. Check saves the feed URL as UpdateUrl in settings,
 * runs one check and counts UpdateAvailable events. The cases are a newer version, the same
 * version, a plain-HTTP feed under the machine's host name, and a stopped server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using WelleTro.Services;

namespace WelleTro.Tests;

/// <summary>The update server can't be had: a feed served on 127.0.0.1 stands in for it.</summary>
[Collection("settings")]
public sealed class UpdateServiceTests : IDisposable
{
    static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer bytes");
    readonly HttpListener _server = new();
    readonly string _feed;

    public UpdateServiceTests()
    {
        // A TcpListener on port 0 gets a free port from the system and releases it again for the
        // HttpListener to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _feed = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_feed);
        _server.Start();
    }

    public void Dispose() => _server.Close();

    /// <summary>Answers the feed, then the installer it names, as asked.</summary>
    async Task Serve(string version, int requests)
    {
        for (int i = 0; i < requests; i++)
        {
            var context = await _server.GetContextAsync();
            // The installer url is relative, so a newer version leads to a second request for
            // files/WelleTro-setup.exe beside the feed.
            var body = context.Request.Url!.AbsolutePath == "/feed.json"
                ? Encoding.UTF8.GetBytes($"{{\"version\": \"{version}\", \"url\": \"files/WelleTro-setup.exe\"}}")
                : Installer;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    static int Check(UpdateService updates, string feed)
    {
        new AppSettings { UpdateUrl = feed }.Save();
        int raised = 0;
        updates.UpdateAvailable += () => raised++;
        // Blocks until the check completes, so the count is final when it is returned.
        updates.CheckAsync().Wait();
        return raised;
    }

    [Fact]
    public async Task NewerVersion_IsDownloadedAndAnnounced()
    {
        var updates = new UpdateService();
        // Two requests: the feed, then the installer it names.
        var serving = Serve("1.1.0", 2);
        Assert.Equal(1, Check(updates, _feed + "feed.json"));
        await serving;
        Assert.Equal("1.1.0", updates.PendingVersion);
        // The installer is expected in a WelleTro-update folder under the temp path, byte for byte
        // as served.
        Assert.Equal(Installer, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "WelleTro-update", "WelleTro-setup.exe")));
    }

    [Fact]
    public async Task SameVersion_AnnouncesNothing()
    {
        var updates = new UpdateService();
        // The running version is not newer, so only the feed is requested and nothing is announced
        // or pending.
        var serving = Serve(updates.CurrentVersion, 1);
        Assert.Equal(0, Check(updates, _feed + "feed.json"));
        await serving;
        Assert.Null(updates.PendingVersion);
    }

    [Fact]
    public void PlainHttpFeedFromAnotherMachine_IsNotTrusted()
    {
        string feed = new UriBuilder(_feed) { Host = Dns.GetHostName() }.ToString();
        _server.Prefixes.Add(feed);
        _ = Serve("1.1.0", 2);
        Assert.Equal(0, Check(new UpdateService(), feed + "feed.json"));
    }

    [Fact]
    public void UnreachableFeed_AnnouncesNothing()
    {
        // With the listener stopped, the feed cannot be reached and the check must announce
        // nothing.
        _server.Stop();
        Assert.Equal(0, Check(new UpdateService(), _feed + "feed.json"));
    }
}
