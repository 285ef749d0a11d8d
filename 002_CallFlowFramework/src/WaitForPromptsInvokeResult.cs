using System;

namespace CallFlowFramework
{
	/// <summary>
	/// An INodeInvokeResult that contains the information from a WaitForPrompts.
	/// </summary>
	[Serializable]
	public class WaitForPromptsInvokeResult : INodeInvokeResult
	{
        /// <summary>
        /// Create a new WaitForPromptsInvokeResult with the found pattern filename.
        /// </summary>
        /// <param name="pattern_file_name"></param>
		public WaitForPromptsInvokeResult(String pattern_file_name)
		{
			// Set only here. The setter is private, so the name cannot change after construction.
			PatternFileName = pattern_file_name;
		}

        /// <summary>
        /// The pattern file name to reveal.
        /// </summary>
        public String PatternFileName { get; private set; }
	}

} // namespace CallFlowFramework
