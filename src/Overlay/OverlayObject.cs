using System;

namespace Spotlight.Overlay
{
	/// <summary>
	/// The spotlight on one camera tile: the event or alarm that started it, and when (UTC).
	/// </summary>
	public class OverlayObject
	{
		public OverlayObject(object eventObject, DateTime startTime)
		{
			EventObject = eventObject;
			StartTime = startTime;
		}

		public object EventObject { get; }
		public DateTime StartTime { get; }
	}
}
