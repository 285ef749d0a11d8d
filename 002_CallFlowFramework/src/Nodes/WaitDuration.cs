using System;

namespace CallFlowFramework.Nodes
{
    /// <summary>
    /// A pure pause: nothing is done on invoke, so the node ends only by its timeout, which is not
    /// an error.
    /// </summary>
    public class WaitDuration : CallFlowNode
    {
	    protected override void OnInvoke(DomainModel.ICall call)
        {
            // WaitDuration is like WaitOperation, SHOULD NOT WORK WITH CALLS.
        }
        public override string ReadableNodeDescription
        {
            // Only whole minutes and the seconds part are shown; for example 90.7 s shows as
            // "01:30".
            get { return string.Format("Wait {0}:{1}", ((int)Timeout.TotalMinutes).ToString("00"), Timeout.Seconds.ToString("00")); }
        }
        protected override bool TreatTimeoutAsError
        {
            get { return false; }
        }        
        //no need to check Validity. Is a base classess job.
        public WaitDuration(CallFlowContext ctx, TimeSpan duration)
            : base(ctx, duration)
        {
        }
    }
}
