/*
 * Tests converting between System.Drawing and SkiaSharp bitmaps. A round trip must keep the size
 * and every pixel, and copying into a pixmap whose colour type differs from the platform's must
 * still give the same colours. The 5 by 3 test image is fully opaque, so premultiplied alpha
 * leaves its colour values unchanged.
 */
using System.Drawing;
using System.Drawing.Imaging;
using SkiaSharp;

namespace ZenriVel.OS.Windows.Tests;

public class SkiaBitmapUtilsTests
{
    private static Bitmap MakeBitmap()
    {
        var bitmap = new Bitmap(5, 3, PixelFormat.Format32bppArgb);
        for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
                bitmap.SetPixel(x, y, Color.FromArgb(255, 50 * x, 100 * y, 7));
        return bitmap;
    }

    [Fact]
    public void RoundTripKeepsSizeAndPixels()
    {
        using Bitmap original = MakeBitmap();

        using SKBitmap skia = original.ToSKBitmap();
        using Bitmap back = skia.ToBitmap();

        Assert.Equal((5, 3), (skia.Width, skia.Height));
        Assert.Equal((5, 3), (back.Width, back.Height));
        for (int y = 0; y < 3; y++)
            for (int x = 0; x < 5; x++)
            {
                // An ARGB int cast to uint has the same 0xAARRGGBB layout as SKColor.
                Assert.Equal((SKColor)(uint)original.GetPixel(x, y).ToArgb(), skia.GetPixel(x, y));
                Assert.Equal(original.GetPixel(x, y).ToArgb(), back.GetPixel(x, y).ToArgb());
            }
    }

    [Fact]
    public void OtherColorTypesAreConverted()
    {
        using Bitmap original = MakeBitmap();
        // Picks whichever of RGBA and BGRA the platform does not use, so ToSKPixmap has to swap
        // channels.
        SKColorType other = SKImageInfo.PlatformColorType == SKColorType.Rgba8888 ? SKColorType.Bgra8888 : SKColorType.Rgba8888;
        using var skia = new SKBitmap(new SKImageInfo(5, 3, other, SKAlphaType.Premul));

        using (SKPixmap pixmap = skia.PeekPixels())
            original.ToSKPixmap(pixmap);

        Assert.Equal((SKColor)(uint)original.GetPixel(4, 2).ToArgb(), skia.GetPixel(4, 2));
        Assert.Equal((SKColor)(uint)original.GetPixel(1, 0).ToArgb(), skia.GetPixel(1, 0));
    }
}
