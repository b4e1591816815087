/*
 * Draws a heading strip that slides compass cards, minor ticks and pin markers under a fixed
 * centre mark as the camera turns. Bind must run first: it creates the config entries and per-type
 * toggles that Build and Tick read. Build makes the strip once, and Reset forgets it. Tick then
 * runs each frame: it finds the heading, works out pixels per degree, moves the cards and ticks,
 * and hands the rest to Markers. Markers reads the minimap's pin list by reflection and keeps one
 * marker per pin object. It also retires markers whose pin has left the list. Glyph toggles and
 * player colours come by reflection from another plugin, and either may be absent.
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
    // Horizontal compass strip, top centre. The strip is a fixed window onto
    // the heading: the camera heading moves the cards, the window never moves.
    // Markers are the player's own map pins (icon, colour and distance), other
    // players, shouts, pings and death pins; the glyph pins are keyed by sprite
    // in DraravoPins, so they are reached there by reflection rather than
    // through a dependency.
    internal static class Compass
    {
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

        // Per-type visibility: one Bind per game pin type and one per glyph
        // sprite, kept by type number and by sprite instance id.
        private static readonly Dictionary<int, ConfigEntry<bool>> s_typeShow =
            new Dictionary<int, ConfigEntry<bool>>();
        private static readonly Dictionary<int, ConfigEntry<bool>> s_glyphShow =
            new Dictionary<int, ConfigEntry<bool>>();
        internal static ConfigEntry<bool> GreyFar;
        internal static ConfigEntry<float> FarRange;
        internal static ConfigEntry<bool> OwnCanvas;
        /// <summary>
        /// Kept so BindGlyphs, which runs later from Look, can bind its glyph toggles into the same
        /// config file.
        /// </summary>
        private static ConfigFile s_cfg;
        private const string ShowSection = "Compass.Show";
        // Far pins fade from a light grey at PinRange to a dark grey at
        // FarRange, in steps.
        private static readonly Color[] s_grey = new Color[9];
        // player-colour cache per name, cleared every 5 s instead of asked per pin per frame
        private static readonly Dictionary<string, Color> s_pc = new Dictionary<string, Color>(StringComparer.Ordinal);
        /// <summary>
        /// Time at which the player-colour cache is next cleared; zero means the first lookup
        /// clears the empty cache and starts the 5 s clock.
        /// </summary>
        private static float s_pcNext;
        /// <summary>
        /// -1 never equals a real 0–359 reading, so the first Tick after Build or Reset always
        /// writes the degree text.
        /// </summary>
        private static int s_lastDeg = -1;

        /// <summary>
        /// Creates every config entry and fills the grey table; it must run before Build and Tick,
        /// which read these entries with no null checks.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Compass", "Enabled", true, "Compass strip at the top centre of the screen.");
            Width = cfg.Bind("Compass", "Width", 560f, "Strip width.");
            TopOffset = cfg.Bind("Compass", "TopOffset", 12f, "Gap between the top of the screen and the strip.");
            Height = cfg.Bind("Compass", "Height", 30f, "Strip height (needs ~30 for the distance labels under markers).");
            Spread = cfg.Bind("Compass", "Spread", 180f, "Degrees of heading shown across the strip (180 = ±90°).");
            TickEvery = cfg.Bind("Compass", "TickEvery", 15f, "Minor tick spacing in degrees (0 = none).");
            ShowDegrees = cfg.Bind("Compass", "Degrees", false, "Show the heading in degrees under the centre mark.");
            ShowPins = cfg.Bind("Compass", "Pins", true, "Show your own map pins on the strip.");
            ShowPlayers = cfg.Bind("Compass", "Players", true, "Show other players on the strip, in their map colours.");
            PinRange = cfg.Bind("Compass", "PinRange", 650f, "Your pins closer than this (m) show in full colour. Further ones are greyed out (see GreyFar / FarRange), or not shown when GreyFar is off. Players always show.");
            GreyFar = cfg.Bind("Compass", "GreyFar", true,
                "Show your pins beyond PinRange as grey marks that fade with " +
                "distance, out to FarRange. Off = pins beyond PinRange are not " +
                "shown (the behaviour before 0.3.10).");
            FarRange = cfg.Bind("Compass", "FarRange", 1500f,
                "Grey marks stop showing beyond this distance (m). Only used with GreyFar.");
            NearLabel = cfg.Bind("Compass", "NearLabel", 80f, "Markers closer than this (m) show their distance.");
            MarkerSize = cfg.Bind("Compass", "MarkerSize", 14f, "Marker icon size.");
            OwnCanvas = cfg.Bind("Compass", "OwnCanvas", true,
                "Draw the compass on its own canvas so turning the camera only " +
                "redraws the compass strip, not the whole HUD. Turn off if the " +
                "compass ever draws behind or in front of the wrong thing " +
                "(needs a relog).");

            // Per-type visibility for the game's own pin icons; the glyph pins
            // get theirs in BindGlyphs below.
            s_cfg = cfg;
            // Cleared so a second Bind replaces the type toggles rather than keeping entries from
            // an earlier config file.
            s_typeShow.Clear();
            BindType(cfg, Minimap.PinType.Icon0, "Campfire pins");
            BindType(cfg, Minimap.PinType.Icon1, "House pins");
            BindType(cfg, Minimap.PinType.Icon2, "Hammer pins");
            BindType(cfg, Minimap.PinType.Icon3, "Dot pins");
            BindType(cfg, Minimap.PinType.Icon4, "Portal pins");
            BindType(cfg, Minimap.PinType.Boss, "Boss pins");
            // Greys for the distance fade, light (close) to dark (far).
            for (int i = 0; i < s_grey.Length; i++)
            {
                // t runs 0, 0.125 … 1 over the nine slots; at i = 4, t = 0.5 gives roughly (0.52,
                // 0.555, 0.59) with alpha 0.575, so far pins also get fainter, not just darker.
                float t = i / (float)(s_grey.Length - 1);
                s_grey[i] = new Color(
                    Mathf.Lerp(0.62f, 0.42f, t),
                    Mathf.Lerp(0.66f, 0.45f, t),
                    Mathf.Lerp(0.70f, 0.48f, t),
                    Mathf.Lerp(0.85f, 0.30f, t));
            }
        }

        private static void BindType(ConfigFile cfg, Minimap.PinType type, string label)
        {
            // Keyed by the enum's int value, which is how Markers looks the toggle up from
            // pin.m_type.
            s_typeShow[(int)type] = cfg.Bind(ShowSection, label, true,
                "Show your " + label.ToLowerInvariant() + " (the game's own icon, no Draravo glyph) on the compass.");
        }

        // One toggle per glyph sprite in DraravoPins.Plugin's S dictionary,
        // named by its LabelOf tag. Called from Look when the compass first runs.
        private static void BindGlyphs()
        {
            try
            {
                // Everything here goes by reflection on a type name. If that type, its S field or
                // LabelOf is missing, the method returns or logs a warning, and own pins fall back
                // to their type toggles.
                Type pl = AccessTools.TypeByName("DraravoPins.Plugin");
                if (pl == null || s_cfg == null) return;
                Dictionary<string, Sprite> dict =
                    AccessTools.Field(pl, "S")?.GetValue(null) as Dictionary<string, Sprite>;
                MethodInfo label = AccessTools.Method(pl, "LabelOf");
                if (dict == null) return;

                List<string> keys = new List<string>(dict.Keys);
                // Sorting the keys fixes the order in which entries are bound, so the glyph
                // toggles are created in the same order on every run.
                keys.Sort(StringComparer.OrdinalIgnoreCase);

                foreach (string key in keys)
                {
                    Sprite s = dict[key];
                    // The "glow" entry and null sprites get no toggle.
                    if (s == null || string.Equals(key, "glow", StringComparison.OrdinalIgnoreCase)) continue;
                    string tag = key;
                    if (label != null)
                    {
                        // A failing or null LabelOf call leaves the raw dictionary key as the tag.
                        try { tag = label.Invoke(null, new object[] { key }) as string ?? key; }
                        catch { }
                    }
                    // Keep the config key down to what the config file
                    // accepts: no '=', quotes, brackets or control characters.
                    const string bad = "=\"'[]\\\n\t";
                    for (int i = 0; i < bad.Length; i++)
                        tag = tag.Replace(bad[i].ToString(), "");

                    // Keyed by the sprite's instance id, because Markers only has pin.m_icon to
                    // match against, not the dictionary key.
                    s_glyphShow[s.GetInstanceID()] = s_cfg.Bind(ShowSection, "Glyph " + tag, true,
                        "Show your '" + tag + "' glyph pins on the compass.");
                }
                Plugin.Log.LogInfo("LanviLin compass: " + s_glyphShow.Count + " glyph toggles in [Compass.Show].");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("LanviLin compass glyph toggles: " + e.Message);
            }
        }

        /// <summary>
        /// Drops references to the built objects and clears the card, tick and marker tables; Build
        /// only appends to these lists, so a rebuild needs Reset first or the old entries stay in
        /// them.
        /// </summary>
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
            s_live.Clear();
            s_lastDeg = -1;
        }

        private static RectTransform s_strip;
        private static RectTransform s_inner;
        private static TMP_Text s_degrees;
        private static TMP_Text s_tpl;
        /// <summary>
        /// Width and height as they were at Build; Tick uses s_w for its pixel scale, so a later
        /// Width change has no effect until the strip is rebuilt.
        /// </summary>
        private static float s_w;
        private static float s_h;
        private static readonly List<RectTransform> s_cards = new List<RectTransform>();
        private static readonly List<float> s_cardAngle = new List<float>();
        private static readonly List<RectTransform> s_ticks = new List<RectTransform>();
        private static readonly List<float> s_tickAngle = new List<float>();

        /// <summary>
        /// With Enabled off or no root, s_strip stays null and Tick and SetShown do nothing.
        /// </summary>
        internal static void Build(Transform root, TMP_Text tpl)
        {
            if (!Enabled.Value || root == null) return;
            try
            {
                s_tpl = tpl;
                float w = Width.Value;
                float h = Height.Value;
                s_w = w;
                s_h = h;
                // Hug the top of the screen, centred.
                s_strip = Plugin.Rt("VH_Compass", root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -TopOffset.Value), new Vector2(w, h));
                // Own canvas: the strip and only its children,
                // so the per-frame tick marks them dirty and nothing else.
                if (OwnCanvas.Value) s_strip.gameObject.AddComponent<Canvas>();

                Plugin.Img(s_strip, "panel", Color.white, Image.Type.Sliced);

                // Window: the inner area the cards slide along.
                s_inner = Plugin.Rt("clip", s_strip, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(w - 8f, h - 4f));
                // Cards and markers are placed a few degrees past the window edge, so this mask is
                // what clips them at the strip's sides.
                s_inner.gameObject.AddComponent<RectMask2D>();

                // Fixed gold centre mark at the top of the strip: where the camera points.
                RectTransform cap = Plugin.Rt("centre", s_strip, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -1f), new Vector2(2f, 6f));
                // The sprite is cleared so the centre mark draws as a plain gold bar rather than
                // the panel sprite.
                Plugin.Img(cap, "cap", Plugin.Gold, Image.Type.Simple).sprite = null;

                // Cardinal and inter-cardinal cards.
                string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
                for (int i = 0; i < 8; i++)
                {
                    // Even indices (N, E, S, W) are the cardinals and get larger, brighter text;
                    // each card's angle is i × 45, so NE = 45, SW = 225.
                    bool cardinal = (i % 2) == 0;
                    TMP_Text t = Plugin.Label("c" + names[i], s_inner, tpl,
                        cardinal ? 11f : 8f, cardinal ? Plugin.Paper : Plugin.Mute,
                        TextAlignmentOptions.Center, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        Vector2.zero, new Vector2(28f, h));
                    t.text = names[i];
                    t.characterSpacing = 2f;
                    if (i == 0) t.color = Plugin.Gold; // North is gold: the odd one out.
                    s_cards.Add(t.rectTransform);
                    s_cardAngle.Add(i * 45f);
                }

                // Minor ticks every TickEvery degrees (15 by default), skipping
                // the 45° multiples where the cardinal labels already are.
                // Below 5 degrees there are too many to draw; none at all then.
                float step = TickEvery.Value;
                if (step >= 5f)
                {
                    // With the default step of 15, a takes 0, 15 … 345. The 45° multiples are
                    // skipped, which leaves 16 ticks.
                    for (float a = 0f; a < 360f; a += step)
                    {
                        // The 0.01 tolerance lets a float step such as 22.5 still hit 45 and 90.
                        if (Mathf.Abs(Mathf.Repeat(a, 45f)) < 0.01f) continue;
                        RectTransform t = Plugin.Rt("t", s_inner, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                            new Vector2(0f, 2f), new Vector2(1f, 4f));
                        Image mk = t.gameObject.AddComponent<Image>();
                        mk.color = new Color(0.6f, 0.66f, 0.71f, 0.5f);
                        mk.raycastTarget = false;
                        s_ticks.Add(t);
                        s_tickAngle.Add(a);
                    }
                }

                if (ShowDegrees.Value)
                    s_degrees = Plugin.Label("deg", s_strip, tpl, 9f, Plugin.Mute, TextAlignmentOptions.Center,
                        new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(0f, -1f), new Vector2(40f, 12f));

                Plugin.Log.LogInfo("LanviLin compass built (" + w + "x" + h + ").");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("LanviLin compass: " + e);
                // A failed build leaves s_strip null, which turns Tick and SetShown into no-ops
                // instead of logging a warning every frame.
                s_strip = null;
            }
        }

        // Heading in degrees off the game camera: 0 = north, 90 = east.
        private static float Heading()
        {
            GameCamera cam = GameCamera.instance;
            // With no camera it falls back to the player's facing, and with neither it returns 0
            // (north).
            if (cam != null) return cam.transform.eulerAngles.y;
            Player p = Player.m_localPlayer;
            return p != null ? p.transform.eulerAngles.y : 0f;
        }

        /// <summary>
        /// Signed angle from b to a in [-180, 180): for a = 10 and b = 350, 10 − 350 + 180 = −160,
        /// which Repeat turns into 200, and 200 − 180 = 20. So the card is 20° to the right.
        /// </summary>
        private static float Delta(float a, float b) { return Mathf.Repeat(a - b + 180f, 360f) - 180f; }

        /// <summary>
        /// Only touches the object when the state changes, so calling it every frame costs nothing.
        /// </summary>
        internal static void SetShown(bool shown)
        {
            if (s_strip != null && s_strip.gameObject.activeSelf != shown)
                s_strip.gameObject.SetActive(shown);
        }

        internal static void Tick()
        {
            // Skipped while hidden, so neither layout nor marker work runs when the strip is off.
            if (s_strip == null || s_inner == null || !s_strip.gameObject.activeSelf) return;
            try
            {
                float heading = Heading();
                // Spread is held to at least 30°; the default 180 gives half = 90.
                float half = Mathf.Max(30f, Spread.Value) / 2f;
                // With the default width 560, ppd = (560 − 8) / 180 ≈ 3.07. This matches the inner
                // window, which is 8 px narrower than the strip, so ±half lands on the window
                // edges.
                float ppd = (s_w - 8f) / (half * 2f); // pixels per degree across the window

                for (int i = 0; i < s_cards.Count; i++) Place(s_cards[i], Delta(s_cardAngle[i], heading), half, ppd, 0f);
                for (int i = 0; i < s_ticks.Count; i++) Place(s_ticks[i], Delta(s_tickAngle[i], heading), half, ppd, 0f);

                if (s_degrees != null)
                {
                    // Repeat keeps negative or over-360 angles in range, and the % 360 folds a
                    // rounded 360 back to 0. For example, 359.7 rounds to 360 and shows as 0.
                    int deg = Mathf.RoundToInt(Mathf.Repeat(heading, 360f)) % 360;
                    // The text is only rewritten when the whole degree changes, not every frame.
                    if (deg != s_lastDeg)
                    {
                        s_lastDeg = deg;
                        s_degrees.text = deg + "°";
                    }
                }
                Markers(heading, half, ppd);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("LanviLin compass tick: " + e.Message);
            }
        }

        private static void Place(RectTransform rt, float delta, float half, float ppd, float y)
        {
            // The 4° margin keeps an item active just past the edge so it slides out under the
            // mask instead of popping off.
            bool on = Mathf.Abs(delta) <= half + 4f;
            if (rt.gameObject.activeSelf != on) rt.gameObject.SetActive(on);
            if (on) rt.anchoredPosition = new Vector2(delta * ppd, y);
        }

        // Markers are this compass's own: one small object per pin it has
        // decided to show, made the first time the pin comes into view and
        // kept for as long as the map still holds the pin.
        private static FieldInfo s_pinsField, s_playerPinsField;
        private static MethodInfo s_playerColor;   // DraravoPins.Players.Of(name)
        /// <summary>
        /// Time of the next forced sweep of stale markers; see the end of Markers.
        /// </summary>
        private static float s_nextSweep;
        private static bool s_looked;

        // One drawn pin: its root under the window, its icon and its distance label.
        private class Marker
        {
            public RectTransform Root;
            public Image Icon;
            public TMP_Text Dist;
            /// <summary>
            /// Per-pin display state. Seen drives retirement, and LastDist avoids rewriting the
            /// label text.
            /// </summary>
            public float Seen;         // refreshed each tick the pin is in view
            /// <summary>
            /// int.MinValue never matches a rounded distance, so the first time the label shows it
            /// is always written.
            /// </summary>
            public int LastDist = int.MinValue;
        }
        /// <summary>
        /// Keyed by the pin object itself, so a marker lives exactly as long as that object stays
        /// in the map's list.
        /// </summary>
        private static readonly Dictionary<object, Marker> s_markers = new Dictionary<object, Marker>();
        private static readonly List<object> s_dead = new List<object>();
        private static readonly HashSet<object> s_live = new HashSet<object>();

        /// <summary>
        /// One-time reflection setup, done on the first Markers call. s_looked is not touched by
        /// Reset, so it runs only once.
        /// </summary>
        private static void Look()
        {
            if (s_looked) return;
            s_looked = true;
            s_pinsField = AccessTools.Field(typeof(Minimap), "m_pins");
            s_playerPinsField = AccessTools.Field(typeof(Minimap), "m_playerPins");
            Type pl = AccessTools.TypeByName("DraravoPins.Players");
            if (pl != null) s_playerColor = AccessTools.Method(pl, "Of");
            BindGlyphs();
            Plugin.Log.LogInfo("LanviLin compass: pins field " + (s_pinsField != null)
                + ", player colours " + (s_playerColor != null));
        }

        /// <summary>
        /// Without the Of method every player gets Plugin.Acc.
        /// </summary>
        private static Color PlayerColor(string name)
        {
            if (s_playerColor == null) return Plugin.Acc;
            // A null name is cached under the empty string, but the call below still passes the
            // original name.
            string key = name ?? "";
            // The whole cache is cleared every 5 s, so colour changes show up within that time
            // without calling the method per pin per frame.
            if (Time.time >= s_pcNext) { s_pc.Clear(); s_pcNext = Time.time + 5f; }
            Color c;
            if (s_pc.TryGetValue(key, out c)) return c;
            // A failing call caches Plugin.Acc for that name until the next clear, so it is not
            // retried every frame.
            try { c = (Color)s_playerColor.Invoke(null, new object[] { name }); }
            catch { c = Plugin.Acc; }
            s_pc[key] = c;
            return c;
        }

        /// <summary>
        /// A single pass over the map's pins creates and places markers for those in range and in
        /// view. The sweep after it hides markers for pins that have gone out of view and destroys
        /// markers for pins that have left the list.
        /// </summary>
        private static void Markers(float heading, float half, float ppd)
        {
            Look();
            Minimap mm = Minimap.instance;
            Player local = Player.m_localPlayer;
            if (mm == null || local == null || s_pinsField == null) return;

            float now = Time.time;
            Vector3 me3 = local.transform.position;
            float size = MarkerSize.Value;
            float near = PinRange.Value, label = NearLabel.Value;
            // The grey fade needs FarRange at least 1 m past PinRange. This also keeps the
            // division in the grey index off zero; without it, own pins stop at PinRange.
            float farRange = FarRange.Value; bool grey = GreyFar.Value && farRange > near + 1f;
            float showRange = grey ? farRange : near;

            // ---- create new ones and refresh everything seen this tick ----
            List<Minimap.PinData> pins = s_pinsField.GetValue(mm) as List<Minimap.PinData>;
            if (pins != null)
                for (int i = 0; i < pins.Count; i++)
                {
                    Minimap.PinData pin = pins[i];
                    if (pin == null) continue;
                    bool isPlayer = pin.m_type == Minimap.PinType.Player;
                    bool named = pin.m_type == Minimap.PinType.Ping || pin.m_type == Minimap.PinType.Shout;
                    bool death = pin.m_type == Minimap.PinType.Death;
                    // "Own" means a saved pin with owner 0 that is none of the other kinds; any
                    // pin that is not player, shout/ping, death or own is skipped below.
                    bool own = pin.m_ownerID == 0L && pin.m_save && !isPlayer && !named && !death;
                    if (isPlayer && !ShowPlayers.Value) continue;
                    if (own && !ShowPins.Value) continue;
                    if (!isPlayer && !named && !death && !own) continue;

                    // Own pins can be switched off per glyph sprite; a pin with
                    // no glyph toggle falls back to the toggle of its type.
                    if (own)
                    {
                        ConfigEntry<bool> tog = null;
                        Sprite ms = pin.m_icon;
                        // The sprite's glyph toggle wins, and a pin without one falls back to its
                        // type toggle. A pin with neither toggle is shown.
                        if (s_glyphShow.Count > 0 && ms != null && s_glyphShow.TryGetValue(ms.GetInstanceID(), out tog)) { /* glyph own toggle */ }
                        else s_typeShow.TryGetValue((int)pin.m_type, out tog);
                        if (tog != null && !tog.Value) continue;
                    }

                    Vector3 to = pin.m_pos - me3;
                    Vector2 flat = new Vector2(to.x, to.z);
                    float dist = flat.magnitude;
                    // The range limit applies only to own pins; players, shouts, pings and death
                    // pins are drawn at any distance.
                    if (own && dist > showRange) continue;   // out of range, stop paying for it
                    // Within 2 m the bearing from Atan2 is meaningless, so no marker is placed or
                    // refreshed. Its Seen goes stale, and the sweep hides it while the pin
                    // remains.
                    if (dist >= 2f)
                    {
                        // Atan2(x, z) gives the bearing with 0 along +z and 90 along +x, the same
                        // convention as Heading, so Delta gives the offset from the centre mark.
                        float delta = Delta(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, heading);
                        // Pins off the strip are skipped before any marker is made, so a marker
                        // object only exists for a pin that has been in view.
                        if (Mathf.Abs(delta) > half + 2f) continue;

                        Marker m;
                        // Size and template are taken when the marker is made, so a MarkerSize
                        // change only affects markers made after it.
                        if (!s_markers.TryGetValue(pin, out m))
                        {
                            m = new Marker();
                            m.Root = Plugin.Rt("m", s_inner, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                Vector2.zero, new Vector2(size, size));
                            m.Icon = Plugin.Img(m.Root, "cap", Color.white, Image.Type.Simple);
                            m.Icon.preserveAspect = true;
                            m.Dist = Plugin.Label("d", m.Root, s_tpl, 7f, Plugin.Mute, TextAlignmentOptions.Center,
                                new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(0f, 1f), new Vector2(60f, 9f));
                            s_markers[pin] = m;
                        }
                        m.Seen = now;

                        if (pin.m_icon != null && m.Icon.sprite != pin.m_icon)
                            m.Icon.sprite = pin.m_icon;
                        // Players use their map colour, shouts and pings yellow, deaths HpTop, and
                        // own pins Paper. With PinRange 650 and FarRange 1500, an own pin at 1000
                        // m maps to (350 / 850) × 8 ≈ 3.3, which rounds to grey slot 3.
                        Color col = isPlayer ? PlayerColor(pin.m_name)
                                  : named ? Plugin.Yellow
                                  : death ? Plugin.HpTop : Plugin.Paper;
                        // Own pins past PinRange grey out in steps with distance,
                        // so a far pin reads as distant.
                        if (own && grey && dist > near)
                            col = s_grey[Mathf.Clamp(Mathf.RoundToInt((dist - near) / (farRange - near) * (s_grey.Length - 1)), 0, s_grey.Length - 1)];
                        m.Icon.color = col;
                        // Players always show a distance; other markers only within NearLabel,
                        // default 80 m.
                        bool labeled = dist <= label || isPlayer;
                        m.Dist.enabled = labeled;
                        if (labeled)
                        {
                            int d = Mathf.RoundToInt(dist);
                            // The label is only rewritten when the whole-metre value changes.
                            if (d != m.LastDist) { m.LastDist = d; m.Dist.text = d + "m"; }
                            m.Dist.color = col;
                        }
                        // Players sit 2 px higher than other markers on the strip.
                        Place(m.Root, delta, half, ppd, isPlayer ? 7f : 5f);
                    }
                    // else: on top of us, nothing useful to draw
                }

            // ---- retire what the map no longer answers to ----
            // Cheap check first: only sweep when a marker not seen lately is
            // still showing (or has lost its root), or when the 2 s clock
            // comes round.
            s_dead.Clear();
            // Finds any marker unseen for over 0.5 s that is still active or has lost its root.
            // Such a marker needs handling now, so the sweep runs this tick.
            bool maybeGone = false;
            foreach (KeyValuePair<object, Marker> kv in s_markers)
                if (now - kv.Value.Seen > 0.5f && (kv.Value.Root == null || kv.Value.Root.gameObject.activeSelf))
                { maybeGone = true; break; }
            // Otherwise the full sweep waits for the 2 s clock.
            if (!maybeGone && now < s_nextSweep) return;
            s_nextSweep = now + 2f;
            s_live.Clear();
            // A set of the pin objects still in the map's list, so each marker's check below is a
            // hash lookup rather than a list search.
            if (pins != null) for (int i = 0; i < pins.Count; i++) if (pins[i] != null) s_live.Add(pins[i]);
            foreach (KeyValuePair<object, Marker> kv in s_markers)
            {
                // Markers placed or refreshed within the last 0.5 s are left alone.
                if (now - kv.Value.Seen <= 0.5f) continue;    // seen lately
                // A stale marker whose pin is still in the list is only hidden. It reappears
                // through Place once the pin comes back into view.
                if (s_live.Contains(kv.Key))
                {
                    // Out of view but the map still holds it: hide, do not destroy.
                    if (kv.Value.Root != null && kv.Value.Root.gameObject.activeSelf)
                        kv.Value.Root.gameObject.SetActive(false);
                    continue;
                }
                // Dead keys are collected first because the dictionary cannot be changed while it
                // is being enumerated.
                s_dead.Add(kv.Key);
            }
            // Destroys each retired marker's object and drops its entry; a root already gone is
            // just removed from the table.
            for (int i = 0; i < s_dead.Count; i++)
            {
                Marker dead = s_markers[s_dead[i]];
                if (dead.Root != null) UnityEngine.Object.Destroy(dead.Root.gameObject);
                s_markers.Remove(s_dead[i]);
            }
        }
    }
}
