/*
 * Adds a tattoo editor panel to the game's character customization screen and keeps it alive
 * through a per-frame PostUpdate call made after the PlayerCustomizaton component updates. A
 * session starts when the component or player changes, or when more than two frames pass without
 * an update. At that point the player's tattoo data string is saved as a snapshot and parsed into
 * a working TattooSet. The panel is built once per component by cloning the vanilla slider, arrow
 * buttons and text style, cached, and placed beside the vanilla wooden frame on every frame. Arrow
 * and slider handlers edit the entry of the current slot and write the whole set back to the
 * player at once; OnCancel restores the snapshot, while OnApply keeps the edits. All state is
 * static, so only one editing session exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimTattoos
{
    // Painel de tatuagens no ecrã de personalização. Filho direto do painel
    // raiz do vanilla (fora dos layouts), posicionado ao lado do quadro de
    // madeira a cada frame. Reconstruído para cada PlayerCustomizaton novo.
    internal static class TattooPanel
    {
        /// <summary>
        /// The rows fit this height. Title at y -18, selectors at -60 and -100, the 118-unit
        /// preview at -142, then six rows 31 apart from -272, and the zoom row 6 lower at -465. The
        /// zoom slider's bottom is therefore at about -493, inside the 504 height.
        /// </summary>
        private const float PanelWidth = 330f;
        private const float PanelHeight = 504f;

        // Índice da linha do zoom de câmara (último slider).
        private const int ZoomIndex = 6;

        // Cor do preenchimento de cada slider.
        private static readonly Color[] FillTints =
        {
            new Color(0.85f, 0.2f, 0.18f), // vermelho
            new Color(0.25f, 0.75f, 0.3f), // verde
            new Color(0.25f, 0.45f, 0.9f), // azul
            new Color(0.95f, 0.85f, 0.6f), // tamanho
            new Color(0.95f, 0.85f, 0.6f), // ↕
            new Color(0.95f, 0.85f, 0.6f), // ↔
            new Color(0.75f, 0.85f, 0.95f), // zoom
        };
        /// <summary>
        /// Screen-pixel gap between the panel and the wooden frame, also used as the margin that
        /// keeps the panel off the screen's top and bottom edges.
        /// </summary>
        private const float GapPx = 10f;

        /// <summary>
        /// One UI per customization component. A null value marks a build that failed, so Ensure
        /// does not retry it every frame.
        /// </summary>
        private static readonly Dictionary<PlayerCustomizaton, UI> Cache = new Dictionary<PlayerCustomizaton, UI>();
        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused by every TryGetScreenRect call instead of
        /// allocating a new array.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Resolved by name through Harmony's AccessTools; if it resolves to null, GetPlayer
        /// returns null and PostUpdate does nothing.
        /// </summary>
        private static readonly MethodInfo GetPlayerMethod = AccessTools.Method(typeof(PlayerCustomizaton), "GetPlayer");

        /// <summary>
        /// Component of the current session; EndSession sets it to null.
        /// </summary>
        private static PlayerCustomizaton _pc;
        private static Player _player;
        /// <summary>
        /// Working copy that the handlers edit; Commit serializes it back to the player after each
        /// change.
        /// </summary>
        private static TattooSet _set = new TattooSet();
        /// <summary>
        /// Player data as it was at session start, written back by OnCancel.
        /// </summary>
        private static string _snapshot;
        /// <summary>
        /// Index into TattooSet.AllSlots. EndSession does not reset it, so the last chosen slot
        /// carries over to the next session.
        /// </summary>
        private static int _slotIndex = 1;
        /// <summary>
        /// True while SyncUI writes slider values, so OnSlider ignores any change raised during
        /// that write.
        /// </summary>
        private static bool _syncing;

        // Último frame em que o painel foi atualizado — serve para detectar
        // abertura do menu, troca de jogador e fim de sessão.
        private static int _lastFrame = -100;

        // Painel deixou de ser atualizado (contador parou) -> esconde.
        private class PanelWatcher : MonoBehaviour
        {
            /// <summary>
            /// Runs after the Update in which PostUpdate is called. If PostUpdate last ran at frame
            /// 100, then by frame 103 the gap is 3 and the panel hides itself; the next PostUpdate
            /// activates it again.
            /// </summary>
            private void LateUpdate()
            {
                if (Time.frameCount - _lastFrame > 2)
                    gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// References to the built objects. Sliders and Labels are indexed by row, 0 to 6, in the
        /// same order as FillTints.
        /// </summary>
        private class UI
        {
            public RectTransform Root;
            public RectTransform Wood;
            public readonly Slider[] Sliders = new Slider[7];
            public readonly TMP_Text[] Labels = new TMP_Text[7];
            public TMP_Text SlotLabel;
            public TMP_Text TattooLabel;
            public RawImage Preview;
        }

        /// <summary>
        /// Current slot, looked up in AllSlots through _slotIndex.
        /// </summary>
        private static TattooSlot Slot => TattooSet.AllSlots[_slotIndex];

        /// <summary>
        /// EditingPlayer stays set after the panel stops updating, until EndSession runs; IsEditing
        /// also checks how recent the last update was.
        /// </summary>
        internal static Player EditingPlayer => _player;

        internal static TattooSlot CurrentSlot => Slot;

        // Enquanto uma tatuagem está em edição para este jogador. Expira com os
        // frames: quando o painel deixa de ser atualizado, o dado guardado vence.
        internal static bool IsEditing(Player p)
        {
            // Uses the same two-frame tolerance as PanelWatcher and the session-start test, so all
            // three agree on when a session has lapsed.
            return p != null && p == _player && _pc != null && Time.frameCount - _lastFrame <= 2;
        }

        // O próprio estado visual do painel do vanilla — a fonte da verdade.
        private static bool PanelActive(PlayerCustomizaton pc)
        {
            // A null component counts as inactive.
            if (pc == null)
                return false;
            // Prefers the visibility of the vanilla root panel and falls back to the component's
            // enabled state when no root panel is assigned.
            if (pc.m_rootPanel != null)
                return pc.m_rootPanel.activeInHierarchy;
            return pc.isActiveAndEnabled;
        }

        private static Player GetPlayer(PlayerCustomizaton pc)
        {
            if (pc == null || GetPlayerMethod == null)
                return null;
            try
            {
                // A failed invoke, or a result that is not a Player, yields null, and the frame is
                // skipped.
                return GetPlayerMethod.Invoke(pc, null) as Player;
            }
            catch
            {
                return null;
            }
        }

        // Chamado a cada frame depois da atualização do PlayerCustomizaton.
        // Com o menu aberto mantém-se ativo todos os frames.
        internal static void PostUpdate(PlayerCustomizaton pc)
        {
            // Returns before _lastFrame is updated. While the menu is closed the frame gap
            // therefore grows, which lets the watcher hide the panel and makes the next opening a
            // new session.
            if (!PanelActive(pc))
                return;

            Player player = GetPlayer(pc);
            if (player == null)
                return;

            // For example, if the menu was last updated at frame 500 and is reopened at frame 800,
            // the gap is 300, which is more than 2, so a fresh snapshot is taken even for the same
            // component and player.
            bool sessionStart = pc != _pc || player != _player ||
                                Time.frameCount - _lastFrame > 2;
            if (sessionStart)
            {
                _pc = pc;
                _player = player;
                TattooCamera.Reset();
                // The raw string is kept so that cancelling can restore it exactly, apart from the
                // parsed and edited copy.
                _snapshot = TattooSet.GetPlayerData(player);
                _set = TattooSet.Parse(_snapshot);
                // When the remembered slot is empty but other slots hold tattoos, the panel jumps
                // to the slot of the first key in Entries so that an existing tattoo is shown.
                if (_set.Entries.Count > 0 && _set.Get(Slot) == null)
                    _slotIndex = System.Array.IndexOf(TattooSet.AllSlots,
                        _set.Entries.Keys.First());
            }
            // Set after the session test, so that the test compares against the previous update's
            // frame.
            _lastFrame = Time.frameCount;

            UI ui = Ensure(pc);
            if (ui == null)
            {
                // Construção falhou — deixa o vanilla sozinho nesta sessão.
                return;
            }

            // Turns the panel back on after PanelWatcher has hidden it.
            if (!ui.Root.gameObject.activeSelf)
                ui.Root.gameObject.SetActive(true);

            // A full resync happens only at session start; after that, the change handlers resync
            // whatever they touched.
            if (sessionStart)
                SyncUI(ui);

            // Runs every frame because the wooden frame's screen rect can change with resolution
            // or layout.
            Position(ui);

            TattooCamera.Tick();

            // Mantém o slider de zoom alinhado com o zoom alvo da câmara.
            Slider zoom = ui.Sliders[ZoomIndex];
            // Follows zoom changes made outside the slider. SetValueWithoutNotify avoids passing
            // the value back into the TargetZoom listener, and the 0.001 threshold skips writes
            // that change nothing.
            if (zoom != null && Mathf.Abs(zoom.value - TattooCamera.TargetZoom) > 0.001f)
                zoom.SetValueWithoutNotify(TattooCamera.TargetZoom);
        }

        /// <summary>
        /// Commit has already written every edit to the player, so cancelling has to write the
        /// snapshot back and mark the renderer dirty to show the old tattoos.
        /// </summary>
        internal static void OnCancel()
        {
            if (_player != null && _snapshot != null)
            {
                TattooSet.SetPlayerData(_player, _snapshot);
                TattooRenderer.Of(_player)?.MarkDirty();
            }
            EndSession();
        }

        /// <summary>
        /// The player is captured first because EndSession clears _player; the data has already
        /// been committed, so only a redraw is requested.
        /// </summary>
        internal static void OnApply()
        {
            Player player = _player;
            EndSession();
            TattooRenderer.Of(player)?.MarkDirty();
        }

        /// <summary>
        /// Resetting _lastFrame to -100 makes IsEditing false at once and forces a new session on
        /// the next PostUpdate. _set and _slotIndex are left as they are.
        /// </summary>
        private static void EndSession()
        {
            _pc = null;
            _player = null;
            _snapshot = null;
            _lastFrame = -100;
        }

        /// <summary>
        /// Serializes the whole set on every change, so the player's stored data always matches
        /// what the panel shows.
        /// </summary>
        private static void Commit()
        {
            if (_player == null)
                return;
            TattooSet.SetPlayerData(_player, _set.Serialize());
            TattooRenderer.Of(_player)?.MarkDirty();
        }

        private static void ChangeSlot(int dir)
        {
            int n = TattooSet.AllSlots.Length;
            // Double modulo wraps in both directions. With n slots, index 0 and dir -1 give ((-1 %
            // n) + n) % n = n - 1, and index n - 1 with dir +1 gives 0.
            _slotIndex = ((_slotIndex + dir) % n + n) % n;
            if (_pc != null && Cache.TryGetValue(_pc, out UI ui))
                SyncUI(ui);
        }

        // Ciclo: nenhuma → cada tatuagem na ordem da pasta → volta a nenhuma.
        private static void ChangeTattoo(int dir)
        {
            // With an empty library the selector does nothing, and the slot keeps whatever entry
            // it has.
            int count = TattooLibrary.Count;
            if (count == 0)
                return;

            TattooEntry current = _set.Get(Slot);
            // "None" is position -1, so i ranges from -1 to count - 1. With count 3: the last
            // tattoo (2) + 1 gives 3, which wraps to -1 (none); none - 1 gives -2, which wraps to
            // 2.
            int i = (current != null ? TattooLibrary.IndexOf(current.Id) : -1) + dir;
            if (i >= count)
                i = -1;
            if (i < -1)
                i = count - 1;

            if (i == -1)
            {
                // Choosing "none" deletes the slot's entry, so the sliders for that slot become
                // disabled on the next SyncUI.
                _set.Entries.Remove(Slot);
            }
            else
            {
                bool createdNew = current == null;
                if (createdNew)
                {
                    current = new TattooEntry();
                    _set.Entries[Slot] = current;
                }

                // Worked out before Id is overwritten, because it describes the previous tattoo.
                bool wasColored = !createdNew && TattooLibrary.IsColored(current.Id);
                current.Id = TattooLibrary.IdAt(i);

                if (TattooLibrary.IsColored(current.Id))
                {
                    // Pintura nova começa no branco; ao trocar entre pinturas,
                    // a cor segue.
                    if (createdNew || !wasColored)
                        current.Color = Color.white;
                }
                else if (createdNew || wasColored)
                {
                    // Desenho de pele novo (ou vindo de uma pintura): herda a cor
                    // de outro desenho de pele já no corpo; sem nenhum, o padrão.
                    var onBody = _set.Entries
                        .Where(kv => kv.Key != Slot && !TattooLibrary.IsColored(kv.Value.Id))
                        .Select(kv => kv.Value);
                    // Takes the first other skin design in the dictionary's enumeration order;
                    // colored paintings and the current slot are excluded.
                    var same = onBody.FirstOrDefault();
                    // With no other skin design on the body, the color falls back to whatever a
                    // fresh TattooEntry starts with.
                    current.Color = same != null ? same.Color : new TattooEntry().Color;
                }
            }

            // Commits before resyncing, so the player's data is already updated when the labels
            // and preview change.
            Commit();
            if (_pc != null && Cache.TryGetValue(_pc, out UI ui))
                SyncUI(ui);
        }

        private static void OnSlider(int index, float value)
        {
            // Ignores changes raised while SyncUI is writing values.
            if (_syncing)
                return;
            TattooEntry entry = _set.Get(Slot);
            // An empty slot has nothing to edit; its sliders are non-interactable in that case
            // anyway.
            if (entry == null)
                return;

            // Color is a struct, so the channel is changed on a copy and the copy is assigned back
            // to the entry.
            Color c = entry.Color;
            switch (index)
            {
                case 0: c.r = value; entry.Color = c; break;
                case 1: c.g = value; entry.Color = c; break;
                case 2: c.b = value; entry.Color = c; break;
                case 3: entry.Scale = value; break;
                case 4: entry.OffsetV = value; break;
                case 5: entry.OffsetH = value; break;
            }
            Commit();

            // Only the preview is refreshed during a drag; labels and the other sliders do not
            // depend on these values.
            if (_pc != null && Cache.TryGetValue(_pc, out UI ui))
                UpdatePreview(ui, entry);
        }

        private static void SyncUI(UI ui)
        {
            TattooEntry entry = _set.Get(Slot);

            ui.SlotLabel.text = Loc.SlotName(Slot);
            if (entry == null)
                ui.TattooLabel.text = Loc.None;
            else
            {
                int i = TattooLibrary.IndexOf(entry.Id);
                // Shows, for example, "Name  (2/5)" with the count in smaller text; an id not
                // found in the library shows its name alone.
                ui.TattooLabel.text = i >= 0
                    ? $"{TattooLibrary.DisplayName(entry.Id)}  <size=70%>({i + 1}/{TattooLibrary.Count})</size>"
                    : TattooLibrary.DisplayName(entry.Id);
            }

            string[] names = Loc.SliderNames(Slot);
            // An empty slot shows black, scale 1 and zero offsets on its disabled sliders.
            float[] values = entry != null
                ? new[] { entry.Color.r, entry.Color.g, entry.Color.b, entry.Scale, entry.OffsetV, entry.OffsetH }
                : new[] { 0f, 0f, 0f, 1f, 0f, 0f };

            // The finally block clears the flag even if setting a slider throws, so OnSlider
            // cannot stay blocked.
            _syncing = true;
            try
            {
                for (int i = 0; i < ZoomIndex; i++)
                {
                    if (ui.Labels[i] != null)
                        ui.Labels[i].text = names[i];
                    if (ui.Sliders[i] != null)
                    {
                        ui.Sliders[i].SetValueWithoutNotify(values[i]);
                        ui.Sliders[i].interactable = entry != null;
                    }
                }
            }
            finally
            {
                _syncing = false;
            }

            // Zoom standalone — não depende de haver tatuagem no slot.
            if (ui.Labels[ZoomIndex] != null)
                ui.Labels[ZoomIndex].text = Loc.Zoom;
            // Zoom stays usable even when the slot has no tattoo, because it moves the camera and
            // not an entry.
            if (ui.Sliders[ZoomIndex] != null)
            {
                ui.Sliders[ZoomIndex].interactable = true;
                ui.Sliders[ZoomIndex].SetValueWithoutNotify(TattooCamera.TargetZoom);
            }

            UpdatePreview(ui, entry);
        }

        private static void UpdatePreview(UI ui, TattooEntry entry)
        {
            if (ui.Preview == null)
                return;
            // With no entry, or no texture for its id, the RawImage is turned off and only the
            // skin-colored square shows.
            Texture2D tex = entry != null ? TattooLibrary.Get(entry.Id) : null;
            ui.Preview.texture = tex;
            ui.Preview.enabled = tex != null;
            if (entry != null)
            {
                Color c = entry.Color;
                // Alpha is forced to 1 so the preview stays opaque whatever alpha the entry's
                // color has.
                c.a = 1f;
                ui.Preview.color = c;
            }
        }

        // Cria o painel na primeira vez que um menu abre. Null quando a
        // construção falhou.
        private static UI Ensure(PlayerCustomizaton pc)
        {
            // A cached null, or a root that Unity has destroyed, returns null without a rebuild.
            if (Cache.TryGetValue(pc, out UI cached))
                return cached != null && cached.Root != null ? cached : null;

            // Destroyed components compare equal to null through Unity's overloaded ==, so their
            // keys are pruned; ToList copies the keys first so the dictionary is not changed while
            // it is being enumerated.
            foreach (PlayerCustomizaton stale in Cache.Keys.Where(k => k == null).ToList())
                Cache.Remove(stale);
            // Records the null placeholder before building, so a build that throws stays recorded
            // as failed.
            Cache[pc] = null;

            try
            {
                cached = Build(pc);
                Cache[pc] = cached;
                if (cached != null)
                    Plugin.Log.LogInfo("Painel de tatuagens criado (quadro: " +
                        (cached.Wood != null ? cached.Wood.name : "nenhum") + ").");
                return cached;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Não deu pra criar o painel de tatuagens: {e}");
                return null;
            }
        }

        private static UI Build(PlayerCustomizaton pc)
        {
            // The hair tone slider is the clone template and falls back to hair level. Throwing
            // here is caught by Ensure and marks the build as failed.
            Slider vanilla = pc.m_hairTone != null ? pc.m_hairTone : pc.m_hairLevel;
            if (vanilla == null)
                throw new Exception("slider vanilla não encontrado");

            // rootPanel, nunca o transform do componente (nome "PlayerCustomizaton").
            RectTransform panel = (pc.m_rootPanel != null
                ? pc.m_rootPanel.gameObject
                : pc.gameObject).transform as RectTransform;
            // Used when the chosen object has no RectTransform.
            if (panel == null)
                panel = vanilla.transform.parent as RectTransform; // fallback
            if (panel == null)
                throw new Exception("painel sem RectTransform");

            // May be null; MakeText then falls back to a fixed warm text color with the default
            // font.
            TMP_Text tmpl = FindTextTemplate(pc, vanilla);
            // Setas no estilo do vanilla: clones dos botões de cabelo (ou de
            // barba), com os callbacks substituídos pelos nossos.
            Button arrowL = FindButton(pc, "OnHairLeft") ?? FindButton(pc, "OnBeardLeft");
            Button arrowR = FindButton(pc, "OnHairRight") ?? FindButton(pc, "OnBeardRight");

            UI ui = new UI();
            // Looked up before the panel exists. FindWood also skips images whose names start with
            // the panel's prefix.
            ui.Wood = FindWood(pc, vanilla);

            var go = new GameObject("ValheimTattoos_Panel", typeof(RectTransform));
            go.transform.SetParent(panel, false);
            // ignoreLayout keeps any layout group on the parent from moving or resizing the panel;
            // Position places it instead.
            var le = go.AddComponent<LayoutElement>();
            le.ignoreLayout = true;
            // Vigia: se o painel deixa de ser atualizado, esconde-se sozinho.
            go.AddComponent<PanelWatcher>();
            ui.Root = (RectTransform)go.transform;
            // Center anchors are only a starting point; Position overwrites the world position
            // every frame.
            ui.Root.anchorMin = ui.Root.anchorMax = new Vector2(0.5f, 0.5f);
            ui.Root.sizeDelta = new Vector2(PanelWidth, PanelHeight);
            ui.Root.SetAsLastSibling(); // desenha por cima dos irmãos

            // Fundo: copia o sprite do quadro de madeira do vanilla, se houver.
            var bg = go.AddComponent<Image>();
            Image woodImage = ui.Wood != null ? ui.Wood.GetComponent<Image>() : null;
            // Copies the wood frame's sprite, slicing mode, tint and material so the background
            // matches; without a sprite, a dark translucent brown is used.
            if (woodImage != null && woodImage.sprite != null)
            {
                bg.sprite = woodImage.sprite;
                bg.type = woodImage.type;
                bg.color = woodImage.color;
                bg.material = woodImage.material;
                bg.pixelsPerUnitMultiplier = woodImage.pixelsPerUnitMultiplier;
            }
            else
            {
                bg.color = new Color(0.13f, 0.1f, 0.07f, 0.93f);
            }

            // Top edge of the next row, measured downward from the panel's top, because Place
            // anchors children at the top center.
            float y = -18f;

            TMP_Text title = MakeText(ui.Root, tmpl, 26f, TextAlignmentOptions.Center,
                new Vector2(0f, y), new Vector2(300f, 34f));
            title.text = Loc.Title;
            title.fontStyle = FontStyles.Bold;
            y -= 42f;

            ui.SlotLabel = MakeSelector(ui.Root, tmpl, arrowL, arrowR, y,
                () => ChangeSlot(-1), () => ChangeSlot(1));
            y -= 40f;

            ui.TattooLabel = MakeSelector(ui.Root, tmpl, arrowL, arrowR, y,
                () => ChangeTattoo(-1), () => ChangeTattoo(1));
            y -= 42f;

            // Pré-visualização: quadrado cor de pele com a tatuagem por cima.
            RectTransform previewBox = new GameObject("Preview", typeof(RectTransform)).GetComponent<RectTransform>();
            previewBox.SetParent(ui.Root, false);
            // 118-unit square; the inner tattoo image is inset 4 units on each side, which leaves
            // 110 by 110.
            Place(previewBox, new Vector2(0f, y), new Vector2(118f, 118f));
            previewBox.gameObject.AddComponent<Image>().color = new Color(0.86f, 0.71f, 0.58f, 1f);

            RectTransform inner = new GameObject("Tattoo", typeof(RectTransform)).GetComponent<RectTransform>();
            inner.SetParent(previewBox, false);
            inner.anchorMin = Vector2.zero;
            inner.anchorMax = Vector2.one;
            inner.offsetMin = new Vector2(4f, 4f);
            inner.offsetMax = new Vector2(-4f, -4f);
            ui.Preview = inner.gameObject.AddComponent<RawImage>();
            // The preview is display only and does not take clicks.
            ui.Preview.raycastTarget = false;

            // Moves past the 118-unit preview plus a 12-unit gap.
            y -= 130f;

            // Seis sliders e o zoom: cópias do slider de cabelo do vanilla.
            for (int i = 0; i < 7; i++)
            {
                // A copy of the loop variable is made per iteration, because lambdas capturing i
                // directly would all see its final value of 7.
                int idx = i;
                if (i == ZoomIndex)
                    y -= 6f; // respiro antes do slider de zoom
                TMP_Text lbl = MakeText(ui.Root, tmpl, 18f, TextAlignmentOptions.MidlineLeft,
                    new Vector2(-95f, y), new Vector2(100f, 26f));
                ui.Labels[i] = lbl;

                GameObject sliderGo = UnityEngine.Object.Instantiate(vanilla.gameObject, ui.Root, false);
                sliderGo.name = "Slider_" + i;
                // The template may be inactive, so the clone is switched on explicitly.
                sliderGo.SetActive(true);
                StripLocalize(sliderGo);

                RectTransform rt = (RectTransform)sliderGo.transform;
                // Keeps the clone's own height, capped at 28; a height of 4 or less falls back to
                // 20. For example, a height of 40 becomes 28.
                float sh = rt.rect.height > 4f ? Mathf.Min(rt.rect.height, 28f) : 20f;
                // Labels span x -145 to -45 and sliders span -42 to 138, so both stay inside the
                // panel's ±165 half width.
                Place(rt, new Vector2(48f, y - 1f), new Vector2(180f, sh));
                rt.pivot = new Vector2(0.5f, 1f);

                Slider slider = sliderGo.GetComponent<Slider>();
                // A new event drops every vanilla listener, persistent ones included, before our
                // own listener is added.
                slider.onValueChanged = new Slider.SliderEvent();
                slider.wholeNumbers = false;
                // Scale goes from 0.4 to 2.0 and offsets from -1 to 1; color channels and zoom go
                // from 0 to 1.
                switch (i)
                {
                    case 3:
                        slider.minValue = 0.4f;
                        slider.maxValue = 2.0f;
                        break;
                    case 4:
                    case 5:
                        slider.minValue = -1f;
                        slider.maxValue = 1f;
                        break;
                    default:
                        slider.minValue = 0f;
                        slider.maxValue = 1f;
                        break;
                }
                if (i == ZoomIndex)
                    slider.onValueChanged.AddListener(v => TattooCamera.TargetZoom = v);
                else
                    slider.onValueChanged.AddListener(v => OnSlider(idx, v));
                ReattachSfx(sliderGo);

                // O preenchimento ganha a cor da sua linha.
                if (slider.fillRect != null)
                {
                    Image fill = slider.fillRect.GetComponent<Image>();
                    if (fill != null)
                        fill.color = FillTints[i];
                }

                ui.Sliders[i] = slider;
                // Rows sit 31 units apart.
                y -= 31f;
            }

            return ui;
        }

        // Seletor de uma linha: rótulo ao centro com setas nas pontas.
        private static TMP_Text MakeSelector(RectTransform root, TMP_Text template, Button leftT, Button rightT,
            float y, Action onLeft, Action onRight)
        {
            TMP_Text label = MakeText(root, template, 20f, TextAlignmentOptions.Center,
                new Vector2(0f, y), new Vector2(220f, 32f));
            // Arrows centered at ±131 with a width of 32 have their outer edges at ±147, inside
            // the panel's ±165.
            MakeArrow(root, leftT, template, "<", new Vector2(-131f, y), onLeft);
            MakeArrow(root, rightT, template, ">", new Vector2(131f, y), onRight);
            return label;
        }

        private static void MakeArrow(RectTransform root, Button template, TMP_Text textTemplate, string fallbackText,
            Vector2 pos, Action onClick)
        {
            GameObject go;
            Button button;
            if (template != null)
            {
                go = UnityEngine.Object.Instantiate(template.gameObject, root, false);
                go.SetActive(true);
                StripLocalize(go);
                button = go.GetComponent<Button>();
                // The new event drops the vanilla button's persistent listeners, such as its hair
                // or beard change call.
                button.onClick = new Button.ButtonClickedEvent(); // sem os callbacks do vanilla
                button.interactable = true;

                RectTransform rt = (RectTransform)go.transform;
                Vector2 size = rt.rect.size;
                // Sizes outside 8 to 80 units, for example from a clone that was never laid out,
                // fall back to 32 by 32.
                if (size.x < 8f || size.y < 8f || size.x > 80f || size.y > 80f)
                    size = new Vector2(32f, 32f);
                Place(rt, pos, size);
                rt.pivot = new Vector2(0.5f, 1f);
            }
            else
            {
                // Sem botão do vanilla: caixinha escura com a seta dentro.
                go = new GameObject("Arrow", typeof(RectTransform));
                go.transform.SetParent(root, false);
                Place((RectTransform)go.transform, pos, new Vector2(32f, 32f));
                go.AddComponent<Image>().color = new Color(0.3f, 0.22f, 0.14f, 1f);
                button = go.AddComponent<Button>();
                TMP_Text glyph = MakeText((RectTransform)go.transform, textTemplate, 22f, TextAlignmentOptions.Center,
                    Vector2.zero, new Vector2(32f, 32f));
                ((RectTransform)glyph.transform).anchorMin = ((RectTransform)glyph.transform).anchorMax = new Vector2(0.5f, 0.5f);
                ((RectTransform)glyph.transform).pivot = new Vector2(0.5f, 0.5f);
                ((RectTransform)glyph.transform).anchoredPosition = Vector2.zero;
                glyph.text = fallbackText;
            }

            button.onClick.AddListener(() => onClick());
            // Cloned buttons keep their own sound script, which is re-initialized; the fallback
            // box has none, so the click sound is added as a listener.
            if (template != null)
                ReattachSfx(go);
            else
                button.onClick.AddListener(VanillaClick.Play);
        }

        // Nos clones, os scripts de som (ButtonSfx / SliderSfx) são desligados
        // e religados para se reinicializarem no novo objeto.
        private static void ReattachSfx(GameObject go)
        {
            // Matched by type name, with no reference to the game's sound types. Only enabled
            // scripts are turned off and on, so their disable and enable handlers run on the
            // clone; disabled scripts stay disabled.
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (b == null)
                    continue;
                var type = b.GetType().Name;
                if (type != "ButtonSfx" && type != "SliderSfx")
                    continue;
                if (b.enabled)
                {
                    b.enabled = false;
                    b.enabled = true;
                }
            }
        }

        private static TMP_Text MakeText(RectTransform parent, TMP_Text template,
            float size, TextAlignmentOptions align, Vector2 pos, Vector2 dim)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.SetActive(false); // campos do TMP pegam o template antes do Awake
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (template != null)
            {
                t.font = template.font;
                t.fontSharedMaterial = template.fontSharedMaterial;
                t.color = template.color;
            }
            else
            {
                t.color = new Color(1f, 0.9f, 0.7f);
            }
            t.fontSize = size;
            // Auto-sizing shrinks text down to 10 and never grows it above the requested size;
            // long text ends in an ellipsis instead of wrapping.
            t.enableAutoSizing = true;
            t.fontSizeMin = 10f;
            t.fontSizeMax = size;
            t.alignment = align;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            Place((RectTransform)go.transform, pos, dim);
            go.SetActive(true);
            return t;
        }

        private static void Place(RectTransform rt, Vector2 pos, Vector2 size)
        {
            // Top-center anchor and pivot make pos.y the downward distance from the parent's top
            // edge, which is why callers pass negative y.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
        }

        private static TMP_Text FindTextTemplate(PlayerCustomizaton pc, Slider slider)
        {
            TMP_Text[] all = pc.GetComponentsInChildren<TMP_Text>(true);
            // First choice is a label that looks visible: it is outside the slider, has text, a
            // size of at least 14 and a font. Otherwise any text with a font under the component
            // is used, then any in the scene; the result can still be null.
            TMP_Text pick = all.FirstOrDefault(t => t != null
                && !t.transform.IsChildOf(slider.transform)
                && !string.IsNullOrEmpty(t.text)
                && t.fontSize >= 14f
                && t.font != null);
            return pick ?? all.FirstOrDefault(t => t != null && t.font != null)
                ?? UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                    .FirstOrDefault(t => t.font != null);
        }

        // Botão do vanilla cujo clique chama o método informado — a template
        // das setas (esquerda e direita são componentes distintos).
        private static Button FindButton(PlayerCustomizaton pc, string method)
        {
            foreach (Button b in pc.GetComponentsInChildren<Button>(true))
            {
                if (b == null)
                    continue;
                // Only persistent, editor-assigned listeners are counted; the first button in
                // hierarchy order that calls the named method is returned.
                int n = b.onClick.GetPersistentEventCount();
                for (int i = 0; i < n; i++)
                {
                    if (b.onClick.GetPersistentMethodName(i) == method)
                        return b;
                }
            }
            return null;
        }

        private static void StripLocalize(GameObject go)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Any component whose type name starts with this prefix is destroyed immediately,
                // so it is gone before the clone is used rather than at the end of the frame.
                if (mb != null && mb.GetType().Name.StartsWith("Localiz"))
                    UnityEngine.Object.DestroyImmediate(mb);
            }
        }

        // Encosta o painel ao lado do quadro do vanilla, do lado oposto ao da
        // metade do ecrã onde o quadro está; sem quadro, perto do canto
        // superior-esquerdo.
        private static void Position(UI ui)
        {
            RectTransform root = ui.Root;
            RectTransform canvasRect = root.parent as RectTransform;
            if (canvasRect == null)
                return;
            Camera cam = CanvasCamera(root);

            Vector2 screenPos;
            if (ui.Wood != null && ui.Wood.gameObject.activeInHierarchy
                && TryGetScreenRect(ui.Wood, out Rect woodRect))
            {
                // For example, on a 1920-wide screen a frame centered at x 1500 is in the right
                // half, so the panel's top-right corner goes 10 px left of the frame's left edge,
                // level with its top.
                bool onRight = woodRect.center.x > Screen.width * 0.5f;
                root.pivot = onRight ? new Vector2(1f, 1f) : new Vector2(0f, 1f);
                screenPos = onRight
                    ? new Vector2(woodRect.xMin - GapPx, woodRect.yMax)
                    : new Vector2(woodRect.xMax + GapPx, woodRect.yMax);
            }
            else
            {
                root.pivot = new Vector2(0f, 1f);
                // Without a visible frame, the panel's top-left corner sits 20 px from the left at
                // 85% of the screen height.
                screenPos = new Vector2(20f, Screen.height * 0.85f);
            }

            // The screen point is projected onto the parent's plane, and the panel moves only if
            // that projection succeeds.
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(canvasRect, screenPos, cam, out Vector3 world))
                root.position = world;

            // Mantém o painel dentro do ecrã na vertical.
            if (TryGetScreenRect(root, out Rect rect))
            {
                float dy = 0f;
                // For example, if the bottom edge lands at y 4, then dy is 6 and the panel moves
                // up 6 px; only vertical overflow is corrected.
                if (rect.yMin < GapPx)
                    dy = GapPx - rect.yMin;
                else if (rect.yMax > Screen.height - GapPx)
                    dy = Screen.height - GapPx - rect.yMax;
                // Shifts of half a pixel or less are ignored, so the panel does not jitter.
                if (Mathf.Abs(dy) > 0.5f && RectTransformUtility.ScreenPointToWorldPointInRectangle(
                    canvasRect, screenPos + new Vector2(0f, dy), cam, out Vector3 world2))
                    root.position = world2;
            }
        }

        // Quadro de madeira no qual o painel será posicionado: a maior imagem
        // que contém o slider do vanilla.
        private static RectTransform FindWood(PlayerCustomizaton pc, Slider slider)
        {
            // Returns null when the slider has no visible screen rect.
            if (!TryGetScreenRect(slider.transform as RectTransform, out Rect anchor))
                return null;

            // Sobe até o filho direto do canvas.
            Transform top = slider.transform;
            // Climbs to the child of the first Canvas above the slider, or to the hierarchy root
            // when there is none; its images are the candidates.
            while (top.parent != null && top.parent.GetComponent<Canvas>() == null)
                top = top.parent;

            RectTransform best = null;
            float bestArea = 0f;
            foreach (Image img in top.GetComponentsInChildren<Image>(true))
            {
                if (img == null || !img.gameObject.activeInHierarchy
                    || img.transform.IsChildOf(slider.transform)
                    || img.name.StartsWith("ValheimTattoos_")
                    || img.name.StartsWith("ValheimBarber_"))
                    continue;
                RectTransform rt = img.rectTransform;
                if (!TryGetScreenRect(rt, out Rect r))
                    continue;
                // Rects wider than 40% of the screen or taller than 95% are treated as full-screen
                // backgrounds and skipped.
                if (r.width > Screen.width * 0.4f || r.height > Screen.height * 0.95f)
                    continue;
                // A 4-pixel tolerance lets a slider that sits on a frame's border still count as
                // contained.
                if (anchor.xMin < r.xMin - 4f || anchor.xMax > r.xMax + 4f
                    || anchor.yMin < r.yMin - 4f || anchor.yMax > r.yMax + 4f)
                    continue; // o slider não cabe dentro deste retângulo
                float area = r.width * r.height;
                // Keeps the largest qualifying rect, which is the outermost frame around the
                // slider.
                if (area > bestArea)
                {
                    bestArea = area;
                    best = rt;
                }
            }
            return best;
        }

        /// <summary>
        /// Axis-aligned screen-pixel bounds of the four world corners; false for a null transform
        /// or a rect of 1 pixel or less in either dimension.
        /// </summary>
        private static bool TryGetScreenRect(RectTransform rt, out Rect rect)
        {
            rect = default;
            if (rt == null)
                return false;
            rt.GetWorldCorners(Corners);
            Camera cam = CanvasCamera(rt);
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector2 sp = RectTransformUtility.WorldToScreenPoint(cam, Corners[i]);
                minX = Mathf.Min(minX, sp.x);
                maxX = Mathf.Max(maxX, sp.x);
                minY = Mathf.Min(minY, sp.y);
                maxY = Mathf.Max(maxY, sp.y);
            }
            rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return rect.width > 1f && rect.height > 1f;
        }

        private static Camera CanvasCamera(Transform t)
        {
            Canvas canvas = t.GetComponentInParent<Canvas>();
            if (canvas == null)
                return null;
            canvas = canvas.rootCanvas;
            // The root canvas decides the render mode. Overlay canvases use a null camera, as
            // RectTransformUtility expects; the others use the canvas's world camera.
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }
    }
}
