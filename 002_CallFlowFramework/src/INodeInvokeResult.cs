namespace CallFlowFramework
{
    /// <summary>
    /// Marker for what a node hands back from Invoke() on success (e.g. WaitForPromptsInvokeResult).
    /// </summary>
    public interface INodeInvokeResult
    {
    }
}
