using System.Collections.Generic;

namespace Logging
{
	/// The type substitute type parameter TItem indicates the type of the items available in this container.
	/// The type substitute type parameter TMatch indicates the pattern type to be matched.
	public interface IContainer<TItem, TMatch> : System.Collections.Generic.IEnumerable<TItem>
	{
		///Check whether an item matching the given pattern exists in this container.
		///
		///@param[in] pattern The pattern to be matched to the pattern of an item pattern in this container.
		///
		///@return True if an item matching the pattern exists in this container. False otherwise.
		bool ContainsMatch(TMatch pattern);

		///Check whether an item having the same value as the given exact match exists in this container.
		///
		///@param[in] exact_match Any item having the same value as this parameter must exists in this container.
		///
		///@return True if this container contains an item having the same value as the given exact match. False otherwise.
		bool ContainsExact(TMatch exact_match);
	}
}
