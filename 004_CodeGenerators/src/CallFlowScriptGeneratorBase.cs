/*
 * Turns a call flow graph into lines of script source text and leaves the exact syntax of each
 * node's declaration to subclasses. The constructor walks the graph once and gives every node a
 * unique variable name, built from a base name and a counter kept for each node type. It also
 * records whether any talk node waits for several prompts. GenerateActionDeclarations later walks
 * the same graph in the same order and hands each node to the abstract method for its type.
 * Subclasses look names up through GetVariableName, so declarations and later references agree,
 * and every emitted line goes through AppendLine.
 */
using System.Text;
using CallFlowFramework;
using CallFlowFramework.Factories;
using System;
using System.Collections.Generic;

namespace CodeGenerators
{
    public abstract class CallFlowScriptGeneratorBase
    {
        /// <summary>
        /// Base names keyed by the exact runtime type of a factory, filled once by the static
        /// constructor and shared by all instances. A graph node whose type is not a key here makes
        /// the instance constructor throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<Type, string> _defaultVariableNames;
        /// <summary>
        /// Count of nodes named so far for each type, starting at zero in every instance, so
        /// numbering restarts with each graph.
        /// </summary>
        private Dictionary<Type, Int32> _varCounterMap;
        /// <summary>
        /// Maps each node object to its variable name; filled by the constructor and read by
        /// GetVariableName.
        /// </summary>
        private Dictionary<CallFlowNodeFactory, string> _varMap;
        /// <summary>
        /// Set by the constructor when any talk node uses TalkType.WaitForPrompts; subclasses read
        /// it to decide whether the generated script needs list support.
        /// </summary>
        protected Boolean _containsLists = false;

        static CallFlowScriptGeneratorBase()
        {
            _defaultVariableNames = new Dictionary<Type, string>();
            _defaultVariableNames.Add(typeof(AnswerFactory), @"answer");
            _defaultVariableNames.Add(typeof(WaitForAnswerFactory), @"wait_for_answer");
            _defaultVariableNames.Add(typeof(TalkFactory), @"talk");
            _defaultVariableNames.Add(typeof(HangupFactory), @"hang_up");
            _defaultVariableNames.Add(typeof(HoldFactory), @"hold");
            _defaultVariableNames.Add(typeof(MakeCallFactory), @"make_call");
            _defaultVariableNames.Add(typeof(SmsFactory), @"sms");
            _defaultVariableNames.Add(typeof(RegisterFactory), @"register");
            _defaultVariableNames.Add(typeof(UnholdFactory), @"unhold");
            _defaultVariableNames.Add(typeof(WaitDurationFactory), @"wait_duration");
            _defaultVariableNames.Add(typeof(WaitForHangupFactory), @"wait_for_hangup");
            _defaultVariableNames.Add(typeof(WaitForCallFactory), @"wait_for_call");
        }

        /// <summary>
        /// Writes one tab per indent level, and none when the level is zero or negative, then the
        /// line and LineEnd. For example, level 2 and "x();" give two tabs, then x(); and CR LF
        /// with the default LineEnd.
        /// </summary>
        public virtual void AppendLine( Int32 indent_level, String line, StringBuilder sb )
        {
            for( Int32 i = 0; i < indent_level; i ++ )
            {
                sb.Append( "\t" );
            }

            sb.AppendFormat( "{0}{1}", line, LineEnd );
        }

        /// <summary>
        /// Escapes backslashes, quotes, line breaks and tabs so a text, file name or path (a
        /// Windows path keeps its backslashes) can stand inside a quoted C# or Java string literal
        /// of the script.
        /// </summary>
        protected static String EscapeString( String text )
        {
            // Backslashes are doubled first, because the backslashes added for quotes and control
            // characters would otherwise be doubled again. For example, C:\a"b becomes C:\\a\"b,
            // and null becomes an empty string.
            return ( text ?? String.Empty ).Replace( "\\", "\\\\" ).Replace( "\"", "\\\"" ).Replace( "\r", "\\r" ).Replace( "\n", "\\n" ).Replace( "\t", "\\t" );
        }

        /// <summary>
        /// Throws KeyNotFoundException for a factory that was not in the graph when this generator
        /// was constructed.
        /// </summary>
        public String GetVariableName( CallFlowNodeFactory factory )
        {
            return _varMap[factory];
        }

        /// <summary>
        /// Appended after every line by AppendLine; the constructor sets it to CR LF, and a caller
        /// can change it before generating.
        /// </summary>
        public String LineEnd
        {
            get;
            set;
        }

        /// <summary>
        /// Set only by the constructor; naming and declaration output both enumerate this same
        /// graph.
        /// </summary>
        public CallFlowGraph Graph
        {
            get;
            private set;
        }

        /// <summary>
        /// Name of the variable that generated statements pass as their context argument; it
        /// defaults to "context".
        /// </summary>
        public String ContextVariableName
        {
            get;
            set;
        }

