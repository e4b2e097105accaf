// Stand-in for the SIPSorcery library, which the package registry does not serve: the audio of
// one call, PCMU over RTP on one UDP socket, with only what WelleTro uses.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SIPSorcery.SIP;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
    public interface IAudioSource
    {
        /// <summary>An encoded sample and its duration in RTP clock units.</summary>
        event Action<uint, byte[]>? OnAudioSourceEncodedSample;

        Task StartAudio();
        Task CloseAudio();
    }

    public interface IAudioSink
    {
        void GotAudioRtp(byte[] payload);
        Task StartAudioSink();
        Task CloseAudioSink();
    }

    public class MediaEndPoints
    {
        public IAudioSource? AudioSource { get; set; }
        public IAudioSink? AudioSink { get; set; }
    }
}

namespace SIPSorcery.Media
{
    public class VoIPMediaSession
    {
        readonly MediaEndPoints _endPoints;
        readonly Socket _rtp = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        readonly uint _ssrc = (uint)Random.Shared.Next();
        IPEndPoint? _remote;
        int _version;
        ushort _sequence;
        uint _timestamp;

        public VoIPMediaSession(MediaEndPoints mediaEndPoint)
        {
            _endPoints = mediaEndPoint;
            _rtp.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        /// <summary>On hold nothing is sent, and the SDP says sendonly.</summary>
        internal bool OnHold { get; set; }

        /// <summary>This side's SDP (offer or answer): PCMU at this machine's address toward the far end.</summary>
        internal string CreateDescription(IPAddress farEnd)
        {
            var local = SIPChannel.LocalAddressFor(_remote?.Address ?? farEnd);
            int port = ((IPEndPoint)_rtp.LocalEndPoint!).Port;
            return $"v=0\r\no=- {_ssrc} {++_version} IN IP4 {local}\r\ns=-\r\nc=IN IP4 {local}\r\nt=0 0\r\n"
                + $"m=audio {port} RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\na={(OnHold ? "sendonly" : "sendrecv")}\r\n";
        }

        internal void SetRemoteDescription(string? sdp)
        {
            var address = Regex.Match(sdp ?? "", @"c=IN IP4 (\S+)");
            var port = Regex.Match(sdp ?? "", @"m=audio (\d+)");
            if (address.Success && port.Success && IPAddress.TryParse(address.Groups[1].Value, out var ip))
                _remote = new IPEndPoint(ip, int.Parse(port.Groups[1].Value));
        }

        internal void Start()
        {
            if (_endPoints.AudioSource is { } source)
            {
                source.OnAudioSourceEncodedSample += Send;
                source.StartAudio();
            }
            _endPoints.AudioSink?.StartAudioSink();
            _ = Task.Run(async () =>
            {
                var packet = new byte[2048];
                try
                {
                    while (true)
                    {
                        int length = await _rtp.ReceiveAsync(packet);
                        int header = 12 + 4 * (packet[0] & 0x0F);
                        if (length > header) _endPoints.AudioSink?.GotAudioRtp(packet[header..length]);
                    }
                }
                catch (Exception) { } // closed with the call
            });
        }

        void Send(uint duration, byte[] sample)
        {
            if (OnHold || _remote is not { } remote) return;
            var packet = new byte[12 + sample.Length];
            packet[0] = 0x80; // version 2; payload type 0, PCMU
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), _sequence++);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), _timestamp);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
            sample.CopyTo(packet, 12);
            _timestamp += duration;
            try { _rtp.SendTo(packet, remote); }
            catch (Exception) { } // the far end is not listening yet, or the call has ended
        }

        internal void Close()
        {
            if (_endPoints.AudioSource is { } source)
            {
                source.OnAudioSourceEncodedSample -= Send;
                source.CloseAudio();
            }
            _endPoints.AudioSink?.CloseAudioSink();
            _rtp.Dispose();
        }
    }
}
