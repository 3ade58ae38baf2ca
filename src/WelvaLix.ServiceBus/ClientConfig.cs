/*
 * Holds one client entry of the service bus configuration, read from and written to a "Client"
 * element in the servicebus namespace. On top of ConfigBase it round-trips the "mode" attribute
 * and reads a "ref" attribute. Every constructor sets _parent to "Client"; the element and copy
 * constructors then populate the object through LoadXml or Copy.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Web.Services2.Xml;

namespace WelvaLix.ServiceBus 
{
	public class ClientConfig : WelvaLix.ServiceBus.Configuration.ConfigBase
	{
		/// <summary>
		/// Value of the element's "ref" attribute; stays null unless LoadXml or the setter assigns
		/// it.
		/// </summary>
		private string       _ref;

		public string        Ref                 { get {return _ref;} set {_ref=value;} }
		
		public ClientConfig()                   : base()            {_parent="Client";}
		public ClientConfig(string name)        : base(name)        {_parent="Client";}
		public ClientConfig(string name, 
			Type type)                          : base(name,type)   {_parent="Client";}
		public ClientConfig(string name, 
			WelvaLix.ServiceBus.Configuration.ConfigMode mode) : base(name)        
		                                                            {Mode=mode; _parent="Client";}
		public ClientConfig(ClientConfig config)            {_parent="Client"; Copy(config);}
		public ClientConfig(XmlElement element)             {_parent="Client"; LoadXml(element);}

		public override XmlElement GetXml(XmlDocument document)
		{
			if (document == null) 
				throw new ArgumentNullException("document");

			XmlElement element = base.GetXml(document);
			// Mode is written as the enum name, which the case-insensitive parse in LoadXml
			// accepts again.
			element.SetAttribute("mode", Mode.ToString());
			return element;
		}

		public override void LoadXml(XmlElement element)
		{
			if (element == null) 
				throw new ArgumentNullException("element");
			// Both the local name and the namespace must match, so a "Client" element in any other
			// namespace is rejected.
			if (element.LocalName != "Client" || element.NamespaceURI != "http://www.welvalix.net/schemas/sb/2004/08/servicebus") 
				throw new ArgumentException("Invalid Element");
			if (element.HasAttributes) {
				XmlAttribute pModeAttr = element.GetAttributeNode("mode");
				// A mode value that is not an enum name makes Enum.Parse throw ArgumentException.
				// When the attribute is absent, the existing Mode is kept.
				if (pModeAttr != null) 
					Mode = (WelvaLix.ServiceBus.Configuration.ConfigMode) Enum.Parse(typeof(WelvaLix.ServiceBus.Configuration.ConfigMode), pModeAttr.InnerText, true);

				// GetAttribute returns an empty string when "ref" is missing, so Ref becomes "" in
				// that case. It stays untouched only when the element has no attributes at all.
				Ref = element.GetAttribute("ref");
			}
			base.LoadXml(element);
		}
	}
}
