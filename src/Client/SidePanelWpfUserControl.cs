/*
 * Side panel that shows the plugin's shared user settings and, when the plugin is unlicensed, a
 * license notice. It opens one settings window and one mappings window per process, or brings an
 * open one back to the front. A checkbox switches between private and public settings, and asks
 * for confirmation before leaving private settings.
 */
using System;
using NLog;
using System.Windows;
using System.Windows.Controls;
using VideoOS.Platform;
using VideoOS.Platform.UI;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Data;
using VideoOS.Platform.UI.Controls;
using Spotlight.Background;
using System.Windows.Threading;

namespace Spotlight.Client
{
    public partial class SidePanelWpfUserControl : VideoOS.Platform.Client.SidePanelWpfUserControl
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static FormSettings settingsWindow;
        /// <summary>
        /// Static like settingsWindow, so every panel reuses the mappings window while
        /// FormMappings.open is true.
        /// </summary>
        private static FormMappings mappingsWindow;

        public SidePanelWpfUserControl()
        {
            InitializeComponent();
        }

        public override void Init()
        {
            try
            {
                // The checkbox starts from the stored UsePrivate flag, and the settings object
                // becomes the binding source for the panel.
                privateSettingsCheckbox.IsChecked = SpotlightBackgroundPlugin.UserSettings.UsePrivate;
                DataContext = SpotlightBackgroundPlugin.UserSettings;
                // Hidden, rather than Collapsed, keeps the notice's layout space when the plugin
                // is licensed.
                LicenseStatusText.Visibility = SpotlightBackgroundPlugin.LicenseStatus.Licensed ? Visibility.Hidden : Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Both entries are logged before the exception is rethrown, so the failure still
                // reaches the host.
                Logger.Fatal(ex, "Could not initialize SidePanelWpfUserControl");
                Logger.Fatal("Closing Milestone due to an error...");
                throw ex;
            }
        }

        public override void Close()
        {
        }

        private void buttonSettings_Click(object sender, RoutedEventArgs e)
        {
            // FormSettings.open is static, so there is one settings window per process;
            // settingsWindow is static too, so every panel reaches the window that is open.
            if (!FormSettings.open)
            {
                // The panel is passed to the new window; the window's license notice is then set
                // to match the panel's own.
                settingsWindow = new FormSettings(this);
                if (SpotlightBackgroundPlugin.LicenseStatus.Licensed)
                {
                    settingsWindow.LicenseStatusText.Visibility = Visibility.Hidden;
                }
                else
                {
                    settingsWindow.LicenseStatusText.Visibility = Visibility.Visible;
                }
                settingsWindow.Show();
            }

            else
            {
                // Restores a minimized window before activating it.
                settingsWindow.WindowState = WindowState.Normal;
                settingsWindow.Activate();
            }
        }

        private void buttonMappings_Click(object sender, RoutedEventArgs e)
        {
            if (!FormMappings.open)
            {
                mappingsWindow = new FormMappings(this);
                mappingsWindow.Show();
            }

            else
            {
                mappingsWindow.WindowState = WindowState.Normal;
                mappingsWindow.Activate();
            }
        }

        private void privateSettingsCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (SpotlightBackgroundPlugin.UserSettings.UsePrivate)
            {
                MessageBoxResult switchSettingsResult = MessageBox.Show("Would you like to switch to Public settings? This action will overwrite your Private settings and mappings, and cannot be undone.", "", MessageBoxButton.YesNo);
                // Only leaving private settings is confirmed; switching from public to private
                // runs straight through. On No, the checkbox, which the click has already toggled,
                // is set back to checked and UsePrivate stays unchanged.
                if (switchSettingsResult == MessageBoxResult.No)
                {
                    privateSettingsCheckbox.IsChecked = true;
                    return;
                }
            }
            // switch settings to public/private
            SpotlightBackgroundPlugin.UserSettings.UsePrivate = !SpotlightBackgroundPlugin.UserSettings.UsePrivate;
            // update settings to the same values
            if (!SpotlightBackgroundPlugin.UserSettings.UsePrivate)
                SpotlightBackgroundPlugin.GetSettings(false);
        }
    }
}
