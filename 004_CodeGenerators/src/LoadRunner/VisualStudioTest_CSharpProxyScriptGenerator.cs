/*
 * Generates C# test script text that builds a CallFlowContextProxy from the escaped graph file
 * name, with null as its second argument. Every log and metric event is written to the console
 * through e.ToString().
 */
using System;
using System.Text;

namespace CodeGenerators.LoadRunner
{
    public class VisualStudioTest_CSharpProxyScriptGenerator : CSharpProxyScriptGenerator
    {
        #region Constructors

        public VisualStudioTest_CSharpProxyScriptGenerator( CallFlowFramework.CallFlowGraph graph ) : base( graph )
        {
        }

        #endregion

        #region Public Methods

        public override void GenerateLoggingCode( int indent_level, StringBuilder sb )
        {
            // Both events share one handler body, so log and metric output differ only in the
            // event argument's ToString.
            var log_data_event = string.Format( "{0}.LogDataAvailable += (s,e) => {{ Console.WriteLine( e.ToString() ); }}; ", ContextVariableName );
            var metric_event   = string.Format( "{0}.MetricAvailable  += (s,e) => {{ Console.WriteLine( e.ToString() ); }}; ", ContextVariableName );

            AppendLine( indent_level, log_data_event, sb );
            AppendLine( indent_level, metric_event, sb );
            AppendLine( 0, string.Empty, sb );
        }

        public override void GenerateContextDeclaration( int indent_level, string graph_file_name, StringBuilder sb )
        {
            var context_call = string.Format( "CallFlowContextProxy {0} = new CallFlowContextProxy( \"{1}\", null );", ContextVariableName, EscapeString( graph_file_name ) );
            AppendLine( indent_level, context_call, sb );
            // The handlers are emitted straight after the declaration; calling GenerateLoggingCode
            // again would emit a second pair of subscriptions.
            GenerateLoggingCode( indent_level, sb );
        }

        #endregion
    }
}
