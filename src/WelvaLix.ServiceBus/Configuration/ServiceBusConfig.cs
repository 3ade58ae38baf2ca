/*
 * Reads one named bus out of the ServiceBus configuration section and makes it the current bus.
 * ServiceBusConfigurationHandler.Load finds the bus element by its name and attaches the
 * References section. It then publishes the config as ServiceBus.Bus and only after that calls
 * LoadXml, so elements parsed inside the bus can already see the references. ServiceBusConfig
 * keeps the bootstrapper and manager configs, and stores ServicesConfiguration and
 * ClientsConfiguration in a table keyed by their Type. ServicesConfiguration indexes each service
 * both by name and by endpoint address. Load ends by opening the bootstrapper service unless
 * SoapReceivers already holds its endpoint.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Xml;
using Microsoft.Web.Services2.Messaging;
using WelvaLix.ServiceBus.Messages;

namespace WelvaLix.ServiceBus.Configuration
{
	/// <summary>
	/// ServiceBusConfig is one bus (rksb:ServiceBus) of the ServiceBus section
	/// </summary>
	public class ServiceBusConfig
	{
		#region Member Fields
		private string _name;
		private Hashtable _configurations = new Hashtable();
		private ServiceBusManagerConfig _manager;
		private BootstrapperConfig _bootstrapper;
		private ReferencesConfiguration _references;
		#endregion

		#region Accessors
		/// <summary>
		/// Keyed by Type, for example typeof(ServicesConfiguration). A type that was never stored
		/// gives null.
		/// </summary>
		public object this[Type type]                { get {return _configurations[type];} set {_configurations[type]=value;} }
		public string Name                           { get {return _name;} }
		public ServiceBusManagerConfig Manager       { get {return _manager;} }
		public BootstrapperConfig Bootstrapper       { get {return _bootstrapper;} }
		public ReferencesConfiguration References    { get {return _references;} set {_references=value;} }
		#endregion

		public void LoadXml(XmlElement element)
		{
			// The name is an empty string when the attribute is absent.
			_name = element.GetAttribute("name");
			foreach (XmlNode node in element.ChildNodes) {
				XmlElement child = node as XmlElement;
				// Children outside the bus namespace are skipped. A repeated section replaces the
				// earlier one.
				if (child == null || child.NamespaceURI != ConfigBase.NamespaceSB)
					continue;
				if (child.LocalName == "Bootstrapper")
					_bootstrapper = new BootstrapperConfig(child);
				else if (child.LocalName == "ServiceBusManager")
					_manager = new ServiceBusManagerConfig(child);
				else if (child.LocalName == "Services")
					this[typeof(ServicesConfiguration)] = new ServicesConfiguration(child);
				else if (child.LocalName == "Clients")
					this[typeof(ClientsConfiguration)] = new ClientsConfiguration(child);
			}
		}
	}

	public class BootstrapperConfig : ServiceConfig
	{
		/// <summary>
		/// _parent is set before LoadXml because LoadXml checks the element's name against it.
		/// </summary>
		public BootstrapperConfig(XmlElement element)        {_parent="Bootstrapper"; LoadXml(element);}
	}

	public class ServiceBusManagerConfig : ServiceConfig
	{
		public ServiceBusManagerConfig(XmlElement element)   {_parent="ServiceBusManager"; LoadXml(element);}
	}

	/// <summary>
	/// ServicesConfiguration holds each service config under its name and again under its address
	/// </summary>
	public class ServicesConfiguration
	{
		private Hashtable _config = new Hashtable();

		public Hashtable Config { get {return _config;} }

		public ServicesConfiguration(XmlElement element)
		{
			foreach (XmlNode node in element.ChildNodes) {
				if (node is XmlElement && node.LocalName == "Service")
					Add(new ServiceConfig((XmlElement) node));
			}
		}

		public void Add(ServiceConfig config)
		{
			// Hashtable.Add throws when the key already exists, so two services with the same
			// name, or the same address, make loading fail. A service without a name attribute has
			// a null Name, and Add then throws.
			_config.Add(config.Name, config);
			// The address key is a Uri object, not a string, so name keys and address keys never
			// collide.
			if (config.Epr != null)
				_config.Add(config.Epr.Address.Value, config);
		}

		/// <summary>
		/// Removing a key that is absent does nothing, so removing a service that was never added
		/// is harmless.
		/// </summary>
		public void Remove(ServiceConfig config)
		{
			_config.Remove(config.Name);
			if (config.Epr != null)
				_config.Remove(config.Epr.Address.Value);
		}

		public GetServicesResponse GetAll()
		{
			GetServicesResponse response = new GetServicesResponse();
			foreach (DictionaryEntry entry in _config) {
				// Skipping the Uri address keys makes each service appear once, under its name.
				if (!(entry.Key is Uri))
					response.Add(entry.Key, entry.Value);
			}
			return response;
		}

		// The services named in the request; "*" asks for all of them.
		public GetServicesResponse GetServices(Services request)
		{
			// "*" means all services only when it is the sole item. Next to other names it is
			// looked up like any other name.
			if (request.Count == 1 && request[0].ToString() == "*")
				return GetAll();
			GetServicesResponse response = new GetServicesResponse();
			foreach (object o in request) {
				// An item may already be a ServiceConfig, which is taken as it is even if it was
				// never added here.
				ServiceConfig config = o as ServiceConfig;
				if (config == null)
					config = _config[Convert.ToString(o)] as ServiceConfig;
				// Duplicate requests collapse, so asking for {"a", "a"} returns "a" once.
				if (config != null && !response.ContainsKey(config.Name))
					response.Add(config.Name, config);
			}
			return response;
		}

		// A copy of the service named ref, with what the inline element sets over it.
		public ServiceConfig GetServiceByRef(string strRef, XmlElement inline)
		{
			ServiceConfig found = _config[strRef] as ServiceConfig;
			if (found == null)
				return null;
			// The copy shares the original's lists and objects. The overlaid LoadXml replaces
			// fields rather than changing them, so the stored service keeps its settings.
			ServiceConfig config = new ServiceConfig(found);
			// The inline element must itself be a Service element in the bus namespace, or LoadXml
			// throws.
			config.LoadXml(inline);
			return config;
		}
	}

	/// <summary>
	/// ClientsConfiguration holds each client config under its name
	/// </summary>
	public class ClientsConfiguration
	{
		private Hashtable _config = new Hashtable();

		public Hashtable Config { get {return _config;} }

		public ClientsConfiguration(XmlElement element)
		{
			foreach (XmlNode node in element.ChildNodes) {
				if (node is XmlElement && node.LocalName == "Client") {
					ClientConfig config = new ClientConfig((XmlElement) node);
					// A client name that appears twice throws ArgumentException from
					// Hashtable.Add.
					_config.Add(config.Name, config);
				}
			}
		}
	}

	/// <summary>
	/// ReferencesConfiguration is the KnowledgeBase: the reference elements keyed rksb:LocalName.name
	/// </summary>
	public class ReferencesConfiguration : Hashtable
	{
		public ReferencesConfiguration(XmlElement section)
		{
			foreach (XmlNode node in section.ChildNodes) {
				// Uses the indexer rather than Add, so a later element with the same name replaces
				// an earlier one instead of throwing. An element with no name gets a key such as
				// "rksb:EventTo.".
				if (node is XmlElement)
					this[Key(node.LocalName, ((XmlElement) node).GetAttribute("name"))] = node;
			}
		}

		public XmlElement GetXmlElement(string key)
		{
			return this[key] as XmlElement;
		}

		public XmlElement GetXmlElement(string localName, string name)
		{
			return GetXmlElement(Key(localName, name));
		}

		// The element that the element's ref attribute names.
		public XmlElement GetXmlElement(XmlElement element)
		{
			return GetXmlElement(element.LocalName, element.GetAttribute("ref"));
		}

		public void RemoveXmlElement(XmlElement element)
		{
			if (element != null)
				Remove(Key(element.LocalName, element.GetAttribute("name")));
		}

		/// <summary>
		/// For example, ("EventTo", "Logger") gives "rksb:EventTo.Logger". The rksb prefix is
		/// literal text, not a resolved namespace.
		/// </summary>
		private static string Key(string localName, string name)
		{
			return string.Format("rksb:{0}.{1}", localName, name);
		}
	}

	/// <summary>
	/// ServiceBusConfigurationHandler reads the ServiceBus and References sections and loads a bus
	/// </summary>
	public class ServiceBusConfigurationHandler : IConfigurationSectionHandler
	{
		public object Create(object parent, object configContext, XmlNode section)
		{
			// Only the References section is converted here. Every other section is returned as
			// its raw node, which Load then casts to XmlElement.
			if (section.LocalName == "References")
				return new ReferencesConfiguration((XmlElement) section);
			return section;
		}

		public static void Load(string name)
		{
			XmlElement section = ConfigurationSettings.GetConfig("ServiceBus") as XmlElement;
			if (section == null)
				throw new ConfigurationException("Missing ServiceBus section in the config file");
			XmlElement element = null;
			// If several buses share a name, the last one wins.
			foreach (XmlNode node in section.ChildNodes) {
				if (node is XmlElement && ((XmlElement) node).GetAttribute("name") == name)
					element = (XmlElement) node;
			}
			if (element == null)
				throw new ConfigurationException(string.Format("The ServiceBus '{0}' is not configured", name));

			// the References come first: a message may name one by ref
			ServiceBusConfig bus = new ServiceBusConfig();
			// Stays null when there is no References section, because the "as" cast yields null.
			bus.References = ConfigurationSettings.GetConfig("References") as ReferencesConfiguration;
			ServiceBus.Bus = bus;
			bus.LoadXml(element);

			// Checking SoapReceivers first keeps a second Load from opening the bootstrapper
			// twice.
			if (bus.Bootstrapper != null && bus.Bootstrapper.Epr != null && !SoapReceivers.Contains(bus.Bootstrapper.Epr))
				ServiceBus.OpenService(bus.Bootstrapper);
		}
	}
}
