/*
 * Answers drone permission queries from the current Rules values; any kind except "fpv" counts as
 * Mavic, and any exception while reading a rule answers true.
 */
using MavicDrone.Settings;
namespace MavicDrone.Net;
public static class DronePermissions
{
    public static bool CanFly(string kind)
    {
        try {return kind=="fpv"?Rules.CanFlyFpv:Rules.CanFlyMavic;}
        catch {return true;}
    }
    public static bool CanPreview(){try{return Rules.Previews;}catch{return true;}}
    public static bool BigExplosionsAllowed(){try{return Rules.BigExplosions;}catch{return true;}}
}
