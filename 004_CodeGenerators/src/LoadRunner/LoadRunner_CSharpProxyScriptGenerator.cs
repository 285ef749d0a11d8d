/*
 * Generates LoadRunner C# script text that builds a CallFlowContextProxy from the escaped graph
 * file name and lr.get_master_host_name(). It then attaches handlers that forward log lines to
 * lr.log_message and metrics to lr.user_data_point with the event's key and value.
 */
using System.Text;

namespace CodeGenerators.LoadRunner
{
    public class LoadRunner_CSharpProxyScriptGenerator : CSharpProxyScriptGenerator
    {
        #region Constructors

        public LoadRunner_CSharpProxyScriptGenerator( CallFlowFramework.CallFlowGraph graph ) : base( graph )
        {
        }

        #endregion

        #region Public Methods

        public override void GenerateLoggingCode( int indent_level, StringBuilder sb )
        {
            // Doubled braces become the lambda's literal braces. No WaitUnitPassed handler is
            // emitted here.
            var log_data_event = string.Format( "{0}.LogDataAvailable += (s,e) => {{ lr.log_message( e.ToString() ); }}; ", ContextVariableName );
            var metric_event   = string.Format( "{0}.MetricAvailable  += (s,e) => {{ lr.user_data_point( e.Key, e.Value ); }}; ", ContextVariableName );

            AppendLine( indent_level, log_data_event, sb );
            AppendLine( indent_level, metric_event, sb );
            AppendLine( 0, string.Empty, sb );
        }

        public override void GenerateContextDeclaration( int indent_level, string graph_file_name, StringBuilder sb )
        {
            var context_call = string.Format( "CallFlowContextProxy {0} = new CallFlowContextProxy( \"{1}\", lr.get_master_host_name() );", ContextVariableName, EscapeString( graph_file_name ) );
            AppendLine( indent_level, context_call, sb );
            // The handlers are emitted right after the declaration, so calling GenerateLoggingCode
            // separately as well would subscribe each one twice.
            GenerateLoggingCode( indent_level, sb );
        }

        #endregion
    }
}
