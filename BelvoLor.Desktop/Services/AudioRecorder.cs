using System.Buffers.Binary;
using BelvoLor.Client.Api;

namespace BelvoLor.Desktop.Services;

/// <summary>The microphone, for dictation: one recording at a time.</summary>
public interface IAudioRecorder
{
    bool IsRecording { get; }

    /// <summary>Raised when the microphone goes away during a recording.</summary>
    event EventHandler DeviceLost;

    /// <exception cref="AudioRecorderException">No microphone, or no access to it.</exception>
    Task StartAsync();

    /// <summary>Ends the recording and hands it over.</summary>
    Task<AudioRecording> StopAsync();

    /// <summary>Ends the recording and throws it away; nothing happens when none is running.</summary>
    Task CancelAsync();
}

/// <summary>One recording as a 16-bit PCM WAV file.</summary>
public sealed class AudioRecording(byte[] wav, TimeSpan duration, int peak)
{
    public byte[] Wav { get; } = wav;

    public TimeSpan Duration { get; } = duration;

    /// <summary>The loudest sample, 0..32767; a quiet room stays in the low hundreds.</summary>
    public int Peak { get; } = peak;

    /// <summary>Wipes the audio, so a discarded recording does not linger in memory.</summary>
    public void Clear() => Array.Clear(Wav);
}

public enum AudioRecorderFailure
{
    /// <summary>Anything else the microphone refused with.</summary>
    Failed,
    NoDevice,
    AccessDenied,
}

public sealed class AudioRecorderException(AudioRecorderFailure failure, string message) : Exception(message)
{
    public AudioRecorderFailure Failure { get; } = failure;
}

/// <summary>
/// The stand-in for the microphone on machines without one: a recording as long as the user held
/// it (at most <see cref="BelvoLorApi.MaxDictation"/>), filled with a quiet 220 Hz tone, 16 kHz mono,
/// loud enough that dictation takes it for speech.
/// </summary>
public sealed class SimulatedAudioRecorder(TimeProvider time) : IAudioRecorder
{
    private const int SampleRate = 16_000;
    private const short Amplitude = 3_000;

    private long? _startedAt;

    public bool IsRecording => _startedAt is not null;

    /// <summary>Never raised: a simulated microphone is never unplugged.</summary>
#pragma warning disable CS0067
    public event EventHandler? DeviceLost;
#pragma warning restore CS0067

    public Task StartAsync()
    {
        if (_startedAt is not null)
            throw new AudioRecorderException(AudioRecorderFailure.Failed, "A recording is already running.");
        _startedAt = time.GetTimestamp();
        return Task.CompletedTask;
    }

    public Task<AudioRecording> StopAsync()
    {
        if (_startedAt is not { } startedAt)
            throw new AudioRecorderException(AudioRecorderFailure.Failed, "No recording is running.");
        _startedAt = null;
        var duration = time.GetElapsedTime(startedAt);
        if (duration > BelvoLorApi.MaxDictation) duration = BelvoLorApi.MaxDictation;
        return Task.FromResult(Tone(duration));
    }

    public Task CancelAsync()
    {
        _startedAt = null;
        return Task.CompletedTask;
    }

    private static AudioRecording Tone(TimeSpan duration)
    {
        int samples = (int)(duration.TotalSeconds * SampleRate);
        var wav = new byte[44 + samples * 2];
        var span = wav.AsSpan();
        "RIFF"u8.CopyTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], wav.Length - 8);
        "WAVEfmt "u8.CopyTo(span[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1); // PCM
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1); // mono
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], samples * 2);
        int peak = 0;
        for (int i = 0; i < samples; i++)
        {
            var sample = (short)(Amplitude * Math.Sin(2 * Math.PI * 220 * i / SampleRate));
            peak = Math.Max(peak, Math.Abs((int)sample));
            BinaryPrimitives.WriteInt16LittleEndian(span[(44 + i * 2)..], sample);
        }

        return new AudioRecording(wav, duration, peak);
    }
}
