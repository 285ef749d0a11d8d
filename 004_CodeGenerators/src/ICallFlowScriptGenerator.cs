/*
 * Defines the contract for turning a call-flow graph into script source text in a chosen target
 * language. Each method appends generated lines to a caller-owned StringBuilder at a given indent
 * level. Implementations emit the imports, context setup, step declarations, invocations and
 * teardown.
 */
using System.Text;

namespace CodeGenerators
{
	#region Public Types

    public enum ScriptLanguage
    {
        LoadRunner_CSharp,
        Java
    }
	
	#endregion
	
    public interface ICallFlowScriptGenerator
    {
		#region Properties
		
        ScriptLanguage Language { get; }
        string LineEnd          { get; set; }
		
		#endregion
		
		#region Methods
		
        void GenerateContextDeclaration( int indent_level, string graph_file_name, StringBuilder sb );
        void GenerateLoggingCode( int indent_level, StringBuilder sb );
        void GenerateActionDeclarations( int indent_level, StringBuilder sb );
        void GenerateContextTearDown( int indent_level, StringBuilder sb );
        void GenerateActionInvocations( int indent_level, StringBuilder sb );
        void GenerateImports( int indent_level, StringBuilder sb );
        
        void AppendLine( int indent_level, string line, StringBuilder sb );
		
		#endregion
    }
}
