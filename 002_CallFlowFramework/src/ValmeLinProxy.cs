/*
 * Keeps licence contexts alive over one TCP connection. SendRequest registers a context and sends
 * a request. A background thread reads length-prefixed responses, runs callbacks, fails contexts
 * whose reply is late, resends periodic and retry requests, and fails pending contexts on
 * termination. _lock guards the context dictionary, and _senderLock keeps each length and payload
 * pair together on the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using ValmeLin.Messages;
using System.Threading;
using Logging;

namespace CallFlowFramework
{
    public class ValmeLinProxy
    {
        /// <summary>
        /// WaitForResponse stays true from a request until a reply allows the context.
        /// LastRequestTime marks when the current wait began, and LastRequestRetryTime marks the
        /// latest send.
        /// </summary>
        class _contextInfo
        {
            public bool WaitForResponse;
            public DateTime LastRequestTime;
            public DateTime LastRequestRetryTime;
            public Action<bool, string> FirstCallBack;
            public Action<bool, string> CallBack;
            public bool IsVugen;

            /// <summary>
            /// FirstCallBack fires once and is then cleared, so later results go to CallBack.
            /// </summary>
            public void RaiseCallBack(bool allow_context, string error_message)
            {
                if (FirstCallBack != null)
                {
                    FirstCallBack(allow_context, error_message);
                    FirstCallBack = null;
                }
                else if (CallBack != null)
                    CallBack(allow_context, error_message);
            }
        }

        object _lock = new object();
        object _senderLock = new object();
        Thread _reciverThread;
        TcpClient _tcpClient;
        /// <summary>
        /// An allowed context is re-requested after 2 min. A waiting one is resent every 3 s and
        /// fails 10 s after its wait began.
        /// </summary>
        TimeSpan _timeout = TimeSpan.FromSeconds(10.0);
        TimeSpan _sendRequestPeriod = TimeSpan.FromMinutes(2);
        TimeSpan _sendRequestRetryPeriod = TimeSpan.FromSeconds(3);
        Guid _key = new Guid("00000000-0000-0000-0000-000000000000");
        bool _terminated = false;
        Dictionary<Guid, _contextInfo> _contexts = new Dictionary<Guid, _contextInfo>();

        void _handleResponseMessage(byte[] packet)
        {
            BRIVEVIOLicenceResponseMessage response_message;

            try
            {
                // A packet that fails to parse is logged and ignored.
                response_message = new BRIVEVIOLicenceResponseMessage(packet, _key);

                _contextInfo contextInfo;

                if (_contexts.TryGetValue(response_message.ContextId, out contextInfo))
                {
                    lock (_lock)
                    {
                        // An allowed context stays registered for renewal; a refused one is
                        // removed, so no more requests go out for it.
                        if (response_message.AllowContext)
                            contextInfo.WaitForResponse = false;
                        else
                            _contexts.Remove(response_message.ContextId);
                    }
                    contextInfo.RaiseCallBack(response_message.AllowContext, response_message.ErrorMessage);
                }
            }
            catch (Exception e)
            {
                LogServices.Log.EnqueueErrorMessage("Invalid response message: " + e.ToString());
            }
        }
        void _sendRequest(BRIVEVIOLicenceRequestMessage request)
        {
            byte[] packet = request.GetPacket(_key);
            lock (_senderLock)
            {
                // Each packet is preceded by a 4-byte length in machine byte order, which
                // _tcpReceiver reads back.
                _tcpClient.Client.Send(BitConverter.GetBytes(packet.Length));
                _tcpClient.Client.Send(packet);
            }
        }

        void _sendPeriodicRequest(KeyValuePair<Guid, _contextInfo> context)
        {
            // Only a new wait moves LastRequestTime forward, so retries do not extend the timeout.
            context.Value.LastRequestRetryTime = DateTime.Now;
            if (!context.Value.WaitForResponse)
            {
                context.Value.WaitForResponse = true;
                context.Value.LastRequestTime = context.Value.LastRequestRetryTime;
            }
            _sendRequest(new BRIVEVIOLicenceRequestMessage(context.Key, context.Value.IsVugen, false));
        }
        void _tcpReceiver()
        {
            while (!_terminated)
            {
                while (_tcpClient.Available > 4)
                {
                    byte[] buf = new byte[4];
                    try
                    {
                        // Peek leaves the prefix buffered, so an incomplete message is read again
                        // on a later pass with nothing consumed.
                        _tcpClient.Client.Receive(buf, 4, SocketFlags.Peek);
                    }
                    catch
                    {
                        StaticTelephonyManager.HandleCriticalError("BRIVEVIO Licensing Server unavailable", ErrorSource.Licensing);
                    }
                    int len = BitConverter.ToInt32(buf, 0);
                    // The prefix and body are consumed only when the whole message is buffered;
                    // for example, a length of 20 needs 24 bytes available.
                    if (!_terminated && _tcpClient.Available >= 4 + len)
                    {
                        _tcpClient.Client.Receive(buf, 4, SocketFlags.None);
                        buf = new byte[len];
                        _tcpClient.Client.Receive(buf, len, SocketFlags.None);
                        _handleResponseMessage(buf);
                    }
                }

                DateTime now = DateTime.Now;
                List<KeyValuePair<Guid, _contextInfo>> timedoutContexts;

                lock (_lock)
                {
                    // Timed-out contexts are removed under the lock, and their callbacks run after
                    // it is released.
                    timedoutContexts = _contexts
                        .Where(pair =>
                            pair.Value.WaitForResponse &&
                            (now - pair.Value.LastRequestTime > _timeout))
                        .ToList();

                    foreach (var context in timedoutContexts)
                        _contexts.Remove(context.Key);
                }

                foreach (var context in timedoutContexts)
                    context.Value.RaiseCallBack(false, "BRIVEVIO Licensing Server Request Timeout");

                List<KeyValuePair<Guid, _contextInfo>> contextsToSend;

                lock (_lock)
                {
                    // Example: an allowed context last requested 2 min 1 s ago is resent, and so
                    // is a waiting one last sent 4 s ago.
                    contextsToSend = _contexts
                        .Where(pair =>
                            (!pair.Value.WaitForResponse && (now - pair.Value.LastRequestTime > _sendRequestPeriod)) ||
                            (pair.Value.WaitForResponse && (now - pair.Value.LastRequestRetryTime > _sendRequestRetryPeriod))
                            )
                        .ToList();
                }
                foreach (var context in contextsToSend)
                    _sendPeriodicRequest(context);

                Thread.Sleep(1);
            }

            // After termination, every context still waiting is failed through its callback.
            foreach (var context in _contexts.Values)
            {
                if (context.WaitForResponse)
                {
                    context.RaiseCallBack(false, "BRIVEVIO Licensing Server Proxy Service closed unexpectedly");
                }
            }
            _contexts.Clear();
        }

        public void SendRequest(Guid context_id, Action<bool, string> first_call_back, Action<bool, string> call_back)
        {
            lock (_lock)
            {
                // Reusing an id replaces its callbacks and restarts its wait.
                _contexts[context_id] = new _contextInfo()
                {
                    WaitForResponse = true,
                    LastRequestTime = DateTime.Now,
                    LastRequestRetryTime = DateTime.Now,
                    FirstCallBack = first_call_back,
                    CallBack = call_back,
                    IsVugen = StaticTelephonyManager.IsVugen
                };
            }
            _sendRequest(new BRIVEVIOLicenceRequestMessage(context_id, StaticTelephonyManager.IsVugen, false));
        }

        public void SendContextRemoved(Guid context_id)
        {
            lock (_lock)
            {
                // Removing the context first stops the receiver from resending or timing it out.
                // The request that follows passes true as its final argument.
                _contexts.Remove(context_id);
            }
            _sendRequest(new BRIVEVIOLicenceRequestMessage(context_id, StaticTelephonyManager.IsVugen, true));
        }

        public void ShutDown()
        {
            // Join waits up to 500 ms for the receiver loop to exit before the socket closes.
            _terminated = true;
            _reciverThread.Join(500);
            _tcpClient.Client.Shutdown(SocketShutdown.Both);
            _tcpClient.Close();
        }

        public ValmeLinProxy(IPAddress remote_ip_address, int remote_port)
        {
            try
            {
                _tcpClient = new TcpClient(AddressFamily.InterNetwork);
                _tcpClient.Connect(remote_ip_address, remote_port);
            }
            catch
            {
                // Any connect failure becomes a CallFlowError naming the address and port, and the
                // receiver thread is not started.
                throw new CallFlowError(string.Format("BRIVEVIO Licensing Server is not available at {0}:{1}", remote_ip_address, remote_port), ErrorSource.Licensing);
            }
            // A background thread: after a refusal nothing shuts the proxy down, and the receiver
            // must not keep the process alive.
            _reciverThread = new Thread(_tcpReceiver) { IsBackground = true };
            _reciverThread.Start();
        }
    }
}
