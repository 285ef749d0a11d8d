/*
 * Factory for a Register step; Create passes only the context and stored timeout, with no call
 * name, unlike the named factories.
 */
using System.Xml.Linq;
using CallFlowFramework.Nodes;

namespace CallFlowFramework.Factories
{
    public class RegisterFactory : CallFlowNodeFactory
    {
        public override CallFlowNode Create(CallFlowContext ctx)
        {
            return new Register(ctx, Timeout);
        }

        public RegisterFactory(XElement image)
            : base(image)
        {
        }

        public RegisterFactory()
            : base()
        {
        }
    }
}
