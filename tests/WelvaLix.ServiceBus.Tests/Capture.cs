/*
 * Test helpers shared by the bus tests. Capture registers itself in SoapReceivers at an address
 * and keeps every envelope that reaches it in a locked list. Receive pulses any waiting thread,
 * and WaitFor rescans the list until it finds a match or runs out of time, so it also finds
 * envelopes that arrived before it was called. Dispose unregisters the Capture, so use it in a
 * using block. BusTest reloads bus "main" for each test and afterwards unregisters the endpoint of
 * every loaded service, because a second Open fails on an address that is still registered.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;
using WelvaLix.ServiceBus.Util;
using WelvaLix.ServiceBus.Configuration;

namespace WelvaLix.ServiceBus.Tests
{
	// A receiver registered at an address for the length of a test: it keeps what reaches it.
	public class Capture : SoapReceiver, IDisposable
	{
		/// <summary>
		/// The Logger reference's endpoint, so a Capture here receives the bus's LogMessages.
		/// </summary>
		public const string LoggerAddress = "soap.tcp://localhost:8888/WinFormSink";
		private readonly EndpointReference _epr;
		private readonly List<SoapEnvelope> _received = new List<SoapEnvelope>();

		public Capture(string address)
		{
			_epr = new EndpointReference(new Uri(address));
			SoapReceivers.Add(_epr, this);
		}

		protected override void Receive(SoapEnvelope envelope)
		{
			lock (_received)
			{
				_received.Add(envelope);
				Monitor.PulseAll(_received);
			}
		}

		/// <summary>
		/// Returns null once the timeout passes. After each wake the wait is cut to the time left:
		/// a wrong envelope arriving at 1 s of 5 s leaves about 4 s.
		/// </summary>
		public SoapEnvelope WaitFor(Func<SoapEnvelope, bool> match, int milliseconds = 5000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			lock (_received)
			{
				while (true)
				{
					SoapEnvelope found = _received.Find(e => match(e));
					TimeSpan left = end - DateTime.Now;
					if (found != null || left <= TimeSpan.Zero)
						return found;
					// Wait releases the lock so Receive can add, and takes it back before the
					// rescan.
					Monitor.Wait(_received, left);
				}
			}
		}

		// The LogMessage from the config named src whose text is text.
		public XmlElement WaitForLog(string src, string text, int milliseconds = 5000)
		{
			SoapEnvelope envelope = WaitFor(e => Log(e, src, text) != null, milliseconds);
			return envelope == null ? null : Log(envelope, src, text);
		}

		/// <summary>
		/// Only the LogMessage that Helper.SelectXmlElement finds in the body is checked, and the
		/// result is null unless both src and text match.
		/// </summary>
		private static XmlElement Log(SoapEnvelope envelope, string src, string text)
		{
			XmlElement log = Helper.SelectXmlElement(envelope.Body, "LogMessage");
			return log != null && log.GetAttribute("src") == src && log.GetAttribute("text") == text ? log : null;
		}

		public void Dispose()
		{
			SoapReceivers.Remove(_epr);
		}
	}

	// Each test starts on a freshly loaded bus "main" and leaves no service registered.
	public abstract class BusTest : IDisposable
	{
		public const string Namespaces = "xmlns:rksb='http://www.welvalix.net/schemas/sb/2004/08/servicebus' xmlns:wsa='http://schemas.xmlsoap.org/ws/2004/03/addressing'";

		protected BusTest()
		{
			ServiceBus.Load("main");
		}

		public void Dispose()
		{
			foreach (ServiceConfig config in ServiceBus.Services.Config.Values)
				if (config.Epr != null)
					SoapReceivers.Remove(config.Epr);
		}

		public static XmlElement Xml(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return document.DocumentElement;
		}

		public static EndpointReference Epr(string name)
		{
			return new EndpointReference(new Uri("soap.tcp://localhost:8888/" + name));
		}
	}

	public static class Wait
	{
		public static bool Until(Func<bool> condition, int milliseconds = 5000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!condition() && DateTime.Now < end)
				Thread.Sleep(20);
			// The condition is checked once more after the deadline, so one that became true
			// during the last sleep still counts.
			return condition();
		}
	}
}
