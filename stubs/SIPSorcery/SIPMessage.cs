// Stand-in for the SIPSorcery library, which the package registry does not serve: SIP
// requests, responses and their headers as RFC 3261 writes them, with only what WelleTro's
// SipService and the rest of this stand-in use.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP;

/// <summary>
/// Only udp, tcp and tls are listed here; SIPSorcery's enum also has ws and wss.
/// </summary>
public enum SIPProtocolsEnum { udp, tcp, tls }

public enum SIPSchemesEnum { sip, sips }

/// <summary>
/// SIPSorcery's enum also has OPTIONS, SUBSCRIBE, PRACK and UPDATE, among others. In this stub,
/// parsing those methods gives UNKNOWN.
/// </summary>
public enum SIPMethodsEnum { UNKNOWN, REGISTER, INVITE, ACK, BYE, CANCEL, MESSAGE, INFO, REFER, NOTIFY }

/// <summary>
/// Only the codes used here are named. SIPSorcery's enum names many more, such as 100 Trying and
/// 404 NotFound; any other code still casts to this type.
/// </summary>
public enum SIPResponseStatusCodesEnum
{
    Ringing = 180,
    Ok = 200,
    Accepted = 202,
    Unauthorised = 401,
    ProxyAuthenticationRequired = 407,
    CallLegTransactionDoesNotExist = 481,
    BusyHere = 486,
    RequestTerminated = 487,
    Decline = 603,
}

public static class CallProperties
{
    public static string CreateNewTag() => Guid.NewGuid().ToString("N")[..10];

    internal static string CreateBranchId() => "z9hG4bK" + Guid.NewGuid().ToString("N")[..16];
}

public record SIPEndPoint(SIPProtocolsEnum Protocol, IPAddress Address, int Port)
{
    internal IPEndPoint GetIPEndPoint() => new(Address, Port);

    public override string ToString() => $"{Protocol}:{Address}:{Port}";
}

public class SIPURI
{
    public SIPURI(string? user, string host, string? paramsAndHeaders,
        SIPSchemesEnum scheme = SIPSchemesEnum.sip, SIPProtocolsEnum protocol = SIPProtocolsEnum.udp)
    {
        User = user;
        Host = host;
        Parameters = paramsAndHeaders ?? "";
        Scheme = scheme;
        Protocol = protocol;
    }

    public SIPSchemesEnum Scheme { get; }
    public string? User { get; }

    /// <summary>The host, with the port when there is one.</summary>
    public string Host { get; }

    public SIPProtocolsEnum Protocol { get; }

    /// <summary>Parameters other than transport, each with its leading ';'.</summary>
    public string Parameters { get; }

    public static SIPURI ParseSIPURI(string uri)
    {
        int colon = uri.IndexOf(':'), semicolon = uri.IndexOf(';');
        string address = semicolon < 0 ? uri[(colon + 1)..] : uri[(colon + 1)..semicolon];
        string parameters = semicolon < 0 ? "" : uri[semicolon..];
        var transport = Regex.Match(parameters, @";transport=(\w+)", RegexOptions.IgnoreCase);
        var protocol = transport.Success
            ? Enum.Parse<SIPProtocolsEnum>(transport.Groups[1].Value.ToLowerInvariant())
            : SIPProtocolsEnum.udp;
        int at = address.IndexOf('@');
        return new SIPURI(at < 0 ? null : address[..at], address[(at + 1)..], transport.Success ? parameters.Replace(transport.Value, "") : parameters,
            Enum.Parse<SIPSchemesEnum>(uri[..colon], ignoreCase: true), protocol);
    }

    public override string ToString() =>
        $"{Scheme}:{(User is null ? "" : User + "@")}{Host}"
        + (Protocol == SIPProtocolsEnum.udp ? "" : ";transport=" + Protocol) + Parameters;
}

public class SIPFromHeader(string? fromName, SIPURI fromURI, string? fromTag)
{
    public string? FromName { get; } = fromName;
    public SIPURI FromURI { get; } = fromURI;
    public string? FromTag { get; } = fromTag;

    public override string ToString() => SIPHeader.NameAddress(FromName, FromURI, FromTag);
}

public class SIPToHeader(string? toName, SIPURI toURI, string? toTag)
{
    public string? ToName { get; } = toName;
    public SIPURI ToURI { get; } = toURI;
    public string? ToTag { get; set; } = toTag;

    public override string ToString() => SIPHeader.NameAddress(ToName, ToURI, ToTag);
}

public class SIPHeader
{
    public List<string> Vias { get; } = [];
    public SIPFromHeader? From { get; set; }
    public SIPToHeader? To { get; set; }
    public string CallId { get; set; } = "";
    public int CSeq { get; set; }
    public SIPMethodsEnum CSeqMethod { get; set; }
    public SIPURI? Contact { get; set; }
    public string? ContentType { get; set; }

