using System.Collections.Generic;

namespace Logging
{
	/// This class is immutable.
	public interface ILogAssembly
	{
		///Read-only. The indication of a log assembly signature. A log assembly attribute.
		string AssemblyName
		{
			// Not null for log entries read from a source.
			get;
		}

		///Read-only. Contains the child class signatures of this assembly signature. A log assembly attribute.
		IList<ILogClass> Classes
		{
			// Holds one node per distinct class name found under this assembly.
			get;
		}
	}
}
