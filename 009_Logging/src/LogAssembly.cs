/*
 * Holds an assembly name and the mutable list of classes logged under it.
 */
using System;
using System.Collections.Generic;

namespace Logging
{
    public class LogAssembly : ILogAssembly
    {
        private List<ILogClass> _listClasses;

        public string AssemblyName { get; private set; }

        /// <summary>
        /// Returns the live list, so callers add classes to it directly.
        /// </summary>
        public IList<ILogClass> Classes { get { return _listClasses; } }

        public LogAssembly( string assembly_name )
        {
            // Null, empty or whitespace-only names throw ArgumentNullException. A valid name is
            // stored trimmed, so ' Core ' becomes 'Core'.
            if (String.IsNullOrEmpty(assembly_name) || String.IsNullOrEmpty(assembly_name.Trim()))
            {
                throw new ArgumentNullException("assembly_name");
            }

            AssemblyName = assembly_name.Trim();
            _listClasses = new List<ILogClass>();
        }
    }
}
