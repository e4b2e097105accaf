// Stand-in for the SIPSorcery library, which the package registry does not serve: one call at
// a time, placed or taken, with every request sent through the outbound proxy; only what
// WelleTro's SipService uses.
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

/// <summary>An incoming call, ringing until it is answered or rejected.</summary>
public class SIPServerUserAgent
{
    readonly SIPTransport _transport;
    readonly string _tag = CallProperties.CreateNewTag();

    internal SIPServerUserAgent(SIPTransport transport, SIPRequest invite)
    {
        _transport = transport;
        Invite = invite;
    }

    internal SIPRequest Invite { get; }

    /// <summary>The caller gave up (CANCEL) before the call was answered or rejected.</summary>
    public event Action<SIPServerUserAgent, SIPRequest>? CallCancelled;

    internal void OnCancelled(SIPRequest cancel) => CallCancelled?.Invoke(this, cancel);

    /// <summary>Answered, rejected or cancelled.</summary>
    internal bool IsFinished { get; set; }

    internal SIPDialogue Dialogue => new()
    {
        CallId = Invite.Header.CallId,
        LocalURI = Invite.Header.To!.ToURI,
        LocalTag = _tag,
        RemoteURI = Invite.Header.From!.FromURI,
        RemoteTag = Invite.Header.From.FromTag,
        RemoteTarget = Invite.Header.Contact ?? Invite.Header.From.FromURI,
    };

    internal Task Respond(SIPResponseStatusCodesEnum status, string? reasonPhrase, string[]? customHeaders = null, string? sdp = null)
    {
        var response = SIPResponse.GetResponse(Invite, status, reasonPhrase);
        response.Header.To!.ToTag = _tag;
        response.Header.AddCustom(customHeaders);
        if (sdp is not null) response.SetSessionDescription(sdp, Invite.RemoteSIPEndPoint!.Protocol);
        return _transport.SendResponseAsync(response);
    }

    public void Reject(SIPResponseStatusCodesEnum failureStatus, string? reasonPhrase, string[]? customHeaders)
    {
        IsFinished = true;
        _ = Respond(failureStatus, reasonPhrase, customHeaders);
    }
}

public class SIPUserAgent
{
    readonly SIPTransport _transport;
    readonly SIPEndPoint _outboundProxy;
    SIPDialogue? _dialogue;
    VoIPMediaSession? _media;
    SIPRequest? _calling;
    SIPServerUserAgent? _ringing;

    public SIPUserAgent(SIPTransport transport, SIPEndPoint outboundProxy, bool isTransportExclusive = false)
    {
        _transport = transport;
        _outboundProxy = outboundProxy;
        transport.SIPTransportRequestReceived += OnRequest;
    }

    /// <summary>An INVITE from outside a dialog.</summary>
    public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;

    /// <summary>The far end ended the call.</summary>
    public event Action<SIPDialogue>? OnCallHungup;

    public bool IsCallActive => _dialogue is not null;

    public async Task<bool> Call(string dst, string? username, string? password, VoIPMediaSession mediaSession)
    {
        var uri = SIPURI.ParseSIPURI(dst);
        var invite = SIPRequest.GetRequest(SIPMethodsEnum.INVITE, uri, new SIPToHeader(null, uri, null),
            new SIPFromHeader(null, new SIPURI(username, uri.Host, null), CallProperties.CreateNewTag()));
        invite.SetSessionDescription(mediaSession.CreateDescription(_outboundProxy.Address), _outboundProxy.Protocol);
        _media = mediaSession;
        _calling = invite;
        var response = await _transport.RequestAsync(invite, _outboundProxy, username, password);
        _calling = null;
        if (response is not { StatusCode: >= 200 and < 300 })
        {
            if (response is not null)
                _ = _transport.SendRequestAsync(_outboundProxy, invite.SameTransaction(SIPMethodsEnum.ACK, response.Header.To!));
            mediaSession.Close();
            return false;
        }

        _dialogue = new SIPDialogue
        {
            CallId = invite.Header.CallId,
            LocalURI = invite.Header.From!.FromURI,
            LocalTag = invite.Header.From.FromTag,
            RemoteURI = uri,
            RemoteTag = response.Header.To?.ToTag,
            RemoteTarget = response.Header.Contact ?? uri,
            CSeq = invite.Header.CSeq,
        };
        _ = _transport.SendRequestAsync(_outboundProxy, InDialog(SIPMethodsEnum.ACK, invite.Header.CSeq));
        mediaSession.SetRemoteDescription(response.Body);
        mediaSession.Start();
        return true;
    }

    /// <summary>Cancels the call being placed while it still rings.</summary>
    public void Cancel()
    {
        if (_calling is { } invite)
            _ = _transport.RequestAsync(invite.SameTransaction(SIPMethodsEnum.CANCEL, invite.Header.To!), _outboundProxy);
    }

    /// <summary>Takes an incoming call: it rings at the far end until answered or rejected.</summary>
    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
    {
        var call = new SIPServerUserAgent(_transport, inviteRequest);
        _ringing = call;
        _ = call.Respond(SIPResponseStatusCodesEnum.Ringing, null);
        return call;
    }

