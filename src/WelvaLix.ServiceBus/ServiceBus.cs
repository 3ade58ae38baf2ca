/*
 * Exposes the loaded service bus as static members backed by one ServiceBusConfig field, so Load
 * or the Bus setter must run before any other member is used. It opens and closes services by
 * registering receivers with the WSE SoapReceivers table according to each ServiceConfig's mode.
 * It sends messages through Output, answers management requests that load, open, close or remove
 * services, attaches filter pipelines, and creates clients. Boot ties these together: it loads a
 * configuration and sends the bootstrapper's boot message.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using System.Diagnostics;

using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;
using Microsoft.Web.Services2.Xml;

using WelvaLix.ServiceBus.Util;
using WelvaLix.ServiceBus.Configuration;
using WelvaLix.ServiceBus.Messages;

namespace WelvaLix.ServiceBus 
{
	public sealed class ServiceBus
	{
		/// <summary>
		/// The only state held by this class, shared process-wide; it is null until Load or the Bus
		/// setter fills it.
		/// </summary>
		private static ServiceBusConfig _bus;

		private ServiceBus() 
		{
		}

		public static ServiceBusConfig Bus { get {return _bus;} set {_bus=value;} }

		/// <summary>
		/// Services and Clients are stored in the bus keyed by their Type; the getter returns null
		/// when the entry is missing or has another type.
		/// </summary>
		public static ServicesConfiguration   Services      { get { return _bus[typeof(ServicesConfiguration)] as ServicesConfiguration;} set { _bus[typeof(ServicesConfiguration)]=value;} }
		public static ClientsConfiguration    Clients       { get { return _bus[typeof(ClientsConfiguration)]  as ClientsConfiguration ;} set { _bus[typeof(ClientsConfiguration )]=value;} }
		/// <summary>
		/// These properties dereference _bus directly and throw NullReferenceException when no bus
		/// is loaded.
		/// </summary>
		public static ServiceBusManagerConfig Manager       { get { return _bus.Manager;}}
		public static BootstrapperConfig      Bootstrapper  { get { return _bus.Bootstrapper;}}
		public static ReferencesConfiguration References    { get { return _bus.References;} set { _bus.References=value;}}
		public static string                  Name          { get { return _bus.Name;}}

        public static void Load()       { ServiceBusConfigurationHandler.Load("main"); }
		public static void Load(string name)       { ServiceBusConfigurationHandler.Load(name); }

		/// <summary>
		/// Open and Close do nothing when no services section is configured.
		/// </summary>
		public static void Open() 
		{
			if (Services != null) 
				OpenServices(Services.Config);
		}

		public static void Close() 
		{
			if (Services != null) 
				CloseServices(Services.Config);
		}

		public static void Boot()				{ Boot("main", "BootMessage"); }
		public static void Boot(string name)	{ Boot(name, "BootMessage"); }
		/// <summary>
		/// Each missing prerequisite throws a plain Exception: no bootstrapper, a disabled or
		/// missing message set, or no message or action under the given name. A boot message
		/// without a body gets an OpenServices request naming "*". The response is discarded.
		/// </summary>
		public static void Boot(string name, string bootmessage)
		{
			Load(name);
			if(Bootstrapper!=null)
			{
				if(Bootstrapper.Messages!=null && Bootstrapper.Messages.Enable)
				{
					SendMessageBase m = Bootstrapper.Messages.GetObject(bootmessage) as SendMessageBase;
					if(m!=null && m.Action!=null)
					{
						if(m.MessageBody==null)
						{
							m.MessageBody = new MessageBody();
							m.MessageBody.Add(new OpenServices(new string[] {"*"}).GetXml(new XmlDocument()));
						}
						RequestResponse(m, null);
						// The bootstrapper's receiver is unregistered once the boot exchange is
						// done, which frees its EPR.
						CloseService(Bootstrapper);
					}
					else
						throw new Exception("Can't send a bootstrap message");
				}
				else
					throw new Exception("The Bootstrapper Message doesn't exist or the message is disabled");
			}
			else
				throw new Exception("The Bootstrapper is not configured on the ServiceBus");
		}

		public static void Reboot() 
		{
			throw new NotImplementedException("Not implemented in this version.");
		}

		public static SoapEnvelope RequestResponse(XmlElement element) 
		{
			return RequestResponse(element, null);
		}
		public static SoapEnvelope RequestResponse(XmlElement element, EndpointReference epr) 
		{
			SendMessageBase pMessage = new SendMessageBase(element);
			return RequestResponse(pMessage, epr);
		}
		/// <summary>
		/// An explicit epr overrides the message's own Epr. Action must be set, because its value
		/// selects the operation for SendRequestResponse.
		/// </summary>
		public static SoapEnvelope RequestResponse(SendMessageBase message, EndpointReference epr)
		{
			Output output = new Output(epr == null ? message.Epr : epr);
			SoapEnvelope requestEnvelope = new SoapEnvelope();
			if (message.MessageBody != null)
				requestEnvelope.SetBodyObject(message.MessageBody);
			SoapEnvelope responseEnvelope = output.SendRequestResponse(message.Action.Value, requestEnvelope);
			return responseEnvelope;
		} 

		public static SoapEnvelope Request(XmlElement element)
		{
			return Request(element, null);
		}
		public static SoapEnvelope Request(XmlElement element, EndpointReference epr)
		{
			SendMessageBase message = new SendMessageBase(element);
			return Request(message, epr);
		}
		public static SoapEnvelope Request(SendMessageBase message, EndpointReference epr)
		{
			Output output = new Output(epr == null ? message.Epr : epr);
			SoapEnvelope requestEnvelope = new SoapEnvelope();
			if (message.MessageBody != null)
				requestEnvelope.SetBodyObject(message.MessageBody);
			// ReqRsp chooses a blocking request/response. Otherwise the envelope is sent one-way
			// with Action and RelatesTo copied into the addressing headers, and null is returned.
			if (message.ReqRsp) {
				SoapEnvelope responseEnvelope = output.SendRequestResponse(message.Action.Value, requestEnvelope);
				return responseEnvelope;
			} 
			else {
				requestEnvelope.Context.Addressing.RelatesTo = message.RelatesTo;
				requestEnvelope.Context.Addressing.Action    = message.Action;
				output.Send(requestEnvelope);
				return null;
			}
		}
		public static void Request(SendMessages messages) 
		{
			foreach (object o in messages) 
				ServiceBus.Request(o as SendMessage, null);
		}

		/// <summary>
		/// Unlike the send methods, each body item is converted separately by Helper into the
		/// envelope body, and the addressing headers are filled without sending anything.
		/// </summary>
		public static SoapEnvelope CreateSoapEnvelope(SendMessageBase message)
		{
			SoapEnvelope envelope = new SoapEnvelope();
			if (message.MessageBody != null) {
				for (int i=0; i<message.MessageBody.Count; i++) 
					Helper.ConvertObjectToXml(message.MessageBody[i], envelope.Body);
			}
			envelope.Context.Addressing.Action = message.Action;
			envelope.Context.Addressing.RelatesTo = message.RelatesTo;
			return envelope;
		}

		/// <summary>
		/// A config without an EPR is accepted only in SingleCall mode, where nothing is
		/// registered. A registered EPR is refused. Singleton registers one shared instance,
		/// SingleCall registers the type, On and Off register nothing, and any other mode throws.
		/// </summary>
		public static void OpenService(ServiceConfig config)
		{
			if (config != null) {
				if (config.Epr == null) {
					if (config.Mode != ConfigMode.SingleCall) 
						throw new ConfigurationException("Missing an EndpointReference");
				}
				else {
					if (Microsoft.Web.Services2.Messaging.SoapReceivers.Contains(config.Epr)) 
						throw new ConfigurationException(string.Format("EPR {0} already registered", config.Epr.Address.Value.ToString()));
					if (config.Type == null) 
						config.Type = typeof(Processor);
					// For example, Singleton with no Type becomes Processor; IsSubclassOf is false
					// for Processor itself, so the parameterless constructor runs. Real subclasses
					// instead receive the config through their constructor.
					if (config.Mode == ConfigMode.Singleton) {
						SoapReceiver receiver = null;
						if (config.Type.IsSubclassOf(typeof(Processor))) {
							receiver = Activator.CreateInstance(config.Type, new object[] {config}) as SoapReceiver;
						}
						else {
							receiver = Activator.CreateInstance(config.Type) as SoapReceiver;
						}

						receiver.Pipeline.IsIntermediary = config.IntermediaryPipeline;
						Microsoft.Web.Services2.Messaging.SoapReceivers.Add(config.Epr, receiver);
					}
					else if (config.Mode == ConfigMode.SingleCall) {
						Microsoft.Web.Services2.Messaging.SoapReceivers.Add(config.Epr, config.Type);
					}
					else if (config.Mode == ConfigMode.On || config.Mode == ConfigMode.Off) {
					}
					else 
						throw new ConfigurationException("Can't activate a service - wrong mode/type");
				}
			}
			else 
				throw new ConfigurationException("Missing a service configuration");
		}

		/// <summary>
		/// Entries keyed by a Uri are skipped, so only the remaining keys are opened. The first
		/// failing service throws and stops the loop, leaving earlier services registered.
		/// </summary>
		internal static void OpenServices(Hashtable services)
		{
			if (services != null) {
				IDictionaryEnumerator dict = services.GetEnumerator();
				ServiceConfig config = null;
				while (dict.MoveNext()) {
					if (dict.Key is Uri) {
						continue;
					}
					config = services[dict.Key] as ServiceConfig;
					OpenService(config);
				}
			}
		}

		/// <summary>
		/// A failure does not abort the batch: its message is added to the config's Ext as an
		/// "Exception" element, and the finally block still lists the service in the response.
		/// </summary>
		public static OpenServicesResponse OpenServices(Services request)
		{
			if (request == null) 
				throw new ArgumentNullException("request");

			OpenServicesResponse response       = new OpenServicesResponse();
			GetServicesResponse  servicesToOpen = ServiceBus.Services.GetServices(request);
			string[]             serviceNames   = new string[servicesToOpen.Count];
			servicesToOpen.Keys.CopyTo(serviceNames, 0);

			ServiceConfig config;
			foreach (string key in serviceNames) {
				if (servicesToOpen[key] != null && servicesToOpen[key] is ServiceConfig) {
					config = servicesToOpen[key] as ServiceConfig;
					try {

						OpenService(config); 

					}
					catch (Exception e) {
						config.Ext.Add(Helper.ConvertObjectToXml(e.Message, "Exception"));
					}
					finally {
						response.Add(key, servicesToOpen[key]);
					}
				}
			}

			return response;
		}

		/// <summary>
		/// Strings are resolved as references to "Service" elements, ServiceConfig items are used
		/// as given, and other items are ignored. Add runs under a lock on the services table. A
		/// failing Add is traced, and that item is left out of the response.
		/// </summary>
		public static LoadServicesResponse LoadServices(Services request)
		{
			if (request == null) 
				throw new ArgumentNullException("request");

			LoadServicesResponse response = new LoadServicesResponse();
			ServiceConfig        config;
			foreach (object o in request) {
				config = null;

				if (o is string) {
					string strRef = Convert.ToString(o);
					XmlElement element = References.GetXmlElement("Service", strRef);
					if (element != null) {
						config = new ServiceConfig(element);
					}
				}
				else if (o is ServiceConfig) {
					config = o as ServiceConfig;
				}

				if (config != null) {
					try {
						lock (Services.Config) {
							ServiceBus.Services.Add(config);
							response.Add(config.Name, config);
						}
					}
					catch (Exception e) {
						Trace.WriteLine(e);
					}
				}
			}
			return response;
		}
		
		public static RemoveServicesResponse RemoveServices(Services request)
		{
			if (request == null) 
				throw new ArgumentNullException("request");

			RemoveServicesResponse response = new RemoveServicesResponse();
			ServiceConfig        config;

			// A lone "*" clears the whole table, but only while no receiver of any kind is
			// registered. Otherwise it only traces a message and returns an empty response.
			if (request.Count == 1 && request[0].ToString() == "*") {
				if(Microsoft.Web.Services2.Messaging.SoapReceivers.Count==0)
				{
					GetServicesResponse  servicesToRemove = ServiceBus.Services.GetAll();
					ServiceBus.Services.Config.Clear();
					string[]             serviceNames   = new string[servicesToRemove.Count];
					servicesToRemove.Keys.CopyTo(serviceNames, 0);
					foreach (string key in serviceNames) {
						response.Add(key, servicesToRemove[key]);
					}
				}
				else
					Trace.WriteLine("The RemoveServices can't be applied when some Receiver is registered. Please Close all services.");
			}
			else {
				foreach (object o in request) {
					config = null;

					if (o is string) {
						string strRef = Convert.ToString(o);
						// A string is looked up directly as a key of the services table, not
						// through References as in LoadServices.
						config = ServiceBus.Services.Config[strRef] as ServiceConfig;
					}
					else if (o is ServiceConfig) {
						config = o as ServiceConfig;
					}
					if (config != null) {
						try	{
							ServiceBus.Services.Remove(config);
							response.Add(config.Name, config);
						}
						catch (Exception e) {
							Trace.WriteLine(e);
						}
					}
				}
			}

			return response;
		}
		internal static void CloseServices(Hashtable services)
		{
			if (services != null) {
				IDictionaryEnumerator dict = services.GetEnumerator();
				ServiceConfig config = null;
				while (dict.MoveNext()) {
					if (dict.Key is Uri) {
						continue;
					}
					config = services[dict.Key] as ServiceConfig;
					CloseService(config);
				}
			}
		}

		/// <summary>
		/// Mirrors OpenService: Singleton and SingleCall entries are unregistered by EPR, On and
		/// Off need no action, and only SingleCall may lack an EPR.
		/// </summary>
		public static void CloseService(ServiceConfig config) 
		{
			if (config != null) {
				if (config.Epr != null) {
					if (config.Mode == ConfigMode.Singleton || config.Mode == ConfigMode.SingleCall) 
						Microsoft.Web.Services2.Messaging.SoapReceivers.Remove(config.Epr);
					else if (config.Mode == ConfigMode.On || config.Mode == ConfigMode.Off) {
					}
					else
						throw new ConfigurationException("Can't activate a service - wrong mode/type");
				}
				else if (config.Mode != ConfigMode.SingleCall)
					throw new ConfigurationException("Missing an EndpointReference");				
			} 
			else
				throw new ConfigurationException("Missing a service configuration");
		}

		/// <summary>
		/// Every requested key appears in the response, but the value is null when the EPR was not
		/// registered or closing threw. For example, with A open and B never opened, the response
		/// is {A: configA, B: null}.
		/// </summary>
		public static CloseServicesResponse CloseServices(Services request) 
		{
			if (request == null) 
				throw new ArgumentNullException("request");

			CloseServicesResponse response = new CloseServicesResponse();
			GetServicesResponse   servicesToClose;

			servicesToClose = ServiceBus.Services.GetServices(request);

			string[] serviceNames = new string[servicesToClose.Count];
			servicesToClose.Keys.CopyTo(serviceNames, 0);

			ServiceConfig config;
			foreach (string key in serviceNames) {
				if (servicesToClose[key] != null && servicesToClose[key] is ServiceConfig) {
					config = servicesToClose[key] as ServiceConfig;
				    try	{
				        if (Microsoft.Web.Services2.Messaging.SoapReceivers.Contains(config.Epr))
						    CloseService(config);
						else 
							servicesToClose[key] = null;
			    	}
				    catch (Exception) {
						servicesToClose[key] = null;
				    }
					finally {
						response.Add(key, servicesToClose[key]);
					}
				}
			}
			return response;
		}

		/// <summary>
		/// Filters can be attached only to an open service; an EPR with no registered receiver
		/// throws NullReferenceException.
		/// </summary>
		public static void OpenServiceFilters(ConfigBase config)
		{
			if (config == null) 
				throw new ArgumentNullException("config");
			SoapReceiver receiver = Microsoft.Web.Services2.Messaging.SoapReceivers.Receiver(config.Epr) as SoapReceiver;
			if (receiver == null) 
				throw new NullReferenceException(string.Format("The receiver for {0} doesn't exist or opened.", config.Epr.Address.Value.ToString()));

			OpenFilters(receiver.Pipeline, config);
		}

		/// <summary>
		/// Input filters are added in configured order, output filters in reverse, so outputs
		/// [A,B,C] become C,B,A. Each filter is constructed with (config, filterConfig). Filters
		/// added before a failure stay in the pipeline, and the failure is rethrown as a
		/// ConfigurationException.
		/// </summary>
		public static void OpenFilters(Pipeline pipeline, ConfigBase config) 
		{
			if (config != null) {
				try {
					// Add all the input filters to the pipeline
					if (config.InputFilters != null) {
						foreach (FilterConfig fc in config.InputFilters) {
							SoapInputFilter inputFilter = Activator.CreateInstance(fc.Type, new object[] {config, fc}) as SoapInputFilter;
							pipeline.InputFilters.Add(inputFilter);
						}
					}
					if (config.OutputFilters != null) {
						for (int i=config.OutputFilters.Count-1; i >= 0; i--) {
							FilterConfig fc = config.OutputFilters[i] as FilterConfig;
							SoapOutputFilter outputFilter = Activator.CreateInstance(fc.Type, new object[] {config, fc}) as SoapOutputFilter;
							pipeline.OutputFilters.Add(outputFilter);
						}
					}
				}
				catch (Exception e) {
					string message = string.Format("ServiceBus: OpenFilters failed for config '{0}', type={1}", config.Name, config.Type.Name);
					throw new ConfigurationException(message, e);
				}
			}
		}

		/// <summary>
		/// Service entries with Uri keys are skipped as in OpenServices, while every client entry
		/// is visited.
		/// </summary>
		public static void EnableLog(bool bEnable) 
		{
			IDictionaryEnumerator dict = ServiceBus.Services.Config.GetEnumerator();
			while (dict.MoveNext()) {
				if (dict.Key is Uri) {
					continue;
				}
				ServiceConfig config = ServiceBus.Services.Config[dict.Key] as ServiceConfig;
				if (config != null) 
					config.EnableLog = bEnable;
			}

			dict = ServiceBus.Clients.Config.GetEnumerator();

			while (dict.MoveNext()) {
				ClientConfig config = ServiceBus.Clients.Config[dict.Key] as ClientConfig;
				if (config != null) 
					config.EnableLog = bEnable;
			}
		}

		/// <summary>
		/// A null config is returned as null. Type defaults to Output, and only Output instances
		/// are accepted. Mode Off returns the config itself instead of a client, so callers must
		/// check the returned type. Any failure is wrapped in a ConfigurationException.
		/// </summary>
		public static object OpenClient(ClientConfig config) 
		{
			if (config != null && config.Type == null) 
				config.Type = typeof(Output);
			if (config != null && config.Type != null) {
				try {
					if (config.Mode != ConfigMode.Off) {
						object client = Activator.CreateInstance(config.Type);
						if (client is Output) {
							Output output = client as Output;
							output.Config = config;
						}
						else 
							throw new ConfigurationException(string.Format("This type '{0}' of the client is not expected", client.GetType().FullName));
						
						if (client is SoapSender) 
							((SoapSender)client).Destination = config.Epr;

						OpenFilters(((SoapSender)client).Pipeline, config);
						return client;
					}
					else 
						return config;
				}
				catch (Exception e) {
					string message = string.Format("ServiceBus: OpenClient failed for config '{0}', type={1}", config.Name, config.Type.Name);
					throw new ConfigurationException(message, e);
				}
			}
			else 
				return config;
		}
	}
}
