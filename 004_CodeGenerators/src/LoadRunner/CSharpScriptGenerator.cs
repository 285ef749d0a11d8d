/*
 * Emits C# script statements for a call-flow graph. Each protected override turns one kind of step
 * factory into a single declaration statement that builds the matching node object from the step's
 * call name, the shared context variable and its timeout. GenerateActionInvocations then emits one
 * Invoke call per graph node, using the same GetVariableName names, so invocations refer to the
 * variables the declarations created. Every generated statement passes ContextVariableName, so the
 * context declaration must be emitted before any step declaration, and the Close call from
 * GenerateContextTearDown after the last invocation. Subclasses choose the context type and the
 * logging hooks.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace CodeGenerators.LoadRunner
{
    /// <summary>
    /// Abstract because the context declaration depends on the host.
    /// LoadRunner_CSharpScriptGenerator, VisualStudio_CSharpScriptGenerator and
    /// VisualStudioTest_CSharpScriptGenerator override only GenerateContextDeclaration and
    /// GenerateLoggingCode.
    /// </summary>
    public abstract class CSharpScriptGenerator : CallFlowScriptGeneratorBase, ICallFlowScriptGenerator
    {
        #region Constructors

        public CSharpScriptGenerator( CallFlowFramework.CallFlowGraph graph ) : base( graph )
        {
        }

        #endregion

        #region Abstract Methods

        /// <summary>
        /// An override must declare a variable named ContextVariableName, because every step
        /// statement generated below passes that name to its node constructor.
        /// </summary>
        public abstract void GenerateContextDeclaration( int indent_level, string graph_file_name, StringBuilder sb );

        /// <summary>
        /// Empty by default, so a subclass without event handlers emits nothing. The overriding
        /// subclasses call it from their GenerateContextDeclaration.
        /// </summary>
        public virtual void GenerateLoggingCode( int indent_level, StringBuilder sb ) { }

        #endregion

        #region Protected Methods

        protected override void GenerateAnswerDeclaration( CallFlowFramework.Factories.AnswerFactory factory, int indent_level, StringBuilder sb )
        {
            var variable_name = GetVariableName( factory );

            // The int cast truncates the timeout to whole seconds. A 2.9-second timeout is emitted
            // as TimeSpan.FromSeconds( 2 ), and anything under one second becomes 0.
            var answer_call = string.Format( "Answer {0} = new Answer( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ) );",
                variable_name, factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds );
            AppendLine( indent_level, answer_call, sb );
        }

        /// <summary>
        /// Same statement shape as Answer; only the node type name differs.
        /// </summary>
        protected override void GenerateWaitForAnswerDeclaration( CallFlowFramework.Factories.WaitForAnswerFactory factory, int indent_level, StringBuilder sb )
        {
            var variable_name = GetVariableName( factory );

            var wait_for_answer_call = string.Format( "WaitForAnswer {0} = new WaitForAnswer( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ) );",
                variable_name, factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds );
            AppendLine( indent_level, wait_for_answer_call, sb );
        }

        /// <summary>
        /// Picks one Talk factory method by TalkType. Each branch writes the call name, context and
        /// whole-second timeout first, then only the fields that talk type uses.
        /// </summary>
        protected override void GenerateTalkDeclaration( CallFlowFramework.Factories.TalkFactory factory, int indent_level, StringBuilder sb )
        {
            var variable_name = GetVariableName( factory );

            var talk_variable_instance = string.Empty;

            switch ( factory.TalkType )
            {
                case CallFlowFramework.Factories.TalkType.DTMFDetector:
                {
                    // Bools go through ToString().ToLower() because .NET prints True and False,
                    // which are not C# literals. The record file name is escaped before it is
                    // placed in quotes.
                    talk_variable_instance = string.Format( "Talk.CreateDTMFDetector( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", \"{4}\", {5}, {6} );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), factory.DTMFSequence, factory.SkipDTMF.ToString().ToLower(), factory.SkipSilence.ToString().ToLower() );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.DTMFSender:
                {
                    // Symbol duration and pause are truncated to whole milliseconds, so a 120.7 ms
                    // pause becomes TimeSpan.FromMilliseconds( 120 ). The out-of-band flag is an
                    // unquoted lowercase bool literal.
                    talk_variable_instance = string.Format( "Talk.CreateDTMFSender( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), {3}, \"{4}\", TimeSpan.FromMilliseconds( {5} ), TimeSpan.FromMilliseconds( {6} ) );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, factory.OutOfBandDTMF.ToString().ToLower(), factory.DTMFSequence, (int)factory.DTMFSymbolDuration.TotalMilliseconds, (int)factory.DTMFPause.TotalMilliseconds );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.TextToSpeech:
                {
                    var escaped_text = EscapeString( factory.TextToSpeechText );
                    // Rate and volume are inserted unquoted as literals from their ToString. Only
                    // the escaped text and the voice name are quoted.
                    talk_variable_instance = string.Format( "Talk.CreateTextToSpeech( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", \"{4}\", {5}, {6} );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, escaped_text, factory.TextToSpeechVoiceName, factory.TextToSpeechRate, factory.TextToSpeechVolume );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.VoiceRecorder:
                {
                    // The fourth argument is the fixed literal true, not a factory value. The two
                    // skip flags follow it as lowercase bools.
                    talk_variable_instance = string.Format( "Talk.CreateVoiceRecorder( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", {4}, {5}, {6} );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), true.ToString().ToLower(), factory.SkipDTMF.ToString().ToLower(), factory.SkipSilence.ToString().ToLower() );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.VoiceSender:
                {
                    // Here the quoted name is the escaped file to send, not a record file.
                    // LoopPlayback becomes the final lowercase bool.
                    talk_variable_instance = string.Format( "Talk.CreateVoiceSender( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", {4} );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToSend ), factory.LoopPlayback.ToString().ToLower() );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.WaitForSilence:
                {
                    // WaitForSilence and WaitForSound take the same arguments. SilenceDuration is
                    // truncated to whole seconds, so 1.5 s is emitted as 1.
                    talk_variable_instance = string.Format( "Talk.CreateWaitForSilence( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", TimeSpan.FromSeconds( {4} ) );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), (int)factory.SilenceDuration.TotalSeconds );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.WaitForSound:
                {
                    talk_variable_instance = string.Format( "Talk.CreateWaitForSound( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", TimeSpan.FromSeconds( {4} ) );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), (int)factory.SilenceDuration.TotalSeconds );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.WaitForPrompt:
                {
                    talk_variable_instance = string.Format( "Talk.CreateWaitForPrompt( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", \"{4}\", {5} );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), EscapeString( factory.PatternFileName ), factory.FidelityThreshold );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.WaitForPrompt2:
                {
                    // Same argument list as WaitForPrompt; only the factory method called differs.
                    talk_variable_instance = string.Format( "Talk.CreateWaitForPrompt2( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", \"{4}\", {5} );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), EscapeString( factory.PatternFileName ), factory.FidelityThreshold );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.WaitForPrompts:
                {
                    // Doubled braces in the format string emit a literal { and }. Joining the
                    // escaped pattern names with a quote-comma-quote separator inside the outer
                    // quotes yields one quoted element per name: names a.wav and b.wav give {
                    // "a.wav", "b.wav" }.
                    talk_variable_instance = string.Format( "Talk.CreateWaitForPrompts( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", new List<string>() {{ \"{4}\" }}, {5} );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), string.Join( "\", \"", factory.PatternFileNames.ConvertAll( EscapeString ) ), factory.FidelityThreshold );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.PESQMark:
                {
                    // PESQMark and CrossPESQMark share one argument list: the escaped recording
                    // file and the escaped pattern file.
                    talk_variable_instance = string.Format( "Talk.CreatePESQMark( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", \"{4}\" );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), EscapeString( factory.PatternFileName ) );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.CrossPESQMark:
                {
                    talk_variable_instance = string.Format( "Talk.CreateCrossPESQMark( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ), \"{3}\", \"{4}\" );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, EscapeString( factory.FileNameToRecord ), EscapeString( factory.PatternFileName ) );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.Echo:
                {
                    // Echo and RTTTest need only the three common arguments.
                    talk_variable_instance = string.Format( "Talk.CreateEcho( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ) );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds );
                    break;
                }

                case CallFlowFramework.Factories.TalkType.RTTTest:
                {
                    talk_variable_instance = string.Format( "Talk.CreateRTTTest( \"{0}\", {1}, TimeSpan.FromSeconds( {2} ) );", factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds );
                    break;
                }

                default:
                {
                    talk_variable_instance = "null; // not implemented yet";
                    break;
                }
            }

            // Every branch's text already ends with its semicolon, so this adds only the typed
            // variable and the equals sign, e.g. Talk talk1 = Talk.CreateEcho( ... );
            var talk_call = string.Format( "Talk {0} = {1}", variable_name, talk_variable_instance );
            AppendLine( indent_level, talk_call, sb );
        }

        protected override void GenerateHangupDeclaration( CallFlowFramework.Factories.HangupFactory factory, int indent_level, StringBuilder sb )
        {
            var variable_name = GetVariableName( factory );

            var hangup_call = string.Format( "Hangup {0} = new Hangup( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ) );",
                variable_name, factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds );
            AppendLine( indent_level, hangup_call, sb );
        }

        protected override void GenerateHoldDeclaration( CallFlowFramework.Factories.HoldFactory factory, int indent_level, StringBuilder sb )
        {
            var variable_name = GetVariableName( factory );

            var hold_call = string.Format( "Hold {0} = new Hold( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ) );",
                variable_name, factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds );
            AppendLine( indent_level, hold_call, sb );
        }

        protected override void GenerateMakeCallDeclaration( CallFlowFramework.Factories.MakeCallFactory factory, int indent_level, StringBuilder sb )
        {
            var variable_name    = GetVariableName( factory );

            // The extension comes before the call name, and the fifth constructor argument is
            // always the literal true. The whole-call recording prefix is escaped before quoting.
            var make_call        = string.Format( "MakeCall {0} = new MakeCall( \"{1}\", \"{2}\", {3}, TimeSpan.FromSeconds( {4} ), true, \"{5}\" );",
                variable_name, factory.Extension, factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, EscapeString( factory.WholeCallRecordFileNamePrefix ) );
            AppendLine( indent_level, make_call, sb );
        }

        protected override void GenerateSmsDeclaration( CallFlowFramework.Factories.SmsFactory factory, int indent_level, StringBuilder sb )
        {
            var variable_name    = GetVariableName( factory );

            // RemoteNo is placed inside quotes without escaping.
            var sms_call        = string.Format( "Sms {0} = new Sms( \"{1}\", \"{2}\", {3}, TimeSpan.FromSeconds( {4} ) );",
                variable_name, factory.RemoteNo, EscapeString( factory.Message ), ContextVariableName, (int)factory.Timeout.TotalSeconds );
            AppendLine( indent_level, sms_call, sb );
        }

        protected override void GenerateRegisterDeclaration( CallFlowFramework.Factories.RegisterFactory factory, int indent_level, StringBuilder sb )
        {
            var variable_name    = GetVariableName( factory );

            // Register and WaitDuration statements carry no call name: their constructors receive
            // only the context and the timeout.
            var register_call    = string.Format( "Register {0} = new Register( {1}, TimeSpan.FromSeconds( {2} ) );",
                variable_name, ContextVariableName, (int)factory.Timeout.TotalSeconds );
            AppendLine( indent_level, register_call, sb );
        }

        protected override void GenerateUnholdDeclaration( CallFlowFramework.Factories.UnholdFactory factory, int indent_level, StringBuilder sb )
        {
            var variable_name    = GetVariableName( factory );

            var unhold_call      = string.Format( "Unhold {0} = new Unhold( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ) );",
                variable_name, factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds );
            AppendLine( indent_level, unhold_call, sb );
        }

        protected override void GenerateWaitDurationDeclaration( CallFlowFramework.Factories.WaitDurationFactory factory, int indent_level, StringBuilder sb )
        {
            var variable_name = GetVariableName( factory );

            var wait_duration_call = string.Format( "WaitDuration {0} = new WaitDuration( {1}, TimeSpan.FromSeconds( {2} ) );",
                variable_name, ContextVariableName, (int)factory.Timeout.TotalSeconds );
            AppendLine( indent_level, wait_duration_call, sb );
        }

        protected override void GenerateWaitForCallDeclaration( CallFlowFramework.Factories.WaitForCallFactory factory, int indent_level, StringBuilder sb )
        {
            var variable_name      = GetVariableName( factory );
            // Like MakeCall, it passes the escaped whole-call recording prefix as the last
            // argument.
            var wait_for_call      = string.Format( "WaitForCall {0} = new WaitForCall( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ), \"{4}\" );",
                variable_name, factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds, EscapeString( factory.WholeCallRecordFileNamePrefix ) );
            AppendLine( indent_level, wait_for_call, sb );
        }

        protected override void GenerateWaitForHangupDeclaration( CallFlowFramework.Factories.WaitForHangupFactory factory, int indent_level, StringBuilder sb )
        {
            var variable_name       = GetVariableName( factory );
            var wait_for_hangup_call = string.Format( "WaitForHangup {0} = new WaitForHangup( \"{1}\", {2}, TimeSpan.FromSeconds( {3} ) );",
                variable_name, factory.CallName, ContextVariableName, (int)factory.Timeout.TotalSeconds );
            AppendLine( indent_level, wait_for_hangup_call, sb );
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The property is not virtual. As a result, the Visual Studio generators derived from this
        /// class also report LoadRunner_CSharp.
        /// </summary>
        public ScriptLanguage Language
        {
            get { return ScriptLanguage.LoadRunner_CSharp; }
        }

        public void GenerateContextTearDown( int indent_level, StringBuilder sb )
        {
            // Emitted after the invocations, because every declared step was constructed with this
            // context.
            var close_context_call = string.Format( "{0}.Close();", ContextVariableName );
            AppendLine( indent_level, close_context_call, sb );
        }

        /// <summary>
        /// The three framework namespaces are always emitted. WaitForPrompts declarations write new
        /// List&lt;string&gt;(), which needs the generic collections namespace in scope in the
        /// generated script.
        /// </summary>
        public void GenerateImports( int indent_level, StringBuilder sb )
        {
            AppendLine( indent_level, "using CallFlowFramework;", sb );
            AppendLine( indent_level, "using CallFlowFramework.Nodes;", sb );
            AppendLine( indent_level, "using CallFlowFramework.TelephonyConfigurations;", sb );
            // The generic collections import is added only when _containsLists is set.
            if ( _containsLists )
                AppendLine( indent_level, "using System.Collections.Generic;", sb );
        }

        /// <summary>
        /// Emits one statement per node, in the graph's enumeration order. Each statement uses the
        /// GetVariableName name, so it calls the object its declaration created.
        /// </summary>
        public void GenerateActionInvocations( int indent_level, StringBuilder sb )
        {
            foreach ( var node in Graph )
            {
                var variable_name = GetVariableName( node );
                var invoke_node_call = string.Empty;
                // A WaitForPrompts step stores its result in a variable named after the step's own.
                if ( node is CallFlowFramework.Factories.TalkFactory && ( node as CallFlowFramework.Factories.TalkFactory ).TalkType == CallFlowFramework.Factories.TalkType.WaitForPrompts )
                {
                    // For a step variable named talk1 this yields var talk1_result =
                    // talk1.Invoke() as WaitForPromptsInvokeResult. The as cast yields null if
                    // Invoke returns another type.
                    invoke_node_call = string.Format( "var {0}_result = {0}.Invoke() as WaitForPromptsInvokeResult;", variable_name );
                }
                else
                {
                    invoke_node_call = string.Format( "{0}.Invoke();", variable_name );
                }

                AppendLine( indent_level, invoke_node_call, sb );
            }
        }

        #endregion
    }
}
