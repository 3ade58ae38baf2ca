/*
 * Holds one log entry and converts it to and from a LogMessage element in the servicebus
 * namespace. The entry covers severity, category, event id, location, text, key, timestamp and
 * optional child XML. Scalar values travel as attributes, while the attached message and any
 * arguments live in the AnyElements collection inherited from OpenElement, whose helpers write and
 * read them. A ref attribute pulls in a named entry first, and the element's own attributes then
 * overwrite those values. The creation time is stamped at construction and changes only through
 * Copy or a created attribute.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.Web;
using System.Web.UI;
using System.Configuration;
using System.Runtime.Remoting;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;
using WelvaLix.ServiceBus.Configuration;
using WelvaLix.ServiceBus.Util;

namespace WelvaLix.ServiceBus.Messages
{
    /// <summary>
    /// LogMessage is the class for logging purpose
    /// </summary>	
    public class LogMessage : OpenElement, IName
    {
        #region Member Fields
		private string _name = null;
		private string _refname = null;
        /// <summary>
        /// Set to DateTime.Now by the default constructor, which every other constructor chains to.
        /// There is no setter, so only Copy and LoadXml change it afterwards.
        /// </summary>
        private DateTime _created;
        private Uri _keyId = null;
        private Severity _severity;
        private Category _category;
        private int _eventId;
        private string _location;
        private string _text;
		private Uri _locationAddress = null;
		private string _locationName = null;
        #endregion

        #region Accessors
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public string RefName
		{
			get { return _refname; }
			set { _refname = value; }
		}

        public Severity Severity
        {
            get { return _severity; }
            set { _severity = value; }
        }

        public Category Category
        {
            get { return _category; }
            set { _category = value; }
        }

        public int EventId
        {
            get { return _eventId; }
            set { _eventId = value; }
        }

        public string Location
        {
            get { return _location; }
            set { _location = value; }
        }

        public Uri Key
        {
            get { return _keyId; }
            set { _keyId = value; }
        }

        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public DateTime Created
        {
            get { return _created; }
        }

		public Uri LocationAddress
		{
			get { return _locationAddress; }
			set { _locationAddress = value; }
		}

		public string LocationName
		{
			get { return _locationName; }
			set { _locationName = value; }
		}
        #endregion

        #region Constructors
        public LogMessage()
            : base()
        {
            _created = DateTime.Now;
        }

        /// <summary>
        /// The attached message becomes the first extra element, and each args entry follows it,
        /// converted by Helper.ConvertObjectToXml under a positional name. For args {a, b} the
        /// names are Arg_0 and Arg_1.
        /// </summary>
        public LogMessage(Severity severity, Category category, string location, string locationName, Uri locationAddr,
            Uri key, int eventId, string text, XmlElement message, params object[] args)
            : this()
        {
            this.Severity = severity;
            this.Category = category;
            this.Location = location;
            this.Key = key;
            this.EventId = eventId;
            this.Text = text;
			this.LocationName = locationName;
			this.LocationAddress = locationAddr;

            base.AnyElements.Add(message);

            for (int i = 0; i < args.Length; i++)
            {
                base.AnyElements.Add(Helper.ConvertObjectToXml(args[i], "Arg_" + i.ToString()));
            }
        }

		/// <summary>
		/// Chains to this() first, so Created holds the construction time unless the referenced
		/// element carries a created attribute.
		/// </summary>
		public LogMessage(string refname) : this()
		{
            if( WelvaLix.ServiceBus.ServiceBus.Bus != null && WelvaLix.ServiceBus.ServiceBus.References != null)
                this.LoadXml( WelvaLix.ServiceBus.ServiceBus.References.GetXmlElement("LogMessage", refname));
            else
            {
                ReferencesConfiguration refConfig = ConfigurationSettings.GetConfig("References") as ReferencesConfiguration;
                this.LoadXml( refConfig.GetXmlElement("LogMessage", refname) );
            }
		}

        public LogMessage(XmlElement element) : this()
        {
            this.LoadXml(element);
        }

        public LogMessage(LogMessage obj)
            : this()
        {
            this.Copy(obj);
        }
        #endregion

        /// <summary>
        /// Copies every field directly, including Created. The other message's extra elements are
        /// appended to the existing list rather than replacing it.
        /// </summary>
        public void Copy(LogMessage message)
        {
            _name = message.Name;
            _refname = message.RefName;
            _created = message.Created;
            _keyId = message.Key;
            _severity = message.Severity;
            _category = message.Category;
            _eventId = message.EventId;
            _location = message.Location;
            _text = message.Text;
            _locationAddress = message.LocationAddress;
            _locationName = message.LocationName;
            base.AnyElements.AddRange(message.AnyElements);
        }

        #region XmlableInterface
        public override XmlElement GetXml(XmlDocument document)
        {
            if (document == null)
                throw new ArgumentNullException("document");

            XmlElement root = document.CreateElement("rksb", "LogMessage", "http://www.welvalix.net/schemas/sb/2004/08/servicebus");

			if( Name != null)
				root.SetAttribute("name", Name);

			if( RefName != null)
				root.SetAttribute("ref", RefName);

            if (Location != null)
                root.SetAttribute("location", Location);

			if( LocationAddress != null)
				root.SetAttribute("addr", LocationAddress.ToString());

            if (Text != null)
                root.SetAttribute("text", Text);

            // EventId is always written, so a zero id appears as eventId="0". Severity and
            // category are written as enum member names, which LoadXml parses back with
            // Enum.Parse.
            root.SetAttribute("eventId", Convert.ToString(EventId));
            root.SetAttribute("severity", this.Severity.ToString());
            root.SetAttribute("category", this.Category.ToString());


			if( LocationName != null)
				root.SetAttribute("src", LocationName);

			if( Key != null)
				root.SetAttribute("keyId", Key.ToString());
			
            // LoadXml parses this with the same format string. It keeps milliseconds and uses a
            // 12-hour clock with a designator, so hour 14 is written as 02 followed by the PM
            // designator.
            root.SetAttribute("created", Created.ToString("MM/dd/yyyy hh:mm:ss.fff tt"));

			base.GetXmlElements(document, root);
			return root;
        }

        public override void LoadXml(XmlElement element)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            if (element.LocalName != "LogMessage" || element.NamespaceURI != "http://www.welvalix.net/schemas/sb/2004/08/servicebus")
                throw new ArgumentException("Invalid Element");

            // All attribute handling sits inside this check. An element without attributes only
            // has its child elements loaded.
            if (element.HasAttributes)
            {
                string refName = element.GetAttribute("ref");
                if (refName != "")
                {
                    // Reference resolution runs before the individual attributes below. Any
                    // attribute present on this element therefore overrides the value copied from
                    // the referenced entry.
                    XmlElement refElem = ServiceBus.References.GetXmlElement(element);
                    if (refElem != null)
                    {
                        LogMessage message = new LogMessage(refElem);
                        this.Copy(message);
                    }
                    this.RefName = refName;
                }             

                if (element.HasAttribute("name"))
                    Name = element.GetAttribute("name");
                if (element.HasAttribute("location"))
                    Location = element.GetAttribute("location");
                if (element.HasAttribute("addr"))
                    LocationAddress = new Uri(element.GetAttribute("addr"));
                if (element.HasAttribute("text"))
                    Text = element.GetAttribute("text");
                // Convert.ToInt32 throws FormatException for non-numeric text and
                // OverflowException for values outside the int range.
                if (element.HasAttribute("eventId"))
                    EventId = Convert.ToInt32(element.GetAttribute("eventId"));
                if (element.HasAttribute("severity"))
                    Severity = (Severity)Enum.Parse(typeof(Severity), element.GetAttribute("severity"));
                if (element.HasAttribute("category"))
                    Category = (Category)Enum.Parse(typeof(Category), element.GetAttribute("category"));
                if (element.HasAttribute("src"))
                    LocationName = element.GetAttribute("src");
                if (element.HasAttribute("keyId"))
                    Key = new Uri(element.GetAttribute("keyId"));
                // A null format provider makes ParseExact use the current culture, including its
                // AM/PM designators.
                if (element.HasAttribute("created"))
                    _created = DateTime.ParseExact(element.GetAttribute("created"), "MM/dd/yyyy hh:mm:ss.fff tt", null);
            }

            // Process Inner Elements
            base.LoadXmlElements(element);
            Trace.WriteLine(String.Format("LogMessage[{0}].LoadXml has been finished", Name));

        }
        #endregion
    }
}
