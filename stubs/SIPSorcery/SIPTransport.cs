// Stand-in for the SIPSorcery library, which the package registry does not serve: the SIP
// transport and its UDP, TCP and TLS channels on real sockets, with only what WelleTro's
// SipService and the rest of this stand-in use.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP;

public class SIPTransport
{
    readonly List<SIPChannel> _channels = [];

    /// <summary>Who waits for the responses to each request sent, by branch and method.</summary>
    readonly ConcurrentDictionary<string, Action<SIPResponse>> _waiting = new();

    /// <summary>Requests already handed up, so that a retransmission is not handed up again.</summary>
    readonly ConcurrentDictionary<string, bool> _seen = new();

    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestOutTraceEvent;
    public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseInTraceEvent;
    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestInTraceEvent;

    /// <summary>Every request that comes in; each handler takes the ones it is for.</summary>
    public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task>? SIPTransportRequestReceived;

    public void AddSIPChannel(SIPChannel channel)
    {
        channel.Received = OnReceived;
        _channels.Add(channel);
        channel.Start();
    }

    public IEnumerable<SIPChannel> GetSIPChannels() => _channels;

    public void Shutdown()
    {
        foreach (var channel in _channels) channel.Close();
    }

    SIPChannel ChannelFor(SIPEndPoint destination) =>
        _channels.Find(c => c.SIPProtocol == destination.Protocol) ?? _channels[0];

    public async Task<SocketError> SendResponseAsync(SIPResponse response)
    {
        var destination = response.RemoteSIPEndPoint!;
        await ChannelFor(destination).SendAsync(destination.GetIPEndPoint(), response);
        return SocketError.Success;
    }

    /// <summary>Sends a request once, as it is: an ACK, or one try of a transaction.</summary>
    internal async Task SendRequestAsync(SIPEndPoint destination, SIPRequest request)
    {
        var channel = ChannelFor(destination);
        request.Header.Vias[0] = Regex.Replace(request.Header.Vias[0], @"^SIP/2\.0/\w+",
            "SIP/2.0/" + channel.SIPProtocol.ToString().ToUpperInvariant());
        SIPRequestOutTraceEvent?.Invoke(channel.ListeningSIPEndPoint, destination, request);
        await channel.SendAsync(destination.GetIPEndPoint(), request);
    }

    /// <summary>Sends a request and returns its final response, or null when none comes. Over UDP
    /// it is sent again, at growing intervals, until a response comes; after a provisional one
    /// the final one is awaited however long it takes (a call ringing). A connection that can't
    /// be made throws.</summary>
    internal async Task<SIPResponse?> RequestAsync(SIPRequest request, SIPEndPoint destination)
    {
        var final = new TaskCompletionSource<SIPResponse?>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool provisional = false;
        string key = request.Header.Branch + request.Method;
        _waiting[key] = response =>
        {
            if (response.StatusCode < 200) provisional = true;
            else final.TrySetResult(response);
        };
        try
        {
            var giveUp = DateTime.UtcNow.AddSeconds(32);
            for (int wait = 500; !final.Task.IsCompleted; wait = Math.Min(wait * 2, 4000))
            {
                if (!provisional)
                {
                    if (DateTime.UtcNow > giveUp) return null;
                    if (wait == 500 || destination.Protocol == SIPProtocolsEnum.udp) await SendRequestAsync(destination, request);
                }
                await Task.WhenAny(final.Task, Task.Delay(wait));
            }
            return await final.Task;
        }
        finally
        {
            _waiting.TryRemove(key, out _);
        }
    }

    /// <summary>As RequestAsync, answering one 401/407 when there are credentials: the request
    /// goes again with a new branch, the next CSeq and the digest. A challenged INVITE is ACKed.</summary>
    internal async Task<SIPResponse?> RequestAsync(SIPRequest request, SIPEndPoint destination,
        string? username, string? password, Func<int>? nextCSeq = null)
    {
        var response = await RequestAsync(request, destination);
        if (username is null
            || response?.Status is not (SIPResponseStatusCodesEnum.Unauthorised or SIPResponseStatusCodesEnum.ProxyAuthenticationRequired)
            || response.Header.AuthenticationHeaders.FirstOrDefault()?.SIPDigest is not { } digest) return response;

        if (request.Method == SIPMethodsEnum.INVITE)
            await SendRequestAsync(destination, request.SameTransaction(SIPMethodsEnum.ACK, response.Header.To!));
        request.Header.Vias[0] = SIPHeader.NewVia();
        request.Header.CSeq = nextCSeq?.Invoke() ?? request.Header.CSeq + 1;
        digest.SetCredentials(username, password ?? "", request.URI.ToString(), request.Method.ToString());
        request.Header.AuthenticationHeaders.Add(new SIPAuthenticationHeader(digest));
        return await RequestAsync(request, destination);
    }

