/*
 * Lets the user edit a deep copy of the plugin's user settings: keyword mappings in KeywordGrid
 * and named view settings in a combo box with its editors. The copy is held in the static
 * _tempSettings and is the window's DataContext, so the live settings stay unchanged until Save
 * hands the copy to SpotlightBackgroundPlugin.UpdateSettings. The view-setting handlers all read
 * and write _selectedViewSetting, and UpdateViewSettingsUI refreshes the editor controls from it.
 * The two window-selector strings map to the Command values "OpenFloatingWindow" and
 * "SetViewInWindow", in both directions.
 */
using Spotlight.Background;
using Spotlight.Milestone;
using Spotlight.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.ObjectModel;
using System.Windows.Media;
using NLog;
using VideoOS.Platform;
using VideoOS.Platform.UI;
using VideoOS.Platform.UI.Controls;
using Color = System.Windows.Media.Color;

namespace Spotlight.Client
{
	/// <summary>Interaction logic for FormMappings.xaml</summary>
	public partial class FormMappings : VideoOSWindow
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		private static SidePanelWpfUserControl _parentView = null;
		/// <summary>
		/// Working copy shared through a static field; each new window replaces it with a fresh
		/// copy of the user settings.
		/// </summary>
		public static Settings _tempSettings;
		/// <summary>
		/// The view-setting handlers compare the dropdown selection against these exact strings.
		/// </summary>
		private List<string> windowSelectorOptions = new List<string>();
		/// <summary>
		/// Lock registered with WPF so the bound Mappings collection can be used from threads other
		/// than the UI thread.
		/// </summary>
		private object _mappingLock = new object();
		/// <summary>
		/// Set true by the constructor and false by ClosingWindow.
		/// </summary>
		public static bool open = false;
		private Item _selectedView;
		private ViewSetting _selectedViewSetting;
		/// <summary>
		/// Construction time; the Loaded handler and LoadMappings log the time elapsed since this
		/// point.
		/// </summary>
		private DateTime _start;

		public FormMappings(SidePanelWpfUserControl parent)
		{
			try
			{
				_start = DateTime.Now;
				_selectedViewSetting = null;

				// CenterOwner places the window relative to Owner, so Owner is assigned first.
				Owner = Application.Current.MainWindow;
				WindowStartupLocation = WindowStartupLocation.CenterOwner;

				InitializeComponent();

				_parentView = parent;
				// DeepCopy round-trips through JSON, so edits here do not reach UserSettings until
				// Save.
				_tempSettings = SpotlightBackgroundPlugin.UserSettings.DeepCopy();
				open = true;

				DataContext = _tempSettings;
				// The grid is kept 80 units narrower than the window, here and again on each
				// resize.
				KeywordGrid.Width = this.Width - 80;
				// Synchronization is registered before LoadMappings binds the collection to the
				// grid.
				BindingOperations.EnableCollectionSynchronization(_tempSettings.Mappings, _mappingLock);
				LoadMappings();

				// The combo box lists the copy's own collection, so view settings added or deleted
				// here appear in it.
				viewSettingsEditorComboBox.ItemsSource = _tempSettings.ViewSettings;
				PhraseToolTip.ToolTip =
                    "If Dynamic is enabled for the mapping, the following fields can be used to embed alarm and event data in the text-to-speech message: \n" +
					"    {{alarm}}\n" +
                    "    {{description}}\n" +
                    "    {{location}}\n" +
                    "    {{message}} \n" +
                    "    {{source}}\n" +
                    "    {{tag}}\n" +
                    "    {{type}}\n\n" +
                    "The following additional field is available when triggered by alarms (but not events):\n" +
                    "    {{category}}\n\n" +
                    "Not all events and alarms will carry values for all data, and will be read as the field's name if data cannot be found.";
				ToolTipService.SetInitialShowDelay(PhraseToolTip, 0);

				windowSelectorOptions.Add("Open Popup");
				windowSelectorOptions.Add("Open in Main Window");

				// The selector starts with no choice, and windowSelector_SelectedItemChanged
				// ignores a null selection.
				windowSelector.SelectedItem = null;
				windowSelector.ItemsSource = windowSelectorOptions;
			}
			catch (Exception e)
			{
				Logger.Fatal(e, "Failed to open FormMappings");
				Logger.Fatal("Closing Milestone due to an error...");
				// After logging, the exception propagates to whoever opens the window.
				throw e;
			}
		}

