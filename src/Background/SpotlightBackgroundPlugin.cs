/*
 * Runs in the Smart Client to watch server event and alarm messages, match their header fields
 * against user-defined keyword mappings, and react by opening a configured view, outlining the
 * matching cameras' live tiles in the mapping's colour and speaking a phrase. Init loads settings,
 * checks the license and prepares the speech voice, then subscribes to new image viewers and to
 * the two server message streams; Close saves settings and undoes those subscriptions. A match
 * flows from a message handler through MatchesMapping, GetMessageData and TriggerSpotlight to the
 * overlay and TTS paths. Per-viewer state lives in dictionaries keyed by ImageViewerAddOn, and a
 * one-second timer removes outlines once they outlast the highlight duration.
 */
using NAudio.Wave;
using PiperSharp;
using PiperSharp.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using Color = System.Windows.Media.Color;
using Path = System.Windows.Shapes.Path;
using Spotlight.Model;
using Timer = System.Timers.Timer;
using NLog;
using System.Globalization;
using System.Net.NetworkInformation;
using Pen = System.Drawing.Pen;
using LicenseManager;
using LicenseManager.Models;

namespace Spotlight.Background
{
	/// <summary>
	/// Background plugin that owns the message filters, viewer tracking, overlay drawing, speech
	/// output and license state; most of its state is static, so the event handlers and timers all
	/// read the same settings and license status.
	/// </summary>
	public class SpotlightBackgroundPlugin : BackgroundPlugin
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Registration token from RegisterCommunicationFilter; null means "not registered", which
		/// makes RegisterEventFilter a no-op when called twice and UnRegisterEventFilter a no-op
		/// before registration.
		/// </summary>
		public static object _eventFilter = null;
		/// <summary>
		/// Same null-means-unregistered rule as _eventFilter, for the alarm stream.
		/// </summary>
		public static object _alarmFilter = null;
		/// <summary>
		/// Held by both message handlers, so event and alarm matching never run at the same time.
		/// </summary>
		private static object _eventAndAlarmLock = new object();
		/// <summary>
		/// Viewers seen in live mode. Writers lock the list itself; readers copy it to an array
		/// under that lock before iterating, so the timer and handlers can walk it while viewers
		/// are added or closed.
		/// </summary>
		private static List<ImageViewerAddOn> _activeImageViewerAddOns = new List<ImageViewerAddOn>();
		public static MessageCommunication _messageCommunication;
		/// <summary>
		/// Per viewer, the message that lit it and its UTC start time; TimedRefresh uses the start
		/// time to expire the outline, and presence of an entry is what HasSpotlight reports.
		/// </summary>
		private IDictionary<ImageViewerAddOn, Overlay.OverlayObject> _dicAddOnOverlayObjects = new Dictionary<ImageViewerAddOn, Overlay.OverlayObject>();
		/// <summary>
		/// Shape-overlay ID returned by ShapesOverlayAdd for each viewer, so later draws update the
		/// same shape instead of stacking new ones.
		/// </summary>
		private Dictionary<ImageViewerAddOn, Guid> _dicShapes = new Dictionary<ImageViewerAddOn, Guid>();
		/// <summary>
		/// Which mapping last lit each viewer; GetColor reads its colour when the outline is
		/// redrawn.
		/// </summary>
		private Dictionary<ImageViewerAddOn, Mapping> _dicMappings = new Dictionary<ImageViewerAddOn, Mapping>();
		/// <summary>
		/// In-flight speech task per mapping; a key's presence blocks further speech for that
		/// mapping until the task removes it.
		/// </summary>
		private Dictionary<Mapping, Task> _activeTTSMessages = new Dictionary<Mapping, Task>();
		/// <summary>
		/// Filled by a background task started in Init, so it can still be null shortly after
		/// startup.
		/// </summary>
		public static List<Item> Views;


		/// <summary>
		/// Milliseconds between TimedRefresh runs.
		/// </summary>
		private const double _overlayCheckInterval = 1000;
		private static Timer timerRemoveOverlays;

		/// <summary>
		/// Set only after CheckLicense validates the file; the expiry timer reads its Expiration.
		/// </summary>
		internal static LicenseManager.Models.License License = null;
		public static LicStatus LicenseStatus = new LicStatus() { Licensed = false };
		private static readonly LicManager _licManager = new LicManager();
		/// <summary>
		/// Public key passed to the license manager to verify the license file's signature.
		/// </summary>
		private static readonly string _licensePublicKey = "MFkwEwMEHhQNco6QKBNPIlSOws9SQJrASoKWuwRh5u5VqRAMe1oXc+dVUXEQMF9BwGvHf0rRSKc7PuWnLzPVOLz8JcYBWOqvYwuv6sLPkE0eZrT1HwgoKVjt8i==";
		internal static Timer LicenseCheckTimer;
		/// <summary>
		/// Physical address of the first network interface that is up, as the hex string
		/// GetPhysicalAddress().ToString() gives; CheckLicense looks it up in the license's address
		/// list. Null when no interface is up.
		/// </summary>
		internal static readonly string MAC = (from nic in NetworkInterface.GetAllNetworkInterfaces() where nic.OperationalStatus == OperationalStatus.Up select nic.GetPhysicalAddress().ToString()).FirstOrDefault();

		public override Guid Id
		{
			get
			{
				return SpotlightDefinition.SpotlightBackgroundPlugin;
			}
		}
		public override string Name
		{
			get
			{
				return Properties.Resources.PluginName + " BackgroundPlugin";
			}
		}
		/// <summary>
		/// Loaded only in the Smart Client environment.
		/// </summary>
		public override List<EnvironmentType> TargetEnvironments
		{
			get
			{
				return new List<EnvironmentType> { EnvironmentType.SmartClient };
			}
		}

		#region Private fields
		/// <summary>
		/// Tells whether an EventAlarmData came from an alarm or a plain/analytics event; used only
		/// for logging.
		/// </summary>
		enum MsgType
		{
			Alarm,
			Event
		}

		/// <summary>
		/// Flattened copy of the fields of an event or alarm, so matching, overlay targeting and
		/// TTS placeholders work the same for both message kinds.
		/// </summary>
		private struct EventAlarmData
		{
			public Guid Id { get; set; }
			public MsgType MessageType { get; set; }
			public List<FQID> TriggeringFQIDs { get; set; }
			public object MessageObject { get; set; }
			public string Category { get; set; }
			public string CustomTag { get; set; }
			public string Description { get; set; }
			public string EventType { get; set; }
			public string Location { get; set; }
			public string Message { get; set; }
			public string Name { get; set; }
			public EventSource Source { get; set; }
		}
		#endregion


