namespace DomainModel
{
	// NB: Residual member functions, specific to implementation, 
	// typically exposed by the platform otherwise hidden. 
	
	public interface ITelephonyLineConfiguration
	{
		// Extra property to specify subscription name.
		string Id { get; }
		
	}
}
