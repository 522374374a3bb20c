/*
 * Builds, for one body region, a separate skinned mesh that copies part of a character's body
 * mesh, pushes it slightly outward along its normals, and gives it a second UV set that places the
 * tattoo art. Build is the entry point. GetInfo reads and measures the body once per shared mesh,
 * and GetSlot picks the region's triangles and projects their vertices once per mesh and slot;
 * both results stay in static dictionaries. Each Build call then turns the cached projections into
 * UVs from the entry's scale and offsets, keeps the triangles whose UV box overlaps the unit
 * square, and MakeMesh compacts them into a new or reused mesh. The scratch buffers are static and
 * shared by all calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimTattoos
{
    // ---- O truque principal: cada tatuagem é uma casca em volta do corpo.
    //
    // Da malha do corpo tu extrai NOVO submesh = só os triângulos que moram em ossos da região
    // (peito = coluna+ombros; braço esquerdo = BraçoEsq+Ante+Mão; e por aí vai), com pesos iguais
    // aos do corpo, então anima igualzinho e não dá costura na junta. Aí calcula UV nesse novo
    // mesh: "cilíndrico" em torno do membro (faixa em volta do braço/perna) ou
    // plano (face/peito/costas).
    internal static class ShellBuilder
    {
        /// <summary>
        /// Per-body-mesh data filled by GetInfo. The arrays are indexed by body vertex, and the
        /// axes and Height describe the bind pose in mesh space.
        /// </summary>
        private class BodyInfo
        {
            public Vector3[] Verts;
            public Vector2[] BodyUV;
            public Vector3[] Normals;
            public BoneWeight[] Weights;
            public int[] Tris;
            public int[] Dominant;          // osso com mais peso em cada vértice do corpo
            public Matrix4x4[] BindPoses;
            public Dictionary<string, int> BoneIndex;
            public Dictionary<string, Vector3> Joints;  // posição do osso = bindpose^-1

            public Vector3 Up, Left, Front;  // eixos do corpo
            public float Height;             // pé→cabeça, com 12% de folga
            /// <summary>
            /// Set true only after every check in GetInfo passes. Build returns null while it is
            /// false.
            /// </summary>
            public bool Valid;
        }

        /// <summary>
        /// Fixed per-slot settings. Flat slots use Bones, Facing and the hard-coded centers in
        /// GetSlot, while cylinder slots use LimbBones, Start, End and Center.
        /// </summary>
        class SlotDef
        {
            /// <summary>
            /// Selects the wrap-around projection, where Bones and Facing go unused; flat slots
            /// leave the limb fields unused.
            /// </summary>
            public bool Cylinder;
            public string[] Bones;       // ossos que contam como "desse pedaço"
            public float Facing;         // peito/barriga: qual lado; costas: -1
            public float Size;           // tamanho da arte = Size * altura do corpo

            public string Start, End;    // eixo do membro (cilindro)
            public string[] LimbBones;
            public float Center = 0.68f; // onde no membro (fração, de Start pra End) a faixa fica
        }

        /// <summary>
        /// Entry-independent result of GetSlot, so a change of scale or offsets only reruns the
        /// cheap UV step in Build.
        /// </summary>
        class SlotCache
        {
            public int[] Tris;     // triângulos do novo mesh
            public int[] Verts;    // vértices do corpo usados
            /// <summary>
            /// P0 and P1 run parallel to Verts (index k), not to body vertex indices.
            /// </summary>
            public float[] P0, P1; // plano: (esq, cima) corpo / cilindro: (ângulo around, comprimento)
            public float Radius;   // cilindro: raio do membro na faixa
            public float Length;   // cilindro: comprimento do start→end
        }

        /// <summary>
        /// With Height 2 the shell sits 0.003 units out from the body surface.
        /// </summary>
        const float PushOut = 0.0015f;   // fração da altura pra fora da malha, anda junto na animação

        /// <summary>
        /// Size is the art's edge as a fraction of Height. On the legs, Center 0.6 puts the band
        /// closer to the hip than the default 0.68.
        /// </summary>
        static readonly Dictionary<TattooSlot, SlotDef> Defs = new Dictionary<TattooSlot, SlotDef>
        {
            {
                TattooSlot.Face, new SlotDef
                {
                    Bones = new[] { "Head", "Jaw", "Neck" }, Facing = +1f, Size = 0.07f
                }
            },
            {
                TattooSlot.Chest, new SlotDef
                {
                    Bones = new[] { "Spine", "Spine1", "Spine2", "LeftShoulder", "RightShoulder" },
                    Facing = +1f, Size = 0.13f
                }
            },
            {
                TattooSlot.Back, new SlotDef
                {
                    Bones = new[] { "Spine", "Spine1", "Spine2", "LeftShoulder", "RightShoulder" },
                    Facing = -1f, Size = 0.16f
                }
            },
            {
                TattooSlot.LeftArm, new SlotDef
                {
                    Cylinder = true,
                    Start = "LeftArm", End = "LeftHand",
                    LimbBones = new[] { "LeftArm", "LeftForeArm", "LeftHand" },
                    Size = 0.15f
                }
            },
            {
                TattooSlot.RightArm, new SlotDef
                {
                    Cylinder = true,
                    Start = "RightArm", End = "RightHand",
                    LimbBones = new[] { "RightArm", "RightForeArm", "RightHand" },
                    Size = 0.15f
                }
            },
            {
                TattooSlot.LeftLeg, new SlotDef
                {
                    Cylinder = true,
                    Start = "LeftUpLeg", End = "LeftFoot",
                    LimbBones = new[] { "LeftUpLeg", "LeftLeg" },
                    Size = 0.16f, Center = 0.6f
                }
            },
            {
                TattooSlot.RightLeg, new SlotDef
                {
                    Cylinder = true,
                    Start = "RightUpLeg", End = "RightFoot",
                    LimbBones = new[] { "RightUpLeg", "RightLeg" },
                    Size = 0.16f, Center = 0.6f
                }
            },
        };

        /// <summary>
        /// Both caches are keyed by the shared body mesh, so characters using the same mesh share
        /// one analysis, including a failed one.
        /// </summary>
        static readonly Dictionary<Mesh, BodyInfo> Infos = new Dictionary<Mesh, BodyInfo>();
        static readonly Dictionary<Mesh, SlotCache[]> Caches = new Dictionary<Mesh, SlotCache[]>();

        /// <summary>
        /// Scratch arrays indexed by body vertex. A call writes only the slot's cached vertices and
        /// reads only those, so stale values elsewhere do no harm; the arrays only grow.
        /// </summary>
        static Vector2[] _uv = new Vector2[0];
        static float[] _da = new float[0];
        /// <summary>
        /// Stamp map from body vertex to shell vertex. An entry counts only when its stamp equals
        /// _stamp, so bumping _stamp empties the map without clearing the arrays.
        /// </summary>
        static int[] _mapStamp = new int[0];
        static int[] _mapIdx = new int[0];
        static int _stamp;
        /// <summary>
        /// Triangle corners, as body vertex numbers, that survive Build's filter and go to
        /// MakeMesh.
        /// </summary>
        static readonly List<int> _keep = new List<int>();

        // scratch do MakeMesh (reaproveitado pra não alocar toda vez)
        static readonly List<Vector3> _v = new List<Vector3>();
        static readonly List<Vector3> _n = new List<Vector3>();
        static readonly List<Vector2> _u0 = new List<Vector2>();
        static readonly List<Vector2> _u1 = new List<Vector2>();
        static readonly List<BoneWeight> _w = new List<BoneWeight>();
        static readonly List<int> _t = new List<int>();

        // ---- Monta (ou atualiza) a casca. Se veio `reuse`, reaproveita esse mesh em vez de
        // criar um novo.
        internal static Mesh Build(SkinnedMeshRenderer body, TattooSlot slot, TattooEntry e, Mesh reuse = null)
        {
            // Returns null when nothing can be drawn: missing inputs, an invalid body, a region
            // with no triangles, or art that lands on no triangle. In those cases reuse is left
            // untouched.
            if (body == null || body.sharedMesh == null || e == null)
            {
                return null;
            }

            var info = GetInfo(body);
            if (info == null || !info.Valid)
            {
                return null;
            }

            SlotDef def = Defs[slot];
            SlotCache cache = GetSlot(body.sharedMesh, info, slot, def);
            if (cache == null || cache.Tris.Length == 0)
            {
                return null;
            }

            int nAll = info.Verts.Length;
            if (_uv.Length < nAll)
            {
                _uv = new Vector2[nAll];
                _da = new float[nAll];
            }

            Vector2[] uv = _uv;
            // Example: Chest Size 0.13, Height 2 and Scale 1 give artSize 0.26, so the art covers
            // ±0.13 around the slot center. Scale is clamped to 0.4..2.
            float artSize = def.Size * info.Height * Mathf.Clamp(e.Scale, 0.4f, 2f);
            float invArt = 1f / artSize;

            int[] vs = cache.Verts;
            int[] srcTris = cache.Tris;
            _keep.Clear();

            // Flat case: P0 and P1 are distances along left and up from the slot center. Each
            // offset unit moves the art 15% of Height, e.g. OffsetH 1 with Height 2 shifts it 0.3.
            if (!def.Cylinder)
            {
                float height = info.Height;
                float offH = e.OffsetH * 0.15f * height;
                float offV = e.OffsetV * 0.15f * height;
                for (int k = 0; k < vs.Length; k++)
                {
                    // With zero offsets, a vertex at P0 0.13 with artSize 0.26 gets U = 0.13 /
                    // 0.26 + 0.5 = 1, the square's edge.
                    uv[vs[k]] = new Vector2(
                        (cache.P0[k] - offH) * invArt + 0.5f,
                        (cache.P1[k] - offV) * invArt + 0.5f);
                }

                // só fica o triângulo que encosta no quadrado da arte
                for (int i = 0; i < srcTris.Length; i += 3)
                {
                    int a = srcTris[i], b = srcTris[i + 1], cc = srcTris[i + 2];
                    if (TouchesQuad(uv[a], uv[b], uv[cc]))
                    {
                        _keep.Add(a);
                        _keep.Add(b);
                        _keep.Add(cc);
                    }
                }
            }
            else
            {
                // Cylinder case: OffsetH 1 turns the art half a turn. offV is where the art's
                // middle sits along the limb; Length 0.6, Center 0.68 and OffsetV 0 give 0.408,
                // and OffsetV 1 moves it 35% of Length toward Start.
                float offH = e.OffsetH * Mathf.PI;     // gira a imagem em volta
                float offV = cache.Length * (def.Center - e.OffsetV * 0.35f); // desce/sobe na faixa
                float rad = cache.Radius;
                float[] da = _da; // reusa, do ponto ao ângulo da tatuagem
                for (int k = 0; k < vs.Length; k++)
                {
                    // V falls as P1 grows, so the art's top faces Start.
                    int v = vs[k];
                    // Wraps the angle from the art's center into [-π, π). With P0 3.0 and offH π
                    // it becomes about -0.14.
                    float da0 = Mathf.Repeat(cache.P0[k] - offH + Mathf.PI, 2 * Mathf.PI) - Mathf.PI;
                    da[v] = da0;
                    // U = arco do tamanho da arte, pra face não esticar quando o cano é largo
                    uv[v] = new Vector2(
                        da0 * rad * invArt + 0.5f,
                        (offV - cache.P1[k]) * invArt + 0.5f);
                }

                for (int i = 0; i < srcTris.Length; i += 3)
                {
                    int a = srcTris[i], b = srcTris[i + 1], cc = srcTris[i + 2];
                    // spread is the largest angular distance of any corner from the art's center.
                    // A triangle straddling the ±π seam has corners near both ends of U, and its
                    // box would cover the whole square; its corners lie past 120°, so it is
                    // dropped here.
                    float spread = Mathf.Max(Mathf.Abs(da[a]), Mathf.Max(Mathf.Abs(da[b]), Mathf.Abs(da[cc])));
                    if (spread > 120f * Mathf.Deg2Rad) // não pega a volta do outro lado
                    {
                        continue;
                    }

                    if (TouchesQuad(uv[a], uv[b], uv[cc]))
                    {
                        _keep.Add(a);
                        _keep.Add(b);
                        _keep.Add(cc);
                    }
                }
            }

            // Empty when the offsets push the art entirely off the region.
            if (_keep.Count == 0)
            {
                return null;
            }

            return MakeMesh(info, _keep, uv, slot, reuse);
        }

        /// <summary>
        /// Averages vertex normals instead of using edges, so triangle winding does not matter.
        /// </summary>
        static Vector3 TriNormal(BodyInfo info, int a, int b, int c)
        {
            return (info.Normals[a] + info.Normals[b] + info.Normals[c]).normalized;
        }

        /// <summary>
        /// Conservative test: a triangle whose box overlaps the square is kept even if the triangle
        /// itself misses it, and touching an edge counts.
        /// </summary>
        static bool TouchesQuad(Vector2 a, Vector2 b, Vector2 c)
        {
            // overlap da caixa do triângulo com o quadrado [0,1]²
            float minU = Mathf.Min(a.x, Mathf.Min(b.x, c.x)), maxU = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
            float minV = Mathf.Min(a.y, Mathf.Min(b.y, c.y)), maxV = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
            return maxU >= 0f && minU <= 1f && maxV >= 0f && minV <= 1f;
        }

        static Mesh MakeMesh(BodyInfo info, List<int> tris, Vector2[] uvAll, TattooSlot slot, Mesh reuse)
        {
            // Freshly grown arrays are all zero. Resetting _stamp to 0 makes the increment below
            // start at 1, with no false hits.
            int n = info.Verts.Length;
            if (_mapStamp.Length < n)
            {
                _mapStamp = new int[n];
                _mapIdx = new int[n];
                _stamp = 0;
            }

            // Before the counter reaches MaxValue, all stamps are cleared and counting restarts at
            // 1, so an old stamp can never match.
            if (++_stamp == int.MaxValue)
            {
                Array.Clear(_mapStamp, 0, _mapStamp.Length);
                _stamp = 1;
            }

            _v.Clear();
            _n.Clear();
            _u0.Clear();
            _u1.Clear();
            _w.Clear();
            _t.Clear();
            float push = PushOut * info.Height;

            // Each body vertex is copied once, in order of first use, and later corners reuse its
            // index. E.g. triangles (7,3,9) and (3,9,12) give shell vertices 7,3,9,12 and indices
            // 0,1,2,1,2,3.
            for (int i = 0; i < tris.Count; i++)
            {
                int v = tris[i];
                int idx;
                if (_mapStamp[v] == _stamp)
                {
                    idx = _mapIdx[v];
                }
                else
                {
                    idx = _v.Count;
                    _mapStamp[v] = _stamp;
                    _mapIdx[v] = idx;
                    Vector3 nrm = info.Normals[v];
                    // The copy keeps the body vertex's bone weights, and the shell gets the body's
                    // bind poses, so it skins against the same bone indices as the body.
                    _v.Add(info.Verts[v] + nrm * push);
                    _n.Add(nrm);
                    _u0.Add(uvAll[v]);
                    // UV1 carries the body's own UV for each vertex, or zeros when the body had
                    // none.
                    _u1.Add(info.BodyUV[v]);
                    _w.Add(info.Weights[v]);
                }

                _t.Add(idx);
            }

            // com `reuse`, limpa e preenche o mesmo objeto em vez de criar outro
            Mesh mesh = reuse;
            if (mesh == null)
            {
                mesh = new Mesh();
                mesh.name = "ValheimTattoo_" + slot;
            }
            else
            {
                // Clear(false) empties the reused mesh and resets its vertex layout before the new
                // data goes in.
                mesh.Clear(false);
            }

            mesh.SetVertices(_v);
            mesh.SetNormals(_n);
            mesh.SetUVs(0, _u0);
            mesh.SetUVs(1, _u1);
            mesh.boneWeights = _w.ToArray();
            mesh.bindposes = info.BindPoses;
            // Triangles are set after the vertices, so every index is already in range. Bounds
            // come from the pushed bind-pose positions.
            mesh.SetTriangles(_t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---- Qual parte do corpo é de quem (por malha do corpo, reaproveita entre personagens)
        static SlotCache GetSlot(Mesh mesh, BodyInfo info, TattooSlot slot, SlotDef def)
        {
            // Results, including empty ones, are cached per body mesh in an array indexed by the
            // slot's integer value, so each region is analysed once.
            SlotCache[] perSlot;
            if (!Caches.TryGetValue(mesh, out perSlot))
            {
                Caches[mesh] = perSlot = new SlotCache[TattooSet.AllSlots.Length];
            }

            int si = (int)slot;
            if (perSlot[si] != null)
            {
                return perSlot[si];
            }

            var c = new SlotCache();
            // Holds body bone indices. Names the body lacks are skipped, so an empty set yields no
            // triangles.
            HashSet<int> inSet = BoneSet(info, def.Cylinder ? def.LimbBones : def.Bones);

            int[] tris = info.Tris;
            var keep = new List<int>(tris.Length / 8);
            Vector3 front = info.Front * def.Facing;
            for (int i = 0; i < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], cc = tris[i + 2];
                // Majority vote over the corners' dominant bones: a triangle is kept when two or
                // three corners fall in the set.
                int votes = (inSet.Contains(info.Dominant[a]) ? 1 : 0) + (inSet.Contains(info.Dominant[b]) ? 1 : 0) +
                            (inSet.Contains(info.Dominant[cc]) ? 1 : 0);
                if (votes < 2)
                {
                    continue; // borda da peça: triângulo que cruza a junta fica com o outro
                }

                if (!def.Cylinder)
                {
                    // face/peito/costas: só o lado virado pra Facing
                    Vector3 nrm = TriNormal(info, a, b, cc);
                    // 0.3 keeps normals within about 72° of the facing direction. For the back,
                    // front is negated, so chest and back share bones but take opposite sides.
                    if (Vector3.Dot(nrm, front) <= 0.3f)
                    {
                        continue;
                    }
                }

                keep.Add(a);
                keep.Add(b);
                keep.Add(cc);
            }

            c.Tris = keep.ToArray();

            // Vértices do corpo usados pelos triângulos, em ordem
            var idxOf = new HashSet<int>(keep);
            // Verts is the sorted set of distinct body vertices used by the kept triangles, and P0
            // and P1 follow the same order.
            c.Verts = new int[idxOf.Count];
            idxOf.CopyTo(c.Verts);
            Array.Sort(c.Verts);
            c.P0 = new float[c.Verts.Length];
            c.P1 = new float[c.Verts.Length];

            if (!def.Cylinder)
            {
                float height = info.Height;
                // On the back, left is flipped so that U still grows toward the viewer's right
                // when seen from behind, as the chest does from the front.
                Vector3 leftSigned = def.Facing > 0f ? info.Left : -info.Left;
                Vector3 upAxis = info.Up;
                Vector3 center;
                // Face is centered 6% of Height above the Head joint, Chest 1% above Spine2, and
                // Back (the default case) 2% below Spine2.
                switch (slot)
                {
                    case TattooSlot.Face:
                        center = J(info, "Head") + upAxis * (0.06f * height);
                        break;
                    case TattooSlot.Chest:
                        center = J(info, "Spine2") + upAxis * (0.01f * height);
                        break;
                    default:
                        center = J(info, "Spine2") - upAxis * (0.02f * height);
                        break;
                }

                for (int k = 0; k < c.Verts.Length; k++)
                {
                    Vector3 rel = info.Verts[c.Verts[k]] - center;
                    c.P0[k] = Vector3.Dot(rel, leftSigned);
                    c.P1[k] = Vector3.Dot(rel, upAxis);
                }
            }
            else
            {
                // Missing limb joints give an empty result that is cached, so Build returns null
                // for this slot from then on.
                if (!info.Joints.ContainsKey(def.Start) || !info.Joints.ContainsKey(def.End))
                {
                    c.Tris = new int[0];
                    return perSlot[si] = c;
                }

                Vector3 a = J(info, def.Start), b = J(info, def.End);
                Vector3 axisL = (b - a).normalized;
                c.Length = (b - a).magnitude;

                // Angle zero points along the body's front with the limb direction removed. refU
                // is turned toward the body's left, so angles grow toward Left on every limb.
                Vector3 refP = (info.Front - axisL * Vector3.Dot(info.Front, axisL)).normalized;
                Vector3 refU = Vector3.Cross(axisL, refP);
                if (Vector3.Dot(refU, info.Left) < 0f)
                {
                    refU = -refU;
                }

                // raio = mediana das distâncias dos vértices da peça ao eixo
                var ds = new List<float>();
                // Every body vertex dominated by a limb bone counts here, not only the vertices of
                // kept triangles.
                for (int k = 0; k < info.Verts.Length; k++)
                {
                    if (!inSet.Contains(info.Dominant[k]))
                    {
                        continue;
                    }

                    Vector3 r = info.Verts[k] - a;
                    ds.Add((r - axisL * Vector3.Dot(r, axisL)).magnitude);
                }

                if (ds.Count == 0)
                {
                    c.Tris = new int[0];
                    return perSlot[si] = c;
                }

                ds.Sort();
                // With an even count this takes the upper middle value, e.g. index 2 of 4 sorted
                // distances.
                c.Radius = ds[ds.Count / 2];

                for (int k = 0; k < c.Verts.Length; k++)
                {
                    Vector3 r = info.Verts[c.Verts[k]] - a;
                    // P1 is the distance along the axis from Start and can be negative or exceed
                    // Length. P0 is the angle around the axis, between -π and π.
                    float len = Vector3.Dot(r, axisL);
                    Vector3 proj = r - axisL * len;
                    c.P1[k] = len;
                    c.P0[k] = Mathf.Atan2(Vector3.Dot(proj, refU), Vector3.Dot(proj, refP));
                }
            }

            return perSlot[si] = c;
        }

        /// <summary>
        /// Maps bone names to body bone indices through BoneIndex and drops names that are absent.
        /// </summary>
        static HashSet<int> BoneSet(BodyInfo info, string[] names)
        {
            var set = new HashSet<int>();
            foreach (string n in names)
            {
                int idx;
                if (info.BoneIndex.TryGetValue(n, out idx))
                {
                    set.Add(idx);
                }
            }

            return set;
        }

        /// <summary>
        /// Returns the bind-pose joint position, or the origin when the bone is absent. GetInfo
        /// requires Head and Spine2, and GetSlot checks Start and End before calling this.
        /// </summary>
        static Vector3 J(BodyInfo info, string bone)
        {
            Vector3 p;
            return info.Joints.TryGetValue(bone, out p) ? p : Vector3.zero;
        }

        // ---- Lê a malha do personagem e mede os eixos dele (cache)
        static BodyInfo GetInfo(SkinnedMeshRenderer body)
        {
            Mesh src = body.sharedMesh;
            BodyInfo cached;
            if (Infos.TryGetValue(src, out cached))
            {
                return cached;
            }

            var info = new BodyInfo();
            // The entry is stored before analysis, so a body that fails any check stays cached as
            // invalid and its error is logged once, not on every Build.
            Infos[src] = info;

            try
            {
                // Unity only exposes vertex data of readable meshes. Otherwise info stays invalid.
                if (!src.isReadable)
                {
                    Plugin.Log.LogError("Malha do corpo '" + src.name + "' não é legível, tatuagens desativadas pra ela.");
                    return info;
                }

                info.Verts = src.vertices;
                info.BodyUV = src.uv;
                // Missing body UVs are replaced by zeros so MakeMesh can always fill UV1.
                if (info.BodyUV == null || info.BodyUV.Length != info.Verts.Length)
                {
                    info.BodyUV = new Vector2[info.Verts.Length];
                }

                info.Normals = src.normals;
                info.Weights = src.boneWeights;
                info.Tris = src.GetTriangles(0);
                info.BindPoses = src.bindposes;
                Transform[] bones = body.bones;
                // Weights must cover every vertex, and the renderer's bones must match the bind
                // poses, since the two are indexed together below.
                if (info.Weights == null || info.Weights.Length != info.Verts.Length ||
                    bones == null || bones.Length != info.BindPoses.Length)
                {
                    Plugin.Log.LogError("Malha do corpo '" + src.name + "' sem pesos/ossos compatíveis.");
                    return info;
                }

                if (info.Normals == null || info.Normals.Length != info.Verts.Length)
                {
                    // Normals are rebuilt on a temporary copy so the shared body mesh is not
                    // changed.
                    Mesh copy = UnityEngine.Object.Instantiate(src);
                    copy.RecalculateNormals();
                    info.Normals = copy.normals;
                    UnityEngine.Object.Destroy(copy);
                }

                info.BoneIndex = new Dictionary<string, int>();
                info.Joints = new Dictionary<string, Vector3>();
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == null)
                    {
                        continue;
                    }

                    string n = bones[i].name;
                    if (info.BoneIndex.ContainsKey(n))
                    {
                        continue; // osso duplicado: fica com o primeiro
                    }

                    info.BoneIndex[n] = i;
                    // The inverse bind pose maps bone space to mesh space, so its translation
                    // column is the joint's bind-pose position.
                    info.Joints[n] = info.BindPoses[i].inverse.GetColumn(3);
                }

                info.Dominant = new int[info.Verts.Length];
                // The dominant bone is the one with the largest of the four weights. Comparisons
                // are strict, so on a tie the earlier slot wins.
                for (int i = 0; i < info.Weights.Length; i++)
                {
                    BoneWeight w = info.Weights[i];
                    int bi = w.boneIndex0;
                    float best = w.weight0;
                    if (w.weight1 > best)
                    {
                        bi = w.boneIndex1;
                        best = w.weight1;
                    }

                    if (w.weight2 > best)
                    {
                        bi = w.boneIndex2;
                        best = w.weight2;
                    }

                    if (w.weight3 > best)
                    {
                        bi = w.boneIndex3;
                    }

                    info.Dominant[i] = bi;
                }

                // These joints feed the axes, Height and the flat centers. Without any one of
                // them, info stays invalid.
                string[] need = { "Head", "Hips", "LeftArm", "RightArm", "LeftFoot", "LeftToeBase", "Spine2" };
                foreach (string n in need)
                {
                    if (!info.Joints.ContainsKey(n))
                    {
                        Plugin.Log.LogError("Osso '" + n + "' não encontrado no corpo, tatuagens desativadas.");
                        return info;
                    }
                }

                // Eixos: cima = quadril→cabeça, esquerda = ombro→ombro, frente = tornozelo→pé
                Vector3 up = (info.Joints["Head"] - info.Joints["Hips"]).normalized;
                Vector3 left = info.Joints["LeftArm"] - info.Joints["RightArm"];
                // Left is made perpendicular to up, and front to both, which gives an orthonormal
                // frame.
                left = (left - up * Vector3.Dot(left, up)).normalized;
                Vector3 front = info.Joints["LeftToeBase"] - info.Joints["LeftFoot"];
                front = (front - up * Vector3.Dot(front, up) - left * Vector3.Dot(front, left)).normalized;
                info.Up = up;
                info.Left = left;
                info.Front = front;

                // Example: joints 1.6 apart along up give a Height of 1.792.
                info.Height = Vector3.Dot(info.Joints["Head"] - info.Joints["LeftFoot"], up) * 1.12f;
                // A degenerate front, e.g. a toe joint straight above the foot joint, normalizes
                // to zero and fails the 0.5 test.
                info.Valid = info.Height > 0f && front.sqrMagnitude > 0.5f;
                if (!info.Valid)
                {
                    Plugin.Log.LogError("Não deu pra calcular os eixos do corpo '" + body.sharedMesh.name + "'.");
                }
            }
            catch (Exception ex)
            {
                // Any exception leaves the cached entry invalid, so later Build calls for this
                // mesh return null.
                Plugin.Log.LogError($"Erro analisando o corpo: {ex}");
                info.Valid = false;
            }

            return info;
        }
    }
}
