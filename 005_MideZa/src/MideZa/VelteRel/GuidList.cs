/*
 * Holds the identifier strings for the package, command set and editor factory, with Guid values
 * parsed from the command-set and editor-factory strings.
 */
using System;

namespace MideZa.VelteRel
{
    static class GuidList
    {
        public const string guidVelteRelPkgString = "5869f0e1-1f49-47a3-a71e-00751b352f8e";
        public const string guidVelteRelCmdSetString = "9c5699b3-c428-4975-ab5d-d8935bda6faa";
        public const string guidVelteRelEditorFactoryString = "8141b5ca-9128-46ab-b707-ee31a4b53b21";

        /// <summary>
        /// Built from the string constant, so the string and Guid forms stay equal.
        /// </summary>
        public static readonly Guid guidVelteRelCmdSet = new Guid(guidVelteRelCmdSetString);
        public static readonly Guid guidVelteRelEditorFactory = new Guid(guidVelteRelEditorFactoryString);
    };
}
