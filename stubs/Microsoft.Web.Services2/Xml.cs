// Stand-in for Microsoft WSE 2.0 (Microsoft.Web.Services2), which no registry serves:
// the XML helpers the ServiceBus calls.
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Web.Services2.Xml;

namespace Microsoft.Web.Services2.Xml
{
	public interface IXmlElement
	{
		XmlElement GetXml(XmlDocument document);
	}

	public class QualifiedName
	{
		private string _name;
		private string _namespace;

		public QualifiedName(string name, string ns)
		{
			_name = name;
			_namespace = ns;
		}

		public string Prefix { get { return ""; } }
		public string Name { get { return _name; } }
		public string Namespace { get { return _namespace; } }
	}

	// An XmlTextWriter that writes no XML declaration.
	public class BareXmlTextWriter : XmlTextWriter
	{
		public BareXmlTextWriter(Stream stream, Encoding encoding) : base(stream, encoding)
		{
		}

		public override void WriteStartDocument()
		{
		}

		public override void WriteStartDocument(bool standalone)
		{
		}
	}

	public sealed class XmlSerializerCache
	{
		private static Hashtable _cache = Hashtable.Synchronized(new Hashtable());

		private XmlSerializerCache()
		{
		}

		public static XmlSerializer GetXmlSerializer(Type type, string defaultNamespace)
		{
			return GetXmlSerializer(type + "|" + defaultNamespace, type, defaultNamespace, null);
		}

		internal static XmlSerializer GetXmlSerializer(Type type, XmlRootAttribute root)
		{
			return GetXmlSerializer(type + "|{" + root.Namespace + "}" + root.ElementName, type, null, root);
		}

		private static XmlSerializer GetXmlSerializer(string key, Type type, string defaultNamespace, XmlRootAttribute root)
		{
			XmlSerializer serializer = _cache[key] as XmlSerializer;
			if (serializer == null)
				_cache[key] = serializer = root == null ? new XmlSerializer(type, defaultNamespace) : new XmlSerializer(type, root);
			return serializer;
		}
	}
}

namespace Microsoft.Web.Services2
{
	// An element that keeps the child elements it doesn't know in AnyElements.
	public abstract class OpenElement : IXmlElement
	{
		private ArrayList _anyElements = new ArrayList();

		public ArrayList AnyElements { get { return _anyElements; } }

		public abstract XmlElement GetXml(XmlDocument document);
		public abstract void LoadXml(XmlElement element);

		protected void GetXmlElements(XmlDocument document, XmlElement root)
		{
			foreach (XmlElement element in _anyElements)
			{
				if (element != null)
					root.AppendChild(document.ImportNode(element, true));
			}
		}

		protected void LoadXmlElements(XmlElement element)
		{
			foreach (XmlNode node in element.ChildNodes)
			{
				if (node is XmlElement)
					_anyElements.Add(node);
			}
		}
	}
}
