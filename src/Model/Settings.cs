using System.Collections.ObjectModel;

namespace Spotlight.Model
{
	/// <summary>
	/// Everything the plug-in keeps, stored as JSON in the private or the shared options.
	/// </summary>
	public class Settings
	{
		/// <summary>Keeps the user's own settings instead of the shared ones.</summary>
		public bool UsePrivate { get; set; }
		public bool ScanEvents { get; set; } = true;
		public bool ScanAlarms { get; set; } = true;
		public bool ScanName { get; set; } = true;
		public bool ScanMessage { get; set; } = true;
		public bool ScanSource { get; set; } = true;
		public bool ScanTag { get; set; } = true;
		public bool ScanType { get; set; } = true;
		/// <summary>Seconds a spotlight stays on a camera tile.</summary>
		public int HighlightDuration { get; set; } = 5;
		/// <summary>Percentage of the tile's width.</summary>
		public double HighlightThickness { get; set; } = 2;
		/// <summary>Percentage.</summary>
		public double HighlightOpacity { get; set; } = 80;
		public int MaxWindows { get; set; } = 5;
		public bool AllowTTS { get; set; } = true;
		public TTSSettings TTSSettings { get; set; } = new TTSSettings();
		public ObservableCollection<Mapping> Mappings { get; set; } = new ObservableCollection<Mapping>();
		public ObservableCollection<ViewSetting> ViewSettings { get; set; } = new ObservableCollection<ViewSetting>();
	}
}
