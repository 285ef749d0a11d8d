namespace skinny_stack.PacketModels
{
    /// <summary>
    /// Call states as numbered on the wire by the CallState message. Unknown (0) is the state of a
    /// call no message has named yet; Unspecified is a local marker for values outside this list
    /// (9 and 13 are not used here).
    /// </summary>
    public enum SkinnyCallState : int
    {
        Unknown = 0,
        OffHook = 1,
        OnHook = 2,
        RingOut = 3,
        RingIn = 4,
        Connected = 5,
        Busy = 6,
        Congestion = 7,
        Hold = 8,
        CallTransfer = 10,
        CallPark = 11,
        Proceed = 12,
        InvalidNumber = 14,
        HoldYellow = 15,
        HoldRed = 16,
        IntercomOneWay = 17,
        Unspecified = -1
    }
}
