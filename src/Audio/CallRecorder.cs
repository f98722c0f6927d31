/*
 * Collects phone-side and remote-side PCM in two in-memory buffers under one lock, then mixes and
 * encodes them once as Ogg Opus. The Add methods append until a finish call runs. After that,
 * incoming audio is dropped and later finish calls write nothing. The mix averages the two streams
 * sample by sample, padding the shorter one with silence, and encodes at 16 kbps in chunks of up
 * to 3200 samples.
 */
using Concentus;
using Concentus.Enums;
using Concentus.Oggfile;
using System.IO;
namespace PhoneAppBridge.Audio;
public sealed class CallRecorder
{
    const int ChunkSamples = 3200;
    readonly MemoryStream _phone = new(), _remote = new();
    readonly object _lock = new();
    bool _finished;

    /// <summary>
    /// Empty chunks are skipped before taking the lock. Audio arriving after finishing is silently
    /// discarded.
    /// </summary>
    public void AddPhonePcm(byte[] pcm) { if (pcm.Length == 0) return; lock (_lock) { if (_finished) return; _phone.Write(pcm, 0, pcm.Length); } }
    public void AddRemotePcm(byte[] pcm) { if (pcm.Length == 0) return; lock (_lock) { if (_finished) return; _remote.Write(pcm, 0, pcm.Length); } }
    public byte[] Finish() { using var ms = new MemoryStream(); return FinishToStream(ms) ? ms.ToArray() : Array.Empty<byte>(); }
    public bool FinishToFile(string outputPath) { using var file = File.Create(outputPath); return FinishToStream(file); }
    bool FinishToStream(Stream sink)
    {
        byte[] phone, remote;
        // Setting the flag and copying both buffers inside the lock lets only one finish proceed,
        // and blocks further appends.
        lock (_lock) { if (_finished) return false; _finished = true; phone = _phone.ToArray(); remote = _remote.ToArray(); }
        // The sample count follows the longer stream. The shorter one reads as silence in
        // MixChunk.
        int n = Math.Max(phone.Length, remote.Length) / VirtualCableAudio.BytesPerSample;
        // With no audio, nothing is encoded and Finish returns an empty array.
        if (n == 0) return false;
        IOpusEncoder encoder = OpusCodecFactory.CreateEncoder(VirtualCableAudio.SampleRate, VirtualCableAudio.Channels, OpusApplication.OPUS_APPLICATION_VOIP);
        encoder.Bitrate = 16000;
        var writer = new OpusOggWriteStream(encoder, sink, null, VirtualCableAudio.SampleRate, 5, true);
        var mixed = new short[ChunkSamples];
        for (int off = 0; off < n; off += ChunkSamples)
        {
            // The final chunk may be partial. For example, n = 7000 gives chunks of 3200, 3200 and
            // 600 samples.
            int count = Math.Min(ChunkSamples, n - off);
            MixChunk(phone, remote, off, count, mixed);
            writer.WriteSamples(mixed, 0, count);
        }
        writer.Finish();
        return true;
    }
    static void MixChunk(byte[] phone, byte[] remote, int sampleOffset, int count, short[] dest)
    {
        for (int i = 0; i < count; i++)
        {
            int byteIndex = (sampleOffset + i) * VirtualCableAudio.BytesPerSample;
            // An index past the end, or a trailing odd byte, reads as silence.
            int p = byteIndex + 1 < phone.Length ? BitConverter.ToInt16(phone, byteIndex) : 0;
            int r = byteIndex + 1 < remote.Length ? BitConverter.ToInt16(remote, byteIndex) : 0;
            // Halving the sum keeps the result within the short range. For example, 30000 and
            // 20000 mix to 25000.
            int mixed = (p + r) / 2;
            if (mixed > short.MaxValue) mixed = short.MaxValue;
            if (mixed < short.MinValue) mixed = short.MinValue;
            dest[i] = (short)mixed;
        }
    }
}
