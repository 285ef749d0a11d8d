namespace Logging {
using System;
using System.Text;

/// <summary>
/// Base class for session entry.
/// </summary>
class LogSession:ILogSession{
	/// <summary>
	/// Gets or sets id of this session.
	/// </summary>
	public int Id { internal set; get; }

	/// <summary>
	/// Gets or sets moment when the session was logged.
	/// </summary>
	/// <value>moment when the session was logged.</value>
    public DateTime StartDate { internal set; get; }

	/// <summary>
	/// Gets or sets additional session info.
	/// </summary>
	/// <value>additional session info.</value>
	public string AdditionalInfo { internal set; get; }

	/// <summary>
	/// Creates a new instance of LogSession class.
	/// </summary>
	public static LogSession Create() {
		return Create(String.Empty);
	}

	/// <summary>
	/// Creates a new instance of LogSession class with extended additional info.
	/// </summary>
	/// <param name="extended_info">extended additional info.</param>
	public static LogSession Create(string extended_info) {
		StringBuilder sb = new StringBuilder();

		// Caller info goes first and is followed by a newline only when present, so an empty
		// string adds no blank leading line.
		if (!String.IsNullOrEmpty(extended_info)) {
			sb.Append(extended_info);
			sb.Append(Environment.NewLine);
		} // if

		sb.Append("[CurrentDirectory]:" + Environment.CurrentDirectory);
		sb.Append(Environment.NewLine);

		sb.Append("[OSVersion]:" + Environment.OSVersion);
		sb.Append(Environment.NewLine);

		// Environment variables that are not set give null, which concatenates as an empty value
		// after the tag.
		sb.Append("[USERDOMAIN]:" + Environment.GetEnvironmentVariable("USERDOMAIN"));
		sb.Append(Environment.NewLine);

		sb.Append("[COMPUTERNAME]:" + Environment.GetEnvironmentVariable("COMPUTERNAME"));
		sb.Append(Environment.NewLine);

		sb.Append("[USERNAME]:" + Environment.GetEnvironmentVariable("USERNAME"));
		sb.Append(Environment.NewLine);

        sb.Append("[PROCESSOR_IDENTIFIER]:" + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
		sb.Append(Environment.NewLine);

		sb.Append("[NUMBER_OF_PROCESSORS]:" + Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS"));
		sb.Append(Environment.NewLine);

		sb.Append("[windir]:" + Environment.GetEnvironmentVariable("windir"));
		sb.Append(Environment.NewLine);

		// Id is not set here, so it remains 0 until assigned elsewhere.
		return new LogSession {AdditionalInfo = sb.ToString(), StartDate = DateTime.Now};
	}
} // LogSession;

} // namespace;
