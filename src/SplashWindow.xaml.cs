/*
 * Start-up splash: a borderless window centred on the screen with the product's name. App.OnStartup
 * shows it before the main window and closes it once the main window is visible.
 */
using System.Windows;

namespace RALNERA
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
