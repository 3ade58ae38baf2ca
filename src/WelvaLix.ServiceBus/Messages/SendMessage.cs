/*
 * Models the messages that a configuration sends and maps them to rksb XML and back.
 * SendMessageBase holds the endpoint reference, the WS-Addressing Action and RelatesTo, a
 * request-response flag and the body. Its LoadXml sets only what the element carries. This lets
 * SendMessage copy a referenced message first and then overlay its own attributes and children.
 * SendMessages is the Messages list and finds entries by name through IName. MessageBody keeps
 * body items as XML elements, as trimmed text, or as objects that Helper.ConvertObjectToXml writes
 * out.
 */
using System;
using System.Collections;
using System.Xml;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Xml;
using WelvaLix.ServiceBus.Configuration;
using WelvaLix.ServiceBus.Util;

namespace WelvaLix.ServiceBus.Messages
{
	using Action = Microsoft.Web.Services2.Addressing.Action;

	/// <summary>
	/// SendMessageBase is a message to send: where, which action, and its body
	/// </summary>
	public class SendMessageBase : IXmlElement, IName
	{
		#region Member Fields
		private string _name = null;
		private string _refname = null;
		private EndpointReference _epr = null;
		private Action _action = null;
		private RelatesTo _relatesTo = null;
		private bool _reqRsp = false;
		private MessageBody _messageBody = null;
		#endregion

		#region Accessors
		public string Name                  { get {return _name;} set {_name=value;} }
		public string RefName               { get {return _refname;} set {_refname=value;} }
		public EndpointReference Epr        { get {return _epr;} set {_epr=value;} }
		public Action Action                { get {return _action;} set {_action=value;} }
		public RelatesTo RelatesTo          { get {return _relatesTo;} set {_relatesTo=value;} }
		public bool ReqRsp                  { get {return _reqRsp;} set {_reqRsp=value;} }
		public MessageBody MessageBody      { get {return _messageBody;} set {_messageBody=value;} }
		#endregion

		#region Constructors
		public SendMessageBase()
		{
		}

		/// <summary>
		/// For a bare SendMessageBase, LoadXml accepts an element of any name in the bus namespace.
		/// </summary>
		public SendMessageBase(XmlElement element)
		{
			this.LoadXml(element);
		}
		#endregion

		/// <summary>
		/// Copies references only, so Epr, Action, RelatesTo and MessageBody end up shared with the
		/// source message.
		/// </summary>
		public void Copy(SendMessageBase message)
		{
			_name        = message.Name;
			_refname     = message.RefName;
			_epr         = message.Epr;
			_action      = message.Action;
			_relatesTo   = message.RelatesTo;
			_reqRsp      = message.ReqRsp;
			_messageBody = message.MessageBody;
		}

		#region XmlableInterface
		public virtual XmlElement GetXml(XmlDocument document)
		{
			if( document == null )
				throw new ArgumentNullException("document");

			// The element is always written as SendMessage, whatever element the message was read
			// from.
			XmlElement root = document.CreateElement("rksb", "SendMessage", ConfigBase.NamespaceSB);
			if( RefName != null)
				root.SetAttribute("ref", RefName);
			if( Name != null)
				root.SetAttribute("name", Name);
			this.GetXmlElements(root);
			return root;
		}

		// Reads any message element, and sets only what it holds.
		public virtual void LoadXml(XmlElement element)
		{
			if( element == null )
				throw new ArgumentNullException("element");
			// Only the namespace is checked here. SendMessage's override adds the element-name
			// check.
			if( element.NamespaceURI != ConfigBase.NamespaceSB )
				throw new ArgumentException("Invalid Element");

			if( element.HasAttribute("name") )
				Name = element.GetAttribute("name");
			if( element.HasAttribute("ref") )
				RefName = element.GetAttribute("ref");
			// Only "true" or "false" in any case are accepted; any other text throws
			// FormatException.
			if( element.HasAttribute("reqrsp") )
				ReqRsp = Convert.ToBoolean(element.GetAttribute("reqrsp"));

			foreach( XmlNode node in element.ChildNodes )
			{
				XmlElement child = node as XmlElement;
				if( child == null )
					continue;
				// Unknown children are ignored. A repeated child replaces the earlier value.
				if( child.NamespaceURI == ConfigBase.NamespaceWSA && child.LocalName == "EndpointReference" )
					Epr = new EndpointReference(child);
				else if( child.NamespaceURI == ConfigBase.NamespaceWSA && child.LocalName == "Action" )
					Action = new Action(child.InnerText.Trim());
				else if( child.NamespaceURI == ConfigBase.NamespaceWSA && child.LocalName == "RelatesTo" )
					RelatesTo = new RelatesTo(new Uri(child.InnerText.Trim()));
				else if( child.NamespaceURI == ConfigBase.NamespaceSB && child.LocalName == "MessageBody" )
					MessageBody = new MessageBody(child);
			}
		}
		#endregion

