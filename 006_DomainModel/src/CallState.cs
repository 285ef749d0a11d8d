namespace DomainModel
{
	/// <summary>
	/// Member order fixes the numeric values noted beside each member, so reordering or inserting
	/// changes those numbers.
	/// The stacks and the call-flow nodes name the same states differently; each name below that
	/// stands for a state above is an alias of it, so every reader sees what every writer raises.
	/// </summary>
	public enum CallState
	{
		Uninitiated,     // 0   NB: Is a placeholder, never expected to spotted.  
		AlertingInbound, // 1   NB: Incoming call on local alerting.
		AlertingOutbound,// 2   NB: Dialled out other end, other end not yet indicated any response. 
		Active,          // 3   NB: You are connected media can flow.
		Held,            // 4   NB: You placed the call on hold - you should be able to find call via the others' phone's retrieve call.
		Terminated,      // 5   NB: Hanged up. You should not be able to find this call anymore.
		LocalNotAnswered,     // 6   Inbound call offered and not yet answered here (WaitForCall, WaitForAnswer).
		Connected,            // 7   Kept apart from Talking: Answer's switch names both.
		Disconnecting,        // 8
		WaitingForConnection, // 9

		None = Uninitiated,
		Created = Uninitiated,
		Ringing = AlertingInbound,
		Dialing = AlertingOutbound,
		Trying = AlertingOutbound,
		InCall = Active,
		Talking = Active,
		Hold = Held,
		RemoteHold = Held,
		Ended = Terminated,
		Hungup = Terminated,
		Idle = Terminated,
		Completed = Terminated
	}
}
