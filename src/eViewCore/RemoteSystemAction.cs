/*
 * Byte-sized codes 1 through 9 for remote system actions; zero has no named member.
 */
namespace pl.elmetix.eViewCore
{
    public enum RemoteSystemAction : byte
    {
        RebootNow = 1,
        ConsoleAdmin = 2,
        ExploreC = 3,
        ExploreIntel = 4,
        ExploreSys = 5,
        CmdSys = 6,
        CmdIntel = 7,
        CmdC = 8,
        CleanTempAdmin = 9
    }
}
