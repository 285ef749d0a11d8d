namespace Logging
{
	/// This class is immutable.
	public interface ILogCategory
	{
		///Read-only. The category of a log. A log entry attribute.
		string Category
		{
			// The category name text.
			get;
		}
	}
}
