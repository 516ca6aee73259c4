using System.Buffers.Binary;
using System.Text;
using LorveLor;

namespace LorveLor.Tests;

public class Mp4RecorderTests
{
    static readonly byte[] Sps = [0x67, 0x42, 0xC0, 0x1F, 0xDA, 0x02, 0x80, 0xBF, 0xE5];
    static readonly byte[] Pps = [0x68, 0xCE, 0x3C, 0x80];
    static readonly byte[] Idr = [0x65, 0x88, 0x84, 0x21, 0xA0];
    static readonly byte[] Slice = [0x41, 0x9A, 0x24, 0x6C];
    static readonly byte[] Aud = [0x09, 0xF0];

    /// <summary>
    /// Each NAL is prefixed with the 4-byte start code.
    /// </summary>
    static byte[] AnnexB(params byte[][] nals) =>
        nals.SelectMany(n => new byte[] { 0, 0, 0, 1 }.Concat(n)).ToArray();

    static async Task<byte[]> Record(Action<Mp4Recorder> feed)
    {
        // A unique name per call. The finally deletes the file even when the recorder or an
        // assertion throws.
        var path = Path.Combine(Path.GetTempPath(), $"lv-rec-{Guid.NewGuid():N}.mp4");
        try
        {
            // Frame size 640×360. The last callback's argument is ignored.
            var rec = new Mp4Recorder(path, hevc: false, () => (640, 360), _ => { });
            feed(rec);
            // Disposing writes out the last open fragment, so the file is only read after it.
            await rec.DisposeAsync();
            return File.ReadAllBytes(path);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// A box spans Start to End, including its 8-byte header (32-bit size, 4-char type). Body is
    /// the first byte after that header.
    /// </summary>
    record Box(string Type, int Start, int End)
    {
        public int Body => Start + 8;
    }

    static List<Box> Boxes(byte[] b, int start, int end)
    {
        var list = new List<Box>();
        while (start < end)
        {
            int size = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(start));
            // A size below 8, or one running past the parent, fails here. The 64-bit "largesize"
            // form (size 1) is not handled.
            Assert.InRange(size, 8, end - start);
            list.Add(new(Encoding.ASCII.GetString(b, start + 4, 4), start, start + size));
            start += size;
        }
        return list;
    }

    static Box Child(byte[] b, Box parent, string type) => Boxes(b, parent.Body, parent.End).Single(x => x.Type == type);
    static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));

    /// <summary>One parsed fragment: sequence, decode time and (duration, size, flags) per sample.</summary>
    static (uint Seq, ulong Tfdt, List<(uint Dur, uint Size, uint Flags)> Samples) Fragment(byte[] b, Box moof, Box mdat)
    {
        Assert.Equal(("moof", "mdat"), (moof.Type, mdat.Type));
        var traf = Child(b, moof, "traf");
        // Track ID, after the 4 bytes of version and flags: track 1.
        Assert.Equal(1u, U32(b, Child(b, traf, "tfhd").Body + 4));
        var tfdt = Child(b, traf, "tfdt");
        // Version 1 means a 64-bit decode time, read at Body + 4.
        Assert.Equal(1, b[tfdt.Body]);
        var trun = Child(b, traf, "trun");
        // The trun body holds version/flags, the sample count and the data offset (4 bytes each),
        // then 12 bytes per sample: duration, size, flags.
        int n = (int)U32(b, trun.Body + 4);
        // The data offset counts from the moof and must land on the mdat payload.
        Assert.Equal(mdat.Body - moof.Start, (int)U32(b, trun.Body + 8));
        var samples = Enumerable.Range(0, n)
            .Select(i => trun.Body + 12 + i * 12)
            .Select(at => (U32(b, at), U32(b, at + 4), U32(b, at + 8))).ToList();
        // The sample sizes must add up to exactly the mdat payload.
        Assert.Equal(mdat.End - mdat.Body, samples.Sum(s => (int)s.Item2));
        return (U32(b, Child(b, moof, "mfhd").Body + 4), BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(tfdt.Body + 4)), samples);
    }

    [Fact]
    public async Task Records_a_fragmented_mp4_whose_boxes_parse_back()
    {
        var file = await Record(rec =>
        {
            rec.Write(AnnexB(Sps, Pps, Idr), isKey: true);
            // Sleeps give the units distinct times, so the durations aren't zero.
            Thread.Sleep(20);
            rec.Write(AnnexB(Slice), isKey: false);
            // Past the 1 s fragment length, so the next unit closes the first fragment.
            Thread.Sleep(1100);
            rec.Write(AnnexB(Slice), isKey: false);
            Thread.Sleep(20);
            rec.Write(AnnexB(Slice), isKey: false);
        });

        var top = Boxes(file, 0, file.Length);
        Assert.Equal(["ftyp", "moov", "moof", "mdat", "moof", "mdat"], top.Select(x => x.Type));
        var moov = top[1];
        Assert.Equal(1u, U32(file, Child(file, Child(file, moov, "mvex"), "trex").Body + 4));
        var avcC = file.AsSpan(moov.Start, moov.End - moov.Start).IndexOf("avcC"u8);
        Assert.True(file.AsSpan(moov.Start + avcC).IndexOf(Sps) > 0);

        var first = Fragment(file, top[2], top[3]);
        var second = Fragment(file, top[4], top[5]);
        Assert.Equal((1u, 2u), (first.Seq, second.Seq));
        Assert.Equal(0ul, first.Tfdt);
        // 0x02000000 marks a sample that depends on no other, i.e. the key frame. 0x01010000 marks
        // one that depends on others and is flagged non-sync.
        Assert.Equal([0x02000000u, 0x01010000u, 0x01010000u], first.Samples.Select(s => s.Flags));
        // Only the last unit is in the second fragment. The unit written after the 1.1 s sleep
        // closed the first fragment and is its third sample.
        Assert.Single(second.Samples);
        // Durations come from the next unit's time, so the second fragment starts where the first ends.
        Assert.Equal(first.Tfdt + (ulong)first.Samples.Sum(s => (long)s.Dur), second.Tfdt);
        // Loose bounds, since thread sleeps only set a minimum.
        Assert.InRange(second.Tfdt, 90_000ul, 450_000ul);
        // Samples are length-prefixed NALs: the key frame's own SPS comes first.
        int data = top[3].Body;
        Assert.Equal((uint)Sps.Length, U32(file, data));
        Assert.Equal(Sps[0], file[data + 4]);
    }

    [Fact]
    public async Task Starts_at_a_key_frame_strips_AUDs_and_gives_a_bare_key_frame_the_last_parameter_sets()
    {
        var file = await Record(rec =>
        {
            rec.Write(AnnexB(Slice), isKey: false);          // before any key frame: dropped
            rec.Write(AnnexB(Sps, Pps, Idr), isKey: true);
            rec.Write(AnnexB(Aud, Slice), isKey: false);
            rec.Write(AnnexB(Idr), isKey: true);              // no SPS/PPS of its own
        });

        var top = Boxes(file, 0, file.Length);
        var frag = Fragment(file, top[2], top[3]);
        // Three samples (key, delta, key). The slice written before the first key frame is absent.
        Assert.Equal([0x02000000u, 0x01010000u, 0x02000000u], frag.Samples.Select(s => s.Flags));
        // The AUD was stripped: only the slice with its 4-byte length remains.
        Assert.Equal((uint)(4 + Slice.Length), frag.Samples[1].Size);
        // The third sample starts right after the first two.
        int third = top[3].Body + (int)(frag.Samples[0].Size + frag.Samples[1].Size);
        var expected = new[] { Sps, Pps, Idr }
            .SelectMany(n => BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness((uint)n.Length)).Concat(n)).ToArray();
        Assert.Equal(expected, file.AsSpan(third, (int)frag.Samples[2].Size).ToArray());
    }
}
