/*
 * Drives a SIP softphone through SIPSorcery. StartAsync binds a transport to an IPv4 socket and
 * resolves the proxy host to an IPv4 address. It then builds one user agent for calls and one
 * registration agent, whose events move the public State. Calling, answering, hold, DTMF and
 * transfer all go through that user agent, while text messages run as hand-built non-INVITE
 * transactions on the same transport and proxy endpoint. The per-call fields hold the remote
 * party, direction, start time and pending inbound call; the call methods share them and RecordEnd
 * turns them into a CallEvent. Most call and text methods return false or do nothing until
 * StartAsync has built the agent; a refused registration can restart StartAsync once on the
 * platform's fallback transport.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using WelleTro.Models;

namespace WelleTro.Services;

/// <summary>
/// The SIP state machine: one SIPUserAgent, one SIPRegistrationUserAgent, one
/// media session, answered by passing the pending server user agent back in.
/// </summary>
public sealed class SipService : IDisposable
{
    /// <summary>
    /// One audio object is both the source and the sink of every media session created here. It
    /// survives Stop/StartAsync cycles, and only Dispose releases it.
    /// </summary>
    readonly SoftphoneAudio _audio = new();

    SIPTransport? _transport;
    SIPRegistrationUserAgent? _registrar;
    SIPUserAgent? _ua;
    VoIPMediaSession? _media;

    /// <summary>
    /// Set by the last StartAsync. DialAsync, SendTextAsync and TransferAsync read it to decide
    /// whether the URIs they build get a transport parameter.
    /// </summary>
    SIPProtocolsEnum _protocol = SIPProtocolsEnum.udp;
    /// <summary>
    /// The IPv4 proxy endpoint resolved in StartAsync. The user agent, the registrar and
    /// SendNonInviteAsync all send to it.
    /// </summary>
    SIPEndPoint? _proxyEndPoint;

    AppSettings _settings = new();
    VoicePlatform _platform = VoicePlatform.Defaults()[0];

    /// <summary>
    /// The transport forced by the fallback path. While it is non-null it overrides the platform or
    /// custom transport and keeps the fallback from firing again.
    /// </summary>
    string? _transportOverride;
    bool _triedFallback;

    /// <summary>
    /// An empty value means there is no call to record. RecordEnd clears it after emitting a
    /// CallEvent.
    /// </summary>
    string _remoteParty = "";
    DateTimeOffset _callStarted;
    bool _inboundCall;
    /// <summary>
    /// The server agent of a ringing inbound call. OnIncomingCall sets it, and answering, rejecting
    /// or the caller's cancel clear it.
    /// </summary>
    SIPServerUserAgent? _pendingCall;

    public PhoneState State { get; private set; } = PhoneState.Offline;

    public event Action<PhoneState, string>? StateChanged;
    public event Action<string, string>? IncomingCall;   // number, name
    public event Action<CallEvent>? CallEnded;
    public event Action<string>? Diagnostics;
    public event Action<string, string>? TextReceived;   // from, body (inbound SIP MESSAGE)

    public bool IsMuted { get => _audio.IsMuted; set => _audio.IsMuted = value; }
    public bool DoNotDisturb { get; set; }

    /// <summary>
    /// State is assigned only here, so State and the StateChanged event always agree.
    /// </summary>
    void Set(PhoneState state, string detail = "")
    {
        State = state;
        StateChanged?.Invoke(state, detail);
    }

    public async Task StartAsync(AppSettings settings, bool fallback = false)
    {
        // Tears down any previous transport, registrar and call first, which also reports Offline
        // before the new registration begins.
        Stop();
        _settings = settings;
        _platform = VoicePlatform.ByKey(settings.PlatformKey);
        // A normal start passes fallback false, which clears the override and therefore resets
        // _triedFallback. The fallback restart passes true and keeps the override, so
        // _triedFallback stays true and the registrar handler cannot retry a second time.
        if (!fallback) _transportOverride = null;
        if (_transportOverride is null) _triedFallback = false;
        DoNotDisturb = settings.DoNotDisturb;
        _audio.InputDeviceIndex = settings.InputDeviceIndex;
        _audio.OutputDeviceIndex = settings.OutputDeviceIndex;

        // Custom platforms take host, port and transport from settings, and a blank custom domain
        // falls back to the host. Lowercasing lets values such as "TLS" or "Tcp" match the switch
        // below.
        string host = _platform.IsCustom ? settings.CustomHost : _platform.ProxyHost;
        int port = _platform.IsCustom ? settings.CustomPort : _platform.ProxyPort;
        string transport = (_transportOverride ?? (_platform.IsCustom ? settings.CustomTransport : _platform.Transport)).ToLowerInvariant();
        string domain = _platform.IsCustom
            ? (string.IsNullOrWhiteSpace(settings.CustomDomain) ? host : settings.CustomDomain)
            : _platform.ResolveDomain(settings.Username);

        if (string.IsNullOrWhiteSpace(host))
        {
            Set(PhoneState.RegistrationFailed, _platform.Name + " has no server configured yet.");
            return;
        }

        _transport = new SIPTransport();

        // Bind the socket explicitly. Leaving it to the library's parameterless
        // overloads does not guarantee an IPv4 socket, so on some boxes the
        // bind ends up on the IPv6 wildcard and packets to the proxy come back
        // "Network is unreachable".
        try
        {
            // Any value other than "tls" or "tcp" opens a UDP channel. The protocol switch further
            // down maps the same way, so the channel and the URIs agree.
            switch (transport)
            {
                case "tls":
                {
                    var cert = SelfSignedCertificate.Create();
                    _transport.AddSIPChannel(new SIPTLSChannel(
                        cert,
                        new IPEndPoint(IPAddress.Any, 0),
                        useDualMode: false,
                        certificateCollection: null,
                        remoteCertificateValidationCallback: null));
                    break;
                }
                case "tcp":
                    _transport.AddSIPChannel(new SIPTCPChannel(
                        new IPEndPoint(IPAddress.Any, 0),
                        useDualMode: false));
                    break;
                default:
                    _transport.AddSIPChannel(new SIPUDPChannel(
                        new IPEndPoint(IPAddress.Any, 0),
                        useDualMode: false));
                    break;
            }
        }
        catch (Exception ex)
        {
            Set(PhoneState.RegistrationFailed, "Could not open a " + transport.ToUpperInvariant() + " socket: " + ex.Message);
            return;
        }

        // These trace hooks only write one Diagnostics line per request or response; they change
        // no state.
        _transport.SIPRequestOutTraceEvent += (local, dst, req) =>
            Diagnostics?.Invoke($"OUT {req.Method} -> {dst}");
        _transport.SIPResponseInTraceEvent += (local, src, resp) =>
            Diagnostics?.Invoke($"IN  {resp.StatusCode} {resp.ReasonPhrase} <- {src}");
        _transport.SIPRequestInTraceEvent += (local, src, req) =>
            Diagnostics?.Invoke($"IN  {req.Method} <- {src}");

        // Inbound SIP MESSAGE is not part of any dialog, so it is claimed
        // here explicitly. Treat it like a read-only instant message: answer
        // 200 and hand the body up.
        _transport.SIPTransportRequestReceived += async (local, remote, request) =>
        {
            // This handler ignores every request method other than MESSAGE.
            if (request.Method != SIPMethodsEnum.MESSAGE) return;
            try
            {
                string from = request.Header.From?.FromURI?.User ?? "unknown";
                string body = request.Body ?? "";
                // The 200 goes out before the body check, so an empty MESSAGE is still
                // acknowledged but raises no TextReceived. Failures only reach Diagnostics,
                // because nothing awaits this handler.
                var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                await _transport.SendResponseAsync(ok);
                if (!string.IsNullOrWhiteSpace(body))
                {
                    Diagnostics?.Invoke($"text from {from}: {body.Length} chars");
                    TextReceived?.Invoke(from, body);
                }
            }
            catch (Exception ex)
            {
                Diagnostics?.Invoke("inbound text failed: " + ex.Message);
            }
        };

        // Logs the endpoint actually bound, which shows the port picked for the port-0 bind.
        foreach (var ch in _transport.GetSIPChannels())
            Diagnostics?.Invoke($"channel  : {ch.ListeningSIPEndPoint} proto={ch.SIPProtocol} secure={ch.IsSecure}");

        string authUser = _platform.ResolveAuthUser(settings.Username);
        _protocol = transport switch
        {
            "tls" => SIPProtocolsEnum.tls,
            "tcp" => SIPProtocolsEnum.tcp,
            _ => SIPProtocolsEnum.udp,
        };

        IPAddress? ip = null;
        try
        {
            // Only the first IPv4 address is used, matching the IPv4-only channel bound above. A
            // host with no IPv4 address ends in the null check below.
            ip = Array.Find(await Dns.GetHostAddressesAsync(host), a => a.AddressFamily == AddressFamily.InterNetwork);
        }
        catch (Exception ex)
        {
            Set(PhoneState.RegistrationFailed, "Could not resolve " + host + ": " + ex.Message);
            return;
        }
        if (ip is null)
        {
            Set(PhoneState.RegistrationFailed, host + " did not resolve to an IPv4 address.");
            return;
        }

        var registrarUri = new SIPURI(authUser, domain, null, SIPSchemesEnum.sip, _protocol);
        _proxyEndPoint = new SIPEndPoint(_protocol, ip, port);

        // One user agent, aimed at the proxy endpoint, handles both inbound and outbound calls.
        _ua = new SIPUserAgent(_transport, _proxyEndPoint, false);
        _ua.OnIncomingCall += OnIncomingCall;
        _ua.OnCallHungup += OnRemoteHangup;

        _registrar = new SIPRegistrationUserAgent(
            _transport,
            _proxyEndPoint,
            registrarUri,
            authUser,
            settings.Password,
            domain,
            host,
            new SIPURI(authUser, "0.0.0.0:0", null, SIPSchemesEnum.sip, _protocol),
            120);
        // Registrar events map straight to states: success shows the domain, and a temporary
        // failure stays in Registering with the reason.
        _registrar.RegistrationSuccessful += (_, _) => Set(PhoneState.Registered, domain);
        _registrar.RegistrationRemoved += (_, _) => Set(PhoneState.Offline, "Registration removed");
        _registrar.RegistrationTemporaryFailure += (_, _, msg) => Set(PhoneState.Registering, msg);
        _registrar.RegistrationFailed += (_, _, msg) =>
        {
            // If registration is refused, try the platform's fallback
            // transport once rather than sit on "Registration failed" forever.
            string? fallback = _platform.FallbackTransport;
            // Retries only when the platform names a fallback, none has been tried since the last
            // normal start, and this run is not itself the fallback. The restart is not awaited
            // because it is launched from inside a registrar event.
            if (!_triedFallback && !string.IsNullOrWhiteSpace(fallback) && _transportOverride is null)
            {
                _triedFallback = true;
                _transportOverride = fallback;
                Diagnostics?.Invoke("registration failed over " + transport.ToUpperInvariant() + ": " + msg);
                Diagnostics?.Invoke("retrying over " + fallback.ToUpperInvariant());
                _ = StartAsync(settings, fallback: true);
                return;
            }
            Set(PhoneState.RegistrationFailed, msg);
        };

        Set(PhoneState.Registering, $"{host} [{ip}]:{port} ({transport.ToUpperInvariant()})");
        _registrar.Start();
    }

    public void Stop()
    {
        // Each teardown step swallows its own exception so one failure cannot skip the rest. The
        // media session reference is simply dropped.
        try { _registrar?.Stop(); } catch { }
        try { _ua?.Hangup(); } catch { }
        try { _transport?.Shutdown(); } catch { }
        _registrar = null;
        _ua = null;
        _transport = null;
        _media = null;
        Set(PhoneState.Offline, "");
    }

    void OnIncomingCall(SIPUserAgent ua, SIPRequest request)
    {
        SIPFromHeader? from = request.Header.From;
        string number = from?.FromURI?.User ?? "unknown";
        string name = from?.FromName ?? "";

        // Do-not-disturb answers at once with 486 Busy Here and logs the call as rejected, without
        // touching the call fields or the state.
        if (DoNotDisturb)
        {
            ua.AcceptCall(request).Reject(SIPResponseStatusCodesEnum.BusyHere, "Do not disturb", null);
            CallEnded?.Invoke(new CallEvent { Number = number, DisplayName = name, Inbound = true, Outcome = "Rejected (DND)" });
            return;
        }

        // AcceptCall yields the server agent that AnswerAsync and Reject act on later; nothing is
        // answered until the user chooses.
        _pendingCall = ua.AcceptCall(request);
        // If the caller gives up first, the call is logged as missed and the phone returns to
        // Registered.
        _pendingCall.CallCancelled += (_, _) =>
        {
            _pendingCall = null;
            CallEnded?.Invoke(new CallEvent { Number = number, DisplayName = name, Inbound = true, Outcome = "Missed" });
            Set(PhoneState.Registered, "");
        };
        _remoteParty = number;
        _inboundCall = true;
        Set(PhoneState.Ringing, number);
        IncomingCall?.Invoke(number, name);
    }

    public async Task<bool> AnswerAsync()
    {
        if (_ua is null || _pendingCall is null) return false;
        // Each answered call gets a fresh media session wired to the shared audio object.
        _media = new VoIPMediaSession(new MediaEndPoints { AudioSource = _audio, AudioSink = _audio });
        bool ok = await _ua.Answer(_pendingCall, _media);
        // Cleared whatever the outcome, so the same pending call cannot be answered twice.
        _pendingCall = null;
        if (ok) { _callStarted = DateTimeOffset.Now; Set(PhoneState.InCall, _remoteParty); }
        else Set(PhoneState.Registered, "Answer failed");
        return ok;
    }

    public void Reject()
    {
        if (_ua is not null && _pendingCall is not null)
        {
            // Decline sends 603. The event carries no display name because only the number was
            // kept.
            _pendingCall.Reject(SIPResponseStatusCodesEnum.Decline, null, null);
            _pendingCall = null;
            CallEnded?.Invoke(new CallEvent { Number = _remoteParty, Inbound = true, Outcome = "Declined" });
            Set(PhoneState.Registered, "");
        }
    }

    public async Task<bool> DialAsync(string destination)
    {
        if (_ua is null || _transport is null) return false;

        // Recomputes the domain from the saved settings the same way StartAsync does.
        string host = _platform.IsCustom ? _settings.CustomHost : _platform.ProxyHost;
        string domain = _platform.IsCustom
            ? (string.IsNullOrWhiteSpace(_settings.CustomDomain) ? host : _settings.CustomDomain)
            : _platform.ResolveDomain(_settings.Username);

        _media = new VoIPMediaSession(new MediaEndPoints { AudioSource = _audio, AudioSink = _audio });
        _remoteParty = destination;
        _inboundCall = false;
        // The start time is taken when dialling begins, so an outbound call's duration includes
        // its ringing time.
        _callStarted = DateTimeOffset.Now;
        Set(PhoneState.Ringing, destination);

        // Authenticate with the same user name that registration uses.
        string authUser = _platform.ResolveAuthUser(_settings.Username);
        // Example: destination 100 with domain D gives sip:100@D over UDP, and
        // sip:100@D;transport=tcp over TCP, because the enum name prints in lower case.
        string destUri = _protocol == SIPProtocolsEnum.udp
            ? "sip:" + destination + "@" + domain
            : $"sip:{destination}@{domain};transport={_protocol}";

        bool ok = await _ua.Call(destUri, authUser, _settings.Password, _media);
        Set(ok ? PhoneState.InCall : PhoneState.Registered, ok ? destination : "Call failed");
        return ok;
    }

    public async Task SendDtmfAsync(char digit)
    {
        if (_ua is null || State is not (PhoneState.InCall or PhoneState.OnHold)) return;
        // Maps keypad characters to DTMF codes: '7' gives 7, '*' gives 10 and '#' gives 11.
        // Anything else becomes 255 and is dropped below.
        byte value = digit switch
        {
            >= '0' and <= '9' => (byte)(digit - '0'),
            '*' => 10,
            '#' => 11,
            _ => 255,
        };
        if (value == 255) return;
        try { await _ua.SendDtmf(value); }
        catch (Exception ex) { Diagnostics?.Invoke("dtmf failed: " + ex.Message); }
    }

    /// <summary>
    /// Fires a SIP MESSAGE (RFC 3428) outside any dialog, built by hand with a
    /// fresh request-URI and a From that carries a tag, then handles the
    /// 401/407 if the platform asks for it.
    /// </summary>
    public async Task<bool> SendTextAsync(string to, string body)
    {
        // Needs the transport and the resolved proxy from StartAsync. Texts go straight to the
        // proxy endpoint outside any dialog.
        if (_transport is null || _proxyEndPoint is null) return false;

        string domain = _platform.IsCustom
            ? (string.IsNullOrWhiteSpace(_settings.CustomDomain) ? _settings.CustomHost : _settings.CustomDomain)
            : _platform.ResolveDomain(_settings.Username);
        string authUser = _platform.ResolveAuthUser(_settings.Username);

        // Every call builds a complete request with a new From tag, so the authenticated retry is
        // a separate request rather than a resend.
        SIPRequest Build(SIPAuthorisationDigest? auth)
        {
            var uri = SIPURI.ParseSIPURI(_protocol == SIPProtocolsEnum.udp
                ? "sip:" + to + "@" + domain
                : $"sip:{to}@{domain};transport={_protocol}");
            var req = SIPRequest.GetRequest(SIPMethodsEnum.MESSAGE, uri,
                new SIPToHeader(null, uri, null),
                new SIPFromHeader(null, new SIPURI(authUser, domain, null), CallProperties.CreateNewTag()));
            req.Header.ContentType = "text/plain;charset=UTF-8";
            req.Body = body;
            req.Header.ContentLength = body.Length;
            if (auth is not null)
                req.Header.AuthenticationHeaders.Add(new SIPAuthenticationHeader(auth));
            return req;
        }

        try
        {
            var response = await SendNonInviteAsync(Build(null));
            if (response is not null && (response.Status == SIPResponseStatusCodesEnum.Unauthorised
                                       || response.Status == SIPResponseStatusCodesEnum.ProxyAuthenticationRequired))
            {
                // Only the first challenge header is answered. The digest gets the request URI and
                // the method so its computed response matches the request that is sent.
                var challenge = response.Header.AuthenticationHeaders.FirstOrDefault()?.SIPDigest;
                if (challenge is null) return false;
                challenge.SetCredentials(authUser, _settings.Password,
                    Build(null).URI.ToString(),
                    SIPMethodsEnum.MESSAGE.ToString());
                // Any 2xx from the retry counts as sent. A second challenge, a failure or a
                // timeout all report false.
                var retry = await SendNonInviteAsync(Build(challenge));
                return retry is not null && retry.StatusCode >= 200 && retry.StatusCode < 300;
            }
            return response is not null && response.StatusCode >= 200 && response.StatusCode < 300;
        }
        catch (Exception ex)
        {
            Diagnostics?.Invoke("send text failed: " + ex.Message);
            return false;
        }
    }

    Task<SIPResponse?> SendNonInviteAsync(SIPRequest request)
    {
        // The task completes with whichever comes first: a final response, a transaction failure
        // (null) or the 10-second timer (null). TrySetResult turns the later ones into no-ops.
        var done = new TaskCompletionSource<SIPResponse?>();
        var tran = new SIPNonInviteTransaction(_transport!, request, _proxyEndPoint!);
        tran.NonInviteTransactionFinalResponseReceived += (_, _, _, resp) => { done.TrySetResult(resp); return Task.FromResult(SocketError.Success); };
        tran.NonInviteTransactionFailed += (_, _) => { done.TrySetResult(null); };
        tran.SendRequest();
        _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => done.TrySetResult(null));
        return done.Task;
    }

    public void Hangup()
    {
        // A ringing call that is not yet active is cancelled, and anything else is hung up. If
        // that throws, a plain hangup is still attempted.
        bool ringing = State == PhoneState.Ringing;
        try
        {
            if (ringing && _ua is { IsCallActive: false })
                _ua.Cancel();
            else
                _ua?.Hangup();
        }
        catch (Exception ex)
        {
            Diagnostics?.Invoke("hangup failed: " + ex.Message);
            try { _ua?.Hangup(); } catch { }
        }
        // The outcome depends only on whether the phone was ringing. RecordEnd's empty-party check
        // keeps a later OnRemoteHangup for the same call from logging it again.
        RecordEnd(ringing ? "Cancelled" : "Completed");
        Set(PhoneState.Registered, "");
    }

    public void Hold()
    {
        if (_ua is null) return;
        // Hold and Resume only need a user agent; they switch the state without checking for an
        // active call.
        _ua.PutOnHold();
        Set(PhoneState.OnHold, _remoteParty);
    }

    public void Resume()
    {
        if (_ua is null) return;
        _ua.TakeOffHold();
        Set(PhoneState.InCall, _remoteParty);
    }

    /// <summary>Blind transfer of the current call.</summary>
    public async Task<bool> TransferAsync(string destination)
    {
        if (_ua is null) return false;
        string domain = _platform.IsCustom
            ? (string.IsNullOrWhiteSpace(_settings.CustomDomain) ? _settings.CustomHost : _settings.CustomDomain)
            : _platform.ResolveDomain(_settings.Username);
        var target = SIPURI.ParseSIPURI(_protocol == SIPProtocolsEnum.udp
            ? "sip:" + destination + "@" + domain
            : $"sip:{destination}@{domain};transport={_protocol}");

        // Waits up to 10 seconds for the transfer result. On success the call is logged with its
        // target and the phone returns to Registered; on failure the state is left unchanged.
        bool ok = await _ua.BlindTransfer(target, TimeSpan.FromSeconds(10), default, null, null, null);
        if (ok) { RecordEnd("Transferred to " + destination); Set(PhoneState.Registered, ""); }
        return ok;
    }

    void OnRemoteHangup(SIPDialogue dialogue)
    {
        RecordEnd("Completed");
        Set(PhoneState.Registered, "");
    }

    void RecordEnd(string outcome)
    {
        // Nothing is recorded without a party, so when several end paths run for one call it is
        // reported once.
        if (string.IsNullOrEmpty(_remoteParty)) return;
        CallEnded?.Invoke(new CallEvent
        {
            Number = _remoteParty,
            Inbound = _inboundCall,
            At = _callStarted,
            Duration = _callStarted == default ? TimeSpan.Zero : DateTimeOffset.Now - _callStarted,
            Outcome = outcome,
        });
        _remoteParty = "";
        _callStarted = default;
    }

    public void Dispose()
    {
        // Stop runs first so the call and the transport stop using the audio object before it is
        // released.
        Stop();
        _audio.Dispose();
    }
}
