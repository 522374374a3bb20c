// The start: does the loader's and the game's part on the stand-ins (places the plug-in, adds it, spawns
// the players, opens the customization screen, feeds frames and input) and prints what the plug-in did.
// Usage: dotnet run --project example -- <game folder> [--server]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimTattoos;

string game = Path.GetFullPath(args.FirstOrDefault(a => !a.StartsWith("--")) ?? "game");
if (args.Contains("--server")) SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;

// O loader: a DLL na pasta do mod em plugins, a config em BepInEx/config.
Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
string modDir = Path.Combine(game, "BepInEx", "plugins", "ValheimTattoos");
Directory.CreateDirectory(modDir);
string dll = Path.Combine(modDir, "ValheimTattoos.dll");
File.Copy(typeof(Plugin).Assembly.Location, dll, true);
BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.ModGUID] = new PluginInfo {
    Metadata = (BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin)), Location = dll };

var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
camera.transform.position = new Vector3(0f, 1.6f, 4f);
camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<Plugin>();
Console.WriteLine($"Métodos do jogo com patch: {string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name))}");
if (Plugin.Cfg == null) { Console.WriteLine($"Sem dispositivo gráfico: pasta do mod criada? {Directory.Exists(Plugin.CustomFolder ?? Path.Combine(Paths.ConfigPath, "ValheimTattoos"))}"); return; }
Console.WriteLine($"Config: {Plugin.Cfg.ConfigFilePath}");

Console.WriteLine("Biblioteca:");
for (int i = 0; i < TattooLibrary.Count; i++) {
    string id = TattooLibrary.IdAt(i);
    Texture2D tex = TattooLibrary.Get(id);
    Console.WriteLine($"  {id} = \"{TattooLibrary.DisplayName(id)}\" {(tex != null ? tex.width + "x" + tex.height : "(não carregou)")}");
}

Player player = Player.Spawn("Viking", new ZDO(ZDO.LocalSession));
EngineLoop.Frame();

// A tela de personalização, aberta no jogador local.
PlayerCustomizaton screen = PlayerCustomizaton.CreateScreen();
EngineLoop.Frame(2);
Transform panel = screen.m_rootPanel.transform.Find("ValheimTattoos_Panel");
Button[] arrows = panel.GetComponentsInChildren<Button>();
Slider[] sliders = panel.GetComponentsInChildren<Slider>();
string Labels() => string.Join(" | ", panel.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)));
Console.WriteLine($"Painel ao lado do quadro: {panel.GetComponent<Image>().sprite?.name}, {arrows.Length} setas, {sliders.Length} sliders; {Labels()}");
arrows[1].Press();                      // slot seguinte
arrows[2].Press();                      // tatuagem anterior: de nenhuma vai pra última da biblioteca
sliders[3].value = 1.5f;                // tamanho
sliders[0].value = 0.25f;               // vermelho
sliders[6].value = 0.8f;                // zoom
Console.WriteLine($"Depois dos cliques: {Labels()}");
// A câmera como ela é desenhada (entre o pré-cull e o pós-render do mod).
Vector3 seen = default; Quaternion seenRot = default;
Camera.onPreCull += c => { seen = c.transform.position; seenRot = c.transform.rotation; };
void Cam(string what) {
    EngineLoop.Frame(40);
    Console.WriteLine($"  {what}: câmera {seen} {seenRot.eulerAngles}, modelo girado {player.transform.Find("Visual").localRotation.eulerAngles.y:0}°");
}
Console.WriteLine("Câmera durante a edição:");
Cam("zoom 0.8 no slot Back");
ZInput.SetMouse(1f, Vector2.zero); Cam("roda");
ZInput.SetMouseButton(1, true); ZInput.SetMouse(0f, new Vector2(20f, 10f)); EngineLoop.Frame(); ZInput.SetMouseButton(1, false); Cam("arrasto com o direito");
ZInput.SetMouseButton(2, true); EngineLoop.Frame(); ZInput.SetMouseButton(2, false); Cam("clique do meio");
arrows[1].Press(); Cam("slot seguinte");
arrows[0].Press();
screen.OnApply();
EngineLoop.Frame(40);
string stored = player.m_customData.GetValueOrDefault("ValheimTattoos");
Console.WriteLine($"Apply guardou: \"{stored}\"; câmera de volta: {seen}; painel visível: {panel.gameObject.activeInHierarchy}");

void Shells(string who, GameObject root) {
    foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name.StartsWith("ValheimTattoo_")))
        Console.WriteLine($"  {who} {r.name}: {r.sharedMesh.vertexCount} vértices, textura {r.sharedMaterial.GetTexture("_MainTex")?.name}, visível {r.enabled}");
}
Console.WriteLine("Desenho:");
Shells("local", player.gameObject);

screen.m_rootPanel.SetActive(true);
EngineLoop.Frame(2);
arrows[3].Press();
screen.OnCancel();
EngineLoop.Frame(2);
Console.WriteLine($"Cancel: guardado igual ao de antes? {player.m_customData.GetValueOrDefault("ValheimTattoos") == stored}");

// Armadura: o recorte onde a roupa cobre, e a opção de esconder tudo.
player.GetComponent<VisEquipment>().SetChestItem("ArmorRagsChest", PlaceholderBody.ChestArmour());
EngineLoop.Frame(40);
Console.WriteLine("Com armadura de peito:");
Shells("local", player.gameObject);
Plugin.CfgHideUnderChestArmor.Value = true;
EngineLoop.Frame(40);
Console.WriteLine("Com EsconderTudoComArmaduraDePeito:");
Shells("local", player.gameObject);
Plugin.CfgHideUnderChestArmor.Value = false;

// Outro jogador: o ZDO dele chega pela rede com o que o dono publicou.
ZDO remoteZdo = new ZDO(2);
Player remote = Player.Spawn("Outro", remoteZdo);
remoteZdo.CopyFrom(player.GetComponent<ZNetView>().GetZDO());
EngineLoop.Frame(40);
Console.WriteLine($"Multiplayer: ZDO publicado \"{remoteZdo.GetString("ValheimTattoos_Data")}\"");
Shells("remoto", remote.gameObject);

player.OnDeath();
remote.OnDeath();   // sem tatuagens próprias no m_customData
EngineLoop.Frame(40);
Console.WriteLine("Morte:");
foreach (Ragdoll corpse in UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None)) {
    Console.WriteLine($"  {corpse.name}: ZDO \"{corpse.GetComponent<ZNetView>().GetZDO().GetString("ValheimTattoos_Data")}\", {corpse.GetComponentsInChildren<TattooRenderer>().Length} renderer");
    Shells("ragdoll", corpse.gameObject);
}

Localization.instance.SetLanguage("Portuguese_Brazilian");
Player.Spawn("Viking", new ZDO(ZDO.LocalSession));
screen.m_rootPanel.SetActive(true);
EngineLoop.Frame(2);
Console.WriteLine($"Em português: {Labels()}");

UnityEngine.Object.Destroy(manager);
Console.WriteLine($"Depois do OnDestroy, métodos com patch do mod: {Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGUID))}");
