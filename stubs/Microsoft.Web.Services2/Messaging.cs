// Stand-in for Microsoft WSE 2.0 (Microsoft.Web.Services2), which no registry serves:
// receivers, senders and an in-process soap.tcp transport. A sent envelope reaches the receiver
// registered at its address as its own copy, on a pool thread; one-way returns at once,
// request-response waits for the reply.
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Web.Services2.Addressing;
using Action = Microsoft.Web.Services2.Addressing.Action;

namespace Microsoft.Web.Services2.Messaging
{
	[AttributeUsage(AttributeTargets.Method)]
	public class SoapMethodAttribute : Attribute
	{
		private string _action;

		public SoapMethodAttribute(string action)
		{
			_action = action;
		}

		public string Action { get { return _action; } }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class SoapServiceAttribute : Attribute
	{
		public SoapServiceAttribute(string ns)
		{
		}
	}

	public abstract class SoapReceiver
	{
		private Pipeline _pipeline = new Pipeline();

		public Pipeline Pipeline { get { return _pipeline; } }

		public virtual void ProcessMessage(SoapEnvelope message)
		{
			_pipeline.ProcessInputMessage(message);
			Receive(message);
		}

		protected abstract void Receive(SoapEnvelope envelope);
	}

	// Dispatches by Action to the [SoapMethod] method; a returned envelope passes the output filters.
	public class SoapService : SoapReceiver
	{
		protected override void Receive(SoapEnvelope envelope)
		{
			string action = envelope.Context.Addressing.Action == null ? null : envelope.Context.Addressing.Action.Value;
			foreach (MethodInfo method in GetType().GetMethods())
			{
				SoapMethodAttribute attribute = Attribute.GetCustomAttribute(method, typeof(SoapMethodAttribute)) as SoapMethodAttribute;
				if (attribute == null || attribute.Action != action)
					continue;
				object result = null;
				try
				{
					result = method.Invoke(this, new object[] { envelope });
				}
				catch (TargetInvocationException e)
				{
					ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				}
				SoapEnvelope response = result as SoapEnvelope;
				if (response != null && !envelope.Context.IsOneWay)
				{
					if (envelope.Context.Addressing.MessageID != null)
						response.Context.Addressing.RelatesTo = new RelatesTo(envelope.Context.Addressing.MessageID.Value);
					Pipeline.ProcessOutputMessage(response);
					envelope.Context.Response = response;
				}
				return;
			}
			throw new InvalidOperationException(string.Format("{0} has no SoapMethod for the action '{1}'", GetType().FullName, action));
		}
	}

	public class SoapSender
	{
		private EndpointReference _destination;
		private Pipeline _pipeline = new Pipeline();

		public SoapSender()
		{
		}

		public SoapSender(EndpointReference destination)
		{
			_destination = destination;
		}

		public EndpointReference Destination { get { return _destination; } set { _destination = value; } }
		public Pipeline Pipeline { get { return _pipeline; } }

		public virtual void Send(SoapEnvelope envelope)
		{
			Transmit(envelope, true);
		}

		// Runs the output filters, hands the envelope to the transport, and a reply through the input filters.
		internal SoapEnvelope Transmit(SoapEnvelope envelope, bool oneWay)
		{
			if (_destination == null)
				throw new InvalidOperationException("The destination is not set");
			if (envelope.Context.Addressing.To == null)
				envelope.Context.Addressing.To = new OpenAttributeUriElement(_destination.Address.Value);
			if (envelope.Context.Addressing.MessageID == null)
				envelope.Context.Addressing.MessageID = new OpenAttributeUriElement(new Uri("uuid:" + Guid.NewGuid().ToString()));
			_pipeline.ProcessOutputMessage(envelope);
			SoapEnvelope response = SoapTcpTransport.Instance.Deliver(envelope, _destination.Destination, oneWay);
			if (response != null)
				_pipeline.ProcessInputMessage(response);
			return response;
		}
	}

	public class SoapClient : SoapSender
	{
		public SoapClient()
		{
		}

		public SoapClient(EndpointReference destination) : base(destination)
		{
		}

		public SoapClient(Uri destination) : base(new EndpointReference(destination))
		{
		}

		protected void SendOneWay(string action, SoapEnvelope envelope)
		{
			envelope.Context.Addressing.Action = new Action(action);
			Transmit(envelope, true);
		}

		protected void SendOneWay(string action, object obj)
		{
			SendOneWay(action, Envelope(obj));
		}

		protected SoapEnvelope SendRequestResponse(string action, SoapEnvelope envelope)
		{
			envelope.Context.Addressing.Action = new Action(action);
			return Transmit(envelope, false);
		}

		protected SoapEnvelope SendRequestResponse(string action, object obj)
		{
			return SendRequestResponse(action, Envelope(obj));
		}

		private static SoapEnvelope Envelope(object obj)
		{
			SoapEnvelope envelope = new SoapEnvelope();
			envelope.SetBodyObject(obj);
			return envelope;
		}
	}

	public class SoapInputChannel
	{
		private EndpointReference _localEndpoint;
		internal object Target;

