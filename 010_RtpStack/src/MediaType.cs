/*
 * Lists the kinds of media; because numbering starts at one, the default value zero names no
 * member.
 */
namespace RtpStack
{
    // RFC 2326
    public enum MediaType
    {
       Audio = 1,
       Video = 2,
       Application = 3,
       Data = 4,
       Control = 5,
    }
}
