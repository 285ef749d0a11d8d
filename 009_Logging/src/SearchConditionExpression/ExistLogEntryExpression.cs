/*
 * Log-entry node with an ordered, initially empty list of log-entry operands; callers add to the
 * list itself, since the property cannot be reassigned.
 */
using System.Collections.Generic;

namespace Logging.SearchConditionExpression
{
  public class ExistLogEntryExpression : LogEntryExpression
  {
    public override void Accept(IVisitor visitor)
    {
      visitor.Visit(this);
    }

    public LinkedList<LogEntryExpression> Operands { get; private set; }

    public ExistLogEntryExpression()
    {
      Operands = new LinkedList<LogEntryExpression>();
    }
  }
}
