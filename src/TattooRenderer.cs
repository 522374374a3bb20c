using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimTattoos
{
    /// <summary>
    /// Desenha cada tatuagem numa renderer separada por cima do corpo, sem mexer no material
    /// do corpo. Cada slot tem a própria malha (ShellBuilder) acompanhando os mesmos ossos do
    /// corpo, e a textura é recortada onde as roupas cobrem a pele (ClothMask).
    /// </summary>
    public class TattooRenderer : MonoBehaviour
    {
        private class SlotInstance
        {
            public GameObject Go;
            public SkinnedMeshRenderer Renderer;
            public Mesh Mesh;
            public Material Material;
            public TattooEntry Entry;
            public Texture2D OwnedTex; // textura recortada pelas roupas, criada aqui
            public int ShaderVersion; // _shaderVersion quando isso aqui foi criado
        }

        private readonly Dictionary<TattooSlot, SlotInstance> m_slots = new Dictionary<TattooSlot, SlotInstance>();

        private Player m_player;
        private VisEquipment m_vis;
        private ZNetView m_nview;
        private string m_applied;
        private Mesh m_appliedBody;
        private string m_appliedCloth;
        private int m_appliedShaderVersion = -1;
        private float m_nextCheck;
        private float m_lastBuild = -10f;
        private bool m_dirty = true;

        // campos privados do VisEquipment com o item equipado em cada parte
        private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHashRef = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHashRef = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LegHashRef = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
        private static readonly MethodInfo UpdateLodgroupMethod = AccessTools.Method(typeof(VisEquipment), "UpdateLodgroup");

        // alpha abaixo disso não desenha
        private const float Cutoff = 0.5f;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        // só existe no shader do corpo (fallback)
        private static readonly int SkinColorId = Shader.PropertyToID("_SkinColor");

        internal static TattooRenderer Of(Player p)
        {
            return p == null ? null : p.GetComponent<TattooRenderer>();
        }

        internal void MarkDirty()
        {
            m_dirty = true;
        }

        // shader compartilhado por todas as tatuagens
        private static Shader _shader;
        // se já foi confirmado igual ao de um material do jogo (E tem o recorte ligado)
        private static bool _shaderVerified;
        private static float _nextShaderSearch;
        // sobe toda vez que _shader muda, pra recriar os materiais com o shader novo
        private static int _shaderVersion;
        private static readonly HashSet<string> WarnedMissing = new HashSet<string>();

        private void Awake()
        {
            m_player = GetComponent<Player>();
            m_vis = GetComponent<VisEquipment>() ?? GetComponentInChildren<VisEquipment>(true);
            m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
            Plugin.Log.LogDebug($"[diag] TattooRenderer em '{name}' (vis: {m_vis != null}, corpo: {(m_vis != null && m_vis.m_bodyModel != null ? m_vis.m_bodyModel.name : "null")})");
        }

        private void OnDestroy()
        {
            foreach (SlotInstance inst in m_slots.Values)
                DestroySlot(inst);
            m_slots.Clear();
        }

        private void LateUpdate()
        {
            if (m_vis == null) return;
            // When nothing is dirty, a full check runs at most every 0.5 s; between checks only
            // armor visibility is refreshed, which is cheap.
            if (!m_dirty && Time.unscaledTime < m_nextCheck)
            {
                UpdateVisibility();
                return;
            }
            // A rebuild happened under 0.08 s ago, so this waits and keeps m_dirty set; several
            // MarkDirty calls in a burst then lead to one rebuild once the window has passed.
            if (m_dirty && Time.unscaledTime - m_lastBuild < 0.08f)
            {
                UpdateVisibility();
                return; // acabou de reconstruir, deixa pra próxima rodada
            }
            // m_dirty is cleared before the work, so an exception does not cause a retry every
            // frame; the catch below pushes the next check 5 s out instead.
            m_dirty = false;
            m_nextCheck = Time.unscaledTime + 0.5f;
            try
            {
                PublishIfOwner();

                SkinnedMeshRenderer body = m_vis.m_bodyModel;
                if (body == null || body.sharedMesh == null) return;

                string data = CurrentData();

                // id das texturas das roupas muda quando as roupas mudam
                Texture chest = ClothMask.GetClothTexture(body, ClothMask.ChestTexId);
                Texture legs = ClothMask.GetClothTexture(body, ClothMask.LegsTexId);
                // Builds a key from the chest and leg texture instance ids, with 0 standing for
                // none, for example "1234/0". Any clothing change gives a new key and forces the
                // cutout to be redone.
                string cloth = (chest != null ? chest.GetInstanceID() : 0) + "/" + (legs != null ? legs.GetInstanceID() : 0);

                // This runs every check until a game material confirms the shader. A change bumps
                // _shaderVersion, and the comparison below then rebuilds every slot with the new
                // shader.
                if (!_shaderVerified) FindShader();

                if (data != m_applied || body.sharedMesh != m_appliedBody || cloth != m_appliedCloth || m_appliedShaderVersion != _shaderVersion)
                {
                    Plugin.Log.LogDebug($"[diag] '{name}': aplicando '{data}' no corpo '{body.sharedMesh.name}' (renderer do corpo: {body.name}, ativo: {body.gameObject.activeInHierarchy}, enabled: {body.enabled})");
                    // Color-only edits reuse the existing mesh. That is only allowed when neither
                    // the body mesh nor the clothing changed, because both feed the mesh and the
                    // mask.
                    bool bodyChanged = body.sharedMesh != m_appliedBody || cloth != m_appliedCloth;

                    Apply(TattooSet.Parse(data), body, bodyChanged, ClothMask.Get(chest), ClothMask.Get(legs));
                    m_lastBuild = Time.unscaledTime;
                    // The applied state is only recorded after Apply returns. If Apply throws, the
                    // next check sees a difference and tries again.
                    m_appliedCloth = cloth;
                    m_appliedShaderVersion = _shaderVersion;
                    m_applied = data;
                    m_appliedBody = body.sharedMesh;
                }
                UpdateVisibility();
            }
            catch (Exception e)
            {
                // espera 5s antes de tentar de novo
                Plugin.Log.LogError($"Erro atualizando tatuagens: {e}");
                m_nextCheck = Time.unscaledTime + 5f;
            }
        }

        private bool HasZdo
        {
            get { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null; }
        }

        private string CurrentData()
        {
            // Without a Player component, the ZDO is the only source of data, and an empty string
            // means no tattoos.
            if (m_player == null)
                return HasZdo ? m_nview.GetZDO().GetString(TattooSet.ZdoKey, "") : "";
            // o dono lê os próprios dados, os outros jogadores leem o que veio pelo ZDO
            if (!HasZdo || m_nview.IsOwner())
                return TattooSet.GetPlayerData(m_player);
            return m_nview.GetZDO().GetString(TattooSet.ZdoKey, "");
        }

        private void PublishIfOwner()
        {
            if (m_player == null || !HasZdo || !m_nview.IsOwner()) return;
            // não publica enquanto edita
            if (TattooPanel.IsEditing(m_player)) return;
            string local = TattooSet.GetPlayerData(m_player);
            ZDO zdo = m_nview.GetZDO();
            // Writes only when the value differs, so a network update is not sent every 0.5 s.
            if (zdo.GetString(TattooSet.ZdoKey, "") != local)
                zdo.Set(TattooSet.ZdoKey, local);
        }

        private void Apply(TattooSet set, SkinnedMeshRenderer body, bool bodyChanged, byte[] chestMask, byte[] legsMask)
        {
            bool slotSetChanged = false;
            foreach (TattooSlot slot in TattooSet.AllSlots)
            {
                TattooEntry entry = set.Get(slot);
                m_slots.TryGetValue(slot, out SlotInstance inst);

                // shader mudou (caiu no fallback provisório, ou achou o do jogo) então destrói
                // e cria de novo usando o shader novo
                if (inst != null && inst.ShaderVersion != _shaderVersion)
                {
                    DestroySlot(inst);
                    m_slots.Remove(slot);
                    inst = null;
                    slotSetChanged = true;
                }

                Texture2D tex = entry != null ? TattooLibrary.Get(entry.Id) : null;
                // avisa uma vez só por id
                if (entry != null && tex == null && WarnedMissing.Add(entry.Id))
                    Plugin.Log.LogWarning($"Tatuagem '{entry.Id}' não existe aqui (PNG próprio de outro jogador?), ela não vai aparecer.");
                if (entry == null || tex == null)
                {
                    // slot sem tatuagem: remove a renderer dele
                    if (inst != null)
                    {
                        DestroySlot(inst);
                        m_slots.Remove(slot);
                        slotSetChanged = true;
                    }
                    continue;
                }

                // mesma malha, mesma textura, só a cor mudou: não precisa montar tudo de novo
                if (inst != null && !bodyChanged && inst.Entry != null && inst.Entry.SameShape(entry))
                {
                    SetTint(inst.Material, entry.Color);
                    inst.Entry = entry.Clone();
                    continue;
                }

                Mesh mesh = ShellBuilder.Build(body, slot, entry);
                if (mesh == null)
                {
                    Plugin.Log.LogDebug($"{slot}: tatuagem fora do corpo (Tamanho/Altura/Lado), nada pra desenhar.");
                    if (inst != null)
                    {
                        DestroySlot(inst);
                        m_slots.Remove(slot);
                        slotSetChanged = true;
                    }
                    continue;
                }

                // inst.Go can be null if Unity destroyed the GameObject from outside; what the old
                // slot still owns is destroyed and a new slot is then created.
                if (inst == null || inst.Go == null)
                {
                    DestroySlot(inst);
                    inst = CreateSlot(slot, body);
                    // The mesh built above belongs to this method until it is assigned, so it has
                    // to be destroyed here or it would leak.
                    if (inst == null) { Destroy(mesh); continue; }
                    m_slots[slot] = inst;
                    slotSetChanged = true;
                }

                if (inst.Mesh != null) Destroy(inst.Mesh);
                inst.Mesh = mesh;
                inst.Renderer.sharedMesh = mesh;
                // The overlay shares the body's bones, root bone and bounds, so it deforms and
                // culls exactly like the skin under it.
                inst.Renderer.bones = body.bones;
                inst.Renderer.rootBone = body.rootBone;
                inst.Renderer.localBounds = body.localBounds;

                // recorta a tatuagem onde as roupas do corpo cobrem a pele
                if (inst.OwnedTex != null) { Destroy(inst.OwnedTex); inst.OwnedTex = null; }
                Texture2D masked = null;
                try { masked = ClothMask.Apply(entry.Id, mesh, chestMask, legsMask); }
                catch (Exception e) { Plugin.Log.LogWarning($"Máscara da roupa falhou: {e.Message}"); }
                inst.OwnedTex = masked;
                inst.Material.SetTexture(MainTexId, masked != null ? masked : tex);
                SetTint(inst.Material, entry.Color);
                inst.Entry = entry.Clone();
                Plugin.Log.LogDebug($"[diag] {slot}: '{entry.Id}' {mesh.vertexCount} vértices, {mesh.triangles.Length / 3} triângulos, " +
                    $"shader '{inst.Material.shader.name}' (suportado: {inst.Material.shader.isSupported}), queue {inst.Material.renderQueue}, " +
                    $"layer {inst.Go.layer}, ossos {inst.Renderer.bones?.Length}, root '{(inst.Renderer.rootBone != null ? inst.Renderer.rootBone.name : "null")}', " +
                    $"bounds {inst.Renderer.bounds.size}, corpo bounds {body.bounds.size}, tex {tex.width}x{tex.height} {tex.format}");
            }
            // The LOD group is rebuilt only when renderers were added or removed, so it picks up
            // the current set.
            if (slotSetChanged) RefreshLod();
        }

        private static void SetTint(Material m, Color c)
        {
            // Alpha is forced to 1 because alpha drives the 0.5 cutoff. A tint with low alpha
            // would cut away the whole tattoo.
            c.a = 1f;
            m.SetColor(ColorId, c);
            if (m.HasProperty(SkinColorId)) m.SetColor(SkinColorId, c);
        }

        private SlotInstance CreateSlot(TattooSlot slot, SkinnedMeshRenderer body)
        {
            Material mat = CreateMaterial(body);
            if (mat == null) return null;

            GameObject go = new GameObject("ValheimTattoo_" + slot);
            go.layer = body.gameObject.layer;
            // The overlay copies the body's parent and local transform so that it lines up with
            // the body mesh in the same space.
            go.transform.SetParent(body.transform.parent, false);
            go.transform.localPosition = body.transform.localPosition;
            go.transform.localRotation = body.transform.localRotation;
            go.transform.localScale = body.transform.localScale;

            SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMaterial = mat;
            // The overlay does not cast shadows, so a second shadow on top of the body's own is
            // avoided.
            smr.shadowCastingMode = ShadowCastingMode.Off;
            smr.receiveShadows = true;
            smr.updateWhenOffscreen = body.updateWhenOffscreen;
            smr.quality = body.quality;
            smr.lightProbeUsage = body.lightProbeUsage;
            smr.reflectionProbeUsage = body.reflectionProbeUsage;

            return new SlotInstance { Go = go, Renderer = smr, Material = mat, ShaderVersion = _shaderVersion };
        }

        private static void DestroySlot(SlotInstance s)
        {
            if (s == null) return;
            // Go leva o Renderer junto, o renderer do corpo nunca é mexido
            if (s.Go != null) Destroy(s.Go);
            if (s.Mesh != null) Destroy(s.Mesh);
            if (s.Material != null) Destroy(s.Material);
            if (s.OwnedTex != null) Destroy(s.OwnedTex);
        }

        private void RefreshLod()
        {
            try { UpdateLodgroupMethod?.Invoke(m_vis, null); }
            catch (Exception e) { Plugin.Log.LogDebug("UpdateLodgroup: " + e.Message); }
        }

        /// <summary>
        /// Esconde as tatuagens debaixo da armadura equipada, conforme a configuração.
        /// </summary>
        private void UpdateVisibility()
        {
            if (m_slots.Count == 0)
                return;
            // enquanto tá editando mostra tudo, mesmo debaixo da armadura
            bool editing = TattooPanel.IsEditing(m_player);
            // Any equipped item hash other than 0 counts as armor in that part.
            bool hideChest = !editing && Plugin.CfgHideUnderChestArmor.Value && SafeHash(ChestHashRef) != 0;
            bool hideFace = !editing && Plugin.CfgHideFaceUnderHelmet.Value && SafeHash(HelmetHashRef) != 0;
            bool hideLegs = !editing && Plugin.CfgHideLegsUnderLegArmor.Value && SafeHash(LegHashRef) != 0;
            foreach (KeyValuePair<TattooSlot, SlotInstance> kv in m_slots)
            {
                if (kv.Value.Renderer == null) continue;
                // The face follows the helmet, legs follow leg armor, and every other slot follows
                // chest armor.
                bool hide = kv.Key == TattooSlot.Face ? hideFace
                    : TattooSet.IsLeg(kv.Key) ? hideLegs : hideChest;
                // The renderer is written only when its state actually changes.
                if (kv.Value.Renderer.enabled == hide)
                    kv.Value.Renderer.enabled = !hide;
            }
        }

        // outra versão do jogo pode mudar os nomes dos campos
        private int SafeHash(AccessTools.FieldRef<VisEquipment, int> r) { try { return r(m_vis); } catch { return 0; } }

        // material próprio com recorte de alpha
        private static Material CreateMaterial(SkinnedMeshRenderer body)
        {
            Shader shader = FindShader();
            if (shader != null)
            {
                Material m = new Material(shader) { name = "ValheimTattoo_Mat" };
                m.SetFloat("_Mode", 1f);               // Cutout
                m.SetInt("_SrcBlend", (int)BlendMode.One);
                m.SetInt("_DstBlend", (int)BlendMode.Zero);
                m.SetInt("_ZWrite", 1);
                m.EnableKeyword("_ALPHATEST_ON");
                m.DisableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.SetFloat("_Cutoff", Cutoff);
                m.SetFloat("_Glossiness", 0.2f);
                m.SetFloat("_Metallic", 0f);
                m.SetOverrideTag("RenderType", "TransparentCutout");
                // logo depois da fila alpha-tested (2450), por cima do corpo
                m.renderQueue = 2451;
                return m;
            }

            // último caso: copia o material do corpo
            if (body.sharedMaterial != null)
            {
                Material copy = new Material(body.sharedMaterial) { name = "ValheimTattoo_Mat" };
                // A white skin color keeps the copied body shader from tinting the drawing with
                // the skin tone before SetTint runs.
                copy.SetColor("_SkinColor", Color.white);
                // sem as texturas de roupa do corpo, senão a roupa seria pintada por cima do desenho
                copy.SetTexture("_ChestTex", Texture2D.blackTexture);
                copy.SetTexture("_LegsTex", Texture2D.blackTexture);
                copy.SetFloat("_Cutoff", Cutoff);
                copy.renderQueue = 2451;
                Plugin.Log.LogWarning("Shader Standard não encontrado, usando o shader do corpo (pode ficar diferente).");
                return copy;
            }
            return null;
        }

        /// <summary>
        /// Procura o shader "Standard" usado pelos materiais do jogo com recorte de alpha,
        /// tentando de novo a cada 10s enquanto não confirmar.
        /// </summary>
        private static Shader FindShader()
        {
            if (_shader != null && _shaderVerified) return _shader;
            // Searches are throttled to once every 10 s; in between, the current shader is
            // returned, which may be provisional or null.
            if (Time.unscaledTime < _nextShaderSearch) return _shader;
            _nextShaderSearch = Time.unscaledTime + 10f;

            // procura entre todos os materiais carregados os "Standard" com _ALPHATEST_ON
            Shader vanilla = null;
            int bestCount = 0;
            try
            {
                Dictionary<Shader, int> seen = new Dictionary<Shader, int>();
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m == null) continue;
                    Shader sh = m.shader;
                    if (sh == null || sh.name != "Standard" || !sh.isSupported) continue;
                    if (!m.IsKeywordEnabled("_ALPHATEST_ON")) continue;
                    // Shaders are counted per instance, so when several shaders share the name
                    // "Standard", the one used by the most alpha-tested materials is chosen.
                    if (!seen.TryGetValue(sh, out int c)) seen[sh] = 1; else seen[sh] = c + 1;
                }
                // pega o que aparece em mais materiais
                foreach (KeyValuePair<Shader, int> kv in seen)
                    if (kv.Value > bestCount) { vanilla = kv.Key; bestCount = kv.Value; }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Procura de shader: " + e.Message); }
            // Only a shader found on a game material counts as verified; the fallbacks below keep
            // the search going.
            bool found = vanilla != null;
            if (vanilla == null)
            {
                foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
                    if (s != null && s.name == "Standard" && s.isSupported && HasKeyword(s, "_ALPHATEST_ON"))
                    { vanilla = s; break; }
            }
            // nenhum shader carregado serviu, usa o Standard do Unity como provisório
            if (vanilla == null)
            {
                Shader s = Shader.Find("Standard");
                if (s != null && s.isSupported) vanilla = s;
            }
            if (vanilla != _shader)
            {
                _shader = vanilla;
                _shaderVersion++;
                Plugin.Log.LogInfo(vanilla != null
                    ? $"Shader da tatuagem: {vanilla.name} ({(found ? $"o mesmo de {bestCount} materiais vanilla com recorte" : "provisório, procurando o do jogo")})"
                    : "Shader Standard não encontrado ainda, usando o do corpo.");
            }
            // An unverified result leaves _shaderVerified false, so LateUpdate calls this again
            // after the throttle.
            _shaderVerified = found;
            return _shader;
        }

        // se não der pra perguntar ao shader, aceita
        private static bool HasKeyword(Shader sh, string keyword)
        {
            try
            {
                // If keyword lookup is unavailable or throws, the shader is accepted, as the catch
                // below shows.
                return sh.keywordSpace.FindKeyword(keyword).isValid;
            }
            catch { return true; }
        }
    }
}
