/*
 * Adds a whole-call record file name prefix to a named node factory and keeps it in the factory's
 * XML element; the class stays abstract, so subclasses still provide Create.
 */
using System;
using System.Xml.Linq;

namespace CallFlowFramework.Factories
{
    public abstract class CallFactory : NamedCallFlowNodeFactory
    {
        protected override void OnCreate(XElement parent_element)
        {
            // A missing attribute gives an empty prefix, the same default the parameterless
            // constructor sets.
            XAttribute attr = parent_element.Attribute("WholeCallRecordFileNamePrefix");
            WholeCallRecordFileNamePrefix = ((attr!=null)?attr.Value:"");
            // The base is called after the prefix is read, so NamedCallFlowNodeFactory then reads
            // the CallName attribute.
            base.OnCreate(parent_element);
        }
        protected override void OnSerialize(XElement parent_element)
        {
            parent_element.Add(new XAttribute("WholeCallRecordFileNamePrefix", WholeCallRecordFileNamePrefix));
            base.OnSerialize(parent_element);
        }
        /// <summary>
        /// Prefix for whole call wav record file name
        /// </summary>
        public string WholeCallRecordFileNamePrefix
        {
            get; set;
        }        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="image"></param>
        public CallFactory(XElement image)
            : base(image)
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public CallFactory()
        {
            WholeCallRecordFileNamePrefix = "";
        }
    }
}