		public static SpeechSynthesizer Synthesizer { get; set; }
		public static Settings UserSettings { get; set; }

		/// <summary>
		/// Startup sequence. Settings must be loaded before CheckLicense and before the TTS setup
		/// reads UserSettings; the message filters are registered only after _messageCommunication
		/// is obtained. Any exception is logged as fatal and rethrown so the host sees the plugin
		/// failed.
		/// </summary>
		public override void Init()
		{
			try
			{
				var startMillis = DateTime.Now;
				// Views and cameras are fetched off the calling thread so startup does not wait
				// for them.
				Task.Run(() =>
				{
					Views = Milestone.API.GetViews();
					Milestone.API.GetCameras();
				});

				// Private (per-user) settings are read first; only when they say not to use
				// private settings are they replaced by the shared settings.
				GetSettings(true);
				if (!UserSettings.UsePrivate) GetSettings(false);
				CheckLicense();

				// When Piper voices cannot be used, UsePiper is forced off so SpeakTTSMessage
				// always takes the Windows voice path.
				if (SpotlightDefinition.CanUsePiperVoices)
				{
					Task.Run(async () => await UserSettings.TTSSettings.GetModel());
					Logger.Debug("Current Voice at Startup\n\tVoice: {voice}\n\tVoice Model: {model}\n\tPiper Enabled: {enabled}", UserSettings.TTSSettings.Voice, UserSettings.TTSSettings.VoiceModel, UserSettings.TTSSettings.UsePiper);
				}
				else
				{
					UserSettings.TTSSettings.UsePiper = false;
				}
				// The Windows synthesizer is built in every case, since it is also the fallback
				// when Piper playback fails.
				Synthesizer = new SpeechSynthesizer();
				Synthesizer.Volume = UserSettings.TTSSettings.VoiceVolume;
				Synthesizer.Rate = UserSettings.TTSSettings.GetVoiceSpeedForSpeechSynthesizer();
				LoadVoice(Synthesizer, UserSettings.TTSSettings.Voice);
                Synthesizer.SetOutputToDefaultAudioDevice();

				ClientControl.Instance.NewImageViewerControlEvent += NewImageViewerControlEvent;

				MessageCommunicationManager.Start(EnvironmentManager.Instance.MasterSite.ServerId);
				_messageCommunication = MessageCommunicationManager.Get(EnvironmentManager.Instance.MasterSite.ServerId);
				RegisterEventFilter();
				RegisterAlarmFilter();

				// Starts the once-a-second expiry sweep for highlight outlines.
				timerRemoveOverlays = new System.Timers.Timer(_overlayCheckInterval);
				timerRemoveOverlays.Elapsed += TimedRefresh;
				timerRemoveOverlays.Enabled = true;

				var elapsed = DateTime.Now - startMillis;
				Logger.Debug("Initialized in {dur} milliseconds", elapsed.TotalMilliseconds);
			}
			catch (Exception e)
			{
				Logger.Fatal(e, "Could not initialize SpotlightBackgroundPlugin");
				Logger.Fatal("Closing Milestone due to an error...");
				throw e;
			}
		}

		/// <summary>
		/// Writes the current settings to the private scope, then detaches from viewers, message
		/// streams and the sweep timer. Speech tasks are not stopped; their dictionary entries are
		/// only set to null.
		/// </summary>
		public override void Close()
		{
			Milestone.XmlUtility.AddToXmlSettings(SpotlightDefinition.SpotlightPluginId, "Settings", Milestone.XmlUtility.Serialize(UserSettings), true);

			ClientControl.Instance.NewImageViewerControlEvent -= NewImageViewerControlEvent;

			if (_messageCommunication != null)
			{
				UnRegisterEventFilter();
				UnRegisterAlarmFilter();
				_messageCommunication = null;
			}
			timerRemoveOverlays.Stop();
			timerRemoveOverlays.Elapsed -= TimedRefresh;
			foreach (var map in _activeTTSMessages.Keys.ToList())
			{
				lock (_activeTTSMessages)
				{
					_activeTTSMessages[map] = null;
				}
			}
		}

		#region Control Events
		/// <summary>
		/// Subscribes the close, stop-live and resize handlers; UnregisterEvents removes the same
		/// three.
		/// </summary>
		private void RegisterEvents(ImageViewerAddOn imageViewerAddOn)
		{
			imageViewerAddOn.CloseEvent += ImageViewerAddOn_CloseEvent;
			imageViewerAddOn.StopLiveEvent += ImageViewerAddOn_StopLiveEvent;
			imageViewerAddOn.UserControlSizeOrLocationChangedEvent += ImageViewerAddOn_UserControlSizeOrLocationChangedEvent;
		}

		private void UnregisterEvents(ImageViewerAddOn imageViewerAddOn)
		{
			imageViewerAddOn.CloseEvent -= ImageViewerAddOn_CloseEvent;
			imageViewerAddOn.StopLiveEvent -= ImageViewerAddOn_StopLiveEvent;
			imageViewerAddOn.UserControlSizeOrLocationChangedEvent -= ImageViewerAddOn_UserControlSizeOrLocationChangedEvent;
		}
		#endregion

		#region Register Filters
		public void RegisterEventFilter()
		{
			try
			{
				if (_eventFilter == null)
				{
					_eventFilter = _messageCommunication.RegisterCommunicationFilter(NewEventIndicationMessageHandler, new CommunicationIdFilter("Server.NewEventIndication"));
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "Failed to register event filter");
				EnvironmentManager.Instance.ExceptionDialog("Event Registration", e);
			}
		}

		public void UnRegisterEventFilter()
		{
			try
			{
				if (_eventFilter != null)
				{
					_messageCommunication.UnRegisterCommunicationFilter(_eventFilter);
					_eventFilter = null;
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "Failed to unregister event filter");
				EnvironmentManager.Instance.ExceptionDialog("Event Unregistration", e);
			}
		}

