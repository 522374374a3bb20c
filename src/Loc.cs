/*
 * Supplies interface texts for the game's selected language, read from UTF-8 "key = value" files
 * in a Translations folder. Init creates that folder, writes English and Portuguese files if
 * absent, and appends to existing ones any keys they lack. Every lookup goes through T, which
 * calls Refresh; Refresh rebuilds the table only when the game language has changed, laying the
 * file's entries over built-in defaults. Before Init runs, the folder is unknown and only the
 * built-in texts are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValheimTattoos;

/// <summary>
/// Textos da interface. Fica um arquivo UTF-8 por idioma na pasta Translations; o mod grava os de inglês e
/// português e completa as chaves que faltarem neles. Outros idiomas o usuário cria com o nome do idioma do jogo.
/// </summary>
internal static class Loc {
    /// <summary>
    /// Sets the order of lines in written files and the key set checked when topping up a file.
    /// Every key here must exist in both built-in dictionaries, because WriteDefault indexes
    /// texts[key].
    /// </summary>
    private static readonly string[] Keys = {
        "title", "none", "tattoo", "paint",
        "slot_face", "slot_chest", "slot_back", "slot_left_arm", "slot_right_arm", "slot_left_leg", "slot_right_leg",
        "red", "green", "blue", "size", "height", "side", "rotate", "zoom"
    };

    private static readonly Dictionary<string, string> English = new Dictionary<string, string> {
        { "title", "Tattoos" }, { "none", "None" }, { "tattoo", "Tattoo" }, { "paint", "War paint" },
        { "slot_face", "Face" }, { "slot_chest", "Chest" }, { "slot_back", "Back" },
        { "slot_left_arm", "Left arm" }, { "slot_right_arm", "Right arm" }, { "slot_left_leg", "Left leg" }, { "slot_right_leg", "Right leg" },
        { "red", "Red" }, { "green", "Green" }, { "blue", "Blue" }, { "size", "Size" }, { "height", "Height" },
        { "side", "Side" }, { "rotate", "Rotate" }, { "zoom", "Zoom" }
    };

    private static readonly Dictionary<string, string> Portuguese = new Dictionary<string, string> {
        { "title", "Tatuagens" }, { "none", "Nenhuma" }, { "tattoo", "Tatuagem" }, { "paint", "Pintura" },
        { "slot_face", "Rosto" }, { "slot_chest", "Peito" }, { "slot_back", "Costas" },
        { "slot_left_arm", "Braço esquerdo" }, { "slot_right_arm", "Braço direito" }, { "slot_left_leg", "Perna esquerda" }, { "slot_right_leg", "Perna direita" },
        { "red", "Vermelho" }, { "green", "Verde" }, { "blue", "Azul" }, { "size", "Tamanho" }, { "height", "Altura" },
        { "side", "Lado" }, { "rotate", "Girar" }, { "zoom", "Zoom" }
    };

    /// <summary>
    /// Starts as English so T returns sensible text even before a language has been loaded.
    /// </summary>
    private static Dictionary<string, string> _current = English;
    /// <summary>
    /// The language last merged. It starts null, so the first lookup always loads.
    /// </summary>
    private static string _loadedLang;
    private static string _folder;

    internal static void Init(string configFolder) {
        _folder = Path.Combine(configFolder, "Translations");
        try {
            Directory.CreateDirectory(_folder);
            // inglês e português são embutidos; os outros o usuário cria/edita livremente
            WriteDefault("English", English);
            // File names match the language names the game reports, which is what Refresh looks
            // up.
            WriteDefault("Portuguese_Brazilian", Portuguese);
        } catch (Exception e) {
            Plugin.Log.LogWarning("Não deu pra criar os arquivos de tradução: " + e.Message);
        }
    }

    private static void WriteDefault(string lang, Dictionary<string, string> texts) {
        string path = Path.Combine(_folder, lang + ".txt");
        if (File.Exists(path)) {
            // já tem: acrescenta ao final só as chaves que ficaram de fora, sem mexer no que o usuário já traduziu
            var existing = new HashSet<string>();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
                int eq = line.IndexOf('=');
                // A key is the trimmed text before the first '='. Comment lines are skipped, and
                // eq > 0 ignores lines that begin with '='.
                if (eq > 0 && !line.TrimStart().StartsWith("#")) existing.Add(line.Substring(0, eq).Trim());
            }
            var missing = new StringBuilder();
            foreach (string key in Keys) if (!existing.Contains(key)) missing.AppendLine(key + " = " + texts[key]);
            if (missing.Length > 0)
                File.AppendAllText(path, Environment.NewLine + missing, new UTF8Encoding(false));
            return;
        }
        var sb = new StringBuilder();
        sb.AppendLine("# ValheimTattoos - " + lang);
        sb.AppendLine("# To translate: copy English.txt, rename it to your game language and translate the right side.");
        sb.AppendLine("# The file name is the language name Valheim uses (see the log: \"ValheimTattoos language\").");
        sb.AppendLine("# Pra traduzir: copie o English.txt, renomeie pro idioma do jogo e traduza o lado direito.");
        sb.AppendLine("# Ex: Spanish.txt, German.txt, French.txt, Russian.txt, Polish.txt, Portuguese_European.txt");
        sb.AppendLine();
        foreach (string key in Keys) sb.AppendLine(key + " = " + texts[key]);
        // The file is written without a byte order mark, and each key appears in Keys order.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    private static string GameLanguage() {
        // A missing localization instance, a null name or any exception all fall back to English.
        try { return Localization.instance == null ? "English" : (Localization.instance.GetSelectedLanguage() ?? "English"); }
        catch { return "English"; }
    }

    private static void Refresh() {
        string lang = GameLanguage();
        // This early return keeps every T call cheap. Files are read once per language change, and
        // a failed read is not retried until the language changes again.
        if (lang == _loadedLang) return;
        _loadedLang = lang;

        // A copy is made so file entries never alter the built-in dictionaries. Any name starting
        // with Portuguese, such as Portuguese_European, gets Portuguese defaults.
        Dictionary<string, string> merged = new Dictionary<string, string>(lang.StartsWith("Portuguese") ? Portuguese : English);
        string path = _folder != null ? Path.Combine(_folder, lang + ".txt") : null;
        if (path != null && File.Exists(path)) {
            try {
                int n = 0;
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    // Splitting at the first '=' lets values themselves contain '='.
                    string value = line.Substring(eq + 1).Trim();
                    // An empty key or value leaves the default for that key in place.
                    if (key.Length == 0 || value.Length == 0) continue;
                    merged[key] = value;
                    n++;
                }
                Plugin.Log.LogInfo("ValheimTattoos language: " + lang + " (" + n + " textos de " + path + ")");
            } catch (Exception e) {
                Plugin.Log.LogWarning("Erro lendo a tradução '" + path + "': " + e.Message);
            }
        } else {
            Plugin.Log.LogInfo("ValheimTattoos language: " + lang + " (sem arquivo " + lang + ".txt em " + _folder + ", usando o padrão)");
        }
        // When reading fails midway, the entries merged so far are still used.
        _current = merged;
    }

    private static string T(string key) {
        Refresh();
        // Looks in the merged table first, then built-in English, then falls back to the key
        // itself, so an unknown key is shown as its raw name.
        return _current.TryGetValue(key, out string v) ? v : (English.TryGetValue(key, out string en) ? en : key);
    }

    internal static string Title { get { return T("title"); } }
    internal static string None { get { return T("none"); } }
    internal static string Tattoo { get { return T("tattoo"); } }
    internal static string Paint { get { return T("paint"); } }
    internal static string Zoom { get { return T("zoom"); } }

    internal static string SlotName(TattooSlot slot) {
        switch (slot) {
            case TattooSlot.Face: return T("slot_face");
            case TattooSlot.Chest: return T("slot_chest");
            case TattooSlot.Back: return T("slot_back");
            case TattooSlot.LeftArm: return T("slot_left_arm");
            case TattooSlot.RightArm: return T("slot_right_arm");
            case TattooSlot.LeftLeg: return T("slot_left_leg");
            case TattooSlot.RightLeg: return T("slot_right_leg");
            // Slots without a text entry show their enum name.
            default: return slot.ToString();
        }
    }

    internal static string[] SliderNames(TattooSlot slot) {
        bool limb = TattooSet.IsLimb(slot);
        // Six labels in slider order. The last is Rotate for limbs and Side for every other slot.
        return new[] { T("red"), T("green"), T("blue"), T("size"), T("height"), limb ? T("rotate") : T("side") };
    }
}
