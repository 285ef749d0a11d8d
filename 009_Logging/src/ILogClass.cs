using System.Collections.Generic;

namespace Logging
{
	/// This class is immutable.
	public interface ILogClass
	{
		/// Read-only. The indication of a log class signature. A log class attribute.
		string ClassName
		{
			// The class name as recorded in the log entry.
			get;
		}

		///Read-only. The log assembly signature of this log class. A log class attribute.
		ILogAssembly Assembly
		{
			// The parent node, so a class can be walked back to its assembly.
			get;
		}

		/// Read-only. Contains the method signatures of this class signature. A log class attribute.
		IList<ILogMethod> Methods
		{
			// Holds one node per distinct method name under this class.
			get;
		}
	}
}
