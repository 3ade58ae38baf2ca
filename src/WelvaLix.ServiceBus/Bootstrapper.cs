/*
 * Handles the "BootstrapMessage" SOAP action as a Processor-based receiver by returning the
 * request body's content wrapped in a BootstrapMessageResponse element. ProcessMessage traces each
 * incoming envelope and then hands it to the Processor base, which dispatches to BootstrapMessage.
 * When no configuration was supplied at construction, ProcessMessage first borrows the bus-wide
 * bootstrapper configuration, provided a bus has been loaded.
 */
using System.Xml;
using System.Diagnostics;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Xml;
using Microsoft.Web.Services2.Messaging;
using WST=System.Web.Services.Protocols;
using WelvaLix.ServiceBus.Util;
using WelvaLix.ServiceBus.Messages;

namespace WelvaLix.ServiceBus
{
	[SoapService("http://www.welvalix.net/schemas/sb/2004/08/servicebus")]
	public class Bootstrapper : Processor
	{
		public Bootstrapper() 
		{
			Trace.WriteLine("Bootstrapper: Bootstrapper has been started");
		}

		public Bootstrapper(ServiceConfig config) : base(config) 
		{
			Trace.WriteLine("Bootstrapper: Bootstrapper has been started based on the config");
		}

		~Bootstrapper() 
		{
			Trace.WriteLine("Bootstrapper: Bootstrapper has been shutdown");
		}

		public override void ProcessMessage(SoapEnvelope message) 
		{
			string strLayout = string.Format("Bootstrapper: PROCESSMESSAGE @ uri={0}\n", message.Context.Addressing.To.Value.ToString());
			Trace.WriteLine(Helper.OutputXmlLayout(strLayout, message.OuterXml, "\n"));
			// Without a config the base processor has nothing to work from, so a receiver created
			// without one adopts ServiceBus.Bootstrapper; the check on ServiceBus.Bus avoids
			// touching the static bus before Load has run.
			if (Config == null && ServiceBus.Bus != null) 
				Config = ServiceBus.Bootstrapper;
			base.ProcessMessage(message);
		}

		[SoapMethod("BootstrapMessage")]
		public SoapEnvelope BootstrapMessage(SoapEnvelope envelope)
		{
			SoapEnvelope response = new SoapEnvelope();
			// The response body element contains the response content.
			XmlElement responseelement = response.CreateBody().OwnerDocument.CreateElement("BootstrapMessageResponse");
			// The request body's children are copied as markup, so the response echoes exactly
			// what was sent, e.g. a body holding <A/> produces
			// <BootstrapMessageResponse><A/></BootstrapMessageResponse>.
			responseelement.InnerXml = envelope.Body.InnerXml;
			response.Body.AppendChild(responseelement);
			Trace.WriteLine(Helper.OutputXmlLayout("Bootstrapper.BootstrapMessage done", response.OuterXml, "\n"));
			return response;
		} // END BootstrapMessage
	}
}
