using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PiperSharp;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;

namespace Spotlight
{
	/// <summary>
	/// The plug-in's definition, which the client loads through plugin.def. It hands the client
	/// the background plug-in and the side panel plug-in.
	/// </summary>
	public class SpotlightDefinition : PluginDefinition
	{
		internal static readonly Guid SpotlightPluginId = new Guid("3f6c2d8e-1b7a-4e95-a0c4-7d2e9b5f8a31");
		internal static readonly Guid SpotlightBackgroundPlugin = new Guid("3f6c2d8e-1b7a-4e95-a0c4-7d2e9b5f8a32");
		internal static readonly Guid SpotlightSidePanel = new Guid("3f6c2d8e-1b7a-4e95-a0c4-7d2e9b5f8a33");

		private List<BackgroundPlugin> _backgroundPlugins = new List<BackgroundPlugin>();
		private List<SidePanelPlugin> _sidePanelPlugins = new List<SidePanelPlugin>();

		/// <summary>
		/// The folder of the plug-in's assembly, where license.xml and bin/piper live.
		/// </summary>
		public static string PluginDirectory => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

		/// <summary>
		/// Piper voices can be used only where the Piper executable is installed under bin/piper.
		/// </summary>
		public static bool CanUsePiperVoices => File.Exists(Path.Combine(PluginDirectory, "bin", "piper", PiperDownloader.PiperExecutable));

		public override Guid Id => SpotlightPluginId;

		public override string Name => Properties.Resources.PluginName;

		public override void Init()
		{
			_backgroundPlugins.Add(new Background.SpotlightBackgroundPlugin());
			_sidePanelPlugins.Add(new Client.SpotlightSidePanelPlugin());
		}

		public override void Close()
		{
			_backgroundPlugins.Clear();
			_sidePanelPlugins.Clear();
		}

		public override List<BackgroundPlugin> BackgroundPlugins => _backgroundPlugins;

		public override List<SidePanelPlugin> SidePanelPlugins => _sidePanelPlugins;
	}
}
