using System;

namespace CallFlowFramework.Infrastructure
{
    /// <summary>
    /// This interface can be implemented by any framework assembly that wishes
    /// to provide ApplicationViewModel with version information for 
    /// display by the application.  This avoids ApplicationViewModel and these
    /// other assemblies implementing IApplicationInfo to have a mutual reference
    /// to one another.
    /// </summary>
    interface IApplicationInfo
    {
        /// <summary>
        /// This should be the product name of the assembly.
        /// </summary>
        string Product { get; }
        /// <summary>
        /// The version of the assembly.
        /// </summary>
        Version Version { get; }
        /// <summary>
        /// This should be a friendly formatted version string, adding the build number
        /// for least significant version to the major.minor version.
        /// </summary>
        string FormattedVersion { get; }
    }
}
