/*
 * Abstract base for nodes that test categories; it adds no members.
 */
namespace Logging.SearchConditionExpression
{
  public abstract class CategoryExpression : IExpression
  {
  }
}
