/*
 * Category node holding an ordered, initially empty list of category operands; Accept passes the
 * node to the visitor, which decides how they combine.
 */
using System.Collections.Generic;

namespace Logging.SearchConditionExpression
{
  public class AnyCategoryExpression : CategoryExpression
  {
    public override void Accept(IVisitor visitor)
    {
      visitor.Visit(this);
    }

    public LinkedList<CategoryExpression> Operands { get; private set; }

    public AnyCategoryExpression()
    {
      Operands = new LinkedList<CategoryExpression>();
    }
  }
}
