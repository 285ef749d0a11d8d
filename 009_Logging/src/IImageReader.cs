using System.Linq;

namespace Logging
{
	/// Can be cast from ILogEntrySource for those sources expected to access image placed inside entries.
	public interface IImageReader
	{
		///Retrieve an image associated with the given log_entry. 
		///
		///@param[in] log_entry The entry containing the unique information to determine the image. The given instance must be one of the returned entries of ILogEntrySource.SelectRowRange. Otherwise, an exception may be thrown.
		///
		///@note To avoid large memory allocation, cast the source instance to this interface (suppose this is implemented in it). And for each image to be accessed, pass the returned log entries instance to this method.
		///
		///@return The array of byte of the image.
		byte[] ReadImage(ILogEntry log_entry);
	}
}
