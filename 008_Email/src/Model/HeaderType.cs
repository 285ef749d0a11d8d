/*
 * Names the message sections, matching SMSSettingsRow.HeaderType strings.
 */
namespace Email.Model
{
    public enum HeaderType
    {
        To, Subject, Body
    }
}
