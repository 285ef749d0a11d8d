/*
 * Generates LoadRunner C# script text declaring a CallFlowContext from the escaped graph file name
 * and lr.get_master_host_name(). Three event handlers follow: log data goes to lr.log_message,
 * metrics go to lr.user_data_point, and each WaitUnitPassed event calls lr.peek_events.
 */
using System.Text;

namespace CodeGenerators.LoadRunner
{
    public class LoadRunner_CSharpScriptGenerator : CSharpScriptGenerator
    {
        #region Constructors

        public LoadRunner_CSharpScriptGenerator( CallFlowFramework.CallFlowGraph graph ) : base( graph )
        {
        }

        #endregion

        #region Public Methods

        public override void GenerateLoggingCode( int indent_level, StringBuilder sb )
        {
            var log_data_event  = string.Format( "{0}.LogDataAvailable += (s,e) => {{ lr.log_message( e.ToString() ); }}; ", ContextVariableName );
            var metric_event    = string.Format( "{0}.MetricAvailable  += (s,e) => {{ lr.user_data_point( e.Key, e.Value ); }}; ", ContextVariableName );
            // This third handler sets this generator apart from
            // LoadRunner_CSharpProxyScriptGenerator, which subscribes only the first two events.
            var wait_unit_event = string.Format( "{0}.WaitUnitPassed   += (s,e) => {{ lr.peek_events(); }}; ", ContextVariableName );

            AppendLine( indent_level, log_data_event, sb );
            AppendLine( indent_level, metric_event, sb );
            AppendLine( indent_level, wait_unit_event, sb );
            AppendLine( 0, string.Empty, sb );
        }

        public override void GenerateContextDeclaration( int indent_level, string graph_file_name, StringBuilder sb )
        {
            var context_call = string.Format( "CallFlowContext {0} = new CallFlowContext( \"{1}\", lr.get_master_host_name() );", ContextVariableName, EscapeString( graph_file_name ) );
            AppendLine( indent_level, context_call, sb );
            // Emitting the handlers directly after the declaration attaches them before any
            // generated step statement runs. A separate GenerateLoggingCode call would duplicate
            // them.
            GenerateLoggingCode( indent_level, sb );
        }

        #endregion
    }
}
