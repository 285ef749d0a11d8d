/*
 * Leaf node that compares one category field with a constant through a relational operator. All
 * three values are fixed by the constructor and read by a visitor reached through Accept.
 */
using System;

namespace Logging.SearchConditionExpression
{
  public class CategoryPredicateExpression : CategoryExpression
  {
    public CategoryPredicateExpression(ECategoryField eField,
                                       ERelationalOperator eRelation,
                                       object oConstant)
    {
      // A null constant is rejected, so visitors can rely on Constant being non-null; its type is
      // not checked against the field.
      if (ReferenceEquals(null, oConstant))
      {
        throw new ArgumentNullException("oConstant");
      }

      Field = eField;
      Relation = eRelation;
      Constant = oConstant;
    }

    public ECategoryField Field { get; private set; }
    public ERelationalOperator Relation { get; private set; }
    public object Constant { get; private set; }

    public override void Accept(IVisitor visitor)
    {
      visitor.Visit(this);
    }

    public enum ECategoryField
    {
      Category,
      CategoryId,
    }
  }
}
