using System.Windows.Media;
using VideoOS.Platform;

namespace Spotlight.Model
{
	/// <summary>
	/// A keyword and what happens when an event or alarm carries it.
	/// </summary>
	public class Mapping
	{
		public string Keyword { get; set; } = "Keyword";
		/// <summary>What is spoken; with DynamicMessage, {{field}} placeholders take the message's values.</summary>
		public string Phrase { get; set; } = "";
		public bool DynamicMessage { get; set; }
		public bool ExactMatch { get; set; }
		public ViewSetting ViewSetting { get; set; }
		/// <summary>When set, only messages from this camera match.</summary>
		public Item RequiredSource { get; set; }
		/// <summary>The colour of the outline on the source's camera tiles.</summary>
		public Color Color { get; set; } = Colors.Red;
	}
}
