/*
 * The dialog runs in consent mode, with accept and decline buttons, or in view mode, with only a
 * close button, and reports the choice through DialogResult. PrivacyConsentManager keeps the
 * choice in the config through FileOperate, tagged with a policy version that joins the display
 * version and a build identity. HasAcceptedCurrentPolicy reads what AcceptCurrentPolicy or
 * DeclineCurrentPolicy last wrote, so after a change of build the policy counts as not yet
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace RALNERA
{
    public partial class PrivacyPolicyDialog : Window
    {
        private readonly bool _requireConsent;

        public PrivacyPolicyDialog(bool requireConsent)
        {
            InitializeComponent();
            _requireConsent = requireConsent;
            // This text repeats PrivacyPolicyDisplayVersion as a literal, so changing one leaves
            // the other as it was.
            VersionText.Text = "版本：5.10.1";
            IntroText.Text = requireConsent
                ? "首次使用前，请先了解软件在本地功能和联网功能中的信息处理方式。"
                : "你可以在这里查看软件在本地功能和联网功能中的信息处理方式。";
            if (requireConsent)
            {
                BtnClose.Visibility = Visibility.Collapsed;
            }
            else
            {
                BtnAccept.Visibility = Visibility.Collapsed;
                BtnDecline.Visibility = Visibility.Collapsed;
            }
        }

        private void OnAccept(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnDecline(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // In consent mode, closing counts as a decline; in view mode no result is set.
            if (_requireConsent)
            {
                DialogResult = false;
            }
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }

    public static class PrivacyConsentManager
    {
        public const string PrivacyPolicyDisplayVersion = "5.10.1";

        private const string AcceptedKey = "PrivacyPolicyAccepted";
        private const string VersionKey = "PrivacyPolicyAcceptedVersion";
        private const string UpdatedAtKey = "PrivacyPolicyAcceptedUpdatedAtUtc";

        public static string CurrentPrivacyPolicyVersion => $"{PrivacyPolicyDisplayVersion}@{GetCurrentBuildIdentity()}";

        public static bool HasAcceptedCurrentPolicy()
        {
            try
            {
                // A missing or unparsable flag fails TryParse and counts as not accepted.
                bool accepted = bool.TryParse(
                    FileOperate.ReadConfigValue(AcceptedKey),
                    out bool acceptedValue) && acceptedValue;
                string acceptedVersion = FileOperate.ReadConfigValue(VersionKey);
                // Ordinal equality means a record from any other build or display version fails,
                // and any exception also gives false.
                return accepted && string.Equals(acceptedVersion, CurrentPrivacyPolicyVersion, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        public static void AcceptCurrentPolicy()
        {
            FileOperate.WriteConfigValues(new Dictionary<string, string>
            {
                { AcceptedKey, bool.TrueString },
                { VersionKey, CurrentPrivacyPolicyVersion },
                { UpdatedAtKey, DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture) }
            });
        }

        public static void DeclineCurrentPolicy()
        {
            // Declining still stores the version and time, but the false flag keeps
            // HasAcceptedCurrentPolicy false.
            FileOperate.WriteConfigValues(new Dictionary<string, string>
            {
                { AcceptedKey, bool.FalseString },
                { VersionKey, CurrentPrivacyPolicyVersion },
                { UpdatedAtKey, DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture) }
            });
        }

        private static string GetCurrentBuildIdentity()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string assemblyVersion = assembly.GetName().Version.ToString();
                string sourceAnchor = "20260509025300";
                string assemblyPath = assembly.Location;
                if (string.IsNullOrWhiteSpace(assemblyPath) || !System.IO.File.Exists(assemblyPath))
                {
                    return $"{assemblyVersion}.{sourceAnchor}";
                }
                // Because the creation time is part of the identity, recreating the assembly file
                // invalidates a stored acceptance.
                DateTime buildTime = System.IO.File.GetCreationTimeUtc(assemblyPath);
                return $"{assemblyVersion}.{sourceAnchor}.{buildTime.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture)}";
            }
            catch
            {
                return "unknown";
            }
        }
    }
}
