// Stand-in for mscoree.CorRuntimeHostClass, the CLR host's COM API (ICorRuntimeHost), which Mono
// does not have. Only the domain enumeration that AppDomainHelper calls is here. It is a plain
// managed class, not a COM object. Managed code can name no domain of the process but its own, so
// the enumeration yields the calling domain; a domain the caller creates afterwards is kept by the
// caller itself.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace mscoree
{
    public class CorRuntimeHostClass
    {
        /// <summary>
        /// Opens an enumeration of the domains known to this process. The handle stays valid
        /// until CloseEnum.
        /// </summary>
        public void EnumDomains(out IntPtr hEnum)
        {
            var domains = new List<AppDomain> { AppDomain.CurrentDomain };
            hEnum = GCHandle.ToIntPtr(GCHandle.Alloc(domains.GetEnumerator()));
        }

        /// <summary>
        /// Gives the next domain, or null past the last one.
        /// </summary>
        public void NextDomain(IntPtr hEnum, out object appDomain)
        {
            var enumerator = (IEnumerator<AppDomain>)GCHandle.FromIntPtr(hEnum).Target;
            appDomain = enumerator.MoveNext() ? enumerator.Current : null;
        }

        public void CloseEnum(IntPtr hEnum)
        {
            GCHandle.FromIntPtr(hEnum).Free();
        }
    }
}
