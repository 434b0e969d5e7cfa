// Stand-in for the game's world singletons and input layer: day length, water level, Eitr rate,
// text localisation, the message HUD, bound buttons, the player controller, the camera's mouse
// capture and the pause menu.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = -1f;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public sealed class Game : MonoBehaviour
{
    public static float m_eitrRate = 1f;
}

public sealed class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string> { ["KEY_Use"] = "E" };

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each $token with its translation; unknown tokens keep their name.</summary>
    public string Localize(string text) => text == null ? null : Regex.Replace(text, @"\$([A-Za-z0-9_]+)",
        match => m_translations.TryGetValue(match.Groups[1].Value, out var word) ? word : match.Groups[1].Value);
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Every message shown, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only the text is recorded, so type, amount, icon and insertFront are ignored and nothing is
    /// drawn, whereas the game's message HUD shows each message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool unique = false)
    {
        if (unique && m_messages.LastOrDefault() == text) return;
        m_messages.Add(text);
    }
}

public sealed class ZInput
{
    public sealed class ButtonDef
    {
        public string Name;
        public InputAction ButtonAction;
    }

    public static ZInput instance { get; } = new ZInput();
    private static readonly InputDevice mouse = new Mouse(), keyboard = new Keyboard();
    private readonly Dictionary<string, ButtonDef> buttons = new Dictionary<string, ButtonDef>();

    private ZInput()
    {
        Bind("Attack", KeyCode.Mouse0);
        Bind("Block", KeyCode.Mouse1);
        Bind("SecondaryAttack", KeyCode.Mouse2);
        Bind("Use", KeyCode.E);
        Bind("Jump", KeyCode.Space);
        Bind("Forward", KeyCode.W);
        Bind("Backward", KeyCode.S);
        Bind("Left", KeyCode.A);
        Bind("Right", KeyCode.D);
    }

    private void Bind(string name, KeyCode key) => buttons[name] = new ButtonDef
    {
        Name = name,
        ButtonAction = new InputAction(new InputControl(key >= KeyCode.Mouse0 ? mouse : keyboard, key))
    };

    public ButtonDef GetButtonDef(string name) => buttons.TryGetValue(name, out var def) ? def : null;
    private static IEnumerable<KeyCode> Keys(string name) => instance.GetButtonDef(name)?.ButtonAction.controls.Select(c => c.key) ?? Enumerable.Empty<KeyCode>();

    public static bool TryGetKeyStateLowLevel(KeyCode key, bool down) => down ? Input.GetKeyDown(key) : Input.GetKey(key);
    public static bool GetButton(string name) => Keys(name).Any(key => TryGetKeyStateLowLevel(key, false));
    public static bool GetButtonDown(string name) => Keys(name).Any(key => TryGetKeyStateLowLevel(key, true));
    public static bool GetButtonUp(string name) => Keys(name).Any(Input.GetKeyUp);
    public static bool GetMouseButton(int button) => TryGetKeyStateLowLevel(KeyCode.Mouse0 + button, false);
    public static bool GetMouseButtonDown(int button) => TryGetKeyStateLowLevel(KeyCode.Mouse0 + button, true);
    public static bool GetMouseButtonUp(int button) => Input.GetKeyUp(KeyCode.Mouse0 + button);
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

/// <summary>Turns the local player's buttons into controls each physics step, and the Use button into an interaction.</summary>
public sealed class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    public bool TakeInput(bool look) => Cursor.lockState == CursorLockMode.Locked && !(Menu.instance && Menu.instance.IsVisible());

    private void FixedUpdate()
    {
        if (!m_character || m_character != Player.m_localPlayer) return;
        if (!TakeInput(false) || !m_character.TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false);
            return;
        }
        var forward = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
        var right = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
        m_character.SetControls(new Vector3(right, 0f, forward), ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"));
    }

    private void Update()
    {
        if (!m_character || m_character != Player.m_localPlayer || !TakeInput(false) || !ZInput.GetButtonDown("Use") || !m_character.m_hovering) return;
        var interactable = m_character.m_hovering.GetComponent<Interactable>();
        interactable?.Interact(m_character, false, Input.GetKey(KeyCode.LeftShift));
    }
}

public sealed class GameCamera : MonoBehaviour
{
    private void LateUpdate() => UpdateMouseCapture();

    /// <summary>The game holds the cursor while it is played, and frees it while the pause menu shows.</summary>
    public void UpdateMouseCapture()
    {
        var free = Menu.instance && Menu.instance.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

public sealed class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() => m_visible;

    /// <summary>Escape opens and closes the pause menu.</summary>
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}
