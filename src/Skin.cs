/*
 * Builds and drives the replacement HUD, mostly from static state. Build creates the bottom strip,
 * stamina bar and two orbs and moves the game's panels. BuildMap wraps the minimap in a panel with
 * day, zone and ring readouts. Each frame, Tick feeds player values to the orbs and bar; once the
 * hotbar has its slot container, Align measures it and re-places everything from the real slot
 * positions. LateTick then keeps the second hotkey bar beside the health orb, and Reset clears all
 * cached references so the next Build starts from nothing.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    internal static class Skin
    {
        /// <summary>
        /// s_built guards Build and s_mapBuilt guards BuildMap; Reset clears both, so a rebuild
        /// always starts from a clean slate.
        /// </summary>
        private static bool s_built, s_mapBuilt;
        /// <summary>
        /// Left orb shows health, right orb shows eitr; TickInner hides the eitr orb while the
        /// player has no eitr.
        /// </summary>
        private static Orb s_hp, s_eitr;
        private static Bar s_stam;
        private static RectTransform s_strip;
        private static TMP_Text s_day, s_ringLine;
        private static float s_mapW, s_mapH;
        /// <summary>
        /// Reflected static fields of another loaded plugin, resolved once in TickMap; all four
        /// must be found before the zone bar can show.
        /// </summary>
        private static FieldInfo s_zLevel, s_zKills, s_zPer, s_zStamp;
        private static bool s_zLooked;
        /// <summary>
        /// Set by Build: total hotbar width in screen units, unscaled slot size, and the strip's
        /// configured bottom offset. Align and LateTick reuse them.
        /// </summary>
        private static float s_hotW, s_space, s_bottom;
        private static HotkeyBar s_hb;
        private static bool s_aligned;
        private static RectTransform s_foodRow;
        /// <summary>
        /// Set once the food row has been moved below the map panel, so TickInner places it only
        /// once.
        /// </summary>
        private static bool s_foodPlaced;
        private static float s_rowLeft, s_rowCy;    // hotbar anchor, reused by the quick-slot bar
        private static HotkeyBar s_quick;     // the second hotkey bar (tools/potions)
        /// <summary>
        /// A bar reported by ObserveHotkeyBar after the first search found none; LateTick adopts it
        /// as s_quick.
        /// </summary>
        private static HotkeyBar s_newQuick;
        private static bool s_quickLooked;
        /// <summary>
        /// Bottom-centre anchor with a left-middle pivot, so the quick bar's anchored x is its left
        /// edge. LateTick compares against these to tell whether the bar was moved.
        /// </summary>
        private static readonly Vector2 s_quickAnchor = new Vector2(0.5f, 0f), s_quickPivot = new Vector2(0f, 0.5f);
        private static RectTransform s_quickRt;
        private static int s_quickFrames, s_quickMoved;     // diagnostic: when does something move the bar back

        // A hotkey bar that shows up after the first search becomes the quick bar.
        internal static void ObserveHotkeyBar(HotkeyBar bar)
        {
            // Only a bar seen after LateTick's search has run and found nothing, that is neither
            // the main bar nor null, and only while no candidate is already waiting, gets
            // recorded.
            if (s_quickLooked && s_quick == null && s_hb != null && bar != s_hb && bar != null && s_newQuick == null)
            {
                s_newQuick = bar;
            }
        }
        internal static void Reset()
        {
            // Also clears the zone bar and map panel, which are declared further down, then resets
            // the helper classes.
            s_mapBuilt = s_built = false; s_hp = s_eitr = null; s_zone = null; s_stam = null; s_foodRow = null; s_mapPanel = null; s_strip = null;
            s_day = s_ringLine = null; s_newQuick = s_quick = null; s_hb = null; s_aligned = false; s_foodPlaced = false;
            // Sentinels that match no real value, so the next TickMap writes the day, zone and
            // ring texts again.
            s_quickLooked = false; s_lastDay = -1; s_lastLevel = int.MinValue; s_lastRing = int.MinValue;
            s_quickRt = null; s_quickFrames = s_quickMoved = 0; s_zNext = 0;
            s_buildOpen = s_buildStyled = s_buildHudHomeSet = false;
            // Level -1 and a stamp 100 s in the past keep the zone bar hidden until fresh data is
            // read.
            s_zLevelV = -1; s_zStampV = -100f;
            Windows.Reset(); Slots.Reset(); Compass.Reset();
        }

        internal static void Build(Hud hud)
        {
            if (hud == null || hud.m_rootObject == null) return;
            // Nothing is rebuilt while the strip still exists under the same scene root; a new HUD
            // under a different root, or a destroyed strip, causes a full rebuild. A build that
            // fails before the strip exists is retried on the next call, because this check needs
            // s_strip.
            if (s_built && s_strip != null && s_strip.gameObject != null && s_strip.transform.root == hud.transform.root) return;
            // Reset clears s_built, so the flag is set only afterwards.
            Reset(); s_built = true;
            try
            {
                Transform root = hud.m_rootObject.transform;
                TMP_Text txt   = hud.m_healthText;
                HotkeyBar hb   = hud.m_rootObject.GetComponentInChildren<HotkeyBar>(true);
                float sc = Plugin.Sc;
                // Slot size: the configured value if set, else the bar's live field.
                float space = hb != null ? HotbarSlotOr(hb.m_elementSpace) : 56f;
                // Eight slots wide at the UI scale: slot 56 at scale 1 gives 448.
                float hotW = space * 8f * sc;
                float stripBottom = Plugin.StripBottom.Value;

                s_hotW = hotW; s_space = space; s_bottom = stripBottom; s_hb = hb;
                if (hb != null)
                {
                    // Centred at the bottom of the screen; Align() refines the
                    // surrounding elements once the container exists.
                    RectTransform hbRt = hb.GetComponent<RectTransform>();
                    // Left-middle pivot, so x is the bar's left edge: slot 56, scale 1 and strip
                    // bottom 20 put it at x -196, half a slot right of -224, with y 48 at the slot
                    // centre.
                    Plugin.Anchor(hbRt, new Vector2(0.5f, 0f), new Vector2(0f, 0.5f),
                        new Vector2(-hotW / 2f + space * sc / 2f, stripBottom + space * sc / 2f));
                    // The size is unscaled because the bar's localScale carries the scale.
                    hbRt.sizeDelta = new Vector2(space * 8f, space);
                    hbRt.localScale = Vector3.one * sc;
                }
                s_strip = Plugin.Rt("VH_Strip", root, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                    new Vector2(0f, stripBottom - 6f), new Vector2(hotW + 16f, space * sc + 12f));
                Plugin.Img(s_strip, "panel", Color.white, Image.Type.Sliced);
                // First sibling, so it draws behind the hotbar and the other HUD elements under
                // the root.
                s_strip.SetAsFirstSibling();

                // Sits 14 units above the top of the slot row, spanning the full hotbar width.
                s_stam = Bar.Make("VH_Stamina", root, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                    new Vector2(0f, stripBottom + space * sc + 14f), hotW, 8f,
                    Plugin.Yellow, Plugin.YellowDark, Plugin.Acc, txt, "STAMINA");
                Plugin.Hide(hud.m_staminaBar2Root);

                float orb = Plugin.OrbPx();
                float centerY = stripBottom + space * sc / 2f;
                float orbGap = 14f;
                // Each orb centre sits 0.61 of an orb outside the 14-unit gap: hotbar 448 and orb
                // 100 give -224 - 14 - 61 = -299 for health and +299 for eitr.
                float hpX   = -hotW / 2f - orbGap - orb * 0.61f;
                float eitrX =  hotW / 2f + orbGap + orb * 0.61f;
                s_hp  = Orb.Make("VH_Health", root, new Vector2(hpX, centerY),
                    orb, Plugin.HpTop,   Plugin.HpBot,   txt);
                s_eitr = Orb.Make("VH_Eitr",  root, new Vector2(eitrX, centerY),
                    orb, Plugin.EitrTop, Plugin.EitrBot, txt);
                // The health panel's own images are switched off rather than the panel itself,
                // which stays active while its food icons are still inside it.
                if (hud.m_healthPanel != null)
                    foreach (var im in hud.m_healthPanel.GetComponents<Image>()) im.enabled = false;
                Plugin.Hide(hud.m_healthBarRoot);
                Plugin.Hide(hud.m_eitrBarRoot);

                // Clears the eitr orb on the right: 224 + 14 + 122 + 12 = 372 for hotbar 448 and
                // orb 100.
                float rowLeft = hotW / 2f + orbGap + orb * 1.22f + 12f;
                if (hud.m_healthPanel != null)
                    Plugin.Anchor(hud.m_healthPanel, new Vector2(0.5f, 0f), new Vector2(0f, 0f),
                        new Vector2(rowLeft, stripBottom - 6f));
                if (hud.m_gpRoot != null)
                {
                    // Reparented under the HUD root with local values kept, then scaled and placed
                    // 150 units right of the health panel.
                    hud.m_gpRoot.SetParent(root, false);
                    hud.m_gpRoot.localScale = Vector3.one * sc;
                    Plugin.Anchor(hud.m_gpRoot, new Vector2(0.5f, 0), new Vector2(0f, 0f),
                        new Vector2(rowLeft + 150f, stripBottom - 6f));
                }

                if (hud.m_buildHud != null)
                {
                    // The build panel sits just above the strip, bottom-middle.
                    RectTransform ph = hud.m_buildHud.GetComponent<RectTransform>();
                    if (ph != null)
                        Plugin.Anchor(ph, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                            new Vector2(0f, stripBottom + space * sc + 44f));
                }
                // Key hints go to the lower-right corner at the configured offset.
                if (Plugin.MoveKeyHints.Value && KeyHints.instance != null)
                {
                    RectTransform kh = KeyHints.instance.GetComponent<RectTransform>();
                    if (kh != null)
                        Plugin.Anchor(kh, new Vector2(1f, 0f), new Vector2(1f, 0f),
                            new Vector2(Plugin.KeyHintsX.Value, Plugin.KeyHintsY.Value));
                }
                Plugin.Log.LogInfo("LanviLin strip built (hotbar " + hotW + ", orb " + orb + ").");
            }
            catch (Exception e) { Plugin.Log.LogError("LanviLin build failed: " + e); }
        }

        /// <summary>
        /// A configured slot size above zero overrides the game's value; zero or less falls back to
        /// it.
        /// </summary>
        private static float HotbarSlotOr(float game)
        { return Plugin.HotbarSlot.Value > 0 ? Plugin.HotbarSlot.Value : game; }

        // ---- map panel: the minimap image keeps its place; everything
        //      around it is ours.
        // Zone meter (DraravoZoneMeter via ExternalRenderer, hidden while this
        // mod is present) - zone progress + day/night.
        private static int s_zLevelV = -1; private static float s_zStampV = -100;
        /// <summary>
        /// Cached copies of the other plugin's statics, refreshed at most four times a second. Per
        /// starts at 1 so the modulo in TickMap never sees zero before the first read.
        /// </summary>
        private static int s_zKillsV, s_zPerV = 1;
        private static Bar s_zone;
        /// <summary>
        /// Unscaled time at which the statics may be read again.
        /// </summary>
        private static float s_zNext;
        private static bool s_lastNight;

        internal static void BuildMap(Hud hud)
        {
            // The flag is set before the try, so a failed map build is not retried until Reset.
            if (s_mapBuilt || !Plugin.MapPanel.Value) return;
            Minimap mm = Minimap.instance;
            if (mm == null || mm.m_smallRoot == null || mm.m_mapImageSmall == null) return;
            s_mapBuilt = true;
            try
            {
                // Anchor the panel to the map image's holder.
                RectTransform holder = mm.m_mapImageSmall.rectTransform.parent as RectTransform;
                float w = holder.rect.width, h = holder.rect.height;
                // Equal anchors mean the holder has a fixed size at a point; otherwise it
                // stretches with its parent, and the panel is made a stretched child instead.
                if (holder.anchorMin == holder.anchorMax)
                {
                    // Nudge the whole holder by the configured offset, then sit
                    // the panel on it as a sibling.
                    holder.anchoredPosition += new Vector2(Plugin.MapOffsetX.Value, Plugin.MapOffsetY.Value);
                    Vector2 hp = holder.pivot;
                    s_mapPanel = Plugin.Rt("VH_MapPanel", holder.parent, holder.anchorMin, hp,
                        Vector2.zero, new Vector2(w + 16f, h + 82f));
                    // The panel is 16 wider and 82 taller than the holder, shifted so it reaches 8
                    // past the top and sides and 74 below. With a centre pivot the shift is (0,
                    // -33); with pivot (1, 1) it is (8, 8).
                    s_mapPanel.anchoredPosition = holder.anchoredPosition + new Vector2(-(0.5f - hp.x) * 16f, -33f - (0.5f - hp.y) * 82f);
                    // Taking the holder's index pushes the holder one place later, so the panel
                    // draws behind the map.
                    s_mapPanel.SetSiblingIndex(Mathf.Max(0, holder.GetSiblingIndex()));
                }
                else
                {
                    s_mapPanel = Plugin.Rt("VH_MapPanel", holder, Vector2.zero, new Vector2(0.5f, 0.5f),
                        Vector2.zero, Vector2.zero);
                    s_mapPanel.anchorMin = Vector2.zero; s_mapPanel.anchorMax = Vector2.one;
                    // The same margins as the fixed-size case: 8 on the top and sides, 74 below
                    // for the readouts.
                    s_mapPanel.offsetMin = new Vector2(-8f, -(8f + 66f)); s_mapPanel.offsetMax = new Vector2(8f, 8f);
                    // First sibling inside the holder, so the panel draws behind the map image.
                    s_mapPanel.SetAsFirstSibling();
                }
                Plugin.Img(s_mapPanel, "panel", Color.white, Image.Type.Sliced);
                s_mapW = w; s_mapH = h;
                // One frame wraps the map, so retire the holder's own art -
                // and anything named like a frame under it.
                foreach (Image im in holder.GetComponents<Image>()) im.enabled = false;
                // Includes inactive children and the holder itself; names are compared in lower
                // case, so "MapFrame" and "BORDER" both match.
                foreach (Image im in holder.GetComponentsInChildren<Image>(true))
                {
                    var n = im.gameObject.name.ToLowerInvariant();
                    if (n.Contains("frame") || n.Contains("border")) im.enabled = false;
                }

                TMP_Text txt = hud != null ? hud.m_healthText : null;
                // Day text sits above the zone bar, in the 74-unit band the panel adds below the
                // map.
                s_day  = Plugin.Label("VH_Day", s_mapPanel, txt, 11f, Plugin.Mute, TextAlignmentOptions.TopRight,
                    new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-8f, 56f), new Vector2(w, 14f));
                s_zone = Bar.Make("VH_Zone", s_mapPanel, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                    new Vector2(0f, 24f), w - 8f, 6f, Plugin.Gold, new Color(0.59f, 0.44f, 0.19f), Plugin.Gold,
                    txt, "ZONE");
                s_zone.LabelL.color = Plugin.Gold;   // "ZONE N" in gold
                s_ringLine = Plugin.Label("VH_Ring", s_mapPanel, txt, 9f, Plugin.Mute,
                    TextAlignmentOptions.Center, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                    new Vector2(0f, 8f), new Vector2(w, 12f));
                // Widely spaced "RING N" line at the bottom of the panel, under the zone bar.
                s_ringLine.characterSpacing = 6f;
                Plugin.Log.LogInfo("LanviLin map: holder " + holder.name + " " + w + "x" + h +
                    " anchors " + holder.anchorMin + "/" + holder.anchorMax + " pivot " + holder.pivot +
                    " pos " + holder.anchoredPosition + " parent " + holder.parent.name);
                // Biome caption inside the map, in cream.
                if (mm.m_biomeNameSmall != null)
                {
                    mm.m_biomeNameSmall.fontSize = 12f;
                    mm.m_biomeNameSmall.color = Plugin.Paper;
                    mm.m_biomeNameSmall.characterSpacing = 6f;
                    mm.m_biomeNameSmall.alignment = TextAlignmentOptions.TopLeft;
                    // Pivoted at its top-left and anchored to the map's bottom-left, so the
                    // caption hangs just below the map.
                    Plugin.Anchor(mm.m_biomeNameSmall.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 1f),
                        new Vector2(0f, -4f));
                }
                // Active-effect list sits to the left of the map panel, at the
                // configured scale.
                if (hud != null && hud.m_statusEffectListRoot != null)
                {
                    RectTransform sl = hud.m_statusEffectListRoot;
                    // Right edge placed the panel's width plus 56 in from the screen's right edge:
                    // a 200-wide map gives x -272.
                    Plugin.Anchor(sl, new Vector2(1f, 1f), new Vector2(1f, 1f),
                        new Vector2(-(w + 16f + 40f + 16f), -40f));
                    sl.localScale = Vector3.one * Plugin.StatusScale.Value;
                }

                // The compass goes under the HUD root when a HUD is given, else beside the map
                // panel.
                Compass.Build(hud != null ? hud.m_rootObject.transform : s_mapPanel.parent, txt);
                Plugin.Log.LogInfo("LanviLin map panel built (" + w + "x" + h + ").");
            }
            catch (Exception e) { Plugin.Log.LogError("LanviLin map panel failed: " + e); }
        }

        private static RectTransform s_mapPanel;

        // ---- measured alignment. The game decides where its slots sit, so we
        //      read them once a container exists and place our elements off
        //      those positions rather than from guesses.
        private static void Align()
        {
            // Set before the try, so Align runs once even when it returns early or throws.
            s_aligned = true;
            try
            {
                RectTransform barRt = s_hb.GetComponent<RectTransform>();
                RectTransform cont  = s_hb.transform.GetChild(0) as RectTransform;
                if (cont == null) return;
                float sc = Plugin.Sc;
                // Turns the container's local position into its centre, adding (0.5 - pivot) times
                // its size, then scales it into the bar's anchored space. A container with pivot y
                // 0 and height 56 at position 0 gives a centre 28 units up.
                float barY = barRt.anchoredPosition.y + (cont.localPosition.y + (0.5f - cont.pivot.y) * cont.rect.height) * sc;
                float cx   = barRt.anchoredPosition.x + (cont.localPosition.x + (0.5f - cont.pivot.x) * cont.rect.width) * sc;
                float ch   = cont.rect.height * sc;
                float cw   = cont.rect.width * sc;
                float sp = s_space * sc;
                float left  = cx - cw / 2f;
                // Seven slot pitches plus one cell width: pitch 56, cell 50 and centre 0 give left
                // -25 and right 417.
                float right = left + sp * 7f + cw;
                float hbX = (left + right) / 2f, hbW = right - left;
                // Strip, stamina bar and orbs keep Build's margins but now follow the measured row
                // instead of the estimate.
                s_strip.anchoredPosition = new Vector2(hbX, barY - ch / 2f - 6f);
                s_strip.sizeDelta        = new Vector2(hbW + 16f, ch + 12f);
                s_stam.Root.anchoredPosition = new Vector2(hbX, barY + ch / 2f + 14f);
                s_stam.Root.sizeDelta        = new Vector2(hbW, 8f);

                float orb = Plugin.OrbPx();
                s_hp.Root.anchoredPosition  = new Vector2(left  - 14f - orb * 0.61f, barY);
                s_eitr.Root.anchoredPosition = new Vector2(right + 14f + orb * 0.61f, barY);

                Hud hud = Hud.instance;
                if (hud != null)
                {
                    // Food: take the icons out of the health panel and lay them
                    // out on a row of our own.
                    float slot = Plugin.FoodSpacing.Value;
                    int n = hud.m_foodIcons != null ? hud.m_foodIcons.Length : 0;
                    float rowW = n > 0 ? slot * n : 0f;
                    // Placed top-right for now; TickInner moves it under the map panel once that
                    // exists.
                    RectTransform row = Plugin.Rt("VH_FoodRow", s_strip.parent,
                        new Vector2(1f, 1f), new Vector2(1f, 1f),
                        new Vector2(-32f, -400f), new Vector2(rowW, ch / sc));
                    row.localScale = Vector3.one * sc;
                    s_foodRow = row;
                    // Measured row left edge and centre height, kept for LateTick's quick-bar
                    // placement.
                    s_rowLeft = left; s_rowCy = barY;
                    for (int i = 0; i < n; i++)
                    {
                        Image icon = hud.m_foodIcons[i];
                        if (icon == null) continue;
                        RectTransform it = icon.transform.parent as RectTransform;
                        // When the icon's parent is missing or is the health panel itself, only
                        // the icon moves, so the panel is never pulled into the row.
                        if (it == null || it == hud.m_healthPanel) it = icon.rectTransform;
                        it.SetParent(row, false);
                        // Icon i is centred at slot * (i + 0.5): spacing 30 puts icon 2 at 75.
                        Plugin.Anchor(it, new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f),
                            new Vector2(slot * (i + 0.5f), 0));
                    }
                    float rowLeft = right + 14f + orb * 1.22f + 12f;
                    if (hud.m_gpRoot != null)
                        hud.m_gpRoot.anchoredPosition = new Vector2(rowLeft, barY - ch / 2f - 6f);
                    // Hidden and also moved 4000 units left, so it stays out of view even if
                    // something shows it again.
                    if (hud.m_healthPanel != null) { Plugin.Hide(hud.m_healthPanel); hud.m_healthPanel.anchoredPosition = new Vector2(-4000f, 0); }
                    Plugin.Log.LogInfo("LanviLin food row: " + n + " slots, parent of icon 0 = " +
                        (n > 0 && hud.m_foodIcons[0] != null ? hud.m_foodIcons[0].transform.parent.name : "-"));
                }
                Plugin.Log.LogInfo("LanviLin aligned to slots: centre y " + barY + ", slot " + cw + "x" + ch +
                    ", row " + left + ".." + right);
            }
            catch (Exception e) { Plugin.Log.LogWarning("LanviLin align: " + e.Message); }
        }

        // The second row (usables) is its own script instance - find it and
        // place it to the left of the health orb.
        internal static void LateTick()
        {
            // Waits for Align, which supplies s_rowLeft and s_rowCy.
            if (!s_aligned) return;
            if (!s_quickLooked)
            {
                Hud hud = Hud.instance;
                if (hud == null || hud.m_rootObject == null) return;
                s_quickLooked = true;
                // The search runs once; the first hotkey bar that is not the main one becomes the
                // quick bar, searching the HUD first and then every loaded object.
                foreach (var hb in hud.m_rootObject.GetComponentsInChildren<HotkeyBar>(true))
                    if (hb != s_hb) { s_quick = hb; break; }
                if (s_quick == null)       // under a scene root, not our hud object
                    foreach (var hb in UnityEngine.Object.FindObjectsOfType<HotkeyBar>(true))
                        if (hb != s_hb) { s_quick = hb; break; }
                Plugin.Log.LogInfo("LanviLin quick slots: " +
                    (s_quick != null ? s_quick.gameObject.name + " under " + s_quick.transform.parent.name : "not found"));
                // Move it onto the strip's parent so it shares our coordinates.
                if (s_quick != null && s_quick.transform.parent != s_strip.parent)
                    s_quick.transform.SetParent(s_strip.parent, false);
            }
            if (s_quick == null && s_newQuick != null && s_strip != null)
            {
                // A late candidate from ObserveHotkeyBar is adopted, and the cached transform and
                // frame counters start over for it.
                s_quick = s_newQuick; s_newQuick = null; s_quickRt = null; s_quickFrames = s_quickMoved = 0;
                if (s_quick.transform.parent != s_strip.parent)
                    s_quick.transform.SetParent(s_strip.parent, false);
            }
            if (s_quick == null) return;
            RectTransform rt = s_quickRt != null ? s_quickRt : (s_quickRt = s_quick.GetComponent<RectTransform>());
            if (rt == null) return;
            // Each child is counted as a slot, at least one, so an empty bar still gets a width.
            int n = Mathf.Max(1, s_quick.transform.childCount);
            float sc = Plugin.Sc;
            float slot = (s_quick.m_elementSpace > 0 ? s_quick.m_elementSpace : s_space) * sc;
            float orb = Plugin.OrbPx();
            // Mirrors the gap on the health orb's side, then steps back n slots: row left -25, orb
            // 100, gap 10, 8 slots of 56 give -25 - 14 - 122 - 12 - 10 - 448 = -631.
            float left = s_rowLeft - 14f - orb * 1.22f - 12f - Plugin.QuickGap.Value - n * slot;
            // Correct for where its first cell sits relative to the bar.
            float offY = 0f;
            var cell = s_quick.transform.childCount > 0 ? s_quick.transform.GetChild(0) as RectTransform : null;
            // Offset of the first cell's centre from the bar's origin, so the cells rather than
            // the bar line up with the hotbar row centre.
            if (cell != null) offY = (cell.localPosition.y + (0.5f - cell.pivot.y) * cell.rect.height) * sc;
            Vector2 want = new Vector2(left + slot / 2f, s_rowCy - offY + Plugin.QuickY.Value);
            // Something may move the bar back; put it where we want it whenever
            // it is off.
            bool off = !(rt.anchorMin == s_quickAnchor && rt.anchorMax == s_quickAnchor && rt.pivot == s_quickPivot)
                || (rt.anchoredPosition - want).sqrMagnitude > 0.01f || Mathf.Abs(rt.localScale.x - sc) > 0.0005f;
            // Counts for the first 600 frames only, then logs once how often the bar had to be put
            // back.
            if (s_quickFrames < 600)
            {
                s_quickFrames++;
                if (off) s_quickMoved++;
                if (s_quickFrames == 600)
                    Plugin.Log.LogInfo("LanviLin quick slots: the bar had been moved away on " + s_quickMoved +
                        " of the first 600 frames (0-3 = it stays where we put it; near 600 = another mod rewrites it every frame).");
            }
            if (!off) return;
            // Only runs when off, so a bar already in place is not written to every frame.
            rt.anchorMax = rt.anchorMin = s_quickAnchor; rt.pivot = s_quickPivot;
            rt.anchoredPosition = want; rt.localScale = Vector3.one * sc;
        }

        private static int s_lastDay = -1, s_lastLevel = int.MinValue, s_lastRing = int.MinValue;
        private static void TickMap()
        {
            if (!s_zLooked)
            {
                // Only the first call scans the loaded assemblies.
                s_zLooked = true;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "DraravoZoneMeter")
                    {
                        Type t = a.GetType("DraravoZoneMeter.Plugin");
                        // break also stops the scan when the type is missing.
                        if (t == null) break;
                        BindingFlags f = BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic;
                        s_zLevel = t.GetField("s_level", f); s_zKills = t.GetField("s_kills", f);
                        s_zPer = t.GetField("s_per", f); s_zStamp = t.GetField("s_stamp", f);
                        // Its orb lives in the game's HUD - tell it to stay out.
                        FieldInfo ext = t.GetField("ExternalRenderer", f);
                        // Prefers switching the other plugin to external rendering; failing that,
                        // its display setting is turned off.
                        if (ext != null) ext.SetValue(null, true);
                        else
                        {
                            FieldInfo show = t.GetField("Show", f);
                            if (show != null && show.GetValue(null) is ConfigEntry<bool> cfg) cfg.Value = false;
                        }
                        Plugin.Log.LogInfo("LanviLin: zone meter data hooked " + (s_zLevel != null));
                    }
            }
            if (EnvMan.instance != null && s_day != null)
            {
                int day = EnvMan.instance.GetDay();
                bool night = EnvMan.IsNight();
                // The text is rebuilt only when the day or night state changes.
                if (day != s_lastDay || night != s_lastNight)
                {
                    s_lastDay = day; s_lastNight = night;
                    s_day.text = "DAY " + day + (night ? "  ·  NIGHT" : "");
                }
            }
            if (s_zone != null)
            {
                bool ok = s_zLevel != null && s_zKills != null && s_zPer != null && s_zStamp != null;
                // Reads are throttled to every 0.25 s of unscaled time, so pausing or slowing game
                // time doesn't change the rate.
                if (ok && Time.unscaledTime >= s_zNext)
                {
                    s_zNext = Time.unscaledTime + 0.25f;
                    // Read the other plugin's statics a few times a second only.
                    s_zLevelV = (int)s_zLevel.GetValue(null);
                    s_zStampV = (float)s_zStamp.GetValue(null);
                    s_zKillsV = (int)s_zKills.GetValue(null);
                    s_zPerV = (int)s_zPer.GetValue(null);
                }
                // When fields are missing, level -1 and an old stamp make have false and hide the
                // bar.
                int level = ok ? s_zLevelV : -1;
                float stamp = ok ? s_zStampV : -100f;
                // Data stamped 30 s or more ago counts as stale.
                bool have = ok && level >= 0 && Time.time - stamp < 30f;   // hide once it goes stale (e.g. spawners switched off)
                if (s_zone.Root.gameObject.activeSelf != have) s_zone.Root.gameObject.SetActive(have);
                if (have)
                {
                    int kills = s_zKillsV;
                    int per = Mathf.Max(1, s_zPerV);
                    // Progress within the current step: 17 kills at 5 per step fill 2 of 5. A per
                    // of zero or less is clamped to 1, so the bar shows 0 of 1.
                    int cur = kills % per;
                    s_zone.Set(cur, per);
                    if (level != s_lastLevel) { s_lastLevel = level; s_zone.LabelL.text = "ZONE " + level; }
                    int ring = RingOf(Player.m_localPlayer);
                    if (ring != s_lastRing)
                    {
                        s_lastRing = ring; s_ringLine.text = "RING " + ring;
                    }
                }
                else if (s_lastRing != -1) { s_lastRing = -1; s_ringLine.text = ""; }
            }
        }

        // World ring: 0 inside 2000 m of the world centre, then one more per 1000 m.
        private static int RingOf(Player p)
        {
            if (p == null) return 0;
            float d = new Vector2(p.transform.position.x, p.transform.position.z).magnitude;
            // A distance of 1999 gives ring 0; 3500 gives 1 + floor(1500 / 1000) = 2.
            return d < 2000f ? 0 : 1 + Mathf.FloorToInt((d - 2000f) / 1000f);
        }

        // Piece selection: while it is open the build panel moves to its
        // configured height and the message stack fades out.
        private static bool s_buildOpen;
        /// <summary>
        /// Fade group for the message stack, found or added on first use.
        /// </summary>
        private static CanvasGroup s_msgGroup;
        private static bool s_buildStyled;
        /// <summary>
        /// The build panel's anchored position the first time the menu opened, restored when it
        /// closes.
        /// </summary>
        private static Vector2 s_buildHudHome;
        private static bool s_buildHudHomeSet;

        private static void TickBuildMenu(Hud hud)
        {
            bool open = Hud.IsPieceSelectionVisible();
            // Restyling happens only the first time the menu is seen open.
            if (open && !s_buildStyled)
            {
                // The menu's subtree exists once it has opened, so restyle now.
                s_buildStyled = true;
                if (hud.m_buildUi != null)
                    Windows.Restyle(hud.m_buildUi.transform, "BuildMenu.open", true, true);
            }
            // Below here runs only on an open or close change, not every frame.
            if (open == s_buildOpen) return;
            s_buildOpen = open;
            if (hud.m_buildHud != null)
            {
                RectTransform ph = hud.m_buildHud.GetComponent<RectTransform>();
                // Leave it alone when the piece menu lives inside it.
                bool inMenu = hud.m_buildUi != null && hud.m_buildUi.transform.IsChildOf(hud.m_buildHud.transform);
                if (ph != null && !inMenu)
                {
                    if (open)
                    {
                        // The home position is captured once, before the first move, so later
                        // opens don't overwrite it with the moved position.
                        if (!s_buildHudHomeSet) { s_buildHudHome = ph.anchoredPosition; s_buildHudHomeSet = true; }
                        Plugin.Anchor(ph, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                            new Vector2(0f, Plugin.BuildPanelOpenY.Value));
                    }
                    else if (s_buildHudHomeSet)
                        Plugin.Anchor(ph, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), s_buildHudHome);
                    // Last sibling, so the panel draws over its siblings.
                    ph.SetAsLastSibling();
                }
            }
            MessageHud msg = MessageHud.instance;
            if (msg != null && msg.m_messageText != null)
            {
                if (s_msgGroup == null)
                {
                    RectTransform mt = msg.m_messageText.rectTransform;
                    // Fades the text's own container when it has one apart from the message HUD
                    // object; otherwise only the text.
                    Transform stack = mt.parent != null && mt.parent != msg.transform ? mt.parent : mt;
                    s_msgGroup = stack.GetComponent<CanvasGroup>() ?? stack.gameObject.AddComponent<CanvasGroup>();
                }
                // Hidden while the piece menu is open, fully visible otherwise.
                s_msgGroup.alpha = open ? 0f : 1f;
            }
        }

        // A raising update must not kill itself: silence it rather than
        // spamming a frame-rate of exceptions.
        private static bool s_tickWarned;
        /// <summary>
        /// Wraps the per-frame work so one error neither stops the HUD nor floods the log: only the
        /// first exception is logged and later ones are dropped without a message.
        /// </summary>
        internal static void Tick(Hud hud)
        {
            try { TickInner(hud); }
            catch (Exception e)
            {
                if (s_tickWarned) return;
                s_tickWarned = true;
                Plugin.Log.LogWarning("LanviLin: per-frame update threw (game update?): " +
                    e.GetType().Name + ": " + e.Message + " - logged once.");
            }
        }

        private static void TickInner(Hud hud)
        {
            Player p = Player.m_localPlayer;
            // Nothing runs until a local player exists and Build has made the orbs and stamina
            // bar.
            if (p == null || s_hp == null || s_hp.Root == null || s_hp.Surface == null ||
                s_stam == null || s_stam.Root == null) return;
            float px = Plugin.OrbPx();
            s_hp.Set(p.GetHealth(), p.GetMaxHealth(), px);
            s_stam.Set(p.GetStamina(), p.GetMaxStamina());
            // The bottom HUD hides when the player hides the HUD or opens the large map.
            bool show = !Hud.IsUserHidden() && !Minimap.IsOpen();
            bool eitr = p.GetMaxEitr() > 0 && show;
            // The eitr orb is toggled here from its own condition; the loop below at the end
            // leaves it alone.
            if (s_eitr.Root.gameObject.activeSelf != eitr) s_eitr.Root.gameObject.SetActive(eitr);
            if (eitr) s_eitr.Set(p.GetEitr(), p.GetMaxEitr(), px);
            // Only after BuildMap has created the panel.
            if (s_mapPanel != null) { TickMap(); Compass.Tick(); }
            // Alignment waits until the main bar has its slot container as its first child.
            if (!s_aligned && s_hb != null && s_hb.transform.childCount > 0) Align();
            TickBuildMenu(hud);

            // The food row goes below the map panel once both exist.
            if (s_aligned && s_foodRow != null && !s_foodPlaced && s_mapPanel != null)
            {
                s_foodPlaced = true;
                s_foodRow.anchoredPosition = new Vector2(-48f + Plugin.MapOffsetX.Value,
                    -(40f + s_mapH + 74f + 12f) + Plugin.MapOffsetY.Value);
            }
            // Toggled only when visibility changes, keyed on the strip's current state.
            if (s_strip.gameObject.activeSelf != show)
            {
                s_strip.gameObject.SetActive(show); s_hp.Root.gameObject.SetActive(show);
                s_stam.Root.gameObject.SetActive(show);
                if (s_mapPanel != null) s_mapPanel.gameObject.SetActive(show);
                Compass.SetShown(show);
                if (s_foodRow != null) s_foodRow.gameObject.SetActive(show);
            }
        }
    }
}
