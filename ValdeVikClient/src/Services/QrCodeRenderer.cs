using System.Collections;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace ValdeVik.Client.Services
{
    /// <summary>
    /// Draws a payment QR code (the order's qr_content) as a frozen WPF image, usable from any
    /// thread. QRCoder makes the module matrix (with its quiet zone); each module becomes a
    /// moduleSize x moduleSize square of black or white pixels.
    /// </summary>
    internal static class QrCodeRenderer
    {
        public static ImageSource Render(string content, int moduleSize)
        {
            if (string.IsNullOrEmpty(content) || moduleSize < 1) return null;
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M))
            {
                List<BitArray> matrix = data.ModuleMatrix;
                int modules = matrix.Count;
                int side = modules * moduleSize;
                byte[] pixels = new byte[side * side];
                for (int y = 0; y < side; y++)
                {
                    BitArray row = matrix[y / moduleSize];
                    for (int x = 0; x < side; x++)
                    {
                        pixels[y * side + x] = row[x / moduleSize] ? (byte)0 : (byte)255;
                    }
                }
                BitmapSource image = BitmapSource.Create(side, side, 96, 96, PixelFormats.Gray8, null, pixels, side);
                image.Freeze();
                return image;
            }
        }
    }
}
