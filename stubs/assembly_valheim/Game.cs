// Stand-in for the game's assembly: players, ragdolls, network views and their ZDOs, equipment visuals,
// localization, input and the main-menu object, with only the members the plug-in reaches. Methods that the
// plug-in patches with Harmony are real, not-inlined methods that the stand-ins call. Spawn and the armour
// setters are the stand-ins' own way for a run to do what the game's scenes and items do.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private GameObject m_visual;
    protected ZNetView m_nview;
    internal void SetVisual(GameObject visual) { m_visual = visual; }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private Ragdoll m_ragdoll;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsOwner() && m_localPlayer == null) m_localPlayer = this;
    }

    // A character as the game's prefab makes it: network view, equipment with the body model, then Player.
    public static Player Spawn(string name, ZDO zdo)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>().m_zdo = zdo;
        GameObject visual = PlaceholderBody.Create(go.transform);
        go.AddComponent<VisEquipment>().m_bodyModel = visual.GetComponentInChildren<SkinnedMeshRenderer>(true);
        Player p = go.AddComponent<Player>();
        p.SetVisual(visual);
        go.SetActive(true);
        return p;
    }

    // Death: the corpse comes first, then the character goes.
    public void OnDeath()
    {
        CreateDeathEffects();
        Destroy(gameObject);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDeathEffects()
    {
        var go = new GameObject(name + "_ragdoll");
        go.SetActive(false);
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>().m_zdo = new ZDO(ZDO.LocalSession);
        m_ragdoll = go.AddComponent<Ragdoll>();
        GameObject visual = PlaceholderBody.Create(go.transform);
        visual.AddComponent<VisEquipment>().m_bodyModel = visual.GetComponentInChildren<SkinnedMeshRenderer>(true);
        go.SetActive(true);
    }

    private Ragdoll GetRagdoll() => m_ragdoll;
}

public class Ragdoll : MonoBehaviour
{
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
}

// One network object's replicated values; owned by one session.
public class ZDO
{
    public const long LocalSession = 1;
    public long m_owner;
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    public ZDO(long owner) { m_owner = owner; }
    public bool IsOwner() => m_owner == LocalSession;
    public void Set(string name, string value) { m_strings[name] = value; }
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string v) ? v : defaultValue;
    // What the network does: this client's copy receives the owner's values.
    public void CopyFrom(ZDO source) { foreach (var kv in source.m_strings) m_strings[kv.Key] = kv.Value; }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentHelmetItemHash;

    private void UpdateLodgroup() { }

    // Wearing an item sets its hash and lays its armour texture over the body ("" takes it off).
    public void SetChestItem(string item, Texture armour) { m_currentChestItemHash = Hash(item); Overlay("_ChestTex", armour); }
    public void SetLegItem(string item, Texture armour) { m_currentLegItemHash = Hash(item); Overlay("_LegsTex", armour); }
    public void SetHelmetItem(string item) { m_currentHelmetItemHash = Hash(item); }

    static int Hash(string item) => string.IsNullOrEmpty(item) ? 0 : item.GetHashCode();
    void Overlay(string property, Texture tex)
    {
        var block = new MaterialPropertyBlock();
        m_bodyModel.GetPropertyBlock(block);
        block.SetTexture(property, tex);
        m_bodyModel.SetPropertyBlock(block);
    }
}

public class Localization
{
    private static Localization m_instance;
    private string m_language = "English";
    public static Localization instance => m_instance ?? (m_instance = new Localization());
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) { m_language = language; }
}

// Mouse input; a run sets what the next frame sees.
public static class ZInput
{
    static float s_wheel;
    static Vector2 s_delta;
    static int s_inputFrame;
    static readonly bool[] s_held = new bool[3];
    static readonly int[] s_downFrame = { -1, -1, -1 };

    public static void SetMouse(float wheel, Vector2 delta) { s_wheel = wheel; s_delta = delta; s_inputFrame = Time.frameCount + 1; }
    public static void SetMouseButton(int button, bool held)
    {
        if (held && !s_held[button]) s_downFrame[button] = Time.frameCount + 1;
        s_held[button] = held;
    }
    public static float GetMouseScrollWheel() => s_inputFrame == Time.frameCount ? s_wheel : 0f;
    public static Vector2 GetMouseDelta() => s_inputFrame == Time.frameCount ? s_delta : Vector2.zero;
    public static bool GetMouseButton(int button) => s_held[button];
    public static bool GetMouseButtonDown(int button) => s_downFrame[button] == Time.frameCount;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance { get; private set; }
    public float m_characterRotateSpeed = 4f;
    private void Awake() { instance = this; }
}

public class ButtonSfx : MonoBehaviour { public GameObject m_sfxPrefab; }
public class SliderSfx : MonoBehaviour { }
public class Localize : MonoBehaviour { }