		internal SoapInputChannel(EndpointReference localEndpoint, object target)
		{
			_localEndpoint = localEndpoint;
			Target = target;
		}

		public EndpointReference LocalEndpoint { get { return _localEndpoint; } }
	}

	// The registered receivers by address: a SoapReceiver instance (Singleton) or a Type (SingleCall).
	public sealed class SoapReceivers
	{
		private static Hashtable _channels = new Hashtable();

		private SoapReceivers()
		{
		}

		public static int Count { get { return _channels.Count; } }

		public static bool Contains(EndpointReference epr)
		{
			return _channels.ContainsKey(epr.Address.Value);
		}

		public static void Add(EndpointReference epr, SoapReceiver receiver)
		{
			Register(epr, receiver);
		}

		public static void Add(EndpointReference epr, Type type)
		{
			Register(epr, type);
		}

		private static void Register(EndpointReference epr, object target)
		{
			lock (_channels.SyncRoot)
			{
				if (_channels.ContainsKey(epr.Address.Value))
					throw new ArgumentException(string.Format("A receiver is already registered at {0}", epr.Address.Value));
				_channels.Add(epr.Address.Value, new SoapInputChannel(epr, target));
			}
		}

		public static void Remove(EndpointReference epr)
		{
			lock (_channels.SyncRoot)
				_channels.Remove(epr.Address.Value);
		}

		public static object Receiver(EndpointReference epr)
		{
			return Receiver(epr.Address.Value);
		}

		internal static object Receiver(Uri address)
		{
			lock (_channels.SyncRoot)
			{
				SoapInputChannel channel = _channels[address] as SoapInputChannel;
				return channel == null ? null : channel.Target;
			}
		}

		// DictionaryEntry items: the SoapInputChannel and its receiver or Type.
		public static IEnumerator GetEnumerator()
		{
			ArrayList entries = new ArrayList();
			lock (_channels.SyncRoot)
			{
				foreach (SoapInputChannel channel in _channels.Values)
					entries.Add(new DictionaryEntry(channel, channel.Target));
			}
			return entries.GetEnumerator();
		}
	}

	public class SoapTransport
	{
		public delegate void DispatchFailedEventHandler(object sender, DispatchFailedEventArgs e);

		public class DispatchFailedEventArgs : EventArgs
		{
			private SoapEnvelope _message;

			public DispatchFailedEventArgs(SoapEnvelope message)
			{
				_message = message;
			}

			public SoapEnvelope Message { get { return _message; } }
		}

		public static event DispatchFailedEventHandler DispatchFailed;

		protected void OnDispatchFailed(SoapEnvelope message)
		{
			DispatchFailedEventHandler handler = DispatchFailed;
			if (handler != null)
				handler(this, new DispatchFailedEventArgs(message));
		}
	}

	public class SoapTcpTransportOptions
	{
		// Milliseconds a request-response caller waits for the reply.
		public int Timeout = 60000;
	}

	/// <summary>
	/// No connection is opened: a target is found only if it was registered in SoapReceivers in
	/// this same process, whereas WSE's soap.tcp sends over a TCP socket and so can reach receivers
	/// in other processes or on other machines.
	/// </summary>
	public class SoapTcpTransport : SoapTransport
	{
		internal static readonly SoapTcpTransport Instance = new SoapTcpTransport();
		private SoapTcpTransportOptions _options = new SoapTcpTransportOptions();

		public SoapTcpTransportOptions Options { get { return _options; } }

		internal SoapEnvelope Deliver(SoapEnvelope envelope, Uri address, bool oneWay)
		{
			object target = SoapReceivers.Receiver(address);
			if (target == null)
			{
				OnDispatchFailed(envelope);
				if (oneWay)
					return null;
				throw new InvalidOperationException(string.Format("No receiver is registered at {0}", address));
			}
			Delivery delivery = new Delivery(target, envelope.Transmit(oneWay));
			ThreadPool.QueueUserWorkItem(new WaitCallback(delivery.Run));
			if (oneWay)
				return null;
			if (!delivery.Done.WaitOne(_options.Timeout))
				throw new TimeoutException(string.Format("No reply from {0}", address));
			if (delivery.Error != null)
				throw new Exception(delivery.Error.Message, delivery.Error);
			return delivery.Response;
		}

		private class Delivery
		{
			private object _target;
			private SoapEnvelope _message;
			public ManualResetEvent Done = new ManualResetEvent(false);
			public SoapEnvelope Response;
			public Exception Error;

			public Delivery(object target, SoapEnvelope message)
			{
				_target = target;
				_message = message;
			}

			public void Run(object state)
			{
				try
				{
					SoapReceiver receiver = _target as SoapReceiver;
					if (receiver == null)
						receiver = (SoapReceiver)Activator.CreateInstance((Type)_target);
					receiver.ProcessMessage(_message);
					if (_message.Context.Response != null)
						Response = _message.Context.Response.Transmit(false);
				}
				catch (Exception e)
				{
					Error = e;
					Trace.WriteLine(string.Format("SoapTcpTransport: the receiver of {0} failed, error={1}", _message.Context.Addressing.To.Value, e.Message));
				}
				finally
				{
					Done.Set();
				}
			}
		}
	}
}
