/*
 * Gives the build panel's requirement row more ingredient slots and keeps pieces with too many
 * ingredients from breaking its refresh. After Hud.Awake, a Harmony postfix calls Extend. Extend
 * clones the last vanilla slot up to the configured count and offsets each clone by the spacing of
 * the last two slots. When the row has no LayoutGroup, it calls Widen to grow the row, its
 * ancestors and background images of similar width, then shifts each slot to keep its offset from
 * the row's left edge. A finalizer on Hud.SetupPieceInfo sends every exception to Swallow, which
 * suppresses only IndexOutOfRangeException and warns about the first one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    // ----------------------------------------------------------------------------
    // A build piece's requirement panel has a fixed number of ingredient slots
    // (Hud.m_requirementItems). Pieces needing more ingredients than that make
    // the requirement fill throw IndexOutOfRangeException.
    //
    // [Build] RequirementSlots (default 8) extends m_requirementItems with
    // inactive clones of the last slot, placed one step further along the row.
    // Without a LayoutGroup on the row, the row, its parents and any matching
    // background are widened so the extra slots sit on the panel.
    // A finalizer on Hud.SetupPieceInfo absorbs the remaining overflow and logs
    // it once.
    // ----------------------------------------------------------------------------
    internal static class BuildSlots
    {
        /// <summary>
        /// Extend does nothing while this is unbound, and treats values of 0 or less as off.
        /// </summary>
        internal static ConfigEntry<int> Count;

        // first IndexOutOfRangeException we absorbed; log once, not every refresh
        private static bool s_loggedThrow;

        internal static void Bind(ConfigFile cfg)
        {
            Count = cfg.Bind("Build", "RequirementSlots", 8,
                "Ingredient slots in the hammer's piece panel (vanilla 6). The crafting-station " +
                "icon also takes a slot, so 8 fits 7 ingredients + a station. 0 = leave the game's row alone.");
        }

        internal static void Extend(Hud hud)
        {
            if (hud == null || Count == null || Count.Value <= 0) return;

            GameObject[] slots = hud.m_requirementItems;
            if (slots == null || slots.Length == 0)
            {
                Plugin.Log.LogWarning("build slots: Hud.m_requirementItems is empty - left alone.");
                return;
            }
            int vanilla = slots.Length;
            // Values above 16 are capped. With a count of 8 on a 6-slot row, wanted is 8 and two
            // clones are made. A row that already has enough slots is left unchanged.
            int wanted = Math.Min(Count.Value, 16);
            if (vanilla >= wanted)
            {
                Plugin.Log.LogInfo("build slots: the panel already has " + vanilla
                    + " ingredient slots (wanted " + wanted + ") - left alone.");
                return;
            }

            // Clones of the last slot copy its children and components and sit in the same row;
            // the empty-array check above keeps this index valid.
            GameObject template = slots[vanilla - 1];
            if (template == null)
            {
                Plugin.Log.LogWarning("build slots: last slot is null - left alone.");
                return;
            }

            RectTransform sample = template.transform as RectTransform;
            Transform row = template.transform.parent;
            LayoutGroup layout = row != null ? row.GetComponent<LayoutGroup>() : null;

            // spacing between slots, measured off the last two vanilla slots
            Vector2 step = Vector2.zero;
            if (sample != null)
            {
                RectTransform prev = vanilla >= 2 ? slots[vanilla - 2].transform as RectTransform : null;
                // With the last two slots at x 0 and 60, step is (60, 0), so clones go 60 and 120
                // past the last slot. A one-slot row falls back to the slot width plus 4,
                // horizontally.
                step = prev != null ? sample.anchoredPosition - prev.anchoredPosition
                                    : new Vector2(sample.rect.width + 4f, 0f);
            }

            List<GameObject> extended = new List<GameObject>(slots);
            for (int i = vanilla; i < wanted; i++)
            {
                // Passing false keeps the template's local layout values under the row.
                GameObject clone = UnityEngine.Object.Instantiate(template, row, false);
                clone.name = template.name + "_vh" + i;
                RectTransform cloneRt = clone.transform as RectTransform;
                // A LayoutGroup positions its children itself, so the anchored position is set
                // only when the row has none.
                if (layout == null && cloneRt != null && sample != null)
                    cloneRt.anchoredPosition = sample.anchoredPosition + step * (i - vanilla + 1);
                // vanilla shows only the slots it fills in SetupRequirementList
                clone.SetActive(false);
                extended.Add(clone);
            }
            // The field gets a new, longer array with the vanilla slots first and in order, so
            // existing indices still address the same slots.
            hud.m_requirementItems = extended.ToArray();

            string parentDesc = row != null ? row.name : "?";
            string widthDesc = row is RectTransform pr ? pr.rect.width.ToString("0") : "?";

            Plugin.Log.LogInfo("build slots: " + vanilla + " -> " + wanted
                + " ingredient slots (parent '" + parentDesc + "', width " + widthDesc
                + ", layout " + (layout != null ? layout.GetType().Name : "none")
                + ", step " + step + ").");

            // no layout group: the row sits in a fixed panel sized for the vanilla
            // slots. Widen the row and its background so the extra slots fit.
            if (layout == null && row is RectTransform parent && step.x > 0f)
                Widen(hud, parent, extended, step.x * (wanted - vanilla));
        }

        // grow the row (and, if the background mirrors it, the background) so the
        // extra slots sit on their panel
        private static void Widen(Hud hud, RectTransform row, List<GameObject> slots, float extra)
        {
            // Measured before any growth, so every link and sibling below is compared with the
            // original row width.
            float rowWidth = row.rect.width;
            // The walk stops at this panel; if m_buildHud is null it continues to the top of the
            // hierarchy.
            Transform panel = hud.m_buildHud != null ? hud.m_buildHud.transform : null;
            var grown = new StringBuilder();

            // Grow the chain from the requirement row up to the build panel. A link
            // is grown only if its width is close to the row's width and it is not
            // stretch-anchored horizontally.
            for (Transform t = row; t != null; t = t.parent)
            {
                RectTransform rt = t as RectTransform;
                if (rt == null) break; // a non-UI transform ends the chain
                float width = rt.rect.width;
                // A stretch-anchored rect takes its width from its parent, so adding to its
                // sizeDelta would not add the same width, and it is left out. The row itself
                // passes the width test against its own width unless it is stretched.
                bool flowing = width > 0f && width >= rowWidth * 0.8f && width <= rowWidth * 1.6f
                    && rt.anchorMin.x == rt.anchorMax.x;

                if (flowing) rt.sizeDelta = new Vector2(rt.sizeDelta.x + extra, rt.sizeDelta.y);

                grown.Append(t.name).Append(' ').Append(width.ToString("0"))
                     .Append(flowing ? "+" + extra.ToString("0") : "").Append(" | ");

                // sibling images of about the row's width are backgrounds: grow them too
                if (t.parent != null && t != panel)
                    foreach (Transform sib in t.parent)
                    {
                        RectTransform s = sib as RectTransform;
                        // Only non-stretched siblings carrying an Image are considered, and the
                        // width test below treats them as backgrounds.
                        if (s == null || s == t || sib.GetComponent<Image>() == null || s.anchorMin.x != s.anchorMax.x) continue;
                        float swidth = s.rect.width;
                        if (swidth >= rowWidth * 0.8f && swidth <= rowWidth * 1.6f && !sib.IsChildOf(row))
                        {
                            s.sizeDelta = new Vector2(s.sizeDelta.x + extra, s.sizeDelta.y);
                            grown.Append("[bg ").Append(sib.name).Append(' ')
                                 .Append(swidth.ToString("0")).Append('+')
                                 .Append(extra.ToString("0")).Append("] ");
                        }
                    }

                if (t == panel) break;
            }

            // growing the row moves its children with the pivot and their anchors;
            // shift every slot back to keep the row's left edge in place
            float pivot = row.pivot.x;
            // pivotDelta reduces to -pivot * extra, which is how far the row's left edge moved.
            // childDelta is how far a slot anchored at anchorMin.x moved with the row. Their
            // difference, -anchorMin.x * extra, restores the offset: with anchor 0.5 and extra
            // 120, each slot shifts by -60.
            float pivotDelta = (0.5f - pivot) * extra - extra / 2f;
            foreach (GameObject obj in slots)
            {
                RectTransform rt = obj != null ? obj.transform as RectTransform : null;
                if (rt == null) continue;
                float childDelta = (rt.anchorMin.x - pivot) * extra;
                rt.anchoredPosition += new Vector2(pivotDelta - childDelta, 0f);
            }

            Plugin.Log.LogInfo("build slots: widened by " + extra.ToString("0")
                + " - " + grown);
        }

        // Finalizer on Hud.SetupPieceInfo: swallow an IndexOutOfRangeException thrown
        // while filling the requirement slots (pieces needing more ingredients than
        // the panel has). Logged once.
        internal static Exception Swallow(Exception ex, Piece piece)
        {
            // Any other exception is returned, so Harmony rethrows it unchanged.
            if (!(ex is IndexOutOfRangeException)) return ex;
            if (!s_loggedThrow)
            {
                s_loggedThrow = true;
                Plugin.Log.LogWarning("build slots: '" + (piece != null ? piece.name : "?")
                    + "' needs more ingredient slots than the panel has ("
                    + (piece != null && piece.m_resources != null ? piece.m_resources.Length : 0)
                    + " ingredients" + (piece != null && piece.m_craftingStation != null ? " + station" : "")
                    + "); raise [Build] RequirementSlots. Logged once.");
            }
            // Returning null from a Harmony finalizer suppresses the exception, so SetupPieceInfo
            // returns normally and skips its work after the failing index.
            return null;
        }
    }

    /// <summary>
    /// Awake builds the extra slots once per Hud, and SetupPieceInfo routes its failures to
    /// Swallow.
    /// </summary>
    internal static class BuildSlotPatches
    {
        // runs last among Awake postfixes; only new GameObjects are touched
        [HarmonyPatch(typeof(Hud), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Awake(Hud __instance)
        {
            // Any failure is logged and absorbed so it cannot stop Hud.Awake; the row keeps
            // whatever was changed before the throw.
            try { BuildSlots.Extend(__instance); }
            catch (Exception ex) { Plugin.Log.LogWarning("build slots: " + ex.Message); }
        }

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo"), HarmonyFinalizer]
        private static Exception SetupPieceInfo(Exception __exception, Piece piece)
        {
            // Harmony passes null when the method did not throw; returning null then leaves the
            // normal run untouched.
            return __exception != null ? BuildSlots.Swallow(__exception, piece) : null;
        }
    }
}
