/*
 * Holds stateless XML helpers used across the bus: pretty-printing messages for trace output,
 * locating or detaching servicebus elements either directly under an element or inside its
 * MessageBody, building a ServiceConfig from an embedded ServiceConfig/Service element, and
 * converting arbitrary objects into XmlElements. The namespace prefixes are registered afresh for
 * each query and are local to it.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.IO;

using Microsoft.Web.Services2;
using WSA=Microsoft.Web.Services2.Addressing;
using WST=System.Web.Services.Protocols;
using Microsoft.Web.Services2.Xml;

namespace WelvaLix.ServiceBus.Util {
	public sealed class Helper {

		private Helper(){
		}

		public static string OutputXmlLayout(string strSource)
		{
			return Helper.OutputXmlLayout(null, strSource, null);
		}

		/// <summary>
		/// Re-indents the markup by four spaces between the optional header and footer. Input that
		/// is not well-formed XML makes LoadXml throw XmlException. With XmlResolver null, no
		/// external resources are fetched while parsing.
		/// </summary>
		public static string OutputXmlLayout(string header, string strSource, string footer) {
			StringBuilder sb = new StringBuilder();
			if (header != null) 
				sb.Append(header);
			using (StringWriter sw = new StringWriter(sb)) {
				XmlTextWriter xtw = new XmlTextWriter(sw);
				xtw.Indentation = 4;
				xtw.Formatting = Formatting.Indented;
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(strSource);
				doc.Save(xtw);
				xtw.Flush();
				xtw.Close();
			}
			// Writing through a StringWriter declares utf-16; only the first 100 characters, which
			// hold the declaration, are rewritten to utf-8.
			sb.Replace("utf-16","utf-8", 0, Math.Min(100, sb.Length));
			if (footer != null) 
				sb.Append(footer);

			return sb.ToString();
		}

		/// <summary>
		/// A direct child wins; otherwise a match under a MessageBody child is returned, or null
		/// when neither exists.
		/// </summary>
		public static XmlElement SelectXmlElement(XmlElement element, string localname)
		{
			XmlElement selected = null;
			XmlNamespaceManager manager = new XmlNamespaceManager(element.OwnerDocument.NameTable);
			manager.AddNamespace("wsa", "http://schemas.xmlsoap.org/ws/2004/03/addressing");
			manager.AddNamespace("rksb", "http://www.welvalix.net/schemas/sb/2004/08/servicebus");
			string query = string.Format("{0}:{1}", "rksb", localname);
			selected = element.SelectSingleNode(query, manager) as XmlElement;
			if (selected != null) 
				return selected;
			query = string.Format("{0}:{1}/{0}:{2}", "rksb", "MessageBody", localname);
			selected = element.SelectSingleNode(query, manager) as XmlElement;
			return selected;
		}

		public static XmlElement RemoveXmlElement(XmlElement element, string localname)
		{
			XmlElement selected = SelectXmlElement(element, localname);
			if (selected != null) 
				return selected.ParentNode.RemoveChild(selected) as XmlElement;
			return null;
		}

		public static ServiceConfig GetServiceConfig(XmlElement element) 
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(element.OwnerDocument.NameTable);
			nsmgr.AddNamespace("wsa", "http://schemas.xmlsoap.org/ws/2004/03/addressing");
			nsmgr.AddNamespace("rksb", "http://www.welvalix.net/schemas/sb/2004/08/servicebus");
			// The element searched can be the ServiceConfig itself or any ancestor of it. An empty
			// or missing "ref" builds a new config from the element; otherwise the bus looks the
			// service up by that ref.
			string query = string.Format("descendant-or-self::{0}:{1}/{0}:{2}", "rksb", "ServiceConfig", "Service");
			XmlElement sconfig = element.SelectSingleNode(query, nsmgr) as XmlElement;
			if (sconfig != null) {
                string strRef = sconfig.GetAttribute("ref");
                ServiceConfig serviceConfig = (strRef == "") ? new ServiceConfig(sconfig) : ServiceBus.Services.GetServiceByRef(strRef, sconfig);
				return serviceConfig;
			}
			return null;
		}

		public static XmlElement ConvertObjectToXml(object obj, string localname) 
		{
			// The empty namespace produces an element without a namespace.
			return Helper.ConvertObjectToXml(obj, new QualifiedName(localname, ""));
		}

		public static XmlElement ConvertObjectToXml(object obj, QualifiedName qname)
		{
			XmlDocument document = new XmlDocument();
			XmlElement element = document.CreateElement(qname.Prefix, qname.Name, qname.Namespace);
			return ConvertObjectToXml(obj, element);
		} 

		/// <summary>
		/// A null obj leaves the element empty. Strings are parsed as markup, so text that is not
		/// well-formed XML throws. Elements are deep-copied into the target document, IXmlElement
		/// objects supply their own XML, and anything else goes through a cached XmlSerializer.
		/// </summary>
		public static XmlElement ConvertObjectToXml(object obj, XmlElement element)
		{
			if (element == null) 
				throw new ArgumentNullException("element");
			if (obj != null) {
				if (obj is string) {
					element.InnerXml = Convert.ToString(obj);
				}
				else if (obj is XmlElement) {
					element.AppendChild(element.OwnerDocument.ImportNode((XmlNode) obj, true));
				}
				else if (obj is IXmlElement) {
					element.AppendChild(((IXmlElement) obj).GetXml(element.OwnerDocument));
				}
				else {
					MemoryStream stream = new MemoryStream();
					XmlTextWriter xw = new BareXmlTextWriter(stream, System.Text.Encoding.UTF8);
					XmlSerializer ser = XmlSerializerCache.GetXmlSerializer(obj.GetType(), "http://tempuri.org/");
					ser.Serialize(xw, obj);
					stream.Position = 0;
					StreamReader sr = new StreamReader(stream);
					element.InnerXml = sr.ReadToEnd();
					xw.Close();
				}
			}
			return element;
		}
	}
}
