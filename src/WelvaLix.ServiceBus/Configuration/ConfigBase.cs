/*
 * Holds the settings that configured services and clients share, and turns them into XML elements
 * in the bus namespace and back. The element name comes from _parent, which a subclass must set
 * before GetXml or LoadXml runs. GetXml writes the name, type, mode and enableLog attributes, then
 * appends the endpoint reference, both filter lists, the messages and the extensions. LoadXml
 * reads the same shapes back but changes only what the element contains, so a copied config can be
 * overlaid by a second element. FilterConfig and ExtElements handle the nested Filter and Ext
 * elements. Log traces an entry and, when the bus has a Logger EventTo reference, sends it through
 * ServiceBus.Request.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Xml;
using WelvaLix.ServiceBus.Messages;

namespace WelvaLix.ServiceBus.Configuration
{
	/// <summary>
	/// LoadXml parses the mode attribute without regard to case. A config that never sets a mode
	/// keeps SingleCall, the member with value 0, because _mode has no initializer.
	/// </summary>
	public enum ConfigMode
	{
		SingleCall,
		Singleton,
		On,
		Off
	}

	/// <summary>
	/// ConfigBase holds what services and clients are configured with: name, type, mode, log, 
	/// endpoint, filters, messages and extensions
	/// </summary>
	public class ConfigBase : IXmlElement
	{
		public const string NamespaceSB  = "http://www.welvalix.net/schemas/sb/2004/08/servicebus";
		public const string NamespaceWSA = "http://schemas.xmlsoap.org/ws/2004/03/addressing";

		#region Member Fields
		/// <summary>
		/// Holds the element's local name. It is null in a bare ConfigBase, and an element's
		/// LocalName is never null, so LoadXml on a bare ConfigBase always throws
		/// ArgumentException.
		/// </summary>
		protected string _parent;
		private string _name;
		private Type _type;
		private ConfigMode _mode;
		private bool _enableLog = false;
		private EndpointReference _epr;
		/// <summary>
		/// Both filter lists stay null until LoadXml meets an InputFilters or OutputFilters
		/// element. While a list is null, GetXml writes no element for it, but an empty list still
		/// produces an empty list element.
		/// </summary>
		private ArrayList _inputFilters;
		private ArrayList _outputFilters;
		private SendMessages _messages;
		/// <summary>
		/// Starts out empty rather than null, so GetXml can test Ext.Count without a null check.
		/// </summary>
		private ExtElements _ext = new ExtElements();
		#endregion

		#region Accessors
		public string Name                 { get {return _name;} set {_name=value;} }
		public Type Type                   { get {return _type;} set {_type=value;} }
		public ConfigMode Mode             { get {return _mode;} set {_mode=value;} }
		public bool EnableLog              { get {return _enableLog;} set {_enableLog=value;} }
		public EndpointReference Epr       { get {return _epr;} set {_epr=value;} }
		public ArrayList InputFilters      { get {return _inputFilters;} }
		public ArrayList OutputFilters     { get {return _outputFilters;} }
		public SendMessages Messages       { get {return _messages;} }
		public ExtElements Ext             { get {return _ext;} }
		#endregion

		#region Constructors
		public ConfigBase()
		{
		}

		public ConfigBase(string name)
		{
			_name = name;
		}

		public ConfigBase(string name, Type type) : this(name)
		{
			_type = type;
		}
		#endregion

		/// <summary>
		/// Copies references, not contents: the filter lists, messages, Ext and Epr objects end up
		/// shared with the source. _parent is not copied, so the target keeps its own element name.
		/// LoadXml assigns new objects instead of changing these ones, so overlaying an element on
		/// a copy leaves the source unchanged.
		/// </summary>
		public void Copy(ConfigBase config)
		{
			_name          = config.Name;
			_type          = config.Type;
			_mode          = config.Mode;
			_enableLog     = config.EnableLog;
			_epr           = config.Epr;
			_inputFilters  = config.InputFilters;
			_outputFilters = config.OutputFilters;
			_messages      = config.Messages;
			_ext           = config.Ext;
		}

		public virtual XmlElement GetXml(XmlDocument document)
		{
			if (document == null) 
				throw new ArgumentNullException("document");

			XmlElement element = document.CreateElement("rksb", _parent, NamespaceSB);
			if (Name != null)
				element.SetAttribute("name", Name);
			if (Type != null)
				element.SetAttribute("type", string.Format("{0}, {1}", Type.FullName, Type.Assembly.GetName().Name));
			// The mode and enableLog attributes are always written, for example "SingleCall" and
			// "False". Convert.ToBoolean reads "False" back.
			element.SetAttribute("mode", Mode.ToString());
			element.SetAttribute("enableLog", EnableLog.ToString());
			if (Epr != null)
				element.AppendChild(Epr.GetXml(document));
			AppendFilters(element, "InputFilters", InputFilters);
			AppendFilters(element, "OutputFilters", OutputFilters);
			if (Messages != null)
				element.AppendChild(Messages.GetXml(document));
			if (Ext.Count > 0)
				element.AppendChild(Ext.GetXml(document));
			return element;
		}

		// Sets what the element holds and leaves the rest as it is.
		public virtual void LoadXml(XmlElement element)
		{
			if (element == null) 
				throw new ArgumentNullException("element");
			// Only elements named by _parent in the bus namespace are accepted, so a Service
			// config cannot load a Client element.
			if (element.LocalName != _parent || element.NamespaceURI != NamespaceSB) 
				throw new ArgumentException("Invalid Element");

			if (element.HasAttribute("name"))
				Name = element.GetAttribute("name");
			if (element.HasAttribute("type"))
				Type = System.Type.GetType(element.GetAttribute("type"), true);
			if (element.HasAttribute("mode"))
				Mode = (ConfigMode) Enum.Parse(typeof(ConfigMode), element.GetAttribute("mode"), true);
			if (element.HasAttribute("enableLog"))
				EnableLog = Convert.ToBoolean(element.GetAttribute("enableLog"));

			// Children that are repeated overwrite the earlier ones, so the last one wins.
			// Children that are not recognised are ignored.
			foreach (XmlNode node in element.ChildNodes) {
				XmlElement child = node as XmlElement;
				if (child == null)
					continue;
				// The addressing EndpointReference is tested before the namespace filter because
				// it is the only recognised child outside the bus namespace.
				if (child.LocalName == "EndpointReference" && child.NamespaceURI == NamespaceWSA)
					_epr = new EndpointReference(child);
				else if (child.NamespaceURI != NamespaceSB)
					continue;
				else if (child.LocalName == "InputFilters")
					_inputFilters = LoadFilters(child);
				else if (child.LocalName == "OutputFilters")
					_outputFilters = LoadFilters(child);
				else if (child.LocalName == "Messages")
					_messages = new SendMessages(child);
				else if (child.LocalName == "Ext")
					_ext = new ExtElements(child);
			}
		}

		/// <summary>
		/// Traces the entry and sends it as a LogMessage, one-way, to the EventTo reference named Logger
		/// </summary>
		public void Log(Severity severity, Category category, string location, int eventId, string text, SoapEnvelope envelope, params object[] args)
		{
			// The log key is the envelope's WS-Addressing MessageID, or null when there is no
			// envelope or no ID.
			Uri key = envelope != null && envelope.Context.Addressing.MessageID != null ? envelope.Context.Addressing.MessageID.Value : null;
			Uri address = Epr != null ? Epr.Address.Value : null;
			Trace.WriteLine(string.Format("Log[{0}]: {1}.{2} {3}::{4} \"{5}\"", Name, severity, eventId, location, category, text));

			LogMessage message = new LogMessage(severity, category, location, Name, address, key, eventId, text, 
				envelope != null ? envelope.Envelope : null, args);

			// The Logger reference is found under the key "rksb:EventTo.Logger". Until a bus with
			// References is loaded, entries go only to Trace.
			XmlElement logger = ServiceBus.Bus != null && ServiceBus.References != null ? ServiceBus.References.GetXmlElement("EventTo", "Logger") : null;
			if (logger != null) {
				EventTo eventTo = new EventTo(logger);
				eventTo.MessageBody = new MessageBody();
				eventTo.MessageBody.Add(message);
				ServiceBus.Request(eventTo, null);
			}
		}

		/// <summary>
		/// Takes every child element named Filter, whatever its namespace. Each FilterConfig
		/// resolves its type as it is built, so one unknown type makes the whole load throw.
		/// </summary>
		private static ArrayList LoadFilters(XmlElement element)
		{
			ArrayList filters = new ArrayList();
			foreach (XmlNode node in element.ChildNodes) {
				if (node is XmlElement && node.LocalName == "Filter")
					filters.Add(new FilterConfig((XmlElement) node));
			}
			return filters;
		}

		private static void AppendFilters(XmlElement element, string localName, ArrayList filters)
		{
			if (filters == null)
				return;
			XmlElement list = element.OwnerDocument.CreateElement("rksb", localName, NamespaceSB);
			// Each item must be a FilterConfig, otherwise the cast throws InvalidCastException.
			foreach (FilterConfig filter in filters)
				list.AppendChild(filter.GetXml(element.OwnerDocument));
			element.AppendChild(list);
		}
	}

	/// <summary>
	/// FilterConfig is the configuration of an input or output filter (rksb:Filter)
	/// </summary>
	public class FilterConfig : IXmlElement
	{
		#region Member Fields
		private string _name;
		private Type _type;
		private ExtElements _ext = new ExtElements();
		#endregion

		#region Accessors
		public string Name       { get {return _name;} }
		public Type Type         { get {return _type;} }
		public ExtElements Ext   { get {return _ext;} }
		#endregion

		#region Constructors
		public FilterConfig(XmlElement element)
		{
			// A missing name attribute yields an empty string, because GetAttribute never returns
			// null.
			_name = element.GetAttribute("name");
			_type = System.Type.GetType(element.GetAttribute("type"), true);
			// Only the first Ext child in the bus namespace is read.
			XmlElement ext = element["Ext", ConfigBase.NamespaceSB];
			if (ext != null)
				_ext = new ExtElements(ext);
		}
		#endregion

		public XmlElement GetXml(XmlDocument document)
		{
			XmlElement element = document.CreateElement("rksb", "Filter", ConfigBase.NamespaceSB);
			element.SetAttribute("name", Name);
			element.SetAttribute("type", string.Format("{0}, {1}", Type.FullName, Type.Assembly.GetName().Name));
			if (Ext.Count > 0)
				element.AppendChild(Ext.GetXml(document));
			return element;
		}
	}

	/// <summary>
	/// ExtElements holds the extension elements (rksb:Ext); [name] gives the text of the element of that name
	/// </summary>
	public class ExtElements : ArrayList, IXmlElement
	{
		public ExtElements()
		{
		}

		/// <summary>
		/// Keeps the child elements themselves, which still belong to the source document. GetXml
		/// imports deep copies of them into the target document.
		/// </summary>
		public ExtElements(XmlElement element)
		{
			foreach (XmlNode node in element.ChildNodes) {
				if (node is XmlElement)
					Add(node);
			}
		}

		/// <summary>
		/// Matches on local name only, ignoring the namespace, and returns the first match's text.
		/// An absent name gives null.
		/// </summary>
		public string this[string name]
		{
			get {
				foreach (XmlElement element in this) {
					if (element.LocalName == name)
						return element.InnerText;
				}
				return null;
			}
		}

		public XmlElement GetXml(XmlDocument document)
		{
			XmlElement element = document.CreateElement("rksb", "Ext", ConfigBase.NamespaceSB);
			foreach (XmlElement ext in this)
				element.AppendChild(document.ImportNode(ext, true));
			return element;
		}
	}

	/// <summary>
	/// KeyValuePair is a named value for the log
	/// </summary>
	public class KeyValuePair : IXmlElement
	{
		#region Member Fields
		private string _key;
		private string _value;
		#endregion

		#region Constructors
		/// <summary>
		/// The key and value are written unchanged as attributes by GetXml.
		/// </summary>
		public KeyValuePair(string key, string value)
		{
			_key = key;
			_value = value;
		}
		#endregion

		public XmlElement GetXml(XmlDocument document)
		{
			XmlElement element = document.CreateElement("rksb", "KeyValuePair", ConfigBase.NamespaceSB);
			element.SetAttribute("key", _key);
			element.SetAttribute("value", _value);
			return element;
		}
	}
}
