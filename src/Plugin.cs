/*
 * A BepInEx plugin that reskins the game's HUD. Awake binds every setting, including the sections
 * owned by the other UI classes. Only when the skin is enabled and at least one sprite has loaded
 * does it apply each patch class through Harmony. LateUpdate forwards each frame to Skin.LateTick
 * while enabled. The rest is a shared toolkit: the sprite table S, the colour palette, the
 * bottom-strip scale, and helpers that create RectTransforms, Images and TextMeshPro labels, which
 * classes such as Compass build their UI with.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    /// <summary>
    /// Guid is also the Harmony instance ID used in Awake.
    /// </summary>
    [BepInPlugin(Guid, "LanviLin", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.draravo.hud";
        public const string Version = "0.3.4";

        /// <summary>
        /// Maps a sprite name to its Sprite and is filled by LoadSprites. A name missing here
        /// leaves Img's image without a sprite.
        /// </summary>
        internal static Dictionary<string, Sprite> S = new Dictionary<string, Sprite>();
        internal static ManualLogSource Log;
        /// <summary>
        /// Bound in Awake. Other classes read them through these static fields, so they stay null
        /// until Awake has run.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, NumbersInOrb, MoveKeyHints, MapPanel;
        internal static ConfigEntry<int> DragThreshold;
        internal static ConfigEntry<float> QuickGap, QuickY, OrbSize, StripBottom, HotbarSlot, KeyHintsX, KeyHintsY,
            StatusScale, FoodSpacing, MessageX, MessageY, BottomScale, MapOffsetY, MapOffsetX, BuildPanelOpenY;

        // The bottom strip (hotbar, orbs, stamina, food, quick slots, forsaken power), scaled as one unit.
        internal static float Sc => Mathf.Clamp(BottomScale.Value, 0.5f, 1.5f);
        /// <summary>
        /// The orb diameter after scaling. The defaults give 60 × 0.8 = 48. Sc clamps BottomScale
        /// to 0.5–1.5, so a setting of 2 acts as 1.5.
        /// </summary>
        internal static float OrbPx() => OrbSize.Value * Sc;

        /// <summary>
        /// The shared palette. Compass, for example, uses Gold for north, Mute for ticks, Yellow
        /// for pings, HpTop for deaths and Acc as the fallback player colour.
        /// </summary>
        internal static readonly Color
            Acc = new Color(0.690f, 0.770f, 0.840f),   // light blue
            Acc2 = new Color(0.360f, 0.420f, 0.490f),   // darker blue
            Paper = new Color(0.890f, 0.910f, 0.930f),
            Mute = new Color(0.600f, 0.660f, 0.710f),
            Gold = new Color(0.800f, 0.670f, 0.390f),
            Yellow = new Color(1.000f, 0.850f, 0.270f),
            YellowDark = new Color(0.850f, 0.660f, 0.160f),
            HpTop = new Color(0.85f, 0.24f, 0.27f),
            HpBot = new Color(0.48f, 0.06f, 0.09f),
            EitrTop = new Color(0.35f, 0.71f, 0.90f),
            EitrBot = new Color(0.08f, 0.29f, 0.53f);

        void Awake()
        {
            // Assigned first, so every Bind call and the sprite loader below can already log.
            Log = Logger;
            Enabled = Config.Bind("Skin", "Enabled", true,
                "LanviLin skin on. Off = vanilla HUD untouched (needs a relaunch to go back).");
            OrbSize = Config.Bind("Skin", "OrbSize", 60f,
                "Health / eitr orb diameter (canvas units; 1080p pixels at UI scale 1).");
            StripBottom = Config.Bind("Skin", "StripBottom", 40f,
                "Gap between the screen bottom and the hotbar.");
            HotbarSlot = Config.Bind("Skin", "HotbarSlot", 0f,
                "Hotbar slot spacing override (0 = the game's).");
            NumbersInOrb = Config.Bind("Skin", "NumbersInOrb", true,
                "Show the health / eitr number inside the orb.");
            MoveKeyHints = Config.Bind("Skin", "MoveKeyHints", true,
                "Move the key hints to one line above the right end of the strip.");
            KeyHintsX = Config.Bind("Skin", "KeyHintsX", -30f,
                "Key hints offset from the right edge.");
            KeyHintsY = Config.Bind("Skin", "KeyHintsY", 124f,
                "Key hints height above the screen bottom.");
            StatusScale = Config.Bind("Skin", "StatusScale", 0.5f,
                "Size of the status effect icons next to the minimap (1 = vanilla).");
            FoodSpacing = Config.Bind("Skin", "FoodSpacing", 48f,
                "Distance between the food slots in the strip.");
            MessageX = Config.Bind("Skin", "MessageX", 40f,
                "Pickup / info messages: distance from the left edge.");
            MessageY = Config.Bind("Skin", "MessageY", 60f,
                "Pickup / info messages: height above the screen centre (negative = below).");
            QuickGap = Config.Bind("Skin", "QuickGap", 28f,
                "Extra gap between the quick slots (Alt+Z/X/C) and the health orb.");
            QuickY = Config.Bind("Skin", "QuickY", 0f,
                "Nudge the quick slots (Alt+Z/X/C) up (+) or down (-) in pixels; 0 lines them up with the hotbar.");
            BottomScale = Config.Bind("Skin", "BottomScale", 0.8f,
                "Scale of the bottom strip: hotbar, orbs, stamina bar, food, quick slots, forsaken power (1 = vanilla size).");
            MapOffsetY = Config.Bind("Skin", "MapOffsetY", 20f,
                "Raise (+) or lower (-) the minimap and its panel, in pixels.");
            BuildPanelOpenY = Config.Bind("Skin", "BuildPanelOpenY", 70f,
                "While the hammer window is open, the piece panel (icon, name, material costs) drops to this height above the bottom edge so it sits under the window instead of over its last row.");
            MapOffsetX = Config.Bind("Skin", "MapOffsetX", 20f,
                "Slide the minimap and its panel toward the right screen edge (+) or away from it (-), in pixels.");
            MapPanel = Config.Bind("Skin", "MapPanel", true,
                "Glass panel behind the minimap with the status effects stacked under it.");
            DragThreshold = Config.Bind("Skin", "DragThreshold", 0,
                "Mouse movement in pixels before a click turns into a drag (0 = 2.5% of the screen height, at least 8).");
            // These run before the Enabled check, so their sections still appear in the config
            // file when the skin is off.
            Windows.Bind(Config);
            Slots.Bind(Config);
            Compass.Bind(Config);
            BuildSlots.Bind(Config);

            // With the skin off, no sprites are loaded and no patches are applied. LateUpdate
            // skips Skin.LateTick as well.
            if (!Enabled.Value)
            {
                Log.LogInfo("LanviLin off (Skin.Enabled = false).");
                return;
            }

            LoadSprites();
            // Patching needs at least one sprite. LateUpdate checks only Enabled, so Skin.LateTick
            // still runs each frame in this case.
            if (S.Count == 0)
            {
                Log.LogWarning("LanviLin: no sprites found; skin disabled for this session (vanilla HUD).");
                return;
            }
            var harmony = new Harmony(Guid);
            // Each patch class goes through SafePatch.Apply on the same Harmony instance, with its
            // messages routed to the log as warnings.
            SafePatch.Apply(harmony, typeof(Patches), msg => Logger.LogWarning(msg), null);
            SafePatch.Apply(harmony, typeof(WindowPatches), msg => Logger.LogWarning(msg), null);
            SafePatch.Apply(harmony, typeof(SlotPatches), msg => Logger.LogWarning(msg), null);
            SafePatch.Apply(harmony, typeof(BuildSlotPatches), msg => Logger.LogWarning(msg), null);
            Log.LogInfo("LanviLin " + Version + " loaded (" + S.Count + " sprites).");
        }

        // Runs every frame from Unity's LateUpdate; see Skin.LateTick.
        void LateUpdate()
        {
            if (Enabled.Value)
            {
                Skin.LateTick();
            }
        }

        void LoadSprites()
        {
            // The assets subfolder is searched before the plugin's own folder, and the first file
            // found wins.
            var dir = Path.GetDirectoryName(Info.Location);
            string[] dirs = { Path.Combine(dir, "assets"), dir };
            // name, 9-slice border px, pixels-per-unit factor
            var list = new (string name, Vector4 border, float ppp)[]
            {
                ("panel",      new Vector4(24, 24, 24, 24), 2),
                ("panel_gold", new Vector4(24, 24, 24, 24), 2),
                ("window",     new Vector4(24, 24, 24, 24), 2),
                ("chip",       new Vector4(12, 12, 12, 12), 2),
                ("slot",       new Vector4(10, 10, 10, 10), 2),
                ("bar_frame",  new Vector4(8, 8, 8, 8), 2),
                ("bar_fill",   new Vector4(2, 2, 2, 2), 2),
                ("cap",        Vector4.zero, 2),
                // Orb layers and the liquid surface.
                ("orb_back", Vector4.zero, 2),
                ("orb_liquid", Vector4.zero, 2),
                ("orb_glass", Vector4.zero, 2),
                ("surface", Vector4.zero, 2),
            };
            // Each entry is resolved on its own, so one missing file only drops that sprite from
            // S.
            foreach (var it in list)
            {
                string file = null;
                foreach (var d in dirs)
                {
                    string f = Path.Combine(d, it.name + ".png");
                    if (File.Exists(f))
                    {
                        file = f;
                        break;
                    }
                }
                if (file == null)
                {
                    Log.LogWarning("missing sprite " + it.name + ".png (looked in " + string.Join(", ", dirs) + ")");
                    continue;
                }
                // The 2 × 2 size is a placeholder. LoadImage replaces it with the PNG's own size,
                // and the texture has no mipmaps.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                ImageConversion.LoadImage(tex, File.ReadAllBytes(file));
                // The pixels-per-unit value is 100 × 2 = 200. On a canvas with the usual reference
                // of 100 pixels per unit, an Image draws this sprite, including its 9-slice
                // borders, at half its pixel size: a 24 px border becomes 12 units.
                S[it.name] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 100f * it.ppp, 0, SpriteMeshType.FullRect, it.border);
            }
        }

        /// <summary>
        /// The child takes the parent's layer, so cameras that cull by layer draw it with its
        /// parent. SetParent with false keeps the local values. anchorMin equals anchorMax, so
        /// sizeDelta is the full, fixed size.
        /// </summary>
        internal static RectTransform Rt(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// If the sprite name isn't in S, the Image keeps no sprite and draws a plain rectangle in
        /// colour c. raycastTarget is off so that it never catches clicks.
        /// </summary>
        internal static Image Img(RectTransform rt, string sprite, Color c, Image.Type type = Image.Type.Sliced)
        {
            var img = rt.gameObject.AddComponent<Image>();
            if (S.TryGetValue(sprite, out var sp))
            {
                img.sprite = sp;
            }
            img.type = type;
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Moves an existing RectTransform to a single-point anchor without touching its size.
        /// </summary>
        internal static void Anchor(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 pos)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
        }

        /// <summary>
        /// Hides by setting the alpha of a CanvasGroup rather than deactivating the object, so its
        /// components keep running. An existing CanvasGroup on the object is reused.
        /// </summary>
        internal static void Hide(Component c)
        {
            if (c == null) return;
            var cg = c.gameObject.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = 0f;
            cg.blocksRaycasts = false;
            cg.interactable = false;
        }

        /// <summary>
        /// Copies font and material from template when one is given, otherwise keeping
        /// TextMeshPro's default. Word wrapping is off and overflow is allowed, so text can run
        /// past the box instead of breaking. The thin dark outline keeps it readable over any
        /// background.
        /// </summary>
        internal static TMP_Text Label(string name, Transform parent, TMP_Text template, float size, Color c,
            TextAlignmentOptions align, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 box)
        {
            var t = Rt(name, parent, anchor, pivot, pos, box).gameObject.AddComponent<TextMeshProUGUI>();
            if (template != null)
            {
                t.font = template.font;
                t.fontSharedMaterial = template.fontSharedMaterial;
            }
            t.fontSize = size;
            t.color = c;
            t.alignment = align;
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.outlineWidth = 0.25f;
            t.outlineColor = new Color32(0, 0, 0, 220);
            return t;
        }
    }
}
