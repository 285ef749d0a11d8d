/*
 * Factory for a MakeCall step that adds an Extension to the settings kept by its CallFactory base.
 * The extension is read from and written to an Extension attribute next to the base attributes,
 * and Create passes it to MakeCall with the call name, timeout and whole-call record prefix.
 */
using System.Xml.Linq;
using CallFlowFramework.Nodes;

namespace CallFlowFramework.Factories
{
    public class MakeCallFactory : CallFactory
    {
        /// <summary>The abonent extension to call</summary>
        public string Extension { get; set; }

        protected override void OnCreate(XElement parent_element)
        {
            // Extension is required in the XML: if the attribute is missing, Attribute returns
            // null and reading .Value throws.
            Extension = parent_element.Attribute(@"Extension").Value;
            base.OnCreate(parent_element);
        }

        protected override void OnSerialize(XElement parent_element)
        {
            parent_element.Add(new XAttribute(@"Extension", Extension));
            base.OnSerialize(parent_element);
        }

        public override CallFlowNode Create(CallFlowContext ctx)
        {
            return new MakeCall(Extension, CallName, ctx, Timeout, true, WholeCallRecordFileNamePrefix);
        }

        public MakeCallFactory(XElement image)
            : base(image)
        {
        }

        public MakeCallFactory()
            : base()
        {
            // Default extension for a factory built in code rather than from XML.
            Extension = @"12345";
        }
    }
}
