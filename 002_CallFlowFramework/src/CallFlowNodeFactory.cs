using System;
using System.Linq;
using System.Xml.Linq;
using System.Globalization;

namespace CallFlowFramework
{
    /// <summary>
    /// Abstract base class for call flow node factories
    /// </summary>
    public abstract class CallFlowNodeFactory
    {
        /// <summary>
        /// Backing field for Timeout; no range check is applied when it is set.
        /// </summary>
        TimeSpan _timeout;
        /// <summary>
        /// Method for creating of a  call flow node instance from the node factory instance
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        abstract public CallFlowNode Create(CallFlowContext ctx);
        /// <summary>
        /// Called by Serialize after ClrType and TimeoutSec are written; overrides append their own
        /// attributes to the same element.
        /// </summary>
        protected virtual void OnSerialize(XElement parent_element)
        {
        }
        /// <summary>
        /// Called from the XML constructor before any derived constructor body runs, so overrides
        /// must take their values from the element, not from state a derived constructor sets.
        /// </summary>
        protected virtual void OnCreate(XElement parent_element)
        {
        }
        /// <summary>
        /// Method for string parameter parsing from xml element attribute
        /// </summary>
        /// <param name="parent_element"></param>
        /// <param name="default_val"></param>
        /// <param name="attr_name"></param>
        /// <returns></returns>
        protected string GetStringFromElement(XElement parent_element, string default_val, string attr_name)
        {
            // A missing attribute yields default_val; an attribute present with an empty value
            // yields an empty string.
            string ret_val = default_val;
            XAttribute attr = parent_element.Attribute(attr_name);
            if (attr != null)
            {
                ret_val = attr.Value;
            }
            return ret_val;
        }
        /// <summary>
        /// Method for integer parameter parsing from xml element attribute
        /// </summary>
        /// <param name="parent_element"></param>
        /// <param name="default_val"></param>
        /// <param name="attr_name"></param>
        /// <returns></returns>
        protected int ParseIntFromElement(XElement parent_element, int default_val, string attr_name)
        {
            int ret_val = default_val;
            XAttribute attr = parent_element.Attribute(attr_name);
            if (attr != null)
            {
                string sVal = attr.Value;
                // NumberStyles.Any also admits surrounding whitespace, a leading sign and group
                // separators.
                Int32.TryParse(sVal, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out ret_val);
            }
            return ret_val;

        }
        /// <summary>
        /// Method for double parameter parsing from xml element attribute
        /// </summary>
        /// <param name="parent_element"></param>
        /// <param name="default_val"></param>
        /// <param name="attr_name"></param>
        /// <returns></returns>
        protected double ParseDoubleFromElement(XElement parent_element, double default_val, string attr_name)
        {
            double ret_val = default_val;
            XAttribute attr = parent_element.Attribute(attr_name);
            if (attr != null)
            {
                string sVal = attr.Value;
                // Invariant culture makes '.' the decimal separator whatever the machine culture,
                // so a file reads the same on every machine.
                double.TryParse(sVal, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out ret_val);
            }
            return ret_val;
        }
        /// <summary>
        /// Method for boolean parameter parsing from xml element attribute
        /// </summary>
        /// <param name="parent_element"></param>
        /// <param name="default_val"></param>
        /// <param name="attr_name"></param>
        /// <returns></returns>
        protected bool ParseBoolFromElement(XElement parent_element, bool default_val, string attr_name)
        {
            bool ret_val = default_val;
            XAttribute attr = parent_element.Attribute(attr_name);
            if (attr != null)
            {
                string sVal = attr.Value;
                // bool.TryParse accepts only "true" or "false" in any case; "1" or "yes" do not
                // parse.
                bool.TryParse(sVal, out ret_val);
            }
            return ret_val;
        }

        /// <summary>
        /// Timeout of Call node - node will be waiting for a specified time and if the time is expired the node will return error. If the timeout is 0 then node will work for infinitive time
        /// </summary>
        public TimeSpan Timeout
        {
            get => _timeout;
            set => _timeout = value;
        }
        /// <summary>
        /// Method for Call Node factory Serialization
        /// </summary>
        /// <returns>Xelement with serialized data</returns>
        public XElement Serialize ()
        {
            // ClrType holds the full type name including namespace; TimeoutSec is written in
            // invariant culture, e.g. 15 seconds becomes "15" and 1.5 seconds "1.5", matching
            // ParseDoubleFromElement on read.
            var element = new XElement("CallFlowNodeFactory",
                new XAttribute ("ClrType",GetType().ToString()),
                new XAttribute("TimeoutSec", Timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture))
                );
            OnSerialize(element);
            return element;
        }

        /// <summary>
        /// Constructor from XML object
        /// </summary>
        /// <param name="xml_image"></param>
        public CallFlowNodeFactory (XElement xml_image)
        {
            // A missing TimeoutSec gives 1 second here, unlike the 15 seconds of the parameterless
            // constructor. Timeout is set before OnCreate, so overrides can already read it.
            Timeout = TimeSpan.FromSeconds (ParseDoubleFromElement (xml_image, 1, "TimeoutSec"));
            OnCreate(xml_image);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CallFlowNodeFactory()
        {
            // Default used when a factory is built in code rather than from XML.
            Timeout = TimeSpan.FromSeconds(15.0);
        }
    }
}
