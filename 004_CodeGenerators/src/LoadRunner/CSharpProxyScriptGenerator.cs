/*
 * Produces C# source for a load-test script in which each call flow node becomes a proxy object
 * built from the node's settings. Every proxy is handed the shared context variable, and the
 * proxies are invoked in graph order before the context is closed. Each declaration method formats
 * one statement from the factory's properties, using the variable name assigned by the base
 * constructor, so the invocation lines refer to the same names. Texts that may hold paths or free
 * text pass through EscapeString before being quoted, and booleans are lowered to C# literals.
 * Nothing here enforces the order of the pieces. The context declaration must come before the
 * action declarations, and those before the invocations, because each later statement uses
 * variables the earlier ones declare.
 */
using System.Text;
using CallFlowFramework;
using System.Collections.Generic;
using CallFlowFramework.Factories;
using System;

namespace CodeGenerators.LoadRunner
{
    public abstract class CSharpProxyScriptGenerator : CallFlowScriptGeneratorBase, ICallFlowScriptGenerator
    {
        /// <summary>
        /// Subclasses emit the statement that declares the variable named by ContextVariableName,
        /// given the graph file name; every proxy statement passes that variable.
        /// </summary>
        public abstract void GenerateContextDeclaration( Int32 indent_level, String graph_file_name, StringBuilder sb );

        /// <summary>
        /// Emits nothing by default; subclasses may override it to add logging statements.
        /// </summary>
        public virtual void GenerateLoggingCode( Int32 indent_level, StringBuilder sb ) { }

        protected override void GenerateAnswerDeclaration( AnswerFactory factory, Int32 indent_level, StringBuilder sb )
        {
            String variable_name = GetVariableName( factory );
            // Timeouts are written as whole seconds because the cast truncates, so a timeout of
            // 2.9 seconds becomes TimeSpan.FromSeconds( 2 ).
            String line = String.Format( "AnswerProxy {0} = new AnswerProxy( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ) );", variable_name, factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds );
            this.AppendLine( indent_level, line, sb );
        }

        protected override void GenerateWaitForAnswerDeclaration( WaitForAnswerFactory factory, Int32 indent_level, StringBuilder sb )
        {
            String variable_name = GetVariableName( factory );
            String line = String.Format( "WaitForAnswerProxy {0} = new WaitForAnswerProxy( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ) );", variable_name, factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds );
            this.AppendLine( indent_level, line, sb );
        }

