/*
 * Draws a compass strip under a HUD root and moves its contents every frame. Bind registers the
 * settings. Build creates the strip, a clipped inner layer, eight cardinal labels and optional
 * minor ticks, and stores each element in a list beside a parallel list of its bearing. Tick reads
 * the current heading and turns each bearing difference into a horizontal offset through Place.
 * Markers then reads the minimap's private pin list by reflection and keeps one UI mark per
 * qualifying pin, destroying marks not refreshed for half a second. Reset drops every held HUD
 * reference so that Build can run again on a new HUD.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    // The compass strip across the top of the screen: cardinals and minor ticks that
    // slide as the camera turns, an optional heading readout, and marks for other
    // players, pings and shouts, deaths and your own saved map pins.
    internal static class Compass
    {
        /// <summary>
        /// Assigned in Bind, which has to run before Build, Tick or Markers read them; until then
        /// they are null.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ShowPins;
        internal static ConfigEntry<bool> ShowPlayers;
        internal static ConfigEntry<bool> ShowDegrees;
        internal static ConfigEntry<float> Height;
        internal static ConfigEntry<float> Width;
        internal static ConfigEntry<float> TopOffset;
        internal static ConfigEntry<float> PinRange;
        internal static ConfigEntry<float> NearLabel;
        internal static ConfigEntry<float> TickEvery;
        internal static ConfigEntry<float> MarkerSize;
        internal static ConfigEntry<float> Spread;

        /// <summary>
        /// s_strip is the outer panel and s_inner its clipped child that holds cards, ticks and
        /// marks. s_w and s_h are Width and Height as captured by Build, so Tick keeps using them
        /// until the next Build.
        /// </summary>
        static RectTransform s_strip;
        static RectTransform s_inner;
        static TMP_Text s_degrees;
        static float s_w;
        static float s_h;

        // The eight cardinals, 45° apart.
        static readonly List<RectTransform> s_cards = new List<RectTransform>();
        /// <summary>
        /// Parallel to s_cards: index i holds the bearing of s_cards[i], which is i × 45.
        /// </summary>
        static readonly List<float> s_cardAngle = new List<float>();
        // Minor ticks every TickEvery degrees, skipping where a cardinal stands.
        static readonly List<RectTransform> s_ticks = new List<RectTransform>();
        /// <summary>
        /// Parallel to s_ticks, holding the bearing of each tick.
        /// </summary>
        static readonly List<float> s_tickAngle = new List<float>();

        // Marks on the strip, keyed by the pin the game keeps.
        static readonly Dictionary<object, Marker> s_markers = new Dictionary<object, Marker>();
        /// <summary>
        /// Reused every frame to collect stale keys, because s_markers can't be changed while it is
        /// being enumerated.
        /// </summary>
        static readonly List<object> s_dead = new List<object>();
        /// <summary>
        /// One mark per pin. Seen is the Time.time of the last Markers call in which the pin
        /// qualified, and the sweep at the end of Markers reads it.
        /// </summary>
        sealed class Marker
        {
            public RectTransform Root;
            public Image Icon;
            public TMP_Text Dist;
            public float Seen;
        }

        /// <summary>
        /// The label template, kept so that marks created later in Markers get the same font as the
        /// cards.
        /// </summary>
        static TMP_Text s_tpl;

        /// <summary>
        /// Values are only read elsewhere. Tick treats any Spread below 30 as 30. Build creates no
        /// ticks for any TickEvery below 5, not only for 0.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Compass", "Enabled", true,
                "Compass strip at the top centre of the screen.");
            Width = cfg.Bind("Compass", "Width", 560f, "Strip width.");
            TopOffset = cfg.Bind("Compass", "TopOffset", 12f,
                "Gap between the top of the screen and the strip.");
            Height = cfg.Bind("Compass", "Height", 30f,
                "Strip height (needs ~30 for the distance labels under markers).");
            Spread = cfg.Bind("Compass", "Spread", 180f,
                "Degrees of heading shown across the strip (180 = ±90°).");
            TickEvery = cfg.Bind("Compass", "TickEvery", 15f,
                "Minor tick spacing in degrees (0 = none).");
            ShowDegrees = cfg.Bind("Compass", "Degrees", false,
                "Show the heading in degrees under the centre mark.");
            ShowPins = cfg.Bind("Compass", "Pins", true,
                "Show your own map pins on the strip.");
            ShowPlayers = cfg.Bind("Compass", "Players", true,
                "Show other players on the strip, in their map colours.");
            PinRange = cfg.Bind("Compass", "PinRange", 650f,
                "Pins further than this (m) are not shown; players always are.");
            NearLabel = cfg.Bind("Compass", "NearLabel", 80f,
                "Markers closer than this (m) show their distance.");
            MarkerSize = cfg.Bind("Compass", "MarkerSize", 14f, "Marker icon size.");
        }

        // A respawn destroys the HUD; break our references into it before the rebuild.
        internal static void Reset()
        {
            s_inner = null;
            s_strip = null;
            s_degrees = null;
            s_cards.Clear();
            s_cardAngle.Clear();
            s_ticks.Clear();
            s_tickAngle.Clear();
            s_markers.Clear();
        }

        internal static void Build(Transform root, TMP_Text tpl)
        {
            // When disabled or given no root, nothing is built. After a Reset, s_strip stays null
            // and Tick returns at once.
            if (!Enabled.Value || root == null)
            {
                return;
            }

            try
            {
                s_tpl = tpl;
                s_w = Width.Value;
                s_h = Height.Value;
                float width = s_w;

                // Anchored and pivoted at the top centre of root, so a y of -TopOffset lowers the
                // strip by that gap.
                s_strip = Plugin.Rt("VH_Compass", root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -TopOffset.Value), new Vector2(width, s_h));
                Plugin.Img(s_strip, "panel", Color.white, Image.Type.Sliced);

                // The strip clips to its middle; cards live in the middle layer.
                s_inner = Plugin.Rt("clip", s_strip, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(width - 8f, s_h - 4f));
                // RectMask2D clips children to the inner rect. That rect is 4 units narrower on
                // each side and 2 shorter at top and bottom, so cards and marks sliding past the
                // edge are cut off there.
                s_inner.gameObject.AddComponent<RectMask2D>();

                // The centre mark: a gold notch at the top edge.
                Plugin.Img(Plugin.Rt("centre", s_strip, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -1f), new Vector2(2f, 6f)), "cap", Plugin.Gold, Image.Type.Simple).sprite = null;

                // The cardinals, 45° apart; north carries the gold mark.
                string[] card = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
                // Even indices (N, E, S, W) get size 11 and Paper, odd ones size 8 and Mute. Index
                // 0 is then recoloured Gold.
                for (int i = 0; i < 8; i++)
                {
                    bool me = i % 2 == 0;
                    TMP_Text t = Plugin.Label("c" + card[i], s_inner, tpl, me ? 11f : 8f,
                        me ? Plugin.Paper : Plugin.Mute, TextAlignmentOptions.Center,
                        new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                        new Vector2(28f, s_h));
                    t.text = card[i];
                    t.characterSpacing = 2f;
                    if (i == 0)
                    {
                        t.color = Plugin.Gold;
                    }

                    s_cards.Add(t.rectTransform);
                    // Bearing 0 is north and 90 is east. This follows the same yaw convention as
                    // Heading and the Atan2(x, z) in Markers, so a pin lying along +x shows under
                    // E.
                    s_cardAngle.Add(i * 45f);
                }

                // Minor ticks around the full circle, every TickEvery degrees, skipping
                // where a cardinal stands.
                float te = TickEvery.Value;
                // With TickEvery 15, the loop visits 24 bearings, skips the 8 that are multiples
                // of 45 and keeps 16 ticks.
                if (te >= 5f)
                {
                    for (float a = 0f; a < 360f; a += te)
                    {
                        if (Mathf.Abs(Mathf.Repeat(a, 45f)) < 0.01f)
                        {
                            continue; // the cardinal stands there
                        }

                        // Anchored at the bottom centre of the inner layer, 1 × 4 units and 2
                        // units up. Place later overwrites the whole anchored position.
                        RectTransform tick = Plugin.Rt("t", s_inner, new Vector2(0.5f, 0f),
                            new Vector2(0.5f, 0f), new Vector2(0f, 2f), new Vector2(1f, 4f));
                        Image img = tick.gameObject.AddComponent<Image>();
                        img.color = new Color(Plugin.Mute.r, Plugin.Mute.g, Plugin.Mute.b, 0.5f);
                        img.raycastTarget = false;
                        s_ticks.Add(tick);
                        s_tickAngle.Add(a);
                    }
                }

                if (ShowDegrees.Value)
                {
                    // The anchor is at the strip's bottom centre and the pivot at the label's top,
                    // so the readout hangs just below the strip.
                    s_degrees = Plugin.Label("deg", s_strip, tpl, 9f, Plugin.Mute,
                        TextAlignmentOptions.Center, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f),
                        new Vector2(0f, -1f), new Vector2(40f, 12f));
                }
                Plugin.Log.LogInfo("LanviLin compass built (" + width.ToString() + "x" +
                    s_h.ToString() + ").");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("LanviLin compass: " + e);
                // Clearing s_strip makes Tick and SetShown skip from now on. This lasts until the
                // next Build succeeds.
                s_strip = null;
            }
        }

        /// <summary>
        /// Prefers the camera's yaw, then the local player's yaw, and falls back to 0 when neither
        /// exists.
        /// </summary>
        static float Heading()
        {
            GameCamera cam = GameCamera.instance;
            if (cam != null)
            {
                return cam.transform.eulerAngles.y;
            }

            Player p = Player.m_localPlayer;
            return p != null ? p.transform.eulerAngles.y : 0f;
        }

        // Signed shortest difference between two bearings, -180..180.
        static float Delta(float a, float b)
        {
            // Example: a = 10 and b = 350 give 10 − 350 + 180 = −160. Repeat turns that into 200,
            // and subtracting 180 leaves 20. The result lies in −180 up to but not including 180.
            return Mathf.Repeat(a - b + 180f, 360f) - 180f;
        }

        /// <summary>
        /// Only toggles when the state differs. Tick skips an inactive strip, so a hidden compass
        /// also stops updating its marks.
        /// </summary>
        internal static void SetShown(bool shown)
        {
            if (s_strip != null && s_strip.gameObject.activeSelf != shown)
            {
                s_strip.gameObject.SetActive(shown);
            }
        }

        // ---- per-frame ------------------------------------------------------

        internal static void Tick()
        {
            // Covers both never having been built and having been hidden through SetShown.
            if (s_strip == null || s_inner == null || !s_strip.gameObject.activeSelf)
            {
                return;
            }

            try
            {
                float heading = Heading();
                // half is the number of degrees shown on each side of centre. With Spread 180 and
                // Width 560: half = 90 and ppd = 552 / 180 ≈ 3.07. A bearing 45° right of the
                // heading then sits about 138 units right of centre.
                float half = Mathf.Max(30f, Spread.Value) / 2f;
                // s_w − 8 is the inner layer's width, so a delta of ±half lands exactly on the
                // clipped edges.
                float ppd = (s_w - 8f) / (half * 2f); // pixels per degree

                for (int i = 0; i < s_cards.Count; i++)
                {
                    Place(s_cards[i], Delta(s_cardAngle[i], heading), half, ppd, 0f);
                }

                for (int i = 0; i < s_ticks.Count; i++)
                {
                    Place(s_ticks[i], Delta(s_tickAngle[i], heading), half, ppd, 0f);
                }

                if (s_degrees != null)
                {
                    s_degrees.text = Mathf.RoundToInt(Mathf.Repeat(heading, 360f)) + "°";
                }

                Markers(heading, half, ppd);
            }
            catch (Exception e)
            {
                // Logs only the message, and does so on every frame that fails. The next frame
                // tries again.
                Plugin.Log.LogWarning("LanviLin compass tick: " + e.Message);
            }
        }

        /// <summary>
        /// An element stays active while within half + 4 degrees of centre, so it slides a little
        /// past the clip edge before being switched off. y is the vertical position relative to the
        /// element's own anchor.
        /// </summary>
        static void Place(RectTransform rt, float delta, float half, float ppd, float y)
        {
            bool inside = Mathf.Abs(delta) <= half + 4f;
            if (rt.gameObject.activeSelf != inside)
            {
                rt.gameObject.SetActive(inside);
            }
            if (inside)
            {
                // Example: a delta of −30 with ppd 3.07 puts the element about 92 units left of
                // centre.
                rt.anchoredPosition = new Vector2(delta * ppd, y);
            }
        }

        // ---- player pins ----------------------------------------------------

        static FieldInfo s_pinsField;
        /// <summary>
        /// Reflection results are cached by Look. s_looked makes the lookups run once per session,
        /// even when a lookup finds nothing.
        /// </summary>
        static FieldInfo s_playerPinsField;
        static MethodInfo s_playerColor;
        static bool s_looked;

        /// <summary>
        /// A member that isn't found stays null. With no pins field, Markers returns at once on
        /// every call.
        /// </summary>
        static void Look()
        {
            if (s_looked)
            {
                return;
            }

            s_looked = true;
            s_pinsField = AccessTools.Field(typeof(Minimap), "m_pins");
            s_playerPinsField = AccessTools.Field(typeof(Minimap), "m_playerPins");

            // DraravoPins' fixed colour per player name, if that mod is installed.
            var t = AccessTools.TypeByName("DraravoPins.Players");
            // Looked up by name at runtime, so no compile-time reference is needed. PlayerColor
            // invokes Of as a static method with the player name and unboxes the result as a
            // Color.
            if (t != null)
            {
                s_playerColor = AccessTools.Method(t, "Of");
            }

            Plugin.Log.LogInfo("LanviLin compass: pins field " + (s_pinsField != null) +
                ", player colours " + (s_playerColor != null));
        }

        /// <summary>
        /// Any failure inside the invoke or the cast falls back to Acc. This includes a null
        /// result, which can't be unboxed.
        /// </summary>
        static Color PlayerColor(string name)
        {
            if (s_playerColor != null)
            {
                try
                {
                    return (Color)s_playerColor.Invoke(null, new object[] { name });
                }
                catch
                {
                    // fall through to the pin accent below
                }
            }

            return Plugin.Acc;
        }

        // Players, pings and shouts, deaths and your own saved pins (within PinRange) as
        // marks on the strip; players and marks within NearLabel show their distance.
        static void Markers(float heading, float half, float ppd)
        {
            // Cheap after the first call, because Look returns at once once s_looked is set.
            Look();
            Minimap mm = Minimap.instance;
            Player me = Player.m_localPlayer;
            if (mm == null || me == null || s_pinsField == null)
            {
                return;
            }

            float now = Time.time;
            Vector3 my = me.transform.position;
            float size = MarkerSize.Value;
            float pinRange = PinRange.Value;
            float near = NearLabel.Value;

            // If the field holds something other than this list type, as gives null. Only the
            // sweep then runs, and it removes every mark within half a second.
            var pins = s_pinsField.GetValue(mm) as List<Minimap.PinData>;
            if (pins != null)
            {
                for (int i = 0; i < pins.Count; i++)
                {
                    Minimap.PinData p = pins[i];
                    if (p == null)
                    {
                        continue;
                    }

                    bool player = p.m_type == Minimap.PinType.Player;
                    bool ping = p.m_type == Minimap.PinType.Ping || p.m_type == Minimap.PinType.Shout;
                    bool death = p.m_type == Minimap.PinType.Death;
                    // Your own pins are those with owner ID 0, marked for saving, and of none of
                    // the other three kinds. A pin that fits none of the four kinds gets no mark.
                    bool mine = p.m_ownerID == 0L && p.m_save && !player && !ping && !death;
                    // && binds tighter than ||, so this skips players when ShowPlayers is off and
                    // your own pins when ShowPins is off.
                    if (player && !ShowPlayers.Value || mine && !ShowPins.Value)
                    {
                        continue;
                    }

                    if (!(player || ping || death || mine))
                    {
                        continue;
                    }

                    Vector3 d = p.m_pos - my;
                    // The distance is measured on the ground plane only, so a height difference
                    // doesn't count.
                    float dist = new Vector2(d.x, d.z).magnitude;

                    // Your own pins beyond the range are dropped; the others always count.
                    if (mine && dist > pinRange)
                    {
                        // Pings, deaths and players ignore PinRange.
                        continue;
                    }

                    // Pins within 2 m get no mark. An existing mark for such a pin stops being
                    // refreshed and is swept.
                    if (dist < 2f)
                    {
                        continue;
                    }

                    // Atan2(x, z) gives 0 along +z and 90 along +x, matching Heading. Example: an
                    // offset of (10, 0, 10) gives 45°. With heading 90, Delta is −45, so the mark
                    // sits left of centre.
                    float delta = Delta(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, heading);
                    // Marks outside this slightly wider window are not refreshed, so they
                    // disappear through the sweep. Anything passing here is within Place's half +
                    // 4 limit and gets activated.
                    if (Mathf.Abs(delta) > half + 2f)
                    {
                        continue; // off the strip
                    }

                    Marker m;
                    // Keyed by the pin object itself, so a mark is reused for the same pin across
                    // frames and created only when the pin is first met.
                    if (!s_markers.TryGetValue(p, out m))
                    {
                        m = new Marker();
                        m.Root = Plugin.Rt("m", s_inner, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            Vector2.zero, new Vector2(size, size));
                        m.Icon = Plugin.Img(m.Root, "cap", Color.white, Image.Type.Simple);
                        m.Icon.preserveAspect = true;
                        // Anchored at the icon's bottom centre with a top pivot, so the distance
                        // text hangs under the icon. It uses the font captured in Build.
                        m.Dist = Plugin.Label("d", m.Root, s_tpl, 7f, Plugin.Mute,
                            TextAlignmentOptions.Center, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f),
                            new Vector2(0f, 1f), new Vector2(60f, 9f));
                        s_markers[p] = m;
                    }

                    m.Seen = now;
                    // The sprite is only assigned when it changes. A pin with no icon keeps
                    // whatever sprite the mark already has.
                    if (p.m_icon != null && m.Icon.sprite != p.m_icon)
                    {
                        m.Icon.sprite = p.m_icon;
                    }

                    // Players use the name-based colour, pings and shouts Yellow, deaths HpTop,
                    // and your own pins Paper. The distance text takes the same ink.
                    Color ink = player ? PlayerColor(p.m_name)
                        : ping ? Plugin.Yellow
                        : death ? Plugin.HpTop
                        : Plugin.Paper;
                    m.Icon.color = ink;

                    // Example with NearLabel 80: a death mark 120 m away shows no text, while a
                    // player 400 m away shows "400m".
                    bool labeled = dist <= near || player;
                    m.Dist.enabled = labeled;
                    if (labeled)
                    {
                        m.Dist.text = Mathf.RoundToInt(dist) + "m";
                        m.Dist.color = ink;
                    }

                    // Players sit a little higher than the other marks.
                    Place(m.Root, delta, half, ppd, player ? 7f : 5f);
                }
            }

            // Sweep marks not seen for half a second.
            s_dead.Clear();
            // Removal happens in two passes: keys are collected first and removed afterwards,
            // since removing while enumerating would throw.
            foreach (System.Collections.Generic.KeyValuePair<object, Marker> kv in s_markers)
            {
                // Marks refreshed earlier in this call have Seen equal to now, so only pins that
                // stopped qualifying, or left the list, exceed the 0.5 s limit.
                if (now - kv.Value.Seen > 0.5f)
                {
                    s_dead.Add(kv.Key);
                }
            }
            for (int i = 0; i < s_dead.Count; i++)
            {
                Marker m = s_markers[s_dead[i]];
                // Unity's null check also catches a Root that has already been destroyed along
                // with its HUD.
                if (m.Root != null)
                {
                    UnityEngine.Object.Destroy(m.Root.gameObject);
                }

                s_markers.Remove(s_dead[i]);
            }
        }
    }
}