		public void RegisterAlarmFilter()
		{
			try
			{
				if (_alarmFilter == null)
				{
					_alarmFilter = _messageCommunication.RegisterCommunicationFilter(NewAlarmMessageHandler, new CommunicationIdFilter("Server.NewAlarmIndication"));
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "Failed to register alarm filter");
				EnvironmentManager.Instance.ExceptionDialog("Alarm Registration", e);
			}
		}

		public void UnRegisterAlarmFilter()
		{
			try
			{
				if (_alarmFilter != null)
				{
					_messageCommunication.UnRegisterCommunicationFilter(_alarmFilter);
					_alarmFilter = null;
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "Failed to unregister alarm filter");
				EnvironmentManager.Instance.ExceptionDialog("Alarm Unregistration", e);
			}
		}
		#endregion

		#region Handlers
		/// <summary>
		/// Handles server event messages. The license and ScanEvents check sits in its own try so a
		/// failure there, for example while settings are not loaded, simply ignores the message.
		/// Every mapping is tested, so one event can trigger several spotlights. Returns null as
		/// the filter reply.
		/// </summary>
		private object NewEventIndicationMessageHandler(Message message, FQID dest, FQID source)
		{
			var start = DateTime.Now;
			try
			{
				if (LicenseStatus.Unlicensed || !UserSettings.ScanEvents) {
					return null;
				}
			} catch { return null; }
			lock (_eventAndAlarmLock)
			{
				try
				{
					// Analytics events are tried first, then any other BaseEvent; GetMessageData
					// adds the analytics description, location and references only for the
					// analytics type.
					var baseEvent = message.Data as AnalyticsEvent ?? message.Data as BaseEvent;
					if (baseEvent != null)
					{
						foreach (var map in UserSettings.Mappings)
						{
							if (MatchesMapping(baseEvent.EventHeader, map))
							{
								Logger.Debug("Matching mapping found: {map}", map.Keyword);
								EventAlarmData data = GetMessageData(baseEvent);
								TriggerSpotlight(data, map);
							}
						}
					}
					var elapsed = DateTime.Now - start;
					Logger.Trace("Handled new {type} in {dur} milliseconds: {ev}", baseEvent, elapsed.TotalMilliseconds, baseEvent.EventHeader.Message);
				}
				catch (Exception e) {
					Logger.Error(e, "Event Message Handler failed");
					EnvironmentManager.Instance.ExceptionDialog("NewEventMessageHandler", e);
				}
			}
			return null;
		}

		/// <summary>
		/// Alarm counterpart of NewEventIndicationMessageHandler, gated by ScanAlarms and sharing
		/// the same lock; alarms always carry category and references into GetMessageData.
		/// </summary>
		private object NewAlarmMessageHandler(Message message, FQID dest, FQID source)
		{
			var start = DateTime.Now;
			try
			{
				if (LicenseStatus.Unlicensed || !UserSettings.ScanAlarms) {
					return null;
				}
			} catch {return null;}
			lock (_eventAndAlarmLock)
			{
				try
				{
					var alarm = message.Data as Alarm;
					if (alarm != null)
					{
						foreach (var map in UserSettings.Mappings)
						{
							if (MatchesMapping(alarm.EventHeader, map))
							{
								Logger.Debug("Matching mapping found: {map}", map.Keyword);
								EventAlarmData data = GetMessageData(alarm);
								TriggerSpotlight(data, map);
							}
						}
					}
					var elapsed = DateTime.Now - start;
					Logger.Trace("Handled {alarm} in {dur} milliseconds: {msg}", alarm, elapsed.TotalMilliseconds, alarm.EventHeader.Message);
				}
				catch (Exception e)
				{
					Logger.Error(e, "Alarm Message Handler failed");
					EnvironmentManager.Instance.ExceptionDialog("NewAlarmMessageHandler", e);
				}
			}
			return null;
		}
		#endregion

