/*
 * Shows the plugin's settings window, where edits go to a deep copy of the user settings. That
 * copy is bound as the DataContext and reaches the plugin only when Save passes it to
 * UpdateSettings. The constructor fills the voice list from installed voices and, where allowed,
 * Piper models, then checks that the saved voice is offered. Both import paths change the copy and
 * call UpdateUI, which writes each value into its control and refreshes the green or red scan
 * indicators. Export writes the plugin's current settings, not the copy, and the license button
 * moves a chosen file into the plugin directory to unlock the settings panels.
 */
using NLog;
using PiperSharp.Models;
using PiperSharp;
using Spotlight.Background;
using Spotlight.Milestone;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using VideoOS.Platform;
using System.IO;
using System.Windows.Controls.Primitives;
using Spotlight.Model;
using Microsoft.Win32;
using System.Windows.Media;

namespace Spotlight.Client
{
    /// <summary>
    /// One-way converter that shows a DateTime as a short date. ToShortDateString uses the thread's
    /// current culture, not the culture argument, and any value that is not a DateTime, including
    /// null, throws at the cast.
    /// </summary>
    public class DateTimeConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((DateTime)value).ToShortDateString();
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Converting back is never supported, so any two-way binding that writes a value back
            // through this converter throws.
            throw new NotSupportedException("Can Only convert licenses one way");
        }
    }

    /// <summary>
    /// A slider for a percentage, 0 to 100, that shows its whole-number value while it is dragged.
    /// </summary>
    public class FormattedSlider : System.Windows.Controls.Slider
    {
        public FormattedSlider()
        {
            Minimum = 0;
            Maximum = 100;
            AutoToolTipPlacement = AutoToolTipPlacement.TopLeft;
            AutoToolTipPrecision = 0;
        }
    }

    /// <summary>
    /// Interaction logic for FormSettings.xaml
    /// </summary>
    public partial class FormSettings : VideoOS.Platform.UI.Controls.VideoOSWindow
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The working copy that the form's bindings edit. Import from file replaces it with a new
        /// object, while the other import copies values into it.
        /// </summary>
        private Model.Settings _tempSettings;
        /// <summary>
        /// Installed voices as "culture | gender" strings, with Piper model names added later.
        /// Duplicates are removed only in the list given to ItemsSource.
        /// </summary>
        private List<string> voiceOptions = new List<string>();

        static SidePanelWpfUserControl _parentView = null;

        /// <summary>
        /// Static, so it is shared by every instance. It is set once the XAML has loaded and is
        /// cleared in ClosingWindow. If the constructor throws earlier, it keeps its previous
        /// value.
        /// </summary>
        public static bool open = false;

        public FormSettings(SidePanelWpfUserControl parent)
        {
            try
            {
                _parentView = parent;
                // CenterOwner needs an Owner, so the window opens centred over the client's main
                // window.
                Owner = Application.Current.MainWindow;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                InitializeComponent();
                open = true;

                // Working on a deep copy means two-way bindings never touch the live settings
                // before Save, and Cancel discards edits simply by closing.
                _tempSettings = XmlUtility.DeepCopy(SpotlightBackgroundPlugin.UserSettings);
                this.DataContext = _tempSettings;

                // The expiration date block binds to the license object rather than to the
                // settings copy.
                this.licenseExpirationDate.DataContext = SpotlightBackgroundPlugin.License;

                foreach (var voice in TTSSettings.GetInstalledVoices())
                {
                    // These strings are compared with the saved Voice value below, so the saved
                    // value must use the same format to be kept.
                    voiceOptions.Add($"{voice.Culture} | {voice.Gender}");
                }
                voiceOptions.Sort();

                if (SpotlightDefinition.CanUsePiperVoices)
                {
                    // Piper model names are fetched in the background and appended after the
                    // sorted installed voices, not sorted in. A null name becomes an empty entry.
                    // They are appended on the UI thread, after this constructor has read the list,
                    // and ItemsSource is replaced with a new list because a plain List raises no
                    // change notifications. A failed fetch is logged.
                    Task.Run(async () =>
                    {
                        var models = (await PiperDownloader.GetHuggingFaceModelList()).Values;
                        Dispatcher.Invoke(() =>
                        {
                            foreach (var model in models)
                            {
                                voiceOptions.Add(model.Name ?? "");
                            }
                            voiceDropdown.ItemsSource = voiceOptions.Distinct().ToList();
                        });
                    }).ContinueWith(t => Logger.Error(t.Exception, "Could not fetch the Piper voice models"), TaskContinuationOptions.OnlyOnFaulted);
                }

                // Set at once so the dropdown shows the installed voices right away. The Piper
                // callback replaces this list later.
                voiceDropdown.ItemsSource = voiceOptions.Distinct().ToList();

                // This check sees only the installed voices, because the Piper names are added
                // later on the UI thread. If there are no installed voices, the saved value is
                // kept as it is.
                if (voiceOptions.Count > 0 && !voiceOptions.Contains(_tempSettings.TTSSettings.Voice))
                {
                    _tempSettings.TTSSettings.Voice = voiceOptions[0];
                    // Selecting the item explicitly makes the dropdown show the substituted voice.
                    voiceDropdown.SelectedItem = _tempSettings.TTSSettings.Voice;
                }

                SizeToContent = SizeToContent.Height;

                // Sets the ON/OFF indicators from the copy's starting ScanEvents and ScanAlarms
                // values.
                SetScanningIndicators();
            }
            catch (Exception e)
            {
                // The failure is logged as fatal and thrown again, so the code creating the window
                // sees the construction fail.
                Logger.Fatal(e, "Failed to initialize FormSettings");
                Logger.Fatal("Closing Milestone due to an error...");
                throw e;
            }
        }

        public void ClosingWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            open = false;
        }

        /// <summary>
        /// Being async void, this handler catches its own exceptions. The model is awaited first,
        /// so a failure there saves nothing. A failure after UpdateSettings leaves the settings
        /// saved but the synthesizer unchanged. The window stays open after saving.
        /// </summary>
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpotlightDefinition.CanUsePiperVoices)
                {
                    await _tempSettings.TTSSettings.GetModel();
                }

                SpotlightBackgroundPlugin.UpdateSettings(_tempSettings, _tempSettings.UsePrivate);

                // Speed goes through a conversion method, while volume is passed on as stored.
                SpotlightBackgroundPlugin.Synthesizer.Rate = _tempSettings.TTSSettings.GetVoiceSpeedForSpeechSynthesizer();
                SpotlightBackgroundPlugin.Synthesizer.Volume = _tempSettings.TTSSettings.VoiceVolume;
                SpotlightBackgroundPlugin.LoadVoice(SpotlightBackgroundPlugin.Synthesizer, _tempSettings.TTSSettings.Voice);
                
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not change voices");
                EnvironmentManager.Instance.ExceptionDialog("Unable to save changes", ex);
            }
            
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing drops any unsaved edits in the copy.
            Close();
        }

        private void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog opendlg = new OpenFileDialog();
            opendlg.DefaultExt = ".xml";
            opendlg.Filter = "Valid License|*.xml";

            bool? result = opendlg.ShowDialog();
            
            if (result == true)
            {
                string oldPath = opendlg.FileName;
                // The license is always stored as license.xml in the plugin directory. File.Move
                // removes the file from where the user picked it.
                string newPath = SpotlightDefinition.PluginDirectory + "/license.xml";

                try
                {
                    File.Move(oldPath, newPath);

                    // CheckLicense reads the moved file, and LicenseStatus then reports whether it
                    // is valid.
                    SpotlightBackgroundPlugin.CheckLicense();

                    if (SpotlightBackgroundPlugin.LicenseStatus.Licensed)
                    {
                        // A valid license unlocks the three settings panels and the Save button,
                        // and swaps the status text for the expiration date.
                        generalSettings.IsEnabled = true;
                        overlaySettings.IsEnabled = true;
                        ttsSettings.IsEnabled = true;
                        LicenseStatusText.Visibility = Visibility.Hidden;
                        LicenseExpirationText.Visibility = Visibility.Visible;
                        licenseExpirationDate.Text = SpotlightBackgroundPlugin.License.Expiration.ToShortDateString();
                        SaveButton.IsEnabled = true;
                    }
                    else
                    {
                        // An invalid file is moved back to where the user picked it, so no
                        // license.xml stays in the plugin directory.
                        File.Move(newPath, oldPath);

                        Logger.Warn("Provided license was invalid: {path}", oldPath);
                        EnvironmentManager.Instance.ExceptionDialog("License Loader", new Exception("Provided License is Invalid"));
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // When the file cannot be moved for lack of permissions, the message tells the
                    // user how to place and rename it by hand.
                    Logger.Error(ex, "Could not move license file: the user does not have the required permissions");

                    MessageBox.Show(
                        "You do not have the required permissions to load your license in this way. Instead, you can move the file manually to \"" + SpotlightDefinition.PluginDirectory + "\" and rename it \"license.xml\". Then, restart your Smart Client.",
                        "", MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Resets the copy to the settings stored in the platform configuration under the plugin's
        /// id and the key "Settings".
        /// </summary>
        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            // Copies field by field into the existing copy, so the form's DataContext keeps the
            // same object. UsePrivate is not copied and keeps its current value. TTSSettings is
            // taken over as the loaded instance, so the DataContext is cleared and set again to
            // point the TTSSettings bindings at it; setting the same object alone re-reads nothing.
            Model.Settings loadedSettings = XmlUtility.Deserialize<Model.Settings>(XmlUtility.FindConfig(SpotlightDefinition.SpotlightPluginId, "Settings", false));
            _tempSettings.ScanEvents = loadedSettings.ScanEvents;
            _tempSettings.ScanAlarms = loadedSettings.ScanAlarms;
            _tempSettings.HighlightDuration = loadedSettings.HighlightDuration;
            _tempSettings.HighlightThickness = loadedSettings.HighlightThickness;
            _tempSettings.HighlightOpacity = loadedSettings.HighlightOpacity;
            _tempSettings.ScanName = loadedSettings.ScanName;
            _tempSettings.ScanMessage = loadedSettings.ScanMessage;
            _tempSettings.ScanSource = loadedSettings.ScanSource;
            _tempSettings.ScanTag = loadedSettings.ScanTag;
            _tempSettings.ScanType = loadedSettings.ScanType;
            _tempSettings.MaxWindows = loadedSettings.MaxWindows;
            _tempSettings.AllowTTS = loadedSettings.AllowTTS;
            _tempSettings.TTSSettings = loadedSettings.TTSSettings;
            DataContext = null;
            DataContext = _tempSettings;
            // Writes the loaded values into the controls and resets the speech controls' enabled
            // state from AllowTTS.
            UpdateUI();
        }

        /// <summary>
        /// Reads ScanEvents from the copy, so it relies on the checkbox binding having updated the
        /// copy before Click is raised.
        /// </summary>
        private void EventsCheckbox_Click(object sender, RoutedEventArgs e)
        {
            SetScanningIndicators();
        }

        private void AlarmsCheckbox_Click(object sender, RoutedEventArgs e)
        {
            SetScanningIndicators();
        }

        /// <summary>
        /// With AllowTTS off, all four speech controls are disabled, and each click flips them
        /// together.
        /// </summary>
        private void AllowSpeechCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Flips each control instead of reading AllowTTS. They stay in step because the
            // OneTime bindings set the starting state, UpdateUI sets it again after an import, and
            // every click changes the check state once.
            repeatSpeechCheckBox.IsEnabled = !repeatSpeechCheckBox.IsEnabled;
            repititionsInput.IsEnabled = !repititionsInput.IsEnabled;
            timeoutInput.IsEnabled = !timeoutInput.IsEnabled;
            pauseInput.IsEnabled = !pauseInput.IsEnabled;
        }

        /// <summary>
        /// Writes each value into its control. The controls' two-way bindings pass the values on to
        /// the DataContext object. The speech controls' enabled state and the scan indicators
        /// follow the values too.
        /// </summary>
        private void UpdateUI()
        {
            EventsCheckbox.IsChecked = _tempSettings.ScanEvents;
            AlarmsCheckbox.IsChecked = _tempSettings.ScanAlarms;
            NameCheckBox.IsChecked = _tempSettings.ScanName;
            MessageCheckBox.IsChecked = _tempSettings.ScanMessage;
            SourceCheckBox.IsChecked = _tempSettings.ScanSource;
            TagCheckBox.IsChecked = _tempSettings.ScanTag;
            TypeCheckBox.IsChecked = _tempSettings.ScanType;
            durationTextBox.Text = _tempSettings.HighlightDuration.ToString();
            popupTextBox.Text = _tempSettings.MaxWindows.ToString();
            ThicknessSlider.Value = _tempSettings.HighlightThickness;
            OpacitySlider.Value = _tempSettings.HighlightOpacity;
            AllowSpeechCheckBox.IsChecked = _tempSettings.AllowTTS;
            repeatSpeechCheckBox.IsChecked = _tempSettings.TTSSettings.ShouldRepeat;
            repititionsInput.Text = _tempSettings.TTSSettings.Repetitions.ToString();
            timeoutInput.Text = _tempSettings.TTSSettings.TimeoutSeconds.ToString();
            pauseInput.Text = _tempSettings.TTSSettings.PauseSeconds.ToString();
            voiceSpeedSlider.Value = _tempSettings.TTSSettings.VoiceSpeed;
            // The enabled state is set from AllowTTS here, which keeps the flips in
            // AllowSpeechCheckBox_Click in step after an import.
            repeatSpeechCheckBox.IsEnabled = _tempSettings.AllowTTS;
            repititionsInput.IsEnabled = _tempSettings.AllowTTS;
            timeoutInput.IsEnabled = _tempSettings.AllowTTS;
            pauseInput.IsEnabled = _tempSettings.AllowTTS;
            // Runs last, after the scan values have been written into the controls.
            SetScanningIndicators();
        }

        /// <summary>
        /// Exports the plugin's current UserSettings, so edits in this window that are not yet
        /// saved are not included.
        /// </summary>
        private void ExportSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            
            dialog.Title = "Save your Spotlight Configuration as a JSON file";
            dialog.Filter = "Spotlight Configuration JSON|*.json";
            dialog.DefaultExt = ".json";
            dialog.FileName = "config.json";

            bool? result = dialog.ShowDialog();

            if (result == true)
            {
                string path = dialog.FileName;

                if (path != "")
                {
                    // OpenFile creates the chosen file or overwrites it, and the using block
                    // closes it after writing.
                    using (Stream fs = dialog.OpenFile())
                    {
                        string json = XmlUtility.Serialize(SpotlightBackgroundPlugin.UserSettings);

                        // GetBytes adds no byte order mark, so the file holds only the encoded
                        // text.
                        UTF8Encoding encoder = new UTF8Encoding(true);
                        byte[] b = encoder.GetBytes(json);
                        fs.Write(b, 0, b.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike ImportButton_Click, this swaps in a whole new settings object, keeping only the
        /// current UsePrivate value.
        /// </summary>
        private void ImportSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();

            dialog.Title = "Load a Spotlight Configuration from a JSON file";
            dialog.Filter = "Spotlight Configuration JSON|*.json";
            dialog.DefaultExt = ".json";

            bool? result = dialog.ShowDialog();

            if (result == true)
            {
                try
                {
                    string path = dialog.FileName;
                    string json = File.ReadAllText(path);

                    bool previousPrivate = _tempSettings.UsePrivate;
                    // A null result throws here so that it reaches the error dialog. Any read or
                    // parse failure happens before the assignment, so the copy is left unchanged.
                    Model.Settings loadedSettings = XmlUtility.Deserialize<Model.Settings>(json) ?? throw new InvalidDataException("No settings in " + path);
                    _tempSettings = loadedSettings;
                    _tempSettings.UsePrivate = previousPrivate;
                    // Setting a different object as the DataContext makes every binding,
                    // TTSSettings included, read from the new object.
                    DataContext = _tempSettings;
                    
                    UpdateUI();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Could not import settings");
                    EnvironmentManager.Instance.ExceptionDialog("Unable to import settings", ex);
                }
            }
        }

        /// <summary>
        /// Colours each indicator green with ON or red with OFF, from the copy's ScanEvents and
        /// ScanAlarms. It runs at construction, on each checkbox click and at the end of UpdateUI.
        /// </summary>
        private void SetScanningIndicators()
        {
            if (_tempSettings.ScanEvents)
            {
                EventsOnOff.Foreground = Brushes.Green;
                EventsOnOff.Text = "ON";
            }
            else
            {
                EventsOnOff.Foreground = Brushes.Red;
                EventsOnOff.Text = "OFF";
            }

            if (_tempSettings.ScanAlarms)
            {
                AlarmsOnOff.Foreground = Brushes.Green;
                AlarmsOnOff.Text = "ON";
            }
            else
            {
                AlarmsOnOff.Foreground = Brushes.Red;
                AlarmsOnOff.Text = "OFF";
            }
        }
    }
}