    /// <summary>What was set; the length written is always the body's UTF-8 byte count.</summary>
    public int ContentLength { get; set; }

    /// <summary>Challenges in a response, credentials in a request.</summary>
    public List<SIPAuthenticationHeader> AuthenticationHeaders { get; } = [];

    /// <summary>Every other header, as name and value.</summary>
    public List<(string Name, string Value)> Other { get; } = [];

    internal string Branch => Parameter(Vias.FirstOrDefault() ?? "", "branch") ?? "";

    internal static string NewVia() => $"SIP/2.0/UDP 0.0.0.0:0;branch={CallProperties.CreateBranchId()};rport";

    internal static string NameAddress(string? name, SIPURI uri, string? tag) =>
        (name is null ? "" : $"\"{name}\" ") + $"<{uri}>" + (tag is null ? "" : ";tag=" + tag);

    internal static string? Parameter(string value, string name) =>
        Regex.Match(value, $@";\s*{name}=([^;,\s]+)", RegexOptions.IgnoreCase) is { Success: true } m ? m.Groups[1].Value : null;

    static (string? Name, SIPURI URI, string? Tag) ParseNameAddress(string value)
    {
        int open = value.IndexOf('<'), close = value.IndexOf('>');
        string name = open > 0 ? value[..open].Trim().Trim('"') : "";
        string uri = open >= 0 ? value[(open + 1)..close] : value.Split(';')[0];
        string rest = open >= 0 ? value[(close + 1)..] : value[uri.Length..];
        return (name.Length == 0 ? null : name, SIPURI.ParseSIPURI(uri.Trim()), Parameter(rest, "tag"));
    }

    /// <summary>Adds headers given as "Name: value".</summary>
    internal void AddCustom(string[]? headers)
    {
        foreach (var header in headers ?? [])
            Other.Add((header[..header.IndexOf(':')].Trim(), header[(header.IndexOf(':') + 1)..].Trim()));
    }

    internal void Write(StringBuilder text, bool request, int contentLength)
    {
        void Add(string name, object? value)
        {
            if (value is not null) text.Append(name).Append(": ").Append(value).Append("\r\n");
        }

        foreach (var via in Vias) Add("Via", via);
        Add("From", From);
        Add("To", To);
        Add("Call-ID", CallId);
        Add("CSeq", $"{CSeq} {CSeqMethod}");
        if (request) Add("Max-Forwards", 70);
        if (Contact is not null) Add("Contact", $"<{Contact}>");
        foreach (var auth in AuthenticationHeaders)
            Add(auth.SIPDigest.IsProxy ? "Proxy-Authorization" : "Authorization", auth.SIPDigest);
        foreach (var (name, value) in Other) Add(name, value);
        Add("Content-Type", ContentType);
        Add("Content-Length", contentLength);
    }

    internal static SIPHeader Parse(IEnumerable<string> lines)
    {
        var header = new SIPHeader();
        foreach (var line in lines)
        {
            int colon = line.IndexOf(':');
            if (colon <= 0) continue;
            string name = line[..colon].Trim(), value = line[(colon + 1)..].Trim();
            switch (name.ToLowerInvariant())
            {
                case "via" or "v":
                    header.Vias.AddRange(value.Split(',').Select(v => v.Trim()));
                    break;
                case "from" or "f":
                    var from = ParseNameAddress(value);
                    header.From = new SIPFromHeader(from.Name, from.URI, from.Tag);
                    break;
                case "to" or "t":
                    var to = ParseNameAddress(value);
                    header.To = new SIPToHeader(to.Name, to.URI, to.Tag);
                    break;
                case "call-id" or "i":
                    header.CallId = value;
                    break;
                case "cseq":
                    var cseq = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    header.CSeq = int.Parse(cseq[0]);
                    header.CSeqMethod = Enum.TryParse<SIPMethodsEnum>(cseq[1], out var method) ? method : SIPMethodsEnum.UNKNOWN;
                    break;
                case "contact" or "m":
                    if (value != "*") header.Contact = ParseNameAddress(value).URI;
                    break;
                case "content-type" or "c":
                    header.ContentType = value;
                    break;
                case "content-length" or "l":
                    header.ContentLength = int.Parse(value);
                    break;
                case "www-authenticate" or "proxy-authenticate":
                    header.AuthenticationHeaders.Add(new SIPAuthenticationHeader(
                        SIPAuthorisationDigest.Parse(value, isProxy: name.StartsWith('P') || name.StartsWith('p'))));
                    break;
                default:
                    header.Other.Add((name, value));
                    break;
            }
        }
        return header;
    }
}

/// <summary>What requests and responses share: headers, a body, and the far end they came from
/// or go to.</summary>
public abstract class SIPMessage
{
    public SIPHeader Header { get; set; } = new();
    public string? Body { get; set; }
    internal SIPEndPoint? RemoteSIPEndPoint { get; set; }

