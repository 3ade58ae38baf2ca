/*
 * Describes an outgoing send as a NextTo element in the servicebus namespace, and reads it back
 * from one. It can be built from endpoint, action and body, from a named NextTo reference, from an
 * element, or as a copy of another SendMessageBase. Reference lookups prefer the running bus and
 * fall back to the configuration file. LoadXml copies a referenced entry in before the base class
 * reads the element itself.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.Web;
using System.Web.UI;
using System.Configuration;
using System.EnterpriseServices;
using System.Runtime.Remoting.Contexts;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;
using WelvaLix.ServiceBus;
using WelvaLix.ServiceBus.Configuration;
using WelvaLix.ServiceBus.Test;
using WelvaLix.ServiceBus.Util;

namespace WelvaLix.ServiceBus.Messages
{
	using Action = Microsoft.Web.Services2.Addressing.Action;

	/// <summary>
	/// NextTo Message Class
	/// </summary>
	public class NextTo : SendMessageBase
	{
		#region Constructors
		public NextTo()
		{
		}

		public NextTo(EndpointReference endpointReference, Action action, WelvaLix.ServiceBus.Messages.MessageBody messagebody)
		{
			this.Epr = endpointReference;
			this.Action = action;
			this.MessageBody = messagebody;
		}

		/// <summary>
		/// The running bus's References take precedence. The References configuration section is
		/// used only when the bus or its references are missing.
		/// </summary>
		public NextTo(string refname)
		{
			if( WelvaLix.ServiceBus.ServiceBus.Bus != null && WelvaLix.ServiceBus.ServiceBus.References != null)
				this.LoadXml( WelvaLix.ServiceBus.ServiceBus.References.GetXmlElement("NextTo", refname ));
			else
			{
                ReferencesConfiguration refConfig = ConfigurationSettings.GetConfig("References") as ReferencesConfiguration;
                this.LoadXml( refConfig.GetXmlElement("NextTo", refname) );
			}
		}

		public NextTo(XmlElement element)
		{
			this.LoadXml(element);
		}

		public NextTo(SendMessageBase message)
		{
			this.Copy(message);
		}
		#endregion

		#region XmlableInterface
		/// <summary>
		/// Emits ref and then name, skipping null values. The base class supplies the children
		/// through GetXmlElements.
		/// </summary>
		public override XmlElement GetXml(XmlDocument document)
		{
			if( document == null )
				throw new ArgumentNullException("document");

			XmlElement root=document.CreateElement( "rksb","NextTo", "http://www.welvalix.net/schemas/sb/2004/08/servicebus" );

			if( RefName != null)
				root.SetAttribute("ref", RefName);

			if( Name != null)
				root.SetAttribute("name", Name);

			this.GetXmlElements(root);
			return root;
		}

		public override void LoadXml(XmlElement element)
		{
			if( element == null )
				throw new ArgumentNullException("element");

			// Rejects an element whose local name or namespace differs, even when only the
			// namespace is wrong.
			if( element.LocalName != "NextTo"  || element.NamespaceURI != "http://www.welvalix.net/schemas/sb/2004/08/servicebus")
				throw new ArgumentException("Invalid Element");

            if (element.HasAttributes)
            {
                string refName = element.GetAttribute("ref");
                // A missing ref attribute yields an empty string, which is treated like an empty
                // ref and skips the lookup.
                if (refName != "")
                {
                    XmlElement refElem = ServiceBus.References.GetXmlElement(element);
                    if (refElem != null)
                    {
                        // Builds the referenced message as the runtime type, so a subclass is
                        // loaded through its own LoadXml. That type needs a public constructor
                        // taking an XmlElement.
                        SendMessageBase message = (SendMessageBase)Activator.CreateInstance(this.GetType(), new Object[] { refElem });
                        this.Copy(message);
                    }
                    this.RefName = refName;
                }             
            }
			
			// Runs after the referenced copy, so values the base takes from this element are
			// assigned after the referenced ones.
			base.LoadXml(element);	
			System.Diagnostics.Trace.WriteLine( String.Format("NextTo[{0}].LoadXml has been finished", Name));
        }
        #endregion
    }
}
