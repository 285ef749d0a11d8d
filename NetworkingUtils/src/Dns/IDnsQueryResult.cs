namespace NetworkingUtils.Dns
{
    /// <summary>
    /// What a DNS query hands to its handler; each query kind has its own result interface.
    /// </summary>
    public interface IDnsQueryResult
    {
    }
}
