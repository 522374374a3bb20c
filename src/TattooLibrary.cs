using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimTattoos
{
    // Biblioteca de tatuagens: PNGs, em ordem alfabética. O ImageConversion.LoadImage é chamado por
    // reflection sob demanda; se o módulo de imagem não existir, os PNGs simplesmente não carregam.
    //
    // Ordem de varredura:
    //   1. PNGs embutidos no assembly (recursos do manifesto, "Tattoos.*.png").
    //   2. Pastas passadas para Load, na ordem recebida.
    // Quem tem o mesmo ID na frente ganha. O nome do arquivo é o ID.
    internal static class TattooLibrary
    {
        // Prefixo que marca uma entrada como recurso embutido no assembly: "res:Tattoos.NOME.png"
        // aponta para o recurso "Tattoos.NOME.png".
        private const string ResPrefix = "res:";
        /// <summary>
        /// Resource names must start with this exact case, since the StartsWith check is ordinal.
        /// </summary>
        private const string ResNamePrefix = "Tattoos.";
        // Limite do cache de pixels (LRU).
        private const int MaxPixelCache = 8;

        private static readonly List<string> Ids = new List<string>();
        private static readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // id -> caminho
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        // Cópia em memória dos pixels lidos (após limpar a borda), para poder recolorir as
        // tatuagens sem reler/re-descomprimir o PNG toda hora.
        private static readonly Dictionary<string, Color32[]> Pixels = new Dictionary<string, Color32[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Least recently used ID first; index 0 is evicted when the count passes MaxPixelCache.
        /// </summary>
        private static readonly List<string> PixelsOrder = new List<string>();
        /// <summary>
        /// IDs that failed once are not retried until the process restarts, so a broken PNG is
        /// logged only once.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> Colored = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase); // id -> tem conteúdo além de quase branco

        // ImageConversion.LoadImage(Texture2D, byte[], bool) — reflection com cache, sem reference de
        // compile ao módulo.
        private static MethodInfo _loadImage;
        /// <summary>
        /// The lookup runs once; if it fails, every later call returns false without searching
        /// again.
        /// </summary>
        private static bool _loadImageSearched;

        private static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (!_loadImageSearched)
            {
                _loadImageSearched = true;
                // Looked up by name so the plugin still runs when this Unity module is absent.
                Type t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                _loadImage = t?.GetMethod("LoadImage",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
                if (_loadImage == null)
                    Plugin.Log.LogError("ImageConversion.LoadImage não encontrado, não dá pra carregar PNGs.");
            }
            if (_loadImage == null) return false;
            // The last argument false keeps the texture readable, which ClearBorder needs for
            // GetPixels32.
            return (bool)_loadImage.Invoke(null, new object[] { tex, data, false });
        }

        internal static int Count { get { return Ids.Count; } }

        internal static string IdAt(int index)
        {
            return index >= 0 && index < Ids.Count ? Ids[index] : null;
        }

        internal static int IndexOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            return Ids.FindIndex(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
        }

        internal static void Load(params string[] folders)
        {
            // Load rebuilds the ID list but leaves Cache, Pixels, Failed and Colored intact, so
            // IDs that stay the same keep their loaded state.
            Ids.Clear();
            Files.Clear();

            // 1. Embutidos no DLL: funciona mesmo sem nada na pasta de plugins.
            Assembly asm = typeof(TattooLibrary).Assembly;
            // Embedded resources are sorted and added before any folder, so an embedded ID always
            // wins over a file with the same name.
            List<string> embedded = asm.GetManifestResourceNames()
                .Where(r => r.StartsWith(ResNamePrefix) && r.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (string res in embedded)
            {
                // "Tattoos.NOME.png" -> NOME
                string name = res.Substring(ResNamePrefix.Length, res.Length - ResNamePrefix.Length - 4);
                if (string.IsNullOrEmpty(name) || Files.ContainsKey(name)) continue;
                Files[name] = ResPrefix + res;
                Ids.Add(name);
            }

            // 2. Pastas de arquivos externos — IDs já existentes são ignorados.
            foreach (string folder in folders)
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                // Files within a folder are sorted, so on a case-insensitive ID clash the
                // alphabetically first file wins.
                foreach (string file in Directory.GetFiles(folder, "*.png").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    // The same characters Serialize strips, so a saved ID can still match its
                    // library entry.
                    string id = Path.GetFileNameWithoutExtension(file).Replace(":", "").Replace("|", "");
                    if (string.IsNullOrEmpty(id) || Files.ContainsKey(id)) continue;
                    Files[id] = file;
                    Ids.Add(id);
                }
            }

            if (Ids.Count == 0)
                Plugin.Log.LogWarning("Nenhuma tatuagem encontrada.");
        }

        internal static string DisplayName(string id)
        {
            if (string.IsNullOrEmpty(id)) return Loc.None;
            int index = IndexOf(id);
            // "tattoo_" is 7 characters and "paint_" is 6; the rest of the ID follows the
            // localized label.
            if (id.StartsWith("tattoo_", StringComparison.OrdinalIgnoreCase))
                return $"{Loc.Tattoo} {id.Substring(7)}";
            if (id.StartsWith("paint_", StringComparison.OrdinalIgnoreCase))
                return $"{Loc.Paint} {id.Substring(6)}";
            // " (?)" marks a saved ID that is no longer in the library.
            return index >= 0 ? id : id + " (?)";
        }

        internal static Texture2D Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // The null check also catches textures destroyed by Unity, whose references compare
            // equal to null.
            if (Cache.TryGetValue(id, out Texture2D cached) && cached != null) return cached;
            if (Failed.Contains(id) || !Files.TryGetValue(id, out string path)) return null;

            Texture2D tex = null;
            try
            {
                // A 2x2 placeholder; LoadImage resizes it to the PNG's dimensions.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "ValheimTattoo_" + id };
                if (!LoadImage(tex, ReadBytes(path)))
                {
                    Plugin.Log.LogWarning($"PNG inválido: {path}");
                    UnityEngine.Object.Destroy(tex);
                    Failed.Add(id);
                    return null;
                }

                tex.wrapMode = TextureWrapMode.Clamp; // não repete quando estica na borda
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;

                // Zera o alpha da borda de 1px antes de comprimir: sem isso o DXT5 acaba
                // "expandindo" a cor da área transparente pra fora (halo escuro arredondado).
                Color32[] px = ClearBorder(tex);
                // Pixels are copied before Apply(false, true) makes the texture non-readable,
                // since GetPixels later serves them from this copy.
                RememberPixels(id, px);
                Colored[id] = HasColor(px);

                tex.Apply(true, false); // gera os mipmaps
                // Block compression needs width and height to be multiples of 4; other sizes stay
                // uncompressed RGBA32.
                if (tex.width % 4 == 0 && tex.height % 4 == 0)
                {
                    // A failed compression leaves the texture uncompressed but still usable.
                    try { tex.Compress(true); } catch { }
                }
                tex.Apply(false, true); // sobe pra GPU pela última vez e libera RAM

                Cache[id] = tex;
                return tex;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Erro carregando tatuagem '{path}': {e.Message}");
                if (tex != null) UnityEngine.Object.Destroy(tex);
                Failed.Add(id);
                return null;
            }
        }

        private static void RememberPixels(string id, Color32[] px)
        {
            Pixels[id] = px;
            PixelsOrder.Remove(id);
            PixelsOrder.Add(id);
            while (PixelsOrder.Count > MaxPixelCache)
            {
                Pixels.Remove(PixelsOrder[0]);
                PixelsOrder.RemoveAt(0);
            }
        }

        private static Color32[] ReloadPixels(string id)
        {
            if (!Files.TryGetValue(id, out string path)) return null;
            // A temporary texture without mipmaps, used only to decode pixels; it is destroyed in
            // finally.
            Texture2D tmp = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!LoadImage(tmp, ReadBytes(path))) return null;
                Color32[] px = ClearBorder(tmp);
                RememberPixels(id, px);
                return px;
            }
            catch
            {
                return null;
            }
            finally
            {
                UnityEngine.Object.Destroy(tmp);
            }
        }

        private static byte[] ReadBytes(string path)
        {
            // Anything without the "res:" prefix is treated as a file system path.
            if (!path.StartsWith(ResPrefix)) return File.ReadAllBytes(path);
            using (Stream s = typeof(TattooLibrary).Assembly.GetManifestResourceStream(path.Substring(ResPrefix.Length)))
            {
                if (s == null) throw new FileNotFoundException(path);
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        private static Color32[] ClearBorder(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            Color32[] px = tex.GetPixels32();
            // Smaller images are returned unchanged, so the border is never cleared on 1-3 pixel
            // sizes.
            if (w >= 4 && h >= 4)
            {
                // The border is transparent white, so the colour blending into edge pixels is
                // white instead of black.
                Color32 clear = new Color32(255, 255, 255, 0);
                for (int x = 0; x < w; x++) { px[x] = clear; px[(h - 1) * w + x] = clear; }
                for (int y = 0; y < h; y++) { px[y * w] = clear; px[y * w + w - 1] = clear; }
                tex.SetPixels32(px);
            }
            return px;
        }

        // Detecta se a tatuagem tem pixels visíveis que não sejam quase brancos (algum canal abaixo
        // de 200), amostrando um a cada três pixels.
        private static bool HasColor(Color32[] px)
        {
            int colored = 0, total = 0;
            for (int i = 0; i < px.Length; i += 3)
            {
                Color32 c = px[i];
                if (c.a < 128) continue;
                total++;
                int mn = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
                if (mn < 200) colored++;
            }
            // Integer division: with 25 sampled opaque pixels, total/10 is 2, so at least 3 must
            // be coloured.
            return total > 0 && colored > total / 10; // mais de 10% dos pixels amostrados
        }

        internal static bool IsColored(string id)
        {
            // Get runs first because Colored is only filled when the texture loads.
            if (string.IsNullOrEmpty(id) || Get(id) == null) return false;
            return Colored.TryGetValue(id, out bool c) && c;
        }

        internal static Color32[] GetPixels(string id, out int width, out int height)
        {
            width = height = 0;
            Texture2D tex = Get(id);
            if (tex == null) return null;
            if (!Pixels.TryGetValue(id, out Color32[] px))
                px = ReloadPixels(id);                      // expulsa pelo limite: relê do arquivo
            else
            {
                PixelsOrder.Remove(id);  PixelsOrder.Add(id); // LRU: lido de novo, vira "recente"
            }
            if (px == null) return null;
            width = tex.width;
            height = tex.height;
            // Rejects a pixel array whose size does not match the texture dimensions.
            if (px.Length != width * height)
                return null;
            return px;
        }
    }
}
