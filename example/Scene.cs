// The game's HUD objects as the game makes them, built inactive, wired, then activated so their
// Awake and the plug-in's postfixes run. The engine scenes are not rebuilt: only what LanviLin
// reads is here.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Holds handles to the objects that Build creates, so the caller can drive them later: opening
    /// menus, changing the player's stats, and printing the canvas. Build wires everything while
    /// the game objects are inactive, and Activate then wakes them.
    /// </summary>
    public class Scene
    {
        public RectTransform Canvas;
        public Hud Hud;
        public HotkeyBar Hotbar, QuickBar;
        public Player Player;
        public Minimap Minimap;
        public RectTransform MapHolder, RequirementRow;
        public MessageHud Messages;
        public InventoryGui Inventory;
        public GameCamera Camera;
        public EnvMan Env;
        /// <summary>
        /// Pins placed around the player by Pin. They are added to the minimap's list while its
        /// object is still inactive; this works because AddPin only appends to a list.
        /// </summary>
        public Minimap.PinData NearPin, GlyphPin, FarPin, TooFarPin, OtherPlayer, Ping, Death;
        public Sprite Glyph;
        /// <summary>
        /// Every object made by Game, in the order it was made. Activate switches them on in that
        /// same order, so the camera wakes first and the Hud wakes last.
        /// </summary>
        readonly List<GameObject> m_wake = new List<GameObject>();

        /// <summary>
        /// Mid centres a rect on its anchor. Left puts anchor and pivot at the left middle, so an
        /// anchoredPosition x of i * 60 counts from the parent's left edge.
        /// </summary>
        static readonly Vector2 Mid = new Vector2(0.5f, 0.5f), Left = new Vector2(0f, 0.5f);

        // The game's own sprites carry their asset names.
        public static Sprite Art(string name, int w = 64, int h = 64)
        {
            // The texture is exactly w by h, and the sprite covers all of it with a centre pivot,
            // 100 pixels per unit and no border. The sprite therefore has the same pixel size as
            // the rect it is drawn on.
            var s = Sprite.Create(new Texture2D(w, h, TextureFormat.RGBA32, false), new Rect(0, 0, w, h), Mid, 100f, 0, SpriteMeshType.FullRect, Vector4.zero);
            s.name = name;
            return s;
        }

        /// <summary>
        /// Both anchors sit on one point, so sizeDelta is the rect's actual size. Layer 5 is
        /// Unity's built-in UI layer. SetParent with false keeps the local values set below, rather
        /// than preserving a world position.
        /// </summary>
        public static RectTransform Ui(string name, Transform parent, Vector2 size, Vector2 pos, Vector2 anchor, Vector2 pivot)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.gameObject.layer = 5;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        static RectTransform Ui(string name, Transform parent, Vector2 size) => Ui(name, parent, size, Vector2.zero, Mid, Mid);

        /// <summary>
        /// With the anchors at the parent's corners and a zero sizeDelta, the rect fills its parent
        /// exactly, whatever the parent's size.
        /// </summary>
        static RectTransform Stretch(string name, Transform parent)
        {
            var rt = Ui(name, parent, Vector2.zero);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            return rt;
        }

        static Image Pic(RectTransform rt, string sprite)
        {
            var img = rt.gameObject.AddComponent<Image>();
            // The sprite takes the rect's current size, so call Pic after the rect is sized; a 40
            // by 40 icon gets a 40 by 40 texture. A null name leaves the Image without a sprite.
            if (sprite != null) img.sprite = Art(sprite, (int)rt.sizeDelta.x, (int)rt.sizeDelta.y);
            return img;
        }

        static TMP_Text Text(string name, Transform parent, Vector2 size, string text)
        {
            var t = Ui(name, parent, size).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            return t;
        }

        // A component on an object that stays inactive until Activate.
        T Game<T>(string name, Transform parent, Vector2 size) where T : Component
        {
            // Without a parent, the object is a plain GameObject with no RectTransform; this is
            // used for the camera, the environment and the player. It is switched off before
            // AddComponent so that the component's Awake, and with it any static instance field,
            // waits until Activate.
            GameObject go = parent != null ? Ui(name, parent, size).gameObject : new GameObject(name);
            go.SetActive(false);
            m_wake.Add(go);
            return go.AddComponent<T>();
        }

        // A slot prefab as the hotbar and the inventory grid copy it: an item_background frame with an icon.
        static GameObject SlotPrefab()
        {
            // The prefab stays inactive and unparented, so it never wakes and is not printed under
            // the canvas. HotkeyBar and InventoryGrid instantiate copies of it and switch each
            // copy on.
            var p = new GameObject("ElementPrefab", typeof(RectTransform));
            p.SetActive(false);
            var rt = p.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = rt.pivot = Left;
            rt.sizeDelta = new Vector2(50f, 50f);
            Pic(rt, "item_background");
            Pic(Ui("icon", rt, new Vector2(40f, 40f)), null);
            return p;
        }

        public static Scene Build()
        {
            var s = new Scene();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var gui = new GameObject("GUI", typeof(RectTransform));
            gui.layer = 5;
            gui.AddComponent<Canvas>();
            // This canvas is the root that Program prints.
            s.Canvas = gui.GetComponent<RectTransform>();
            s.Canvas.sizeDelta = new Vector2(1920f, 1080f);
            // One prefab is shared by the hotbar, the quick bar and the inventory grid.
            GameObject prefab = SlotPrefab();

            s.Camera = s.Game<GameCamera>("GameCamera", null, Vector2.zero);
            s.Camera.transform.eulerAngles = new Vector3(0f, 30f, 0f);
            s.Env = s.Game<EnvMan>("_GameMain", null, Vector2.zero);
            s.Env.m_day = 12;
            s.Player = s.Game<Player>("Player", null, Vector2.zero);
            s.Player.transform.position = new Vector3(2600f, 30f, 1500f);
            s.Player.m_health = 70f; s.Player.m_maxHealth = 100f;
            s.Player.m_stamina = 45f; s.Player.m_maxStamina = 60f;
            s.Player.m_eitr = 20f; s.Player.m_maxEitr = 80f;
            // Set here by hand because Player has no Awake. HotkeyBar.UpdateIcons does nothing
            // while this is null.
            Player.m_localPlayer = s.Player;

            s.Game<KeyHints>("KeyHints", s.Canvas, new Vector2(300f, 40f));

            s.Messages = s.Game<MessageHud>("MessageHud", s.Canvas, new Vector2(600f, 100f));
            var stack = Ui("messages", s.Messages.transform, new Vector2(600f, 60f));
            s.Messages.m_messageText = Text("text", stack, new Vector2(500f, 40f), "");
            s.Messages.m_messageIcon = Pic(Ui("icon", stack, new Vector2(32f, 32f)), "message_icon");

            s.Minimap = s.Game<Minimap>("Minimap", s.Canvas, Vector2.zero);
            s.Minimap.GetComponent<RectTransform>().anchorMin = Vector2.zero;
            s.Minimap.GetComponent<RectTransform>().anchorMax = Vector2.one;
            s.Minimap.m_smallRoot = Stretch("small", s.Minimap.transform).gameObject;
            // Anchor and pivot are both (1,1), so the 200 by 200 holder sits with its top right
            // corner 40 pixels in from the small root's top right corner.
            s.MapHolder = Ui("MapHolder", s.Minimap.m_smallRoot.transform, new Vector2(200f, 200f), new Vector2(-40f, -40f), Vector2.one, Vector2.one);
            Pic(s.MapHolder, "minimap_bkg");
            s.Minimap.m_mapImageSmall = Stretch("map", s.MapHolder).gameObject.AddComponent<RawImage>();
            Pic(Ui("MapFrame", s.MapHolder, new Vector2(210f, 210f)), "map_frame");
            s.Minimap.m_biomeNameSmall = Text("biome", s.MapHolder, new Vector2(200f, 20f), "Meadows");
            // The large map starts off. Minimap.IsOpen reads its activeSelf, and Program toggles
            // it. Activate does not switch it on, because only the objects made by Game are listed
            // for waking.
            var large = Stretch("large", s.Minimap.transform);
            large.gameObject.SetActive(false);
            s.Minimap.m_largeRoot = large.gameObject;
            Pic(Ui("bkg", large, new Vector2(1600f, 900f)), "woodpanel_map");
            Pic(Ui("selected", large, new Vector2(60f, 60f)), "large_mask");

            s.Inventory = s.Game<InventoryGui>("InventoryGui", s.Canvas, new Vector2(1920f, 1080f));
            var inv = Ui("inventory", s.Inventory.transform, new Vector2(620f, 360f));
            // The inventory panel stays shut until InventoryGui.Show switches it on and fills the
            // grid.
            inv.gameObject.SetActive(false);
            s.Inventory.m_inventoryRoot = inv.gameObject;
            Pic(inv, "woodpanel_a");
            Pic(Ui("interior", inv, new Vector2(580f, 320f)), "panel_interior_bkg");
            s.Inventory.m_playerGrid = Ui("PlayerGrid", inv, new Vector2(560f, 280f)).gameObject.AddComponent<InventoryGrid>();
            s.Inventory.m_playerGrid.m_elementPrefab = prefab;
            // A 4 by 2 grid gives 8 copies at the default spacing of 70: x runs 0, 70, 140, 210
            // and y runs 0, -70.
            s.Inventory.m_playerGrid.m_width = 4;
            s.Inventory.m_playerGrid.m_height = 2;

            // Kept in no field; after Activate it is reached through StoreGui.instance.
            var store = s.Game<StoreGui>("Store", s.Canvas, new Vector2(500f, 600f));
            Pic(Ui("panel", store.transform, new Vector2(500f, 600f)), "woodpanel_trader");

            // Three slots 56 apart sit at x 0, 56 and 112; with 50-wide slots, the last one ends
            // at 162, inside the bar's 168.
            s.QuickBar = s.Game<HotkeyBar>("QuickSlotsBar", s.Canvas, new Vector2(168f, 56f));
            s.QuickBar.m_elementPrefab = prefab;
            s.QuickBar.m_elementSpace = 56f;
            s.QuickBar.m_elementCount = 3;

            s.Hud = s.Game<Hud>("hud", s.Canvas, Vector2.zero);
            var hud = s.Hud;
            hud.GetComponent<RectTransform>().anchorMin = Vector2.zero;
            hud.GetComponent<RectTransform>().anchorMax = Vector2.one;
            var root = Stretch("hudroot", hud.transform);
            hud.m_rootObject = root.gameObject;
            // The hotbar is a plain child of the hud, not made by Game, so it wakes together with
            // the Hud. It keeps the default count of 8, so at 56 apart it spans 0 to 442 of its
            // 560.
            s.Hotbar = Ui("HotKeyBar", root, new Vector2(560f, 70f)).gameObject.AddComponent<HotkeyBar>();
            s.Hotbar.m_elementPrefab = prefab;
            s.Hotbar.m_elementSpace = 56f;

            hud.m_healthPanel = Ui("healthpanel", root, new Vector2(200f, 80f));
            Pic(hud.m_healthPanel, "healthpanel_bkg");
            hud.m_healthText = Text("HealthText", hud.m_healthPanel, new Vector2(60f, 20f), "70");
            hud.m_foodIcons = new Image[3];
            for (int i = 0; i < 3; i++)
                hud.m_foodIcons[i] = Pic(Ui("foodicon", Ui("food" + i, hud.m_healthPanel, new Vector2(40f, 40f)), new Vector2(32f, 32f)), "food_" + i);
            hud.m_staminaBar2Root = Ui("staminapanel", root, new Vector2(300f, 12f));
            hud.m_healthBarRoot = Ui("healthbar", root, new Vector2(300f, 12f));
            hud.m_eitrBarRoot = Ui("eitrbar", root, new Vector2(300f, 12f));
            hud.m_gpRoot = Ui("GuardianPower", root, new Vector2(64f, 64f));
            hud.m_statusEffectListRoot = Ui("StatusEffects", root, new Vector2(300f, 60f));

            // The build panel: a requirement row of 6 slots, 60 apart, with no LayoutGroup, over a background.
            hud.m_buildHud = Ui("BuildHud", root, new Vector2(400f, 120f)).gameObject;
            Pic(Ui("bkg", hud.m_buildHud.transform, new Vector2(380f, 100f)), "buildhud_bkg");
            s.RequirementRow = Ui("requirements", hud.m_buildHud.transform, new Vector2(360f, 60f));
            hud.m_requirementItems = new GameObject[6];
            // The slots fall at x 0, 60, ... 300, so six 56-wide slots end at 356, inside the
            // row's 360. All start off; Hud.SetupPieceInfo switches them on by index, one per
            // resource and then the next one for a crafting station.
            for (int i = 0; i < 6; i++)
            {
                var slot = Ui("res" + i, s.RequirementRow, new Vector2(56f, 56f), new Vector2(i * 60f, 0f), Left, Left);
                Pic(slot, "item_background");
                Text("res_amount", slot, new Vector2(40f, 16f), "1");
                slot.gameObject.SetActive(false);
                hud.m_requirementItems[i] = slot.gameObject;
            }
            // The piece selection window, shut until the hammer menu opens.
            var menu = Ui("PieceSelection", root, new Vector2(600f, 400f));
            // Shut at start; Hud.IsPieceSelectionVisible reads its activeSelf.
            menu.gameObject.SetActive(false);
            hud.m_buildUi = menu.gameObject;
            Pic(menu, "woodpanel_build");
            Pic(Ui("tabs", menu, new Vector2(500f, 80f)), "panel_tabs");
            Pic(Ui("iconframe", menu, new Vector2(40f, 40f)), "panel_icon");
            Pic(Ui("selected", menu, new Vector2(60f, 60f)), "selection_mask");

            // Map pins around the player, who looks 30 degrees east of north.
            s.Glyph = Art("ore");
            // For example, bearing 25 at 300 gives x = 300 * sin 25° ≈ 126.8 and z = 300 * cos 25°
            // ≈ 271.9, which places the pin at about (2726.8, 30, 1771.9). The other pins vary in
            // type, whether they are saved and their owner, and OtherPlayer lies 20 degrees west
            // of north.
            s.NearPin = s.Pin(25f, 300f, Minimap.PinType.Icon0, "camp", true, 0, null);
            s.GlyphPin = s.Pin(40f, 60f, Minimap.PinType.Icon3, "copper", true, 0, s.Glyph);
            s.FarPin = s.Pin(10f, 1000f, Minimap.PinType.Icon1, "old house", true, 0, null);
            s.TooFarPin = s.Pin(20f, 2000f, Minimap.PinType.Icon2, "outpost", true, 0, null);
            s.OtherPlayer = s.Pin(-20f, 400f, Minimap.PinType.Player, "Ragnhild", false, 0, null);
            s.Ping = s.Pin(50f, 150f, Minimap.PinType.Ping, "ping", false, 7, null);
            s.Death = s.Pin(0f, 50f, Minimap.PinType.Death, "death", true, 0, null);
            return s;
        }

        // A pin at a bearing (degrees from north) and distance from the player.
        public Minimap.PinData Pin(float bearing, float dist, Minimap.PinType type, string name, bool save, long owner, Sprite icon)
        {
            // Dividing by Rad2Deg turns degrees into radians. The bearing turns from +z (north)
            // toward +x (east), so sin gives the x offset and cos gives the z offset. Inside this
            // class, Minimap is the field, so AddPin runs on that instance.
            float a = bearing / Mathf.Rad2Deg;
            Vector3 p = Player.transform.position + new Vector3((float)System.Math.Sin(a) * dist, 0f, (float)System.Math.Cos(a) * dist);
            return Minimap.AddPin(p, type, name, save, owner, icon);
        }

        // Switches the game's objects on in the game's order; the Hud wakes last.
        public Scene Activate()
        {
            // Switching on a listed object wakes it together with its active children. Children
            // that were switched off by hand, such as the large map, the inventory panel, the
            // build menu and the requirement slots, stay off.
            foreach (var go in m_wake) go.SetActive(true);
            return this;
        }
    }
}
