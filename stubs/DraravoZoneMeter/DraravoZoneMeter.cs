// Stand-in for the peer plug-in DraravoZoneMeter: the static readings LanviLin reads by
// reflection. The host (here the example) sets them as the zone meter would.
namespace DraravoZoneMeter
{
    public static class Plugin
    {
        public static int s_level, s_kills, s_per;
        public static float s_stamp;              // Time.time of the last reading
        public static bool ExternalRenderer;      // set by a HUD that draws the meter itself
    }
}
