/*
 * Wraps the native OpenJpegDotNet decoder. Encoded bytes are copied into a natively allocated
 * buffer and decoded there, and the resulting planar byte channels are interleaved into a 32-bit
 * ARGB bitmap. Any failure, including an exception, yields null, and Free runs on every exit path.
 * Initialize and Shutdown are bound here but never called inside this class.
 */
using System.Runtime.InteropServices;

namespace NeuroCacheViewer;

internal static class OpenJpeg
{
    [DllImport("OpenJpegDotNet.dll")]
    internal static extern void Initialize();
    [DllImport("OpenJpegDotNet.dll")]
    internal static extern void Shutdown();
    [DllImport("OpenJpegDotNet.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool AllocEncoded(ref MarshalledImage image, uint size);
    [DllImport("OpenJpegDotNet.dll")]
    private static extern void Free(ref MarshalledImage image);
    [DllImport("OpenJpegDotNet.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool DecodeImage(ref MarshalledImage image);
    public static Bitmap? Decode(byte[] encoded)
    {
        MarshalledImage image = new();
        try
        {
            if (!AllocEncoded(ref image, (uint)encoded.Length)) return null;
            Marshal.Copy(encoded, 0, image.EncodedData, encoded.Length);
            if (!DecodeImage(ref image) || image.Width <= 0 || image.Height <= 0 || image.Components is < 1 or > 5) return null;
            // Checked so that an oversized width times height throws, which the catch turns into
            // null instead of a wrapped count.
            int count = checked(image.Width * image.Height);
            // A fifth component passes the check but is ignored. Each plane is count bytes long,
            // and the planes lie back to back from DecodedData.
            var planes = new byte[Math.Min(image.Components, 4)][];
            for (int c = 0; c < planes.Length; c++)
            {
                planes[c] = new byte[count];
                Marshal.Copy(image.DecodedData + c * count, planes[c], 0, count);
            }
            var pixels = new byte[count * 4];
            for (int i = 0; i < count; i++)
            {
                int o = i * 4;
                // One component is opaque gray, and two are gray plus alpha. Bytes are written
                // blue, green, red, alpha, the order in which Format32bppArgb stores a pixel in
                // memory.
                if (image.Components <= 2)
                {
                    pixels[o] = pixels[o + 1] = pixels[o + 2] = planes[0][i];
                    pixels[o + 3] = image.Components == 2 ? planes[1][i] : byte.MaxValue;
                }
                else
                {
                    // Three or more components are read as red, green and blue, with the fourth,
                    // when present, used as alpha.
                    pixels[o] = planes[2][i];
                    pixels[o + 1] = planes[1][i];
                    pixels[o + 2] = planes[0][i];
                    pixels[o + 3] = image.Components >= 4 ? planes[3][i] : byte.MaxValue;
                }
            }
            var bitmap = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // A single copy fills the bitmap because each 32-bit row is exactly width times four
            // bytes, with no padding.
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bitmap.UnlockBits(data);
            return bitmap;
        }
        catch { return null; }
        finally { Free(ref image); }
    }
}
