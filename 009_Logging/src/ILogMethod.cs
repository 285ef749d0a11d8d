namespace Logging
{
	/// This class is immutable.
	public interface ILogMethod
	{
		///Read-only. The indication of a log method signature. A log method attribute.
		string MethodName
		{
			// The method name as recorded in the log entry.
			get;
			
		}

		///Read-only. The log class signature of this method signature. A log method attribute.
		ILogClass Class
		{
			// The parent node, so a method can be walked back to its class.
			get;
		}
	}
}
