/*
 * TxService is a SingleCall Processor whose Work method enlists a volatile resource in the ambient
 * transaction and votes it down with ContextUtil.SetAbort when the body says "abort". The resource
 * records Commit, Rollback or InDoubt in the static Outcomes list. The tests send messages over
 * the bus to EventSink, EchoService and TxService and read the LogMessages that a Capture at the
 * Logger address receives. They also drive the transaction and SendMessage filters directly on
 * hand-made configs.
 */
using System;
using System.Collections.Generic;
using System.EnterpriseServices;
using System.Transactions;
using System.Xml;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Messaging;
using WelvaLix.ServiceBus.Configuration;
using WelvaLix.ServiceBus.Filters;
using WelvaLix.ServiceBus.Messages;
using Xunit;

namespace WelvaLix.ServiceBus.Tests
{
	// A SingleCall service whose work enlists in the transaction; "abort" in the body votes it down.
	public class TxService : Processor
	{
		/// <summary>
		/// Static because each call may be served by a new instance; locked whenever it is read or
		/// changed.
		/// </summary>
		public static readonly List<string> Outcomes = new List<string>();

		[SoapMethod("Work")]
		public SoapEnvelope Work(SoapEnvelope envelope)
		{
			// Transaction.Current is null when there is no transaction, so this needs the
			// BeginTransaction input filter in the service's config.
			Transaction.Current.EnlistVolatile(new Enlistment(), EnlistmentOptions.None);
			if (envelope.Body.InnerText.Contains("abort"))
				ContextUtil.SetAbort();
			return new SoapEnvelope();
		}

		private class Enlistment : IEnlistmentNotification
		{
			/// <summary>
			/// Voting prepared lets the commit go ahead; each outcome calls Done to end the
			/// enlistment.
			/// </summary>
			public void Prepare(PreparingEnlistment preparingEnlistment) { preparingEnlistment.Prepared(); }
			public void Commit(System.Transactions.Enlistment enlistment) { Done("Commit", enlistment); }
			public void Rollback(System.Transactions.Enlistment enlistment) { Done("Rollback", enlistment); }
			public void InDoubt(System.Transactions.Enlistment enlistment) { Done("InDoubt", enlistment); }

			private static void Done(string outcome, System.Transactions.Enlistment enlistment)
			{
				lock (Outcomes)
					Outcomes.Add(outcome);
				enlistment.Done();
			}
		}
	}

	// Processor services, their filters and transactions.
	public class ProcessorTests : BusTest
	{
		/// <summary>
		/// reqRsp chooses between a request-response and a one-way send.
		/// </summary>
		private static SendMessageBase Message(string service, string action, object body, bool reqRsp)
		{
			SendMessageBase message = new SendMessageBase();
			message.Epr = Epr(service);
			message.Action = new Microsoft.Web.Services2.Addressing.Action(action);
			message.MessageBody = new MessageBody();
			message.MessageBody.Add(body);
			message.ReqRsp = reqRsp;
			return message;
		}

		[Fact]
		public void OneWayNotifyReachesTheSingleCallEventSinkInATransaction()
		{
			ServiceBus.Open();
			using (Capture logger = new Capture(Capture.LoggerAddress))
			{
				// A one-way request returns null; EventSink's logs show it ran in a new
				// transaction that committed.
				Assert.Null(ServiceBus.Request(ServiceBus.References.GetXmlElement("rksb:SendMessage.Notify")));

				Assert.NotNull(logger.WaitForLog("EventSink", "TxBegin - RequiresNew"));
				Assert.NotNull(logger.WaitForLog("EventSink", "Done - TxCommit"));
			}
		}

		[Fact]
		public void SingleCallTakesItsConfigFromTheMessageBodyInlineOrByRef()
		{
			ServiceBus.Open();
			using (Capture logger = new Capture(Capture.LoggerAddress))
			{
				ServiceBus.Request(Message("EventSink", "Notify", Xml("<rksb:ServiceConfig " + Namespaces + "><rksb:Service name='Inline' enableLog='true'/></rksb:ServiceConfig>"), false), null);
				// By ref, the config keeps EventSink's transaction filters and so logs "Done -
				// TxCommit"; the inline one declares no filters and logs just "Done".
				ServiceBus.Request(Message("EventSink", "Notify", Xml("<rksb:ServiceConfig " + Namespaces + "><rksb:Service ref='EventSink' name='ByRef'/></rksb:ServiceConfig>"), false), null);

				Assert.NotNull(logger.WaitForLog("Inline", "Done"));
				Assert.NotNull(logger.WaitForLog("ByRef", "Done - TxCommit"));
			}
		}

