/*
 * Provides Web Services Enhancements SOAP filters that a service bus pipeline runs on each
 * envelope: two filters post a SendMessage through ServiceBus.Request, and four filters open and
 * close a COM+ transaction context through ServiceDomain. Every filter holds a FilterConfig and
 * its owning ConfigBase, and builds a "Parent.Name.Config.Name" label for tracing and logging. The
 * send filters take the message either from a SendMessage header element naming the filter or from
 * the parent's message table keyed by the filter name. The begin filters enter a service domain in
 * SingleCall mode and preset a commit vote, which the end filters read to choose between
 * SetComplete and SetAbort before leaving the domain. The send and begin filters skip their work
 * when the envelope carries a SOAP fault, while the end filters still close the domain by aborting
 * it; in the send and begin filters, failures are traced, logged and rethrown.
 */
using System;
using System.Xml;
using System.EnterpriseServices;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;

using WelvaLix.ServiceBus;
using WelvaLix.ServiceBus.Configuration;
using WelvaLix.ServiceBus.Messages;
using WelvaLix.ServiceBus.Util;


namespace WelvaLix.ServiceBus.Filters
{
	using ServiceConfig = System.EnterpriseServices.ServiceConfig;

	#region Class SendMessageInputFilter
	/// <summary>
	/// Input-side filter that forwards a SendMessage for each incoming envelope, unless the
	/// envelope is faulted or the filter is switched off through the envelope context.
	/// </summary>
	public class SendMessageInputFilter : SoapInputFilter
	{
		/// <summary>
		/// Filter settings; Config.Name is both the per-envelope enable key and the default message
		/// name, and Config.Ext supplies optional string options.
		/// </summary>
		private FilterConfig _config;
		/// <summary>
		/// Owning configuration, supplying the message table, mode, logging switch and Log.
		/// </summary>
		private ConfigBase _parent;
		public FilterConfig Config
		{
			get{return _config;}
			set{_config = value;}
		}
		public ConfigBase Parent
		{
			get{return _parent;}
			set{_parent = value;}
		}
		
		/// <summary>
		/// Stays empty when the parameterless constructor is used, because only the two-argument
		/// constructor composes it.
		/// </summary>
		private string _fullname = string.Empty;
		public string	FullName
		{
			get{return _fullname;}
		}
		
		public SendMessageInputFilter() { }
		
		/// <summary>
		/// Needs non-null parent and config, since both names are read here; for parent "Orders"
		/// and config "Notify", FullName becomes "Orders.Notify".
		/// </summary>
		public SendMessageInputFilter(ConfigBase parent, FilterConfig config)
		{
			_config = config;
			_parent = parent;
			_fullname = string.Format("{0}.{1}", Parent.Name, Config.Name);
		}

		/// <summary>
		/// Config must be set before this runs, because both trace lines read Config.Type.
		/// </summary>
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			if (envelope == null) throw new ArgumentNullException("No envelope!");
			System.Diagnostics.Trace.WriteLine(
				string.Format("SendMessageInputFilter_Begin: INPUT FILTER '{0}', {1}",
				FullName, Config.Type.FullName));
                        
			// The per-envelope switch lives in the context under the filter's own name; only a
			// boxed bool is honoured, so a missing entry or a string such as "false" leaves the
			// filter enabled.
			object enableobj = envelope.Context[Config.Name];
			bool enable = enableobj != null && enableobj is bool ? Convert.ToBoolean(enableobj) : true;
			
			// When the filter is disabled, the logged reason is "Disable" even if a fault is also
			// present; only an enabled, faulted envelope logs "SoapFault". Nothing is logged
			// without a parent or with logging off.
			if(envelope.Fault == null && enable != false)
				SendMessageTo(envelope);
			else if (Parent != null && Parent.EnableLog)
			{
				// The context value under "__rksb__" is passed through to Log unchanged.
				object rksb = envelope.Context["__rksb__"];
				string reason = enable ? "SoapFault" : "Disable";
				Parent.Log(Severity.Warning, Category.InputFilter, FullName
					, 1103, reason, envelope, rksb);
			}
			
			System.Diagnostics.Trace.WriteLine(
				string.Format("SendMessageInputFilter_Done: INPUT FILTER '{0}', {1}",
				FullName, Config.Type.FullName));
		}
		
