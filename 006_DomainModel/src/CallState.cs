namespace DomainModel
{
	/// <summary>
	/// Member order fixes the numeric values noted beside each member, so reordering or inserting
	/// changes those numbers.
	/// </summary>
	public enum CallState
	{
		Uninitiated,     // 0   NB: Is a placeholder, never expected to spotted.  
		AlertingInbound, // 1   NB: Incoming call on local alerting.
		AlertingOutbound,// 2   NB: Dialled out other end, other end not yet indicated any response. 
		Active,          // 3   NB: You are connected media can flow.
		Held,            // 4   NB: You placed the call on hold - you should be able to find call via the others' phone's retrieve call.
		Terminated       // 5   NB: Hanged up. You should not be able to find this call anymore.
	}
}
