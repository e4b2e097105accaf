/*
 * Drives SipService objects end to end against the kamailio server on localhost:5070, which the
 * "kamailio" collection shares. It covers sign-in over UDP and TCP, failed and fallback
 * registration, sign-out, text messages, and calls through ringing, answer, decline,
 * do-not-disturb, cancel, hold, DTMF and transfer. The helpers build on each other: SignedIn
 * registers one phone under a fresh user, Ringing signs in two phones and has A dial B, and
 * Connected has B answer. Each wait is subscribed before the action that raises its event, so a
 * fast reply cannot slip by unseen.
 */
using WelleTro.Models;
using WelleTro.Services;
using static WelleTro.Tests.TestSetup;

namespace WelleTro.Tests;

/// <summary>SipService as MainWindow drives it, against the local platform.</summary>
[Collection("kamailio")]
public sealed class SipServiceTests : IDisposable
{
    /// <summary>
    /// Every SipService a test creates, so Dispose can release them all even when an assertion
    /// throws partway through.
    /// </summary>
    readonly List<SipService> _phones = [];

    public void Dispose() => _phones.ForEach(p => p.Dispose());

    /// <summary>
    /// "u" plus the first eight hex digits of a new GUID, so no two tests register the same user on
    /// the server.
    /// </summary>
    static string NewUser() => "u" + Guid.NewGuid().ToString("N")[..8];

    SipService Phone()
    {
        var phone = new SipService();
        _phones.Add(phone);
        return phone;
    }

    /// <summary>
    /// Custom-platform settings aimed at the local server on port 5070; tests vary only the user,
    /// transport and password.
    /// </summary>
    static AppSettings Custom(string user, string transport = "udp", string password = "secret") => new()
    {
        PlatformKey = "custom", Username = user, Password = password,
        CustomHost = "localhost", CustomPort = 5070, CustomTransport = transport,
    };

    /// <summary>
    /// Subscribes to the Registered state before StartAsync, so the event cannot fire unseen, then
    /// waits for it within the 20-second limit Next applies.
    /// </summary>
    async Task<(SipService Phone, string User)> SignedIn(string transport = "udp")
    {
        var phone = Phone();
        string user = NewUser();
        var registered = Until(phone, PhoneState.Registered);
        await phone.StartAsync(Custom(user, transport));
        await registered;
        return (phone, user);
    }

    /// <summary>A calls B, and B rings with A's number.</summary>
    async Task<(SipService A, SipService B, string BUser, Task<bool> Dialing)> Ringing()
    {
        var (a, aUser) = await SignedIn();
        var (b, bUser) = await SignedIn();
        // The first IncomingCall on B completes this wait, and its number must be A's user.
        var ringing = Next<(string, string)>(h => b.IncomingCall += (number, name) => h((number, name)));
        // Left running and returned: the dialing task settles true once B answers, as in
        // Connected, and false when the call is declined or cancelled.
        var dialing = a.DialAsync(bUser);
        Assert.Equal(aUser, (await ringing).Item1);
        return (a, b, bUser, dialing);
    }

    /// <summary>A calls B and B answers.</summary>
    async Task<(SipService A, SipService B, string BUser)> Connected()
    {
        var (a, b, bUser, dialing) = await Ringing();
        // B answers first, then the dial is awaited; both must report success and both phones end
        // InCall.
        Assert.True(await b.AnswerAsync());
        Assert.True(await dialing);
        Assert.Equal(PhoneState.InCall, a.State);
        Assert.Equal(PhoneState.InCall, b.State);
        return (a, b, bUser);
    }

    [Fact]
    public async Task SignIn_OverTcp_EndsRegistered()
    {
        var (phone, _) = await SignedIn("tcp");
        Assert.Equal(PhoneState.Registered, phone.State);
    }

    [Fact]
    public async Task SignIn_WithWrongPassword_EndsRegistrationFailed()
    {
        var phone = Phone();
        var failed = Until(phone, PhoneState.RegistrationFailed);
        await phone.StartAsync(Custom(NewUser(), password: "wrong"));
        // The failure detail must carry the SIP 403 status code.
        Assert.Contains("403", await failed);
    }

    [Fact]
    public async Task SignIn_ToPlatformWithoutServer_SaysSo()
    {
        var phone = Phone();
        var failed = Until(phone, PhoneState.RegistrationFailed);
        // The "nowhere" platform from platforms.json has no proxy host, so registration fails with
        // a message naming the platform.
        await phone.StartAsync(new AppSettings { PlatformKey = "nowhere", Username = NewUser(), Password = "secret" });
        Assert.Equal("Nowhere Voice has no server configured yet.", await failed);
    }

    [Fact]
    public async Task SignIn_RefusedOverTls_FallsBackToUdp()
    {
        var phone = Phone();
        var diagnostics = new List<string>();
        // Diagnostics may be raised on another thread, so the list is locked both on add and on
        // read.
        phone.Diagnostics += line => { lock (diagnostics) diagnostics.Add(line); };
        var registered = Until(phone, PhoneState.Registered);
        // "local-tls" sends TLS to localhost:5070 with UDP as fallback; the TLS attempt is
        // expected to fail and registration to succeed over UDP.
        await phone.StartAsync(new AppSettings { PlatformKey = "local-tls", Username = NewUser(), Password = "secret" });
        await registered;
        lock (diagnostics) Assert.Contains("retrying over UDP", diagnostics);

        // Restarting the same phone with a TCP custom account must use TCP rather than the UDP
        // fallback from before, so the Registering detail ends with "(TCP)".
        var again = Until(phone, PhoneState.Registering);
        await phone.StartAsync(Custom(NewUser(), "tcp"));
        Assert.EndsWith("(TCP)", await again);
    }

