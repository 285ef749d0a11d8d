using System;
using DomainModel;
using CallFlowFramework.Nodes.Settings;
using CallFlowFramework;
namespace CallFlowFramework.Nodes
{
    /// <summary>
    /// Class that defines a Sms Node that uses the internal sms system.
    /// This node has two properties, RemoteNo, the remote phone number and Message, the 
    /// message to be delivered.
    /// </summary>
    public class Sms : CallFlowNode
    {
        public string RemoteNo { get; private set; }

        public string Message { get; private set; }

        /// <summary>
        /// The send is synchronous inside OnInvoke, so the node completes before the wait loop and
        /// the timeout only matters if the send blocks.
        /// </summary>
        protected override void OnInvoke(ICall call)
        {
           // The two trailing null arguments are passed as they stand.
           bool result= Email.SendSms.SendSMS(RemoteNo, Message, null, null);
           if (result)
               this.SignalInvocatinSucceeded();
            else
               this.SignalInvocatinFailed("Faild to send sms",ErrorSource.CurrentCallFlowNode);
        }

        /// <summary>
        /// Kept explicitly true even though it matches the base default.
        /// </summary>
        protected override bool TreatTimeoutAsError
        {
            get { return true; }
        }

        public override string ReadableNodeDescription
        {
           get { return string.Format("Sms to {0} : {1}", this.RemoteNo, this.Message); }
        }


        /// <summary>
        /// The class constructor specifies the parameters for the Node
        /// </summary>
        /// <param name="remote_no"> remote phone number to which sms will be sent </param>
        /// <param name="message"> the message to be delivered </param>
        /// <param name="ctx">a reference to the context script belongs to </param>
        /// <param name="timeout"> Nodes starts counting time after it's event handlers are subscribed,
        /// i.e. Nodes starts timing out right away, not just during Invoke(). 
        /// If a Node can't fullfull its promis during the preset time window, it will time outand fail.
        /// </param>
        public Sms(string remote_no, string message, CallFlowContext ctx, TimeSpan timeout) 
            : base(ctx, timeout)
        {
            // Both fields must be non-empty; the description and the send use them as given.
            Validate.ArgumentNotNullOrEmpty(remote_no);
            Validate.ArgumentNotNullOrEmpty(message);    
            RemoteNo = remote_no;
            Message=message;
        }
    }
}
