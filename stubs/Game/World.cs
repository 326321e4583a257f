// Plain stand-in of the game's classes: the game and its network time, input, remote calls,
// the day cycle, sound, translations, the player's profile and building pieces' wear and support.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_noMap;
    public static float m_saveInterval = 1800f;
    public static float m_carryWeightRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_staminaRegenRate = 1f;
    public float m_saveTimer;
    public bool m_waitingForRespawn;
    public PlayerProfile m_playerProfile = new();
    public readonly List<string> m_kills = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void Start() => ZRoutedRpc.instance ??= new ZRoutedRpc(true);

    /// <summary>The save timer runs; the warning goes out 30 s before the save.</summary>
    public void Update()
    {
        float before = m_saveTimer, warnAt = m_saveInterval - 30f;
        m_saveTimer += Time.deltaTime;
        if (before < warnAt && m_saveTimer >= warnAt)
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_worldsavewarning 30s");
        if (m_saveTimer >= m_saveInterval) UpdateWorldSave();
    }

    public void UpdateWorldSave()
    {
        m_saveTimer = 0f;
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_worldsaved");
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public bool WaitingForRespawn() => m_waitingForRespawn;
    public float GetDifficultyDamageScalePlayer(Vector3 pos) => 1f;
    public void RPC_RegisterKill(long sender, string enemyName) => m_kills.Add(enemyName);
    /// <summary>
    /// Logout does nothing here, while the game's own Logout ends the session and leaves the world.
    /// </summary>
    public void Logout() { }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public double m_netTime;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public void Update() => m_netTime += Time.deltaTime;
    public double GetTimeSeconds() => m_netTime;
    public bool IsServer() => m_isServer;
}

/// <summary>The day cycle: its length, and the day number from the network time.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public int GetDay() => ZNet.instance == null ? 0 : GetDay(ZNet.instance.GetTimeSeconds());
    /// <summary>A new day starts at dawn, 0.15 of the way through the cycle.</summary>
    public int GetDay(double time) => (int)((time - m_dayLengthSec * 0.15) / m_dayLengthSec);
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixerGroup m_guiMixer;
    private void Awake() => instance = this;
}

/// <summary>Input by the game's button names, mapped to keys of the engine's input.</summary>
public class ZInput
{
    public static ZInput instance = new();
    public static bool s_gamepadActive;
    public static bool s_touchActive;
    private static readonly HashSet<string> Reset = new();
    private static int _resetFrame = -1;

    public static readonly Dictionary<string, KeyCode> Buttons = new()
    {
        { "Map", KeyCode.M }, { "Inventory", KeyCode.Tab }, { "Use", KeyCode.E }, { "JoyButtonA", KeyCode.JoystickButton0 },
        { "JoyButtonB", KeyCode.JoystickButton1 }, { "JoyButtonX", KeyCode.JoystickButton2 }, { "JoyButtonY", KeyCode.JoystickButton3 },
        { "JoyLBumper", KeyCode.JoystickButton4 }, { "JoyRBumper", KeyCode.JoystickButton5 }, { "JoyBack", KeyCode.JoystickButton6 },
        { "JoyStart", KeyCode.JoystickButton7 }, { "JoyLStick", KeyCode.JoystickButton8 }, { "JoyRStick", KeyCode.JoystickButton9 },
    };

    public static bool IsGamepadActive() => s_gamepadActive;
    public static bool IsTouchActive() => s_touchActive;

    private static bool Pressed(string name, Func<KeyCode, bool> test)
    {
        if (_resetFrame != Time.frameCount) { Reset.Clear(); _resetFrame = Time.frameCount; }
        return !Reset.Contains(name) && Buttons.TryGetValue(name, out var key) && test(key);
    }

    public static bool GetButton(string name) => Pressed(name, Input.GetKey);
    public static bool GetButtonDown(string name) => Pressed(name, Input.GetKeyDown);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static void ResetButtonStatus(string name)
    {
        if (_resetFrame != Time.frameCount) { Reset.Clear(); _resetFrame = Time.frameCount; }
        Reset.Add(name);
    }

