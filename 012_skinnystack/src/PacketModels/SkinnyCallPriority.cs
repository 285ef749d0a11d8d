/*
 * Call priority codes as fixed integers, from HIGHEST at 0 to NORMAL at 4.
 */
namespace skinny_stack.PacketModels
{
    public enum SkinnyCallPriority : int
    {
        HIGHEST = 0,
        HIGH = 1,
        MEDIUM = 2,
        LOW = 3,
        NORMAL = 4
    }
}
