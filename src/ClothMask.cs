/*
 * Reads the chest and legs armour overlay textures from a body renderer, turns each into a 256 by
 * 256 alpha coverage map cached per texture, and uses those maps to fade a tattoo wherever armour
 * covers it. Apply walks every triangle of the tattoo shell mesh in tattoo pixel space and maps
 * each texel centre, through barycentric weights, to a point in body UV space. It then scales the
 * texel's alpha down by the armour coverage at that point. The expected order is GetClothTexture,
 * then Get for each map, then Apply, with Finish called by Apply or later by the caller. The
 * static work lists and buffers are shared by every Apply call, so their contents only mean
 * something during the current call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimTattoos;

/// <summary>
/// Recorta a tatuagem onde a roupa/armadura cobre o corpo. A casca da tatuagem tem dois canais de UV: o 0 é o
/// espaço da tatuagem e o 1 é o espaço de UV do corpo. Cada texel da tatuagem é levado pro ponto de UV do corpo
/// onde ele fica, e a tatuagem some onde a alfa das texturas de peito/pernas da armadura é alta.
/// </summary>
internal static class ClothMask {
    // Resolução em que a cobertura da armadura é lida.
    private const int Size = 256;

    /// <summary>
    /// Shader property IDs passed as propId to GetClothTexture, one per armour group.
    /// </summary>
    internal static readonly int ChestTexId = Shader.PropertyToID("_ChestTex");
    internal static readonly int LegsTexId = Shader.PropertyToID("_LegsTex");

    /// <summary>
    /// Created lazily and then reused. GetPropertyBlock overwrites its contents on each call, so
    /// nothing carries over between bodies.
    /// </summary>
    private static MaterialPropertyBlock _mpb;

    /// <summary>Textura de recorte (alfa por texel) de uma sobreposição de armadura. Null se não tem ou não dá pra ler.</summary>
    internal static Texture GetClothTexture(SkinnedMeshRenderer body, int propId) {
        if (body == null) return null;
        try {
            // a armadura pode vir em _ChestTex/_LegsTex via MaterialPropertyBlock
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            // The property block is checked first because armour may be set there per renderer.
            // Only when that yields no texture does the shared material get a turn.
            body.GetPropertyBlock(_mpb);
            if (!_mpb.isEmpty && _mpb.HasTexture(propId)) {
                Texture t = _mpb.GetTexture(propId);
                if (t != null) return t;
            }
        } catch {
            // property block pode não estar disponível em algumas builds, cai na textura do material
        }
        // This is the fallback path. It returns null when the material lacks the property, and the
        // caller treats that as no armour.
        Material m = body.sharedMaterial;
        if (m == null || !m.HasProperty(propId)) return null;
        return m.GetTexture(propId);
    }

    /// <summary>
    /// Keyed by texture instance ID. Null results are stored too, so textures with no armour, or
    /// ones that failed to read, are not blitted and read again.
    /// </summary>
    private static readonly Dictionary<int, byte[]> Cache = new Dictionary<int, byte[]>();

    /// <summary>Cobertura da armadura (alfa, Size x Size) — null se nenhum texel passa de alfa 20.</summary>
    internal static byte[] Get(Texture tex) {
        if (tex == null) return null;
        int id = tex.GetInstanceID();
        if (Cache.TryGetValue(id, out byte[] cached)) return cached;

        byte[] result = null;
        RenderTexture rt = null, prev = RenderTexture.active;
        try {
            // Blitting into a temporary render target allows reading textures that are not
            // CPU-readable. It also resamples any source resolution to Size by Size, which is the
            // layout Sample indexes as y*Size+x.
            rt = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(tex, rt);
            // ReadPixels reads from the active render texture. The previous one is restored in
            // finally, so the game's own rendering state is left as found.
            RenderTexture.active = rt;
            var tmp = new Texture2D(Size, Size, TextureFormat.RGBA32, false, true);
            tmp.ReadPixels(new Rect(0, 0, Size, Size), 0, 0, false);
            tmp.Apply(false);
            Color32[] px = tmp.GetPixels32();
            // The pixels are already copied into px, so the temporary texture can be destroyed
            // before the loop.
            UnityEngine.Object.Destroy(tmp);

            var map = new byte[Size * Size];
            bool anyArmor = false;
            for (int i = 0; i < map.Length; i++) {
                map[i] = px[i].a;
                // Alpha must exceed 20 of 255 (about 8%) somewhere to count as armour. Faint
                // antialiased edges alone give a null map.
                if (map[i] > 20) anyArmor = true;
            }
            // A null map lets Apply skip this group entirely. Sample also treats null as zero
            // coverage.
            result = anyArmor ? map : null;
        } catch (Exception e) {
            Plugin.Log.LogWarning("Não deu pra ler a roupa '" + tex.name + "': " + e.Message);
        } finally {
            RenderTexture.active = prev;
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
        }
        // The result is cached even when an exception left it null.
        Cache[id] = result;
        return result;
    }

    // ---------- recorte por triângulo ----------
    // Cada triângulo da casca é rasterizado no espaço da tatuagem; pra cada texel dentro dele o ponto de UV do
    // corpo sai pelo baricêntrico, e a cobertura da armadura nesse ponto decide quanto da tatuagem fica.
    private static readonly List<Vector2> _uv = new List<Vector2>();
    /// <summary>
    /// Body UVs (channel 1), parallel to _uv: index i in both lists belongs to the same vertex.
    /// </summary>
    private static readonly List<Vector2> _buv = new List<Vector2>();
    private static readonly List<int> _tris = new List<int>();
    /// <summary>
    /// Grow-only buffers sized to the largest tattoo seen so far. They can be longer than the
    /// current w*h, so every loop is bounded by total rather than by Length. _px is handed whole to
    /// SetPixels32, which takes exactly w*h pixels, so it is resized to each tattoo instead.
    /// </summary>
    private static byte[] _outA = new byte[0];
    private static bool[] _done = new bool[0];
    private static Color32[] _px = new Color32[0];

    /// <summary>
    /// Returns coverage from 0 to 1. A null map gives 0, so a missing chest or legs map simply
    /// counts as bare skin.
    /// </summary>
    private static float Sample(byte[] m, Vector2 uv) {
        if (m == null) return 0f;
        // Repeat wraps the UV into [0,1) and the clamp guards against float rounding. For example,
        // uv.x 1.25 wraps to 0.25, giving x = 64.
        int x = Mathf.Clamp((int)(Mathf.Repeat(uv.x, 1f) * Size), 0, Size - 1);
        int y = Mathf.Clamp((int)(Mathf.Repeat(uv.y, 1f) * Size), 0, Size - 1);
        return m[y * Size + x] / 255f;   // a cobertura da roupa é suave, o recorte cobre a mistura
    }

    /// <summary>
    /// Devolve a tatuagem recortada: opaca onde nenhuma armadura (do grupo chest ou legs) cobre, sumida onde cobre.
    /// Reaproveita <paramref name="reuse"/> se o tamanho bate. Null se o mapa não tem o que recortar.
    /// </summary>
    internal static Texture2D Apply(string tattooId, Mesh shell, byte[] chest, byte[] legs, Texture2D reuse = null, bool compress = true) {
        // There is nothing to cut unless at least one armour group has a coverage map.
        if (shell == null || (chest == null && legs == null)) return null;
        Color32[] src = TattooLibrary.GetPixels(tattooId, out int w, out int h);
        if (src == null) return null;

        shell.GetUVs(0, _uv);   // espaço da tatuagem
        shell.GetUVs(1, _buv);  // espaço de UV do corpo
        // Every vertex needs both UV sets, or the barycentric lookup into _buv would index past
        // its end.
        if (_uv.Count == 0 || _buv.Count != _uv.Count) return null;
        // Only submesh 0 is rasterised.
        shell.GetTriangles(_tris, 0);

        int total = w * h;
        if (_outA.Length < total) {
            _outA = new byte[total];
            _done = new bool[total];
        }
        if (_px.Length != total) _px = new Color32[total];
        byte[] outA = _outA;
        bool[] done = _done;
        // Alpha starts as the source alpha, so texels outside every triangle keep their original
        // value.
        for (int i = 0; i < total; i++) outA[i] = src[i].a;
        // done marks texels already decided. Where triangles overlap at shared edges, the first
        // triangle to reach a texel settles it.
        Array.Clear(done, 0, total);

        bool anyMasked = false;
        for (int t = 0; t < _tris.Count; t += 3) {
            int ia = _tris[t], ib = _tris[t + 1], ic = _tris[t + 2];
            // UVs are scaled to pixel coordinates. For example, u 0.5 on a 512 wide tattoo becomes
            // x 256.
            Vector2 ap = new Vector2(_uv[ia].x * w, _uv[ia].y * h);
            Vector2 bp = new Vector2(_uv[ib].x * w, _uv[ib].y * h);
            Vector2 cp = new Vector2(_uv[ic].x * w, _uv[ic].y * h);
            // The triangle's bounding box is clamped to the texture. If it lies fully outside, the
            // check below skips it.
            int x0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(ap.x, Mathf.Min(bp.x, cp.x))));
            int x1 = Mathf.Min(w - 1, Mathf.CeilToInt(Mathf.Max(ap.x, Mathf.Max(bp.x, cp.x))));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(ap.y, Mathf.Min(bp.y, cp.y))));
            int y1 = Mathf.Min(h - 1, Mathf.CeilToInt(Mathf.Max(ap.y, Mathf.Max(bp.y, cp.y))));
            if (x1 < x0 || y1 < y0) continue;
            // den is twice the triangle's signed area in pixels. Near zero means a degenerate
            // triangle, which is skipped so inv stays finite.
            float den = (bp.y - cp.y) * (ap.x - cp.x) + (cp.x - bp.x) * (ap.y - cp.y);
            if (Mathf.Abs(den) < 1e-8f) continue;
            float inv = 1f / den;
            for (int y = y0; y <= y1; y++) {
                // Sampling uses texel centres, hence the +0.5.
                float py = y + 0.5f;
                for (int x = x0; x <= x1; x++) {
                    int i = y * w + x;
                    // Texels that are already transparent stay 0 whatever the coverage, so they
                    // are not tested.
                    if (done[i] || outA[i] == 0) continue;
                    float fx = x + 0.5f;
                    // l1, l2 and l3 are the barycentric weights of a, b and c for this texel
                    // centre, and they sum to 1.
                    float l1 = ((bp.y - cp.y) * (fx - cp.x) + (cp.x - bp.x) * (py - cp.y)) * inv;
                    float l2 = ((cp.y - ap.y) * (fx - cp.x) + (ap.x - cp.x) * (py - cp.y)) * inv;
                    float l3 = 1f - l1 - l2;
                    // The small negative tolerance lets texels lying exactly on a shared edge
                    // count, so seams between triangles leave no unmasked line.
                    if (l1 < -0.002f || l2 < -0.002f || l3 < -0.002f) continue;
                    Vector2 suv = _buv[ia] * l1 + _buv[ib] * l2 + _buv[ic] * l3;
                    // a cobertura é suave (antialiased): o corte é reforçado por um fator pra não sobrar borda fina
                    float cover = Mathf.Max(Sample(chest, suv), Sample(legs, suv));
                    // The texel is marked done before the threshold test, so a texel found
                    // uncovered is not re-tested by a neighbouring triangle.
                    done[i] = true;
                    // Coverage at or below 0.02 (about 5 of 255) leaves the texel untouched.
                    if (cover <= 0.02f) continue;
                    // The factor 1.5 makes coverage of 2/3 or more erase the texel fully. For
                    // example, alpha 200 with cover 0.4 gives 200 * (1 - 0.6) = 80.
                    outA[i] = (byte)(outA[i] * (1f - Mathf.Clamp01(cover * 1.5f)));
                    anyMasked = true;
                }
            }
        }
        if (!anyMasked) return null;   // nada pra cortar: a tattoo original serve

        Color32[] px = _px;
        for (int i = 0; i < total; i++) {
            Color32 c = src[i];
            px[i] = new Color32(c.r, c.g, c.b, outA[i]);
        }

        Texture2D tex = reuse;
        // A texture is only reused with matching size, RGBA32 format and its CPU copy. One that
        // Finish compressed has another format, and one it only released is no longer readable, so
        // either is replaced with a new one.
        if (tex == null || tex.width != w || tex.height != h || tex.format != TextureFormat.RGBA32 || !tex.isReadable) {
            tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "ValheimTattoo_Masked" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
        }
        tex.SetPixels32(px);
        // This builds mipmaps and keeps the CPU copy, which Finish needs in order to compress.
        tex.Apply(true, false);
        if (compress) Finish(tex);
        return tex;
    }

    /// <summary>Comprime (se a resolução permite) e libera a CPU.</summary>
    internal static void Finish(Texture2D tex) {
        // A texture that is no longer readable has already been finished.
        if (tex == null || !tex.isReadable) return;
        // Block compression needs both dimensions to be multiples of 4. Other sizes are only
        // released from the CPU.
        if (tex.width % 4 == 0 && tex.height % 4 == 0) {
            try { tex.Compress(true); } catch { /* sem suporte a compressão */ }
        }
        // makeNoLongerReadable frees the CPU copy, so SetPixels32 can no longer be used on this
        // texture.
        tex.Apply(false, true);
    }
}
