// Stand-in for the SIPSorcery library, which the package registry does not serve: keeps a
// registration with a SIP registrar, with only what WelleTro's SipService uses.
namespace SIPSorcery.SIP.App;

public class SIPRegistrationUserAgent(
    SIPTransport sipTransport,
    SIPEndPoint outboundProxy,
    SIPURI sipAccountAOR,
    string authUsername,
    string password,
    string realm,
    string registrarHost,
    SIPURI contactURI,
    int expiry)
{
    readonly string _callId = Guid.NewGuid().ToString("N");
    readonly string _fromTag = CallProperties.CreateNewTag();
    readonly CancellationTokenSource _stop = new();
    int _cseq;
    bool _registered;

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse>? RegistrationRemoved;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;

    /// <summary>Registers, and keeps the registration fresh until Stop.</summary>
    public void Start() => _ = Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            int again;
            try
            {
                var response = await RegisterAsync(expiry);
                if (_stop.IsCancellationRequested) return;
                if (response is null)
                {
                    RegistrationTemporaryFailure?.Invoke(sipAccountAOR, null, $"No answer from the registrar at {registrarHost}.");
                    again = 10;
                }
                else if (response.StatusCode < 300)
                {
                    _registered = true;
                    RegistrationSuccessful?.Invoke(sipAccountAOR, response);
                    again = expiry * 4 / 5;
                }
                else
                {
                    RegistrationFailed?.Invoke(sipAccountAOR, response, $"Registration refused: {response.StatusCode} {response.ReasonPhrase}");
                    return;
                }
            }
            catch (Exception ex)
            {
                if (!_stop.IsCancellationRequested)
                    RegistrationFailed?.Invoke(sipAccountAOR, null, $"Could not connect to {registrarHost}: {ex.Message}");
                return;
            }
            try { await Task.Delay(TimeSpan.FromSeconds(again), _stop.Token); }
            catch (OperationCanceledException) { return; }
        }
    });

    /// <summary>Stops refreshing and, when registered, removes the registration (Expires: 0).</summary>
    public void Stop()
    {
        _stop.Cancel();
        if (!_registered) return;
        _registered = false;
        // Raised here rather than on the pool, so a handler may wait on the thread that called Stop.
        var removal = Task.Run(() => RegisterAsync(0));
        try
        {
            if (removal.Wait(TimeSpan.FromSeconds(3)) && removal.Result is { StatusCode: >= 200 and < 300 } response)
                RegistrationRemoved?.Invoke(sipAccountAOR, response);
        }
        catch (Exception) { } // the registration expires on its own
    }

    /// <summary>Sends REGISTER, answering one challenge with the credentials.</summary>
    async Task<SIPResponse?> RegisterAsync(int expires)
    {
        var registrar = new SIPURI(null, realm, null, sipAccountAOR.Scheme, sipAccountAOR.Protocol);
        var request = SIPRequest.GetRequest(SIPMethodsEnum.REGISTER, registrar,
            new SIPToHeader(null, sipAccountAOR, null), new SIPFromHeader(null, sipAccountAOR, _fromTag));
        request.Header.CallId = _callId;
        request.Header.CSeq = ++_cseq;
        request.Header.Contact = contactURI;
        request.Header.Other.Add(("Expires", expires.ToString()));
        return await sipTransport.RequestAsync(request, outboundProxy, authUsername, password, () => ++_cseq);
    }
}
