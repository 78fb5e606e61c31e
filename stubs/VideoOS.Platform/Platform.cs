// Stand-in for the host's SDK (VideoOS.Platform): the client environment, its configuration and
// its items. There is no server behind it, so the configuration holds no cameras, views or windows.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform
{
	public enum EnvironmentType
	{
		SmartClient
	}

	public enum Mode
	{
		ClientLive,
		ClientSetup
	}

	/// <summary>What the client loads through plugin.def; it hands over the plug-ins it lists.</summary>
	public abstract class PluginDefinition
	{
		public abstract Guid Id { get; }
		public abstract string Name { get; }
		public abstract void Init();
		public abstract void Close();
		public virtual List<BackgroundPlugin> BackgroundPlugins => new List<BackgroundPlugin>();
		public virtual List<SidePanelPlugin> SidePanelPlugins => new List<SidePanelPlugin>();
	}

	public class EnvironmentManager
	{
		public static EnvironmentManager Instance { get; } = new EnvironmentManager();

		public Mode Mode { get; set; }
		public Item MasterSite { get; } = new Item { FQID = new FQID { ServerId = new ServerId() } };

		public void ExceptionDialog(string source, Exception exception)
		{
			MessageBox.Show(exception.Message, source, MessageBoxButton.OK, MessageBoxImage.Error);
		}

		/// <summary>Delivers the message to the filters registered for its id.</summary>
		public void SendMessage(Message message)
		{
			foreach (var communication in MessageCommunicationManager.Communications)
				communication.Deliver(message);
		}
	}

	public class Configuration
	{
		public static Configuration Instance { get; } = new Configuration();

		private readonly Dictionary<Tuple<Guid, bool>, XmlNode> _options = new Dictionary<Tuple<Guid, bool>, XmlNode>();

		public List<Item> GetItemsByKind(Guid kind)
		{
			return new List<Item>();
		}

		public XmlNode GetOptionsConfiguration(Guid pluginId, bool userPrivate)
		{
			lock (_options)
				return _options.TryGetValue(Tuple.Create(pluginId, userPrivate), out var options) ? options : null;
		}

		public void SaveOptionsConfiguration(Guid pluginId, bool userPrivate, XmlNode options)
		{
			lock (_options)
				_options[Tuple.Create(pluginId, userPrivate)] = options;
		}
	}

	public class ClientControl
	{
		public static ClientControl Instance { get; } = new ClientControl();
		public static readonly Guid LiveBuildInWorkSpaceId = new Guid("5b3c1a40-8d21-4f7e-9c6a-2e4d7f0b9a11");

		/// <summary>Raised by the client for each new video tile; the stand-in shows none.</summary>
#pragma warning disable CS0067
		public event NewImageViewerControlHandler NewImageViewerControlEvent;
#pragma warning restore CS0067

		public void CallOnUiThread(Action action)
		{
			var dispatcher = Application.Current?.Dispatcher;
			if (dispatcher == null)
				action();
			else
				dispatcher.Invoke(action);
		}

		public List<Item> GetViewGroupItems()
		{
			return new List<Item>();
		}
	}

	public static class Kind
	{
		public static readonly Guid Camera = new Guid("0a7f3c52-61b4-4d0e-8f29-5c1e6b3d4a01");
		public static readonly Guid View = new Guid("0a7f3c52-61b4-4d0e-8f29-5c1e6b3d4a02");
		public static readonly Guid Window = new Guid("0a7f3c52-61b4-4d0e-8f29-5c1e6b3d4a03");
		public static readonly Guid Screen = new Guid("0a7f3c52-61b4-4d0e-8f29-5c1e6b3d4a04");
	}

	public class ServerId
	{
	}

	/// <summary>Identifies an item; two FQIDs are equal when their object ids are.</summary>
	public class FQID
	{
		public ServerId ServerId { get; set; }
		public Guid ObjectId { get; set; }
		public Guid Kind { get; set; }

		public override bool Equals(object obj) => obj is FQID other && other.ObjectId == ObjectId;
		public override int GetHashCode() => ObjectId.GetHashCode();
		public static bool operator ==(FQID a, FQID b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		public static bool operator !=(FQID a, FQID b) => !(a == b);
	}

	public class Item
	{
		public FQID FQID { get; set; }
		public string Name { get; set; }
		public ServerId ServerId => FQID?.ServerId;

		public List<Item> GetChildren() => new List<Item>();
		public override string ToString() => Name;
	}
}
