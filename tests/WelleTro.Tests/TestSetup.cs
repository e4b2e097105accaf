/*
 * Before any test runs, points the settings folder at a new temp directory that holds a
 * platforms.json. Next and Until turn an event into a task that fails after 20 seconds. The
 * Kamailio fixture starts the SIP server once for the "kamailio" collection, waits for its port
 * and kills it at the end.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using WelleTro.Models;
using WelleTro.Services;

namespace WelleTro.Tests;

static class TestSetup
{
    /// <summary>The settings folder follows XDG_CONFIG_HOME on Linux: a temp one for the whole
    /// run, with the platforms the tests sign in to.</summary>
    [ModuleInitializer]
    internal static void UseTempSettingsFolder()
    {
        // A new temp directory per run, so saved settings and stores never mix with a user's
        // profile or an earlier run.
        string home = Directory.CreateTempSubdirectory("welletro-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        // "nowhere" has no server at all; "local-tls" points TLS at the local server on 5070, with
        // UDP as its fallback.
        AppSettings.WriteJson("platforms.json", new[]
        {
            new VoicePlatform { Key = "nowhere", Name = "Nowhere Voice" },
            new VoicePlatform { Key = "local-tls", Name = "Local TLS", ProxyHost = "localhost", ProxyPort = 5070, Transport = "tls", FallbackTransport = "udp" },
        });
    }

    /// <summary>Waits for the first value an event hands on.</summary>
    public static Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        // Continuations run asynchronously, so the awaiting test never runs inline on the thread
        // that raised the event; TrySetResult ignores every value after the first, so the handler
        // can stay subscribed.
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value => next.TrySetResult(value));
        // Throws TimeoutException after 20 seconds, so an event that never comes fails the test
        // instead of hanging it.
        return next.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Completes with the detail string of the first change into the given state.
    /// </summary>
    public static Task<string> Until(SipService phone, PhoneState state) =>
        Next<string>(done => phone.StateChanged += (s, detail) => { if (s == state) done(detail); });
}

/// <summary>The local SIP platform: kamailio with stubs/kamailio.cfg on 127.0.0.1:5070.</summary>
public sealed class Kamailio : IDisposable
{
    readonly Process _process;

    public Kamailio()
    {
        // Walks up from the build output to the folder holding WelleTro.sln, where
        // stubs/kamailio.cfg lives.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "WelleTro.sln"))) root = Path.GetDirectoryName(root)!;
        string work = Directory.CreateTempSubdirectory("kamailio-").FullName;
        _process = Process.Start(new ProcessStartInfo("kamailio",
            ["-f", Path.Combine(root, "stubs", "kamailio.cfg"), "-DD", "-E", "-w", work, "-Y", work, "-P", Path.Combine(work, "pid")])
            { RedirectStandardError = true })!;
        // Standard error is read asynchronously, so a full pipe buffer cannot block the server.
        _process.BeginErrorReadLine();
        // Ready once TCP port 5070 accepts a connection; retries every 100 ms, and the failure
        // after attempt 100 (about ten seconds) is no longer caught and fails the fixture.
        for (int i = 0; ; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", 5070); return; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Kills the server together with every child process it started.
    /// </summary>
    public void Dispose() => _process.Kill(entireProcessTree: true);
}

[CollectionDefinition("kamailio")]
public sealed class KamailioCollection : ICollectionFixture<Kamailio>;
