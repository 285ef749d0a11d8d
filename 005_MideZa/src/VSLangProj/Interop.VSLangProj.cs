/*
 * Declares COM interfaces for project references. A VSProject exposes its References collection
 * and its owning Project. References finds a Reference by identity or adds one from a file path. A
 * Reference gives its Path and can remove itself. The Guid and TypeIdentifier attributes let the
 * runtime match each interface to the interop type with the same Guid.
 */
namespace VSLangProj
{
    using EnvDTE;
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.InteropServices;

    /// <summary>
    /// DispId values fix the dispatch IDs used for each call; strings cross as BSTRs.
    /// </summary>
    [ComImport, Guid("35D6FB50-35B6-4c81-B91C-3930B0D95386"), TypeIdentifier]
    public interface Reference
    {
        [DispId(4)]
        void Remove();
        string Path
        {
            [DispId(8)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }

    [ComImport, TypeIdentifier, DefaultMember("Item"), Guid("B8758EE4-0553-4BC9-8432-440449D35C14")]
    public interface References : IEnumerable
    {
        [DispId(5)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Reference Find([In, MarshalAs(UnmanagedType.BStr)] string bstrIdentity);
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(6)]
        Reference Add([In, MarshalAs(UnmanagedType.BStr)] string bstrPath);
    }

    [ComImport, TypeIdentifier, Guid("2CFB826F-F6BF-480d-A546-95A0381CC411")]
    public interface VSProject
    {
        References References
        {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        Project Project
        {
            [DispId(4)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
