/*
 * One settings row, rendered as key, ValueDelimiter, Value, StringDelimiter in the section named
 * by HeaderType. By default it renders as key=value&.
 */
namespace Email.Model
{
    public class SMSSettingsRow
    {
        public string HeaderType { get; set; }
        public string Key { get; set; }
        public string ValueDelimiter { get; set; }
        public string Value { get; set; }
        public string StringDelimiter { get; set; }

        public SMSSettingsRow()
        {
            StringDelimiter = "&";
            ValueDelimiter = "=";
        }
    }
}
