/*
 * Comparison operators for search conditions, including equality, ordering, NotEqual, Contain and
 * NotContain.
 */
namespace Logging.SearchConditionExpression
{
    public enum ERelationalOperator
    {
        Equal, LessOrEqual, GreaterOrEqual, Less, Greater, Contain, NotContain, NotEqual
    }
}
