/*
 * Draws QR codes for the payment, promotion and WeChat windows, and asks the payment service for
 * the licence and print payment QR addresses.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace RALNERA
{
    public class Qrcode
    {
        /// <summary>
        /// Draws text as a QR code (error correction M, 5 pixels per module, quiet zones), as
        /// MainWindow.GenerateLinkQRCode does, and returns it as a frozen BitmapImage.
        /// </summary>
        public BitmapImage CreateQrcode(string text)
        {
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCode qrCode = new QRCode(qrGenerator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M)))
            using (Bitmap bitmap = qrCode.GetGraphic(5, Color.Black, Color.White, drawQuietZones: true))
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Bmp);
                ms.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = ms;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        public PaymentResponse GetActiveQrcodeUrl(string licenseType, string snCode)
        {
            return new NetWork().getActiveQrCode(licenseType, snCode);
        }

        public PaymentResponse GetPrintQrcodeUrl(string snCode, string amount)
        {
            return new NetWork().getPrintQrCode(snCode, amount);
        }
    }
}