		[Fact]
		public void TransactionFiltersCommitAfterOneWayAndAbortOnTheVote()
		{
			ServiceConfig config = new ServiceConfig(Xml("<rksb:Service " + Namespaces + " name='TxService' type='WelvaLix.ServiceBus.Tests.TxService, WelvaLix.ServiceBus.Tests' mode='SingleCall'>"
				+ "<wsa:EndpointReference><wsa:Address>soap.tcp://localhost:8888/TxService</wsa:Address></wsa:EndpointReference>"
				+ "<rksb:InputFilters><rksb:Filter name='Begin' type='WelvaLix.ServiceBus.Filters.BeginTransactionInputFilter, WelvaLix.ServiceBus'/></rksb:InputFilters>"
				+ "<rksb:OutputFilters><rksb:Filter name='End' type='WelvaLix.ServiceBus.Filters.EndTransactionOutputFilter, WelvaLix.ServiceBus'/></rksb:OutputFilters>"
				+ "</rksb:Service>"));
			ServiceBus.LoadServices(new Services(new object[] {config}));
			ServiceBus.OpenServices(new Services(new string[] {"TxService"}));
			// Outcomes is static and may hold outcomes from earlier runs, so it is emptied after
			// the service opens.
			lock (TxService.Outcomes)
				TxService.Outcomes.Clear();

			ServiceBus.Request(Message("TxService", "Work", "commit", false), null);
			// Waiting for the commit keeps the order Commit, then Rollback.
			Assert.True(Wait.Until(() => TxService.Outcomes.Count == 1));
			// This is request-response, so the Rollback is already recorded when Request returns,
			// as the next assert needs.
			ServiceBus.Request(Message("TxService", "Work", "abort", true), null);

			Assert.Equal(new string[] {"Commit", "Rollback"}, TxService.Outcomes.ToArray());

			// the input filters that begin and end a transaction log the vote of the transaction that ended
			ServiceConfig parent = new ServiceConfig(Xml("<rksb:Service " + Namespaces + " name='TxLog' mode='SingleCall' enableLog='true'/>"));
			FilterConfig filter = new FilterConfig(Xml("<rksb:Filter " + Namespaces + " name='Tx' type='WelvaLix.ServiceBus.Filters.EndTransactionInputFilter, WelvaLix.ServiceBus'/>"));
			using (Capture logger = new Capture(Capture.LoggerAddress))
			{
				SoapEnvelope envelope = new SoapEnvelope();
				// Both input filters run on the test thread against one envelope. The End filter
				// must leave no transaction behind and log the ended transaction's vote as Arg_1.
				new BeginTransactionInputFilter(parent, filter).ProcessMessage(envelope);
				new EndTransactionInputFilter(parent, filter).ProcessMessage(envelope);

				Assert.False(ContextUtil.IsInTransaction);
				Assert.Equal("Commit", logger.WaitForLog("TxLog", "TxEnd").SelectSingleNode("*[local-name()='Arg_1']").InnerText);
			}
		}

		[Fact]
		public void EchoServiceOutputFilterSendsItsDefaultMessageToEventSink()
		{
			ServiceBus.Open();
			using (Capture logger = new Capture(Capture.LoggerAddress))
			{
				// EchoService's output filter sends its default message to EventSink, whose
				// committed transaction shows that it arrived.
				ServiceBus.RequestResponse(ServiceBus.References.GetXmlElement("rksb:SendMessage.Test"));

				Assert.NotNull(logger.WaitForLog("EchoService", "Done"));
				Assert.NotNull(logger.WaitForLog("EventSink", "Done - TxCommit"));
			}
		}

		[Fact]
		public void SendMessageFiltersSendTheHeaderMessageOrTheDefaultUnlessDisabledOrFaulted()
		{
			ServiceConfig parent = new ServiceConfig(Xml("<rksb:Service " + Namespaces + " name='Parent' enableLog='true'><rksb:Messages>"
				+ "<rksb:SendMessage name='Forward'><wsa:EndpointReference><wsa:Address>soap.tcp://localhost:8888/Capture</wsa:Address></wsa:EndpointReference><wsa:Action>Default</wsa:Action></rksb:SendMessage>"
				+ "<rksb:SendMessage name='Other'><wsa:EndpointReference><wsa:Address>soap.tcp://localhost:8888/Capture</wsa:Address></wsa:EndpointReference><wsa:Action>ByRef</wsa:Action></rksb:SendMessage>"
				+ "</rksb:Messages></rksb:Service>"));
			// The filter's name, Forward, picks the parent's SendMessage of that name as its
			// default.
			FilterConfig filter = new FilterConfig(Xml("<rksb:Filter " + Namespaces + " name='Forward' type='WelvaLix.ServiceBus.Filters.SendMessageInputFilter, WelvaLix.ServiceBus'/>"));
			SendMessageInputFilter input = new SendMessageInputFilter(parent, filter);
			SendMessageOutputFilter output = new SendMessageOutputFilter(parent, filter);
			using (Capture capture = new Capture("soap.tcp://localhost:8888/Capture"))
			using (Capture logger = new Capture(Capture.LoggerAddress))
			{
				SoapEnvelope byRef = new SoapEnvelope();
				// A header SendMessage with the filter's name and ref='Other' sends the Other
				// message in place of the default and is taken out of the header.
				byRef.Header.AppendChild(byRef.ImportNode(Xml("<rksb:SendMessage " + Namespaces + " name='Forward' ref='Other'/>"), true));
				input.ProcessMessage(byRef);
				Assert.NotNull(capture.WaitFor(e => e.Context.Addressing.Action.Value == "ByRef"));
				// Only a short 300 ms wait, since all that is checked is that the default was not
				// sent.
				Assert.Null(capture.WaitFor(e => e.Context.Addressing.Action.Value == "Default", 300));
				Assert.Null(byRef.Header.FirstChild);

				output.ProcessMessage(new SoapEnvelope());
				Assert.NotNull(capture.WaitFor(e => e.Context.Addressing.Action.Value == "Default"));

				SoapEnvelope disabled = new SoapEnvelope();
				// A context entry under the filter's name set to false stops the send, which is
				// logged as Disable.
				disabled.Context["Forward"] = false;
				output.ProcessMessage(disabled);
				Assert.NotNull(logger.WaitForLog("Parent", "Disable"));

				SoapEnvelope fault = new SoapEnvelope();
				// An envelope with a soap Fault in its body is logged as SoapFault.
				fault.Body.AppendChild(fault.CreateElement("soap", "Fault", SoapEnvelope.Namespace));
				input.ProcessMessage(fault);
				Assert.NotNull(logger.WaitForLog("Parent", "SoapFault"));
			}
		}
	}
}
