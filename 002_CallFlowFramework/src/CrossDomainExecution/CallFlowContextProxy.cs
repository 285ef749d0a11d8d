using System;
using System.Linq;
using CallFlowFramework.Nodes;
using CallFlowFramework;
using CallFlowFramework.CrossDomainExecution;

namespace CallFlowFramework.CrossDomainExecution
{
    public class CallFlowContextProxy: CrossDomainProxyBase
    {
        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so it is not collected
        /// while a scenario is running.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private CallFlowContext _remoteRef = null;        
        // shortcut to remote CallFlowContext
        public CallFlowContext RemoteRef
        {
            get{return _remoteRef;} 
            private set{_remoteRef = value;}
        }

        public void Close()
        {
            RemoteRef.Close();
        }

        public void CloseAllCalls()
        {
            RemoteRef.CloseAllCalls();
        }

        /// <summary>
        /// CallFlowContext Proxy constructor
        /// </summary>
        /// <param name="graph_file_name">Path to the graphml</param>
        /// <param name="controller_name">Controller name to be taken from graphml</param>
        public CallFlowContextProxy(string graph_file_name, string controller_name)
        {
            Type client_type = typeof(CallFlowContext);

            // The context is created inside the telephony app domain and only a proxy is returned
            // here, so every call on RemoteRef crosses the domain boundary. Reflection cannot fill in
            // optional arguments, so the constructor's defaults are passed explicitly.
            RemoteRef = (CallFlowContext)(AppDomainHelper.TelephonyAppDomain.CreateInstanceAndUnwrap(client_type.Assembly.FullName, client_type.FullName, true, System.Reflection.BindingFlags.Default, null, new object[] { graph_file_name, controller_name, (ushort)0, (ushort)0, (ushort)1024, (ushort)65534, true }, null, null));

            // Events from the remote context are passed on as this proxy's own events, so
            // listeners never subscribe across the domain themselves.
            RemoteRef.LogDataAvailable += (object s, LogEventArgs e) => RaiseLogDataAvailable(e.Key, e.Value, e.NodeName);
            RemoteRef.MetricAvailable  += (object s, MetricEventArgs e) => RaiseMetricAvailable(e.Key, e.Value, e.NodeName);
        }
    }
}