    void OnReceived(SIPChannel channel, IPEndPoint from, string text)
    {
        var remote = new SIPEndPoint(channel.SIPProtocol, from.Address, from.Port);
        SIPMessage message;
        try { message = SIPMessage.Parse(text, remote); }
        catch (Exception) { return; } // not SIP: dropped

        if (message is SIPResponse response)
        {
            SIPResponseInTraceEvent?.Invoke(channel.ListeningSIPEndPoint, remote, response);
            if (_waiting.TryGetValue(response.Header.Branch + response.Header.CSeqMethod, out var waiting)) waiting(response);
        }
        else if (message is SIPRequest request)
        {
            SIPRequestInTraceEvent?.Invoke(channel.ListeningSIPEndPoint, remote, request);
            if (_seen.TryAdd(request.Header.Branch + request.Method, true))
                SIPTransportRequestReceived?.Invoke(channel.ListeningSIPEndPoint, remote, request);
        }
    }
}

public abstract class SIPChannel
{
    public SIPEndPoint ListeningSIPEndPoint { get; protected set; } = null!;
    public SIPProtocolsEnum SIPProtocol { get; protected set; }
    public bool IsSecure { get; protected set; }

    internal Action<SIPChannel, IPEndPoint, string>? Received;

    internal abstract void Start();
    internal abstract void Close();

    /// <summary>Sends the message to the destination, from the address and port that this
    /// channel uses toward it.</summary>
    internal abstract Task SendAsync(IPEndPoint destination, SIPMessage message);

    /// <summary>This machine's address toward a destination.</summary>
    internal static IPAddress LocalAddressFor(IPAddress destination)
    {
        using var probe = new Socket(destination.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(destination, 9);
        return ((IPEndPoint)probe.LocalEndPoint!).Address;
    }
}

public class SIPUDPChannel : SIPChannel
{
    readonly Socket _socket;

    public SIPUDPChannel(IPEndPoint endPoint, bool useDualMode = false)
    {
        _socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        _socket.Bind(endPoint);
        SIPProtocol = SIPProtocolsEnum.udp;
        ListeningSIPEndPoint = new SIPEndPoint(SIPProtocol, endPoint.Address, ((IPEndPoint)_socket.LocalEndPoint!).Port);
    }

    internal override void Start() => _ = Task.Run(async () =>
    {
        var buffer = new byte[65535];
        while (true)
        {
            try
            {
                var got = await _socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0));
                Received?.Invoke(this, (IPEndPoint)got.RemoteEndPoint, Encoding.UTF8.GetString(buffer, 0, got.ReceivedBytes));
            }
            catch (SocketException) { } // an ICMP error for an earlier datagram
            catch (ObjectDisposedException) { return; }
        }
    });

    internal override void Close() => _socket.Dispose();

    internal override async Task SendAsync(IPEndPoint destination, SIPMessage message)
    {
        var local = (IPEndPoint)_socket.LocalEndPoint!;
        if (local.Address.Equals(IPAddress.Any)) local = new IPEndPoint(LocalAddressFor(destination.Address), local.Port);
        await _socket.SendToAsync(message.ToBytes(local), destination);
    }
}

public class SIPTCPChannel : SIPChannel
{
    record Connection(TcpClient Client, Stream Stream);

    readonly TcpListener _listener;

    /// <summary>Open connections by far end, those made and those taken.</summary>
    readonly ConcurrentDictionary<IPEndPoint, Task<Connection>> _connections = new();

    public SIPTCPChannel(IPEndPoint endPoint, bool useDualMode = false) : this(endPoint, SIPProtocolsEnum.tcp) { }

