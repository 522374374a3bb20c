// Test helper: a fresh game folder with the plug-in placed and loaded as the loader does it, the game's
// screen and players on the stand-ins, and a clean slate afterwards (the code keeps static state).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using StbImageWriteSharp;
using UnityEngine;
using UnityEngine.UI;
using ValheimTattoos;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class World : IDisposable, ILogListener
{
    public readonly string Game, ModDir, UserDir;
    public readonly List<string> Log = new List<string>();
    public readonly Camera Camera;
    public GameObject Manager;

    public World(bool load = true)
    {
        Game = Path.Combine(Path.GetTempPath(), "vt-" + Guid.NewGuid().ToString("N"));
        Paths.ConfigPath = Path.Combine(Game, "BepInEx", "config");
        ModDir = Path.Combine(Game, "BepInEx", "plugins", "ValheimTattoos");
        UserDir = Path.Combine(Paths.ConfigPath, "ValheimTattoos");
        Directory.CreateDirectory(ModDir);
        BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.ModGUID] = new PluginInfo {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin)),
            Location = Path.Combine(ModDir, "ValheimTattoos.dll") };
        BepInEx.Logging.Logger.Listeners.Add(this);
        Camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.GetComponent<Camera>();
        Camera.transform.position = new Vector3(0f, 1.6f, 4f);
        if (load) Load();
    }

    // Library: tattoo_1 (the DLL's blank 16x16 one), paint_2 and paint_3 (coloured: war paint; paint_3 is 6x6), tattoo_7 (white: skin).
    public static World WithLibrary()
    {
        var w = new World(load: false);
        Png(w.UserDir, "paint_2.png", 8, 8, new Color32(200, 0, 0, 255), new Color32(200, 0, 0, 255));
        Png(w.UserDir, "paint_3.png", 6, 6, new Color32(0, 0, 200, 255), new Color32(0, 0, 200, 255));
        Png(w.UserDir, "tattoo_7.png", 8, 8, new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255));
        w.Load();
        return w;
    }

    public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.Level + ": " + e.Data);

    public void Load() { Manager = new GameObject("BepInEx_Manager"); Manager.AddComponent<Plugin>(); }

    // A PNG in the given folder; the top half gets one colour, the bottom half another.
    public static void Png(string folder, string name, int w, int h, Color32 top, Color32 bottom)
    {
        Directory.CreateDirectory(folder);
        var px = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            Color32 c = i / w < h / 2 ? top : bottom;
            px[i * 4] = c.r; px[i * 4 + 1] = c.g; px[i * 4 + 2] = c.b; px[i * 4 + 3] = c.a;
        }
        using var f = File.Create(Path.Combine(folder, name));
        new ImageWriter().WritePng(px, w, h, ColorComponents.RedGreenBlueAlpha, f);
    }

    public static void Frames(int n = 40) => EngineLoop.Frame(n);

    public static Player Spawn(string data = null, long owner = ZDO.LocalSession, string name = "Viking")
    {
        Player p = Player.Spawn(name, new ZDO(owner));
        if (data != null) p.m_customData["ValheimTattoos"] = data;
        Frames(1);
        return p;
    }

    public static int PatchedByMod() =>
        Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGUID));

    // The screen open on the local player, with the tattoo panel built by the plug-in.
    public sealed class Screen
    {
        public PlayerCustomizaton Pc;
        public RectTransform Panel;
        public Button[] Arrows;
        public Slider[] Sliders;
        public string[] Texts => Panel.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => t.text).ToArray();
        public string SlotLabel => Texts[1];
        public string TattooLabel => Texts[2];
    }

    public static Screen Open(bool withArrows = true)
    {
        var s = new Screen { Pc = PlayerCustomizaton.CreateScreen(withArrows) };
        Frames(2);
        s.Panel = (RectTransform)s.Pc.m_rootPanel.transform.Find("ValheimTattoos_Panel");
        s.Arrows = s.Panel.GetComponentsInChildren<Button>();
        s.Sliders = s.Panel.GetComponentsInChildren<Slider>();
        return s;
    }

    public static string Data(Player p) => p.m_customData.TryGetValue("ValheimTattoos", out string v) ? v : null;

    public static SkinnedMeshRenderer Shell(GameObject root, string slot) =>
        root.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name == "ValheimTattoo_" + slot);

    public void Dispose()
    {
        if (Manager != null) UnityEngine.Object.Destroy(Manager);
        foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(GameObject)).Concat(Resources.FindObjectsOfTypeAll(typeof(Texture2D))))
            UnityEngine.Object.DestroyImmediate(o);
        Player.m_localPlayer = null;
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Direct3D11;
        // Loc reads its files once per language change: reading English here makes the next test's switch read again.
        Localization.instance.SetLanguage("English");
        _ = Loc.Title;
        Frames(4);
        BepInEx.Logging.Logger.Listeners.Remove(this);
        try { Directory.Delete(Game, true); } catch (IOException) { }
    }
}
