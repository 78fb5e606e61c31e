// Stand-in for the host's SDK (VideoOS.Platform.UI): its item picker and its styled controls, here
// plain WPF controls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.Platform.UI
{
	public enum SelectionModeOptions
	{
		SelectOneItem
	}

	/// <summary>Lists the given items; what is selected when the window closes is the choice.</summary>
	public class ItemPickerWpfWindow : Window
	{
		private readonly ListBox _itemList = new ListBox();

		public ItemPickerWpfWindow()
		{
			Title = "Select an item";
			Width = 300;
			Height = 400;
			Content = _itemList;
			Loaded += (sender, e) => _itemList.ItemsSource = Items;
		}

		public List<Guid> KindsFilter { get; set; }
		public SelectionModeOptions SelectionMode { get; set; }
		public List<Item> Items { get; set; }
		public IEnumerable<Item> SelectedItems => _itemList.SelectedItems.Cast<Item>().ToList();
	}
}

namespace VideoOS.Platform.UI.Controls
{
	public class VideoOSWindow : Window
	{
	}

	public class VideoOSButtonPrimarySmall : Button
	{
	}

	public class VideoOSCheckBoxSmall : CheckBox
	{
	}

	public class VideoOSCheckBoxMedium : CheckBox
	{
	}

	public class VideoOSTextBoxSmall : TextBox
	{
	}

	public class VideoOSDropDownSmall : ComboBox
	{
		public event RoutedEventHandler SelectedItemChanged;

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);
			SelectedItemChanged?.Invoke(this, e);
		}
	}
}