    internal abstract string FirstLine { get; }

    /// <summary>This side's Contact, its address filled in as it is sent.</summary>
    internal static SIPURI LocalContact(SIPProtocolsEnum protocol) => new(null, "0.0.0.0:0", null, SIPSchemesEnum.sip, protocol);

    internal void SetSessionDescription(string sdp, SIPProtocolsEnum protocol)
    {
        Header.Contact = LocalContact(protocol);
        Header.ContentType = "application/sdp";
        Body = sdp;
    }

    /// <summary>The message as sent, with 0.0.0.0:0 (in Via and Contact) made the address and
    /// port that the channel really uses.</summary>
    internal byte[] ToBytes(IPEndPoint local)
    {
        var body = Encoding.UTF8.GetBytes(Body ?? "");
        var text = new StringBuilder(FirstLine).Append("\r\n");
        Header.Write(text, this is SIPRequest, body.Length);
        text.Append("\r\n").Replace("0.0.0.0:0", local.ToString());
        return [.. Encoding.UTF8.GetBytes(text.ToString()), .. body];
    }

    internal static SIPMessage Parse(string text, SIPEndPoint remote)
    {
        int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var lines = text[..end].Split("\r\n");
        SIPMessage message;
        var first = lines[0].Split(' ', 3);
        if (first[0].StartsWith("SIP/"))
            message = new SIPResponse { StatusCode = int.Parse(first[1]), ReasonPhrase = first.Length > 2 ? first[2] : "" };
        else
            message = new SIPRequest
            {
                Method = Enum.TryParse<SIPMethodsEnum>(first[0], out var method) ? method : SIPMethodsEnum.UNKNOWN,
                URI = SIPURI.ParseSIPURI(first[1]),
            };
        message.Header = SIPHeader.Parse(lines.Skip(1));
        message.Body = text[(end + 4)..];
        message.RemoteSIPEndPoint = remote;
        return message;
    }
}

public class SIPRequest : SIPMessage
{
    public SIPMethodsEnum Method { get; set; }
    public SIPURI URI { get; set; } = null!;

    internal override string FirstLine => $"{Method} {URI} SIP/2.0";

    public static SIPRequest GetRequest(SIPMethodsEnum method, SIPURI uri, SIPToHeader to, SIPFromHeader from)
    {
        var request = new SIPRequest { Method = method, URI = uri };
        request.Header.Vias.Add(SIPHeader.NewVia());
        request.Header.From = from;
        request.Header.To = to;
        request.Header.CallId = Guid.NewGuid().ToString("N");
        request.Header.CSeq = 1;
        request.Header.CSeqMethod = method;
        return request;
    }

    /// <summary>A CANCEL or ACK of this INVITE: its branch, Call-ID and CSeq number.</summary>
    internal SIPRequest SameTransaction(SIPMethodsEnum method, SIPToHeader to)
    {
        var request = GetRequest(method, URI, to, Header.From!);
        request.Header.Vias[0] = Header.Vias[0];
        request.Header.CallId = Header.CallId;
        request.Header.CSeq = Header.CSeq;
        return request;
    }
}

public class SIPResponse : SIPMessage
{
    public int StatusCode { get; set; }
    public SIPResponseStatusCodesEnum Status => (SIPResponseStatusCodesEnum)StatusCode;
    public string ReasonPhrase { get; set; } = "";

    internal override string FirstLine => $"SIP/2.0 {StatusCode} {ReasonPhrase}";

    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var response = new SIPResponse
        {
            StatusCode = (int)status,
            // Ok -> "OK", BusyHere -> "Busy Here".
            ReasonPhrase = reasonPhrase ?? (status == SIPResponseStatusCodesEnum.Ok ? "OK" : Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " ")),
            RemoteSIPEndPoint = request.RemoteSIPEndPoint,
        };
        var to = request.Header.To!;
        response.Header.Vias.AddRange(request.Header.Vias);
        response.Header.From = request.Header.From;
        response.Header.To = new SIPToHeader(to.ToName, to.ToURI, to.ToTag ?? CallProperties.CreateNewTag());
        response.Header.CallId = request.Header.CallId;
        response.Header.CSeq = request.Header.CSeq;
        response.Header.CSeqMethod = request.Header.CSeqMethod;
        return response;
    }
}

/// <summary>A call that stands: what in-dialog requests are built from.</summary>
public class SIPDialogue
{
    public string CallId { get; init; } = "";
    public SIPURI LocalURI { get; init; } = null!;
    public string? LocalTag { get; init; }
    public SIPURI RemoteURI { get; init; } = null!;
    public string? RemoteTag { get; init; }

    /// <summary>The far end's Contact, the Request-URI of in-dialog requests.</summary>
    public SIPURI RemoteTarget { get; init; } = null!;

    public int CSeq { get; set; }
}
