/*
 * Checks messages built from rksb XML elements on bus "main". A ref attribute names an entry of
 * ServiceBus.References, keyed as prefix:Type.Name, and that entry's values fill in what the
 * element leaves out; GetXml writes a message that reads back the same. Also covers
 * ServiceConfig.Log sending a LogMessage to the Logger, lookups that miss, and Helper's XML
 * functions.
 */
using System;
using System.Reflection;
using System.Xml;
using Microsoft.Web.Services2;
using WelvaLix.ServiceBus.Configuration;
using WelvaLix.ServiceBus.Messages;
using WelvaLix.ServiceBus.Util;
using Xunit;

namespace WelvaLix.ServiceBus.Tests
{
	// Messages to and from XML, references, and the Helper.
	public class MessagesTests : BusTest
	{
		[Fact]
		public void MessagesResolveRefThroughReferencesAndRoundTripThroughXml()
		{
			// ref='Test' reads the entry "rksb:SendMessage.Test". As the loop's asserts show, name
			// and enable come from the element, while Action, Epr, ReqRsp and the body come from
			// the entry.
			SendMessage message = new SendMessage(Xml("<rksb:SendMessage " + Namespaces + " ref='Test' name='Mine' enable='false'/>"));
			SendMessage copy = new SendMessage(message.GetXml(new XmlDocument()));
			EventTo logger = new EventTo(Xml("<rksb:EventTo " + Namespaces + " ref='Logger'/>"));
			NextTo next = new NextTo(Xml("<rksb:NextTo " + Namespaces + " name='N'><wsa:Action>Go</wsa:Action></rksb:NextTo>"));

			foreach (SendMessage m in new SendMessage[] {message, copy}) {
				Assert.Equal("Mine", m.Name);
				Assert.Equal("Test", m.RefName);
				Assert.False(m.Enable);
				Assert.True(m.ReqRsp);
				Assert.Equal("Echo", m.Action.Value);
				Assert.Equal("soap.tcp://localhost:8888/EchoService", m.Epr.Address.Value.ToString());
				Assert.Equal("Hello ServiceBus", m.MessageBody[0]);
			}
			Assert.Equal("soap.tcp://localhost:8888/WinFormSink", logger.Epr.Address.Value.ToString());
			Assert.Equal("Go", new NextTo(next.GetXml(new XmlDocument())).Action.Value);
			// An element of another type throws ArgumentException.
			Assert.Throws<ArgumentException>(() => new EventTo(Xml("<rksb:NextTo " + Namespaces + "/>")));

			ServiceBus.References["rksb:LogMessage.Alarm"] = Xml("<rksb:LogMessage " + Namespaces + " name='Alarm' severity='Error' text='Alarm'/>");
			LogMessage alarm = new LogMessage(Xml("<rksb:LogMessage " + Namespaces + " ref='Alarm' location='There'/>"));
			// The entry is removed at once, yet the asserts below still pass, so the values were
			// copied when the message was built.
			ServiceBus.References.Remove("rksb:LogMessage.Alarm");
			Assert.Equal(Severity.Error, alarm.Severity);
			Assert.Equal("Alarm", alarm.Text);
			Assert.Equal("There", alarm.Location);

			SoapEnvelope envelope = ServiceBus.CreateSoapEnvelope(message);
			Assert.Equal("Echo", envelope.Context.Addressing.Action.Value);
			// The body text becomes the envelope body as it is, and the Action goes into the
			// addressing header.
			Assert.Equal("Hello ServiceBus", envelope.Body.InnerXml);
		}

