/*
 * Test client that sends a string as an Echo request and returns the string body of the reply.
 */
using System;
using System.Runtime.Remoting.Contexts;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;
using WelvaLix.ServiceBus.Configuration;
using WelvaLix.ServiceBus.Messages;
using WelvaLix.ServiceBus.Util;

namespace WelvaLix.ServiceBus.Test
{
	public class EchoClient : Output
	{ 
		#region Constructors
		public EchoClient() : base()
		{
		}

		public EchoClient(EndpointReference destination) : base(destination)
		{
		}

		public EchoClient(Uri address, Uri via) : base(new EndpointReference(address, via))
		{			
		}

		public EchoClient(Uri address) : base(address)
		{
		}
		#endregion
		
		[SoapMethod("Echo")]
		public string Echo( string text )
		{
			// The string argument binds to SoapClient's object overload rather than Output's
			// envelope overload, so Output's tracing and logging are bypassed.
			SoapEnvelope response = SendRequestResponse("Echo", text);
			return (string)response.GetBodyObject(typeof(string));
		}
	}
}
