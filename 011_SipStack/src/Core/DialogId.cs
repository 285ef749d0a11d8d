/*
 * Holds a dialog's call ID, local tag and remote tag as plain strings.
 */
namespace SipStack.Core
{
    public class DialogId
    {
        public string CallId    { get; set; }
        public string LocalTag  { get; set; }
        public string RemoteTag { get; set; }
    }
}
