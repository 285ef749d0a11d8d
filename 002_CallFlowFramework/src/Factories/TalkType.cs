namespace CallFlowFramework.Factories
{
    public enum TalkType
    {
        DTMFDetector,
        WaitForPrompts,
    }
}
