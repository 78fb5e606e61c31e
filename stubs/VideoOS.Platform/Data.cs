// Stand-in for the host's SDK (VideoOS.Platform.Data): the events and alarms the server sends.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.Data
{
	public class EventSource
	{
		public FQID FQID { get; set; }
		public string Name { get; set; }
	}

	public class EventHeader
	{
		public Guid ID { get; set; }
		public string Name { get; set; }
		public string Message { get; set; }
		public string Type { get; set; }
		public string CustomTag { get; set; }
		public EventSource Source { get; set; }
	}

	public class Reference
	{
		public FQID FQID { get; set; }
	}

	public class BaseEvent
	{
		public EventHeader EventHeader { get; set; }
	}

	public class AnalyticsEvent : BaseEvent
	{
		public string Description { get; set; }
		public string Location { get; set; }
		public List<Reference> ReferenceList { get; set; } = new List<Reference>();
	}

	public class Alarm
	{
		public EventHeader EventHeader { get; set; }
		public string CategoryName { get; set; }
		public string Description { get; set; }
		public string Location { get; set; }
		public List<Reference> ReferenceList { get; set; } = new List<Reference>();
	}
}
