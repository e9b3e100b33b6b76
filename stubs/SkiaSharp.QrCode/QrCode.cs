// Stand-in for SkiaSharp.QrCode (see README): QrCode, Vector2Slim and ECCLevel as LoginForm calls them, drawing a
// real QR code through QRCoder.
using System;
using System.IO;
using QRCoder;
using SkiaSharp.QrCode;

namespace SkiaSharp.QrCode
{
    /// <summary>How much of the code may be lost and still be read: about 7%, 15%, 25% and 30%.</summary>
    public enum ECCLevel { L, M, Q, H }
}

namespace SkiaSharp.QrCode.Image
{
    /// <summary>A size in pixels.</summary>
    public readonly struct Vector2Slim(int x, int y)
    {
        public int X { get; } = x;
        public int Y { get; } = y;
    }

    /// <summary>The QR code of a text, drawn as an image of about the size and the format given.</summary>
    public sealed class QrCode(string content, Vector2Slim size, SKEncodedImageFormat format)
    {
        public void GenerateImage(Stream outputImage, bool resetStreamPosition = true, ECCLevel eccLevel = ECCLevel.M)
        {
            if (format != SKEncodedImageFormat.Bmp)
            {
                throw new NotSupportedException("Stand-in: only BMP is drawn.");
            }

            using var generator = new QRCodeGenerator();
            var date = generator.CreateQrCode(content, (QRCodeGenerator.ECCLevel)Enum.Parse(typeof(QRCodeGenerator.ECCLevel), eccLevel.ToString()));
            int pixeliPeModul = Math.Max(1, Math.Min(size.X, size.Y) / date.ModuleMatrix.Count);
            byte[] imagine = new BitmapByteQRCode(date).GetGraphic(pixeliPeModul);
            outputImage.Write(imagine, 0, imagine.Length);
            if (resetStreamPosition)
            {
                outputImage.Position = 0;
            }
        }
    }
}
