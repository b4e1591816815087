// Stand-in for the peer plug-in DraravoPins: its glyph sprites (with a "glow" sprite), their
// labels and one steady colour per player name, which LanviLin reads by reflection.
using System.Collections.Generic;
using UnityEngine;

namespace DraravoPins
{
    public static class Plugin
    {
        public static Dictionary<string, Sprite> S = new Dictionary<string, Sprite>();

        // "ore_iron" -> "Ore iron"
        public static string LabelOf(string key)
        {
            string s = key.Replace('_', ' ');
            return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s;
        }
    }

    public static class Players
    {
        // The same colour for a name every time: its hue from a hash of the name.
        public static Color Of(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") h = (h ^ c) * 16777619;
            float hue = (h % 360) / 60f;
            float x = 1f - System.Math.Abs(hue % 2f - 1f);
            switch ((int)hue)
            {
                case 0: return new Color(1f, x, 0.2f);
                case 1: return new Color(x, 1f, 0.2f);
                case 2: return new Color(0.2f, 1f, x);
                case 3: return new Color(0.2f, x, 1f);
                case 4: return new Color(x, 0.2f, 1f);
                default: return new Color(1f, 0.2f, x);
            }
        }
    }
}