    protected SIPTCPChannel(IPEndPoint endPoint, SIPProtocolsEnum protocol)
    {
        _listener = new TcpListener(endPoint);
        _listener.Start();
        SIPProtocol = protocol;
        IsSecure = protocol == SIPProtocolsEnum.tls;
        ListeningSIPEndPoint = new SIPEndPoint(protocol, endPoint.Address, ((IPEndPoint)_listener.LocalEndpoint).Port);
    }

    /// <summary>The stream to talk over: the connection's own, or TLS over it. The host is the
    /// one the first message is for, that the far end's certificate is checked against.</summary>
    protected virtual Task<Stream> WrapAsync(NetworkStream stream, string host, bool outbound, CancellationToken cancel) =>
        Task.FromResult<Stream>(stream);

    internal override void Start() => _ = Task.Run(async () =>
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; } // closed
            var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
            _connections[remote] = Open(client, remote, "", outbound: false);
        }
    });

    internal override void Close()
    {
        _listener.Stop();
        foreach (var connection in _connections.Values)
            if (connection.IsCompletedSuccessfully) connection.Result.Client.Dispose();
    }

    internal override async Task SendAsync(IPEndPoint destination, SIPMessage message)
    {
        string host = message is SIPRequest request ? request.URI.Host.Split(':')[0] : destination.Address.ToString();
        var opening = _connections.GetOrAdd(destination, d => Open(new TcpClient(d.AddressFamily), d, host, outbound: true));
        Connection connection;
        try { connection = await opening; }
        catch (Exception)
        {
            _connections.TryRemove(KeyValuePair.Create(destination, opening));
            throw;
        }
        var bytes = message.ToBytes((IPEndPoint)connection.Client.Client.LocalEndPoint!);
        lock (connection) connection.Stream.Write(bytes);
    }

    async Task<Connection> Open(TcpClient client, IPEndPoint remote, string host, bool outbound)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            if (outbound) await client.ConnectAsync(remote, timeout.Token);
            var connection = new Connection(client, await WrapAsync(client.GetStream(), host, outbound, timeout.Token));
            _ = ReadAsync(connection, remote);
            return connection;
        }
        catch (Exception)
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Reads messages off a connection, each as long as its Content-Length says.</summary>
    async Task ReadAsync(Connection connection, IPEndPoint remote)
    {
        var chunk = new byte[8192];
        byte[] pending = [];
        try
        {
            int read;
            while ((read = await connection.Stream.ReadAsync(chunk)) > 0)
            {
                pending = [.. pending, .. chunk.AsSpan(0, read)];
                int end;
                while ((end = pending.AsSpan().IndexOf("\r\n\r\n"u8)) >= 0)
                {
                    var length = Regex.Match(Encoding.UTF8.GetString(pending, 0, end), @"(?im)^(?:content-length|l)[ \t]*:[ \t]*(\d+)");
                    int total = end + 4 + (length.Success ? int.Parse(length.Groups[1].Value) : 0);
                    if (pending.Length < total) break;
                    string text = Encoding.UTF8.GetString(pending, 0, total);
                    pending = pending[total..];
                    if (text.Trim().Length > 0) Received?.Invoke(this, remote, text); // not a keep-alive
                }
            }
        }
        catch (Exception) { } // closed
        _connections.TryRemove(remote, out _);
        connection.Client.Dispose();
    }
}

public class SIPTLSChannel : SIPTCPChannel
{
    readonly X509Certificate2 _certificate;
    readonly RemoteCertificateValidationCallback? _validate;

    /// <summary>The certificate is this side's; the far end's is checked by .NET's default
    /// validation unless a callback is given.</summary>
    public SIPTLSChannel(X509Certificate2 certificate, IPEndPoint endPoint, bool useDualMode = false,
        X509Certificate2Collection? certificateCollection = null,
        RemoteCertificateValidationCallback? remoteCertificateValidationCallback = null)
        : base(endPoint, SIPProtocolsEnum.tls)
    {
        _certificate = certificate;
        _validate = remoteCertificateValidationCallback;
    }

    protected override async Task<Stream> WrapAsync(NetworkStream stream, string host, bool outbound, CancellationToken cancel)
    {
        var tls = new SslStream(stream, false, _validate);
        if (outbound)
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                ClientCertificates = [_certificate],
            }, cancel);
        else
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate }, cancel);
        return tls;
    }
}
