/*
 * Extends the library SoapClient so every outgoing send is traced. When a ClientConfig with
 * logging enabled is attached, each send is also recorded through Config.Log before the base
 * client transmits it. Only the ClientConfig constructor sets Config; with the other constructors
 * it stays null until assigned through the property, and no log calls are made. Request-response
 * sends log the reply as well, once it returns.
 */
using System;
using System.Diagnostics;
using System.Web;
using System.Web.UI;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;

using WelvaLix.ServiceBus.Util;
using WelvaLix.ServiceBus.Messages;
	
namespace WelvaLix.ServiceBus
{
	/// <summary>
	/// Output implements Output Path of Soap Endpoint
	/// </summary>
	public class Output : SoapClient
	{
		#region Member Fields
		private ClientConfig _config;
		#endregion

		#region Accessors
		public ClientConfig Config
		{
			get { return _config; }
			set { _config = value; }
		}
		#endregion

		#region Constructors
		public Output()
		{
			Trace.WriteLine("Output: Output has been initialized");
		}

		/// <summary>
		/// config.Epr is evaluated for the base constructor before the body runs, so a null config
		/// throws before _config is assigned.
		/// </summary>
		public Output( ClientConfig config) : base( config.Epr )
		{
			_config = config;
			Trace.WriteLine("Output: Output has been initialized by config");
		}

		public Output(EndpointReference destination) : base(destination)
		{
		}

		public Output(Uri address, Uri via) : base(new EndpointReference(address, via))
		{			
		}

		public Output(Uri address) : base(address)
		{
		}
		#endregion

        #region Public Methods
        public override void Send(SoapEnvelope envelope)
        {
			Trace.WriteLine( Helper.OutputXmlLayout("Output: Send envelope\n", envelope.OuterXml, "\n") );

            // Event id 1000 marks an outgoing message. The log arguments are the config and
            // whatever the envelope context holds under "__rksb__".
            if (Config != null && Config.EnableLog)
            {
                object obj = envelope.Context["__rksb__"];
                Config.Log(Severity.Information, Category.Output, Config.Name, 1000, "Send", envelope, new object[] { Config, obj });
            }

			base.Send(envelope);
		}

        public virtual void SendOneWay(string methodname, SoapEnvelope envelope)
		{
			Trace.WriteLine( Helper.OutputXmlLayout("Output: SendOneWay envelope\n", envelope.OuterXml, "\n"));

            if (Config != null && Config.EnableLog)
            {
                object obj = envelope.Context["__rksb__"];

                Config.Log(Severity.Information, Category.Output, Config.Name, 1000, "SendOneWay",
                    envelope, new object[] { Config, obj });
            }

			base.SendOneWay(methodname, envelope);
		}

        public virtual void SendOneWay(string methodname, Object obj)
        {
            Trace.WriteLine("Output: SendOneWay object");

            if (Config != null && Config.EnableLog)
            {
                // A plain object send has no envelope, so null takes its place and the object
                // itself goes into the log arguments.
                Config.Log(Severity.Information, Category.Output, Config.Name, 1000, "SendOneWay Object",
                    null, new object[] { Config, obj });
            }

            base.SendOneWay(methodname, obj);
        }

        public virtual SoapEnvelope SendRequestResponse( string method, SoapEnvelope envelope )
        {
			Trace.WriteLine( Helper.OutputXmlLayout("Output: Request envelope\n", envelope.OuterXml, "\n") );
            
            if (Config != null && Config.EnableLog)
            {
                object obj = envelope.Context["__rksb__"];
                Config.Log(Severity.Information, Category.Output, Config.Name, 1000, "SendRequestResponse", envelope, new object[] { Config, obj });
            }

            // Logging brackets this call: id 1000 before the request is sent and id 1001 after the
            // base call returns the response.
            SoapEnvelope response = base.SendRequestResponse( method, envelope ); 
            
            if (Config != null && Config.EnableLog)
			{
                Config.Log(Severity.Information, Category.Output, Config.Name, 1001, "Response", envelope, new object[] { response });
            }

			Trace.WriteLine( Helper.OutputXmlLayout("Output: Response envelope", response.OuterXml, "\n" ) );
			
            return response;
        }
        #endregion
    }
}
