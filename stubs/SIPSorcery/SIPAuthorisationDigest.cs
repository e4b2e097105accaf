// Stand-in for the SIPSorcery library, which the package registry does not serve: digest
// authentication (RFC 2617, MD5, qop=auth when offered) and the non-INVITE transaction, with
// only what WelleTro's SipService and the rest of this stand-in use.
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP;

public class SIPAuthorisationDigest
{
    readonly Dictionary<string, string> _challenge = new(StringComparer.OrdinalIgnoreCase);
    string _credentials = "";

    /// <summary>A Proxy-Authenticate challenge, answered with Proxy-Authorization.</summary>
    internal bool IsProxy { get; private init; }

    internal static SIPAuthorisationDigest Parse(string challenge, bool isProxy)
    {
        var digest = new SIPAuthorisationDigest { IsProxy = isProxy };
        foreach (Match m in Regex.Matches(challenge, @"(\w+)\s*=\s*(?:""([^""]*)""|([^,\s]+))"))
            digest._challenge[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        return digest;
    }

    public void SetCredentials(string username, string password, string uri, string method)
    {
        static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));

        string realm = _challenge.GetValueOrDefault("realm", ""), nonce = _challenge.GetValueOrDefault("nonce", "");
        bool qop = _challenge.GetValueOrDefault("qop", "").Split(',').Any(q => q.Trim() == "auth");
        string cnonce = CallProperties.CreateNewTag();
        // The challenge's algorithm is never read, so the answer is always MD5, whereas the
        // library also answers SHA-256 challenges.
        string ha1 = Md5($"{username}:{realm}:{password}"), ha2 = Md5($"{method}:{uri}");
        string response = qop ? Md5($"{ha1}:{nonce}:00000001:{cnonce}:auth:{ha2}") : Md5($"{ha1}:{nonce}:{ha2}");

        _credentials = $"Digest username=\"{username}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", response=\"{response}\", algorithm=MD5";
        if (_challenge.TryGetValue("opaque", out var opaque)) _credentials += $", opaque=\"{opaque}\"";
        if (qop) _credentials += $", qop=auth, nc=00000001, cnonce=\"{cnonce}\"";
    }

    public override string ToString() => _credentials;
}

public class SIPAuthenticationHeader(SIPAuthorisationDigest sipDigest)
{
    public SIPAuthorisationDigest SIPDigest { get; } = sipDigest;
}

public class SIPNonInviteTransaction(SIPTransport sipTransport, SIPRequest sipRequest, SIPEndPoint outboundProxy)
{
    public event Func<SIPEndPoint, SIPEndPoint, SIPNonInviteTransaction, SIPResponse, Task<SocketError>>? NonInviteTransactionFinalResponseReceived;
    public event Action<SIPNonInviteTransaction, SocketError>? NonInviteTransactionFailed;

    public void SendRequest() => _ = Task.Run(async () =>
    {
        SIPResponse? response = null;
        try { response = await sipTransport.RequestAsync(sipRequest, outboundProxy); }
        catch (Exception) { } // no connection: failed as when no answer comes
        if (response is null) NonInviteTransactionFailed?.Invoke(this, SocketError.TimedOut);
        else await NonInviteTransactionFinalResponseReceived!.Invoke(sipTransport.GetSIPChannels().First().ListeningSIPEndPoint, outboundProxy, this, response);
    });
}
