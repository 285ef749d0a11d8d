namespace skinny_stack.PacketModels
{
    /// <summary>
    /// Keypad buttons as numbered on the wire: digits are their own value, A to D follow as 10 to
    /// 13, then '*' is 14 and '#' is 15. Unknown is a local marker outside the wire range.
    /// </summary>
    public enum SkinnyKeypadButton : int
    {
        Zero = 0,
        One = 1,
        Two = 2,
        Three = 3,
        Four = 4,
        Five = 5,
        Six = 6,
        Seven = 7,
        Eight = 8,
        Nine = 9,
        A = 10,
        B = 11,
        C = 12,
        D = 13,
        Star = 14,
        Pound = 15,
        Unknown = -1
    }
}
