using System;
using System.Collections;
using System.Xml;
using WelvaLix.ServiceBus.Configuration;

namespace WelvaLix.ServiceBus.Messages
{
	/// <summary>
	/// Services is a request naming services, by name ("*" for all) or by ServiceConfig
	/// </summary>
	public class Services : ArrayList
	{
		public Services()
		{
		}

		public Services(ICollection services) : base(services)
		{
		}
	}

	/// <summary>
	/// OpenServices asks to open the named services (rksb:OpenServices)
	/// </summary>
	public class OpenServices : Services
	{
		public OpenServices(string[] names) : base(names)
		{
		}

		/// <summary>
		/// Each entry is written as its string form in its own rksb:Service child, so "*" is sent
		/// as a literal Service element. A null entry gives an empty element.
		/// </summary>
		public XmlElement GetXml(XmlDocument document)
		{
			XmlElement root = document.CreateElement("rksb", "OpenServices", ConfigBase.NamespaceSB);
			foreach (object o in this)
				root.AppendChild(document.CreateElement("rksb", "Service", ConfigBase.NamespaceSB)).InnerText = Convert.ToString(o);
			return root;
		}
	}

	/// <summary>
	/// These responses are keyed by service name. CloseServices stores null for a service it did
	/// not close.
	/// </summary>
	public class GetServicesResponse : Hashtable
	{
	}

	public class OpenServicesResponse : Hashtable
	{
	}

	public class CloseServicesResponse : Hashtable
	{
	}

	public class LoadServicesResponse : Hashtable
	{
	}

	public class RemoveServicesResponse : Hashtable
	{
	}
}
