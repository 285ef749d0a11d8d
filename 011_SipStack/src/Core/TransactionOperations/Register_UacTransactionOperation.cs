namespace SipStack.Core.TransactionOperations
{
    #region using

    using SIPSorcery.SIP;
    using global::SipStack.Core.Transactions;
    using global::SipStack.Workflow;

    #endregion


    public class Register_UacTransactionOperation
        : UacTransactionOperation_NonInvite
    {
        #region Construction

        /// <summary>
        /// The default of 3600 seconds applies only when no value is passed; the owning transaction
        /// always passes its own ExpiresSec.
        /// </summary>
        public Register_UacTransactionOperation(
            Registration_UacTransaction ctx,
            int expires = 3600)
            : base(ctx)
        {
            ExpiresSec = expires;
        }

        #endregion

        #region Operations

        protected override void UpdateRouteSet_And_RemoteTarget(SIPRouteSet record_route, SIPContactHeader contact)
        {
            // Register is a `standalone` pseudo-dialog and thus it's a no-op as far as Route is concerned.
        }

        // ReSharper disable once RedundantOverriddenMember
        protected override void UpdateRemoteTag(string remote_tag)
        {
            // Register is a `standalone` pseudo-dialog. We don't need to update remote tag when handling responses.
        }

        protected override void Handle2xxResponse(SIPResponse response)
        {
            var contact_hdr = response.Header.Contact;
            // With no Contact header the previous ExpiresSec stays as sent in the request, and
            // that value is still copied back to the transaction.
            if (contact_hdr.Count > 0)
            {
                int expires = 0;
                var contact = contact_hdr[0];
                // A per-contact "expires" parameter takes precedence over the Expires header; a
                // missing or non-numeric parameter falls through to the header.
                string expires_str = contact.ContactParameters.Get("expires");
                if (int.TryParse(expires_str, out expires))
                {
                    // Request succeeded and the remote endpoint explicitly signalled how long our (inferior self) registration will be
                    // maintained for; honor it.
                    ExpiresSec = expires;
                }
                else if (response.Header.Expires >= 0)
                {
                    // Use expires from response header if any.
                    ExpiresSec = response.Header.Expires;
                }
            }

            // Smuggle computed expires value back to calling context if any.
            Context<Registration_UacTransaction>().ExpiresSec = ExpiresSec;

            // The base handler runs after the context is updated, so anything it triggers sees the
            // granted expiry.
            base.Handle2xxResponse(response);
        }
        
        protected override SIPRequest ConstructRequest()
        {
            var reg_transaction = Context<Registration_UacTransaction>();
            var req = reg_transaction.CreateRequest(SIPMethodsEnum.REGISTER);

            // The request asks for ExpiresSec seconds; the server may grant less, which
            // Handle2xxResponse then records.
            req.Header.Expires = ExpiresSec;

            return req;
        }

        public int ExpiresSec { get; set; }

        #endregion
    }

}
