/*
 * Emits the same context declaration and console logging as
 * VisualStudioTest_CSharpScriptGenerator. A CallFlowContext is built from the escaped graph file
 * name and null, then log and metric handlers write e.ToString() to the console.
 */
using System;
using System.Text;

namespace CodeGenerators.LoadRunner
{
    public class VisualStudio_CSharpScriptGenerator : CSharpScriptGenerator
    {
        #region Constructors

        public VisualStudio_CSharpScriptGenerator( CallFlowFramework.CallFlowGraph graph ) : base( graph )
        {
        }

        #endregion

        #region Public Methods

        public override void GenerateLoggingCode( int indent_level, StringBuilder sb )
        {
            var log_data_event = string.Format( "{0}.LogDataAvailable += (s,e) => {{ Console.WriteLine( e.ToString() ); }}; ", ContextVariableName );
            var metric_event   = string.Format( "{0}.MetricAvailable  += (s,e) => {{ Console.WriteLine( e.ToString() ); }}; ", ContextVariableName );

            AppendLine( indent_level, log_data_event, sb );
            AppendLine( indent_level, metric_event, sb );
            AppendLine( 0, string.Empty, sb );
        }

        public override void GenerateContextDeclaration( int indent_level, string graph_file_name, StringBuilder sb )
        {
            var context_call = string.Format( "CallFlowContext {0} = new CallFlowContext( \"{1}\", null );", ContextVariableName, EscapeString( graph_file_name ) );
            AppendLine( indent_level, context_call, sb );
            // Calling GenerateLoggingCode here puts the handlers in place before the generated
            // steps are declared or invoked.
            GenerateLoggingCode( indent_level, sb );
        }

        #endregion
    }
}
