using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace WelleTro.Services;

/// <summary>Looks for a newer WelleTro at the feed in AppSettings.UpdateUrl, downloads it,
/// and runs its installer on the way out or at a restart the person asks for.</summary>
public sealed class UpdateService
{
    static readonly HttpClient Http = new();

    string? _installer;

    /// <summary>Raised once per version, when its installer has been downloaded.</summary>
    public event Action? UpdateAvailable;

    public string CurrentVersion { get; } = typeof(UpdateService).Assembly.GetName().Version!.ToString(3);

    public string? PendingVersion { get; private set; }

    /// <summary>The feed: {"version": "1.1.0", "url": "..."}, url absolute or relative to the feed.</summary>
    sealed record Feed(string Version, string Url);

    /// <summary>An installer is run later, so the feed and the installer come over HTTPS, or from this machine.</summary>
    static bool Trusted(Uri uri) => uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback;

    public async Task CheckAsync()
    {
        string feedUrl = AppSettings.Load().UpdateUrl;
        if (string.IsNullOrWhiteSpace(feedUrl)) return;
        try
        {
            var feedUri = new Uri(feedUrl);
            if (!Trusted(feedUri)) return;
            var feed = JsonSerializer.Deserialize<Feed>(await Http.GetStringAsync(feedUri), AppSettings.Json);
            // Matching PendingVersion stops a second download and a second event for a version
            // already fetched. A malformed version makes Version.Parse throw, and the catch below
            // swallows it.
            if (feed is null || feed.Version == PendingVersion
                || Version.Parse(feed.Version) <= Version.Parse(CurrentVersion)) return;

            // A relative url resolves against the feed. An absolute one may name another host, so
            // it is checked again.
            var source = new Uri(feedUri, feed.Url);
            if (!Trusted(source)) return;
            string folder = Path.Combine(Path.GetTempPath(), "WelleTro-update");
            Directory.CreateDirectory(folder);
            string installer = Path.Combine(folder, Path.GetFileName(source.LocalPath));
            await File.WriteAllBytesAsync(installer, await Http.GetByteArrayAsync(source));

            // These are set only after the file is fully written, so a failed download never
            // leaves a path to a partial installer.
            _installer = installer;
            PendingVersion = feed.Version;
            UpdateAvailable?.Invoke();
        }
        catch (Exception)
        {
            // An unreachable feed or a bad answer leaves things as they are; the next poll tries again.
        }
    }

    /// <summary>Checks every 6 hours until the token is cancelled.</summary>
    public async Task PollAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                // The delay comes first, so this loop's first check is six hours after it starts.
                await Task.Delay(TimeSpan.FromHours(6), token);
                await CheckAsync();
            }
        }
        catch (OperationCanceledException) { }
    }

    public void ApplyOnExit()
    {
        if (_installer is not null) Process.Start(new ProcessStartInfo(_installer) { UseShellExecute = true });
    }

    /// <summary>Runs the installer, then WelleTro again once it has finished, and ends this process.</summary>
    public void ApplyAndRestart()
    {
        if (_installer is null) return;
        Process.Start(new ProcessStartInfo("cmd.exe",
            $"/c start \"\" /wait \"{_installer}\" & start \"\" \"{Environment.ProcessPath}\"") { CreateNoWindow = true });
        Environment.Exit(0);
    }
}
