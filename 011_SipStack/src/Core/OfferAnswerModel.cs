/*
 * Which messages carry the session offer and the answer.
 */
namespace SipStack.Core
{
    public enum OfferAnswerModel
    {
        Invite_has_Offer_1xx_or_2xx_Has_Answer,
        Final2xxResponse_has_Offer_Ack_has_Answer
    }
}