    /// <summary>
    /// Both sticks give a fixed 0 and the smooth flag is ignored, so no gamepad stick movement
    /// reaches the code that uses this stub, while the game reads the gamepad's axes.
    /// </summary>
    public static float GetJoyLeftStickY(bool smooth = true) => 0f;
    public static float GetJoyRightStickY(bool smooth = true) => 0f;
    public static Vector2 GetMouseDelta() => new(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

/// <summary>A package of values written and read back in order.</summary>
public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(int v) => _writer.Write(v);
    public void Write(long v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(double v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v ?? "");
    public void Write(ZDOID v) { _writer.Write(v.UserID); _writer.Write(v.ID); }
    public void Write(byte[] v) { _writer.Write(v.Length); _writer.Write(v); }
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public Vector3 ReadVector3() => new(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public int ReadInt() => _reader.ReadInt32();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public ZDOID ReadZDOID() => new(_reader.ReadInt64(), _reader.ReadUInt32());
    public byte[] GetArray() => _stream.ToArray();
    public int Size() => (int)_stream.Length;
}

/// <summary>Calls by name to every peer: here the local game is the only peer, so a call to
/// everybody runs its handler at once with a package read from the start.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<string, Action<long, ZPackage>> _handlers = new();
    private readonly bool _server;

    public ZRoutedRpc(bool server) => _server = server;

    public void Register(string name, Action<long> f) => _handlers[name] = (sender, _) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => _handlers[name] = (sender, pkg) => f(sender, (T)(object)pkg);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!_handlers.TryGetValue(methodName, out var handler)) return;
        var pkg = parameters.Length > 0 && parameters[0] is ZPackage p ? new ZPackage(p.GetArray()) : new ZPackage();
        handler(0L, pkg);
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);
}

/// <summary>Translations: $tokens looked up in the language's table; $1.. filled from the words given.</summary>
public class Localization
{
    /// <summary>Translated texts kept for the next lookup, until evicted.</summary>
    public class Cache
    {
        public readonly Dictionary<string, string> m_entries = new();
        public void EvictAll() => m_entries.Clear();
    }

    public static Localization m_instance;
    public static Localization instance => m_instance ??= CreateInstance();
    public static event Action OnLanguageChange;

    public readonly Dictionary<string, string> m_translations = new();
    public Cache m_cache = new();
    public string m_language = "English";

    private static Localization CreateInstance()
    {
        var l = new Localization();
        m_instance = l;
        l.SetupLanguage("English");
        return l;
    }

    public string GetSelectedLanguage() => m_language;

    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        m_cache.EvictAll();
        return true;
    }

    public void SetLanguage(string language)
    {
        SetupLanguage(language);
        OnLanguageChange?.Invoke();
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Each $token becomes its text; a token with none comes back as [token].</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        if (m_cache.m_entries.TryGetValue(text, out var cached)) return cached;
        return m_cache.m_entries[text] = System.Text.RegularExpressions.Regex.Replace(text, @"\$([A-Za-z0-9_]+)",
            m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : "[" + m.Groups[1].Value + "]");
    }

    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        for (int i = 0; i < words.Length; i++) s = s.Replace("$" + (i + 1), Localize(words[i]));
        return s;
    }
}

public class PlayerProfile
{
    public string m_filename = "player";
    public long m_playerID = 1L;
    public string m_playerName = "Player";

    public string GetFilename() => m_filename;
    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;

    /// <summary>Loads the character's data into the player.</summary>
    public void LoadPlayerData(Player player)
    {
        player.m_playerName = m_playerName;
        player.m_playerID = m_playerID;
    }
}

/// <summary>Per-object material values that override the materials' own, until reset.</summary>
public class MaterialMan
{
    private static MaterialMan _instance;
    public static MaterialMan instance => _instance ??= new MaterialMan();
    public readonly Dictionary<(GameObject Go, int Id), Color> m_values = new();

    public void SetValue(GameObject go, int nameID, Color value) => m_values[(go, nameID)] = value;
    public void ResetValue(GameObject go, int nameID) => m_values.Remove((go, nameID));
}

