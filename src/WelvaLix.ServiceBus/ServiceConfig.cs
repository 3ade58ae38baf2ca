/*
 * Extends ConfigBase for rksb:Service elements. Every constructor sets _parent to "Service" before
 * copying or loading, because ConfigBase's element checks depend on it. It adds the
 * intermediaryPipeline flag, which is written only when true. It also adds Wire, a delegate field
 * that GetXml and LoadXml never touch.
 */
using System;
using System.Xml;
using Microsoft.Web.Services2;

namespace WelvaLix.ServiceBus 
{
	public delegate void DelegateProcessMessage(SoapEnvelope envelope);

	/// <summary>
	/// ServiceConfig is the configuration of a service (rksb:Service)
	/// </summary>
	public class ServiceConfig : WelvaLix.ServiceBus.Configuration.ConfigBase
	{
		#region Member Fields
		private bool _intermediaryPipeline = false;
		public DelegateProcessMessage Wire;
		#endregion

		#region Accessors
		public bool IntermediaryPipeline
		{
			get { return _intermediaryPipeline; }
			set { _intermediaryPipeline = value; }
		}
		#endregion

		#region Constructors
		public ServiceConfig() : base()                     {_parent="Service";}
		/// <summary>
		/// Copy does not copy IntermediaryPipeline, so it is carried over by hand.
		/// </summary>
		public ServiceConfig(ServiceConfig config)          {_parent="Service"; Copy(config); _intermediaryPipeline=config.IntermediaryPipeline;}
		public ServiceConfig(XmlElement element)            {_parent="Service"; LoadXml(element);}
		#endregion

		public override XmlElement GetXml(XmlDocument document)
		{
			XmlElement element = base.GetXml(document);
			if (IntermediaryPipeline)
				element.SetAttribute("intermediaryPipeline", "true");
			return element;
		}

		public override void LoadXml(XmlElement element)
		{
			base.LoadXml(element);
			if (element.HasAttribute("intermediaryPipeline"))
				IntermediaryPipeline = Convert.ToBoolean(element.GetAttribute("intermediaryPipeline"));
		}
	}
}
