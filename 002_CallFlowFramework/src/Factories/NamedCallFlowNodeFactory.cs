/*
 * Abstract factory base that carries a call name, read from and written to the CallName attribute
 * of the factory's XML element.
 */
using System;
using System.Xml.Linq;

namespace CallFlowFramework.Factories
{
    public abstract class NamedCallFlowNodeFactory : CallFlowNodeFactory
    {
        protected override void OnCreate(XElement parent_element)
        {
            // CallName is required: a missing attribute makes Attribute return null, and reading
            // Value then throws.
            CallName = parent_element.Attribute("CallName").Value;
        }
        protected override void OnSerialize(XElement parent_element)
        {
            parent_element.Add(new XAttribute("CallName", CallName));
        }

        public string CallName { get; set; }
        public NamedCallFlowNodeFactory(XElement image)
            : base(image)
        {
        }
        public NamedCallFlowNodeFactory()
        {
            CallName = string.Empty;
        }
    }
}
