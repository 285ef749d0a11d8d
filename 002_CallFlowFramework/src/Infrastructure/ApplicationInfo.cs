/*
 * Holds a product name and version that are set once in the constructor and only read afterwards.
 */
using System;

namespace CallFlowFramework.Infrastructure
{
    internal class ApplicationInfo : IApplicationInfo
    {
        private readonly string product;
        private readonly Version version;

        public ApplicationInfo(string product, Version version)
        {
            this.product = product;
            this.version = version;
        }

        public string Product
        {
            get { return product; }
        }

        public Version Version
        {
            get { return version; }
        }

        public string FormattedVersion
        {
            get { return string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build); }
        }
    }
}
