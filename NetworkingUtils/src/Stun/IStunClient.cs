using System;
using System.Net;

namespace NetworkingUtils.Stun
{
    /// <summary>
    /// A socket owner that takes part in public-address discovery run by StunClientManager.
    /// </summary>
    public interface IStunClient
    {
        event EventHandler Disposed;

        /// <summary>
        /// Called on every manager pulse while STUN is enabled.
        /// </summary>
        void InvokeStun();

        void HandleStunEnabled(IPEndPoint stun_endpoint);

        void HandleStunDisabled();
    }
}
