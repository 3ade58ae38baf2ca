// Stand-in for Microsoft WSE 2.0 (Microsoft.Web.Services2), which no registry serves:
// WS-Addressing (2004/03) as the ServiceBus uses it.
using System;
using System.Xml;
using Microsoft.Web.Services2.Xml;

namespace Microsoft.Web.Services2.Addressing
{
	public class OpenAttributeUriElement
	{
		private Uri _value;

		public OpenAttributeUriElement(Uri value)
		{
			_value = value;
		}

		public Uri Value { get { return _value; } set { _value = value; } }
	}

	public class RelatesTo : OpenAttributeUriElement
	{
		public RelatesTo(Uri value) : base(value)
		{
		}
	}

	public class Action
	{
		private string _value;

		public Action(string value)
		{
			_value = value;
		}

		public string Value { get { return _value; } set { _value = value; } }
	}

	public class EndpointReference : IXmlElement
	{
		public const string Namespace = "http://schemas.xmlsoap.org/ws/2004/03/addressing";
		private OpenAttributeUriElement _address;
		private Uri _via;

		public EndpointReference(Uri address)
		{
			_address = new OpenAttributeUriElement(address);
		}

		public EndpointReference(Uri address, Uri via) : this(address)
		{
			_via = via;
		}

		/// <summary>
		/// Only the Address child is read from the element, and any other children are ignored,
		/// whereas WSE also loads an endpoint reference's reference properties.
		/// </summary>
		public EndpointReference(XmlElement element) : this(new Uri(element["Address", Namespace].InnerText.Trim()))
		{
		}

		public OpenAttributeUriElement Address { get { return _address; } }

		// Where the message is delivered: the Via when there is one, else the Address.
		internal Uri Destination { get { return _via != null ? _via : _address.Value; } }

		public XmlElement GetXml(XmlDocument document)
		{
			return GetXml(document, "EndpointReference");
		}

		/// <summary>
		/// Only the Address child is written, while WSE also writes an endpoint reference's
		/// reference properties into the XML.
		/// </summary>
		internal XmlElement GetXml(XmlDocument document, string localName)
		{
			XmlElement element = document.CreateElement("wsa", localName, Namespace);
			element.AppendChild(document.CreateElement("wsa", "Address", Namespace)).InnerText = _address.Value.ToString();
			return element;
		}
	}

	/// <summary>
	/// Only Action, To, MessageID, RelatesTo and ReplyTo are kept, written and read; WSE's
	/// addressing headers also carry From and FaultTo, which this stub does not handle.
	/// </summary>
	public class AddressingHeaders
	{
		private Action _action;
		private OpenAttributeUriElement _to;
		private OpenAttributeUriElement _messageId;
		private RelatesTo _relatesTo;
		private EndpointReference _replyTo;

		public Action Action { get { return _action; } set { _action = value; } }
		public OpenAttributeUriElement To { get { return _to; } set { _to = value; } }
		public OpenAttributeUriElement MessageID { get { return _messageId; } set { _messageId = value; } }
		public RelatesTo RelatesTo { get { return _relatesTo; } set { _relatesTo = value; } }
		public EndpointReference ReplyTo { get { return _replyTo; } set { _replyTo = value; } }

		// Writes the headers into the envelope's Header, in place of those it holds.
		public void GetXml(SoapEnvelope envelope)
		{
			XmlElement header = envelope.Header;
			for (int i = header.ChildNodes.Count - 1; i >= 0; i--)
			{
				if (header.ChildNodes[i].NamespaceURI == EndpointReference.Namespace)
					header.RemoveChild(header.ChildNodes[i]);
			}
			if (_action != null)
				Write(header, "Action", _action.Value);
			if (_messageId != null)
				Write(header, "MessageID", _messageId.Value.ToString());
			if (_relatesTo != null)
				Write(header, "RelatesTo", _relatesTo.Value.ToString());
			if (_to != null)
				Write(header, "To", _to.Value.ToString());
			if (_replyTo != null)
				header.AppendChild(_replyTo.GetXml(envelope, "ReplyTo"));
		}

		internal void LoadXml(SoapEnvelope envelope)
		{
			XmlElement header = envelope.Header;
			XmlElement element = header["Action", EndpointReference.Namespace];
			_action = element == null ? null : new Action(element.InnerText);
			_messageId = Read(header, "MessageID");
			_to = Read(header, "To");
			element = header["RelatesTo", EndpointReference.Namespace];
			_relatesTo = element == null ? null : new RelatesTo(new Uri(element.InnerText));
			element = header["ReplyTo", EndpointReference.Namespace];
			_replyTo = element == null ? null : new EndpointReference(element);
		}

		private static void Write(XmlElement header, string localName, string value)
		{
			header.AppendChild(header.OwnerDocument.CreateElement("wsa", localName, EndpointReference.Namespace)).InnerText = value;
		}

		private static OpenAttributeUriElement Read(XmlElement header, string localName)
		{
			XmlElement element = header[localName, EndpointReference.Namespace];
			return element == null ? null : new OpenAttributeUriElement(new Uri(element.InnerText));
		}
	}
}
