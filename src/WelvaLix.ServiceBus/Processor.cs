/*
 * Receives SOAP messages as a library SoapService. It resolves a ServiceConfig, opens the
 * configured filters on its pipeline once, lets the base dispatch to SoapMethod handlers, and then
 * finishes any COM+ transaction. Config comes from a constructor, or, for a default-constructed
 * instance, from the first message, taken either from the body or from the bus's service table
 * under the To address. Open registers the instance in SoapReceivers under Config.Epr and Close
 * removes it. With Config.EnableLog set, receipt, outcome and post-processing errors are logged,
 * and the logging Bootstrapper service also logs transport dispatch failures.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.Configuration;
using System.Runtime.Remoting.Contexts;
using System.EnterpriseServices;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Messaging;
using Microsoft.Web.Services2.Addressing;
using WelvaLix.ServiceBus.Configuration;
using WelvaLix.ServiceBus.Util;

namespace WelvaLix.ServiceBus
{
	/// <summary>
	/// Processor processes Soap requests during receiving
	/// </summary>
	public class Processor : SoapService
	{
		#region Member Fields
		private ServiceConfig _config;
		/// <summary>
		/// True once ServiceBus.OpenFilters has run for this instance. ProcessMessage checks it
		/// under lock(this), so the filters are opened at most once per instance.
		/// </summary>
		private bool _isFilters = false;
		#endregion
		
		#region Accessors
		public ServiceConfig Config
		{
			get { return _config; }
			set { _config = value; }
		}

		public bool IsFilters
		{
			get { return _isFilters; }
			set { _isFilters = value; }
		}
		#endregion

		#region Constructors
		public Processor()
		{
			Trace.WriteLine("Processor: Processor has been initialized");
		}

		/// <summary>
		/// Keeps a new ServiceConfig built from the argument instead of the caller's object, and
		/// opens the filters right away.
		/// </summary>
		public Processor( ServiceConfig config) : this()
		{
			_config = new ServiceConfig(config);
			ServiceBus.OpenFilters( Pipeline, Config );
			_isFilters = true;
		}

        public Processor( XmlElement element) : this()
        {
            _config = new ServiceConfig(element);
            ServiceBus.OpenFilters(base.Pipeline, Config);
            _isFilters = true;
        }

		/// <summary>
		/// Does not chain to the default constructor. The running bus's references are preferred,
		/// then the References configuration section, and a ConfigurationException is thrown when
		/// neither is available.
		/// </summary>
		public Processor( string refname) 
		{
            if( WelvaLix.ServiceBus.ServiceBus.Bus != null && WelvaLix.ServiceBus.ServiceBus.References != null)
                _config = new ServiceConfig( WelvaLix.ServiceBus.ServiceBus.References.GetXmlElement("Service", refname));
            else
            {
                ReferencesConfiguration refConfig = ConfigurationSettings.GetConfig("References") as ReferencesConfiguration;

                if( refConfig != null )
                    _config = new ServiceConfig( refConfig.GetXmlElement("Service", refname) );
                else
                    throw new ConfigurationException("Missing References section in the config file");
            }

			ServiceBus.OpenFilters( Pipeline, Config );
			_isFilters = true;
		}

		/// <summary>
		/// Mirrors the condition under which ProcessMessage subscribes OnDispatchFailed to the
		/// static DispatchFailed event.
		/// </summary>
		~Processor()
		{
			if( _config == null )
				return;
			Trace.WriteLine( String.Format("Processor[{0}]: Processor has been shutdown", _config.Name) );
			if( Config.EnableLog && Config.Name == "Bootstrapper")
				SoapTransport.DispatchFailed -= new SoapTransport.DispatchFailedEventHandler(this.OnDispatchFailed);
		}
		#endregion

		#region Public Methods
		public override void ProcessMessage(SoapEnvelope message)
		{
			string outstr = String.Format("Processor: ProcessMessage_Begin @ uri={0}\n", message.Context.Addressing.To.Value.ToString() );
			Trace.WriteLine( Helper.OutputXmlLayout(outstr, message.OuterXml, "\n") );
			
			// A service configuration found in the body takes priority; it is given this message's
			// To address as its endpoint and this runtime type. Otherwise Config is taken from the
			// bus's service table under the To address.
			if( this.Config == null)
			{
				ServiceConfig config = Helper.GetServiceConfig(message.Body);
				if( config != null )
				{
					config.Epr = new EndpointReference( new Uri( message.Context.Addressing.To.Value.ToString() ) );
					config.Type = this.GetType();
					if( Config == null )
						Config = config;
					else
						Config.Copy(config);
				}
				else
				{
					if( WelvaLix.ServiceBus.ServiceBus.Bus != null && WelvaLix.ServiceBus.ServiceBus.Services.Config.Count > 0 )
						Config = WelvaLix.ServiceBus.ServiceBus.Services.Config[ message.Context.Addressing.To.Value ] as ServiceConfig;
				}
			}
			
			// Without a configuration the message cannot be handled, so the call fails here,
			// before the filters are opened or the message is dispatched.
			if( Config == null )
				throw new NullReferenceException( String.Format("The service type={0} is not configured",this.GetType().FullName) );

			// The lock makes check-and-open a single step, so concurrent first messages cannot
			// open the filters twice. EnableLog takes the same lock.
			lock( this )
			{
				if( !_isFilters )
				{
                    Pipeline.IsIntermediary = _config.IntermediaryPipeline;
					ServiceBus.OpenFilters( Pipeline, Config );
                    // Only the service named Bootstrapper, with logging on, hooks the static
                    // transport event, and its handler is OnDispatchFailed.
                    if (Config.EnableLog && Config.Name == "Bootstrapper")
                        SoapTransport.DispatchFailed += new SoapTransport.DispatchFailedEventHandler(this.OnDispatchFailed);
					_isFilters = true;
				}
			}

			if( Config.EnableLog )
			{
				Configuration.KeyValuePair entry = new KeyValuePair("Config.IsFilters", this._isFilters.ToString());
				object obj = message.Context["__rksb__"];

				Config.Log(Messages.Severity.Information, Messages.Category.Service, Config.Name, 1001, "Done", message, 
					new object[]{Config, entry, obj});
			}
			
			// The base SoapService dispatches the message to the matching SoapMethod handler.
			base.ProcessMessage( message );

			// Post Processing if there is no outbound MSG
			if( this.Config != null && 
				this.Config.OutputFilters != null &&
				this.Config.OutputFilters.Count > 0 &&
				message.Context.IsOneWay &&
				message.Context.Addressing.ReplyTo == null )
			{
					// A one-way message without ReplyTo produces no outgoing message to carry the
					// output filters, so they are run here over the request envelope instead.
					PostProcessOutputMessage( message );
			}

			// Inside a transaction, a Commit vote with no fault gives Done - TxCommit. A fault or
			// any other vote gives Done - TxAborted, and outside a transaction the outcome stays
			// Done.
			string outcome = "Done";
			if( ContextUtil.IsInTransaction )
			{
				// Do Transaction Commiting
				if( ContextUtil.MyTransactionVote == TransactionVote.Commit && message.Fault == null )
				{
					outcome = "Done - TxCommit";
					ContextUtil.SetComplete();
				}
				else
				{
					outcome = "Done - TxAborted";
					ContextUtil.SetAbort();
				}
				// Leaves the service domain after voting, in both the commit branch and the abort
				// branch.
				ServiceDomain.Leave();
			}

			if( Config.EnableLog )
			{
				object obj = message.Context["__rksb__"];
				Config.Log(Messages.Severity.Information, Messages.Category.Infrastructure, Config.Name, 1001, outcome, 
					message, new object[]{obj});
			}

			outstr = String.Format("Processor[{0}]: ProcessMessage Done",Config.Name);
			Trace.WriteLine( Helper.OutputXmlLayout(outstr, message.OuterXml, "\n") );
		}

		/// <summary>
		/// Logs the arrival as event 1000, together with the ReplyTo header, before the base
		/// receive runs. Config.Name is read for the trace, so Config must already be set.
		/// </summary>
		protected override void Receive(SoapEnvelope envelope)
		{
			string outstr = String.Format("Processor[{0}]: RECEIVE @ uri={1}", this.Config.Name, envelope.Context.Addressing.To.Value.ToString() );
			Trace.WriteLine( Helper.OutputXmlLayout(outstr, envelope.OuterXml, "\n") );

			if( this.Config.EnableLog)
			{
				object obj = envelope.Context["__rksb__"];
				object replyTo = envelope.Context.Addressing.ReplyTo;
				Config.Log(Messages.Severity.Information, Messages.Category.Receive, Config.Name, 1000, "Processing", 
					envelope, new object[]{obj, replyTo} );
			}

			base.Receive( envelope );
		}

		/// <summary>
		/// A SOAP-callable switch: the first EnableLog element anywhere in the body sets
		/// Config.EnableLog, so &lt;EnableLog&gt;false&lt;/EnableLog&gt; turns logging off.
		/// Convert.ToBoolean accepts true or false in any letter case and throws FormatException
		/// for other text.
		/// </summary>
		[SoapMethod("EnableLog")]
		public virtual void EnableLog( SoapEnvelope envelope )
		{
			if( envelope != null)
			{
				string xpath = String.Format("descendant-or-self::{0}", "EnableLog" );
				XmlElement element = envelope.Body.SelectSingleNode(xpath) as XmlElement;
				if( element != null)
				{
					bool value = System.Convert.ToBoolean(element.InnerText);
					lock( this )
					{
						if( this.Config != null)
							this.Config.EnableLog = value;
					}
				}
			}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Writes addressing headers when this service is not an intermediary, then applies the
		/// pipeline's output filters. Failures are traced and logged as event 1002 but not
		/// rethrown, and a SingleCall transaction is aborted first.
		/// </summary>
		private void PostProcessOutputMessage(SoapEnvelope envelope)
		{
			if( envelope == null )
				throw new ArgumentNullException("envelope");

			try
			{
				if( !Pipeline.IsIntermediary)
				{
					// Set namespace attribute on the root node explicitly
					envelope.Envelope.SetAttribute("xmlns:wsa", "http://schemas.xmlsoap.org/ws/2004/03/addressing");
					// Writes the context's addressing headers into the envelope after the wsa
					// prefix has been declared on the root.
					envelope.Context.Addressing.GetXml(envelope);
				}

				// Counts down from the highest index, so the last filter in the collection
				// processes the envelope first.
				for( int index = Pipeline.OutputFilters.Count-1; index>=0; index-- )
				{
					SoapOutputFilter filter = Pipeline.OutputFilters[index];
					filter.ProcessMessage(envelope);
				}
			}
			catch( Exception ex )
			{
				if( this.Config != null && ContextUtil.IsInTransaction)
				{
					lock( this.Config )
					{
						if( Config.Mode == ConfigMode.SingleCall)
						{
							ContextUtil.SetAbort();
							ServiceDomain.Leave();
						}
					}
				}
				Trace.WriteLine(String.Format("Processor[{0}]: Post-Processing failed, error={1}", Config.Name, ex.Message));

				if (Config.EnableLog)
				{
                    object obj = envelope.Context["__rksb__"];
                    Config.Log(Messages.Severity.Error, Messages.Category.Infrastructure, Config.Name, 1002, ex.Message, 
						envelope, new object[]{obj});
				}
			}
		}

        /// <summary>
        /// Logs a transport dispatch failure as event 1911, adding the transport's options when the
        /// sender is a TCP transport.
        /// </summary>
        private void OnDispatchFailed(object sender, SoapTransport.DispatchFailedEventArgs e )
        {
            if (Config.EnableLog)
			{
                if (sender is SoapTcpTransport)
                {
                    SoapTcpTransport transport = sender as SoapTcpTransport;
                    Config.Log(Messages.Severity.Error, Messages.Category.Transport, Config.Name, 1911, "DispatchFailed", e.Message,
                        new object[] { transport.Options });
                }
                else
				    Config.Log(Messages.Severity.Error, Messages.Category.Transport, Config.Name, 1911, "DispatchFailed", e.Message);
			}
        }
		#endregion

        /// <summary>
        /// Adds this instance to the library's SoapReceivers table under Config.Epr, so messages
        /// for that endpoint reach it; Close removes it. Both throw ArgumentNullException when
        /// Config or its Epr is missing.
        /// </summary>
        public void Open()
        {
            if (Config != null && Config.Epr != null )
            {
                SoapReceivers.Add(Config.Epr, this);
                Trace.WriteLine(String.Format("Processor: Processor '{0}' has been opened, epr={1}", Config.Name ,Config.Epr.Address.Value ));
            }
            else
                throw new ArgumentNullException("Config");
        }

        public void Close()
        {
            if (Config != null && Config.Epr != null)
            {
                Trace.WriteLine(String.Format("Processor: Processor '{0}' closing,  epr={1}", Config.Name, Config.Epr.Address.Value));
                SoapReceivers.Remove(Config.Epr);
            }
            else
                throw new ArgumentNullException("Config");
        }
	}
}
