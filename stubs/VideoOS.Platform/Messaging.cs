// Stand-in for the host's SDK (VideoOS.Platform.Messaging): message filters per server. No server
// sends here; EnvironmentManager.SendMessage delivers to the filters registered for a message's id.
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.Platform.Messaging
{
	public delegate object MessageReceiver(Message message, FQID destination, FQID source);

	public class Message
	{
		public Message(string messageId, object data)
		{
			MessageId = messageId;
			Data = data;
		}

		public string MessageId { get; }
		public object Data { get; }
	}

	public class CommunicationIdFilter
	{
		public CommunicationIdFilter(string messageId)
		{
			MessageId = messageId;
		}

		public string MessageId { get; }
	}

	public class MultiWindowCommandData
	{
		public FQID Screen { get; set; }
		public FQID Window { get; set; }
		public FQID View { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public string MultiWindowCommand { get; set; }
	}

	public static class MessageCommunicationManager
	{
		private static readonly Dictionary<ServerId, MessageCommunication> _communications = new Dictionary<ServerId, MessageCommunication>();

		internal static List<MessageCommunication> Communications
		{
			get { lock (_communications) return _communications.Values.ToList(); }
		}

		public static void Start(ServerId serverId)
		{
			// In this stub, Start only adds an empty MessageCommunication for the server and
			// connects to nothing, unlike the SDK, whose Start opens message communication with
			// that server's event server.
			lock (_communications)
				if (!_communications.ContainsKey(serverId)) _communications.Add(serverId, new MessageCommunication());
		}

		public static MessageCommunication Get(ServerId serverId)
		{
			lock (_communications)
				return _communications.TryGetValue(serverId, out var communication) ? communication : null;
		}
	}

	public class MessageCommunication
	{
		private readonly Dictionary<object, KeyValuePair<MessageReceiver, CommunicationIdFilter>> _filters = new Dictionary<object, KeyValuePair<MessageReceiver, CommunicationIdFilter>>();

		public object RegisterCommunicationFilter(MessageReceiver receiver, CommunicationIdFilter filter)
		{
			var registration = new object();
			lock (_filters) _filters.Add(registration, new KeyValuePair<MessageReceiver, CommunicationIdFilter>(receiver, filter));
			return registration;
		}

		public void UnRegisterCommunicationFilter(object registration)
		{
			lock (_filters) _filters.Remove(registration);
		}

		internal void Deliver(Message message)
		{
			List<MessageReceiver> receivers;
			lock (_filters) receivers = _filters.Values.Where(f => f.Value.MessageId == message.MessageId).Select(f => f.Key).ToList();
			foreach (var receiver in receivers)
				receiver(message, null, null);
		}
	}
}
