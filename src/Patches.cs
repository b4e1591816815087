/*
 * Harmony postfixes on the game's HUD classes. When the Hud wakes it passes itself to Skin.Build.
 * When the MessageHud wakes, its message text is re-anchored to the left-middle at the configured
 * offset and restyled; if the icon shares the text's parent, that parent is anchored instead.
 * Every Hud update calls Skin.BuildMap, then Skin.Tick, then ClickFix, which uses the s_clickFixAt
 * timestamp to do real work at most once every 2 seconds.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LanviLin
{
    internal static class Patches
    {
        /// <summary>
        /// Unscaled time before which ClickFix returns at once; it starts at 0, so the first Hud
        /// update checks immediately.
        /// </summary>
        static float s_clickFixAt;

        // GUI root created: build the HUD skin.
        [HarmonyPatch(typeof(Hud), "Awake")]
        [HarmonyPostfix]
        static void Awake(Hud __instance) { Skin.Build(__instance); }

        [HarmonyPatch(typeof(MessageHud), "Awake")]
        [HarmonyPostfix]
        static void MessageAwake(MessageHud __instance)
        {
            try
            {
                if (__instance.m_messageText == null) return;
                var textRect = __instance.m_messageText.rectTransform;
                // When icon and text share a parent, anchor that parent; otherwise the text itself.
                // Never the message HUD's own transform.
                RectTransform root = textRect.parent != null && __instance.m_messageIcon != null
                    && __instance.m_messageIcon.transform.parent == textRect.parent && textRect.parent != __instance.transform
                    ? textRect.parent as RectTransform : textRect;
                Plugin.Anchor(root, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(Plugin.MessageX.Value, Plugin.MessageY.Value));
                float iconShift = 0f;
                // Only when the shared parent was anchored: the icon is pinned to that parent's
                // left edge and the text starts after it, e.g. a 32 px wide icon puts the text at
                // x = 40.
                if (root != textRect && __instance.m_messageIcon != null)
                {
                    var icon = __instance.m_messageIcon.rectTransform;
                    icon.anchorMin = icon.anchorMax = new Vector2(0f, 0.5f);
                    icon.pivot = new Vector2(0f, 0.5f);
                    icon.anchoredPosition = Vector2.zero;
                    iconShift = icon.sizeDelta.x + 8f;
                }
                textRect.anchorMin = textRect.anchorMax = new Vector2(0f, 0.5f);
                textRect.pivot = new Vector2(0f, 0.5f);
                if (root != textRect) textRect.anchoredPosition = new Vector2(iconShift, 0f);
                // Fixed 640x60 box; with wrapping on and overflow allowed, a long message wraps
                // within the 640 px width and runs past the 60 px height instead of being cut.
                textRect.sizeDelta = new Vector2(640f, 60f);
                __instance.m_messageText.enableWordWrapping = true;
                __instance.m_messageText.overflowMode = TextOverflowModes.Overflow;
                __instance.m_messageText.alignment = TextAlignmentOptions.Left;
                __instance.m_messageText.fontSize = 20f;
                __instance.m_messageText.outlineWidth = 0.25f;
                __instance.m_messageText.outlineColor = new Color32(0, 0, 0, 230);
                Plugin.Log.LogInfo("LanviLin: message text moved (" + root.name + ").");
            }
            catch (Exception e) { Plugin.Log.LogWarning("LanviLin message: " + e.Message); }
        }

        [HarmonyPatch(typeof(Hud), "Update")]
        [HarmonyPostfix]
        static void Update(Hud __instance)
        {
            Skin.BuildMap(__instance);
            Skin.Tick(__instance);
            ClickFix();
        }

        // Click drag threshold: the configured value, or one scaled to the screen height; checked every 2 s.
        static void ClickFix()
        {
            if (Time.unscaledTime < s_clickFixAt) return;
            s_clickFixAt = Time.unscaledTime + 2f;
            // The next check time is set before the try, so a check that throws is retried after 2
            // s rather than every frame.
            try
            {
                var es = UnityEngine.EventSystems.EventSystem.current;
                if (es == null) return;
                // A DragThreshold above 0 is used as is; otherwise 2.5% of the screen height with
                // a floor of 8 px, e.g. 1080 gives 27, and 240 gives 6, raised to 8.
                int want = Plugin.DragThreshold.Value > 0 ? Plugin.DragThreshold.Value : Mathf.Max(8, Mathf.RoundToInt(Screen.height * 0.025f));
                // Written and logged only on change, so a steady value is not logged every 2 s,
                // and a threshold changed elsewhere is set back on the next check.
                if (es.pixelDragThreshold != want)
                {
                    Plugin.Log.LogInfo("click drag threshold " + es.pixelDragThreshold + " -> " + want + " px (screen " + Screen.height + " px high)");
                    es.pixelDragThreshold = want;
                }
            }
            catch { }
        }
    }
}
