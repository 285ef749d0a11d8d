using System;
using System.Collections.Generic;
using BuildingBlocksForThreadedDesigns;

namespace SipStack.Core
{
    /// <summary>
    /// The SIP methods this user agent accepts; ToString gives the Allow header value. The set is
    /// fixed at construction and read on the UA-core dispatcher's thread.
    /// </summary>
    public class AllowedMethodsCollection
    {
        private HashSet<string> _methods;
        private string _allowValue;

        public bool Contains(string method)
        {
            return this._methods.Contains(method);
        }

        public override string ToString()
        {
            return this._allowValue;
        }

        public AllowedMethodsCollection(IDispatcher ua_core_dispatcher, params string[] methods)
        {
            this._methods = new HashSet<string>(methods, StringComparer.OrdinalIgnoreCase);
            this._allowValue = String.Join(", ", methods);
        }
    }
}