public static class PlatformPrefs
{
    public static readonly Dictionary<string, float> Floats = new();
    public static float GetFloat(string key, float defaultValue) => Floats.TryGetValue(key, out var v) ? v : defaultValue;
}

public enum GlobalKeys { NoBuildCost = 13, NoCraftCost = 14 }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = new();
    private void Awake() => instance = this;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
    }

    public List<Drop> m_drops = new();
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
    public static Camera GetMainCamera() => Camera.main;
}

/// <summary>A building piece's wear: its support comes from the ground or from the pieces below
/// it, losing some with each step up or across; a piece without enough of it breaks.</summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public static readonly List<WearNTear> s_allInstances = new();
    public MaterialType m_materialType;
    public bool m_noSupportWear = true;
    public float m_health = 100f;
    public bool m_supports = true;
    public Vector3 m_comOffset;
    public bool m_forceCorrectCOMCalculation;
    public float m_support;
    public Color m_highlight = Color.clear;

    private static readonly Collider[] Touching = new Collider[64];

    private void Awake() => s_allInstances.Add(this);
    private void OnDestroy() => s_allInstances.Remove(this);

    /// <summary>Support is worked out again each frame from what the piece touches: the full
    /// maximum on the ground, else the best a neighbour passes on, less the loss over the
    /// distance between them (vertical loss from below, horizontal otherwise).</summary>
    public void Update() => m_support = ComputeSupport();

    private float ComputeSupport()
    {
        GetMaterialProperties(out float max, out _, out float horizontal, out float vertical);
        int terrain = LayerMask.NameToLayer("terrain");
        float best = 0f;
        foreach (var box in GetComponentsInChildren<BoxCollider>())
        {
            if (!box.enabled) continue;
            Bounds b = box.bounds;
            int n = Physics.OverlapBoxNonAlloc(b.center, b.extents + Vector3.one * 0.05f, Touching);
            for (int i = 0; i < n; i++)
            {
                var c = Touching[i];
                if (c.transform.IsChildOf(transform)) continue;
                if (c.gameObject.layer == terrain) return max;
                var other = c.GetComponentInParent<WearNTear>();
                if (other == null) return max;
                if (!other.m_supports) continue;
                float loss = other.transform.position.y < transform.position.y - 0.01f ? vertical : horizontal;
                best = Mathf.Max(best, other.m_support * (1f - loss * Vector3.Distance(transform.position, other.transform.position)));
            }
        }
        return Mathf.Min(best, max);
    }

    public float GetSupport() => m_support;

    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; verticalLoss = 0.125f; horizontalLoss = 1f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; verticalLoss = 0.077f; horizontalLoss = 0.077f; break;
            case MaterialType.HardWood: maxSupport = 140f; minSupport = 10f; verticalLoss = 0.1f; horizontalLoss = 0.1667f; break;
            default: maxSupport = 100f; minSupport = 10f; verticalLoss = 0.125f; horizontalLoss = 0.2f; break;
        }
    }

    /// <summary>Paints the piece (as the hammer's hover does) until ResetHighlight, shortly after.</summary>
    public void Highlight(Color color, float highLightTime = 0f)
    {
        m_highlight = color;
        MaterialMan.instance.SetValue(gameObject, Shader.PropertyToID("_Color"), color);
        MaterialMan.instance.SetValue(gameObject, Shader.PropertyToID("_EmissionColor"), color * 0.4f);
        CancelInvoke();
        Invoke(nameof(ResetHighlight), highLightTime > 0f ? highLightTime : 0.2f);
    }

    public void ResetHighlight()
    {
        m_highlight = Color.clear;
        MaterialMan.instance.ResetValue(gameObject, Shader.PropertyToID("_Color"));
        MaterialMan.instance.ResetValue(gameObject, Shader.PropertyToID("_EmissionColor"));
    }

    /// <summary>
    /// blockDrop is ignored and the object is only destroyed, so nothing is dropped, unlike the
    /// game's Remove, which leaves the piece's resources unless the drop is blocked.
    /// </summary>
    public bool Remove(bool blockDrop = false)
    {
        Destroy(gameObject);
        return true;
    }
}

namespace Splatform
{
    public struct PlatformUserID { }
}
