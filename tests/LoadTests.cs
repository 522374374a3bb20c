/*
 * Covers Plugin start-up: the config file and its options, the translation files, the
 * dedicated-server guard, the migration of older config files and the removal of patches on
 * destroy. Each test builds a World, optionally writes files first and calls Load, which adds the
 * Plugin component to a manager object. The results are read from the files, the log, Plugin's
 * config entries and the count of Harmony patches. Options holds the three option keys in the same
 * order as the three hide entries compared in the migration theory.
 */
using System.IO;
using BepInEx;
using System.Linq;
using UnityEngine;
using ValheimTattoos;
using Xunit;

public class LoadTests
{
    static readonly string[] Options = { "EsconderTudoComArmaduraDePeito", "EsconderRostoComCapacete", "EsconderPernasComArmaduraDePernas" };

    [Fact]
    public void Awake_sets_up_the_mod_and_OnDestroy_removes_the_patches()
    {
        using var w = new World();
        string cfg = File.ReadAllText(Path.Combine(w.UserDir, "ValheimTattoos.cfg"));
        Assert.Contains("[Geral]", cfg);
        foreach (string key in Options) Assert.Contains(key + " = false", cfg);
        Assert.True(File.Exists(Path.Combine(w.UserDir, "Translations", "English.txt")));
        Assert.Contains("Info: ValheimTattoos 1.0.3 carregado (1 tatuagens).", w.Log);
        // The six game hooks and the compatibility hook of the sibling editor the tests carry.
        Assert.Equal(7, World.PatchedByMod());

        // Destroying the manager runs Plugin's OnDestroy, which must unpatch all seven methods.
        Object.Destroy(w.Manager);
        Assert.Equal(0, World.PatchedByMod());
    }

    [Fact]
    public void Without_a_graphics_device_the_mod_stays_inactive()
    {
        using var w = new World(load: false);
        // A Null graphics device marks a dedicated server. Load must then log, and stop before it
        // creates the user folder or patches anything.
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
        w.Load();
        Assert.Equal("Info: ValheimTattoos: servidor dedicado detectado, mod inativo (é só client-side).", w.Log.Last());
        Assert.False(Directory.Exists(w.UserDir));
        Assert.Equal(0, World.PatchedByMod());
    }

    // Each file carries its own option switched on, so the option that is on tells which file became the config.
    [Theory]
    [InlineData(false, true, false, 1)]  // only the old file in the config root: moved in
    [InlineData(true, true, false, 2)]   // both old files: the mod folder's is moved, the root's deleted
    [InlineData(true, true, true, 0)]    // a config already there: it stays and both old ones go
    public void An_old_config_is_moved_into_the_mod_folder_and_the_others_deleted(bool inModFolder, bool inRoot, bool current, int kept)
    {
        using var w = new World(load: false);
        Directory.CreateDirectory(w.UserDir);
        string[] paths = { Path.Combine(w.UserDir, "ValheimTattoos.cfg"), Path.Combine(Paths.ConfigPath, "galvomex.valheimtattoos.cfg"),
            Path.Combine(w.UserDir, "galvomex.valheimtattoos.cfg") };
        // present follows the order of paths: the current config, the old file in the config root
        // and the old file in the mod folder. Each file written switches on Options[i].
        bool[] present = { current, inRoot, inModFolder };
        for (int i = 0; i < 3; i++)
            if (present[i]) File.WriteAllText(paths[i], "[Geral]\n" + Options[i] + " = true\n");
        w.Load();

        // In every case neither old file survives.
        Assert.False(File.Exists(paths[1]) || File.Exists(paths[2]));
        // kept is the index of the file whose option ends up on. For example, kept 2 means the mod
        // folder's old file became the config, so only the legs option is true.
        Assert.Equal(new[] { kept == 0, kept == 1, kept == 2 },
            new[] { Plugin.CfgHideUnderChestArmor.Value, Plugin.CfgHideFaceUnderHelmet.Value, Plugin.CfgHideLegsUnderLegArmor.Value });
    }

    [Fact]
    public void Translation_files_are_written_and_the_labels_follow_the_game_language()
    {
        using var w = new World();
        foreach (string lang in new[] { "English", "Portuguese_Brazilian" })
            Assert.Contains("zoom = Zoom", File.ReadAllLines(Path.Combine(w.UserDir, "Translations", lang + ".txt")));
        World.Spawn("1|Chest:tattoo_1:FFFFFF");
        var s = World.Open();
        // The panel opens on the Chest slot, labelled in English.
        Assert.Equal("Chest", s.SlotLabel);

        Localization.instance.SetLanguage("Portuguese_Brazilian");
        // Pressing "next slot" refreshes the labels, and that refresh picks up the new language:
        // Back becomes Costas.
        s.Arrows[1].Press();
        Assert.Equal("Costas", s.SlotLabel);
        // Back holds no tattoo, so the tattoo label shows the translated word for none.
        Assert.Equal("Nenhuma", s.TattooLabel);
        // Texts also includes the slider labels, which is where the translated red label appears.
        Assert.Contains("Vermelho", s.Texts);
    }

    [Fact]
    public void A_translation_file_is_topped_up_and_a_user_language_file_overrides()
    {
        using var w = new World(load: false);
        string dir = Path.Combine(w.UserDir, "Translations");
        Directory.CreateDirectory(dir);
        // The user's file has a comment line and only a title. Topping it up must add the missing
        // keys without duplicating title or replacing the user's value.
        File.WriteAllText(Path.Combine(dir, "Portuguese_Brazilian.txt"), "# minha\ntitle = Minhas tatuagens\n");
        // "zoom =" has an empty value, and Spanish gives no title at all.
        File.WriteAllText(Path.Combine(dir, "Spanish.txt"), "none = Ninguna\nzoom =\n");
        w.Load();

        string[] pt = File.ReadAllLines(Path.Combine(dir, "Portuguese_Brazilian.txt"));
        Assert.Single(pt, l => l.StartsWith("title"));
        Assert.Contains("zoom = Zoom", pt);
        Localization.instance.SetLanguage("Portuguese_Brazilian");
        Assert.Equal(("Minhas tatuagens", "Nenhuma"), (Loc.Title, Loc.None));
        Localization.instance.SetLanguage("Spanish");
        // The empty zoom and the missing title both fall back to the English text.
        Assert.Equal(("Ninguna", "Zoom", "Tattoos"), (Loc.None, Loc.Zoom, Loc.Title));
    }
}