		/// <summary>
		/// Runs every _overlayCheckInterval ms on a timer thread. A viewer whose size reads as
		/// negative (GetAddOnSize's -1 sentinel) loses its outline and record; otherwise an outline
		/// older than HighlightDuration seconds is removed. Example: HighlightDuration 30 and a
		/// start at 12:00:00 UTC, so the first sweep after 12:00:30 removes it.
		/// </summary>
		private void TimedRefresh(object sender, ElapsedEventArgs e)
		{
			if (LicenseStatus.Unlicensed) { return; }
			if (_activeImageViewerAddOns.Count > 0)
			{
				try
				{
					ImageViewerAddOn[] liveImageViewerAddOns;
					lock (_activeImageViewerAddOns)
					{
						liveImageViewerAddOns = new ImageViewerAddOn[_activeImageViewerAddOns.Count];
						_activeImageViewerAddOns.CopyTo(liveImageViewerAddOns, 0);
					}
					foreach (var addon in liveImageViewerAddOns)
					{
						var addOnSize = GetAddOnSize(addon);
						if (addon != null)
						{
							Overlay.OverlayObject overlay;
							if (addOnSize.Width < 0 || addOnSize.Height < 0)
							{
								ClearOverlay(addon);
								lock (_dicAddOnOverlayObjects) _dicAddOnOverlayObjects.Remove(addon);
							}
							else if (_dicAddOnOverlayObjects.TryGetValue(addon, out overlay))
							{
								if (overlay.StartTime.AddMilliseconds(UserSettings.HighlightDuration * 1000) < DateTime.UtcNow)
								{
									RemoveOverlay(addon);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Timed Refresh Handler failed");
					EnvironmentManager.Instance.ExceptionDialog("Timed Refresh", ex);
				}
			}
		}

		/// <summary>
		/// Tracks each new image viewer in live mode by hooking its mouse click and the
		/// RegisterEvents handlers.
		/// </summary>
		private void NewImageViewerControlEvent(ImageViewerAddOn addOn)
		{
			if (LicenseStatus.Unlicensed) { return; }
			try
			{
				// Viewers are tracked only in the client's live mode (Mode.ClientLive), so no
				// overlays are drawn in setup.
				if (EnvironmentManager.Instance.Mode != Mode.ClientLive) { return; }
				//responsible for registering new image viewer add ons (video hooks) as they are created
				if (!_activeImageViewerAddOns.Contains(addOn))
				{
					// The Contains test above keeps a viewer from being hooked twice, which would
					// fire each handler more than once per event.
					lock (_activeImageViewerAddOns)
					{
						addOn.MouseClickEvent += ImageViewerAddOn_MouseClickEvent;
						RegisterEvents(addOn);
						_activeImageViewerAddOns.Add(addOn);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "New Image Viewer Event Handler failed");
				EnvironmentManager.Instance.ExceptionDialog("Background New ImageViewerAddOn Event", e);
			}
		}

		/// <summary>
		/// A left click on an outlined viewer asks the user whether to clear it; other buttons and
		/// unlit viewers are ignored.
		/// </summary>
		private void ImageViewerAddOn_MouseClickEvent(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (LicenseStatus.Unlicensed) { return; }
			if (e.Button == System.Windows.Forms.MouseButtons.Left) {
				try
				{
					ImageViewerAddOn clickedAddOn = (ImageViewerAddOn)sender;
					if (HasSpotlight(clickedAddOn))
					{
						if (System.Windows.MessageBox.Show("Clear spotlights on this video?", "Clear spotlights", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
						{
							RemoveOverlay(clickedAddOn);
						}
                    }
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Image Viewer Add On Mouse Clicked Event Handler failed");
					EnvironmentManager.Instance.ExceptionDialog("ImageViewerAddOn Mouse Clicked", ex);
				}
			}
		}

		/// <summary>
		/// Leaving live mode clears the outline but keeps the viewer tracked.
		/// </summary>
		private void ImageViewerAddOn_StopLiveEvent(object sender, PassRequestEventArgs e)
		{
			ImageViewerAddOn addOn = sender as ImageViewerAddOn;
			if (addOn != null)
			{
				RemoveOverlay(addOn);
			}
		}

		/// <summary>
		/// Detaches the viewer fully: handlers, any outline with its records, and its entry in the
		/// tracked list.
		/// </summary>
		private void ImageViewerAddOn_CloseEvent(object sender, EventArgs e)
		{
			ImageViewerAddOn addOn = sender as ImageViewerAddOn;
			if (addOn != null)
			{
				UnregisterEvents(addOn);
				if (_dicAddOnOverlayObjects.ContainsKey(addOn))
				{
					RemoveOverlay(addOn);
				}
				lock (_activeImageViewerAddOns)
				{
					if (_activeImageViewerAddOns.Contains(addOn))
					{
						_activeImageViewerAddOns.Remove(addOn);
					}
				}
			}
		}

		/// <summary>
		/// Redraws the outline at the new size with the colour of the mapping that lit the viewer;
		/// only viewers with an overlay record are redrawn.
		/// </summary>
		private void ImageViewerAddOn_UserControlSizeOrLocationChangedEvent(object sender, EventArgs e)
		{
			if (LicenseStatus.Unlicensed) { return; }
			ImageViewerAddOn addOn = sender as ImageViewerAddOn;
			if (addOn != null && _dicAddOnOverlayObjects.ContainsKey(addOn))
			{
				if (!_dicAddOnOverlayObjects.TryGetValue(addOn, out Overlay.OverlayObject overlay))
				{
					return;
				}
				var color = GetColor(addOn);
				ClientControl.Instance.CallOnUiThread(() => DrawSpotlightOverlay(addOn, color, UserSettings.HighlightOpacity / 100, UserSettings.HighlightThickness));
			}
		}

		#region Spotlight Magic

		/// <summary>
		/// Lights every tracked camera viewer whose camera ObjectId is among the message's
		/// triggering FQIDs. A new record replaces any existing one, which restarts that viewer's
		/// highlight timer and switches it to this mapping's colour. Drawing happens only for
		/// viewers currently in live mode; the record is kept either way.
		/// </summary>
		private void CreateSpotlightOverlay(EventAlarmData data, Mapping mapping)
		{
			try
			{
				if (_activeImageViewerAddOns.Count > 0)
				{
					ImageViewerAddOn[] liveImageViewerAddOns;
					lock (_activeImageViewerAddOns)
					{
						liveImageViewerAddOns = new ImageViewerAddOn[_activeImageViewerAddOns.Count];
						_activeImageViewerAddOns.CopyTo(liveImageViewerAddOns, 0);
					}
					foreach (var addon in liveImageViewerAddOns)
					{
						// Only camera view items with a real camera are candidates; the type name
						// is lowercased so the substring test ignores case.
						if (addon.ImageViewerType.ToString().ToLower().Contains("cameraviewitem") && addon.CameraFQID != null && addon.CameraFQID.ObjectId != Guid.Empty)
						{
							foreach (var cameraFQID in data.TriggeringFQIDs)
							{
								if (addon.CameraFQID.ObjectId == cameraFQID.ObjectId)
								{
									lock (_dicAddOnOverlayObjects)
									{
										if (_dicAddOnOverlayObjects.ContainsKey(addon)) _dicAddOnOverlayObjects.Remove(addon);
										_dicAddOnOverlayObjects[addon] = new Overlay.OverlayObject(data.MessageObject, DateTime.UtcNow);
									}
									lock (_dicMappings) { _dicMappings[addon] = mapping; }
									if (addon.InLiveMode)
									{
										DrawSpotlightOverlay(addon, GetColor(addon), UserSettings.HighlightOpacity / 100, UserSettings.HighlightThickness);
									}
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "Create Overlay failed");
				EnvironmentManager.Instance.ExceptionDialog("Draw Overlay", e);
			}
		}

		/// <summary>
		/// Builds one rectangle covering the viewer's paint area from its origin and hands it to
		/// UpdateShapeOverlay on the UI thread. Does nothing outside ClientLive, for a missing or
		/// unsized viewer, or when no overlay record with a message exists.
		/// </summary>
		private void DrawSpotlightOverlay(ImageViewerAddOn addOn, Color color, double opacity, double thickness)
		{
			if (EnvironmentManager.Instance.Mode != Mode.ClientLive) { return; }

			var addOnSize = GetAddOnSize(addOn);

			if (addOn == null || addOnSize.Width < 0 || addOnSize.Height < 0)
			{
				return;
			}
			if (!_dicAddOnOverlayObjects.TryGetValue(addOn, out Overlay.OverlayObject overlay))
			{
				return;
			}
			if (overlay.EventObject == null)
			{
				return;
			}
			ClientControl.Instance.CallOnUiThread(() =>
			{
				List<System.Windows.Shapes.Shape> shapes = new List<System.Windows.Shapes.Shape>();
				shapes.Add(CreateBoxShape(0, 0, addOn.PaintSizeWpf, color, opacity, thickness));
				UpdateShapeOverlay(addOn, shapes);
			});
		}

		/// <summary>
		/// Clears the drawn shape and forgets the viewer's overlay and mapping records; a viewer
		/// without an overlay record is left untouched.
		/// </summary>
		private void RemoveOverlay(ImageViewerAddOn addOn)
		{
			if (_activeImageViewerAddOns.Count > 0)
			{
				try
				{
					Overlay.OverlayObject overlay;
					if (_dicAddOnOverlayObjects.TryGetValue(addOn, out overlay))
					{
						ClearOverlay(addOn);
						lock (_dicAddOnOverlayObjects) _dicAddOnOverlayObjects.Remove(addOn);
						lock (_dicMappings) _dicMappings.Remove(addOn);
					}
				}
				catch (Exception e)
				{
					Logger.Error(e, "Remove Overlay failed");
					EnvironmentManager.Instance.ExceptionDialog("Remove Overlay", e);
				}
			}
		}

		/// <summary>
		/// Removes the drawn shape by its stored ID and drops that ID, so the next draw adds a
		/// fresh shape via UpdateShapeOverlay.
		/// </summary>
		private void ClearOverlay(ImageViewerAddOn addOn)
		{
			try
			{
				Guid shapeID;
				if (_dicShapes.TryGetValue(addOn, out shapeID))
				{
					ClientControl.Instance.CallOnUiThread(() => addOn.ShapesOverlayRemove(shapeID));
					lock (_dicShapes) { _dicShapes.Remove(addOn); }
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "Clear Overlay failed");
				EnvironmentManager.Instance.ExceptionDialog("ClearOverlay", e);
			}
		}

		/// <summary>
		/// Adds the shape overlay the first time a viewer is drawn and stores its ID; later calls
		/// update that same overlay, so each viewer has at most one outline. ZOrder 100 is passed
		/// for both paths.
		/// </summary>
		private void UpdateShapeOverlay(ImageViewerAddOn addOn, List<System.Windows.Shapes.Shape> shapes)
		{
			if (EnvironmentManager.Instance.Mode != Mode.ClientLive) { return; }
			if (!_dicShapes.ContainsKey(addOn))
			{
				lock (_dicShapes)
				{
					_dicShapes.Add(addOn, addOn.ShapesOverlayAdd(shapes, new ShapesOverlayRenderParameters() { ZOrder = 100 }));
				}
			}
			else
			{
				addOn.ShapesOverlayUpdate(_dicShapes[addOn], shapes, new ShapesOverlayRenderParameters() { ZOrder = 100 });
			}
		}

		#endregion
		/// <summary>
		/// Stroke width is a percentage of the rectangle's width: a 640-wide tile with thickness 2
		/// gives 640 * 0.02 = 12.8. The stroke is centred on the rectangle edge.
		/// </summary>
		private System.Windows.Shapes.Shape CreateBoxShape(int x, int y, System.Windows.Size size, Color color, double opacity, double strokeThickness)
		{
			var path = new Path()
			{
				StrokeThickness = size.Width * (strokeThickness / 100),
				Opacity = opacity,
				Data = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(new System.Windows.Point(x, y), new System.Windows.Size(size.Width, size.Height))),
				Stroke = new System.Windows.Media.SolidColorBrush(color)
			};

			return path;
		}

		#region TTS
		private void PlaySpotlightTTS(EventAlarmData data, Mapping mapping)
		{
			// Each mapping can have at most one message in flight. A repeat match is dropped until
			// that message finishes (with a Piper voice, once its audio is playing, as Piper's
			// playback is not awaited) and removes itself.
			if (mapping != null && !_activeTTSMessages.ContainsKey(mapping))
			{
				lock (_activeTTSMessages)
				{
					_activeTTSMessages.Add(mapping, SpotlightTTSTask(data, mapping));
				}
			}
		}

		/// <summary>
		/// Builds the phrase, speaks it once or repeatedly, then removes the mapping's entry so the
		/// next match can speak again.
		/// </summary>
		private async Task SpotlightTTSTask(EventAlarmData data, Mapping mapping)
		{
			await Task.Run(async () => {
				var evalMessage = mapping.Phrase;

				if (mapping.DynamicMessage)
				{
					var startTime = DateTime.Now;
					// Lowercasing the whole phrase lets placeholders match the lowercase names in
					// EvaluateDynamicMessageRegexMatch regardless of how they were typed, and the
					// phrase is then spoken lowercased. Example: "Alarm {{Source}}" becomes "alarm
					// {{source}}", then "alarm " followed by the source name.
					evalMessage = evalMessage.ToLower();
					Regex rx = new Regex(@"{{(\w*)}}");
					MatchEvaluator evaluator = delegate (Match match) { return EvaluateDynamicMessageRegexMatch(match, data); };
					evalMessage = rx.Replace(evalMessage, evaluator);
					var elapsed = DateTime.Now - startTime;
					Logger.Debug("Filled dynamic message in {dur} milliseconds", elapsed.TotalMilliseconds);
				}
				if (UserSettings.TTSSettings.ShouldRepeat)
				{
					var startTime = DateTime.Now;
					// Repeats up to Repetitions times but stops starting new repeats once
					// TimeoutSeconds have passed since the first, and pauses PauseSeconds after
					// each one. Ignoring speaking time, 5 repetitions, a 3 s pause and a 10 s
					// timeout speak at 0, 3, 6 and 9 s; the check at 12 s ends the loop.
					for (int i = 0; i < UserSettings.TTSSettings.Repetitions; i++)
					{
						if (DateTime.Now >= startTime.AddSeconds(UserSettings.TTSSettings.TimeoutSeconds))
							break;
						SpeakTTSMessage(evalMessage);
						System.Threading.Thread.Sleep(UserSettings.TTSSettings.PauseSeconds * 1000);
					}
				}
				else
				{
					SpeakTTSMessage(evalMessage);
				}
				lock (_activeTTSMessages)
				{
					_activeTTSMessages.Remove(mapping);
				}
			});
		}

		/// <summary>
		/// The Windows voice path speaks synchronously. The Piper path runs the bundled executable
		/// from the plugin's bin\piper folder on the CPU, waits for inference, then plays the audio
		/// and polls each second until playback ends. Any Piper failure falls back to the Windows
		/// voice.
		/// </summary>
		private async void SpeakTTSMessage(string message)
		{
			if (!UserSettings.TTSSettings.UsePiper)
			{
				try
				{
					Synthesizer.Speak(message);
				}
				catch (Exception e)
				{
					Logger.Error(e, "Failed to play TTS message with windows voice: {voice}\n\tMessage: {message}", UserSettings.TTSSettings.Voice, message);
				}
			}
			else
			{
				try
				{
					var workDir = System.IO.Path.Combine(SpotlightDefinition.PluginDirectory, "bin", "piper");
					var exeLoc = System.IO.Path.Combine(workDir, PiperDownloader.PiperExecutable);
					Logger.Debug("SpeakTTSMessage()\n\tWorking Directory: {dir}\n\tEXE Location: {loc}", workDir, exeLoc);
					var provider = new PiperWaveProvider(new PiperConfiguration()
					{
						ExecutableLocation = exeLoc,
						WorkingDirectory = workDir,
						Model = UserSettings.TTSSettings.VoiceModel,
						UseCuda = false,
						SpeakingRate = UserSettings.TTSSettings.GetVoiceSpeedForPiperConfiguration()
					});
					provider.Start();
					provider.InferPlayback(message, CancellationToken.None).GetAwaiter().GetResult();
					using (var outputDevice = new WaveOutEvent())
					{
						outputDevice.Init(provider);
						outputDevice.Play();
						while (outputDevice.PlaybackState == PlaybackState.Playing)
						{
							await Task.Delay(1000);
						}
					}

				}
				catch (Exception e)
				{
					Logger.Error(e, "Could not start Piper message");
					Synthesizer.Speak(message);
				}
			}
		}

		/// <summary>
		/// Maps a placeholder name to the matching field; "alarm" reads the header name. An unknown
		/// name, including an empty "{{}}", throws and is caught, and like a null field it leaves
		/// the placeholder text in the phrase unchanged.
		/// </summary>
		private string EvaluateDynamicMessageRegexMatch(Match match, EventAlarmData data)
		{
			try
			{
				string fieldData = null;
				Logger.Debug("Replacing {match} as field {field}", match.Value, match.Groups[1].Value);
				switch (match.Groups[1].Value)
				{
					case "alarm": fieldData = data.Name; break;
					case "category": fieldData = data.Category; break;
					case "description": fieldData = data.Description; break;
					case "location": fieldData = data.Location; break;
					case "message": fieldData = data.Message; break;
					case "source": fieldData = data.Source.Name; break;
					case "tag": fieldData = data.CustomTag; break;
					case "type": fieldData = data.EventType; break;
					default: throw new Exception("Cannot parse dynamic field \"" + match.Value + "\"");
				}
				if (fieldData == null)
				{
					Logger.Debug("Dynamic field replaced by null: {field}", match.Value);
					return match.Value;
				}
				else
					return fieldData;
			}
			catch (Exception e)
			{
				Logger.Warn(e, "Could not replace field {field}", match.Value);
				return match.Value;
			}
		}
		#endregion

		/// <summary>
		/// Brings the mapping's view to the front: if an open window already contains the view,
		/// that window is restored; otherwise the view is opened with the configured command.
		/// Nothing happens when the view is unset or the open window count exceeds MaxWindows.
		/// </summary>
		private void OpenSpotlightView(ViewSetting viewSetting)
		{
			try
			{
				var windowItems = Configuration.Instance.GetItemsByKind(Kind.Window);
				if (viewSetting != null && viewSetting != new ViewSetting() && viewSetting.View != null && windowItems.Count <= UserSettings.MaxWindows)
				{
					MultiWindowCommandData commandData;
					FQID windowToRestore = null;
					// Break leaves only the inner loop, so if several windows hold the view, the
					// last one found is restored.
					foreach (var windowItem in windowItems)
					{
						foreach (var childItem in windowItem.GetChildren())
						{
							if (childItem != null && childItem.FQID == viewSetting.View)
							{
								windowToRestore = windowItem.FQID;
								break;
							}
						}
					}
					if (windowToRestore != null)
					{
						commandData = new MultiWindowCommandData {
							Window = windowToRestore,
							MultiWindowCommand = "RestoreWindow"
						};
					}
					else
					{
						// Screen and window default to the first ones the configuration lists when
						// the setting leaves them unset.
						FQID screenToUse = viewSetting.Screen != null ? viewSetting.Screen : Configuration.Instance.GetItemsByKind(Kind.Screen).First().FQID;
						FQID windowToUse = viewSetting.Window != null ? viewSetting.Window : Configuration.Instance.GetItemsByKind(Kind.Window).First().FQID;
						if (viewSetting.Command == "OpenFloatingWindow")
						{
							// Floating windows are sized as a percentage of the primary screen:
							// DialogSize 50 on a 1920x1080 screen gives 960x540.
							commandData = new MultiWindowCommandData {
								Screen = screenToUse,
								Window = windowToUse,
								View = viewSetting.View,
								Width = (int)(SystemParameters.PrimaryScreenWidth * (viewSetting.DialogSize / 100.0)),
								Height = (int)(SystemParameters.PrimaryScreenHeight * (viewSetting.DialogSize / 100.0)),
								MultiWindowCommand = viewSetting.Command 
							};
						} else
						{
							commandData = new MultiWindowCommandData {
								Screen = screenToUse,
								Window = windowToUse,
								View = viewSetting.View,
								MultiWindowCommand = viewSetting.Command 
							};
						}
					}
					ClientControl.Instance.CallOnUiThread(() => EnvironmentManager.Instance.SendMessage(new Message("SmartClient.MultiWindowCommand", commandData)));
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "Open Spotlight View failed");
				EnvironmentManager.Instance.ExceptionDialog("Open Spotlight View", e);
			}
		}

		#region Helpers
		/// <summary>
		/// The event's source comes first in the triggering list, followed for analytics events by
		/// each referenced item. Events carry no category, and plain events leave description and
		/// location null.
		/// </summary>
		private EventAlarmData GetMessageData(BaseEvent ev)
		{
			if (ev != null)
			{
				EventHeader eventHeader = ev.EventHeader;
				string location = null;
				string description = null;
				List<FQID> cameraFQIDs = new List<FQID>();
				cameraFQIDs.Add(eventHeader.Source.FQID);

				if (ev is AnalyticsEvent analyticsEvent)
				{
					description = analyticsEvent.Description;
					location = analyticsEvent.Location;
					foreach (Reference reference in analyticsEvent.ReferenceList)
					{
						cameraFQIDs.Add(reference.FQID);
					}
				}
				return new EventAlarmData()
				{
					Id = eventHeader.ID,
					MessageType = MsgType.Event,
					TriggeringFQIDs = cameraFQIDs,
					MessageObject = ev,
					Category = null,
					CustomTag = eventHeader.CustomTag,
					Description = description,
					EventType = eventHeader.Type,
					Location = location,
					Message = eventHeader.Message,
					Name = eventHeader.Name,
					Source = eventHeader.Source
				};
			}
			else
			{
				var e = new ArgumentNullException("Cannot parse Message data", "ev");
				Logger.Error(e, "GetMessageData(BaseEvent) failed");
				throw e;
			}
		}

		/// <summary>
		/// Alarm version: source first, then all references, with the alarm's category, description
		/// and location.
		/// </summary>
		private EventAlarmData GetMessageData(Alarm alarm)
		{
			if (alarm != null)
			{
				EventHeader eventHeader = alarm.EventHeader;
				List<FQID> cameraFQIDs = new List<FQID>();
				cameraFQIDs.Add(eventHeader.Source.FQID);
				foreach (Reference reference in alarm.ReferenceList)
				{
					cameraFQIDs.Add(reference.FQID);
				}
				return new EventAlarmData()
				{
					Id = eventHeader.ID,
					MessageType = MsgType.Alarm,
					TriggeringFQIDs = cameraFQIDs,
					MessageObject = alarm,
					Category = alarm.CategoryName,
					CustomTag = eventHeader.CustomTag,
					Description = alarm.Description,
					EventType = eventHeader.Type,
					Location = alarm.Location,
					Message = eventHeader.Message,
					Name = eventHeader.Name,
					Source = eventHeader.Source
				};
			}
			else
			{
				var e = new ArgumentNullException("Cannot parse Message data", "alarm");
				Logger.Error(e, "GetMessageData(Alarm) failed");
				throw e;
			}
		}

		/// <summary>
		/// Returns true when the optional required source matches by ObjectId and at least one
		/// enabled field matches the keyword. Exact mode uses string equality and otherwise
		/// substring search, both case-sensitive; a null custom tag never matches. With keyword
		/// "Door" and ScanName on, the name "Front Door Open" matches only in substring mode. If no
		/// Scan flag is on, nothing matches.
		/// </summary>
		private bool MatchesMapping(EventHeader header, Mapping mapping)
		{
			if (header == null || mapping == null)
			{
				return false;
			}
			if (mapping.RequiredSource != null && mapping.RequiredSource.FQID.ObjectId != header.Source.FQID.ObjectId)
			{
				return false;
			}
			if (mapping.ExactMatch)
			{
				if (!(UserSettings.ScanName && header.Name.Equals(mapping.Keyword)) &&
					!(UserSettings.ScanMessage && header.Message.Equals(mapping.Keyword)) &&
					!(UserSettings.ScanSource && header.Source.Name.Equals(mapping.Keyword)) &&
					!(UserSettings.ScanTag && header.CustomTag?.Equals(mapping.Keyword) == true) &&
					!(UserSettings.ScanType && header.Type.Equals(mapping.Keyword)))
				{
					return false;
				}
			}
			else
			{
				if (!(UserSettings.ScanName && header.Name.Contains(mapping.Keyword)) &&
					!(UserSettings.ScanMessage && header.Message.Contains(mapping.Keyword)) &&
					!(UserSettings.ScanSource && header.Source.Name.Contains(mapping.Keyword)) &&
					!(UserSettings.ScanTag && header.CustomTag?.Contains(mapping.Keyword) == true) &&
					!(UserSettings.ScanType && header.Type.Contains(mapping.Keyword)))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// View opening and outlines need ClientLive mode; speech depends only on AllowTTS.
		/// </summary>
		private void TriggerSpotlight(EventAlarmData data, Mapping mapping)
		{
			if (LicenseStatus.Unlicensed) { return; }
			if (data.MessageObject != null)
			{
				Logger.Debug("Spotlight Triggered:\n\tKeyword: {key}\n\tMessage Type: {msgtype}\n\tName: {name}\n\tMessage: {msg}\n\tSource: {src}",
					mapping.Keyword, data.MessageType, data.Name, data.Message, data.Source.Name);
				if (EnvironmentManager.Instance.Mode == Mode.ClientLive)
				{
					OpenSpotlightView(mapping.ViewSetting);
					CreateSpotlightOverlay(data, mapping);
				}
				if (UserSettings.AllowTTS)
				{
					PlaySpotlightTTS(data, mapping);
				}
			}
		}

		/// <summary>
		/// Reads the viewer's WPF size on the UI thread and truncates it to whole pixels; -1 by -1
		/// means no viewer, which callers treat as "cannot draw".
		/// </summary>
		private System.Drawing.Size GetAddOnSize(ImageViewerAddOn addOn)
		{
			var size = new System.Drawing.Size(-1, -1);
			ClientControl.Instance.CallOnUiThread(() =>
			{
				if (addOn != null)
				{
					size = new System.Drawing.Size((int)addOn.SizeWpf.Width, (int)addOn.SizeWpf.Height);
				}
				else
				{
					size = new System.Drawing.Size(-1, -1);
				}
			});
			return size;
		}

		private bool HasSpotlight(ImageViewerAddOn addOn)
		{
			if (_activeImageViewerAddOns.Count > 0)
			{
				try
				{
					if (_dicAddOnOverlayObjects.TryGetValue(addOn, out Overlay.OverlayObject overlay))
					{
						return true;
					}
				}
				catch (Exception e)
				{
					Logger.Error(e, "Has Spotlight Check failed");
					EnvironmentManager.Instance.ExceptionDialog("Background Overlay", e);
				}
			}
			return false;
		}

		/// <summary>
		/// Relies on a mapping entry existing, which CreateSpotlightOverlay writes alongside each
		/// overlay record; the indexer throws for a viewer without one.
		/// </summary>
		private Color GetColor(ImageViewerAddOn addOn)
		{
			return _dicMappings[addOn].Color;
		}
		#endregion

		/// <summary>
		/// Loads settings from the private or shared scope. An empty or "{}" config is replaced by
		/// defaults that are also written back to that scope. On failure the error is shown and
		/// UserSettings keeps whatever it held before.
		/// </summary>
		public static void GetSettings(bool usePrivate)
		{
			try
			{
				string settingsString = Milestone.XmlUtility.FindConfig(SpotlightDefinition.SpotlightPluginId, "Settings", usePrivate);
				if (settingsString == "" || settingsString == "{}")
				{
					UserSettings = new Settings();
					Milestone.XmlUtility.AddToXmlSettings(SpotlightDefinition.SpotlightPluginId, "Settings", Milestone.XmlUtility.Serialize(UserSettings), usePrivate);
				} else
				{
					UserSettings = Milestone.XmlUtility.Deserialize<Settings>(settingsString);
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "Unable to load settings");
				EnvironmentManager.Instance.ExceptionDialog("Unable to load settings", e);
			}
		}

		/// <summary>
		/// Stores a deep copy so later edits to the caller's object do not change the live
		/// settings, then persists it to the chosen scope.
		/// </summary>
		public static void UpdateSettings(Settings temps, bool usePrivate)
		{
			try
			{
				UserSettings = Milestone.XmlUtility.DeepCopy(temps);
				Milestone.XmlUtility.AddToXmlSettings(SpotlightDefinition.SpotlightPluginId, "Settings", Milestone.XmlUtility.Serialize(UserSettings), usePrivate);
			}
			catch (Exception e)
			{
				Logger.Error(e, "Unable to save changes");
				EnvironmentManager.Instance.ExceptionDialog("Unable to save changes", e);
			}
		}

		/// <summary>
		/// Private settings are always reset to defaults; shared settings only when clearPublic is
		/// true. UserSettings in memory is not changed.
		/// </summary>
		public static void ClearSettings(bool clearPublic)
		{
			Milestone.XmlUtility.AddToXmlSettings(SpotlightDefinition.SpotlightPluginId, "Settings", Milestone.XmlUtility.Serialize(new Settings()), true);
			if (clearPublic) Milestone.XmlUtility.AddToXmlSettings(SpotlightDefinition.SpotlightPluginId, "Settings", Milestone.XmlUtility.Serialize(new Settings()), false);
		}

		public static void LoadVoice(SpeechSynthesizer synthesizer, string voice)
		{
			// The voice string takes the form "culture|gender", for example "en-US|Female". The
			// culture is read only from that form; any other voice string, such as a Piper model
			// name, keeps en-US.
			var voiceParts = voice.Split('|');
			VoiceGender gender = VoiceGender.Neutral;
			CultureInfo cult = CultureInfo.GetCultureInfo("en-US");
			// The trims allow spaces around the bar, as in "en-US | Male".
			if (voiceParts.Length >= 2) cult = CultureInfo.GetCultureInfo(voiceParts[0].TrimEnd());
			if (voiceParts.Length >= 2)
			{
				switch (voiceParts[1].TrimStart())
				{
					case "Male": gender = VoiceGender.Male; break;
					case "Female": gender = VoiceGender.Female; break;
					case "Neutral": default: gender = VoiceGender.Neutral; break;
				}
			}
			
			// Selection is by hints only: gender, any age, the first alternate, and the culture.
			synthesizer.SelectVoiceByHints(gender, VoiceAge.NotSet, 1, cult);
		}

		/// <summary>
		/// Reads license.xml from the plugin folder, verifies it with the embedded key, and
		/// requires this machine's MAC among the '/'-separated values of the single "macAddress"
		/// feature plus an expiration in the future. Success starts the expiry timer; any other
		/// outcome, including a missing file or zero or several such features, leaves the plugin
		/// unlicensed.
		/// </summary>
		internal static bool CheckLicense()
		{
			try
			{
				string LicenseString = System.IO.File.ReadAllText(SpotlightDefinition.PluginDirectory + "/license.xml");

				var validationResult = _licManager.ValidateLicense(LicenseString, _licensePublicKey);
				if (validationResult == "Validation successful")
				{
					License = _licManager.LoadLicense(LicenseString);
					var macAddress = License.ProductFeatures.Single(x => x.Name == "macAddress").Text.Split('/').ToList();
					if (macAddress.Contains(MAC) && License.Expiration > DateTime.UtcNow)
					{
						LicenseCheckTimer = new Timer();
						// 10 * 24 * 60 * 60 * 1000 = 864,000,000 ms, which still fits the timer's
						// range.
						LicenseCheckTimer.Interval = 10 * 24 * 60 * 60 * 1000; //10 days
						LicenseCheckTimer.Elapsed += LicenseCheckTimer_Elapsed;
						LicenseCheckTimer.AutoReset = true;
						LicenseCheckTimer.Enabled = true;
						LicenseStatus.Licensed = true;
						Logger.Info("License Validation Successful");
						return true;
					}
				}
				Logger.Warn("License Validation Failed");
				LicenseStatus.Licensed = false;
				return false;
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "License Validation Failed");
				EnvironmentManager.Instance.ExceptionDialog("Licensing", ex);
				LicenseStatus.Licensed = false;
				return false;
			}
		}

		/// <summary>
		/// Every ten days compares the expiration with network time, so changing the local clock
		/// does not extend the license. On expiry it stops itself and turns the license status off,
		/// which every handler checks.
		/// </summary>
		private static async void LicenseCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				await Task.Run(() =>
				{
					Logger.Info("Checking License Expiration");
					if (License.Expiration < FetchTime())
					{
						Logger.Warn("License Expired");
						LicenseCheckTimer.Enabled = false;
						LicenseStatus.Licensed = false;
					}
				});
			}
			catch { return; }
		}

		/// <summary>
		/// Asks a public time server over the Daytime protocol (TCP port 13) and parses 17
		/// characters from index 7 as "yy-MM-dd HH:mm:ss" in UTC. Any failure returns the local
		/// UtcNow taken at the start.
		/// </summary>
		private static DateTime FetchTime()
		{
			DateTime dateTime = DateTime.UtcNow;
			try
			{
				var client = new System.Net.Sockets.TcpClient("time.nist.gov", 13);
				using (var streamReader = new StreamReader(client.GetStream()))
				{
					var response = streamReader.ReadToEnd();
					var utcDateTimeString = response.Substring(7, 17);
					dateTime = DateTime.ParseExact(utcDateTimeString, "yy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
				}
			}
			catch
			{
				//Time fetch failed.
			}
			return dateTime;
		}
	}

}