        /// <summary>
        /// Walks the graph in its enumeration order, so declarations come out in the order in which
        /// names were numbered. Each type test is a separate if, not an else-if, so a node goes to
        /// every method whose type it matches, and a node matching none emits nothing.
        /// </summary>
        public void GenerateActionDeclarations( Int32 indent_level, StringBuilder sb )
        {
            foreach( CallFlowNodeFactory factory in Graph )
            {
                if( factory is AnswerFactory )
                {
                    GenerateAnswerDeclaration( factory as AnswerFactory, indent_level, sb );
                }

                if( factory is WaitForAnswerFactory )
                {
                    GenerateWaitForAnswerDeclaration( factory as WaitForAnswerFactory, indent_level, sb );
                }

                if( factory is TalkFactory )
                {
                    GenerateTalkDeclaration( factory as TalkFactory, indent_level, sb );
                }

                if( factory is HangupFactory )
                {
                    GenerateHangupDeclaration( factory as HangupFactory, indent_level, sb );
                }

                if( factory is HoldFactory )
                {
                    GenerateHoldDeclaration( factory as HoldFactory, indent_level, sb );
                }

                if( factory is MakeCallFactory )
                {
                    GenerateMakeCallDeclaration( factory as MakeCallFactory, indent_level, sb );
                }

                if( factory is SmsFactory )
                {
                    GenerateSmsDeclaration( factory as SmsFactory, indent_level, sb );
                }

                if( factory is RegisterFactory )
                {
                    GenerateRegisterDeclaration( factory as RegisterFactory, indent_level, sb );
                }

                if( factory is UnholdFactory )
                {
                    GenerateUnholdDeclaration( factory as UnholdFactory, indent_level, sb );
                }

                if( factory is WaitDurationFactory )
                {
                    GenerateWaitDurationDeclaration( factory as WaitDurationFactory, indent_level, sb );
                }

                if( factory is WaitForHangupFactory )
                {
                    GenerateWaitForHangupDeclaration( factory as WaitForHangupFactory, indent_level, sb );
                }



                if( factory is WaitForCallFactory )
                {
                    GenerateWaitForCallDeclaration( factory as WaitForCallFactory, indent_level, sb );
                }
            }
        }

        /// <summary>
        /// Each implementation appends the declaration for one node at the given indent and takes
        /// the node's name from GetVariableName.
        /// </summary>
        protected abstract void GenerateAnswerDeclaration( AnswerFactory factory, Int32 indent_level, StringBuilder sb );
        protected abstract void GenerateWaitForAnswerDeclaration( WaitForAnswerFactory factory, Int32 indent_level, StringBuilder sb );
        protected abstract void GenerateTalkDeclaration( TalkFactory factory, Int32 indent_level, StringBuilder sb );
        protected abstract void GenerateHangupDeclaration( HangupFactory factory, Int32 indent_level, StringBuilder sb );
        protected abstract void GenerateHoldDeclaration( HoldFactory factory, Int32 indent_level, StringBuilder sb );
        protected abstract void GenerateMakeCallDeclaration( MakeCallFactory factory, Int32 indent_level, StringBuilder sb );
        protected abstract void GenerateSmsDeclaration( SmsFactory factory, Int32 indent_level, StringBuilder sb );
        protected abstract void GenerateRegisterDeclaration( RegisterFactory factory, Int32 indent_level, StringBuilder sb );
        protected abstract void GenerateUnholdDeclaration( UnholdFactory factory, Int32 indent_level, StringBuilder sb );
        protected abstract void GenerateWaitDurationDeclaration( WaitDurationFactory factory, Int32 indent_level, StringBuilder sb );
        protected abstract void GenerateWaitForHangupDeclaration( WaitForHangupFactory factory, Int32 indent_level, StringBuilder sb );
        protected abstract void GenerateWaitForCallDeclaration( WaitForCallFactory factory, Int32 indent_level, StringBuilder sb );

        

        /// <summary>
        /// Every type listed in _defaultVariableNames also needs a counter entry here, or the
        /// increment in the loop below throws KeyNotFoundException.
        /// </summary>
        public CallFlowScriptGeneratorBase( CallFlowGraph graph )
        {
            _varCounterMap = new Dictionary<Type, Int32>();
            _varCounterMap.Add( typeof( AnswerFactory ), 0 );
            _varCounterMap.Add( typeof( WaitForAnswerFactory ), 0 );
            _varCounterMap.Add( typeof( HangupFactory ), 0 );
            _varCounterMap.Add( typeof( HoldFactory ), 0 );
            _varCounterMap.Add( typeof( MakeCallFactory ), 0 );
            _varCounterMap.Add( typeof( SmsFactory ), 0 );
            _varCounterMap.Add( typeof( RegisterFactory ), 0 );
            _varCounterMap.Add( typeof( UnholdFactory ), 0 );
            _varCounterMap.Add( typeof( WaitDurationFactory ), 0 );
            _varCounterMap.Add( typeof( TalkFactory ), 0 );
            _varCounterMap.Add( typeof( WaitForHangupFactory ), 0 );
            _varCounterMap.Add( typeof( WaitForCallFactory ), 0 );
            
            _varMap = new Dictionary<CallFlowNodeFactory, string>();
            this.Graph = graph;

            // setting variable names for this generation
            String default_name;
            Int32 var_counter;
            String actual_name;

            // Counters are pre-incremented, so numbering starts at 1: a graph with answer, talk
            // and talk nodes yields answer_1, talk_1 and talk_2. Lookups use the exact runtime
            // type, so a subclass of a listed factory is not found. Meeting the same node object
            // twice makes the Add throw ArgumentException.
            foreach( CallFlowNodeFactory node in graph )
            {
                default_name = ( _defaultVariableNames[node.GetType()] );
                var_counter = ( ++ _varCounterMap[node.GetType()] );
                actual_name = String.Format( @"{0}_{1}", default_name, var_counter );
                _varMap.Add( node, actual_name );

                if (node is TalkFactory && (node as TalkFactory).TalkType == TalkType.WaitForPrompts)
                {
                    _containsLists = true;
                }
            }

            // These defaults are set after naming, and the naming loop does not depend on them.
            this.LineEnd = "\r\n";
            this.ContextVariableName = @"context";
        }

    }
}
