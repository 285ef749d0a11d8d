/*
 * Turns a call-flow graph into the text of a Java script, one line at a time, into a
 * caller-supplied StringBuilder. Each step type in the graph has its own override that writes a
 * typed Java variable built from that step's settings. GenerateActionInvocations then writes one
 * Invoke line per step, using the same GetVariableName result, so each call refers to a variable
 * declared earlier. Every line goes through AppendLine, which sets the indentation and the line
 * ending. Context setup is abstract and left to subclasses, while the teardown line, the import
 * line and the empty logging hook are fixed here.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CodeGenerators.LoadRunner
{
    public abstract class JavaScriptGenerator : CallFlowScriptGeneratorBase, ICallFlowScriptGenerator
    {
        /// <summary>
        /// Not virtual, so every subclass reports Java whatever context declaration it writes.
        /// </summary>
        public ScriptLanguage Language { get { return ScriptLanguage.Java; } }

        /// <summary>
        /// Nothing is kept in this class; the graph goes straight to the base constructor.
        /// </summary>
        public JavaScriptGenerator( CallFlowFramework.CallFlowGraph graph )
            : base( graph )
        {
        }

        // ICallFlowScriptGenerator implementation

        public override void AppendLine( int indent_level, string line, StringBuilder sb )
        {
            // Indentation is four spaces per level, so level 2 gives eight spaces and level 0
            // gives none; a negative level makes PadRight throw ArgumentOutOfRangeException.
            sb.Append( "".PadRight( 4 * indent_level ) );
            // The line is passed as a format argument, not as the format itself, so braces in the
            // generated Java are copied unchanged instead of being read as placeholders; LineEnd
            // from the base ends every line.
            sb.AppendFormat( "{0}{1}", line, LineEnd );
        }

        /// <summary>
        /// Every generated constructor and the teardown line pass ContextVariableName, so the Java
        /// only compiles if whatever a subclass writes here declares that name before the steps use
        /// it.
        /// </summary>
        public abstract void GenerateContextDeclaration( int indent_level, string graph_file_name, StringBuilder sb );

        public void GenerateContextTearDown( int indent_level, StringBuilder sb )
        {
            // With ContextVariableName "ctx" this writes ctx.Close(); at the given indent.
            string content = String.Format( "{0}.Close();", ContextVariableName );

            AppendLine( indent_level, content, sb );
        }

        public void GenerateImports( int indent_level, StringBuilder sb )
        {
            // The output is one fixed wildcard import, and only the indent level changes it.
            AppendLine( indent_level, "import LanmeBexVoiceJava.*;", sb );
        }

        /// <summary>
        /// Writes nothing here; a subclass that needs logging statements overrides it.
        /// </summary>
        public virtual void GenerateLoggingCode( int indent_level, StringBuilder sb )
        {
        }

        public void GenerateActionInvocations( int indent_level, StringBuilder sb )
        {
            // Declared once outside the loop and overwritten on each pass, so a value never
            // carries from one step to the next.
            String variable_name;
            String invoke_line;

            // Steps are written in the order the graph enumerates its factories, one Invoke line
            // per factory. An empty graph therefore writes nothing.
            foreach ( CallFlowFramework.CallFlowNodeFactory factory in Graph )
            {
                // Every declaration override below names its variable through GetVariableName on
                // the same factory, which is what ties this Invoke line to the variable that the
                // declaration created.
                variable_name = GetVariableName( factory );

                // Only a WaitForPrompts talk step keeps its result, cast to
                // WaitForPromptsInvokeResult in a variable named after the step's own; every other
                // step is invoked and its result discarded.
                if ( factory is CallFlowFramework.Factories.TalkFactory &&
                     ( factory as CallFlowFramework.Factories.TalkFactory ).TalkType == CallFlowFramework.Factories.TalkType.WaitForPrompts )
                {
                    invoke_line = String.Format( "WaitForPromptsInvokeResult {0}_result = ( WaitForPromptsInvokeResult ){0}.Invoke();",
                                                 variable_name );
                }
                else
                {
                    // For a step whose variable is "hang1" this writes hang1.Invoke(); and does
                    // not keep the return value.
                    invoke_line = String.Format( "{0}.Invoke();", variable_name );
                }

                AppendLine( indent_level, invoke_line, sb );
            }
        }

        protected override void GenerateAnswerDeclaration( CallFlowFramework.Factories.AnswerFactory factory,
                                                           int indent_level,
                                                           StringBuilder sb )
        {
            string variable_name = GetVariableName( factory );
            // CallName goes inside the quotes without EscapeString, so it is written exactly as
            // stored, unlike the file names in the Talk steps.
            string generator_method_call = "Answer {0} = new Answer( \"{1}\", {2}, {3} );";
            // The int cast cuts Timeout to whole seconds: 2.9 s becomes 2 and anything under one
            // second becomes 0. Every declaration in this class writes its timeout the same way.
            string content = String.Format( generator_method_call,
                                            variable_name, // 0
                                            factory.CallName, // 1
                                            ContextVariableName, // 2
                                            ( int )factory.Timeout.TotalSeconds ); // 3

            AppendLine( indent_level, content, sb );
        }

        protected override void GenerateWaitForAnswerDeclaration( CallFlowFramework.Factories.WaitForAnswerFactory factory,
                                                                  int indent_level,
                                                                  StringBuilder sb )
        {
            string variable_name = GetVariableName( factory );
            // Same argument shape as Answer: quoted call name, context, then the timeout in whole
            // seconds.
            string generator_method_call = "WaitForAnswer {0} = new WaitForAnswer( \"{1}\", {2}, {3} );";
            string content = String.Format( generator_method_call,
                                            variable_name, // 0
                                            factory.CallName, // 1
                                            ContextVariableName, // 2
                                            ( int )factory.Timeout.TotalSeconds ); // 3

            AppendLine( indent_level, content, sb );
        }

        protected override void GenerateTalkDeclaration( CallFlowFramework.Factories.TalkFactory factory,
                                                         int indent_level,
                                                         StringBuilder sb )
        {
            // Talk steps all share the Java type Talk and differ only in which static factory
            // method on Talk builds them.
            string variable_name = GetVariableName( factory );
            string generator_method_call = String.Empty;

            // Each branch builds a complete factory call that ends in its own semicolon; the "Talk
            // name =" prefix is added after the switch.
            switch ( factory.TalkType )
            {
                case CallFlowFramework.Factories.TalkType.DTMFDetector:
                    // Booleans go through ToString().ToLower() because .NET prints True and False
                    // while Java needs true and false. DTMFSequence is quoted but not escaped, and
                    // only the record file name goes through EscapeString.
                    generator_method_call = String.Format( "Talk.CreateDTMFDetector( \"{0}\", {1}, {2}, \"{3}\", \"{4}\", {5}, {6} );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds, // 2
                                                           EscapeString( factory.FileNameToRecord ), // 3
                                                           factory.DTMFSequence, // 4
                                                           factory.SkipDTMF.ToString().ToLower(), // 5
                                                           factory.SkipSilence.ToString().ToLower() ); // 6
                    break;
                case CallFlowFramework.Factories.TalkType.DTMFSender:
                    // Here the out-of-band flag comes fourth, ahead of the sequence. Symbol
                    // duration and pause are written in whole milliseconds, so 80.6 ms becomes 80.
                    generator_method_call = String.Format( "Talk.CreateDTMFSender( \"{0}\", {1}, {2}, {3}, \"{4}\", {5}, {6} );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds, // 2
                                                           factory.OutOfBandDTMF.ToString().ToLower(), // 3
                                                           factory.DTMFSequence, // 4
                                                           ( int )factory.DTMFSymbolDuration.TotalMilliseconds, // 5
                                                           ( int )factory.DTMFPause.TotalMilliseconds ); // 6
                    break;
                case CallFlowFramework.Factories.TalkType.TextToSpeech:
                    // Voice name, rate and volume are written as they stand. The text and voice
                    // name go inside quotes; quotes and backslashes in the text are escaped.
                    generator_method_call = String.Format( "Talk.CreateTextToSpeech( \"{0}\", {1}, {2}, \"{3}\", \"{4}\", {5}, {6} );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds, // 2
                                                           EscapeString( factory.TextToSpeechText ), // 3
                                                           factory.TextToSpeechVoiceName, // 4
                                                           factory.TextToSpeechRate, // 5
                                                           factory.TextToSpeechVolume ); // 6
                    break;
                case CallFlowFramework.Factories.TalkType.VoiceRecorder:
                    // The fifth argument is always the literal true rather than a factory setting.
                    // It is followed by the skip-DTMF and skip-silence flags as lowercase
                    // booleans.
                    generator_method_call = String.Format( "Talk.CreateVoiceRecorder( \"{0}\", {1}, {2}, \"{3}\", {4}, {5}, {6} );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds, // 2
                                                           EscapeString( factory.FileNameToRecord ), // 3
                                                           "true", // 4
                                                           factory.SkipDTMF.ToString().ToLower(), // 5
                                                           factory.SkipSilence.ToString().ToLower() ); // 6
                    break;
                case CallFlowFramework.Factories.TalkType.VoiceSender:
                    // The file to send takes the place that other Talk steps give to the file to
                    // record. LoopPlayback becomes a bare true or false.
                    generator_method_call = String.Format( "Talk.CreateVoiceSender( \"{0}\", {1}, {2}, \"{3}\", {4} );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds, // 2
                                                           EscapeString( factory.FileNameToSend ), // 3
                                                           factory.LoopPlayback.ToString().ToLower() ); // 4
                    break;
                case CallFlowFramework.Factories.TalkType.WaitForSilence:
                    // SilenceDuration is cut to whole seconds like the timeout, so 1.5 s becomes 1
                    // and 0.4 s becomes 0.
                    generator_method_call = String.Format( "Talk.CreateWaitForSilence( \"{0}\", {1}, {2}, \"{3}\", {4} );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds, // 2
                                                           EscapeString( factory.FileNameToRecord ), // 3
                                                           ( int )factory.SilenceDuration.TotalSeconds ); // 4
                    break;
                case CallFlowFramework.Factories.TalkType.WaitForSound:
                    // Same argument shape and values as WaitForSilence; only the Talk factory
                    // method differs.
                    generator_method_call = String.Format( "Talk.CreateWaitForSound( \"{0}\", {1}, {2}, \"{3}\", {4} );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds, // 2
                                                           EscapeString( factory.FileNameToRecord ), // 3
                                                           ( int )factory.SilenceDuration.TotalSeconds ); // 4
                    break;
                case CallFlowFramework.Factories.TalkType.WaitForPrompt:
                    // FidelityThreshold is written bare after two quoted and escaped file names:
                    // the recording first, then the pattern.
                    generator_method_call = String.Format( "Talk.CreateWaitForPrompt( \"{0}\", {1}, {2}, \"{3}\", \"{4}\", {5} );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds, // 2
                                                           EscapeString( factory.FileNameToRecord ), // 3
                                                           EscapeString( factory.PatternFileName ), // 4
                                                           factory.FidelityThreshold ); // 5
                    break;
                case CallFlowFramework.Factories.TalkType.WaitForPrompt2:
                    // Identical in arguments to WaitForPrompt; only the Talk factory method name
                    // differs.
                    generator_method_call = String.Format( "Talk.CreateWaitForPrompt2( \"{0}\", {1}, {2}, \"{3}\", \"{4}\", {5} );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds, // 2
                                                           EscapeString( factory.FileNameToRecord ), // 3
                                                           EscapeString( factory.PatternFileName ), // 4
                                                           factory.FidelityThreshold ); // 5
                    break;
                case CallFlowFramework.Factories.TalkType.WaitForPrompts:
                    // Joining with a quote-comma-quote separator lets the surrounding quotes close
                    // the list, so ["a","b"] becomes asList( "a", "b" ), and an empty list becomes
                    // asList( "" ).
                    generator_method_call = String.Format( "Talk.CreateWaitForPrompts( \"{0}\", {1}, {2}, \"{3}\", java.util.Arrays.asList( \"{4}\" ), {5} );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds, // 2
                                                           EscapeString( factory.FileNameToRecord ), // 3
                                                           String.Join( "\", \"", factory.PatternFileNames.ConvertAll( EscapeString ) ), // 4
                                                           factory.FidelityThreshold ); // 5
                    break;
                case CallFlowFramework.Factories.TalkType.PESQMark:
                    // Only the recording and pattern file names follow the common name, context
                    // and timeout; there is no threshold, unlike the prompt steps.
                    generator_method_call = String.Format( "Talk.CreatePESQMark( \"{0}\", {1}, {2}, \"{3}\", \"{4}\" );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds, // 2
                                                           EscapeString( factory.FileNameToRecord ), // 3
                                                           EscapeString( factory.PatternFileName ) ); // 4
                    break;
                case CallFlowFramework.Factories.TalkType.CrossPESQMark:
                    // Same arguments as PESQMark; only the Talk factory method differs.
                    generator_method_call = String.Format( "Talk.CreateCrossPESQMark( \"{0}\", {1}, {2}, \"{3}\", \"{4}\" );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds, // 2
                                                           EscapeString( factory.FileNameToRecord ), // 3
                                                           EscapeString( factory.PatternFileName ) ); // 4
                    break;
                case CallFlowFramework.Factories.TalkType.Echo:
                    // Only the three arguments that every step shares are written.
                    generator_method_call = String.Format( "Talk.CreateEcho( \"{0}\", {1}, {2} );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds ); // 2
                    break;
                case CallFlowFramework.Factories.TalkType.RTTTest:
                    // Same three-argument shape as Echo, calling a different Talk factory method.
                    generator_method_call = String.Format( "Talk.CreateRTTTest( \"{0}\", {1}, {2} );",
                                                           factory.CallName, // 0
                                                           ContextVariableName, // 1
                                                           ( int )factory.Timeout.TotalSeconds ); // 2
                    break;
                default:
                    generator_method_call = "null; // not implemented yet";
                    break;
            }

            // Gives, for example, Talk t1 = Talk.CreateEcho( "call1", ctx, 5 ); where the trailing
            // semicolon comes from the string chosen in the switch.
            string content = String.Format( "Talk {0} = {1}", variable_name, generator_method_call );

            AppendLine( indent_level, content, sb );
        }

        protected override void GenerateHangupDeclaration( CallFlowFramework.Factories.HangupFactory factory,
                                                           int indent_level,
                                                           StringBuilder sb )
        {
            string variable_name = GetVariableName( factory );
            // Same shape as Answer: quoted call name, context, then the timeout in whole seconds.
            string generator_method_call = "Hangup {0} = new Hangup( \"{1}\", {2}, {3} );";
            string content = String.Format( generator_method_call,
                                            variable_name, // 0
                                            factory.CallName, // 1
                                            ContextVariableName, // 2
                                            ( int )factory.Timeout.TotalSeconds ); // 3

            AppendLine( indent_level, content, sb );
        }

        protected override void GenerateHoldDeclaration( CallFlowFramework.Factories.HoldFactory factory,
                                                         int indent_level,
                                                         StringBuilder sb )
        {
            string variable_name = GetVariableName( factory );
            // Same shape as Answer and Hangup, differing only in the Java class constructed.
            string generator_method_call = "Hold {0} = new Hold( \"{1}\", {2}, {3} );";
            string content = String.Format( generator_method_call,
                                            variable_name, // 0
                                            factory.CallName, // 1
                                            ContextVariableName, // 2
                                            ( int )factory.Timeout.TotalSeconds ); // 3

            AppendLine( indent_level, content, sb );
        }

        protected override void GenerateMakeCallDeclaration( CallFlowFramework.Factories.MakeCallFactory factory,
                                                             int indent_level,
                                                             StringBuilder sb )
        {
            string variable_name = GetVariableName( factory );
            // The extension comes first here and the call name second, and neither is escaped. The
            // fifth argument is the fixed literal true, and only the whole-call record prefix goes
            // through EscapeString.
            string generator_method_call = "MakeCall {0} = new MakeCall( \"{1}\", \"{2}\", {3}, {4}, true, \"{5}\" );";
            string content = String.Format( generator_method_call,
                                            variable_name, // 0
                                            factory.Extension, // 1
                                            factory.CallName, // 2
                                            ContextVariableName, // 3
                                            ( int )factory.Timeout.TotalSeconds, // 4
                                            EscapeString( factory.WholeCallRecordFileNamePrefix ) ); // 5

            AppendLine( indent_level, content, sb );
        }

        protected override void GenerateSmsDeclaration( CallFlowFramework.Factories.SmsFactory factory,
                                                        int indent_level,
                                                        StringBuilder sb )
        {
            string variable_name = GetVariableName( factory );
            // The phone number is quoted without escaping.
            string generator_method_call = "Sms {0} = new Sms( \"{1}\", \"{2}\", {3}, {4} );";
            // Slots 1 and 2 are the remote number and the escaped message, ahead of context and
            // timeout. For RemoteNo "123", Message "hi", ctx and a 10 s timeout this writes new
            // Sms( "123", "hi", ctx, 10 );
            string content = String.Format( generator_method_call,
                                            variable_name, // 0
                                            factory.RemoteNo,
                                            EscapeString( factory.Message ),
                                            ContextVariableName, // 3
                                            ( int )factory.Timeout.TotalSeconds ); // 4

            AppendLine( indent_level, content, sb );
        }

        protected override void GenerateRegisterDeclaration( CallFlowFramework.Factories.RegisterFactory factory,
                                                             int indent_level,
                                                             StringBuilder sb )
        {
            string variable_name = GetVariableName( factory );
            // Register is the only call-level step here that takes no call name: just the context
            // and the whole-second timeout.
            string content = String.Format( "Register {0} = new Register( {1}, {2} );",
                                            variable_name, // 0
                                            ContextVariableName, // 1
                                            ( int )factory.Timeout.TotalSeconds ); // 2

            AppendLine( indent_level, content, sb );
        }

        protected override void GenerateUnholdDeclaration( CallFlowFramework.Factories.UnholdFactory factory,
                                                           int indent_level,
                                                           StringBuilder sb )
        {
            string variable_name = GetVariableName( factory );
            // Same shape as Hold: quoted call name, context, then the timeout in whole seconds.
            string generator_method_call = "Unhold {0} = new Unhold( \"{1}\", {2}, {3} );";
            string content = String.Format( generator_method_call,
                                            variable_name, // 0
                                            factory.CallName, // 1
                                            ContextVariableName, // 2
                                            ( int )factory.Timeout.TotalSeconds ); // 3

            AppendLine( indent_level, content, sb );
        }

        protected override void GenerateWaitDurationDeclaration( CallFlowFramework.Factories.WaitDurationFactory factory,
                                                                 int indent_level,
                                                                 StringBuilder sb )
        {
            string variable_name = GetVariableName( factory );
            // Like Register, no call name is written; the factory's Timeout, cut to whole seconds,
            // is the only per-step value.
            string content = String.Format( "WaitDuration {0} = new WaitDuration( {1}, {2} );",
                                            variable_name, // 0
                                            ContextVariableName, // 1
                                            ( int )factory.Timeout.TotalSeconds ); // 2

            AppendLine( indent_level, content, sb );
        }

        protected override void GenerateWaitForCallDeclaration( CallFlowFramework.Factories.WaitForCallFactory factory,
                                                                int indent_level,
                                                                StringBuilder sb )
        {
            string variable_name = GetVariableName( factory );
            // Same as MakeCall minus the extension and the fixed true flag. The record prefix is
            // escaped, and the call name is not.
            string generator_method_call = "WaitForCall {0} = new WaitForCall( \"{1}\", {2}, {3}, \"{4}\" );";
            string content = String.Format( generator_method_call,
                                            variable_name, // 0
                                            factory.CallName, // 1
                                            ContextVariableName, // 2
                                            ( int )factory.Timeout.TotalSeconds, // 3
                                            EscapeString( factory.WholeCallRecordFileNamePrefix ) ); // 4

            AppendLine( indent_level, content, sb );
        }

        protected override void GenerateWaitForHangupDeclaration( CallFlowFramework.Factories.WaitForHangupFactory factory,
                                                                  int indent_level,
                                                                  StringBuilder sb )
        {
            string variable_name = GetVariableName( factory );
            // Same shape as Hangup: quoted call name, context, then the timeout in whole seconds.
            string generator_method_call = "WaitForHangup {0} = new WaitForHangup( \"{1}\", {2}, {3} );";
            string content = String.Format( generator_method_call,
                                            variable_name, // 0
                                            factory.CallName, // 1
                                            ContextVariableName, // 2
                                            ( int )factory.Timeout.TotalSeconds ); // 3

            AppendLine( indent_level, content, sb );
        }
    }
}
