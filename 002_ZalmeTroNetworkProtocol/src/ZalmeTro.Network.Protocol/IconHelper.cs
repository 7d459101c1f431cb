using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ZalmeTro.Network.Protocol;

public static class IconHelper
{
    /// <summary>
    /// Converts a Bitmap to a byte array in PNG format.
    /// </summary>
    /// <param name="bitmap">The bitmap to convert.</param>
    /// <returns>A byte array containing the PNG of the bitmap.</returns>
    public static byte[] BitmapToBytes(Bitmap bitmap)
    {
        using var memoryStream = new MemoryStream();
        bitmap.Save(memoryStream, ImageFormat.Png);
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Converts a byte array in PNG format to a Bitmap.
    /// </summary>
    /// <param name="data">The byte array to convert.</param>
    /// <returns>A bitmap converted from the given data.</returns>
    public static Bitmap? BytesToBitmap(byte[] data)
    {
        if (data == null || data.Length == 0)
            return null;

        try
        {
            // Not disposed here, because a Bitmap built from a stream needs that stream open for
            // its whole lifetime.
            var memoryStream = new MemoryStream(data);
            return new Bitmap(memoryStream);
        }
        catch
        {
            // Any decode failure, such as non-image bytes, returns null instead of throwing.
            return null;
        }
    }
}
