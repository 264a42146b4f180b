/*
 * Lets the user switch the mobile and AI network features on or off, reading their state from the
 * MainWindow passed in and handing changes back to it on save.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace RALNERA
{
    public partial class AuthorizationDialog : Window
    {
        private readonly MainWindow _mainWindow;

        public AuthorizationDialog(MainWindow mainWindow)
        {
            // The check comes before InitializeComponent, so a null window fails at construction.
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            InitializeComponent();
            LoadAuthorizationState();
        }

        private void LoadAuthorizationState()
        {
            MobileConsentCheckBox.IsChecked = _mainWindow.IsMobileNetworkAuthorizationEnabled();
            AiConsentCheckBox.IsChecked = _mainWindow.IsAiNetworkAuthorizationEnabled();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Unchecked or indeterminate boxes count as off. If saving fails, the dialog stays
            // open and the boxes are reloaded from the main window's current state.
            if (_mainWindow.SaveNetworkAuthorizationSettings(
                MobileConsentCheckBox.IsChecked == true,
                AiConsentCheckBox.IsChecked == true))
            {
                DialogResult = true;
                Close();
                return;
            }

            LoadAuthorizationState();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
