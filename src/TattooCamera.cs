/*
 * Zooms the main camera onto the body part being tattooed and turns the character model so that
 * part faces the viewer. Tick runs once per frame: it reads the current slot and the mouse,
 * updates the targets for zoom, spin and pitch, smooths them, and rotates the player's visual
 * transform. OnPreCull moves Camera.main toward a framing around the slot's bone just before
 * culling and saves its pose. OnPostRender puts that pose back, so the game's own camera code
 * never sees the change. Harmony prefixes and finalizers on other mods undo the spin while those
 * mods rebuild the model and reapply it afterwards, and Shutdown removes the hooks and restores
 * both camera and model.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValheimTattoos
{
    internal static class TattooCamera
    {
        /// <summary>
        /// Normalised zoom goal in 0..1. At 0 the game's own view is kept; at 1 the camera sits
        /// MinDist from the focus. Each wheel notch moves it by WheelStep.
        /// </summary>
        internal static float TargetZoom;

        const float MinDist = 0.35f;
        const float MaxDist = 1.6f;
        const float WheelStep = 0.06f;
        const float PitchSpeed = 0.2f;
        const float MinPitch = -30f;
        const float MaxPitch = 55f;

        /// <summary>
        /// Reads the character's private m_visual field, which holds the model root that gets spun.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, GameObject> VisualRef =
            AccessTools.FieldRefAccess<Character, GameObject>("m_visual");

        /// <summary>
        /// Each smoothed value has a current value that gets applied, a target that input changes,
        /// and a velocity that SmoothDamp carries between frames; spin and pitch are in degrees.
        /// </summary>
        static float _zoom, _zoomVel;
        static float _pitch, _pitchTarget, _pitchVel;
        static float _spin, _spinTarget, _spinVel;
        /// <summary>
        /// _spun is the visual currently rotated and _spunOriginal is its rotation before spinning.
        /// Every spin is applied as original times a Y rotation, so restoring needs only the
        /// original.
        /// </summary>
        static Transform _spun;
        static Quaternion _spunOriginal;
        static float _spinSpeed = 4f;
        /// <summary>
        /// -1 matches no slot, so the first Tick after a reset always treats the slot as changed
        /// and loads its default angles.
        /// </summary>
        static TattooSlot _lastSlot = (TattooSlot)(-1);
        /// <summary>
        /// Frame of the last Tick. It keeps Tick from running twice in one frame and lets OnPreCull
        /// notice when Tick has stopped.
        /// </summary>
        static int _lastUpdateFrame = -100;

        static Vector3 _focus, _focusVel;
        /// <summary>
        /// While _hasFocus is false, the next framing snaps straight to the bone instead of gliding
        /// from a stale point.
        /// </summary>
        static bool _hasFocus, _dragging;

        /// <summary>
        /// Camera whose pose was changed this frame, with the pose to put back after rendering; a
        /// non-null value means a restore is pending.
        /// </summary>
        static Camera _applied;
        static Vector3 _savedPos;
        static Quaternion _savedRot;

        // O mod-irmão tem o seu próprio zoom da câmera: as duas coisas no mesmo pré-cull
        // brigam (um oscila, o outro não aplica). Quando ele está aberto, este fica mudo.
        static System.Reflection.PropertyInfo _hairEditorOpen;
        static bool _hairEditorSearched;

        /// <summary>
        /// The other editor's static Open property is looked up only once, and a failed lookup is
        /// remembered too. Any failure while reading it counts as closed.
        /// </summary>
        static bool OtherModOwnsCamera()
        {
            if (!_hairEditorSearched)
            {
                _hairEditorSearched = true;
                var t = AccessTools.TypeByName("ValheimHairstyles.HairEditor");
                if (t != null) _hairEditorOpen = AccessTools.Property(t, "Open");
            }
            if (_hairEditorOpen == null) return false;
            try { return _hairEditorOpen.GetValue(null, null) is bool b && b; }
            catch { return false; }
        }

        /// <summary>
        /// Maps each player transform to a table of bone name to bone transform, built once from
        /// the body mesh's bones.
        /// </summary>
        static readonly Dictionary<Transform, Dictionary<string, Transform>> BoneCache
            = new Dictionary<Transform, Dictionary<string, Transform>>();

        // ---- Compatibilidade ------------------------------------------------------------
        //
        // A câmera gira o modelo inteiro para mostrar a região para a câmera. Outros mods
        // que reconstroem o visual do personagem não podem medir ou gravar esse giro.
        //
        // Feito com Harmony nos mods CONHECIDOS, nomeados por string: não precisamos deles
        // para compilar, e cada um ausente (ou renomeado) é pulado.
        internal static void PatchCompat(Harmony h)
        {
            CompatPatch(h, "ValheimRacesFantasy.RaceVisuals", "Rebuild", "Instance_Prefix");
            CompatPatch(h, "ValheimHairstyles.HairSpace", "Create", "Vis_Prefix");
        }

        /// <summary>
        /// Patches the named method with the given prefix plus the shared finalizer, and only logs
        /// a warning if patching throws. A finalizer runs even when the patched method throws, so
        /// the spin is reapplied either way.
        /// </summary>
        static void CompatPatch(Harmony h, string type, string method, string prefix)
        {
            var t = AccessTools.TypeByName(type);
            var m = t != null ? AccessTools.DeclaredMethod(t, method) : null;
            if (m == null) return;
            try
            {
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(TattooCamera), prefix),
                    finalizer: new HarmonyMethod(typeof(TattooCamera), nameof(Respin_Finalizer)));
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Compatibilidade com " + type + " falhou: " + ex.Message);
            }
        }

        // Nossa rotação tem de sair ANTES de o outro mod medir ou gravar — caso contrário
        // ele anda com o que é o nosso giro, e fica. Só vale para o dono do modelo girado.
        static bool Unspin(Component owner)
        {
            // Acts only when the spun visual sits under the owner's root, so another character's
            // rebuild leaves our spin in place. The result becomes __state, which tells the
            // finalizer whether to spin again.
            if (_spun == null || owner == null || !_spun.IsChildOf(owner.transform.root)) return false;
            _spun.localRotation = _spunOriginal;
            return true;
        }

        static void Instance_Prefix(Component __instance, out bool __state) => __state = Unspin(__instance);
        /// <summary>
        /// Harmony fills vis from the patched method's argument of that name.
        /// </summary>
        static void Vis_Prefix(VisEquipment vis, out bool __state) => __state = Unspin(vis);

        static System.Exception Respin_Finalizer(System.Exception __exception, bool __state)
        {
            // Reapplies the current spin on top of whatever original rotation the other mod left
            // in place, which becomes the new original.
            if (__state && _spun != null)
            {
                _spunOriginal = _spun.localRotation;
                _spun.localRotation = _spunOriginal * Quaternion.Euler(0f, _spin, 0f);
            }
            return __exception;
        }

        static void RestoreSpin()
        {
            // Does nothing when no model is spun.
            if (_spun != null) _spun.localRotation = _spunOriginal;
            _spun = null;
        }

        // O modelo do personagem é um filho "Visual". Gira em Y (vertical).
        static Transform GetVisual(Player p)
        {
            // Uses the reflected field first; if it is null or reading it throws, falls back to a
            // child named Visual, which may itself be missing.
            if (p == null) return null;
            try
            {
                var v = VisualRef(p);
                if (v != null) return v.transform;
            }
            catch { }
            return p.transform.Find("Visual");
        }

        static void ApplySpin(Player p)
        {
            var v = GetVisual(p);
            // When the visual changes, for example a new player or a rebuilt model, the old one is
            // restored first and the new one's rotation is captured as its original. A spin is
            // therefore never baked into the saved original.
            if (v != _spun)
            {
                RestoreSpin();
                if (v == null) return;
                _spun = v;
                _spunOriginal = v.localRotation;
            }
            _spun.localRotation = _spunOriginal * Quaternion.Euler(0f, _spin, 0f);
        }

        internal static void Init()
        {
            // onPreCull and onPostRender bracket each camera's render, so the camera is moved only
            // while it draws.
            Camera.onPreCull += OnPreCull;
            Camera.onPostRender += OnPostRender;
        }

        internal static void Shutdown()
        {
            Camera.onPreCull -= OnPreCull;
            Camera.onPostRender -= OnPostRender;
            Restore();
            RestoreSpin();
        }

        /// <summary>
        /// Returns zoom, focus and spin state to neutral and un-spins the model. The camera pose is
        /// left alone, because Restore handles it.
        /// </summary>
        internal static void Reset()
        {
            TargetZoom = 0f;
            _zoom = _zoomVel = 0f;
            _hasFocus = false;
            _dragging = false;
            // Sem isto, reabrir logo após fechar (respawn) cairia no mesmo slot último e
            // não reaplicaria o giro padrão — tatuagem ficaria de costas.
            _lastSlot = (TattooSlot)(-1);
            _spinVel = 0f;
            _spinTarget = _spin = 0f;
            RestoreSpin();
        }

        internal static void Tick()
        {
            // Further calls in the same frame return here, so input and smoothing advance only
            // once per frame.
            if (_lastUpdateFrame == Time.frameCount) return;
            _lastUpdateFrame = Time.frameCount;

            // Unscaled time keeps the camera moving when game time is paused or slowed, and the
            // floor avoids a zero time step.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);

            // Aplica o giro padrão ao trocar de lado
            var curSlot = TattooPanel.CurrentSlot;
            if (curSlot != _lastSlot)
            {
                _lastSlot = curSlot;
                DefaultAngles(curSlot, out _spinTarget, out _pitchTarget);
            }

            if (!OtherModOwnsCamera())
            {
                // Wheel turns and button presses over UI elements belong to the panel, not to the
                // camera.
                bool uiHover = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

                // Roda = só zoom; girar é arrastar com o botão direito.
                float wheel = 0f;
                try { wheel = ZInput.GetMouseScrollWheel(); }
                catch { }

                // Only the wheel's sign matters. Each notch moves the target by 0.06, for example
                // from 0.5 to 0.56, and the result is clamped to 0..1.
                if (!uiHover && Mathf.Abs(wheel) > 0.001f)
                    TargetZoom = Mathf.Clamp01(TargetZoom + Mathf.Sign(wheel) * WheelStep);

                try
                {
                    // A drag starts only when the button is pressed outside the UI, but it
                    // continues over the UI until the right button is released.
                    if (ZInput.GetMouseButtonDown(1) && !uiHover) _dragging = true;
                    // botão soltou → encerra o drag
                    if (!ZInput.GetMouseButton(1)) _dragging = false;
                    if (_dragging)
                    {
                        var d = ZInput.GetMouseDelta();
                        // Dragging sets the spin directly and zeroes its velocity, so the model
                        // follows the mouse without lag. Pitch changes only while zoomed: a
                        // vertical delta of 10 shifts the pitch target by 2 degrees, kept within
                        // -30..55.
                        _spinTarget -= d.x * SpinSpeed();
                        _spin = _spinTarget;
                        _spinVel = 0f;
                        if (TargetZoom > 0.001f)
                            _pitchTarget = Mathf.Clamp(_pitchTarget - d.y * PitchSpeed, MinPitch, MaxPitch);
                    }
                    // A middle click restores the current slot's default angles.
                    if (ZInput.GetMouseButtonDown(2) && !uiHover)
                        DefaultAngles(curSlot, out _spinTarget, out _pitchTarget);
                }
                catch { _dragging = false; }
            }
            else
            {
                _dragging = false; // outro mod assume o mouse
                // The spin target returns to zero, so the model eases back to facing forward while
                // the other editor has the camera.
                _spinTarget = 0f;
            }

            // Each value eases toward its target with no speed cap; zoom uses 0.18 s of smoothing
            // time and pitch uses 0.12 s.
            _zoom = Mathf.SmoothDamp(_zoom, TargetZoom, ref _zoomVel, 0.18f, _noMax, dt);
            // SmoothDampAngle takes the short way around, so a spin from 170 to -170 crosses 180
            // rather than sweeping back through 0.
            _spin = Mathf.SmoothDampAngle(_spin, _spinTarget, ref _spinVel, 0.06f, _noMax, dt);
            _pitch = Mathf.SmoothDamp(_pitch, _pitchTarget, ref _pitchVel, 0.12f, _noMax, dt);
            // Snaps the tail of a zoom-out to exactly zero, so checks for _zoom > 0 stop firing.
            if (_zoom < 0.002f && TargetZoom <= 0f) _zoom = 0f;

            var p = TattooPanel.EditingPlayer;
            // The spin is applied only while this player is being edited; otherwise the model is
            // put back.
            if (p != null && TattooPanel.IsEditing(p))
                ApplySpin(p);
            else
                RestoreSpin();
        }

        static readonly float _noMax = float.PositiveInfinity;

        static float SpinSpeed()
        {
            // Uses the character-creation screen's rotate speed when that screen exists and the
            // speed is positive, and remembers it. Otherwise it returns the last known value,
            // which starts at 4.
            var f = FejdStartup.instance;
            if (f != null && f.m_characterRotateSpeed > 0f) _spinSpeed = f.m_characterRotateSpeed;
            return _spinSpeed;
        }

        // Ângulos padrão: para o personagem dar o lado tatuado para a câmera.
        static void DefaultAngles(TattooSlot slot, out float spin, out float pitch)
        {
            // Spin is in degrees around the model's vertical axis and pitch is the camera's
            // elevation. For example, Back gives 180 so the back faces the camera, and the legs
            // use a lower pitch of 4.
            pitch = 8f;
            switch (slot)
            {
                case TattooSlot.Back: spin = 180f; break;
                case TattooSlot.LeftArm: spin = 35f; break;
                case TattooSlot.RightArm: spin = -35f; break;
                case TattooSlot.LeftLeg: spin = 20f; pitch = 4f; break;
                case TattooSlot.RightLeg: spin = -20f; pitch = 4f; break;
                default: spin = 0f; break; // Face / Chest: de frente
            }
        }

        static void OnPreCull(Camera cam)
        {
            // A pose has been applied and not yet restored; moving the camera again would
            // overwrite the saved pose with the moved one.
            if (_applied != null) return;
            // Only the main camera is framed; other cameras render untouched.
            if (cam == null || cam != Camera.main) return;

            var p = TattooPanel.EditingPlayer;
            if (p == null || !TattooPanel.IsEditing(p))
            {
                // Editor fechado: desfaz zoom e giro só depois que o Tick parou de rodar.
                if ((_zoom > 0f || _spun != null) && Time.frameCount - _lastUpdateFrame > 2) Reset();
                return;
            }
            // At near-zero zoom the game's camera is left alone.
            if (_zoom < 0.001f || OtherModOwnsCamera()) return;

            try
            {
                if (!TryGetTarget(p, TattooPanel.CurrentSlot, out Vector3 target)) return;

                // The first frame after a reset jumps straight to the bone, and later frames
                // glide, so switching slots pans smoothly.
                if (!_hasFocus)
                {
                    _focus = target;
                    _focusVel = Vector3.zero;
                    _hasFocus = true;
                }
                else
                {
                    _focus = Vector3.SmoothDamp(
                        _focus, target, ref _focusVel, 0.2f, _noMax,
                        Mathf.Max(Time.unscaledDeltaTime, 0.0001f));
                }

                // Uses the player's heading flattened onto the ground. If that heading points
                // nearly straight up or down, world forward is used instead.
                var fwd = p.transform.forward;
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                fwd.Normalize();

                // Direction from the focus to the camera: in front of the player and raised by
                // _pitch degrees. For example, a pitch of 8 puts the camera a little above the
                // bone, looking down. The model's spin, not the camera, decides which side shows.
                var dir = Quaternion.LookRotation(fwd, Vector3.up)
                    * Quaternion.Euler(-_pitch, 0f, 0f) * Vector3.forward;

                float z = Mathf.Clamp01(_zoom);
                // A zoom of 0 gives a distance of 1.6 units, a zoom of 1 gives 0.35, and a zoom of
                // 0.5 gives 0.975.
                float dist = Mathf.Lerp(MaxDist, MinDist, z);
                var camPos = _focus + dir * dist;
                var rot = Quaternion.LookRotation(-dir, Vector3.up);

                var tr = cam.transform;
                // The pose is saved and _applied is set before the camera moves, so both
                // OnPostRender and the catch can restore it.
                _savedPos = tr.position;
                _savedRot = tr.rotation;
                _applied = cam;

                // Mistura suave entre a câmera do jogo e o enquadramento do zoom.
                float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(z * 4f));
                tr.position = Vector3.Lerp(_savedPos, camPos, blend);
                tr.rotation = Quaternion.Slerp(_savedRot, rot, blend);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogDebug("Zoom: " + ex.Message);
                Restore();
            }
        }

        static void OnPostRender(Camera cam)
        {
            // Restores only the camera that was moved.
            if (cam == _applied) Restore();
        }

        static void Restore()
        {
            // Clearing _applied lets the next pre-cull move the camera again.
            if (_applied == null) return;
            var tr = _applied.transform;
            tr.position = _savedPos;
            tr.rotation = _savedRot;
            _applied = null;
        }

        /// <summary>
        /// Maps the slot to a skeleton bone and returns that bone's world position. Chest and Back
        /// share the upper spine bone, so the spin decides which side shows. Returns false for an
        /// unknown slot or a missing bone, and OnPreCull then leaves the camera alone.
        /// </summary>
        static bool TryGetTarget(Player p, TattooSlot slot, out Vector3 target)
        {
            target = Vector3.zero;

            string boneName;
            switch (slot)
            {
                case TattooSlot.Face: boneName = "Head"; break;
                case TattooSlot.Chest:
                case TattooSlot.Back: boneName = "Spine2"; break;
                case TattooSlot.LeftArm: boneName = "LeftForeArm"; break;
                case TattooSlot.RightArm: boneName = "RightForeArm"; break;
                case TattooSlot.LeftLeg: boneName = "LeftLeg"; break;
                case TattooSlot.RightLeg: boneName = "RightLeg"; break;
                default: return false;
            }

            var bone = FindBone(p, boneName);
            if (bone == null) return false;

            target = bone.position;
            if (slot == TattooSlot.Face)
                target += Vector3.up * 0.06f; // foca na região da face, não no nariz
            return true;
        }

        // bones do player guardados em cache por transform do player
        static Transform FindBone(Player p, string name)
        {
            // Bones come from the body's skinned mesh; without VisEquipment or a body model there
            // is no bone.
            var vis = p.GetComponent<VisEquipment>();
            var body = vis != null ? vis.m_bodyModel : null;
            if (body == null) return null;

            // The table is built once per player. When two bones share a name, the first one wins.
            if (!BoneCache.TryGetValue(p.transform, out var map) || map == null)
            {
                map = new Dictionary<string, Transform>();
                foreach (var b in body.bones)
                    if (b != null && map.ContainsKey(b.name) == false)
                        map[b.name] = b;
                BoneCache[p.transform] = map;
                // Once more than 16 players are cached, entries whose player object is gone are
                // dropped. A destroyed Unity object compares equal to null.
                if (BoneCache.Count > 16) CleanCache(); // evita acumular players antigos
            }
            return map.TryGetValue(name, out var t) && t != null ? t : null;
        }

        // Remove as entradas cujo player já foi destruído.
        static void CleanCache()
        {
            var dead = new List<Transform>();
            foreach (var key in BoneCache.Keys) if (key == null) dead.Add(key);
            foreach (var key in dead) BoneCache.Remove(key);
        }
    }
}