        protected override void GenerateTalkDeclaration( TalkFactory factory, Int32 indent_level, StringBuilder sb )
        {
            String variable_name = GetVariableName( factory );
            String constructor = String.Empty;

            // Picks the factory method by talk type and writes only the settings that type uses.
            switch( factory.TalkType )
            {
                case TalkType.DTMFDetector:
                    // bool.ToString gives "True" or "False", and ToLower turns it into a C#
                    // literal. The same lowering is used for every boolean argument below.
                    constructor = String.Format( "TalkProxy.CreateDTMFDetector( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", \"{4}\", {5}, {6} );", factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), factory.DTMFSequence, factory.SkipDTMF.ToString().ToLower(), factory.SkipSilence.ToString().ToLower() );
                    break;
                case TalkType.DTMFSender:
                    // Symbol duration and pause are written as whole milliseconds, truncated by
                    // the cast; for example, 80.6 ms becomes 80.
                    constructor = String.Format( "TalkProxy.CreateDTMFSender( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), {3}, \"{4}\", TimeSpan.FromMilliseconds( {5} ), TimeSpan.FromMilliseconds( {6} ) );", factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds, factory.OutOfBandDTMF.ToString().ToLower(), factory.DTMFSequence, ( Int32 )factory.DTMFSymbolDuration.TotalMilliseconds, ( Int32 )factory.DTMFPause.TotalMilliseconds );
                    break;
                case TalkType.TextToSpeech:
                    constructor = String.Format( "TalkProxy.CreateTextToSpeech( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", \"{4}\", {5}, {6} );", factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds, EscapeString( factory.TextToSpeechText ), factory.TextToSpeechVoiceName, factory.TextToSpeechRate, factory.TextToSpeechVolume );
                    break;
                case TalkType.VoiceRecorder:
                    // The fourth argument is the literal true, whatever the factory holds.
                    constructor = String.Format( "TalkProxy.CreateVoiceRecorder( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", {4}, {5}, {6} );", factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), true.ToString().ToLower(), factory.SkipDTMF.ToString().ToLower(), factory.SkipSilence.ToString().ToLower() );
                    break;
                case TalkType.VoiceSender:
                    constructor = String.Format( "TalkProxy.CreateVoiceSender( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", {4} );", factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToSend ), factory.LoopPlayback.ToString().ToLower() );
                    break;
                case TalkType.WaitForSilence:
                    // The silence and sound waits both pass SilenceDuration, truncated to whole
                    // seconds.
                    constructor = String.Format( "TalkProxy.CreateWaitForSilence( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", TimeSpan.FromSeconds( {4} ) );", factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), ( Int32 )factory.SilenceDuration.TotalSeconds );
                    break;
                case TalkType.WaitForSound:
                    constructor = String.Format( "TalkProxy.CreateWaitForSound( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", TimeSpan.FromSeconds( {4} ) );", factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), ( Int32 )factory.SilenceDuration.TotalSeconds );
                    break;
                case TalkType.WaitForPrompt:
                    constructor = String.Format( "TalkProxy.CreateWaitForPrompt( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", \"{4}\", {5} );", factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), EscapeString( factory.PatternFileName ), factory.FidelityThreshold );
                    break;
                case TalkType.WaitForPrompt2:
                    constructor = String.Format("TalkProxy.CreateWaitForPrompt2( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", \"{4}\", {5} );", factory.CallName, ContextVariableName, (Int32)factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), EscapeString( factory.PatternFileName ), factory.FidelityThreshold);
                    break;
                case TalkType.WaitForPrompts:
                    // Names are escaped one by one and joined with quote, comma, space, quote, so
                    // the quotes in the format string close the outer ends. The doubled braces
                    // give literal braces. The names a.wav and b.wav give new List<string>() {
                    // "a.wav", "b.wav" }, while an empty list gives { "" } with one empty string.
                    // Only this declaration needs System.Collections.Generic, which
                    // GenerateImports adds through _containsLists.
                    constructor = String.Format("TalkProxy.CreateWaitForPrompts( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", new List<string>() {{ \"{4}\" }}, {5} );", factory.CallName, ContextVariableName, (Int32)factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), String.Join("\", \"", factory.PatternFileNames.ConvertAll( EscapeString ) ), factory.FidelityThreshold);
                    break;
                case TalkType.PESQMark:
                    constructor = String.Format( "TalkProxy.CreatePESQMark( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", \"{4}\" );", factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), EscapeString( factory.PatternFileName ) );
                    break;
                case TalkType.CrossPESQMark:
                    constructor = String.Format( "TalkProxy.CreateCrossPESQMark( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", \"{4}\" );", factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), EscapeString( factory.PatternFileName ) );
                    break;
                case TalkType.Echo:
                    constructor = String.Format( "TalkProxy.CreateEcho( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ) );", factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds );
                    break;
                case TalkType.RTTTest:
                    constructor = String.Format( "TalkProxy.CreateRTTTest( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ) );", factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds );
                    break;
                default:
                    // For any other talk type the statement becomes, for example, TalkProxy talk_3
                    // = null; // not implemented yet. The semicolon ends the statement, so the
                    // text after it is only a comment in the script.
                    constructor = "null; // not implemented yet";
                    break;
            }

            // Every branch ends its constructor text with a semicolon, so this prefix only adds
            // the type and the variable name.
            String code_line = String.Format( "TalkProxy {0} = {1}", variable_name, constructor );
            this.AppendLine( indent_level, code_line, sb );
        }

        protected override void GenerateHangupDeclaration( HangupFactory factory, Int32 indent_level, StringBuilder sb )
        {
            String variable_name = GetVariableName( factory );
            String line = String.Format( "HangupProxy {0} = new HangupProxy( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ) );", variable_name, factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds );
            this.AppendLine( indent_level, line, sb );
        }

        protected override void GenerateHoldDeclaration( HoldFactory factory, Int32 indent_level, StringBuilder sb )
        {
            String variable_name = GetVariableName( factory );
            String line = String.Format( "HoldProxy {0} = new HoldProxy( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ) );", variable_name, factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds );
            this.AppendLine( indent_level, line, sb );
        }

        protected override void GenerateMakeCallDeclaration( MakeCallFactory factory, Int32 indent_level, StringBuilder sb )
        {
            String variable_name = GetVariableName( factory );
            // Unlike the other proxies, Extension comes before CallName, and the fifth argument is
            // the literal true.
            String line = String.Format( "MakeCallProxy {0} = new MakeCallProxy( \"{1}\", \"{2}\", {3}, TimeSpan.FromSeconds( {4} ), true, \"{5}\" );", variable_name, factory.Extension, factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds, EscapeString( factory.WholeCallRecordFileNamePrefix ) );
            this.AppendLine( indent_level, line, sb );
        }

        protected override void GenerateSmsDeclaration( SmsFactory factory, Int32 indent_level, StringBuilder sb )
        {
            String variable_name = GetVariableName( factory );
            // Remote number and message come before the context, as in the Sms node.
            String line = String.Format( "SmsProxy {0} = new SmsProxy( \"{1}\", \"{2}\", {3}, TimeSpan.FromSeconds( {4} ) );", variable_name, factory.RemoteNo, EscapeString( factory.Message ), ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds );
            this.AppendLine( indent_level, line, sb );
        }

        protected override void GenerateRegisterDeclaration( RegisterFactory factory, Int32 indent_level, StringBuilder sb )
        {
            String variable_name = GetVariableName( factory );
            // The register and wait-duration proxies take no call name, only the context and the
            // timeout.
            String line = String.Format( "RegisterProxy {0} = new RegisterProxy( {1}, TimeSpan.FromSeconds( {2} ) );", variable_name, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds );
            this.AppendLine( indent_level, line, sb );
        }

        protected override void GenerateUnholdDeclaration( UnholdFactory factory, Int32 indent_level, StringBuilder sb )
        {
            String variable_name = GetVariableName( factory );
            String line = String.Format( "UnholdProxy {0} = new UnholdProxy( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ) );", variable_name, factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds );
            this.AppendLine( indent_level, line, sb );
        }

        protected override void GenerateWaitDurationDeclaration( WaitDurationFactory factory, Int32 indent_level, StringBuilder sb )
        {
            String variable_name = GetVariableName( factory );
            String line = String.Format( "WaitDurationProxy {0} = new WaitDurationProxy( {1}, TimeSpan.FromSeconds( {2} ) );", variable_name, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds );
            this.AppendLine( indent_level, line, sb );
        }

        protected override void GenerateWaitForCallDeclaration( WaitForCallFactory factory, Int32 indent_level, StringBuilder sb )
        {
            String variable_name = GetVariableName( factory );
            // Besides the usual arguments, it passes the escaped WholeCallRecordFileNamePrefix, as
            // the make-call declaration does.
            String line = String.Format( "WaitForCallProxy {0} = new WaitForCallProxy( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ), \"{4}\" );", variable_name, factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds, EscapeString( factory.WholeCallRecordFileNamePrefix ) );
            this.AppendLine( indent_level, line, sb );
        }

        protected override void GenerateWaitForHangupDeclaration( WaitForHangupFactory factory, Int32 indent_level, StringBuilder sb )
        {
            String variable_name = GetVariableName( factory );
            String line = String.Format( "WaitForHangupProxy {0} = new WaitForHangupProxy( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ) );", variable_name, factory.CallName, ContextVariableName, ( Int32 )factory.Timeout.TotalSeconds );
            this.AppendLine( indent_level, line, sb );
        }

        /// <summary>
        /// Fixed for this class and every subclass.
        /// </summary>
        public ScriptLanguage Language
        {
            get
            {
                return ScriptLanguage.LoadRunner_CSharp;
            }
        }

        public void GenerateContextTearDown( Int32 indent_level, StringBuilder sb )
        {
            // With the default name this writes context.Close(); it belongs after the invocations,
            // because they still use the context.
            String context_tear_down = String.Format( "{0}.Close();", this.ContextVariableName );
            this.AppendLine( indent_level, context_tear_down, sb );
        }

        public void GenerateImports( Int32 indent_level, StringBuilder sb )
        {
            this.AppendLine( indent_level, "using CallFlowFramework;", sb );
            this.AppendLine( indent_level, "using CallFlowFramework.CrossDomainExecution;", sb );
            this.AppendLine(indent_level, "using CallFlowFramework.TelephonyConfigurations;", sb);

            // The list namespace is imported only when the base constructor found a WaitForPrompts
            // node, since only those declarations build a List<string>.
            if( _containsLists )
            {
                this.AppendLine( indent_level, "using System.Collections.Generic;", sb );
            }
        }

        /// <summary>
        /// Writes one Invoke statement per node, in the same enumeration order as the declarations,
        /// and reuses the names from the base constructor.
        /// </summary>
        public void GenerateActionInvocations( Int32 indent_level, StringBuilder sb )
        {
            String variable_name;
            String invoke_line;
            foreach ( CallFlowNodeFactory factory in this.Graph )
            {
                variable_name = GetVariableName( factory );
                // This test matches the one the base constructor uses to set _containsLists. In
                // the script, the as cast yields null if Invoke returns another result type.
                if( factory is TalkFactory && (factory as TalkFactory).TalkType == TalkType.WaitForPrompts)
                {
                    // Each WaitForPrompts node keeps its result in a variable named after its own.
                    invoke_line = String.Format( "var {0}_result = {0}.Invoke() as WaitForPromptsInvokeResult;", variable_name );
                }
                else
                {
                    // The return values of all other nodes are discarded.
                    invoke_line = String.Format( "{0}.Invoke();", variable_name );
                }
                this.AppendLine( indent_level, invoke_line, sb );
            }
        }

        /// <summary>
        /// All naming work happens in the base constructor, so once constructed the generator is
        /// ready for any Generate call.
        /// </summary>
        public CSharpProxyScriptGenerator( CallFlowGraph graph ) : base( graph )
        {
        }
    }
}
