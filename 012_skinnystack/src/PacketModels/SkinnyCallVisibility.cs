/*
 * Display visibility of a call as fixed integer codes 0 to 2.
 */
namespace skinny_stack.PacketModels
{
    public enum SkinnyCallVisibility : int
    {
        DEFAULT = 0,
        COLLAPSED = 1,
        HIDDEN = 2
    }
}
