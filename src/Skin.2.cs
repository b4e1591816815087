using System;
using System.Reflection;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    // Reskins the HUD into the design. The game's own HUD pieces stay present and ticking; every
    // tick we read their data and set our own gauges. The game's own bars are switched off so
    // there is never a double gauge underneath.
    // Colour by job: gold = zone progress, yellow = stamina, health and eitr orbs in their own colours.
    internal static class Skin
    {
        static bool s_built;
        static bool s_mapBuilt;
        static Orb s_hp, s_eitr;
        static Bar s_stam;
        static RectTransform s_strip, s_mapPanel;
        static Bar s_zone;
        static TMP_Text s_day, s_ringLine;
        static float s_mapW, s_mapH;

        // Zone-meter wiring, found by assembly name on the first map tick. Without that mod these
        // stay null and the zone line stays hidden; the day line still works.
        static FieldInfo s_zLevel, s_zKills, s_zPer, s_zStamp;
        static bool s_zLooked;
        static float s_hotW;
        static float s_space, s_bottom;

        // Alignment, done once the hotbar has its slots spawned. Until then the game keeps
        // positioning its own HUD pieces and our placeholders sit where the layout puts them;
        // that is fine for a frame or two.
        static HotkeyBar s_hb;
        static bool s_aligned;
        static RectTransform s_foodRow;
        static bool s_foodPlaced;
        static float s_rowLeft, s_rowCy;

        // Quick slots and the build menu.
        static HotkeyBar s_quick;
        static bool s_quickLooked;
        static bool s_buildOpen;
        static CanvasGroup s_msgGroup;
        static bool s_buildStyled;
        static Vector2 s_buildHudHome;
        static bool s_buildHudHomeSet;

        static bool s_tickWarned;

        internal static void Reset()
        {
            s_built = s_mapBuilt = s_aligned = s_foodPlaced = s_quickLooked = false;
            s_hp = s_eitr = null; s_stam = null;
            s_strip = s_mapPanel = null; s_foodRow = null;
            s_zone = null; s_day = s_ringLine = null;
            s_hb = s_quick = null;
            s_buildOpen = s_buildStyled = s_buildHudHomeSet = false;
            Windows.Reset();
            Slots.Reset();
            Compass.Reset();
        }

        internal static void Build(Hud hud)
        {
            if (hud == null || hud.m_rootObject == null) return;
            // A returning main menu rebuilds the native HUD: our strip root is gone with the old
            // root, so rebuild whenever our root is missing or belongs to another HUD.
            if (s_built && s_strip != null && s_strip.gameObject != null
                && s_strip.transform.root == hud.transform.root) return;
            Reset();
            // The flag is set before the try, so a build that throws is not retried on every call;
            // only a missing or foreign strip root triggers a fresh build.
            s_built = true;
            try
            {
                Transform root = hud.m_rootObject.transform;
                TMP_Text hpText = hud.m_healthText;

                // ---------- the cast ----------
                HotkeyBar hb = hud.m_rootObject.GetComponentInChildren<HotkeyBar>(true);
                float sc = Plugin.Sc;
                // Hotbar slot pitch: the configured override, else the game's element space;
                // 56 without a hotbar.
                s_space = hb != null ? HotbarSlotOr(hb.m_elementSpace) : 56f;
                // The hotbar holds 8 slots, so its width is eight pitches at the HUD scale; with a
                // pitch of 56 and a scale of 1 that is 448.
                float span = s_space * 8f * sc;            // the game's hotbar width at this scale
                s_hotW = span;
                float bottom = Plugin.StripBottom.Value;
                s_bottom = bottom;
                s_hb = hb;
                if (hb != null)
                {
                    RectTransform hbrt = hb.GetComponent<RectTransform>();
                    Plugin.Anchor(hbrt, new Vector2(.5f, 0), new Vector2(0, 0.5f),
                        new Vector2(-span / 2f + s_space * sc / 2f, bottom + s_space * sc / 2f));
                    // The size stays in unscaled units because localScale applies the scale;
                    // without it the scale would count twice.
                    hbrt.sizeDelta = new Vector2(s_space * 8f, s_space);
                    hbrt.localScale = Vector3.one * sc;
                }

                // ---------- the strip ----------
                s_strip = Plugin.Rt("VH_Strip", root, new Vector2(.5f, 0), new Vector2(.5f, 0),
                    new Vector2(0, bottom - 6), new Vector2(s_hotW + 16, s_space * sc + 12));
                Plugin.Img(s_strip, "panel", Color.white, Image.Type.Sliced);
                // As the first sibling, the strip draws behind every other HUD piece under the
                // root.
                s_strip.SetAsFirstSibling();

                s_stam = Bar.Make("VH_Stamina", root, new Vector2(.5f, 0), new Vector2(.5f, 0),
                    new Vector2(0, bottom + s_space * sc + 14), s_hotW, 8, Plugin.Yellow, Plugin.YellowDark,
                    Plugin.Acc, hpText, "STAMINA");
                Plugin.Hide(hud.m_staminaBar2Root);

                float px = Plugin.OrbPx();
                float rowCy = bottom + s_space * sc / 2f;
                // The orb is placed 14 units beyond the hotbar edge plus half its drawn width,
                // where px * 1.22 is taken as that width. With px 100, its centre sits 75 units
                // out from the hotbar edge.
                s_hp = Orb.Make("VH_Health", root, new Vector2(-s_hotW / 2f - 14f - px * .5f * 1.22f, rowCy),
                    px, Plugin.HpTop, Plugin.HpBot, hpText);
                s_eitr = Orb.Make("VH_Eitr", root, new Vector2(s_hotW / 2f + 14f + px * .5f * 1.22f, rowCy),
                    px, Plugin.EitrTop, Plugin.EitrBot, hpText);

                // The native panel's own images are switched off.
                if (hud.m_healthPanel != null)
                    foreach (var panelImage in hud.m_healthPanel.GetComponents<Image>()) panelImage.enabled = false;

                // The native bars and their root are dead space now but kept so the game never
                // references a null.
                Plugin.Hide(hud.m_healthBarRoot);
                Plugin.Hide(hud.m_eitrBarRoot);

                // ---------- the food row ----------
                // The food icons get a row of their own later, in Align.
                float foodLeft = s_hotW / 2f + 14f + px * 1.22f + 12f;
                if (hud.m_healthPanel != null)
                    Plugin.Anchor(hud.m_healthPanel, new Vector2(.5f, 0), new Vector2(0, 0),
                        new Vector2(foodLeft, bottom - 6));

                // ---------- the system cluster ----------
                // The guardian power, right of the eitr orb.
                if (hud.m_gpRoot != null)
                {
                    hud.m_gpRoot.SetParent(root, false);
                    hud.m_gpRoot.localScale = Vector3.one * sc;
                    Plugin.Anchor(hud.m_gpRoot, new Vector2(.5f, 0), new Vector2(0, 0),
                        new Vector2(foodLeft + 150f, bottom - 6));
                }

                // The build HUD, above the strip.
                if (hud.m_buildHud != null)
                {
                    RectTransform b = hud.m_buildHud.GetComponent<RectTransform>();
                    if (b != null) Plugin.Anchor(b, new Vector2(.5f, 0), new Vector2(.5f, 0),
                        new Vector2(0, bottom + s_space * sc + 44));
                }
                if (Plugin.MoveKeyHints.Value && KeyHints.instance != null)
                {
                    RectTransform h = KeyHints.instance.GetComponent<RectTransform>();
                    if (h != null)
                        Plugin.Anchor(h, new Vector2(1, 0), new Vector2(1, 0),
                            new Vector2(Plugin.KeyHintsX.Value, Plugin.KeyHintsY.Value));
                }
                Plugin.Log.LogInfo("LanviLin strip built (hotbar " + s_hotW + ", orb " + px + ").");
            }
            catch (Exception e) { Plugin.Log.LogError("LanviLin build failed: " + e); }
        }

        // Slot pitch: configured override, else the game's value
        static float HotbarSlotOr(float game) => Plugin.HotbarSlot.Value > 0 ? Plugin.HotbarSlot.Value : game;

        // -------------------------------------------------------------------
        // the scene-dependent build: the map holder belongs to the Minimap, which only exists
        // inside a world.
        internal static void BuildMap(Hud hud)
        {
            if (s_mapBuilt || !Plugin.MapPanel.Value) return;
            Minimap mm = Minimap.instance;
            if (mm == null || mm.m_smallRoot == null || mm.m_mapImageSmall == null) return;
            // The flag is set before the try, so a failed map build is logged once and is not
            // attempted again until Reset.
            s_mapBuilt = true;
            try
            {
                RectTransform holder = mm.m_mapImageSmall.rectTransform.parent as RectTransform;
                float w = holder.rect.width, h = holder.rect.height;
                // Equal anchors mean the holder is placed by a point. Stretched anchors take the
                // else branch, where the panel is a stretched child of the holder instead.
                if (holder.anchorMin == holder.anchorMax)
                {
                    // Point-anchored holder: move it by the configured offset and put the panel
                    // beside it as a sibling, with room for the band below the map.
                    holder.anchoredPosition += new Vector2(Plugin.MapOffsetX.Value, Plugin.MapOffsetY.Value);
                    Vector2 hp = holder.pivot;
                    s_mapPanel = Plugin.Rt("VH_MapPanel", holder.parent, holder.anchorMin, hp, Vector2.zero, new Vector2(w + 16, h + 74 + 8));
                    // The panel is 16 wider and 82 taller than the map, reaching 8 above it and 74
                    // below for the band. With a centre pivot the x shift is 0 and the y shift is
                    // -33. With pivot (0, 0) the shifts are -8 and -74, which keeps the same
                    // frame.
                    s_mapPanel.anchoredPosition = holder.anchoredPosition + new Vector2(-(0.5f - hp.x) * 16, -33 - (0.5f - hp.y) * (74 + 8));
                    // Inserted at the holder's own index, the panel ends up before the holder, so
                    // it draws underneath the map.
                    s_mapPanel.SetSiblingIndex(Mathf.Max(0, holder.GetSiblingIndex()));
                }
                else
                {
                    s_mapPanel = Plugin.Rt("VH_MapPanel", holder, Vector2.zero, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
                    s_mapPanel.anchorMin = Vector2.zero; s_mapPanel.anchorMax = Vector2.one;
                    // This keeps the same frame as the sibling case: 8 units out on the sides and
                    // top, and 74 below for the day, zone and ring lines.
                    s_mapPanel.offsetMin = new Vector2(-8, -74); s_mapPanel.offsetMax = new Vector2(8, 8);
                    s_mapPanel.SetAsFirstSibling();
                }
                Plugin.Img(s_mapPanel, "panel", Color.white, Image.Type.Sliced);
                s_mapW = w; s_mapH = h;

                // The holder's own images and the game's map frame art are switched off; the
                // panel draws the frame.
                foreach (Image img in holder.GetComponents<Image>()) img.enabled = false;
                foreach (Image img in holder.GetComponentsInChildren<Image>(true))
                {
                    string n = img.gameObject.name.ToLowerInvariant();
                    // Only children whose names contain "frame" or "border" are switched off. The
                    // map image and everything else keep drawing.
                    if (n.Contains("frame") || n.Contains("border")) img.enabled = false;
                }
                TMP_Text hpText = hud != null ? hud.m_healthText : null;
                s_day = Plugin.Label("VH_Day", s_mapPanel, hpText, 11, Plugin.Mute,
                    TextAlignmentOptions.TopRight, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-8, 56), new Vector2(w, 14));
                s_zone = Bar.Make("VH_Zone", s_mapPanel, new Vector2(.5f, 0), new Vector2(.5f, 0),
                    new Vector2(0, 24), w - 8, 6, Plugin.Gold, new Color(0.59f, 0.44f, 0.19f), Plugin.Gold, hpText, "ZONE");
                s_zone.LabelL.color = Plugin.Gold;
                s_ringLine = Plugin.Label("VH_Ring", s_mapPanel, hpText, 9, Plugin.Mute,
                    TextAlignmentOptions.Center, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 8), new Vector2(w, 12));
                s_ringLine.characterSpacing = 6;
                // Diagnostics: where the minimap holder really sits.
                Plugin.Log.LogInfo($"LanviLin map: holder {holder.name} {w}x{h} anchors {holder.anchorMin}/{holder.anchorMax} pivot {holder.pivot} pos {holder.anchoredPosition} parent {holder.parent.name}");

                // Biome line, retyped: small, cream, spaced.
                if (mm.m_biomeNameSmall != null)
                {
                    mm.m_biomeNameSmall.fontSize = 12;
                    mm.m_biomeNameSmall.color = Plugin.Paper;
                    mm.m_biomeNameSmall.characterSpacing = 6;
                    mm.m_biomeNameSmall.alignment = TextAlignmentOptions.TopLeft;
                    Plugin.Anchor(mm.m_biomeNameSmall.rectTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, -4));
                }

                if (hud != null && hud.m_statusEffectListRoot != null)
                {
                    RectTransform sel = hud.m_statusEffectListRoot;
                    // The status list sits left of the map panel: the map width, the panel's
                    // 16-unit margin, then 40 + 16 more.
                    Plugin.Anchor(sel, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-(w + 16 + 40 + 16), -40));
                    sel.localScale = Vector3.one * Plugin.StatusScale.Value;
                }

                Compass.Build(hud != null ? hud.m_rootObject.transform : s_mapPanel.parent, hpText);
                Plugin.Log.LogInfo($"LanviLin map panel built ({w}x{h}).");
            }
            catch (Exception e) { Plugin.Log.LogError("LanviLin map panel failed: " + e); }
        }

        // -------------------------------------------------------------------
        // the alignment: read the hotbar and put everything relative to it.

        static void Align()
        {
            s_aligned = true;
            try
            {
                RectTransform hbrt = s_hb.GetComponent<RectTransform>();
                RectTransform slot = s_hb.transform.GetChild(0) as RectTransform;
                if (slot == null) return;
                // Slot rects are unscaled; the hotbar's scale turns them into canvas units,
                // so re-measure from the first slot.
                float sc = Plugin.Sc;
                // This is the first slot's centre in canvas units: the slot's local position,
                // corrected from its pivot to its centre, scaled, then added to the hotbar's
                // position. With a y of 0, pivot y 1, a height of 56 and a scale of 1.5, that is
                // hotbar y - 42.
                float cy = hbrt.anchoredPosition.y + (slot.localPosition.y + (0.5f - slot.pivot.y) * slot.rect.height) * sc;
                float centerX = hbrt.anchoredPosition.x + (slot.localPosition.x + (0.5f - slot.pivot.x) * slot.rect.width) * sc;
                float sp = slot.rect.height * sc;
                float rowW = slot.rect.width * sc;
                float left = centerX - rowW / 2f;
                // This measures from the first slot's left edge across seven pitches plus one slot
                // width, reaching the right edge of slot eight.
                float right = left + s_space * 7f * sc + rowW;
                float mid = (left + right) / 2f, width = right - left;

                s_strip.anchoredPosition = new Vector2(mid, cy - sp / 2f - 6);
                s_strip.sizeDelta = new Vector2(width + 16, sp + 12);
                s_stam.Root.anchoredPosition = new Vector2(mid, cy + sp / 2f + 14);
                s_stam.Root.sizeDelta = new Vector2(width, 8);

                float px = Plugin.OrbPx();
                s_hp.Root.anchoredPosition = new Vector2(left - 14f - px * .5f * 1.22f, cy);
                s_eitr.Root.anchoredPosition = new Vector2(right + 14f + px * .5f * 1.22f, cy);

                // The food row: the food icons leave the native panel for a row of their own at
                // the top right, spaced by the configured pitch and scaled like the hotbar.
                Hud hud = Hud.instance;
                if (hud != null)
                {
                    float fs = Plugin.FoodSpacing.Value;
                    int count = hud.m_foodIcons != null ? hud.m_foodIcons.Length : 0;
                    float foodW = count > 0 ? fs * count : 0;
                    RectTransform foodRow = Plugin.Rt("VH_FoodRow", s_strip.parent, new Vector2(1, 1), new Vector2(1, 1),
                        new Vector2(-32, -400), new Vector2(foodW, sp / sc));
                    foodRow.localScale = Vector3.one * sc;
                    s_foodRow = foodRow; s_rowLeft = left; s_rowCy = cy;
                    for (int i = 0; i < count; i++)
                    {
                        Image icon = hud.m_foodIcons[i];
                        if (icon == null) continue;
                        // The icon's parent moves as the cell, unless that parent is the panel itself.
                        RectTransform cell = icon.transform.parent as RectTransform;
                        // If the icon has no RectTransform parent, or sits directly on the health
                        // panel, the icon moves alone. Otherwise its parent would drag the panel
                        // along.
                        if (cell == null || cell == hud.m_healthPanel) cell = icon.rectTransform;
                        cell.SetParent(foodRow, false);
                        // Cell i is centred at fs * (i + 0.5). With a pitch of 40 the centres fall
                        // at 20, 60, 100 and so on.
                        Plugin.Anchor(cell, new Vector2(0, .5f), new Vector2(.5f, .5f), new Vector2(fs * (i + 0.5f), 0));
                    }

                    float gpLeft = right + 14f + px * 1.22f + 12f;
                    if (hud.m_gpRoot != null) hud.m_gpRoot.anchoredPosition = new Vector2(gpLeft, cy - sp / 2f - 6);
                    // The panel is hidden and also pushed far off-screen, so even if the game
                    // reactivates it, nothing shows.
                    if (hud.m_healthPanel != null) { Plugin.Hide(hud.m_healthPanel); hud.m_healthPanel.anchoredPosition = new Vector2(-4000, 0); }
                    Plugin.Log.LogInfo($"LanviLin food row: {count} slots, parent of icon 0 = {(count > 0 && hud.m_foodIcons[0] != null ? hud.m_foodIcons[0].transform.parent.name : "-")}");
                }
                Plugin.Log.LogInfo($"LanviLin aligned to slots: centre y {cy}, slot {rowW}x{sp}, row {left}..{right}");
            }
            catch (Exception e) { Plugin.Log.LogWarning("LanviLin align: " + e.Message); }
        }

        // -------------------------------------------------------------------
        // per-frame push

        // LateTick runs after the HUD's own update, so the parent and position written here are
        // the last word on the quick-slot bar: it sits left of the health orb, on the hotbar's row.
        internal static void LateTick()
        {
            if (!s_aligned) return;
            if (!s_quickLooked)
            {
                Hud hud = Hud.instance;
                if (hud == null || hud.m_rootObject == null) return;
                s_quickLooked = true;
                foreach (HotkeyBar h in hud.m_rootObject.GetComponentsInChildren<HotkeyBar>(true))
                    if (h != s_hb) { s_quick = h; break; }
                if (s_quick == null)
                    foreach (HotkeyBar h in UnityEngine.Object.FindObjectsOfType<HotkeyBar>(true))
                        if (h != s_hb) { s_quick = h; break; }
                Plugin.Log.LogInfo("LanviLin quick slots: " + (s_quick != null ? s_quick.gameObject.name + " under " + s_quick.transform.parent.name : "not found"));
                // Reparenting puts the quick bar in the same coordinate space as the strip, so the
                // row values from Align apply directly.
                if (s_quick != null && s_quick.transform.parent != s_strip.parent)
                    s_quick.transform.SetParent(s_strip.parent, false);
            }
            if (s_quick == null) return;
            RectTransform qrt = s_quick.GetComponent<RectTransform>();
            // The count is clamped to 1, so an empty bar still gets one pitch of room and a
            // defined left edge.
            int n = Mathf.Max(1, s_quick.transform.childCount);
            float sc = Plugin.Sc;
            float space = (s_quick.m_elementSpace > 0 ? s_quick.m_elementSpace : s_space) * sc;
            float px = Plugin.OrbPx();
            // The right edge of the quick bar sits left of the health orb: the orb's full width, a
            // 12-unit gap, then the configured gap.
            float rRight = s_rowLeft - 14f - px * 1.22f - 12f - Plugin.QuickGap.Value;
            // With n slots the bar starts n pitches further left. Its pivot x is 0, so the left
            // edge is the anchor.
            float left = rRight - n * space;
            Vector2 anchor = new Vector2(.5f, 0);
            qrt.anchorMax = anchor; qrt.anchorMin = anchor; qrt.pivot = new Vector2(0f, 0.5f);
            float localY = 0;
            RectTransform slot0 = s_quick.transform.childCount > 0 ? s_quick.transform.GetChild(0) as RectTransform : null;
            // This is the first slot's centre offset inside the bar, scaled. It is subtracted
            // below so that slot centres land on the hotbar row's centre line.
            if (slot0 != null) localY = (slot0.localPosition.y + (0.5f - slot0.pivot.y) * slot0.rect.height) * sc;
            qrt.anchoredPosition = new Vector2(left + space / 2f, s_rowCy - localY + Plugin.QuickY.Value);
            qrt.localScale = Vector3.one * sc;
        }

        static void TickMap()
        {
            if (!s_zLooked)
            {
                // The assembly search runs only once, so a zone meter loaded after the first map
                // tick is never picked up.
                s_zLooked = true;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name != "DraravoZoneMeter") continue;
                    Type pt = asm.GetType("DraravoZoneMeter.Plugin");
                    if (pt == null) break;
                    const BindingFlags f = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                    s_zLevel = pt.GetField("s_level", f);
                    s_zKills = pt.GetField("s_kills", f);
                    s_zPer = pt.GetField("s_per", f);
                    s_zStamp = pt.GetField("s_stamp", f);
                    // Its own band is switched off: ours draws the data. Builds with an
                    // ExternalRenderer switch get that, older ones their Show setting.
                    FieldInfo ext = pt.GetField("ExternalRenderer", f);
                    // If the field exists it is set to true. Otherwise the older Show config entry
                    // is turned off, so the meter's own band never draws alongside ours.
                    if (ext != null) ext.SetValue(null, true);
                    else
                    {
                        FieldInfo show = pt.GetField("Show", f);
                        ConfigEntry<bool> entry = show != null ? show.GetValue(null) as ConfigEntry<bool> : null;
                        if (entry != null) entry.Value = false;
                    }
                    Plugin.Log.LogInfo("LanviLin: zone meter data hooked " + (s_zLevel != null));
                }
            }
            if (EnvMan.instance != null && s_day != null)
                s_day.text = "DAY " + EnvMan.instance.GetDay() + (EnvMan.IsNight() ? "  ·  NIGHT" : "");
            // Zone progress: shown while the zone meter's data is fresh (stamped within 30 s).
            if (s_zone != null)
            {
                bool hooked = s_zLevel != null && s_zKills != null && s_zPer != null && s_zStamp != null;
                int lv = hooked ? (int)s_zLevel.GetValue(null) : -1;
                // The fallback stamp of -100 is stale as soon as Time.time passes -70, which is
                // always, so an unhooked meter never counts as fresh.
                float stamp = hooked && s_zStamp != null ? (float)s_zStamp.GetValue(null) : -100f;
                bool show = hooked && lv >= 0 && Time.time - stamp < 30f;
                s_zone.Root.gameObject.SetActive(show);
                if (show)
                {
                    int kills = (int)s_zKills.GetValue(null), per = Mathf.Max(1, (int)s_zPer.GetValue(null));
                    // The bar shows progress within the current step. For example, 23 kills at 10
                    // per step shows 3 of 10. The per value is clamped to at least 1, so a zero
                    // can't divide.
                    int cur = kills % per;
                    s_zone.Set(cur, per);
                    s_zone.LabelL.text = "ZONE " + lv;
                    s_ringLine.text = "RING " + RingOf(Player.m_localPlayer);
                }
                else s_ringLine.text = "";
            }
        }

        // Distance ring from the world centre: 0 inside 2000 m, then one more per 1000 m.
        static int RingOf(Player p)
        {
            if (p == null) return 0;
            float dist = new Vector2(p.transform.position.x, p.transform.position.z).magnitude;
            // A distance of 3500 m gives 1 + floor(1.5) = 2; 2999 m gives 1; 1999 m gives 0. Only
            // x and z count, so height is ignored.
            return dist < 2000f ? 0 : 1 + Mathf.FloorToInt((dist - 2000f) / 1000f);
        }

        // Build menu open/close: restyle the menu once, move the build HUD out of the way while
        // the menu is open, and fade the centre messages.
        static void TickBuildMenu(Hud hud)
        {
            bool open = Hud.IsPieceSelectionVisible();
            // The build menu is restyled once, on its first opening, and never again, even if it
            // is rebuilt.
            if (open && !s_buildStyled)
            {
                s_buildStyled = true;
                if (hud.m_buildUi != null)
                    Windows.Restyle(hud.m_buildUi.transform, "BuildMenu.open", true, true);
            }
            // Everything below runs only on an open/close change, so the build HUD's position and
            // the message alpha are not rewritten every frame.
            if (open == s_buildOpen) return;
            s_buildOpen = open;
            bool inBuildHud = hud.m_buildHud != null
                && hud.m_buildUi != null && hud.m_buildUi.transform.IsChildOf(hud.m_buildHud.transform);
            if (hud.m_buildHud != null)
            {
                // Only when the build menu is not itself inside the build HUD: park the build
                // HUD at the configured height while the menu is open, restore its home on close.
                RectTransform bh = hud.m_buildHud.GetComponent<RectTransform>();
                if (bh != null && !inBuildHud)
                {
                    if (open)
                    {
                        // The home position is captured on the first open only, so later opens
                        // don't record the parked position as home.
                        if (!s_buildHudHomeSet) { s_buildHudHome = bh.anchoredPosition; s_buildHudHomeSet = true; }
                        Plugin.Anchor(bh, new Vector2(.5f, 0), new Vector2(.5f, 0),
                            new Vector2(0, Plugin.BuildPanelOpenY.Value));
                    }
                    else if (s_buildHudHomeSet)
                        Plugin.Anchor(bh, new Vector2(.5f, 0), new Vector2(.5f, 0), s_buildHudHome);
                    // Last sibling draws the build HUD above the other HUD pieces.
                    bh.SetAsLastSibling();
                }
            }
            // The centre message text shares the lane with the build menu: hidden while the menu
            // is open, shown again when it closes.
            MessageHud mh = MessageHud.instance;
            if (mh != null && mh.m_messageText != null)
            {
                if (s_msgGroup == null)
                {
                    RectTransform mrt = mh.m_messageText.rectTransform;
                    // The CanvasGroup goes on the message text's own parent when that parent is
                    // not the MessageHud itself, so the whole message block fades together.
                    Transform anchor = mrt.parent != null && mrt.parent != mh.transform ? mrt.parent : mrt;
                    // An existing CanvasGroup is reused, and one is added only when none is
                    // present.
                    s_msgGroup = anchor.GetComponent<CanvasGroup>() ?? anchor.gameObject.AddComponent<CanvasGroup>();
                }
                s_msgGroup.alpha = open ? 0f : 1f;
            }
        }

        // One broken widget must not take the whole HUD down: the per-frame pass runs inside a
        // guard that logs once.
        internal static void Tick(Hud hud)
        {
            try { TickInner(hud); }
            catch (Exception e)
            {
                // Only the first exception is logged. Later ones are swallowed silently, so a
                // repeating fault doesn't flood the log every frame.
                if (s_tickWarned) return;
                s_tickWarned = true;
                Plugin.Log.LogWarning("LanviLin: per-frame update threw (game update?): " + e.GetType().Name + ": " + e.Message + " - logged once.");
            }
        }

        static void TickInner(Hud hud)
        {
            Player p = Player.m_localPlayer;
            // Until Build has produced the orbs and the stamina bar, or while no local player
            // exists, nothing is pushed.
            if (p == null || s_hp == null || s_hp.Root == null || s_hp.Surface == null
                || s_stam == null || s_stam.Root == null) return;
            float px = Plugin.OrbPx();
            s_hp.Set(p.GetHealth(), p.GetMaxHealth(), px);
            s_stam.Set(p.GetStamina(), p.GetMaxStamina());

            bool show = !Hud.IsUserHidden() && !Minimap.IsOpen();
            bool eitr = p.GetMaxEitr() > 0 && show;
            // The active state is written only on a change. Eitr shows only when the player has
            // maximum eitr above 0 and the HUD is visible.
            if (s_eitr.Root.gameObject.activeSelf != eitr) s_eitr.Root.gameObject.SetActive(eitr);
            if (eitr) s_eitr.Set(p.GetEitr(), p.GetMaxEitr(), px);

            if (s_mapPanel != null) { TickMap(); Compass.Tick(); }
            // Align waits until the hotbar has spawned at least one slot, because it measures from
            // child 0.
            if (!s_aligned && s_hb != null && s_hb.transform.childCount > 0) Align();
            TickBuildMenu(hud);
            // Once the map panel exists, the food row goes under it, following the map offset.
            if (s_aligned && s_foodRow != null && !s_foodPlaced && s_mapPanel != null)
            {
                s_foodPlaced = true;
                // The food row sits under the map panel: 40 from the top, plus the map height, the
                // 74-unit band and a 12-unit gap, shifted by the same offset as the map holder.
                s_foodRow.anchoredPosition = new Vector2(-48 + Plugin.MapOffsetX.Value,
                    -(40 + s_mapH + 74 + 12) + Plugin.MapOffsetY.Value);
            }
            // The strip's active state is the reference. Every dependent piece is switched with it
            // only when it differs from the wanted state.
            if (s_strip.gameObject.activeSelf != show)
            {
                s_strip.gameObject.SetActive(show);
                s_hp.Root.gameObject.SetActive(show); s_stam.Root.gameObject.SetActive(show);
                if (s_mapPanel != null) s_mapPanel.gameObject.SetActive(show);
                Compass.SetShown(show);
                if (s_foodRow != null) s_foodRow.gameObject.SetActive(show);
            }
        }
    }
}
