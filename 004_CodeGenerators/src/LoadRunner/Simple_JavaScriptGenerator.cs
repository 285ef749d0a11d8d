/*
 * Generates Java script text. The context is a CallFlowContext built from the escaped graph file
 * name with null as its second argument. The logging code subscribes lambdas that print each
 * event's key and value with System.out.printf.
 */
using System.Text;

namespace CodeGenerators.LoadRunner
{
    public class Simple_JavaScriptGenerator : JavaScriptGenerator
    {
        #region Constructors

        public Simple_JavaScriptGenerator( CallFlowFramework.CallFlowGraph graph ) : base( graph )
        {
        }

        #endregion

        #region Public Methods

        public override void GenerateLoggingCode( int indent_level, StringBuilder sb )
        {
            // The Java lambdas receive key, value and node name, but only key and value are
            // printed.
            var log_data_event  = string.Format( "{0}.SubscribeToLogDataAvailableEvent((key, value, node_name) -> System.out.printf(\"%s : %s\", key, value));", ContextVariableName);
            // The metric value is a double, so it is printed with the %f format.
            var metric_event    = string.Format( "{0}.SubscribeToMetricAvailableEvent((key, value, node_name) -> System.out.printf(\"%s : %f\", key, value));", ContextVariableName);

            AppendLine( indent_level, log_data_event, sb );
            AppendLine( indent_level, metric_event, sb );
            AppendLine( 0, string.Empty, sb );
        }

        /// <summary>
        /// Unlike the C# generators, this declaration does not call GenerateLoggingCode. The printf
        /// subscriptions appear only if the caller invokes it separately.
        /// </summary>
        public override void GenerateContextDeclaration( int indent_level, string graph_file_name, StringBuilder sb )
        {
            var context_call = string.Format( "CallFlowContext {0} = new CallFlowContext( \"{1}\", null );", ContextVariableName, EscapeString( graph_file_name ) );
            AppendLine( indent_level, context_call, sb );
        }

        #endregion
    }
}
