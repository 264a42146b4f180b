/*
 * Shows a promotional QR code in a borderless window that any left-button press can drag and its
 * close button dismisses; the code is built once, in the constructor, after the XAML elements
 * exist.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace RALNERA
{
    public partial class PromotionDialog : Window
    {
        public PromotionDialog()
        {
            InitializeComponent();
            GeneratePromoQrCode();
        }

        private void GeneratePromoQrCode()
        {
            // Any failure is only written to the console, so the dialog still opens, with an empty
            // image.
            try
            {
                var qrGenerator = new Qrcode();
                string promoUrl = "https://promo.example/vx/promo/"; // 推广页链接
                QrCodeImage.Source = qrGenerator.CreateQrcode(promoUrl);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"生成推广二维码失败: {ex.Message}");
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
