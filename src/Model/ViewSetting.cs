using VideoOS.Platform;

namespace Spotlight.Model
{
	/// <summary>
	/// A named view to open, and how: in a floating window of DialogSize percent of the screen
	/// ("OpenFloatingWindow") or in a window of the client ("SetViewInWindow"). Two view settings
	/// with the same name are the same.
	/// </summary>
	public class ViewSetting
	{
		public string Name { get; set; }
		public FQID View { get; set; }
		public FQID Screen { get; set; }
		public FQID Window { get; set; }
		public string Command { get; set; } = "SetViewInWindow";
		public int DialogSize { get; set; } = 50;

		public override bool Equals(object obj)
		{
			return obj is ViewSetting other && other.Name == Name;
		}

		public override int GetHashCode()
		{
			return Name?.GetHashCode() ?? 0;
		}

		/// <summary>The name, which the view settings editor lists.</summary>
		public override string ToString()
		{
			return Name;
		}
	}
}
