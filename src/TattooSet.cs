/*
 * Keeps a player's tattoo entries per body slot and turns them into, and back from, one compact
 * string kept in the player's custom data. Serialize writes the version tag, then one
 * "|"-separated record for each filled slot, in AllSlots order. Each record holds colon-separated
 * fields: slot, id, RGB hex color, scale, vertical offset and horizontal offset. Parse reverses
 * this: it skips broken records and clamps the numbers. GetPlayerData and SetPlayerData read and
 * write that string under CustomDataKey.
 */
using HarmonyLib;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ValheimTattoos
{
    // Conjunto de tatuagens do jogador, serializado no CustomData do Player.
    internal class TattooSet
    {
        internal const string CustomDataKey = "ValheimTattoos";
        internal const string ZdoKey = "ValheimTattoos_Data";
        private const string Version = "1";

        /// <summary>
        /// The order here sets the record order in Serialize.
        /// </summary>
        internal static readonly TattooSlot[] AllSlots = {
            TattooSlot.Face, TattooSlot.Chest, TattooSlot.Back,
            TattooSlot.LeftArm, TattooSlot.RightArm, TattooSlot.LeftLeg, TattooSlot.RightLeg
        };

        internal static bool IsLimb(TattooSlot s)
        {
            return s == TattooSlot.LeftArm || s == TattooSlot.RightArm || s == TattooSlot.LeftLeg || s == TattooSlot.RightLeg;
        }

        internal static bool IsLeg(TattooSlot s)
        {
            return s == TattooSlot.LeftLeg || s == TattooSlot.RightLeg;
        }

        public readonly Dictionary<TattooSlot, TattooEntry> Entries = new Dictionary<TattooSlot, TattooEntry>();

        public TattooEntry Get(TattooSlot slot)
        {
            return Entries.TryGetValue(slot, out TattooEntry e) ? e : null;
        }

        public string Serialize()
        {
            StringBuilder sb = new StringBuilder(Version);
            foreach (TattooSlot slot in AllSlots)
            {
                TattooEntry e = Get(slot);
                if (e == null || string.IsNullOrEmpty(e.Id)) continue;
                // The id loses ':' and '|' because both are separators; e.g. Chest, "tattoo_wolf",
                // white, scale 1.25, offsets 0 gives "|Chest:tattoo_wolf:FFFFFF:1.25:0:0".
                sb.Append('|')
                    .Append(slot).Append(':')
                    .Append(e.Id.Replace(":", "").Replace("|", "")).Append(':')
                    .Append(ColorUtility.ToHtmlStringRGB(e.Color)).Append(':')
                    .Append(F(e.Scale)).Append(':')
                    .Append(F(e.OffsetV)).Append(':')
                    .Append(F(e.OffsetH));
            }
            // With no filled slot only "1" is in the builder, so "" comes back, and SetPlayerData
            // then removes the key.
            return sb.Length > Version.Length ? sb.ToString() : "";
        }

        public static TattooSet Parse(string data)
        {
            TattooSet set = new TattooSet();
            if (string.IsNullOrEmpty(data)) return set;
            try
            {
                string[] parts = data.Split('|');
                // A different version tag yields an empty set, not a partial read.
                if (parts.Length == 0 || parts[0] != Version) return set;

                for (int i = 1; i < parts.Length; i++)
                {
                    string[] kv = parts[i].Split(':');
                    // Slot, id and color are required; missing later fields keep the entry's
                    // initial values.
                    if (kv.Length < 3) continue;
                    if (!Enum.TryParse(kv[0], out TattooSlot slot)) continue;
                    TattooEntry e = new TattooEntry { Id = kv[1] };
                    if (ColorUtility.TryParseHtmlString("#" + kv[2], out Color c)) e.Color = c;
                    // Unreadable text falls back to the default before clamping, so "abc" becomes
                    // scale 1.
                    if (kv.Length > 3) e.Scale = Mathf.Clamp(P(kv[3], 1f), 0.4f, 2f);
                    if (kv.Length > 4) e.OffsetV = Mathf.Clamp(P(kv[4], 0f), -1f, 1f);
                    if (kv.Length > 5) e.OffsetH = Mathf.Clamp(P(kv[5], 0f), -1f, 1f);
                    // Empty ids are dropped, and a repeated slot overwrites the earlier record.
                    if (!string.IsNullOrEmpty(e.Id)) set.Entries[slot] = e;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Dados de tatuagem inválidos '{data}': {ex.Message}");
            }
            return set;
        }

        /// <summary>
        /// Invariant culture keeps "." as the decimal mark, so P reads it back the same on any
        /// locale.
        /// </summary>
        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        private static float P(string s, float def) { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : def; }

        internal static string GetPlayerData(Player p)
        {
            if (p == null || p.m_customData == null) return "";
            return p.m_customData.TryGetValue(CustomDataKey, out string v) ? v ?? "" : "";
        }

        internal static void SetPlayerData(Player p, string data)
        {
            if (p == null || p.m_customData == null) return;
            if (string.IsNullOrEmpty(data))
                p.m_customData.Remove(CustomDataKey);
            else
                p.m_customData[CustomDataKey] = data;
        }
    }
}
