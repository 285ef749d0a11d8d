/*
 * Wraps exactly one operand expression, rejecting null, and passes itself to a visitor through
 * Accept.
 */
using System;

namespace Logging.SearchConditionExpression
{
  public class NotExpression : IExpression
  {
    public override void Accept(IVisitor visitor)
    {
      visitor.Visit(this);
    }
    public IExpression Operand { get; private set; }

    public NotExpression(IExpression operand)
    {
      if(ReferenceEquals(null, operand))
      {
        throw new ArgumentNullException("operand");
      }
      Operand = operand;
    }
  }
}
