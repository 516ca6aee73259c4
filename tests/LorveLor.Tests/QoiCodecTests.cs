using System.Buffers.Binary;

namespace LorveLor.Tests;

// QoiCodec.Decode against images the test encodes itself by the rules of the QOI spec.
public class QoiCodecTests
{
    private record struct Px(byte R, byte G, byte B, byte A);

    private static int Hash(Px p) => (p.R * 3 + p.G * 5 + p.B * 7 + p.A * 11) % 64;

    // The spec's encoder; ops records which chunk types it wrote.
    private static byte[] Encode(Px[] pixels, int w, int h, HashSet<string> ops)
    {
        var o = new List<byte> { (byte)'q', (byte)'o', (byte)'i', (byte)'f' };
        var size = new byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(size, (uint)w);
        BinaryPrimitives.WriteUInt32BigEndian(size.AsSpan(4), (uint)h);
        o.AddRange(size);
        o.AddRange([4, 0]);
        var index = new Px[64];
        var prev = new Px(0, 0, 0, 255);
        int run = 0;
        for (int i = 0; i < pixels.Length; i++)
        {
            var px = pixels[i];
            if (px == prev)
            {
                if (++run == 62 || i == pixels.Length - 1) { o.Add((byte)(0xC0 | (run - 1))); ops.Add("run"); run = 0; }
                continue;
            }
            if (run > 0) { o.Add((byte)(0xC0 | (run - 1))); ops.Add("run"); run = 0; }
            int idx = Hash(px);
            if (index[idx] == px) { o.Add((byte)idx); ops.Add("index"); }
            else
            {
                index[idx] = px;
                int dr = (sbyte)(px.R - prev.R), dg = (sbyte)(px.G - prev.G), db = (sbyte)(px.B - prev.B);
                if (px.A != prev.A) { o.AddRange([0xFF, px.R, px.G, px.B, px.A]); ops.Add("rgba"); }
                else if (dr is >= -2 and <= 1 && dg is >= -2 and <= 1 && db is >= -2 and <= 1)
                { o.Add((byte)(0x40 | (dr + 2) << 4 | (dg + 2) << 2 | (db + 2))); ops.Add("diff"); }
                else if (dg is >= -32 and <= 31 && dr - dg is >= -8 and <= 7 && db - dg is >= -8 and <= 7)
                { o.AddRange([(byte)(0x80 | (dg + 32)), (byte)((dr - dg + 8) << 4 | (db - dg + 8))]); ops.Add("luma"); }
                else { o.AddRange([0xFE, px.R, px.G, px.B]); ops.Add("rgb"); }
            }
            prev = px;
        }
        o.AddRange([0, 0, 0, 0, 0, 0, 0, 1]);
        return o.ToArray();
    }

    [Fact]
    public void Every_op_decodes_to_the_encoded_bgra_pixels()
    {
        Px[] pixels =
        [
            new(10, 20, 30, 255),   // rgb
            new(10, 20, 30, 255),   // run of 2
            new(10, 20, 30, 255),
            new(11, 19, 31, 255),   // diff
            new(31, 39, 45, 255),   // luma: +20 green, red and blue close to it
            new(10, 20, 30, 255),   // index
            new(1, 2, 3, 128),      // rgba
            new(255, 1, 2, 128),    // diff, red wrapping below 0
        ];
        var ops = new HashSet<string>();
        var qoi = Encode(pixels, 4, 2, ops);
        Assert.True(ops.SetEquals(["rgb", "run", "diff", "luma", "index", "rgba"]));

        var bgra = new byte[4 * 2 * 4];
        QoiCodec.Decode(qoi, 4, 2, bgra);

        Assert.Equal(pixels.SelectMany(p => new[] { p.B, p.G, p.R, p.A }), bgra);
    }

    [Fact]
    public void Data_that_stops_short_or_declares_another_size_is_refused()
    {
        var qoi = Encode([new(1, 2, 3, 255), new(200, 100, 50, 255)], 2, 1, []);
        var bgra = new byte[8];

        Assert.Throws<InvalidDataException>(() => QoiCodec.Decode(qoi.AsSpan(0, 18), 2, 1, bgra));
        Assert.Throws<InvalidDataException>(() => QoiCodec.Decode(qoi, 1, 2, bgra));
    }
}
