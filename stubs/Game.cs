// Stand-in for the game's world and its screens (global namespace, as the game has it): signs,
// players, wards, the word filter, chat bubbles, the HUD, the text prompt, the input keys and the
// menus that hold a player's attention. Each does the plain thing the game does; what a host would
// get from the screen or the keyboard is a field that the host sets.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public interface Interactable
{
    bool Interact(Player user, bool hold, bool alt);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>A sign: its text is stored in its ZDO and shown on its label.</summary>
public sealed class Sign : MonoBehaviour, Interactable, TextReceiver
{
    public TextMeshProUGUI m_textWidget;
    public string m_defaultText = "Sign";
    public int m_characterLimit = 50;
    public ZNetView m_nview;
    /// <summary>Whether this player may see the text that others wrote on the sign.</summary>
    public bool m_isViewable;
    /// <summary>The text that the label was last chosen from.</summary>
    public string m_currentText;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview.IsValid()) return;
        UpdateText();
    }

    /// <summary>The game looks at the stored text again every frame.</summary>
    private void Update() { UpdateText(); }

    public string GetHoverText()
    {
        if (!m_isViewable) return "";
        return Localization.instance.Localize("\"" + m_currentText + "\"\n[<color=yellow><b>$KEY_Use</b></color>] Write");
    }

    public bool Interact(Player user, bool hold, bool alt)
    {
        if (hold || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        TextInput.instance.RequestText(this, "Sign text", m_characterLimit);
        return true;
    }

    public string GetText() { return m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText); }

    public void SetText(string text)
    {
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_text, text);
        UpdateText();
    }

    public void UpdateText()
    {
        if (!m_nview.IsValid()) return;
        SetLabel(GetText(), CensorShittyWords.m_filterSigns);
    }

    /// <summary>
    /// The label, once the game knows this player may see the text: word-filtered when the game
    /// filters signs. Not inlined: the plug-in patches it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetLabel(string text, bool filter)
    {
        m_isViewable = true;
        m_currentText = text;
        string shown = text;
        if (filter) CensorShittyWords.Filter(text, out shown);
        if (m_textWidget != null) m_textWidget.text = shown;
    }
}

/// <summary>A player: the local one takes input; any one is found by the peer that owns its ZDO.</summary>
public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public ZNetView m_nview;
    public long m_playerID;
    public string m_name = "";
    public float m_health = 100f;
    public bool m_targeted;
    public bool m_sensed;
    /// <summary>What the crosshair rests on.</summary>
    public GameObject m_hovering;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Use on what the crosshair rests on; with AltPlace held, the alternative use.</summary>
    private void Update()
    {
        if (this != m_localPlayer || !TakeInput()) return;
        if (m_hovering != null && ZInput.GetButtonDown("Use"))
        {
            Interactable target = m_hovering.GetComponentInParent<Interactable>();
            if (target != null) target.Interact(this, false, ZInput.GetButton("AltPlace"));
        }
    }

    public void SetLocalPlayer() { m_localPlayer = this; }
    public static List<Player> GetAllPlayers() { return s_players; }
    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_name; }
    public bool IsDead() { return m_health <= 0f; }
    public bool IsTargeted() { return m_targeted; }
    public bool IsSensed() { return m_sensed; }
    public Vector3 GetEyePoint() { return transform.position + Vector3.up * 1.6f; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool addToLog = true)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>
    /// Whether the game acts on the keys: not while a prompt, the chat, the console or a menu has
    /// them. Not inlined: the plug-in patches it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return !(TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible()
            || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible());
    }
}

public sealed class Piece : MonoBehaviour
{
    public long m_creator;
    public long GetCreator() { return m_creator; }
}

/// <summary>A ward: inside its radius, only its creator and the players it permits may change things.</summary>
public sealed class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public bool m_enabled = true;
    public Piece m_piece;
    public readonly List<long> m_permitted = new List<long>();

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() { m_allAreas.Remove(this); }

    public bool IsEnabled() { return m_enabled; }
    public bool IsPermitted(long playerID) { return m_permitted.Contains(playerID); }

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 d = point - transform.position;
        return d.x * d.x + d.z * d.z < (m_radius + radius) * (m_radius + radius);
    }

    /// <summary>Whether the local player may change something at the point.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        bool inside = false;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            inside = true;
            if ((area.m_piece != null && area.m_piece.GetCreator() == me) || area.IsPermitted(me)) return true;
        }
        return !inside;
    }
}

/// <summary>The game's word filter: the blocked words are starred out, whatever their case.</summary>
public static class CensorShittyWords
{
    /// <summary>Whether the game runs sign text through the filter.</summary>
    public static bool m_filterSigns = true;
    public static readonly List<string> m_blocked = new List<string>();

