using System.Collections.Generic;
using UnityEngine;

namespace ValheimTattoos
{
    // Zoom do editor: move a CÂMERA de render (não a FOV) só durante o render
    // e devolve a posição original depois.
    internal static class TattooCamera
    {
        /// <summary>
        /// Changes in steps of 0.1 per scroll event, clamped to 0..1.
        /// </summary>
        internal static float TargetZoom;   // 0..1, o que o scroll define
        private static float _zoom;         // 0..1 aplicado, suaviza em direção ao target

        // Liga os callbacks da câmera.
        internal static void Init()
        {
            Camera.onPreCull += OnPreCull;
            Camera.onPostRender += OnPostRender;
        }

        // Desliga os callbacks da câmera.
        internal static void Shutdown()
        {
            Camera.onPreCull -= OnPreCull;
            Camera.onPostRender -= OnPostRender;
        }

        // Lê o scroll e faz o zoom acompanhar (uma vez por frame).
        internal static void Tick()
        {
            // Several callers per frame advance the zoom only once.
            if (_lastUpdateFrame == Time.frameCount) return;
            _lastUpdateFrame = Time.frameCount;
            float scroll = 0f;
            try { scroll = ZInput.GetMouseScrollWheel(); }
            catch { /* input indisponível: o scroll simplesmente não conta */ }
            if (Mathf.Abs(scroll) > 0.001f)
                TargetZoom = Mathf.Clamp01(TargetZoom + Mathf.Sign(scroll) * 0.1f);
            // Moves 3 units per second, so 0 to 1 takes about a third of a second. Unscaled time
            // keeps it moving when game time is paused or slowed.
            _zoom = Mathf.MoveTowards(_zoom, TargetZoom, Time.unscaledDeltaTime * 3f);
        }

        internal static void Reset()
        {
            TargetZoom = 0f;
            _zoom = 0f;
        }

        private static Camera _applied;
        private static Vector3 _savedPos;
        private static Quaternion _savedRot;
        private static int _lastUpdateFrame = -100;
        private static readonly Dictionary<Transform, Dictionary<string, Transform>> BoneCache
            = new Dictionary<Transform, Dictionary<string, Transform>>();

        private static void OnPreCull(Camera cam)
        {
            // While a move is applied, another pre-cull must not overwrite the saved pose with the
            // moved one.
            if (_applied != null) return;
            if (cam == null || cam != Camera.main) return;
            Player p = TattooPanel.EditingPlayer;
            if (p == null || !TattooPanel.IsEditing(p))
            {
                // Editor fechado e o zoom ainda está vivo: se o Tick não rodou por
                // mais de 2 frames, zera o zoom.
                if (_zoom > 0f && Time.frameCount - _lastUpdateFrame > 2) Reset();
                return;
            }
            if (_zoom < 0.001f) return;

            try
            {
                if (!TryGetFocus(p, TattooPanel.CurrentSlot, out Vector3 target, out Vector3 viewDir, out float dist))
                    return;

                Transform ct = cam.transform;
                // The pose is saved before moving. OnPostRender or an exception puts it back, so
                // game logic never sees the moved camera.
                _savedPos = ct.position;
                _savedRot = ct.rotation;
                _applied = cam;

                // longe → posição normal da câmera; perto → colado no personagem
                Vector3 closePos = target + viewDir * dist;
                Quaternion closeRot = Quaternion.LookRotation(target - closePos, Vector3.up);
                // SmoothStep eases both ends, so zoom starts and stops gently.
                float t = Mathf.SmoothStep(0f, 1f, _zoom);
                ct.position = Vector3.Lerp(_savedPos, closePos, t);
                ct.rotation = Quaternion.Slerp(_savedRot, closeRot, t);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogDebug("Zoom: " + ex.Message);
                Restore();
            }
        }

        private static void OnPostRender(Camera cam)
        {
            // Only the camera that was moved is restored.
            if (cam == _applied) Restore();
        }

        private static void Restore()
        {
            if (_applied == null) return;
            Transform ct = _applied.transform;
            ct.position = _savedPos;
            ct.rotation = _savedRot;
            _applied = null;
        }

        // alvo = ponto do osso da parte do corpo; viewDir = de onde olhar (do alvo
        // pra câmera); dist = distância no zoom máximo (por parte)
        private static bool TryGetFocus(Player p, TattooSlot slot, out Vector3 target, out Vector3 viewDir, out float dist)
        {
            target = Vector3.zero;
            viewDir = Vector3.forward;
            dist = 1f;
            // Forward is flattened to horizontal, so a tilted player model does not tilt the view.
            // Near-vertical falls back to world forward.
            Vector3 fwd = p.transform.forward; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // up × forward gives the player's right in Unity's left-handed axes.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            string bone;
            switch (slot)
            {
                case TattooSlot.Face: bone = "Head"; viewDir = fwd; dist = 0.55f; break;
                case TattooSlot.Chest: bone = "Spine2"; viewDir = fwd; dist = 1f; break;
                case TattooSlot.Back: bone = "Spine2"; viewDir = -fwd; dist = 1f; break;
                // antebraço: mais perto, pra ficar grande mesmo virado de lado
                case TattooSlot.LeftArm: bone = "LeftForeArm"; viewDir = (fwd - right * 0.6f).normalized; dist = 0.9f; break;
                case TattooSlot.RightArm: bone = "RightForeArm"; viewDir = (fwd + right * 0.6f).normalized; dist = 0.9f; break;
                case TattooSlot.LeftLeg: bone = "LeftLeg"; viewDir = (fwd - right * 0.3f).normalized; dist = 1f; break;
                case TattooSlot.RightLeg: bone = "RightLeg"; viewDir = (fwd + right * 0.3f).normalized; dist = 1f; break;
                default: return false;
            }

            Transform b = FindBone(p, bone);
            if (b == null) return false;
            target = b.position;
            // Lifts the target from the head joint toward the face, in world units.
            if (slot == TattooSlot.Face) target += Vector3.up * 0.06f; // rosto, não a nuca
            // Um tiquinho de cima.
            viewDir = (viewDir + Vector3.up * 0.12f).normalized;
            return true;
        }

        private static Transform FindBone(Player p, string name)
        {
            VisEquipment vis = p.GetComponent<VisEquipment>();
            SkinnedMeshRenderer body = vis != null ? vis.m_bodyModel : null;
            if (body == null) return null;
            // Keyed by the player's transform. A destroyed key compares equal to null under
            // Unity's operator, which is what CleanCache relies on.
            if (!BoneCache.TryGetValue(p.transform, out var map) || map == null)
            {
                map = new Dictionary<string, Transform>();
                foreach (var b in body.bones)
                    if (b != null && !map.ContainsKey(b.name)) map[b.name] = b;
                BoneCache[p.transform] = map;
                // personagens trocando: limpa as entradas destruídas pra não acumular
                if (BoneCache.Count > 16) CleanCache();
            }
            return map.TryGetValue(name, out var t) && t != null ? t : null;
        }

        private static void CleanCache()
        {
            var dead = new List<Transform>();
            foreach (var key in BoneCache.Keys)
                if (key == null) dead.Add(key);
            foreach (var key in dead) BoneCache.Remove(key);
        }
    }
}
