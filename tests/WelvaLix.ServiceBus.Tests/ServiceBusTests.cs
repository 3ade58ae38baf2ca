/*
 * Drives ServiceBus's static calls on bus "main": Boot, RequestResponse, opening, closing, loading
 * and removing services, clients and EnableLog. Open registers each service's receiver in
 * SoapReceivers and Close removes them, and BusTest unregisters whatever a test leaves open.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;
using WelvaLix.ServiceBus.Configuration;
using WelvaLix.ServiceBus.Messages;
using WelvaLix.ServiceBus.Test;
using Xunit;

namespace WelvaLix.ServiceBus.Tests
{
	// The jobs of the ServiceBus class, on the bus "main" of the program's App.config.
	public class ServiceBusTests : BusTest
	{
		[Fact]
		public void BootSendsTheBootMessageToTheBootstrapperAndClosesIt()
		{
			using (Capture logger = new Capture(Capture.LoggerAddress))
			{
				ServiceBus.Boot("main");

				Assert.Equal("main", ServiceBus.Name);
				Assert.NotNull(logger.WaitForLog("Bootstrapper", "Processing"));
				// The Bootstrapper's receiver is removed once it has handled the boot message.
				Assert.False(SoapReceivers.Contains(ServiceBus.Bootstrapper.Epr));
				Exception e = Assert.Throws<Exception>(() => ServiceBus.Boot("main", "NoSuchMessage"));
				Assert.Equal("Can't send a bootstrap message", e.Message);
				Assert.Throws<ConfigurationException>(() => ServiceBus.Load("nosuchbus"));

				// a boot message with no body asks the Bootstrapper to open all the services: boot a copy of the config without it
				string file = Path.GetTempFileName();
				File.WriteAllText(file, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
					.Replace("<rksb:MessageBody><rksb:OpenServices><rksb:Service>*</rksb:Service></rksb:OpenServices></rksb:MessageBody>", ""));
				AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
				setup.ConfigurationFile = file;
				AppDomain domain = AppDomain.CreateDomain("BareBoot", null, setup);
				try {
					// The lambda captures nothing, which lets it cross into the other domain.
					domain.DoCallBack(() => ServiceBus.Boot("main"));
				}
				finally {
					AppDomain.Unload(domain);
					File.Delete(file);
				}
			}
		}

		[Fact]
		public void RequestResponseReachesEchoServiceAtItsOwnOrAGivenEpr()
		{
			ServiceBus.Open();
			XmlElement test = ServiceBus.References.GetXmlElement("rksb:SendMessage.Test");

			SoapEnvelope own = ServiceBus.RequestResponse(test);
			// The same message sent to ServiceBusManager still comes back with EchoService's echo.
			SoapEnvelope given = ServiceBus.RequestResponse(new SendMessageBase(test), Epr("ServiceBusManager"));

			Assert.Contains("Echo: Hello ServiceBus", own.Body.InnerText);
			Assert.Contains("Echo: Hello ServiceBus", given.Body.InnerText);
		}

		[Fact]
		public void OpenTwiceFailsAndServicesRequestsOpenCloseLoadAndRemove()
		{
			ServiceBus.Open();
			// A Singleton service is registered as an instance, a SingleCall one as its Type.
			Assert.True(SoapReceivers.Receiver(Epr("EchoService")) is EchoService);
			Assert.Equal(typeof(EventSink), SoapReceivers.Receiver(Epr("EventSink")));
			ConfigurationException twice = Assert.Throws<ConfigurationException>(() => ServiceBus.Open());
			Assert.Contains("already registered", twice.Message);

			CloseServicesResponse closed = ServiceBus.CloseServices(new Services(new string[] {"EchoService"}));
			Assert.NotNull(closed["EchoService"]);
			Assert.False(SoapReceivers.Contains(Epr("EchoService")));
			// Closing a service that is already closed gives a null entry.
			Assert.Null(ServiceBus.CloseServices(new Services(new string[] {"EchoService"}))["EchoService"]);
			Assert.Throws<NullReferenceException>(() => ServiceBus.OpenServiceFilters(ServiceBus.Services.Config["EchoService"] as ServiceConfig));

			OpenServicesResponse opened = ServiceBus.OpenServices(new OpenServices(new string[] {"*"}));
			Assert.True(SoapReceivers.Contains(Epr("EchoService")));
			// "*" covers all three loaded services. EventSink, still registered from Open, reports
			// its error in Ext["Exception"] instead of failing the call.
			Assert.Equal(3, opened.Count);
			Assert.Contains("already registered", ((ServiceConfig) opened["EventSink"]).Ext["Exception"]);

			ServiceBus.CloseService(ServiceBus.Services.Config["ServiceBusManager"] as ServiceConfig);
			RemoveServicesResponse removed = ServiceBus.RemoveServices(new Services(new string[] {"ServiceBusManager"}));
			Assert.NotNull(removed["ServiceBusManager"]);
			// Services.Config is also keyed by endpoint address, and the removed service is gone
			// from it.
			Assert.Null(ServiceBus.Services.Config[Epr("ServiceBusManager").Address.Value]);
			Assert.Empty(ServiceBus.RemoveServices(new Services(new string[] {"*"})));

			LoadServicesResponse loaded = ServiceBus.LoadServices(new Services(new string[] {"WinFormSink"}));
			// The loaded config is the same object that Services.Config holds under its address.
			Assert.Same(loaded["WinFormSink"], ServiceBus.Services.Config[Epr("WinFormSink").Address.Value]);
			ServiceBus.Close();
			Assert.False(SoapReceivers.Contains(Epr("EchoService")));
		}

		[Fact]
		public void OpenAndCloseGoPastAnOffServiceAndASingleCallServiceWithoutEndpoint()
		{
			// An Off service with an endpoint and a SingleCall one with none: Open and Close get
			// past both, and the Off service is never registered.
			ServiceBus.LoadServices(new Services(new object[] {
				new ServiceConfig(Xml("<rksb:Service " + Namespaces + " name='Idle' mode='Off'><wsa:EndpointReference><wsa:Address>soap.tcp://localhost:8888/Idle</wsa:Address></wsa:EndpointReference></rksb:Service>")),
				new ServiceConfig(Xml("<rksb:Service " + Namespaces + " name='Anywhere' mode='SingleCall'/>"))}));

			ServiceBus.Open();
			Assert.True(SoapReceivers.Contains(Epr("EchoService")));
			Assert.False(SoapReceivers.Contains(Epr("Idle")));
			ServiceBus.Close();
			Assert.False(SoapReceivers.Contains(Epr("EchoService")));
			Assert.False(SoapReceivers.Contains(Epr("EventSink")));
		}

		[Fact]
		public void EchoClientAndAnOutputWithItsConfigLogWhatTheySend()
		{
			ServiceBus.Open();
			ClientConfig config = ServiceBus.Clients.Config["EchoClient"] as ClientConfig;
			using (Capture logger = new Capture(Capture.LoggerAddress))
			{
				EchoClient client = ServiceBus.OpenClient(config) as EchoClient;
				Assert.Contains("Echo: hi", client.Echo("hi"));

				// An Output built from the client's config sends the request and logs the response
				// under the client's name.
				Output output = new Output(config);
				SoapEnvelope request = new SoapEnvelope();
				request.SetBodyObject("there");
				Assert.Contains("Echo: there", output.SendRequestResponse("Echo", request).Body.InnerText);
				XmlElement response = logger.WaitForLog("EchoClient", "Response");
				Assert.Contains("Echo: there", response.InnerText);
			}
			config.Mode = ConfigMode.Off;
			// With Mode Off, OpenClient gives back the config itself.
			Assert.Same(config, ServiceBus.OpenClient(config));
		}

		[Fact]
		public void EnableLogTurnsTheLogOffForServicesClientsAndAReceiver()
		{
			ServiceBus.Open();
			// EnableLog(false) changes the loaded configs, but the running Singleton EchoService
			// keeps a config of its own with logging still on.
			ServiceBus.EnableLog(false);
			Assert.False(((ServiceConfig) ServiceBus.Services.Config["EventSink"]).EnableLog);
			Assert.False(((ClientConfig) ServiceBus.Clients.Config["EchoClient"]).EnableLog);

			Processor echo = SoapReceivers.Receiver(Epr("EchoService")) as Processor;
			Assert.True(echo.Config.EnableLog);
			SendMessageBase message = new SendMessageBase();
			message.Epr = Epr("EchoService");
			message.Action = new Microsoft.Web.Services2.Addressing.Action("EnableLog");
			message.MessageBody = new MessageBody();
			message.MessageBody.Add(Xml("<EnableLog>false</EnableLog>"));
			// The EnableLog action turns that config's logging off from inside the service; the
			// request is one way, so the change is polled for.
			ServiceBus.Request(message, null);
			Assert.True(Wait.Until(() => !echo.Config.EnableLog));
		}
	}
}
