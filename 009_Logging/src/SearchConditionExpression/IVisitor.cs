/*
 * Visitor over search condition expressions, with one Visit overload per concrete expression type.
 * The compiler picks the overload from the argument's static type, so every type listed here needs
 * its own handler in each implementation.
 */
namespace Logging.SearchConditionExpression
{
    public interface IVisitor
    {
        void Visit(NotExpression expression);
        void Visit(AnyExpression expression);
        void Visit(AnyLogEntryExpression expression);
        void Visit(AnyCategoryExpression expression);
        void Visit(ExistExpression expression);
        void Visit(ExistLogEntryExpression expression);
        void Visit(ExistCategoryExpression expression);
        void Visit(LogEntryPredicateExpression expression);
        void Visit(CategoryPredicateExpression expression);
    }
}
