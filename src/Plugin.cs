/*
 * Entry point loaded by BepInEx. On a process with no graphics device it logs and stops, so
 * nothing else is set up. Otherwise it creates the mod folder and moves older config files into
 * it, binds three hide options, and initialises translations. It then loads the tattoo library
 * from the built-in folder followed by the user folder, and applies the Harmony patches and camera
 * setup. OnDestroy removes the patches and shuts the camera down.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimTattoos;

[BepInPlugin(ModGUID, ModName, ModVersion)]
[BepInDependency("galvomex.valheimbarber", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("galvomex.valheimracesfantasy", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("galvomex.valheimhairstyles", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin {
    public const string ModGUID = "galvomex.valheimtattoos";
    public const string ModName = "ValheimTattoos";
    public const string ModVersion = "1.0.3";

    internal static ManualLogSource Log;
    internal static Harmony Harmony;
    internal static ConfigEntry<bool> CfgHideUnderChestArmor;
    internal static ConfigEntry<bool> CfgHideFaceUnderHelmet;
    internal static ConfigEntry<bool> CfgHideLegsUnderLegArmor;
    internal static ConfigFile Cfg;
    internal static string CustomFolder;

    private void Awake() {
        Log = Logger;
        // A Null graphics device means nothing is rendered. Returning here leaves Cfg, Harmony and
        // the other statics null.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) {
            Log.LogInfo("ValheimTattoos: servidor dedicado detectado, mod inativo (é só client-side).");
            return;
        }

        CustomFolder = Path.Combine(Paths.ConfigPath, ModName);
        // A failure here is ignored. The config and translation steps that follow report their own
        // errors.
        try { Directory.CreateDirectory(CustomFolder); } catch { }

        // Config vai pra pasta do próprio mod; se sobrou do layout antigo, migra pra dentro da ValheimTattoos.
        string cfgPath = Path.Combine(CustomFolder, "ValheimTattoos.cfg");
        try {
            string[] old = {
                Path.Combine(CustomFolder, "galvomex.valheimtattoos.cfg"),
                Path.Combine(Paths.ConfigPath, "galvomex.valheimtattoos.cfg")
            };
            // The first old file found becomes the new config, and any later one is deleted. For
            // example, if both old paths exist and no new file does, the one inside the mod folder
            // is moved and the other removed.
            foreach (string p in old) {
                if (!File.Exists(p)) continue;
                if (!File.Exists(cfgPath)) File.Move(p, cfgPath);
                else File.Delete(p);
            }
        } catch (System.Exception e) { Log.LogWarning("Não deu pra mover a config antiga: " + e.Message); }
        // The second argument saves on creation, so a missing file is written out with defaults.
        Cfg = new ConfigFile(cfgPath, true, Info.Metadata);
        // All three options default to false, so by default tattoos are hidden only where the
        // armour texture actually covers them.
        CfgHideUnderChestArmor = Cfg.Bind("Geral", "EsconderTudoComArmaduraDePeito", false,
            "Esconde as tatuagens de peito, costas e braços com QUALQUER armadura de peito. Desligado (padrão): a tatuagem só some onde a roupa cobre (ex: farrapos deixam os braços à mostra).");
        CfgHideFaceUnderHelmet = Cfg.Bind("Geral", "EsconderRostoComCapacete", false,
            "Esconde a tatuagem do rosto quando o personagem usa capacete.");
        CfgHideLegsUnderLegArmor = Cfg.Bind("Geral", "EsconderPernasComArmaduraDePernas", false,
            "Esconde as tatuagens das pernas com QUALQUER armadura de pernas. Desligado (padrão): a tatuagem só some onde a roupa cobre.");

        Loc.Init(CustomFolder);

        // Biblioteca: primeiro a pasta embutida no mod, depois a do usuário.
        string builtin = Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", "Tattoos");
        // The built-in folder is listed before the user folder.
        TattooLibrary.Load(new[] { builtin, CustomFolder });

        Harmony = new Harmony(ModGUID);
        Patches.Apply(Harmony);
        TattooCamera.Init();
        Log.LogInfo($"{ModName} {ModVersion} carregado ({TattooLibrary.Count} tatuagens).");
    }

    private void OnDestroy() {
        // The ?. is needed because Harmony stays null when Awake returned early on a dedicated
        // server.
        Harmony?.UnpatchAll(ModGUID);
        TattooCamera.Shutdown();
    }
}