    public static bool Filter(string input, out string output)
    {
        output = input ?? "";
        foreach (string word in m_blocked)
        {
            output = Regex.Replace(output, Regex.Escape(word), m => new string('*', m.Length), RegexOptions.IgnoreCase);
        }
        return output != input;
    }
}

/// <summary>Puts the bound key's name in place of each $KEY_ token.</summary>
public sealed class Localization
{
    public static readonly Localization instance = new Localization();

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$KEY_(\w+)", m =>
        {
            KeyCode key;
            return ZInput.m_buttons.TryGetValue(m.Groups[1].Value, out key) ? key.ToString() : m.Groups[1].Value;
        });
    }
}

/// <summary>The keys: which went down this frame and which are held, both set by the host.</summary>
public static class ZInput
{
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "AltPlace", KeyCode.LeftShift },
    };
    public static readonly HashSet<KeyCode> m_keysDown = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> m_keysHeld = new HashSet<KeyCode>();

    public static bool GetKeyDown(KeyCode key) { return m_keysDown.Contains(key); }
    public static bool GetKey(KeyCode key) { return m_keysHeld.Contains(key) || m_keysDown.Contains(key); }

    public static bool GetButtonDown(string name)
    {
        KeyCode key;
        return m_buttons.TryGetValue(name, out key) && GetKeyDown(key);
    }

    public static bool GetButton(string name)
    {
        KeyCode key;
        return m_buttons.TryGetValue(name, out key) && GetKey(key);
    }
}

/// <summary>The chat, and the text bubbles that things in the world say.</summary>
public sealed class Chat : MonoBehaviour
{
    public sealed class NpcText
    {
        public GameObject m_go;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_timeout;
        public string m_topic;
        public string m_text;
        public TextMeshProUGUI m_textField;
    }

    public static Chat instance;
    /// <summary>Whether the player is typing in the chat.</summary>
    public bool m_focused;
    private readonly List<NpcText> _npcTexts = new List<NpcText>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() { return m_focused; }

    /// <summary>One bubble per talker: a new one replaces the old.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        ClearNpcText(talker);
        var field = new GameObject("NpcText", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        field.transform.SetParent(transform, false);
        field.text = text;
        _npcTexts.Add(new NpcText
        {
            m_go = talker, m_offset = offset, m_cullDistance = cullDistance, m_timeout = Time.unscaledTime + ttl,
            m_topic = topic, m_text = text, m_textField = field,
        });
    }

    public NpcText FindNpcText(GameObject talker) { return _npcTexts.Find(t => t.m_go == talker); }

    public void ClearNpcText(GameObject talker)
    {
        NpcText old = FindNpcText(talker);
        if (old == null) return;
        _npcTexts.Remove(old);
        Destroy(old.m_textField.gameObject);
    }
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Every message shown, oldest first.</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text) { m_shown.Add(text); }
}

/// <summary>The sign text prompt: shows a receiver's text, and hands it back on Enter.</summary>
public sealed class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TextMeshProUGUI m_topic;
    public TMP_InputField m_inputField;
    private TextReceiver _receiver;

    private void Awake()
    {
        instance = this;
        m_panel.SetActive(false);
        m_inputField.onSubmit.AddListener(OnEnter);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_panel.activeSelf; }

    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        _receiver = receiver;
        m_topic.text = topic;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = receiver.GetText();
        m_panel.SetActive(true);
        m_inputField.ActivateInputField();
    }

    private void OnEnter(string text)
    {
        if (_receiver == null) return;
        m_panel.SetActive(false);
        TextReceiver receiver = _receiver;
        _receiver = null;
        receiver.SetText(text);
    }
}

/// <summary>The HUD: the piece selection of the build menu, and the item select sound.</summary>
public sealed class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_pieceSelectionVisible;
    public EffectList m_selectItemEffect = new EffectList();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsPieceSelectionVisible() { return instance != null && instance.m_pieceSelectionVisible; }
}

/// <summary>Effects (sounds among them) made at a place.</summary>
public sealed class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public bool HasEffects() { return m_effectPrefabs.Length > 0; }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, Vector3 offset = default)
    {
        var made = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < made.Length; i++)
        {
            made[i] = Object.Instantiate(m_effectPrefabs[i], basePos + offset, baseRot);
            if (baseParent != null) made[i].transform.SetParent(baseParent, true);
        }
        return made;
    }
}

/// <summary>A sound that plays where it is made.</summary>
public sealed class ZSFX : MonoBehaviour { }

public sealed class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    /// <summary>Runs while a fight is on.</summary>
    public float m_combatTimer;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public sealed class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() { return m_visible; }
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public static class Minimap
{
    public static bool m_open;
    public static bool IsOpen() { return m_open; }
}

public static class StoreGui
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}
