using Concentus;
using PhoneAppBridge.Audio;
using PhoneAppBridge.Recording;
using System.Text.Json;

namespace PhoneAppBridge.Tests;

public class RecordingTests
{
    internal static CallRecorder RecorderWithTone(int samples)
    {
        // 16-bit mono PCM takes two bytes per sample, so 16000 samples fill 32000 bytes.
        var pcm = new byte[samples * 2];
        for (int i = 0; i < samples; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(Math.Sin(i * 0.17) * 8000));
        var recorder = new CallRecorder();
        recorder.AddPhonePcm(pcm);
        // The remote side gets half as many samples, so the two sources differ in length.
        recorder.AddRemotePcm(pcm[..(pcm.Length / 2)]);
        return recorder;
    }

    /// <summary>Splits an Ogg stream into (flags, granule, packets), checking each page's CRC.</summary>
    internal static List<(byte flags, long granule, List<byte[]> packets)> ReadOgg(byte[] ogg)
    {
        var pages = new List<(byte, long, List<byte[]>)>();
        for (int at = 0; at < ogg.Length;)
        {
            Assert.Equal("OggS", System.Text.Encoding.ASCII.GetString(ogg, at, 4));
            // Header byte 26 is the segment count and the lacing values start at byte 27. The body
            // length is the sum of those values.
            int segs = ogg[at + 26], body = 0;
            for (int i = 0; i < segs; i++) body += ogg[at + 27 + i];
            var page = ogg[at..(at + 27 + segs + body)];
            uint stored = BitConverter.ToUInt32(page, 22);
            // The Ogg CRC is computed with its own field zeroed.
            Array.Clear(page, 22, 4);
            uint crc = 0;
            foreach (var b in page)
            {
                crc ^= (uint)b << 24;
                // This is the Ogg CRC-32: polynomial 0x04C11DB7, MSB first, starting from 0, with
                // no reflection and no final xor.
                for (int k = 0; k < 8; k++) crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
            Assert.Equal(stored, crc);
            var packets = new List<byte[]>();
            var current = new List<byte>();
            int data = 27 + segs;
            for (int i = 0; i < segs; i++)
            {
                int len = page[27 + i];
                current.AddRange(page[data..(data + len)]);
                data += len;
                // A lacing value of 255 continues the packet into the next segment, and anything
                // shorter ends it.
                if (len < 255) { packets.Add(current.ToArray()); current.Clear(); }
            }
            // Byte 5 holds the header-type flags and bytes 6 to 13 the granule position.
            pages.Add((page[5], BitConverter.ToInt64(page, 6), packets));
            at += page.Length;
        }
        return pages;
    }

    [Fact]
    public void FinalizedCall_BecomesPendingOggOpusFileWithSidecar()
    {
        var dir = Path.Combine(TestHome.Dir, "spool-" + Guid.NewGuid().ToString("N"));
        using var spool = new RecordingSpool(new RecordingUploadService(() => null, () => false), () => ("dev", "secret"), dir);

        Assert.True(spool.TryFinalizeRecording("call-1", RecorderWithTone(16000), 1000, "dev-1"));
        Assert.Equal(1, spool.PendingCount());

        var pages = ReadOgg(File.ReadAllBytes(Path.Combine(dir, "call-1.ogg")));
        // 0x02 marks the beginning of the stream.
        Assert.Equal(0x02, pages[0].flags);
        var head = pages[0].packets.Single();
        Assert.Equal("OpusHead", System.Text.Encoding.ASCII.GetString(head, 0, 8));
        // OpusHead keeps pre-skip at offset 10 and the input sample rate at offset 12.
        Assert.Equal(16000u, BitConverter.ToUInt32(head, 12));
        Assert.Equal("OpusTags", System.Text.Encoding.ASCII.GetString(pages[1].packets.Single(), 0, 8));
        Assert.Equal(0x04, pages[^1].flags);
        int preSkip = BitConverter.ToUInt16(head, 10);
        // Opus granules always count 48 kHz samples, so one second gives pre-skip + 48000.
        Assert.Equal(preSkip + 48000, pages[^1].granule);

        var decoder = OpusCodecFactory.CreateDecoder(16000, 1);
        var pcm = new short[960];
        // Pages 0 and 1 hold the headers. A 16 kHz decoder yields a third of the 48 kHz count,
        // hence the ×3 below.
        int decoded = pages.Skip(2).SelectMany(p => p.packets).Sum(p => decoder.Decode(p, pcm, 960));
        Assert.True(decoded * 3 >= preSkip + 48000);

        var meta = JsonSerializer.Deserialize<RecordingSpool.Meta>(File.ReadAllText(Path.Combine(dir, "call-1.json")))!;
        Assert.Equal(("call-1", "dev-1", 1000L, 0), (meta.CallId, meta.DeviceId, meta.DurationMs, meta.Attempts));

        // An empty recording must produce no file and must leave the pending count unchanged.
        Assert.False(spool.TryFinalizeRecording("call-2", new CallRecorder(), 0, "dev-1"));
        Assert.False(File.Exists(Path.Combine(dir, "call-2.ogg")));
        Assert.Equal(1, spool.PendingCount());

        // When the sidecar write fails, the .ogg must not be left behind either.
        Directory.CreateDirectory(Path.Combine(dir, "call-3.json"));   // the sidecar cannot be written
        Assert.False(spool.TryFinalizeRecording("call-3", RecorderWithTone(16000), 1000, "dev-1"));
        Assert.False(File.Exists(Path.Combine(dir, "call-3.ogg")));
    }
}
