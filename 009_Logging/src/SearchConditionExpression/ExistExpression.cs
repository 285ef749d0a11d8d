/*
 * Node with an ordered, initially empty list of operands of any expression type; callers add to
 * the list, and the visitor interprets it.
 */
using System.Collections.Generic;

namespace Logging.SearchConditionExpression
{
  public class ExistExpression : IExpression
  {
    public override void Accept(IVisitor visitor)
    {
      visitor.Visit(this);
    }

    public LinkedList<IExpression> Operands { get; private set; }

    public ExistExpression()
    {
      Operands = new LinkedList<IExpression>();
    }
  }
}
