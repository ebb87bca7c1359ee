// Stand-in for the game's menus and HUD: the inventory window with its grid, cells and tooltips, the
// minimap with its pins and modes, the centre messages, the main menu (FejdStartup), the game camera, and
// the windows that block hotkeys (Console, TextInput, Menu, Chat). Plain state that the game code sets.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
}

public partial class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public UITooltip m_tooltip;
}

public partial class InventoryGrid : MonoBehaviour
{
    /// <summary>The stock tooltip of an item: its name, quality and data.</summary>
    void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        // This builds plain text from the name, the quality and every custom data pair. The game's
        // tooltip text comes from the item's own tooltip description and does not list custom
        // data.
        var sb = new System.Text.StringBuilder(item.m_shared.m_name).Append(" (quality ").Append(item.m_quality).Append(')');
        foreach (var kv in item.m_customData) sb.Append('\n').Append(kv.Key).Append(": ").Append(kv.Value);
        tooltip.Set(item.m_shared.m_name, sb.ToString());
    }
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public Image m_recipeIcon;
    public RectTransform m_crafting;
    public KeyValuePair<Recipe, ItemDrop.ItemData> m_selectedRecipe;
    public bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    /// <summary>
    /// The container argument is ignored, and this only sets the flag. The game's Show also opens
    /// that container's grid beside the player's.
    /// </summary>
    public void Show(Container container = null) => m_visible = true;
    public void Hide() => m_visible = false;

    void Update() { if (m_visible && Player.m_localPlayer != null) UpdateRecipe(Player.m_localPlayer, Time.deltaTime); }

    /// <summary>Refreshes the selected recipe's panel.</summary>
    void UpdateRecipe(Player player, float dt)
    {
        if (m_recipeIcon != null) m_recipeIcon.enabled = true;
    }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_pieceSelectionVisible;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
}

public partial class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    void Awake() => instance = this;
    public bool HasFocus() => m_focus;
}

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    /// <summary>Every message shown, newest last.</summary>
    public readonly List<string> m_shown = new List<string>();
    void Awake() => instance = this;
    /// <summary>
    /// Nothing is drawn on screen; the type and text are only appended to m_shown. The game's HUD
    /// displays the message and fades it out.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => m_shown.Add(type + ": " + text);
}

public struct PlatformUserID { }

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public RectTransform m_pinRootSmall;
    readonly List<PinData> m_pins = new List<PinData>();

    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
        public RectTransform m_uiElement;
    }

    void Awake()
    {
        instance = this;
        m_pinRootSmall = (RectTransform)GameObject.CreateUI("pin_root", transform).transform;
    }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => UpdatePins();

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    public void SetMapMode(MapMode mode) => m_mode = mode;
    public List<PinData> GetPins() => m_pins;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, PlatformUserID author)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
    }

    /// <summary>Every pin gets its marker on the map.</summary>
    void UpdatePins()
    {
        foreach (PinData pin in m_pins)
            if (pin.m_uiElement == null)
                pin.m_uiElement = (RectTransform)GameObject.CreateUI("pin " + pin.m_name, m_pinRootSmall).transform;
    }
}

public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_menuList;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Opens the main menu.</summary>
    void Start()
    {
        if (m_menuList != null) m_menuList.SetActive(true);
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}
