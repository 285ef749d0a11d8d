/*
 * Abstract base for a state object that keeps its context and its enum tag, with empty enter and
 * leave hooks for subclasses to override.
 */
namespace BuildingBlocksForThreadedDesigns.General
{
	public abstract class StateBase<TContext, TStatesEnum>
	{
		TContext _context;
		TStatesEnum _tag;

		public TContext Context
		{
			get
			{
				return _context;
			}
		}
	
		public virtual void OnStateEnter(TStatesEnum old_state)
		{
		}
		
		public virtual void OnStateLeave(TStatesEnum new_state)
		{
		}
	
		public TStatesEnum Tag
		{
			get
			{
				return _tag;
			}
		}
		
		public StateBase(TContext context, TStatesEnum tag)
		{
			_context = context;
			_tag = tag;
		}
	}
}
