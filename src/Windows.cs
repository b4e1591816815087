/*
 * Replaces the panel backgrounds of game windows with the loaded "window" sprite, or only lists
 * their sprite names for tuning. Postfixes on inventory, trader, HUD and large-map setup, and on
 * inventory Show, pass a root and a label to Restyle. Restyle re-parses the pattern settings when
 * they change and walks every Image below the root. When DumpSprites is on it records sprite names
 * once per root, and it swaps the images whose cached Kind flags call for it. Three caches keyed
 * by instance id hold decided sprites, swapped images and dumped roots; Reset clears them all.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    // Draravo's windows: swaps the panel backgrounds of the inventory, trader and large map windows for
    // the HUD's window sprite. Sprite names are matched against the configured patterns; the HUD root is
    // only dumped, never swapped.
    internal static class Windows
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Dump;
        internal static ConfigEntry<string> Patterns;
        internal static ConfigEntry<string> Skip;
        internal static ConfigEntry<float> Alpha;

        /// <summary>
        /// Ids of images already swapped and of roots already dumped; both persist until Reset.
        /// </summary>
        static readonly HashSet<int> s_done = new HashSet<int>();
        static readonly HashSet<int> s_dumped = new HashSet<int>();
        // Per-sprite decision, keyed on the sprite's instance id (flags below); cleared whenever a
        // pattern setting changes.
        static readonly Dictionary<int, byte> s_kind = new Dictionary<int, byte>();

        internal static void Reset() { s_done.Clear(); s_dumped.Clear(); s_kind.Clear(); }

        // KSkip = matches SkipSprites, KPat = matches Sprites, KWide = name looks like a panel
        // (panel/bkg/background/wood/frame), KKnown = decided.
        const byte KSkip = 1, KPat = 2, KWide = 4, KKnown = 8;
        /// <summary>
        /// Filled by Restyle before it calls Kind; Kind reads both arrays.
        /// </summary>
        static string[] s_pat, s_skip;
        static string s_patFor, s_skipFor;

        /// <summary>
        /// Flags are worked out once per sprite and cached; with the default settings a sprite
        /// named "woodpanel_a" gets KKnown|KPat|KWide = 14, and "x_mask" gets KKnown|KSkip = 9.
        /// </summary>
        static byte Kind(Sprite sp)
        {
            int id = sp.GetInstanceID();
            byte k;
            if (s_kind.TryGetValue(id, out k)) return k;
            string name = sp.name;
            k = KKnown;
            if (s_skip.Length > 0 && Match(name, s_skip)) k |= KSkip;
            if (Match(name, s_pat)) k |= KPat;
            // KWide is consulted only when Restyle is called with wide set; none of the patches
            // below pass it.
            if (name.IndexOf("panel", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("bkg", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("frame", StringComparison.OrdinalIgnoreCase) >= 0)
                k |= KWide;
            s_kind[id] = k;
            return k;
        }

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Windows", "Enabled", true,
                "Swap the wood-panel backgrounds of inventory, chest, crafting, skills, compendium, trophies, trader, build menu and map windows for the glass panel.");
            Patterns = cfg.Bind("Windows", "Sprites", "woodpanel*,panel_interior_bkg*",
                "Vanilla sprite names to replace, separated by ','. A trailing * matches a prefix. Use [Windows] DumpSprites to see what a window uses.");
            Skip = cfg.Bind("Windows", "SkipSprites", "*_mask",
                "Sprite names never to touch (same syntax; a leading * matches a suffix). The vanilla *_mask sprites are the gamepad selection highlights.");
            Alpha = cfg.Bind("Windows", "Alpha", 1f, "Opacity of the swapped backgrounds (1 = solid glass, lower to see the world through them).");
            Dump = cfg.Bind("Windows", "DumpSprites", false,
                "Write every sprite name used by each window to the log once (for tuning Sprites).");
        }

        /// <summary>
        /// Turns a comma list into trimmed, non-empty entries: "a, ,b " gives ["a","b"], and null
        /// gives an empty array.
        /// </summary>
        static string[] Parse(string v)
        {
            var pats = new List<string>();
            foreach (var p in (v ?? "").Split(','))
            {
                var t = p.Trim();
                if (t.Length > 0) pats.Add(t);
            }
            return pats.ToArray();
        }

        /// <summary>
        /// Case-insensitive. A trailing * is tested first, so "*panel*" is a prefix test for names
        /// starting with "*panel", and a lone "*" matches every name; a leading * tests the suffix;
        /// anything else must equal the name.
        /// </summary>
        static bool Match(string name, string[] pats)
        {
            foreach (var pat in pats)
            {
                if (pat.EndsWith("*", StringComparison.OrdinalIgnoreCase))
                {
                    if (name.StartsWith(pat.Substring(0, pat.Length - 1), StringComparison.OrdinalIgnoreCase)) return true;
                }
                else if (pat.StartsWith("*", StringComparison.OrdinalIgnoreCase))
                {
                    if (name.EndsWith(pat.Substring(1), StringComparison.OrdinalIgnoreCase)) return true;
                }
                else if (string.Equals(name, pat, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // swap=false only dumps; wide=true also swaps images whose sprite name looks like a panel
        // when they are at least 120x60.
        internal static void Restyle(Component root, string why, bool swap = true, bool wide = false)
        {
            if (!Enabled.Value || root == null) return;
            var pool = Plugin.S;
            if (!pool.ContainsKey("window")) return;
            try
            {
                // Cached flags depend on both lists, so a change to either clears s_kind; images
                // already swapped stay swapped.
                if (Patterns.Value != s_patFor) { s_patFor = Patterns.Value; s_pat = Parse(s_patFor); s_kind.Clear(); }
                if (Skip.Value != s_skipFor) { s_skipFor = Skip.Value; s_skip = Parse(s_skipFor); s_kind.Clear(); }

                var images = root.GetComponentsInChildren<Image>(true);
                int n = 0;
                // A dictionary only when dumping a root not yet dumped; Add runs only while Dump
                // is on, so a root met earlier with Dump off is still dumped once it is turned on.
                var seen = Dump.Value && s_dumped.Add(root.GetInstanceID()) ? new Dictionary<string, string>() : null;
                foreach (var img in images)
                {
                    if (img == null || img.sprite == null) continue;
                    var sp = img.sprite;
                    if (seen != null)
                    {
                        string sn = sp.name;
                        // For each sprite name the first image found is kept, recorded as its path
                        // below root and its rounded size.
                        if (!seen.ContainsKey(sn))
                            seen[sn] = Path(img.transform, root.transform) + " " + Mathf.RoundToInt(img.rectTransform.rect.width) + "x" + Mathf.RoundToInt(img.rectTransform.rect.height);
                    }
                    // Dump-only calls stop here, leaving s_done untouched.
                    if (!swap) continue;
                    int id = img.GetInstanceID();
                    if (s_done.Contains(id)) continue;
                    byte k = Kind(sp);
                    // A skip match wins even over an explicit pattern match.
                    if ((k & KSkip) != 0) continue;
                    bool hit = (k & KPat) != 0;
                    if (!hit && wide && (k & KWide) != 0)
                    {
                        // E.g. a 300x200 rect qualifies, while 100x400 fails on width.
                        var r = img.rectTransform.rect;
                        hit = r.width >= 120f && r.height >= 60f;   // big enough to clearly be a panel
                    }
                    if (!hit) continue;
                    img.sprite = pool["window"];
                    img.type = Image.Type.Sliced;
                    img.pixelsPerUnitMultiplier = 1f;
                    img.color = new Color(1f, 1f, 1f, Mathf.Clamp01(Alpha.Value));
                    s_done.Add(id); n++;
                }
                // Nothing is logged when no image was swapped on this pass.
                if (n > 0) Plugin.Log.LogInfo("LanviLin windows: " + n + " panels swapped (" + why + ").");
                if (seen != null)
                {
                    var lines = new List<string>();
                    foreach (var kv in seen) lines.Add(kv.Key + " @ " + kv.Value);
                    // Lines begin with the sprite name, so sorting orders the dump by name.
                    lines.Sort();
                    Plugin.Log.LogInfo("LanviLin sprites in " + why + " (" + lines.Count + "):\n  " + string.Join("\n  ", lines.ToArray()));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("LanviLin windows (" + why + "): " + e.Message); }
        }

        /// <summary>
        /// Builds "parent/.../name" from t upward, stopping before stop, at the scene root, or
        /// after 12 ancestors.
        /// </summary>
        static string Path(Transform t, Transform stop)
        {
            var s = t.name;
            int guard = 0;
            while (t.parent != null && t.parent != stop && guard++ < 12)
            {
                t = t.parent;
                s = t.name + "/" + s;
            }
            return s;
        }
    }

    [HarmonyPatch]
    internal static class WindowPatches
    {
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyPostfix]
        static void InvAwake(InventoryGui __instance) { Windows.Restyle(__instance, "InventoryGui"); }

        // Restyle again only when the inventory's hierarchy size has changed.
        static int s_invHierarchy = -1;
        /// <summary>
        /// The -1 start cannot equal a hierarchy count, so the first Show always restyles; later
        /// calls cost only the count comparison.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Show")]
        [HarmonyPostfix]
        static void InvShow(InventoryGui __instance)
        {
            if (__instance == null) return;
            int hc = __instance.transform.hierarchyCount;
            if (hc == s_invHierarchy) return;
            s_invHierarchy = hc;
            Windows.Restyle(__instance, "InventoryGui.Show");
        }

        [HarmonyPatch(typeof(StoreGui), "Awake")]
        [HarmonyPostfix]
        static void StoreAwake(StoreGui __instance) { Windows.Restyle(__instance, "StoreGui"); }

        /// <summary>
        /// Even the dump needs Enabled on and a "window" sprite loaded, because Restyle checks both
        /// first; with DumpSprites off this call only refreshes the parsed patterns.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "Awake")]
        [HarmonyPostfix]
        static void HudAwake(Hud __instance)
        {
            // dump only: the HUD root's panels are never swapped
            if (__instance.m_rootObject != null) Windows.Restyle(__instance.m_rootObject.transform, "Hud (dump only)", false);
        }

        [HarmonyPatch(typeof(Minimap), "Awake")]
        [HarmonyPostfix]
        static void MapAwake(Minimap __instance)
        {
            // Only the m_largeRoot hierarchy is passed; other Minimap children are not scanned.
            if (__instance.m_largeRoot != null) Windows.Restyle(__instance.m_largeRoot.transform, "LargeMap");
        }
    }
}
