/*
 * Turns a bitmap into encoded bytes, either JPEG at a fixed quality of 85 or PNG. The format is
 * chosen from the display mode name: any name containing "wireframe", in any letter case, gets
 * PNG, and every other name gets JPEG. FormatToken gives the lowercase token for a kind.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace DalnoRel.Server.Ops;

public static class ImageEncoder
{
    private const long JpegQuality = 85L;

    public static byte[] Encode(Bitmap bitmap, ImageFormatKind kind)
    {
        using var stream = new MemoryStream();

        // Only Jpeg takes this branch; every other kind is written as PNG.
        if (kind == ImageFormatKind.Jpeg)
        {
            using EncoderParameters encoderParams = new EncoderParameters(1);
            using EncoderParameter qualityParam = new EncoderParameter(Encoder.Quality, JpegQuality);

            encoderParams.Param[0] = qualityParam;
            bitmap.Save(stream, GetJpegCodec(), encoderParams);
        }
        else
        {
            bitmap.Save(stream, ImageFormat.Png);
        }

        // ToArray copies the whole written buffer, whatever the stream's current position.
        return stream.ToArray();
    }

    /// <summary>
    /// First throws if no installed encoder matches the JPEG format id.
    /// </summary>
    private static ImageCodecInfo GetJpegCodec() =>
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
}

public static class ImageFormatPolicy
{
    public static ImageFormatKind FormatForDisplayMode(string displayModeName) =>
        displayModeName.Contains("wireframe", StringComparison.OrdinalIgnoreCase)
            ? ImageFormatKind.Png
            : ImageFormatKind.Jpeg;

    public static string FormatToken(ImageFormatKind kind) =>
        kind == ImageFormatKind.Jpeg ? "jpeg" : "png";
}
