// Stand-in for Microsoft WSE 2.0 (Microsoft.Web.Services2), which no registry serves:
// the SOAP envelope, its context and the filter pipeline, written from the ServiceBus's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Xml;

namespace Microsoft.Web.Services2
{
	public class SoapEnvelope : XmlDocument
	{
		public const string Namespace = "http://schemas.xmlsoap.org/soap/envelope/";
		private SoapContext _context = new SoapContext();

		public SoapEnvelope()
		{
			AppendChild(CreateElement("soap", "Envelope", Namespace));
			Envelope.AppendChild(CreateElement("soap", "Header", Namespace));
			CreateBody();
		}

		public XmlElement Envelope { get { return DocumentElement; } }
		public XmlElement Header { get { return Envelope == null ? null : Envelope["Header", Namespace]; } }
		public XmlElement Body { get { return Envelope == null ? null : Envelope["Body", Namespace]; } }
		public XmlElement Fault { get { return Body == null ? null : Body["Fault", Namespace]; } }
		public SoapContext Context { get { return _context; } }

		public XmlElement CreateBody()
		{
			if (Body == null)
				Envelope.AppendChild(CreateElement("soap", "Body", Namespace));
			return Body;
		}

		public void SetBodyObject(object obj)
		{
			XmlElement body = CreateBody();
			body.RemoveAll();
			if (obj is IXmlElement)
			{
				body.AppendChild(((IXmlElement)obj).GetXml(this));
				return;
			}
			StringWriter writer = new StringWriter();
			XmlSerializerCache.GetXmlSerializer(obj.GetType(), (string)null).Serialize(writer, obj);
			XmlDocument document = new XmlDocument();
			document.LoadXml(writer.ToString());
			body.AppendChild(ImportNode(document.DocumentElement, true));
		}

		// Reads the Body's first element as the given type, whatever the element's name.
		public object GetBodyObject(Type type)
		{
			XmlElement first = null;
			foreach (XmlNode node in Body.ChildNodes)
			{
				first = node as XmlElement;
				if (first != null)
					break;
			}
			if (first == null)
				return null;
			XmlRootAttribute root = new XmlRootAttribute(first.LocalName);
			root.Namespace = first.NamespaceURI;
			return XmlSerializerCache.GetXmlSerializer(type, root).Deserialize(new XmlNodeReader(first));
		}

		// The copy a receiver gets: the XML with the addressing headers, as off a wire; context properties stay behind.
		internal SoapEnvelope Transmit(bool oneWay)
		{
			Context.Addressing.GetXml(this);
			SoapEnvelope copy = new SoapEnvelope();
			copy.LoadXml(OuterXml);
			copy.Context.Addressing.LoadXml(copy);
			copy.Context.IsOneWay = oneWay;
			return copy;
		}
	}

	public class SoapContext
	{
		private Hashtable _properties = new Hashtable();
		private AddressingHeaders _addressing = new AddressingHeaders();
		private bool _isOneWay;
		internal SoapEnvelope Response;

		public object this[string key] { get { return _properties[key]; } set { _properties[key] = value; } }
		public AddressingHeaders Addressing { get { return _addressing; } }
		public bool IsOneWay { get { return _isOneWay; } internal set { _isOneWay = value; } }
	}

	public abstract class SoapInputFilter
	{
		public abstract void ProcessMessage(SoapEnvelope envelope);
	}

	public abstract class SoapOutputFilter
	{
		public abstract void ProcessMessage(SoapEnvelope envelope);
	}

	public class Pipeline
	{
		private List<SoapInputFilter> _inputFilters = new List<SoapInputFilter>();
		private List<SoapOutputFilter> _outputFilters = new List<SoapOutputFilter>();
		private bool _isIntermediary;

		public List<SoapInputFilter> InputFilters { get { return _inputFilters; } }
		public List<SoapOutputFilter> OutputFilters { get { return _outputFilters; } }
		public bool IsIntermediary { get { return _isIntermediary; } set { _isIntermediary = value; } }

		public void ProcessInputMessage(SoapEnvelope envelope)
		{
			foreach (SoapInputFilter filter in _inputFilters)
				filter.ProcessMessage(envelope);
		}

		// Output filters run last to first.
		public void ProcessOutputMessage(SoapEnvelope envelope)
		{
			for (int i = _outputFilters.Count - 1; i >= 0; i--)
				_outputFilters[i].ProcessMessage(envelope);
		}
	}
}