		public void ClosingWindow(object sender, CancelEventArgs e)
		{
			open = false;
		}

		private void VideoOSWindow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			KeywordGrid.Width = Width - 80;
		}

		private void buttonSave_Click(object sender, RoutedEventArgs e)
		{
			// Mappings are first pointed at the instances in the ViewSettings list, then the copy
			// is passed on together with its UsePrivate flag.
			UpdateMappings();
			SpotlightBackgroundPlugin.UpdateSettings(_tempSettings, _tempSettings.UsePrivate);
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			// Closing discards the working copy, because only Save passes it on.
			Close();
		}

		private void VideoOSWindow_Loaded(object sender, RoutedEventArgs e)
		{
			var duration = DateTime.Now - _start;
			Logger.Trace("Opened Mappings editor in {dur} milliseconds", duration.TotalMilliseconds);
		}


		private void AddRowButton_Click(object sender, RoutedEventArgs e)
		{
			Mapping newMapping = new Mapping();

			// Counts existing keywords that begin with "Keyword". The new mapping's keyword gets
			// count+1 appended, e.g. two such rows give suffix 3. With none, no suffix is added.
			int rowsCount = _tempSettings.Mappings.Where(x => x.Keyword.StartsWith("Keyword")).Count();

			if (rowsCount > 0)
				newMapping.Keyword += (rowsCount + 1);

			_tempSettings.Mappings.Add(newMapping);
			KeywordGrid.ItemsSource = _tempSettings.Mappings;
			KeywordGrid.SelectedItem = null;
		}

		private void RemoveRowButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The selection is copied to a list first, because removing rows changes
				// SelectedItems during the loop.
				var itemsToRemove = KeywordGrid.SelectedItems.Cast<Mapping>().ToList();
				foreach (Mapping item in itemsToRemove)
				{
					var gridMappings = KeywordGrid.ItemsSource as ObservableCollection<Mapping>;
					// Rows are removed only when the grid's source is an
					// ObservableCollection<Mapping>; otherwise nothing changes.
					gridMappings?.Remove(item);
				}

				KeywordGrid.ItemsSource = _tempSettings.Mappings;
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Remove Row Button Click Handler failed");
			}
		}

		private void ImportMappingsButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Reads the shared (non-private) "Settings" JSON and merges it. A view setting is
				// added only if no existing one has its name, and a mapping only if no existing
				// one has its keyword, so entries already present are kept as they are.
				Settings publicSettings = XmlUtility.Deserialize<Settings>(XmlUtility.FindConfig(SpotlightDefinition.SpotlightPluginId, "Settings", false));

				foreach (ViewSetting setting in publicSettings.ViewSettings)
				{
					if (_tempSettings.ViewSettings.Where(x => x.Name == setting.Name).Count() == 0)
						_tempSettings.ViewSettings.Add(setting);
				}
				foreach (Mapping mapping in publicSettings.Mappings)
				{
					if (_tempSettings.Mappings.Where(x => x.Keyword == mapping.Keyword).Count() == 0)
						_tempSettings.Mappings.Add(mapping);
				}
				KeywordGrid.ItemsSource = _tempSettings.Mappings;
				KeywordGrid.SelectedItem = null;
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Could not import mappings from public settings");
			}
		}

		private void requiredSourceSelector_Click(object sender, RoutedEventArgs e)
		{
			// Opens a single-camera picker. On a choice, the mapping behind the clicked button
			// gets that camera and the button shows its name. Closing with no selection changes
			// nothing.
			ItemPickerWpfWindow itemPickerWindow = new ItemPickerWpfWindow();
			itemPickerWindow.KindsFilter = new List<Guid>{ Kind.Camera };
			itemPickerWindow.SelectionMode = SelectionModeOptions.SelectOneItem;
			itemPickerWindow.Items = Configuration.Instance.GetItemsByKind(Kind.Camera);
			itemPickerWindow.ShowDialog();

			if (itemPickerWindow.SelectedItems != null && itemPickerWindow.SelectedItems.Any())
			{
				Button source = sender as Button;
				Mapping mapping = source.DataContext as Mapping;
				mapping.RequiredSource = itemPickerWindow.SelectedItems.First();

				source.Content = mapping.RequiredSource.Name;
			}
		}

		private void clearViewSetting_Click(object sender, RoutedEventArgs e)
		{
			Button source = sender as Button;
			// Each row button's DataContext is the Mapping of its grid row.
			Mapping mapping = source.DataContext as Mapping;
			mapping.ViewSetting = null;
		}

		private void clearRequiredSource_Click(object sender, RoutedEventArgs e)
		{
			Button source = sender as Button;
			Mapping mapping = source.DataContext as Mapping;
			mapping.RequiredSource = null;
		}

		/// <summary>
		/// For each view setting, every mapping whose view setting equals it is pointed at that
		/// list instance, so the saved mappings reference the same object as the list.
		/// </summary>
		private void UpdateMappings()
		{
			foreach (ViewSetting viewSetting in _tempSettings.ViewSettings)
			{
				foreach (Mapping mapping in _tempSettings.Mappings)
				{
					if (viewSetting.Equals(mapping.ViewSetting))
					{
						mapping.ViewSetting = viewSetting;
					}
				}
			}
		}
		
		private void LoadMappings()
		{
			// The indicator is shown at once. A background task marshals the grid binding back to
			// the UI thread, hides the indicator there, and logs the time since construction.
			loadingIndicator.Visibility = Visibility.Visible;

			Task.Run(() =>
			{
				ClientControl.Instance.CallOnUiThread(delegate
				{
					KeywordGrid.ItemsSource = _tempSettings.Mappings;

					loadingIndicator.Visibility = Visibility.Hidden;
				});

				var duration = DateTime.Now - _start;
				Logger.Debug("Finished loading mappings in {dur} milliseconds", duration.TotalMilliseconds);
			});
		}

		private void addNewViewSetting_Click(object sender, RoutedEventArgs e)
		{
			// Empty text is ignored. A name that already exists selects that setting rather than
			// adding a duplicate. Only a new setting clears the text box.
			if (newViewSetting.Text == null || newViewSetting.Text == "")
				return;

			foreach (ViewSetting viewSetting in _tempSettings.ViewSettings)
			{
				if (viewSetting.Name == newViewSetting.Text)
				{
					_selectedViewSetting = viewSetting;
					viewSettingsEditorComboBox.SelectedItem = _selectedViewSetting;
					return;

				}
			}

			_selectedViewSetting = new ViewSetting
			{
				Name = newViewSetting.Text
			};

			_tempSettings.ViewSettings.Add(_selectedViewSetting);
			newViewSetting.Text = "";
			viewSettingsEditorComboBox.SelectedItem = _selectedViewSetting;
		}

		private void viewSettingsEditorComboBox_SelectedItemChanged(object sender, RoutedEventArgs e)
		{
			// Choosing a setting enables its editors, then looks up its view by ObjectId among the
			// plugin's views.
			_selectedViewSetting = (ViewSetting)viewSettingsEditorComboBox.SelectedItem;
			sizeOptions.IsEnabled = true;
			selectAViewButton.IsEnabled = true;
			windowSelector.IsEnabled = true;

			try
			{
				var selectedViewId = _selectedViewSetting.View.ObjectId;
				_selectedView = SpotlightBackgroundPlugin.Views.SingleOrDefault(x => x.FQID.ObjectId == selectedViewId);
			}
			catch (Exception)
			{
				_selectedView = null;
			}

			if (_selectedView != null)
			{
				// Any other Command value leaves the dropdown as it was.
				switch (_selectedViewSetting.Command)
				{
					case "OpenFloatingWindow":
						windowSelector.SelectedItem = "Open Popup";
						break;
					case "SetViewInWindow":
						windowSelector.SelectedItem = "Open in Main Window";
						break;
				}
			}
			else
				windowSelector.SelectedItem = null;

			UpdateViewSettingsUI();
		}

		private void deleteButton_Click(object sender, RoutedEventArgs e)
		{
			// With no setting selected, the editors are disabled and cleared by
			// UpdateViewSettingsUI.
			_tempSettings.ViewSettings.Remove(_selectedViewSetting);
			_selectedViewSetting = null;
			sizeOptions.IsEnabled = false;
			selectAViewButton.IsEnabled = false;
			windowSelector.IsEnabled = false;

			UpdateViewSettingsUI();

		}


		private void selectAViewButton_Click(object sender, RoutedEventArgs e)
		{
			// Offers one view from the client's view groups and stores its FQID in the selected
			// view setting.
			List<Guid> guidFilter = new List<Guid> { Kind.View };
			ItemPickerWpfWindow viewPickerWindow = new ItemPickerWpfWindow();
			viewPickerWindow.KindsFilter = guidFilter;
			viewPickerWindow.SelectionMode = SelectionModeOptions.SelectOneItem;
			viewPickerWindow.Items = ClientControl.Instance.GetViewGroupItems();
			viewPickerWindow.ShowDialog();

			if (viewPickerWindow.SelectedItems != null && viewPickerWindow.SelectedItems.Any())
			{
				_selectedView = viewPickerWindow.SelectedItems.First();
				selectAViewButton.Content = _selectedView.ToString();
				_selectedViewSetting.View = _selectedView.FQID;
			}
		}

		private void windowSelector_SelectedItemChanged(object sender, RoutedEventArgs e)
		{
			try
			{
				VideoOSDropDownSmall source = sender as VideoOSDropDownSmall;
				// Returns early while there is no selection. This also covers the "Open Popup"
				// default that UpdateViewSettingsUI sets when no view setting is chosen.
				if (source.SelectedItem == null || _selectedViewSetting == null)
					return;
				else
				{
					string selection = source.SelectedItem as string;
					if (selection != null)
					{
						switch (selection)
						{
							case "Open Popup":
								_selectedViewSetting.Command = "OpenFloatingWindow";
								break;

							case "Open in Main Window":
								_selectedViewSetting.Command = "SetViewInWindow";
								break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Window Selection Changed Handler failed");
			}
		}

		private void UpdateViewSettingsUI()
		{
			// Binds the three editors to the current setting. Any Command other than
			// "OpenFloatingWindow" is shown as "Open in Main Window".
			viewSettingsEditorComboBox.SelectedItem = _selectedViewSetting;

			sizeOptions.DataContext = _selectedViewSetting;
			selectAViewButton.DataContext = _selectedViewSetting;
			windowSelector.DataContext = _selectedViewSetting;

			if (_selectedViewSetting != null)
			{
				sizeOptions.Text = _selectedViewSetting.DialogSize.ToString();
				windowSelector.SelectedItem = _selectedViewSetting.Command == "OpenFloatingWindow" ? "Open Popup" : "Open in Main Window";
			}
			else
			{
				sizeOptions.Text = "";
				_selectedView = null;
				windowSelector.SelectedItem = "Open Popup";
			}

			// The view button shows the view's name only when a view with a non-empty name is
			// known, and otherwise a placeholder.
			if (_selectedView != null && _selectedView.Name != null && _selectedView.Name != "")
				selectAViewButton.Content = _selectedView.Name;
			else
				selectAViewButton.Content = "Select a view...";
		}
	}
}
