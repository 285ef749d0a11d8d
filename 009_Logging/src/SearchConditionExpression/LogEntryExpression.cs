/*
 * Abstract base for nodes that test log-entry fields; it adds no members.
 */
namespace Logging.SearchConditionExpression
{
  public abstract class LogEntryExpression : IExpression
  {
  }
}
