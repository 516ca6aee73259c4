using Sdcb.SimdCodecs.Abstractions;
using Sdcb.SimdCodecs.Qoi;

namespace LorveLor.Tests;

// QoiCodec.Decode against images the package's encoder writes.
public class QoiCodecTests
{
    /// <summary>
    /// Four RGBA pixels: the first repeated, one different, and the last with alpha 128.
    /// </summary>
    private static readonly byte[] Rgba = [10, 20, 30, 255, 10, 20, 30, 255, 31, 39, 45, 255, 1, 2, 3, 128];

    [Fact]
    public void An_image_decodes_to_bgra_pixels()
    {
        var bgra = new byte[16];
        QoiCodec.Decode(QoiEncoder.Encode(Rgba, 2, 2, PixelFormat.Rgba32), 2, 2, bgra);

        // R and B trade places in each pixel. Alpha stays where it is.
        Assert.Equal([30, 20, 10, 255, 30, 20, 10, 255, 45, 39, 31, 255, 3, 2, 1, 128], bgra);
    }

    [Fact]
    public void An_image_of_another_size_is_refused()
    {
        // The same 16 bytes declared as 4×1. The pixel count matches, so only the declared
        // dimensions differ from what the decoder is told.
        var qoi = QoiEncoder.Encode(Rgba, 4, 1, PixelFormat.Rgba32);

        Assert.Throws<InvalidDataException>(() => QoiCodec.Decode(qoi, 2, 2, new byte[16]));
    }
}
