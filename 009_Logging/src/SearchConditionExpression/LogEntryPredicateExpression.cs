/*
 * Leaf node that compares one of the eleven log-entry fields with a constant through a relational
 * operator. All three values are fixed by the constructor and read by a visitor reached through
 * Accept.
 */
using System;

namespace Logging.SearchConditionExpression
{
  public class LogEntryPredicateExpression : LogEntryExpression
  {
    public LogEntryPredicateExpression(ELogEntryField eField,
                                       ERelationalOperator eRelation,
                                       object oConstant)
    {
      // Only a null constant is rejected; whether its type suits the chosen field is left to the
      // visitor.
      if(ReferenceEquals(null, oConstant))
      {
        throw new ArgumentNullException("oConstant");
      }

      Field = eField;
      Relation = eRelation;
      Constant = oConstant;
    }

    public ELogEntryField Field { get; private set; }
    public ERelationalOperator Relation { get; private set; }
    public object Constant { get; private set; }

    public override void Accept(IVisitor visitor)
    {
      visitor.Visit(this);
    }

    public enum ELogEntryField
    {
      Message,
      Tag,
      Timestamp,
      Date,
      ThreadId,
      ThreadName,
      WindowsIdentity,
      MethodName,
      ClassName,
      AssemblyName,
      SessionId,
    }
  }
}
