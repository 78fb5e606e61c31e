// The host's part of loading the plug-in, as the client does it, on the VideoOS.Platform stand-in:
// the client's live mode, the plug-in definition and its plug-ins, and the side panel in a window.
using System;
using System.Windows;
using Spotlight;
using VideoOS.Platform;

namespace SmartClientHost
{
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			var application = new Application();
			EnvironmentManager.Instance.Mode = Mode.ClientLive;

			var definition = new SpotlightDefinition();
			definition.Init();
			foreach (var backgroundPlugin in definition.BackgroundPlugins)
				backgroundPlugin.Init();

			var sidePanelPlugin = definition.SidePanelPlugins[0];
			sidePanelPlugin.Init();
			var sidePanel = sidePanelPlugin.GenerateWpfUserControl();
			sidePanel.Init();

			application.Exit += (sender, e) =>
			{
				sidePanel.Close();
				sidePanelPlugin.Close();
				foreach (var backgroundPlugin in definition.BackgroundPlugins)
					backgroundPlugin.Close();
				definition.Close();
			};
			application.Run(new Window { Title = sidePanelPlugin.Name, Content = sidePanel, SizeToContent = SizeToContent.WidthAndHeight });
		}
	}
}