		[Fact]
		public void LogSendsALogMessageToTheLoggerReference()
		{
			ServiceConfig config = ServiceBus.Services.Config["EchoService"] as ServiceConfig;
			SoapEnvelope envelope = new SoapEnvelope();
			envelope.Context.Addressing.MessageID = new Microsoft.Web.Services2.Addressing.OpenAttributeUriElement(new Uri("uuid:42"));
			using (Capture logger = new Capture(Capture.LoggerAddress))
			{
				// Severity, category, location, event id, the envelope's MessageID as keyId and
				// the service's address become attributes; each extra argument becomes a child
				// Arg_0, Arg_1 and so on.
				config.Log(Severity.Warning, Category.Snapshot, "Here", 42, "Look", envelope, new KeyValuePair("k", "v"));

				XmlElement log = logger.WaitForLog("EchoService", "Look");
				Assert.Equal("Warning", log.GetAttribute("severity"));
				Assert.Equal("Snapshot", log.GetAttribute("category"));
				Assert.Equal("Here", log.GetAttribute("location"));
				Assert.Equal("42", log.GetAttribute("eventId"));
				Assert.Equal("uuid:42", log.GetAttribute("keyId"));
				Assert.Equal("soap.tcp://localhost:8888/EchoService", log.GetAttribute("addr"));
				Assert.Equal("v", ((XmlElement) log.SelectSingleNode("*[local-name()='Arg_0']/*")).GetAttribute("value"));

				XmlElement again = new LogMessage(log).GetXml(new XmlDocument());
				// Namespace declarations are compared with the empty string; every other attribute
				// must come back unchanged.
				foreach (XmlAttribute attribute in log.Attributes)
					Assert.Equal(attribute.Prefix == "xmlns" ? "" : attribute.Value, again.GetAttribute(attribute.Name));
			}
		}

		[Fact]
		public void AReferenceKeyThatIsNotThereGivesNothing()
		{
			Assert.Null(ServiceBus.References.GetXmlElement("rksb:SendMessage.Nothing"));
			Assert.Throws<ArgumentNullException>(() => new EventTo("Nothing"));
			Assert.Throws<ArgumentNullException>(() => new Processor("NoSuchRef"));
			// The test host swallows a finalizer's exception (legacyUnhandledExceptionPolicy), a program dies of it.
			typeof(Processor).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Processor(), null);
			int count = ServiceBus.References.Count;
			// A null element removes nothing.
			ServiceBus.References.RemoveXmlElement(null);
			Assert.Equal(count, ServiceBus.References.Count);
		}

		[Fact]
		public void HelperSelectsRemovesConvertsAndFindsTheServiceConfig()
		{
			XmlElement body = Xml("<Body><rksb:MessageBody " + Namespaces + "><rksb:LogMessage text='t'/></rksb:MessageBody>"
				+ "<rksb:ServiceConfig " + Namespaces + "><rksb:Service ref='EchoService' name='Copy'/></rksb:ServiceConfig></Body>");

			// The LogMessage is found inside MessageBody, below the top level of the body.
			Assert.Equal("t", Helper.SelectXmlElement(body, "LogMessage").GetAttribute("text"));
			Assert.Equal("t", Helper.RemoveXmlElement(body, "LogMessage").GetAttribute("text"));
			Assert.Null(Helper.SelectXmlElement(body, "LogMessage"));
			Assert.NotNull(Helper.RemoveXmlElement(body, "MessageBody"));
			Assert.Null(Helper.SelectXmlElement(body, "MessageBody"));

			// The body's ServiceConfig with ref EchoService gives a config named Copy carrying
			// EchoService's one output filter, while the registered EchoService config keeps its
			// own name.
			ServiceConfig config = Helper.GetServiceConfig(body);
			Assert.Equal("Copy", config.Name);
			Assert.Single(config.OutputFilters);
			Assert.Equal("EchoService", ((ServiceConfig) ServiceBus.Services.Config["EchoService"]).Name);

			// Carriage returns are dropped so the check passes with either newline; the layout
			// indents by four spaces after the declaration.
			Assert.EndsWith("?>\n<a>\n    <b />\n</a>", Helper.OutputXmlLayout("<a><b/></a>").Replace("\r", ""));
			Assert.Equal("<x>text</x>", Helper.ConvertObjectToXml("text", "x").OuterXml);
			// A non-string value is serialized, giving a child element named after its XML type,
			// here int.
			XmlElement converted = Helper.ConvertObjectToXml(5, "x");
			Assert.Equal("int", converted.FirstChild.LocalName);
			Assert.Equal("5", converted.InnerText);
			Assert.Equal("<x><rksb:KeyValuePair key=\"k\" value=\"v\" xmlns:rksb=\"http://www.welvalix.net/schemas/sb/2004/08/servicebus\" /></x>",
				Helper.ConvertObjectToXml(new KeyValuePair("k", "v"), "x").OuterXml);
		}
	}
}
