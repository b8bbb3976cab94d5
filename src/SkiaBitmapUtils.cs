/*
 * Converts between System.Drawing bitmaps and SkiaSharp images by copying raw pixels through
 * shared buffers, not by encoding. Skia-to-GDI wraps the locked bitmap's memory in an SKPixmap and
 * lets Skia write into it. GDI-to-Skia draws into a GDI bitmap built over Skia's pixel memory, or
 * goes through a temporary SKImage when the color types differ.
 */
using System.Drawing;
using System.Drawing.Imaging;
using SkiaSharp;

namespace ZenriVel.OS.Windows;

public static class SkiaBitmapUtils
{
    internal static Bitmap ToBitmap(this SKImage skiaImage)
    {
        // Skia's default image info is the platform color type, premultiplied, which matches this
        // format so ReadPixels fills the buffer directly.
        Bitmap bitmap = new(skiaImage.Width, skiaImage.Height, PixelFormat.Format32bppPArgb);
        BitmapData data = bitmap.LockBits(new(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
        using (SKPixmap pixmap = new(new(data.Width, data.Height), data.Scan0, data.Stride))
        {
            skiaImage.ReadPixels(pixmap, 0, 0);
        }

        bitmap.UnlockBits(data);
        return bitmap;
    }

    public static Bitmap ToBitmap(this SKBitmap skiaBitmap)
    {
        using SKPixmap skiaPixmap = skiaBitmap.PeekPixels();
        using SKImage skiaImage = SKImage.FromPixels(skiaPixmap);
        var retval = skiaImage.ToBitmap();
        // The pixmap and image only borrow skiaBitmap's memory, so it must stay alive until the
        // copy ends.
        GC.KeepAlive(skiaBitmap);
        return retval;
    }

    public static SKBitmap ToSKBitmap(this Bitmap bitmap)
    {
        SKBitmap skiaBitmap = new(new(bitmap.Width, bitmap.Height));
        using SKPixmap skiaPixmap = skiaBitmap.PeekPixels();
        ToSKPixmap(bitmap, skiaPixmap);
        return skiaBitmap;
    }

    internal static SKImage ToSKImage(this Bitmap bitmap)
    {
        SKImage skiaImage = SKImage.Create(new(bitmap.Width, bitmap.Height));
        using SKPixmap skiaPixmap = skiaImage.PeekPixels();
        ToSKPixmap(bitmap, skiaPixmap);
        return skiaImage;
    }

    internal static void ToSKPixmap(this Bitmap bitmap, SKPixmap pixmap)
    {
        // GDI+ can draw straight into Skia memory only when the layouts match; RowBytes supplies
        // the stride.
        if (pixmap.ColorType == SKImageInfo.PlatformColorType)
        {
            var skiaInfo = pixmap.Info;
            using Bitmap target = new(skiaInfo.Width, skiaInfo.Height, skiaInfo.RowBytes, PixelFormat.Format32bppPArgb, pixmap.GetPixels());
            using var gr = Graphics.FromImage(target);
            // DrawImageUnscaled blends over what is already there, so the buffer is cleared first.
            gr.Clear(Color.Transparent);
            gr.DrawImageUnscaled(bitmap, 0, 0);
        }
        else
        {
            // ToSKImage makes a platform-color image, so this call takes the first branch;
            // ReadPixels then converts the pixels to the pixmap's color type.
            using var skiaImage = bitmap.ToSKImage();
            skiaImage.ReadPixels(pixmap, 0, 0);
        }
    }
}
