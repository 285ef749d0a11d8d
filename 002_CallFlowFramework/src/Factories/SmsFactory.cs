/*
 * Factory that keeps a remote number and message text, saves and loads them as XML attributes, and
 * builds Sms nodes from them with the inherited Timeout.
 */
using System;
using CallFlowFramework.Nodes;
using System.Xml.Linq;

namespace CallFlowFramework.Factories
{
    public class SmsFactory : CallFlowNodeFactory
    {
        protected override void OnCreate(XElement parent_element)
        {
            // Both attributes are required; if either is missing, Attribute returns null and
            // reading Value throws.
            RemoteNo = parent_element.Attribute("RemoteNo").Value;
            Message = parent_element.Attribute("Message").Value;
            base.OnCreate(parent_element);
        }
        protected override void OnSerialize(XElement parent_element)
        {
            parent_element.Add(new XAttribute("RemoteNo", RemoteNo));
            parent_element.Add(new XAttribute("Message", Message));
            base.OnSerialize(parent_element);
        }
        public string RemoteNo
        {
            get; set;
        }
        public string Message
        {
            get; set;
        }
        public override CallFlowNode Create(CallFlowContext ctx)
        {
            // Each call builds a new Sms node from the current values. Timeout is 15 s for a
            // factory built in code, or TimeoutSec from the XML, which defaults to 1 s when
            // absent.
            return new CallFlowFramework.Nodes.Sms(RemoteNo,Message, ctx, Timeout);
        }

        public SmsFactory(XElement image)
            : base(image)
        {
        }
        public SmsFactory()
        {
            RemoteNo = "12345";
            Message = "Message";
        }
    }
}
