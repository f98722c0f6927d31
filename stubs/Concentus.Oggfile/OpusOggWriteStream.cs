// Stand-in for the NuGet package Concentus.Oggfile, which is not served here. Only what
// CallRecorder calls: the constructor, WriteSamples and Finish. It writes a real Ogg Opus
// stream (RFC 3533 pages with CRC, RFC 7845 OpusHead/OpusTags, 48 kHz granule positions,
// end-of-stream flag on the last page). It takes input at the encoder's own sample rate.
using Concentus;

namespace Concentus.Oggfile;

public sealed class OpusOggWriteStream
{
    private const int PacketsPerPage = 50;

    private readonly IOpusEncoder _encoder;
    private readonly Stream _out;
    private readonly bool _leaveOpen;
    private readonly int _frameSize;
    private readonly short[] _frame;
    private readonly byte[] _packet = new byte[4000];
    private readonly List<byte[]> _pagePackets = new();
    private readonly uint _serial = (uint)Random.Shared.Next();
    private readonly int _preSkip;
    private int _frameFill;
    private uint _pageSeq;
    private long _granule;
    private long _inputSamples;
    private bool _finished;

    public OpusOggWriteStream(IOpusEncoder encoder, Stream outputStream, object? fileTags = null,
                              int inputSampleRate = 0, int resamplerQuality = 5, bool leaveOpen = false)
    {
        if (inputSampleRate != 0 && inputSampleRate != encoder.SampleRate)
            throw new ArgumentException("input must be at the encoder's sample rate", nameof(inputSampleRate));
        _encoder = encoder;
        _out = outputStream;
        _leaveOpen = leaveOpen;
        _frameSize = encoder.SampleRate / 50 * encoder.NumChannels;
        _frame = new short[_frameSize];
        _preSkip = encoder.Lookahead * (48000 / encoder.SampleRate);

        var head = new byte[19];
        "OpusHead"u8.CopyTo(head);
        head[8] = 1;
        head[9] = (byte)encoder.NumChannels;
        BitConverter.TryWriteBytes(head.AsSpan(10), (ushort)_preSkip);
        BitConverter.TryWriteBytes(head.AsSpan(12), (uint)encoder.SampleRate);
        WritePage(new[] { head }, 0, 0x02);

        var vendor = "Concentus"u8.ToArray();
        var tags = new byte[8 + 4 + vendor.Length + 4];
        "OpusTags"u8.CopyTo(tags);
        BitConverter.TryWriteBytes(tags.AsSpan(8), vendor.Length);
        vendor.CopyTo(tags, 12);
        WritePage(new[] { tags }, 0, 0);
    }

    public void WriteSamples(short[] data, int offset, int count)
    {
        _inputSamples += count / _encoder.NumChannels;
        while (count > 0)
        {
            int n = Math.Min(count, _frameSize - _frameFill);
            Array.Copy(data, offset, _frame, _frameFill, n);
            _frameFill += n; offset += n; count -= n;
            if (_frameFill == _frameSize) EncodeFrame();
        }
    }

    public void Finish()
    {
        if (_finished) return;
        _finished = true;
        // Pad with silence until the encoder's look-ahead is flushed; the last page's granule
        // then trims the padding: it is where the real audio ends.
        long end = _preSkip + _inputSamples * (48000 / _encoder.SampleRate);
        while (_frameFill > 0 || _granule < end)
        {
            Array.Clear(_frame, _frameFill, _frameSize - _frameFill);
            EncodeFrame();
        }
        WritePage(_pagePackets, end, 0x04);
        _out.Flush();
        if (!_leaveOpen) _out.Dispose();
    }

    private void EncodeFrame()
    {
        int len = _encoder.Encode(_frame, _frameSize / _encoder.NumChannels, _packet, _packet.Length);
        if (_pagePackets.Count == PacketsPerPage)
        {
            WritePage(_pagePackets, _granule, 0);
            _pagePackets.Clear();
        }
        _pagePackets.Add(_packet[..len]);
        _granule += 960;
        _frameFill = 0;
    }

    private void WritePage(IReadOnlyList<byte[]> packets, long granule, byte flags)
    {
        var lacing = new List<byte>();
        foreach (var p in packets)
        {
            for (int left = p.Length; ; left -= 255)
            {
                lacing.Add((byte)Math.Min(left, 255));
                if (left < 255) break;
            }
        }
        var page = new byte[27 + lacing.Count + packets.Sum(p => p.Length)];
        "OggS"u8.CopyTo(page);
        page[5] = flags;
        BitConverter.TryWriteBytes(page.AsSpan(6), granule);
        BitConverter.TryWriteBytes(page.AsSpan(14), _serial);
        BitConverter.TryWriteBytes(page.AsSpan(18), _pageSeq++);
        page[26] = (byte)lacing.Count;
        lacing.CopyTo(page, 27);
        int at = 27 + lacing.Count;
        foreach (var p in packets) { p.CopyTo(page, at); at += p.Length; }
        BitConverter.TryWriteBytes(page.AsSpan(22), Crc(page));
        _out.Write(page);
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
    {
        uint r = (uint)i << 24;
        for (int k = 0; k < 8; k++) r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
        return r;
    }).ToArray();

    private static uint Crc(byte[] page)
    {
        uint crc = 0;
        foreach (var b in page) crc = (crc << 8) ^ CrcTable[(crc >> 24) ^ b];
        return crc;
    }
}