		/// <summary>
		/// reqrsp is written only when true, which matches LoadXml reading a missing attribute as
		/// false.
		/// </summary>
		protected void GetXmlElements(XmlElement root)
		{
			XmlDocument document = root.OwnerDocument;
			if( ReqRsp )
				root.SetAttribute("reqrsp", "true");
			if( Epr != null )
				root.AppendChild(Epr.GetXml(document));
			if( Action != null )
				root.AppendChild(document.CreateElement("wsa", "Action", ConfigBase.NamespaceWSA)).InnerText = Action.Value;
			if( RelatesTo != null )
				root.AppendChild(document.CreateElement("wsa", "RelatesTo", ConfigBase.NamespaceWSA)).InnerText = RelatesTo.Value.ToString();
			if( MessageBody != null )
				root.AppendChild(MessageBody.GetXml(document));
		}
	}

	/// <summary>
	/// SendMessage Message Class (rksb:SendMessage), which may be disabled
	/// </summary>
	public class SendMessage : SendMessageBase
	{
		private bool _enable = true;

		public bool Enable { get {return _enable;} set {_enable=value;} }

		public SendMessage(XmlElement element)
		{
			this.LoadXml(element);
		}

		public override XmlElement GetXml(XmlDocument document)
		{
			XmlElement root = base.GetXml(document);
			if( !Enable )
				root.SetAttribute("enable", "false");
			return root;
		}

		public override void LoadXml(XmlElement element)
		{
			if( element == null )
				throw new ArgumentNullException("element");
			if( element.LocalName != "SendMessage" || element.NamespaceURI != ConfigBase.NamespaceSB )
				throw new ArgumentException("Invalid Element");

			// GetAttribute returns an empty string when the attribute is absent, so this branch
			// runs only for a real ref. It needs ServiceBus.References to be set, which Load does
			// before it parses the bus.
			if( element.GetAttribute("ref") != "" )
			{
				// Looks up the key "rksb:SendMessage.<ref>". An unknown ref is silently ignored.
				XmlElement refElem = ServiceBus.References.GetXmlElement(element);
				if( refElem != null )
				{
					// The referenced element is parsed as a full SendMessage, so its own ref is
					// followed in turn. For example, <SendMessage ref="Ping" reqrsp="true"/> first
					// takes Ping's endpoint, action and body, then sets RefName to "Ping" and
					// reqrsp to true.
					SendMessage message = new SendMessage(refElem);
					this.Copy(message);
					this.Enable = message.Enable;
				}
			}
			// Read after the copy, so a local enable attribute overrides the referenced one.
			if( element.HasAttribute("enable") )
				Enable = Convert.ToBoolean(element.GetAttribute("enable"));
			// Runs last, so the element's own name, reqrsp and children win over the copied
			// values.
			base.LoadXml(element);
		}
	}

	/// <summary>
	/// SendMessages is the list of messages of a config (rksb:Messages)
	/// </summary>
	public class SendMessages : ArrayList, IXmlElement
	{
		private bool _enable = true;

		public bool Enable { get {return _enable;} set {_enable=value;} }

		public SendMessages(XmlElement element)
		{
			if( element.HasAttribute("enable") )
				Enable = Convert.ToBoolean(element.GetAttribute("enable"));
			foreach( XmlNode node in element.ChildNodes )
			{
				// A SendMessage child in another namespace is still passed on, and
				// SendMessage.LoadXml then throws for it.
				if( node is XmlElement && node.LocalName == "SendMessage" )
					Add(new SendMessage((XmlElement)node));
			}
		}

		/// <summary>
		/// Gives null when no item has that name or the matching item is not a SendMessage.
		/// </summary>
		public SendMessage this[string name]
		{
			get { return GetObject(name) as SendMessage; }
		}

		public object GetObject(string name)
		{
			// Every item must implement IName, or the cast throws. The first match wins.
			foreach( IName message in this )
			{
				if( message.Name == name )
					return message;
			}
			return null;
		}

		public XmlElement GetXml(XmlDocument document)
		{
			XmlElement root = document.CreateElement("rksb", "Messages", ConfigBase.NamespaceSB);
			// enable is always written, as "True" or "False".
			root.SetAttribute("enable", Enable.ToString());
			foreach( SendMessage message in this )
				root.AppendChild(message.GetXml(document));
			return root;
		}
	}

	/// <summary>
	/// MessageBody is the list of body items of a message (rksb:MessageBody): text, elements or objects
	/// </summary>
	public class MessageBody : ArrayList, IXmlElement
	{
		public MessageBody()
		{
		}

		public MessageBody(XmlElement element)
		{
			foreach( XmlNode node in element.ChildNodes )
			{
				// Comments are skipped and text is trimmed, so whitespace-only nodes drop out and
				// "  hi  " becomes "hi".
				if( node is XmlElement )
					Add(node);
				else if( node is XmlCharacterData && !(node is XmlComment) && node.Value.Trim() != "" )
					Add(node.Value.Trim());
			}
		}

		public XmlElement GetXml(XmlDocument document)
		{
			XmlElement root = document.CreateElement("rksb", "MessageBody", ConfigBase.NamespaceSB);
			foreach( object item in this )
			{
				// Strings become text nodes. Everything else, XmlElement items included, is handed
				// to Helper.ConvertObjectToXml.
				if( item is string )
					root.AppendChild(document.CreateTextNode((string)item));
				else
					Helper.ConvertObjectToXml(item, root);
			}
			return root;
		}
	}
}
