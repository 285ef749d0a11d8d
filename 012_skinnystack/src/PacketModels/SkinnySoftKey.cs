/*
 * Soft key identifiers as consecutive integers 1 to 18, with Unknown at 0 so an unset value,
 * default(SkinnySoftKey), reads as Unknown.
 */
namespace skinny_stack.PacketModels
{
    public enum SkinnySoftKey: int
    {
        Unknown = 0,
        Redial = 1,
        NewCall = 2,
        Hold = 3,
        Transfer = 4,
        CFwdAll = 5,
        CFwdBusy = 6,
        CFwdNoAnswer = 7,
        BackSpace = 8,
        EndCall = 9,
        Resume = 10,
        Answer = 11,
        Info = 12,        
        Confrn = 13,
        Park = 14,
        Join = 15,
        MeetMeConfrn = 16,
        CallPickUp = 17,
        GrpCallPickUp = 18
    }
}