    [Fact]
    public async Task SignOut_EndsOffline()
    {
        var (phone, _) = await SignedIn();
        phone.Stop();
        Assert.Equal(PhoneState.Offline, phone.State);
    }

    [Fact]
    public async Task Text_ReachesTheOtherPhone()
    {
        var (a, aUser) = await SignedIn();
        var (b, bUser) = await SignedIn("tcp");
        var received = Next<(string, string)>(h => b.TextReceived += (from, body) => h((from, body)));
        // The body mixes non-ASCII letters and an emoji and must arrive unchanged, while A is on
        // UDP and B on TCP.
        Assert.True(await a.SendTextAsync(bUser, "Grüße 👋"));
        Assert.Equal((aUser, "Grüße 👋"), await received);
    }

    [Fact]
    public async Task Text_ToUserNotSignedIn_Fails()
    {
        var (a, _) = await SignedIn();
        // The recipient is a fresh user who never signed in, so the send reports false.
        Assert.False(await a.SendTextAsync(NewUser(), "hello"));
    }

    [Fact]
    public async Task Call_AnsweredThenHungUp_EndsCompletedOnBothSides()
    {
        var (a, b, bUser) = await Connected();
        // Both ended waits are subscribed before Hangup, since either side may report first.
        var aEnded = Next<CallEvent>(h => a.CallEnded += h);
        var bEnded = Next<CallEvent>(h => b.CallEnded += h);
        a.Hangup();
        var call = await aEnded;
        // A's record: outcome Completed, the dialled number, and Inbound false because A placed
        // the call.
        Assert.Equal(("Completed", bUser, false), (call.Outcome, call.Number, call.Inbound));
        Assert.Equal("Completed", (await bEnded).Outcome);
    }

    [Fact]
    public async Task Call_Declined_FailsForCaller()
    {
        var (_, b, _, dialing) = await Ringing();
        var ended = Next<CallEvent>(h => b.CallEnded += h);
        b.Reject();
        Assert.False(await dialing);
        Assert.Equal("Declined", (await ended).Outcome);
    }

    [Fact]
    public async Task Call_ToDoNotDisturb_IsRejectedAndRecorded()
    {
        var (a, _) = await SignedIn();
        var (b, bUser) = await SignedIn();
        b.DoNotDisturb = true;
        var ended = Next<CallEvent>(h => b.CallEnded += h);
        Assert.False(await a.DialAsync(bUser));
        Assert.Equal("Rejected (DND)", (await ended).Outcome);
    }

    [Fact]
    public async Task Call_HungUpWhileRinging_IsCancelledAndMissed()
    {
        var (a, b, _, dialing) = await Ringing();
        var aEnded = Next<CallEvent>(h => a.CallEnded += h);
        var bEnded = Next<CallEvent>(h => b.CallEnded += h);
        // B must fall back to Registered after the cancelled ring; subscribed before Hangup and
        // awaited last.
        var bStopped = Until(b, PhoneState.Registered);
        a.Hangup();
        // Hanging up before an answer is recorded as Cancelled for the caller and Missed for the
        // callee.
        Assert.Equal("Cancelled", (await aEnded).Outcome);
        Assert.False(await dialing);
        Assert.Equal("Missed", (await bEnded).Outcome);
        await bStopped;
    }

    [Fact]
    public async Task HoldAndResume_SendReinvites()
    {
        var (a, b, _) = await Connected();
        var reinvites = 0;
        // Counts the INVITEs B logs as incoming; the first INVITE came before this subscription,
        // so only re-INVITEs are counted.
        b.Diagnostics += line => { if (line.StartsWith("IN  INVITE")) Interlocked.Increment(ref reinvites); };
        a.Hold();
        Assert.Equal(PhoneState.OnHold, a.State);
        a.Resume();
        Assert.Equal(PhoneState.InCall, a.State);
        // Hold and Resume change state at once, but the re-INVITEs arrive later: poll up to 50
        // times, 100 ms apart, until two have come.
        for (int i = 0; i < 50 && reinvites < 2; i++) await Task.Delay(100);
        Assert.Equal(2, reinvites);
    }

    [Fact]
    public async Task Dtmf_DigitReachesFarEndAsInfo_InvalidSendsNothing()
    {
        var (a, b, _) = await Connected();
        var infos = 0;
        b.Diagnostics += line => { if (line.StartsWith("IN  INFO")) Interlocked.Increment(ref infos); };
        // 'x' is no DTMF digit and must send nothing; '5' sends one INFO, so after 300 ms exactly
        // one has arrived.
        await a.SendDtmfAsync('x');
        await a.SendDtmfAsync('5');
        await Task.Delay(300);
        Assert.Equal(1, infos);
    }

    [Fact]
    public async Task Transfer_HandsTheCallerOn()
    {
        var (a, b, _) = await Connected();
        var (_, cUser) = await SignedIn();
        // A must receive B's REFER; awaited last, so the test also fails if it never comes within
        // 20 seconds.
        var refer = Next<string>(h => a.Diagnostics += line => { if (line.StartsWith("IN  REFER")) h(line); });
        var ended = Next<CallEvent>(h => b.CallEnded += h);
        Assert.True(await b.TransferAsync(cUser));
        // B's call ends with the outcome "Transferred to" followed by C's user.
        Assert.Equal("Transferred to " + cUser, (await ended).Outcome);
        await refer;
    }
}
