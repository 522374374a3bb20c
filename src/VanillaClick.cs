using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimTattoos
{
    /// <summary>
    /// Som de clique de botão do próprio jogo: instancia o prefab de ButtonSfx.m_sfxPrefab.
    /// </summary>
    internal static class VanillaClick
    {
        private static GameObject _prefab;
        private static float _nextSearch;
        private static float _nextAllowed;

        private static GameObject GetPrefab()
        {
            if (_prefab != null) return _prefab;
            // If no prefab has been found, the search is retried at most every 5 s; until then
            // Play stays silent.
            if (Time.unscaledTime < _nextSearch) return null;
            _nextSearch = Time.unscaledTime + 5f; // 5s entre tentativas
            try
            {
                // quem toca de verdade no botão é o ButtonSfx
                Type t = AccessTools.TypeByName("ButtonSfx");
                FieldInfo f = t != null ? AccessTools.Field(t, "m_sfxPrefab") : null;
                if (f == null) return null;
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(t))
                {
                    // The second check uses Unity's null comparison, which also rejects an object
                    // that has already been destroyed.
                    if (f.GetValue(o) is GameObject prefab && prefab != null)
                    {
                        _prefab = prefab;
                        break;
                    }
                }
            }
            catch { /* reflection pode falhar em algum build, fica sem som */ }
            return _prefab;
        }

        internal static void Play()
        {
            // anti-spam
            if (Time.unscaledTime < _nextAllowed) return;
            _nextAllowed = Time.unscaledTime + 0.08f;
            GameObject prefab = GetPrefab();
            // Each click makes a new instance, so removing it is left to the prefab itself.
            if (prefab != null) UnityEngine.Object.Instantiate(prefab);
        }
    }
}
