/*
 * Carries a call's audio between RTP and the sound devices. Microphone buffers of 16-bit PCM are
 * μ-law encoded, one byte per sample, and raised through OnAudioSourceEncodedSample. Received
 * μ-law payloads are decoded back to 16-bit samples and queued for the speaker. StartAudio and
 * StartAudioSink open the two devices separately, and GotAudioRtp does nothing until the sink has
 * started.
 */
using NAudio.Codecs;
using NAudio.Wave;
using SIPSorceryMedia.Abstractions;

namespace WelleTro.Services;

/// <summary>The microphone and speaker of a call: 8 kHz mono PCMU in 20 ms frames. A device
/// that can't be opened leaves that direction silent and the call goes on.</summary>
public sealed class SoftphoneAudio : IAudioSource, IAudioSink, IDisposable
{
    /// <summary>
    /// At 8000 samples a second, 16-bit and mono, a 20 ms buffer holds 160 samples, which is 320
    /// bytes.
    /// </summary>
    static readonly WaveFormat Format = new(8000, 16, 1);

    WaveInEvent? _microphone;
    WaveOutEvent? _speaker;
    BufferedWaveProvider? _playback;

    public int InputDeviceIndex { get; set; }
    public int OutputDeviceIndex { get; set; }
    public bool IsMuted { get; set; }

    public event Action<uint, byte[]>? OnAudioSourceEncodedSample;

    public Task StartAudio()
    {
        try
        {
            _microphone = new WaveInEvent { DeviceNumber = InputDeviceIndex, WaveFormat = Format, BufferMilliseconds = 20 };
            _microphone.DataAvailable += (_, e) =>
            {
                if (IsMuted) return;
                // Two PCM bytes become one μ-law byte, so 320 bytes recorded give 160 encoded
                // bytes.
                var encoded = new byte[e.BytesRecorded / 2];
                for (int i = 0; i < encoded.Length; i++)
                    encoded[i] = MuLawEncoder.LinearToMuLawSample(BitConverter.ToInt16(e.Buffer, i * 2));
                OnAudioSourceEncodedSample?.Invoke((uint)encoded.Length, encoded);
            };
            _microphone.StartRecording();
        }
        catch (Exception)
        {
            CloseAudio();
        }
        return Task.CompletedTask;
    }

    public Task StartAudioSink()
    {
        try
        {
            // When the buffer is full, new audio is dropped instead of throwing, which caps how
            // far playback can fall behind.
            _playback = new BufferedWaveProvider(Format) { DiscardOnBufferOverflow = true };
            _speaker = new WaveOutEvent { DeviceNumber = OutputDeviceIndex };
            _speaker.Init(_playback);
            _speaker.Play();
        }
        catch (Exception)
        {
            CloseAudioSink();
        }
        return Task.CompletedTask;
    }

    public void GotAudioRtp(byte[] payload)
    {
        if (_speaker is null || _playback is null) return;
        // Each μ-law byte decodes to a 16-bit sample, so 160 payload bytes give 320 PCM bytes.
        var pcm = new byte[payload.Length * 2];
        for (int i = 0; i < payload.Length; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), MuLawDecoder.MuLawToLinearSample(payload[i]));
        _playback.AddSamples(pcm, 0, pcm.Length);
    }

    public Task CloseAudio()
    {
        try { _microphone?.Dispose(); } catch (Exception) { }
        _microphone = null;
        return Task.CompletedTask;
    }

    public Task CloseAudioSink()
    {
        try { _speaker?.Dispose(); } catch (Exception) { }
        _speaker = null;
        _playback = null;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        CloseAudio();
        CloseAudioSink();
    }
}
