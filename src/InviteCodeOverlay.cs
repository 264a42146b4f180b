/*
 * Puts a small invite button over a window's content; it opens PromotionDialog with the
 * promotion QR code. Nothing is added where the window's content is not a Grid.
 */
using System.Windows;
using System.Windows.Controls;

namespace RALNERA.Controls
{
    public static class InviteCodeOverlay
    {
        private const string OverlayName = "InviteCodeOverlayButton";

        /// <summary>Returns whether the overlay is on the window (added now or before).</summary>
        public static bool TryInjectOverlay(Window window)
        {
            if (!(window?.Content is Grid root))
                return false;
            foreach (var child in root.Children)
            {
                if (child is FrameworkElement element && element.Name == OverlayName)
                    return true;
            }

            var button = new Button
            {
                Name = OverlayName,
                Content = "邀请有礼",
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 12, 12),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            if (root.RowDefinitions.Count > 1)
                Grid.SetRowSpan(button, root.RowDefinitions.Count);
            if (root.ColumnDefinitions.Count > 1)
                Grid.SetColumnSpan(button, root.ColumnDefinitions.Count);
            Panel.SetZIndex(button, 1000);
            button.Click += (s, e) => new PromotionDialog { Owner = window }.ShowDialog();
            root.Children.Add(button);
            return true;
        }
    }
}
