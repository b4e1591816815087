/*
 * Replaces the slot-background images of the hotbar and inventory grids with the loaded "slot"
 * sprite. The postfixes call Restyle with the bar or grid after the game refreshes it; the hotbar
 * is first passed to Skin.ObserveHotkeyBar. Restyle rescans a root only when its direct child
 * count has changed and swaps each matching Image once. Root and image instance ids are kept in
 * two caches that Reset empties. Bind must run before any patch fires, since Restyle and Match
 * read the config entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Configuration;
using HarmonyLib;

namespace LanviLin
{
    // Draravo's slot frames: the hotbar (HotkeyBar) and the inventory grids (InventoryGrid).
    internal static class Slots
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Sprites;
        internal static ConfigEntry<float> Alpha;

        /// <summary>
        /// Ids of images already swapped; if the game later sets its own sprite back, that image is
        /// not swapped again until Reset.
        /// </summary>
        static readonly HashSet<int> s_done = new HashSet<int>();
        /// <summary>
        /// Root instance id mapped to the child count seen at its last scan.
        /// </summary>
        static readonly Dictionary<int, int> s_counts = new Dictionary<int, int>();
        static string[] s_pat;          // what the slot images are matched against
        /// <summary>
        /// The Sprites value that s_pat was parsed from; a change of the setting triggers a
        /// re-parse in Match.
        /// </summary>
        static string s_patFor;

        internal static void Reset() { s_done.Clear(); s_counts.Clear(); }

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Slots", "Enabled", true,
                "Draw hotbar, quick-slot and inventory slot frames with the HUD's slot sprite instead of the vanilla one.");
            Sprites = cfg.Bind("Slots", "Sprites", "item_background",
                "Vanilla sprite names that are slot backgrounds, separated by ','. A trailing * matches a prefix.");
            Alpha = cfg.Bind("Slots", "Alpha", 1f, "Opacity of the slot frames.");
        }

        /// <summary>
        /// Case-insensitive, and only a trailing * is special: with "item_*" the name
        /// "ITEM_background" matches; empty entries between commas are dropped.
        /// </summary>
        static bool Match(string name)
        {
            if (Sprites.Value != s_patFor)
            {
                s_patFor = Sprites.Value;
                var pats = new List<string>();
                foreach (var p in (s_patFor ?? "").Split(','))
                {
                    var t = p.Trim();
                    if (t.Length > 0) pats.Add(t);
                }
                s_pat = pats.ToArray();
            }
            foreach (var p in s_pat)
            {
                if (p.EndsWith("*", StringComparison.OrdinalIgnoreCase))
                {
                    if (name.StartsWith(p.Substring(0, p.Length - 1), StringComparison.OrdinalIgnoreCase)) return true;
                }
                else if (string.Equals(name, p, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Swap the recognised slot-background images under root for the HUD's slot sprite; runs again
        // only when the root's child count has changed, each image is swapped once, tint = Alpha.
        internal static void Restyle(Component root)
        {
            if (!Enabled.Value || root == null) return;
            var pool = Plugin.S;
            if (!pool.ContainsKey("slot")) return;
            try
            {
                int cid = root.GetInstanceID();
                int childCount = root.transform.childCount;
                int done;
                // E.g. a hotbar root with 8 children is scanned once, then skipped until it has 7
                // or 9; images added deeper without changing that count are not picked up.
                if (s_counts.TryGetValue(cid, out done) && done == childCount) return;
                s_counts[cid] = childCount;

                var images = root.GetComponentsInChildren<Image>(true);
                foreach (var img in images)
                {
                    if (img == null || img.sprite == null) continue;
                    int id = img.GetInstanceID();
                    if (s_done.Contains(id)) continue;
                    if (!Match(img.sprite.name)) continue;
                    img.sprite = pool["slot"];
                    img.type = Image.Type.Sliced;
                    img.pixelsPerUnitMultiplier = 1f;
                    // Alpha is clamped to 0..1, so 1.5 gives opaque frames and -0.2 invisible
                    // ones.
                    img.color = new Color(1f, 1f, 1f, Mathf.Clamp01(Alpha.Value));
                    s_done.Add(id);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("LanviLin slots: " + e.Message); }
        }
    }

    [HarmonyPatch]
    internal static class SlotPatches
    {
        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        [HarmonyPostfix]
        static void Hotkey(HotkeyBar __instance)
        {
            Skin.ObserveHotkeyBar(__instance);
            Slots.Restyle(__instance);
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        [HarmonyPostfix]
        static void Grid(InventoryGrid __instance) { Slots.Restyle(__instance); }
    }
}
