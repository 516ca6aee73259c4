using System;
using System.Buffers.Binary;
using System.IO;

namespace LorveLor;

/// <summary>
/// QOI ("Quite OK Image", qoiformat.org) decoding into BGRA, the layout the compositor and the
/// WPF bitmaps use.
/// </summary>
internal static class QoiCodec
{
    private const int HeaderSize = 14;
    private const uint Magic = 0x716F6966; // "qoif"

    private const int OpIndex = 0x00, OpDiff = 0x40, OpLuma = 0x80, OpRun = 0xC0;
    private const int OpRgb = 0xFE, OpRgba = 0xFF;

    /// <summary>The size a QOI header declares, or null when the data doesn't start with one.</summary>
    public static (int W, int H)? ReadHeader(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize || BinaryPrimitives.ReadUInt32BigEndian(data) != Magic) return null;
        uint w = BinaryPrimitives.ReadUInt32BigEndian(data[4..]);
        uint h = BinaryPrimitives.ReadUInt32BigEndian(data[8..]);
        if (w == 0 || h == 0 || w > int.MaxValue || h > int.MaxValue) return null;
        return ((int)w, (int)h);
    }

    /// <summary>
    /// Decodes w×h pixels into bgraOut (4 bytes a pixel, rows top-down). The data may start with
    /// the 14-byte header, which must then declare the same size; the end marker is optional.
    /// Throws InvalidDataException when the data runs out before the last pixel.
    /// </summary>
    public static void Decode(ReadOnlySpan<byte> data, int w, int h, byte[] bgraOut)
    {
        long pixels = (long)w * h;
        if (w <= 0 || h <= 0 || pixels * 4 > bgraOut.Length)
            throw new ArgumentException($"output of {bgraOut.Length}B can't hold {w}x{h}");
        if (ReadHeader(data) is { } size)
        {
            if (size.W != w || size.H != h)
                throw new InvalidDataException($"QOI image is {size.W}x{size.H}, expected {w}x{h}");
            data = data[HeaderSize..];
        }

        Span<uint> index = stackalloc uint[64]; // RGBA packed r | g<<8 | b<<16 | a<<24
        index.Clear();
        byte r = 0, g = 0, b = 0, a = 255;
        int p = 0, run = 0;
        int o = 0, end = (int)(pixels * 4);
        while (o < end)
        {
            if (run > 0)
                run--;
            else
            {
                if (p >= data.Length) throw new InvalidDataException($"QOI data ends at pixel {o / 4} of {pixels}");
                int b1 = data[p++];
                if (b1 == OpRgb)
                {
                    Need(data, p, 3);
                    r = data[p]; g = data[p + 1]; b = data[p + 2];
                    p += 3;
                }
                else if (b1 == OpRgba)
                {
                    Need(data, p, 4);
                    r = data[p]; g = data[p + 1]; b = data[p + 2]; a = data[p + 3];
                    p += 4;
                }
                else
                {
                    switch (b1 & 0xC0)
                    {
                        case OpIndex:
                            uint px = index[b1];
                            r = (byte)px; g = (byte)(px >> 8); b = (byte)(px >> 16); a = (byte)(px >> 24);
                            break;
                        case OpDiff:
                            r += (byte)(((b1 >> 4) & 3) - 2);
                            g += (byte)(((b1 >> 2) & 3) - 2);
                            b += (byte)((b1 & 3) - 2);
                            break;
                        case OpLuma:
                            Need(data, p, 1);
                            int b2 = data[p++];
                            int dg = (b1 & 0x3F) - 32;
                            r += (byte)(dg - 8 + ((b2 >> 4) & 0x0F));
                            g += (byte)dg;
                            b += (byte)(dg - 8 + (b2 & 0x0F));
                            break;
                        case OpRun:
                            // The tag's 6 bits hold run length - 1; this pixel is the first of it.
                            run = b1 & 0x3F;
                            break;
                    }
                }
                index[(r * 3 + g * 5 + b * 7 + a * 11) % 64] = (uint)(r | g << 8 | b << 16 | a << 24);
            }
            bgraOut[o] = b;
            bgraOut[o + 1] = g;
            bgraOut[o + 2] = r;
            bgraOut[o + 3] = a;
            o += 4;
        }
    }

    private static void Need(ReadOnlySpan<byte> data, int p, int n)
    {
        if (p + n > data.Length) throw new InvalidDataException("QOI data ends inside a chunk");
    }
}
