// Stand-in for the game's own classes that LanviLin reads and patches (global namespace, as the
// game has them): only the fields and methods the plug-in uses and what the game needs to drive
// them. A method that Harmony patches and that game code calls directly is NoInlining, so Mono
// cannot inline past the patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public float m_health, m_maxHealth, m_stamina, m_maxStamina, m_eitr, m_maxEitr;
    public Piece m_selectedPiece;   // the piece on the hammer while building, else null

    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
}

public class CraftingStation : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    public class Requirement { }

    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public TMP_Text m_healthText;
    public RectTransform m_healthPanel, m_healthBarRoot, m_eitrBarRoot, m_staminaBar2Root, m_gpRoot, m_statusEffectListRoot;
    public Image[] m_foodIcons;
    public GameObject m_buildHud;
    public GameObject m_buildUi;           // the piece selection window
    public GameObject[] m_requirementItems;
    public bool m_userHidden;

    void Awake() { instance = this; }

    void Update()
    {
        Player p = Player.m_localPlayer;
        if (p != null && p.m_selectedPiece != null) SetupPieceInfo(p.m_selectedPiece);
    }

    // One requirement slot per resource and the next one for a crafting station, with no bounds check.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetupPieceInfo(Piece piece)
    {
        foreach (GameObject slot in m_requirementItems) slot.SetActive(false);
        int i = 0;
        for (; i < piece.m_resources.Length; i++) m_requirementItems[i].SetActive(true);
        if (piece.m_craftingStation != null) m_requirementItems[i].SetActive(true);
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi != null && instance.m_buildUi.activeSelf;
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public int m_elementCount = 8;

    void Update() { UpdateIcons(Player.m_localPlayer); }

    // Makes the bar's slots once, each a copy of the prefab, m_elementSpace apart.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateIcons(Player player)
    {
        if (player == null || transform.childCount > 0) return;
        for (int i = 0; i < m_elementCount; i++)
        {
            GameObject e = Object.Instantiate(m_elementPrefab, transform, false);
            e.GetComponent<RectTransform>().anchoredPosition = new Vector2(i * m_elementSpace, 0f);
            e.SetActive(true);
        }
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public int m_width = 8, m_height = 4;

    // Builds the grid once, row by row, the same way the hotbar makes its slots.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player)
    {
        if (transform.childCount > 0) return;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
            {
                GameObject e = Object.Instantiate(m_elementPrefab, transform, false);
                e.GetComponent<RectTransform>().anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                e.SetActive(true);
            }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_inventoryRoot;
    public InventoryGrid m_playerGrid;

    void Awake() { instance = this; }

    // Opens the inventory and refreshes the player's grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        m_inventoryRoot.SetActive(true);
        m_playerGrid.UpdateGui(Player.m_localPlayer);
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    void Awake() { instance = this; }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public TMP_Text m_messageText;
    public Image m_messageIcon;
    void Awake() { instance = this; }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    void Awake() { instance = this; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() { instance = this; }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public int m_day = 1;
    public bool m_night;

    void Awake() { instance = this; }
    public int GetDay() => m_day;
    public static bool IsNight() => instance != null && instance.m_night;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Shout, Boss, Player, Ping }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
    }

    public static Minimap instance;
    public GameObject m_smallRoot, m_largeRoot;
    public RawImage m_mapImageSmall;
    public TMP_Text m_biomeNameSmall;
    List<PinData> m_pins = new List<PinData>();

    void Awake() { instance = this; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, long ownerID, Sprite icon)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_ownerID = ownerID, m_icon = icon };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }

    // The large map is open while its root is shown.
    public static bool IsOpen() => instance != null && instance.m_largeRoot != null && instance.m_largeRoot.activeSelf;
}
