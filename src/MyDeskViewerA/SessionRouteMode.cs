/*
 * Route states pending, direct and relay, stored as 0 to 2.
 */
namespace pl.elmetix.MyDeskViewerA
{
    internal enum SessionRouteMode
    {
        Pending = 0,
        Direct = 1,
        Relay = 2
    }
}
