/*
 * Hooks game methods with Harmony. Players get a TattooRenderer when they wake, ragdolls get one
 * when created, and at death the player's tattoo data is copied onto the ragdoll's network object.
 * Each customization-screen Update, Cancel and Apply is forwarded to TattooPanel. TryPatch logs
 * instead of throwing, so a method missing from the game only drops its own hook. Every patch body
 * catches its own exceptions so a failure never reaches the game's code.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimTattoos;

internal static class Patches {
    internal static void Apply(Harmony h) {
        TryPatch(h, typeof(Player), "Awake", postfix: nameof(Player_Awake_Postfix));
        TryPatch(h, typeof(PlayerCustomizaton), "Update", postfix: nameof(Customization_Update_Postfix));
        // A prefix, so TattooPanel runs before the game's own cancel handling.
        TryPatch(h, typeof(PlayerCustomizaton), "OnCancel", prefix: nameof(Customization_OnCancel_Prefix));
        TryPatch(h, typeof(PlayerCustomizaton), "OnApply", postfix: nameof(Customization_OnApply_Postfix));

        // O ragdoll (corpo que cai ao morrer) é um objeto à parte, criado em CreateDeathEffects.
        // Cobrimos também o Awake do Ragdoll.
        TryPatch(h, typeof(Player), "CreateDeathEffects", postfix: nameof(Player_CreateDeathEffects_Postfix));
        // Both this hook and the death hook call AddRagdollRenderer, which checks for an existing
        // component, so a ragdoll reached by both still gets one renderer.
        TryPatch(h, typeof(Ragdoll), "Awake", postfix: nameof(Ragdoll_Awake_Postfix));

        // Patches de compatibilidade da câmera.
        TattooCamera.PatchCompat(h);
    }

    private static void TryPatch(Harmony h, Type type, string method, string prefix = null, string postfix = null) {
        try {
            // DeclaredMethod only matches methods declared on the type itself, not inherited ones.
            MethodInfo m = AccessTools.DeclaredMethod(type, method);
            if (m == null) { Plugin.Log.LogWarning(type.Name + "." + method + " não encontrado, patch ignorado."); return; }
            h.Patch(m,
                prefix: prefix != null ? new HarmonyMethod(typeof(Patches), prefix) : null,
                postfix: postfix != null ? new HarmonyMethod(typeof(Patches), postfix) : null);
        } catch (Exception e) {
            Plugin.Log.LogError($"Falha ao patchear {type.Name}.{method}: {e}");
        }
    }

    private static void Player_Awake_Postfix(Player __instance) {
        try {
            // Checking first prevents a second renderer when Awake runs again or another hook has
            // already added one.
            if (__instance != null && __instance.GetComponent<TattooRenderer>() == null)
                __instance.gameObject.AddComponent<TattooRenderer>();
        } catch (Exception e) { Plugin.Log.LogError(e); }
    }

    private static void Player_CreateDeathEffects_Postfix(Player __instance) {
        try {
            if (__instance == null) return;
            string data = TattooSet.GetPlayerData(__instance);
            if (string.IsNullOrEmpty(data)) return;
            // GetRagdoll is called by reflection. If the method was not found, the ?. yields null
            // and nothing is done.
            if (!(GetRagdollMethod?.Invoke(__instance, null) is Ragdoll ragdoll) || ragdoll == null) return;
            // grava os dados das tatuagens no ZDO do ragdoll
            ZNetView view = ragdoll.GetComponent<ZNetView>();
            // Stored under a fixed string key, so anything reading the data back must use the same
            // key.
            if (view != null && view.IsValid() && view.GetZDO() != null) view.GetZDO().Set(TattooSet.ZdoKey, data);
            AddRagdollRenderer(ragdoll);
        } catch (Exception e) { Plugin.Log.LogWarning("Tatuagens no ragdoll: " + e.Message); }
    }

    private static void Ragdoll_Awake_Postfix(Ragdoll __instance) {
        try { AddRagdollRenderer(__instance); } catch (Exception e) { Plugin.Log.LogWarning("Tatuagens no ragdoll: " + e.Message); }
    }

    private static void AddRagdollRenderer(Ragdoll ragdoll) {
        if (ragdoll == null) return;
        // Searches the ragdoll root, then its children including inactive ones. The renderer goes
        // on whichever object holds the VisEquipment.
        VisEquipment vis = ragdoll.GetComponent<VisEquipment>() ?? ragdoll.GetComponentInChildren<VisEquipment>(true);
        if (vis == null) return;
        GameObject go = vis.gameObject;
        if (go.GetComponent<TattooRenderer>() == null) go.AddComponent<TattooRenderer>();
    }

    private static void Customization_Update_Postfix(PlayerCustomizaton __instance) {
        try { TattooPanel.PostUpdate(__instance); } catch (Exception e) { Plugin.Log.LogError(e); }
    }
    private static void Customization_OnCancel_Prefix() {
        try { TattooPanel.OnCancel(); } catch (Exception e) { Plugin.Log.LogError(e); }
    }
    private static void Customization_OnApply_Postfix() {
        try { TattooPanel.OnApply(); } catch (Exception e) { Plugin.Log.LogError(e); }
    }

    /// <summary>
    /// Resolved once, when the class is initialised. It stays null if the game has no such method.
    /// </summary>
    private static readonly MethodInfo GetRagdollMethod = AccessTools.Method(typeof(Player), "GetRagdoll");
}
