/*
 * Defines the body regions, one tattoo's settings, and a player's set of tattoos along with its
 * text form. Serialize writes the entries in AllSlots order into a versioned, pipe-separated
 * string. Parse reads that string back, clamping the values and skipping any fields or records it
 * cannot read. GetPlayerData and SetPlayerData move that string into and out of the player's
 * m_customData under CustomDataKey, pairing with Parse and Serialize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ValheimTattoos
{
    // Um slot = uma região do corpo que comporta no máximo UMA tatuagem.
    public enum TattooSlot
    {
        Face,
        Chest,
        Back,
        LeftArm,
        RightArm,
        LeftLeg,
        RightLeg
    }

    // Um design aplicado num slot. OffsetV/OffsetH (-1..1) desloca o decal na região:
    // serve para reposicionar o desenho sem re-tatuar.
    internal class TattooEntry
    {
        public string Id;
        /// <summary>
        /// Parse keeps this default when the stored colour text cannot be read.
        /// </summary>
        public Color Color = new Color(0.08f, 0.09f, 0.12f); // preto azulado, padrão
        /// <summary>
        /// Parse clamps the scale to 0.4..2 and each offset to -1..1.
        /// </summary>
        public float Scale = 1f;
        public float OffsetV = 0f;  // subir/descer
        public float OffsetH = 0f;  // esquerda/direita

        // Cópia SUPERFICIAL: Id é string (imutável), Color é Unity struct.
        public TattooEntry Clone() { return (TattooEntry)MemberwiseClone(); }

        /// <summary>
        /// Compares everything except Color, using Unity's tolerant float comparison; a null
        /// argument never matches.
        /// </summary>
        public bool SameShape(TattooEntry o) {
            return o != null && o.Id == Id
                && Mathf.Approximately(o.Scale, Scale)
                && Mathf.Approximately(o.OffsetV, OffsetV)
                && Mathf.Approximately(o.OffsetH, OffsetH);
        }
    }

    // Estado editável das tatuagens de um jogador.
    internal class TattooSet
    {
        // Chave do m_customData.
        internal const string CustomDataKey = "ValheimTattoos";

        // Chave do payload no ZDO.
        internal const string ZdoKey = "ValheimTattoos_Data";

        /// <summary>
        /// Parse ignores the whole string when its first field differs from this value.
        /// </summary>
        const string Version = "1";

        /// <summary>
        /// Holds at most one entry per slot. When a slot repeats in the data, Parse keeps the last
        /// record.
        /// </summary>
        public readonly Dictionary<TattooSlot, TattooEntry> Entries
            = new Dictionary<TattooSlot, TattooEntry>();

        // Ordem de gravação.
        internal static readonly TattooSlot[] AllSlots = {
            TattooSlot.Face, TattooSlot.Chest, TattooSlot.Back,
            TattooSlot.LeftArm, TattooSlot.RightArm, TattooSlot.LeftLeg, TattooSlot.RightLeg
        };

        // Braços e pernas.
        internal static bool IsLimb(TattooSlot s) {
            return s == TattooSlot.LeftArm || s == TattooSlot.RightArm
                || s == TattooSlot.LeftLeg || s == TattooSlot.RightLeg;
        }
        internal static bool IsLeg(TattooSlot s) {
            return s == TattooSlot.LeftLeg || s == TattooSlot.RightLeg;
        }

        public TattooEntry Get(TattooSlot slot)
        {
            return Entries.TryGetValue(slot, out var e) ? e : null;
        }

        // Formato: "1|Slot:Id:RRGGBB:Scale:OffsetV:OffsetH|Slot:..."
        // Números gravados em cultura invariante, para não quebrar em locales com vírgula.
        // Parse nunca lança: dado corrompido em custom-data não pode travar login.
        public string Serialize()
        {
            // The format "0.###" keeps up to three decimals and drops trailing zeros: 1 becomes
            // "1" and 0.12345 becomes "0.123".
            const string inv = "0.###";
            var sb = new StringBuilder(Version);
            foreach (TattooSlot slot in AllSlots)
            {
                var e = Get(slot);
                // Entries without an Id are not written.
                if (e == null || string.IsNullOrEmpty(e.Id)) continue;
                // Colons and pipes are stripped from the Id so it cannot split the record. For
                // example, Face with Id skull, a black colour and scale 1 gives
                // "|Face:skull:000000:1:0:0".
                sb.Append('|')
                  .Append(slot).Append(':')
                  .Append(e.Id.Replace(":", "").Replace("|", "")).Append(':')
                  .Append(ColorUtility.ToHtmlStringRGB(e.Color)).Append(':')
                  .Append(e.Scale.ToString(inv, CultureInfo.InvariantCulture)).Append(':')
                  .Append(e.OffsetV.ToString(inv, CultureInfo.InvariantCulture))
                  .Append(':').Append(e.OffsetH.ToString(inv, CultureInfo.InvariantCulture));
            }
            // A string holding only the version means there are no tattoos. An empty string is
            // returned instead, so SetPlayerData removes the key.
            return sb.Length > Version.Length ? sb.ToString() : "";
        }

        public static TattooSet Parse(string data)
        {
            var set = new TattooSet();
            if (string.IsNullOrEmpty(data)) return set;
            try
            {
                var parts = data.Split('|');
                // Data with no version, or with another version, yields an empty set.
                if (parts.Length == 0 || parts[0] != Version) return set;
                for (int i = 1; i < parts.Length; i++)
                {
                    // Campos a partir de Scale são opcionais.
                    var f = parts[i].Split(':');
                    // Slot, Id and colour are required, so shorter records are skipped.
                    if (f.Length < 3) continue;
                    // Slot names are matched as Serialize writes them, and an unknown name skips
                    // the record.
                    if (!Enum.TryParse(f[0], out TattooSlot slot)) continue;
                    var e = new TattooEntry { Id = f[1] };
                    // An unreadable colour keeps the default colour instead of dropping the entry.
                    if (ColorUtility.TryParseHtmlString("#" + f[2], out Color c))
                        e.Color = c;
                    if (f.Length > 3)
                        e.Scale = Mathf.Clamp(Num(f[3], 1f), 0.4f, 2f);
                    if (f.Length > 4)
                        e.OffsetV = Mathf.Clamp(Num(f[4], 0f), -1f, 1f);
                    if (f.Length > 5)
                        e.OffsetH = Mathf.Clamp(Num(f[5], 0f), -1f, 1f);
                    // Records with an empty Id, such as "Face::000000", are skipped.
                    if (!string.IsNullOrEmpty(e.Id))
                        set.Entries[slot] = e;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Dados de tatuagem inválidos '" + data + "': " + ex.Message);
            }
            return set;
        }

        static string Num(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        static float Num(string s, float def)
        {
            // Invariant culture matches Serialize, so "1.5" reads as 1.5 even in locales that
            // write decimals with a comma.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : def;
        }

        // Jogador passado pode ser null → vazio. Tolera m_customData nulo em alguns builds.
        internal static string GetPlayerData(Player p)
        {
            if (p == null || p.m_customData == null) return "";
            // A stored null comes back as an empty string.
            return p.m_customData.TryGetValue(CustomDataKey, out var s) ? s ?? "" : "";
        }

        // Dado vazio remove a chave.
        internal static void SetPlayerData(Player p, string data)
        {
            if (p == null || p.m_customData == null) return;
            if (string.IsNullOrEmpty(data)) p.m_customData.Remove(CustomDataKey);
            else p.m_customData[CustomDataKey] = data;
        }
    }
}