    public async Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession mediaSession)
    {
        if (uas.IsFinished) return false;
        uas.IsFinished = true;
        _media = mediaSession;
        mediaSession.SetRemoteDescription(uas.Invite.Body);
        await uas.Respond(SIPResponseStatusCodesEnum.Ok, null, null, mediaSession.CreateDescription(_outboundProxy.Address));
        _dialogue = uas.Dialogue;
        mediaSession.Start();
        return true;
    }

    public void Hangup()
    {
        if (_dialogue is null) return;
        _ = _transport.RequestAsync(InDialog(SIPMethodsEnum.BYE), _outboundProxy);
        EndCall();
    }

    public void PutOnHold() => Reinvite(hold: true);

    public void TakeOffHold() => Reinvite(hold: false);

    /// <summary>Sends an RFC 4733 event code (0-9, 10 for *, 11 for #) as SIP INFO.</summary>
    public async Task SendDtmf(byte key)
    {
        if (_dialogue is null) return;
        // This stub sends the tone as a SIP INFO request with an application/dtmf-relay body,
        // whereas SIPSorcery's SIPUserAgent sends DTMF as RTP telephone events through the media
        // session.
        var info = InDialog(SIPMethodsEnum.INFO);
        info.Header.ContentType = "application/dtmf-relay";
        info.Body = $"Signal={(key < 10 ? key.ToString() : key == 10 ? "*" : "#")}\r\nDuration=160\r\n";
        await _transport.RequestAsync(info, _outboundProxy);
    }

    /// <summary>Asks the far end to call the destination instead (REFER); once it accepts,
    /// this side leaves the call.</summary>
    public async Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct,
        string[]? customHeaders, string? username, string? password)
    {
        if (_dialogue is not { } dialogue) return false;
        var refer = InDialog(SIPMethodsEnum.REFER);
        refer.Header.Other.Add(("Refer-To", $"<{destination}>"));
        refer.Header.AddCustom(customHeaders);
        var answer = _transport.RequestAsync(refer, _outboundProxy, username, password, () => ++dialogue.CSeq);
        if (await Task.WhenAny(answer, Task.Delay(timeout, ct)) != answer
            || await answer is not { StatusCode: >= 200 and < 300 }) return false;
        Hangup();
        return true;
    }

    SIPRequest InDialog(SIPMethodsEnum method, int? cseq = null)
    {
        var dialogue = _dialogue!;
        var request = SIPRequest.GetRequest(method, dialogue.RemoteTarget,
            new SIPToHeader(null, dialogue.RemoteURI, dialogue.RemoteTag),
            new SIPFromHeader(null, dialogue.LocalURI, dialogue.LocalTag));
        request.Header.CallId = dialogue.CallId;
        request.Header.CSeq = cseq ?? ++dialogue.CSeq;
        request.Header.Contact = SIPMessage.LocalContact(_outboundProxy.Protocol);
        return request;
    }

    void Reinvite(bool hold)
    {
        if (_dialogue is null || _media is null) return;
        _media.OnHold = hold;
        var invite = InDialog(SIPMethodsEnum.INVITE);
        invite.SetSessionDescription(_media.CreateDescription(_outboundProxy.Address), _outboundProxy.Protocol);
        _ = Task.Run(async () =>
        {
            if (await _transport.RequestAsync(invite, _outboundProxy) is not null && _dialogue is not null)
                await _transport.SendRequestAsync(_outboundProxy, InDialog(SIPMethodsEnum.ACK, invite.Header.CSeq));
        });
    }

    void EndCall()
    {
        _dialogue = null;
        _media?.Close();
        _media = null;
    }

    Task Respond(SIPRequest request, SIPResponseStatusCodesEnum status) =>
        _transport.SendResponseAsync(SIPResponse.GetResponse(request, status, null));

    async Task OnRequest(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
    {
        var dialogue = _dialogue;
        bool inDialog = dialogue is not null && dialogue.CallId == request.Header.CallId;
        switch (request.Method)
        {
            case SIPMethodsEnum.INVITE when request.Header.To?.ToTag is null:
                OnIncomingCall?.Invoke(this, request);
                break;
            case SIPMethodsEnum.CANCEL when _ringing is { IsFinished: false } call && call.Invite.Header.CallId == request.Header.CallId:
                call.IsFinished = true;
                await Respond(request, SIPResponseStatusCodesEnum.Ok);
                await call.Respond(SIPResponseStatusCodesEnum.RequestTerminated, null);
                call.OnCancelled(request);
                break;
            case SIPMethodsEnum.BYE when inDialog:
                await Respond(request, SIPResponseStatusCodesEnum.Ok);
                EndCall();
                OnCallHungup?.Invoke(dialogue!);
                break;
            case SIPMethodsEnum.INVITE when inDialog && _media is { } media: // hold, resume
                media.SetRemoteDescription(request.Body);
                var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                ok.SetSessionDescription(media.CreateDescription(_outboundProxy.Address), _outboundProxy.Protocol);
                await _transport.SendResponseAsync(ok);
                break;
            case SIPMethodsEnum.INFO or SIPMethodsEnum.NOTIFY when inDialog:
                await Respond(request, SIPResponseStatusCodesEnum.Ok);
                break;
            // An in-dialog REFER gets only a 202 Accepted in this stub, and nothing then calls the
            // Refer-To target or reports the transfer, whereas SIPSorcery's SIPUserAgent acts on
            // the transfer request.
            case SIPMethodsEnum.REFER when inDialog:
                await Respond(request, SIPResponseStatusCodesEnum.Accepted);
                break;
            case SIPMethodsEnum.INVITE or SIPMethodsEnum.BYE or SIPMethodsEnum.CANCEL or SIPMethodsEnum.INFO
                or SIPMethodsEnum.NOTIFY or SIPMethodsEnum.REFER:
                await Respond(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist);
                break;
        }
    }
}
