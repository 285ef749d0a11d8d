/*
 * Holds a trimmed class name, its required owning assembly and the mutable list of its logged
 * methods.
 */
using System;
using System.Collections.Generic;

namespace Logging
{
    public class LogClass : ILogClass
    {
        private List<ILogMethod> _listMethods;

        public string ClassName { get; private set; }

        public ILogAssembly Assembly { get; private set; }

        public IList<ILogMethod> Methods { get { return _listMethods; } }

        public LogClass( string class_name, ILogAssembly assembly )
        {
            // Whitespace-only names are rejected like null, with ArgumentNullException.
            if (String.IsNullOrEmpty(class_name) || String.IsNullOrEmpty(class_name.Trim()))
            {
                throw new ArgumentNullException("class_name");
            }
            // ReferenceEquals checks for null without going through any overloaded equality.
            if (Object.ReferenceEquals(null, assembly))
            {
                throw new ArgumentNullException("assembly");
            }

            ClassName = class_name.Trim();
            Assembly = assembly;
            // The constructor does not add this class to assembly.Classes.
            _listMethods = new List<ILogMethod>();
        }
    }
}
