/*
 * Abstract root of the search-condition tree; each node passes itself to a visitor through Accept.
 */
namespace Logging.SearchConditionExpression
{
  public abstract class IExpression
  {
    public abstract void Accept(IVisitor visitor);
  }
}
