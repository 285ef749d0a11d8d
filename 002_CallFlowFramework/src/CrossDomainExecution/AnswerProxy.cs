namespace CallFlowFramework.CrossDomainExecution
{
    using System;
    using System.Reflection;
    using System.Security.Permissions;
    using System.Threading;

    using BuildingBlocksForThreadedDesigns.Extensions;

    using CallFlowFramework.Nodes;

    /// <summary>
    /// Proxy to run Answer Node across application domains.
    /// </summary>
    public class AnswerProxy : CallFlowNodeProxyBase
    {
        #region Constructors

        /// <summary>
        /// Initializes an instance of the <see cref="AnswerProxy"/> class.
        /// </summary>
        /// <param name="call_name">Logical name for the call.</param>
        /// <param name="ctx">The context.</param>
        /// <param name="timeout">The timeout.</param>
        public AnswerProxy(string call_name, CallFlowContextProxy ctx, TimeSpan timeout)
        {
            this.CreateNodeInTelephonyDomain(typeof(Answer), call_name, ctx.RemoteRef, timeout);
        }

        #endregion Constructors
    }

    /// <summary>
    /// Implements convenience functions used by some CallFlowFramework proxy objects.
    /// </summary>
    public static class AppDomainHelper
    {
        #region Constants and Fields

        /// <summary>
        /// The GUID serves both as the mutex name and the app domain friendly name, so every
        /// process and script finds the same names.
        /// </summary>
        private const string _telephonyAppDomainName = @"D6C274F6-5CCC-40C0-9873-8DC49069ADE6";

        private static AppDomain _telephonyAppDomain;

        #endregion Constants and Fields

        #region Public Properties
               
        /// <summary>
        /// Gets AppDomain used to run telephony-related operations.
        ///     There is only one AppDomain that is shared by all CallFlowFramework scripts running in the same executable.
        /// </summary>
        /// <value>
        /// The telephony AppDomain.
        /// </value>
        public static AppDomain TelephonyAppDomain
        {
            get
            {
                // A named mutex is system-wide, so this also serialises processes, not only
                // threads; the domain lookup itself is per process.
                Mutex mtx = new Mutex(false, _telephonyAppDomainName);
                mtx.WaitOne();
                try
                {
                    if (_telephonyAppDomain == null)
                    {
                        IntPtr enumerator = IntPtr.Zero;
                        // The runtime host is enumerated because AppDomain offers no managed way
                        // to find an existing domain by name, letting scripts loaded separately
                        // share one telephony domain.
                        var host = new mscoree.CorRuntimeHostClass();
                        try
                        {
                            host.EnumDomains(out enumerator);
                            while (true)
                            {
                                object domain = null;
                                // NextDomain returns null past the last domain, which ends the
                                // loop.
                                host.NextDomain(enumerator, out domain);

                                if (domain != null)
                                {
                                    var appDomain = domain as AppDomain;
                                    if (appDomain.FriendlyName == _telephonyAppDomainName)
                                    {
                                        _telephonyAppDomain = appDomain;
                                        break;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }

                            if (_telephonyAppDomain == null)
                            {
                                // Created with the current domain's evidence and setup, so the
                                // same assemblies resolve there.
                                _telephonyAppDomain = AppDomain.CreateDomain(
                                    _telephonyAppDomainName,
                                    AppDomain.CurrentDomain.Evidence,
                                    AppDomain.CurrentDomain.SetupInformation);
                            }
                        }
                        finally
                        {
                            if (enumerator != IntPtr.Zero)
                            {
                                host.CloseEnum(enumerator);
                            }

                            // The COM host is released even if enumeration throws, after closing
                            // the enumerator.
                            if (System.Runtime.InteropServices.Marshal.IsComObject(host))
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(host);
                        }
                    }                                       
                }
                finally
                {
                    mtx.ReleaseMutex();
                }

                return _telephonyAppDomain;
            }
        }

        #endregion Public Properties
    }

    /// <summary>
    /// Represents base class for cross-domain (call) proxy objects.
    /// </summary>    
    public class CrossDomainProxyBase : MarshalByRefObject
    {
        #region Events

        /// <summary>
        /// Fires every time log data becomes available.
        /// </summary>
        public EventHandler<LogEventArgs> LogDataAvailable;

        /// <summary>
        /// Fires every time metric becomes available.
        /// </summary>
        public EventHandler<MetricEventArgs> MetricAvailable;

        #endregion Events

        #region Methods

        /// <summary>
        /// Raises LogDataAvailable event
        /// </summary>
        /// <param name="key">Attribute name</param>
        /// <param name="value">Attribute value.</param>
        /// <param name="node_name">Name of the node attribute is associated with.</param>
        protected void RaiseLogDataAvailable(string key, string value, string node_name)
        {
            // Raise is an extension method; the event is a public delegate field, so any holder
            // can overwrite or invoke it.
            this.LogDataAvailable.Raise(this, new LogEventArgs(key, value, node_name));
        }

        /// <summary>
        /// Raises MetricDataAvailable event.
        /// </summary>
        /// <param name="key">Attribute name.</param>
        /// <param name="value">Attribute value.</param>
        /// <param name="node_name">Name of the node attribute is associated with.</param>
        protected void RaiseMetricAvailable(string key, double value, string node_name)
        {
            this.MetricAvailable.Raise(this, new MetricEventArgs(key, value, node_name));
        }

        #endregion Methods
    }

    /// <summary>
    /// Represents base class for cross app domain [CallFlow] node proxies.
    /// </summary>
    public class CallFlowNodeProxyBase : CrossDomainProxyBase
    {
        #region Fields

        /// <summary>
        /// Represents a reference to a CallFlowNode object in the Telephony AppDomain
        /// </summary>
        protected CallFlowNode Node;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Creates an instance of CallFlowNode in the Telephony AppDomain
        /// </summary>
        /// <param name="type">
        /// Type of the CallFlowNode to create.
        /// </param>
        /// <param name="args">
        /// Constructor arguments.
        /// </param>
        protected void CreateNodeInTelephonyDomain(Type type, params object[] args)
        {
            // The node lives in the telephony domain; the cast gives a proxy, so CallFlowNode must
            // be marshalled by reference for calls to run there. Non-public constructors are
            // included because Talk is built through its private Talk(TalkSettings).
            this.Node =
                (CallFlowNode)
                    AppDomainHelper.TelephonyAppDomain.CreateInstanceAndUnwrap(
                        type.Assembly.FullName,
                        type.FullName,
                        true,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        args,
                        null,
                        null);
        }

        /// <summary>
        /// Runs the node
        /// </summary>
        public INodeInvokeResult Invoke()
        {
            // Runs inside the telephony domain; Invoke before construction throws because Node is
            // null.
            return this.Node.Invoke();
        }

        #endregion Methods
    }    
}
