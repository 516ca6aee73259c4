using System;
using System.IO;
using Sdcb.SimdCodecs.Abstractions;
using Sdcb.SimdCodecs.Qoi;

namespace LorveLor;

/// <summary>
/// QOI ("Quite OK Image", qoiformat.org) decoding into BGRA, the layout the compositor and the
/// WPF bitmaps use; the decoding itself is the Sdcb.SimdCodecs.Qoi package's.
/// </summary>
internal static class QoiCodec
{
    /// <summary>The size a QOI header declares, or null when the data doesn't start with one.</summary>
    public static (int W, int H)? ReadHeader(ReadOnlySpan<byte> data) =>
        QoiDecoder.TryReadInfo(data, out var info) ? (info.Width, info.Height) : null;

    /// <summary>
    /// Decodes w×h pixels into bgraOut (4 bytes a pixel, rows top-down). The data is a QOI image
    /// whose header must declare the same size; the end marker is optional.
    /// Throws InvalidDataException when the data isn't QOI or runs out before the last pixel.
    /// </summary>
    public static void Decode(ReadOnlySpan<byte> data, int w, int h, byte[] bgraOut)
    {
        if (ReadHeader(data) is { } size && (size.W != w || size.H != h))
            throw new InvalidDataException($"QOI image is {size.W}x{size.H}, expected {w}x{h}");
        QoiDecoder.DecodeTo(data, bgraOut, PixelFormat.Bgra32);
    }
}