		/// <summary>
		/// Sends at most one message: the header-named message first, then, only if none was
		/// resolved from the header, the parent's default message registered under the filter name.
		/// </summary>
		private void SendMessageTo(SoapEnvelope envelope)
		{
			try
			{
				SendMessage message = null;
				SendMessage defMsg = null;
			
				if (envelope.Header != null)
				{
					// Only a SendMessage header element whose name attribute equals this filter's
					// Config.Name is handled; an element addressed to another filter is not
					// removed here.
					XmlElement xmlMessage = Helper.SelectXmlElement(envelope.Header, "SendMessage");
					if (xmlMessage != null && xmlMessage.GetAttribute("name") == Config.Name)
					{
						// defined inline
						if(xmlMessage.HasChildNodes)
							message = new SendMessage(xmlMessage);
						else // search for ref
							message = Parent.Messages[xmlMessage.GetAttribute("ref")];
						// A message that is found but disabled is neither sent nor removed from
						// the header, and because message is then non-null, the default-message
						// fallback below is skipped as well.
						if(message != null && message.Enable)
						{
							// Ext[addenvelope], default false
							string addenvelope = Config.Ext["addenvelope"];
							// Only the text "true", in any letter case, turns this on; the
							// envelope is deep-cloned so that appending it to the body does not
							// move nodes out of the envelope being processed.
							if(addenvelope != null && addenvelope.ToLower() == "true")
								message.MessageBody.Add(envelope.Envelope.Clone());
							// Copies the incoming WS-Addressing RelatesTo onto the outgoing
							// message.
							message.RelatesTo = envelope.Context.Addressing.RelatesTo;

							// The header element is removed only after Request returns, so if
							// sending throws, the element stays and the catch block runs.
							ServiceBus.Request(message, null);
							string remove = Config.Ext["remove"]; // default remove = true
							// Removal is the default; it is skipped only when "remove" is set to
							// something other than "true" in any case, such as "false" or "no".
							if(remove == null || remove !=null && remove.ToLower()=="true")
								envelope.Header.RemoveChild(xmlMessage);
						}
					}
				}
				// Reached when the header is missing, when it holds no element for this filter, or
				// when the ref found no message; the default is looked up by Config.Name.
				if(message == null && Parent != null && Parent.Messages != null)
				{
					// try to find a default message, that "Name" is the same as FilterConfig.Name
					defMsg = Parent.Messages[Config.Name];
					if(defMsg!= null && defMsg.Enable)
					{
						// Ext[addenvelope], default false
						string addenvelope = Config.Ext["addenvelope"];
						if(addenvelope != null && addenvelope.ToLower() == "true")
							defMsg.MessageBody.Add(envelope.Envelope.Clone());
						defMsg.RelatesTo = envelope.Context.Addressing.RelatesTo;
						ServiceBus.Request(defMsg, null);
					}
				}
				if(Parent != null && Parent.EnableLog)
				{
					// "Done" is logged whenever either message object was resolved, including one
					// that was disabled and therefore not sent.
					string eventstr = message == null && defMsg == null ? "Bypass" : "Done";
					object rksb = envelope.Context["__rksb__"];
					Parent.Log(Severity.Information, Category.InputFilter, FullName
						, 1101, eventstr, envelope, rksb);
				}
			}
			catch(Exception error)
			{
				// Inside a COM+ transaction, the failure votes the transaction to abort before the
				// exception goes back to the pipeline.
				if(ContextUtil.IsInTransaction)
					ContextUtil.SetAbort();
				if(Parent != null && Parent.EnableLog)
				{
					object rksb = envelope.Context["__rksb__"];
					Parent.Log(Severity.Error, Category.InputFilter, FullName
						, 1102, error.Message, envelope, rksb);
				}
				string message = string.Format("SendMessageInputFilter[{0}] Error: {1}", FullName, error.Message);
				System.Diagnostics.Trace.WriteLine(Helper.OutputXmlLayout(message, envelope.OuterXml, "\n"));
				// Rethrows the original exception with its stack trace intact.
				throw;
			}
		}
	}
	#endregion

	#region Class SendMessageOutputFilter
	/// <summary>
	/// Output-side counterpart of SendMessageInputFilter with the same resolution, sending and
	/// removal rules; it logs under the output filter category and traces the envelope XML on entry
	/// instead of tracing an end line.
	/// </summary>
	public class SendMessageOutputFilter : SoapOutputFilter
	{
		private FilterConfig _config;
		private ConfigBase _parent;
		public FilterConfig Config
		{
			get{return _config;}
			set{_config = value;}
		}
		public ConfigBase Parent
		{
			get{return _parent;}
			set{_parent = value;}
		}
		
		private string _fullname = string.Empty;
		public string	FullName
		{
			get{return _fullname;}
		}
		
		public SendMessageOutputFilter(){}
		
		public SendMessageOutputFilter(ConfigBase parent, FilterConfig config)
		{
			_config = config;
			_parent = parent;
			_fullname = string.Format("{0}.{1}", Parent.Name, Config.Name);
		}
                
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			if (envelope == null) throw new ArgumentNullException("No envelope!");
			string message = string.Format("SendMessageOutputFilter: OUTPUT FILTER Begin '{0}', {1}",
				FullName, Config.Type.FullName);
			System.Diagnostics.Trace.WriteLine(Helper.OutputXmlLayout(message, envelope.OuterXml, "\n"));
			
			// Same context switch as the input filter: only a stored bool false disables it.
			object enableobj = envelope.Context[Config.Name];
			bool enable = enableobj != null && enableobj is bool ? Convert.ToBoolean(enableobj) : true;
			if(envelope.Fault == null && enable != false)
				SendMessageTo(envelope);
			else if (Parent != null && Parent.EnableLog)
			{
				object rksb = envelope.Context["__rksb__"];
				string reason = enable ? "SoapFault" : "Disable";
				Parent.Log(Severity.Warning, Category.OutputFilter, FullName
					, 1303, reason, envelope, rksb);
			}
		}
		
		private void SendMessageTo(SoapEnvelope envelope)
		{
			try
			{
				SendMessage message = null;
				SendMessage defMsg = null;
				
				if (envelope.Header != null)
				{
					XmlElement xmlMessage = Helper.SelectXmlElement(envelope.Header, "SendMessage");
					if (xmlMessage != null && xmlMessage.GetAttribute("name") == Config.Name)
					{
						// defined inline
						if(xmlMessage.HasChildNodes)
							message = new SendMessage(xmlMessage);
						else // search for ref
							message = Parent.Messages[xmlMessage.GetAttribute("ref")];
							
						if(message != null && message.Enable)
						{
							// Ext[addenvelope], default false
							string addenvelope = Config.Ext["addenvelope"];
							if(addenvelope != null && addenvelope.ToLower() == "true")
								message.MessageBody.Add(envelope.Envelope.Clone());
							message.RelatesTo = envelope.Context.Addressing.RelatesTo;
								
							ServiceBus.Request(message, null);
							string remove = Config.Ext["remove"]; // default remove = true
							if(remove == null || remove !=null && remove.ToLower()=="true")
								envelope.Header.RemoveChild(xmlMessage);
						}
					}
				}
				if(message == null && Parent != null && Parent.Messages != null)
				{
					// try to find a default message, that "Name" is the same as FilterConfig.Name
					defMsg = Parent.Messages[Config.Name];
					if(defMsg != null && defMsg.Enable)
					{
						// Ext[addenvelope], default false
						string addenvelope = Config.Ext["addenvelope"];
						if(addenvelope != null && addenvelope.ToLower() == "true")
							defMsg.MessageBody.Add(envelope.Envelope.Clone());
						defMsg.RelatesTo = envelope.Context.Addressing.RelatesTo;
						ServiceBus.Request(defMsg, null);
					}
				}
				if(Parent != null && Parent.EnableLog)
				{
					// Same Done/Bypass rule as the input filter: a resolved but disabled message
					// still counts as Done.
					string eventstr = message == null && defMsg == null ? "Bypass" : "Done";
					object rksb = envelope.Context["__rksb__"];
					Parent.Log(Severity.Information, Category.OutputFilter, FullName
						, 1301, eventstr, envelope, rksb);
				}
			}
			catch(Exception error)
			{
				if(ContextUtil.IsInTransaction)
					ContextUtil.SetAbort();
				if(Parent != null && Parent.EnableLog)
				{
					object rksb = envelope.Context["__rksb__"];
					Parent.Log(Severity.Error, Category.OutputFilter, FullName
						, 1302, error.Message, envelope, rksb);
				}
				string message = string.Format("SendMessageOutputFilter[{0}] Error: {1}", FullName, error.Message);
				System.Diagnostics.Trace.WriteLine(Helper.OutputXmlLayout(message, envelope.OuterXml, "\n"));
				throw;
			}
		}
	}
	#endregion

	#region Class BeginTransactionInputFilter
	/// <summary>
	/// Enters a new COM+ service domain, configured from Config.Ext, before an unfaulted request is
	/// handled, so that later work on this thread runs under the transaction setting it describes.
	/// </summary>
	public class BeginTransactionInputFilter : SoapInputFilter
	{
		private FilterConfig _config;
		private ConfigBase _parent;
		public FilterConfig Config
		{
			get{return _config;}
			set{_config = value;}
		}
		public ConfigBase Parent
		{
			get{return _parent;}
			set{_parent = value;}
		}
		
		private string _fullname = string.Empty;
		public string	FullName
		{
			get{return _fullname;}
		}
		
		public BeginTransactionInputFilter(){}
		
		public BeginTransactionInputFilter(ConfigBase parent, FilterConfig config)
		{
			_config = config;
			_parent = parent;
			_fullname = string.Format("{0}.{1}", Parent.Name, Config.Name);
		}

		public override void ProcessMessage(SoapEnvelope envelope)
		{
			if (envelope == null) throw new ArgumentNullException("No envelope!");
			System.Diagnostics.Trace.WriteLine(
				string.Format("BeginTransaction: INPUT FILTER '{0}', {1}",
				FullName, Config.Type.FullName));
                
			object rksb = envelope.Context["__rksb__"];
			if(envelope.Fault == null)
			{
				try
				{
					string eventstr = "Bypass";
					ServiceConfig config = null;
					// Only SingleCall mode opens a context; in other modes, or without Config,
					// nothing is entered and "Bypass" is logged.
					if (Parent != null && Parent.Mode == ConfigMode.SingleCall && Config != null)
					{
						// TxOption is parsed case-insensitively, so "required" works; a missing
						// entry means RequiresNew, and an unknown name makes Enum.Parse throw,
						// which is logged and rethrown below.
						string txoption = Config.Ext["TxOption"]==null ? "RequiresNew" : Config.Ext["TxOption"];
						TransactionOption txopt = (TransactionOption)Enum.Parse(typeof(TransactionOption), txoption, true);
						switch(txopt)
						{
							// Disabled and NotSupported enter no domain, so the event text stays
							// "Bypass".
							case TransactionOption.Disabled:
							case TransactionOption.NotSupported:
								break;
							default:
								config = new ServiceConfig();
								config.Transaction = txopt;
								config.TransactionDescription = Config.Ext["TxDesc"]==null ? "" : Config.Ext["TxDesc"];
								// TxTimeout is in seconds and defaults to 60; a non-numeric value
								// throws FormatException.
								config.TransactionTimeout = Config.Ext["TxTimeout"]==null ? 60 : Convert.ToInt32(Config.Ext["TxTimeout"]);
								
								config.TrackingAppName = Config.Ext["TxTrackingAppName"]==null ? "" : Config.Ext["TxTrackingAppName"];
								// Tracking is off unless TxTrackingEnable parses as true;
								// Convert.ToBoolean accepts only "true" or "false" text and throws
								// on anything else.
								config.TrackingEnabled = Config.Ext["TxTrackingEnable"]!=null && Convert.ToBoolean(Config.Ext["TxTrackingEnable"]);
								
								// Enter pushes the new context onto this thread; it must be
								// balanced by ServiceDomain.Leave on the same thread, which the
								// end filters perform.
								ServiceDomain.Enter(config);
								// Presets a commit vote; the end filters commit only while this
								// vote is still Commit and there is no fault, so code in between
								// can veto by voting Abort.
								ContextUtil.MyTransactionVote = TransactionVote.Commit;
								eventstr = string.Format("TxBegin - {0}", config.Transaction);
								break;
						}
					}
					if(Parent.EnableLog)
						Parent.Log(Severity.Information, Category.InputFilter, FullName
							, 1100, eventstr, envelope, rksb);
				}
				catch(Exception error)
				{
					System.Diagnostics.Trace.WriteLine(
						string.Format("BeginTransaction: INPUT FILTER '{0}', {1} failed during the transaction service, error={2}",
						FullName, Config.Type.FullName, error.Message));
					if(Parent != null && Parent.EnableLog)
						Parent.Log(Severity.Error, Category.InputFilter, FullName
							, 1102, error.Message, envelope, rksb);
					// Rethrown after logging, so the pipeline sees the failure to set up the
					// domain.
					throw;
				}
			}
			else if (Parent != null && Parent.EnableLog)
				Parent.Log(Severity.Warning, Category.InputFilter, FullName
					, 1103, "SoapFault", envelope, rksb);

		}
	}
	#endregion

	#region Class EndTransactionInputFilter
	/// <summary>
	/// Closes the service domain opened by a begin filter: it commits or aborts according to the
	/// vote and fault, then leaves the domain.
	/// </summary>
	public class EndTransactionInputFilter : SoapInputFilter
	{
		private FilterConfig _config;
		private ConfigBase _parent;
		public FilterConfig Config
		{
			get{return _config;}
			set{_config = value;}
		}
		public ConfigBase Parent
		{
			get{return _parent;}
			set{_parent = value;}
		}
					
		private string _fullname = string.Empty;
		public string	FullName
		{
			get{return _fullname;}
		}
		
		public EndTransactionInputFilter(){}
		
		public EndTransactionInputFilter(ConfigBase parent, FilterConfig config)
		{
			_config = config;
			_parent = parent;
			_fullname = string.Format("{0}.{1}", Parent.Name, Config.Name);
		}
                
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			if (envelope == null) throw new ArgumentNullException("No envelope!");
			System.Diagnostics.Trace.WriteLine(
				string.Format("EndTransaction: OUTPUT FILTER '{0}', {1}",
				FullName, Config.Type.FullName));
				
			object rksb = envelope.Context["__rksb__"];
			// Leave is reached only in SingleCall mode while the current context reports a
			// transaction; otherwise only a Bypass or SoapFault entry is logged.
			if (Parent != null && Parent.Mode == ConfigMode.SingleCall && ContextUtil.IsInTransaction)
			{
				// SetComplete and SetAbort also set the done bit, so the transaction finishes with
				// this decision when the context is left.
				if(ContextUtil.MyTransactionVote == TransactionVote.Commit && envelope.Fault == null)
					ContextUtil.SetComplete();
				else
					ContextUtil.SetAbort();
				// The vote is captured before Leave, because after Leave ContextUtil reports on
				// the outer context rather than the one being closed.
				TransactionVote vote = ContextUtil.MyTransactionVote;
				ServiceDomain.Leave();
				if(Parent.EnableLog)
				{
					// With a fault, the vote was already set to abort above, so "SoapFault" is
					// logged instead of "TxEnd".
					string eventstr = envelope.Fault == null ? "TxEnd" : "SoapFault";
					Parent.Log(Severity.Information, Category.InputFilter, FullName
						, 1101, eventstr, envelope, rksb, vote);
				}
			}
			else if(Parent.EnableLog)
				if(envelope.Fault == null)
					Parent.Log(Severity.Information, Category.InputFilter, FullName
						, 1101, "Bypass", envelope, rksb);
				else
					Parent.Log(Severity.Warning, Category.InputFilter, FullName
						, 1103, "SoapFault", envelope, rksb);
		}
	}
	#endregion

	#region Class BeginTransactionOutputFilter
	/// <summary>
	/// Output-side copy of BeginTransactionInputFilter with the same Ext settings and defaults,
	/// logging under the output filter category.
	/// </summary>
	public class BeginTransactionOutputFilter : SoapOutputFilter
	{
		private FilterConfig _config;
		private ConfigBase _parent;
		public FilterConfig Config
		{
			get{return _config;}
			set{_config = value;}
		}
		public ConfigBase Parent
		{
			get{return _parent;}
			set{_parent = value;}
		}
		
		private string _fullname = string.Empty;
		public string	FullName
		{
			get{return _fullname;}
		}
		
		public BeginTransactionOutputFilter(){}
		
		public BeginTransactionOutputFilter(ConfigBase parent, FilterConfig config)
		{
			_config = config;
			_parent = parent;
			_fullname = string.Format("{0}.{1}", Parent.Name, Config.Name);
		}
                
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			if (envelope == null) throw new ArgumentNullException("No envelope!");
			System.Diagnostics.Trace.WriteLine(
				string.Format("BeginTransaction: INPUT FILTER '{0}', {1}",
				FullName, Config.Type.FullName));
                
			object rksb = envelope.Context["__rksb__"];
			if(envelope.Fault == null)
			{
				try
				{
					string eventstr = "Bypass";
					ServiceConfig config = null;
					// Same SingleCall-only condition and TxOption rules as the input begin filter.
					if (Parent != null && Parent.Mode == ConfigMode.SingleCall && Config != null)
					{
						string txoption = Config.Ext["TxOption"]==null ? "RequiresNew" : Config.Ext["TxOption"];
						TransactionOption txopt = (TransactionOption)Enum.Parse(typeof(TransactionOption), txoption, true);
						switch(txopt)
						{
							case TransactionOption.Disabled:
							case TransactionOption.NotSupported:
								break;
							default:
								config = new ServiceConfig();
								config.Transaction = txopt;
								config.TransactionDescription = Config.Ext["TxDesc"]==null ? "" : Config.Ext["TxDesc"];
								config.TransactionTimeout = Config.Ext["TxTimeout"]==null ? 60 : Convert.ToInt32(Config.Ext["TxTimeout"]);
								
								config.TrackingAppName = Config.Ext["TxTrackingAppName"]==null ? "" : Config.Ext["TxTrackingAppName"];
								config.TrackingEnabled = Config.Ext["TxTrackingEnable"]!=null && Convert.ToBoolean(Config.Ext["TxTrackingEnable"]);
								
								ServiceDomain.Enter(config);
								ContextUtil.MyTransactionVote = TransactionVote.Commit;
								eventstr = string.Format("TxBegin - {0}", config.Transaction);
								break;
						}
					}
					if(Parent.EnableLog)
						Parent.Log(Severity.Information, Category.OutputFilter, FullName
							, 1300, eventstr, envelope, rksb);
				}
				catch(Exception error)
				{
					System.Diagnostics.Trace.WriteLine(
						string.Format("BeginTransaction: OUTPUT FILTER '{0}', {1} failed during the transaction service, error={2}",
						FullName, Config.Type.FullName, error.Message));
					if(Parent != null && Parent.EnableLog)
						Parent.Log(Severity.Error, Category.OutputFilter, FullName
							, 1302, error.Message, envelope, rksb);
					throw;
				}
			}
			else if (Parent != null && Parent.EnableLog)
				Parent.Log(Severity.Warning, Category.OutputFilter, FullName
					, 1303, "SoapFault", envelope, rksb);

		}
	}
	#endregion

	#region Class EndTransactionOutputFilter
	/// <summary>
	/// Output-side end filter; unlike the input version, it writes whether the transaction was
	/// committed or aborted into the event text instead of passing the vote to Log.
	/// </summary>
	public class EndTransactionOutputFilter : SoapOutputFilter
	{
		private FilterConfig _config;
		private ConfigBase _parent;
		public FilterConfig Config
		{
			get{return _config;}
			set{_config = value;}
		}
		public ConfigBase Parent
		{
			get{return _parent;}
			set{_parent = value;}
		}
					
		private string _fullname = string.Empty;
		public string	FullName
		{
			get{return _fullname;}
		}
		
		public EndTransactionOutputFilter(){}
		
		public EndTransactionOutputFilter(ConfigBase parent, FilterConfig config)
		{
			_config = config;
			_parent = parent;
			_fullname = string.Format("{0}.{1}", Parent.Name, Config.Name);
		}
                
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			if (envelope == null) throw new ArgumentNullException("No envelope!");
			System.Diagnostics.Trace.WriteLine(
				string.Format("EndTransaction: OUTPUT FILTER '{0}', {1}",
				FullName, Config.Type.FullName));
				
			object rksb = envelope.Context["__rksb__"];
			if (Parent != null && Parent.Mode == ConfigMode.SingleCall && ContextUtil.IsInTransaction)
			{
				string eventstr = string.Empty;
				// Example: a Commit vote with no fault gives "TxEnd - Commited" and SetComplete;
				// any fault or an Abort vote gives SetAbort.
				if(ContextUtil.MyTransactionVote == TransactionVote.Commit && envelope.Fault == null)
				{
					eventstr = "TxEnd - Commited";
					ContextUtil.SetComplete();
				}
				else
				{
					eventstr = "TxEnd - Aborted";
					ContextUtil.SetAbort();
				}
				// Pops the context entered by the begin filter; the commit or abort decision is
				// already recorded above.
				ServiceDomain.Leave();
				if(Parent.EnableLog)
				{
					// A fault replaces the commit/abort text with "SoapFault"; in that case the
					// transaction has already been aborted.
					eventstr = envelope.Fault == null ? eventstr : "SoapFault";
					Parent.Log(Severity.Information, Category.OutputFilter, FullName
						, 1301, eventstr, envelope, rksb);
				}
			}
			else if(Parent.EnableLog)
				if(envelope.Fault == null)
					Parent.Log(Severity.Information, Category.OutputFilter, FullName
						, 1301, "Bypass", envelope, rksb);
				else
					Parent.Log(Severity.Warning, Category.OutputFilter, FullName
						, 1303, "SoapFault", envelope, rksb);
		}
	}
	#endregion
}
