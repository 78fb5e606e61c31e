// Stand-in for the host's SDK (VideoOS.Platform.Client): side panels and the video tiles of the
// client (image viewers), with their shapes overlay.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace VideoOS.Platform.Client
{
	public delegate void NewImageViewerControlHandler(ImageViewerAddOn imageViewerAddOn);

	public enum WorkSpaceState
	{
		Live
	}

	public class SidePanelPlaceDefinition
	{
		public Guid WorkSpaceId { get; set; }
		public List<WorkSpaceState> WorkSpaceStates { get; set; }
	}

	public abstract class SidePanelPlugin
	{
		public abstract Guid Id { get; }
		public abstract string Name { get; }
		public abstract List<SidePanelPlaceDefinition> SidePanelPlaceDefinitions { get; }
		public abstract void Init();
		public abstract void Close();
		public abstract SidePanelWpfUserControl GenerateWpfUserControl();
	}

	public class SidePanelWpfUserControl : UserControl
	{
		public virtual void Init()
		{
		}

		public virtual void Close()
		{
		}
	}

	public class PassRequestEventArgs : EventArgs
	{
	}

	public class ShapesOverlayRenderParameters
	{
		public int ZOrder { get; set; }
	}

	/// <summary>One video tile of the client; the overlay keeps the shape groups drawn on it.</summary>
	public class ImageViewerAddOn
	{
		private readonly Dictionary<Guid, List<Shape>> _shapes = new Dictionary<Guid, List<Shape>>();

		// Raised by the client's video tiles, which the stand-in does not have.
#pragma warning disable CS0067
		public event EventHandler CloseEvent;
		public event EventHandler<PassRequestEventArgs> StopLiveEvent;
		public event EventHandler UserControlSizeOrLocationChangedEvent;
		public event System.Windows.Forms.MouseEventHandler MouseClickEvent;
#pragma warning restore CS0067

		public string ImageViewerType { get; set; }
		public FQID CameraFQID { get; set; }
		public bool InLiveMode { get; set; }
		public Size SizeWpf { get; set; }
		public Size PaintSizeWpf { get; set; }

		public Guid ShapesOverlayAdd(List<Shape> shapes, ShapesOverlayRenderParameters parameters)
		{
			var id = Guid.NewGuid();
			_shapes[id] = shapes;
			return id;
		}

		public void ShapesOverlayUpdate(Guid id, List<Shape> shapes, ShapesOverlayRenderParameters parameters)
		{
			_shapes[id] = shapes;
		}

		public void ShapesOverlayRemove(Guid id)
		{
			_shapes.Remove(id);
		}
	}
}
