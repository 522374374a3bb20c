using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimTattoos
{
    // Constrói a mesh da tatuagem: casca por cima do corpo, skinada pelos mesmos ossos
    // e com UV calculado num plano REAL do corpo (costas, peito, braços, pernas) — então
    // a imagem cai reta mesmo com o personagem virado, de frente ou de lado.
    internal static class ShellBuilder
    {
        // Folga pequena pra fora da pele (fração da altura do corpo).
        private const float PushOut = 0.0015f;

        /// <summary>
        /// Analysis of one body mesh, cached per shared mesh. Verts, BodyUV, Normals, Weights and
        /// Dominant are parallel arrays indexed by vertex, and Tris indexes into them.
        /// </summary>
        private class BodyInfo
        {
            public Vector3[] Verts;
            public Vector2[] BodyUV;
            public Vector3[] Normals;
            public BoneWeight[] Weights;
            public int[] Tris;
            /// <summary>
            /// Bone index with the largest weight for each vertex. Slots use it to decide which
            /// triangles belong to which body part.
            /// </summary>
            public int[] Dominant;
            public Matrix4x4[] BindPoses;
            public Dictionary<string, int> BoneIndex;
            public Dictionary<string, Vector3> Joints;   // juntas em espaço de repouso
            public Vector3 Up, Left, Front;              // vertical / pra esquerda da pessoa / rosto (unitários)
            public float Height;
            public bool Valid;
        }

        private class SlotDef
        {
            public bool Cylinder;                        // braços/pernas: enrola no eixo
            public string[] Bones;                       // ossos do corpo (medem/filtram)
            public float Facing;                         // +1 ou -1: qual lado o triângulo tem que olhar
            public float Size;                           // tamanho da tatuagem (fração da altura)
            public string Start, End;                    // eixo do membro (cilindro)
            public string[] LimbBones;                   // ossos dos polígonos do membro (filtro do cilindro)
            public float Center = 0.68f;                 // onde a tatuagem fica no comprimento do membro
        }

        /// <summary>
        /// Every TattooSlot passed to Build must have an entry here, because Defs[slot] throws for
        /// a missing key.
        /// </summary>
        private static readonly Dictionary<TattooSlot, SlotDef> Defs = new Dictionary<TattooSlot, SlotDef>
        {
            // rosto: cabeça, mandíbula e pescoço, olhando pra frente
            { TattooSlot.Face,   new SlotDef { Bones = new[] { "Head", "Jaw", "Neck" }, Facing = 1f, Size = 0.07f } },
            // peito e costas: casca inteira do torso/ombros, olhando pros lados certos
            { TattooSlot.Chest,  new SlotDef { Bones = new[] { "Spine", "Spine1", "Spine2", "LeftShoulder", "RightShoulder" },
                                               Facing = 1f, Size = 0.13f } },
            { TattooSlot.Back,   new SlotDef { Bones = new[] { "Spine", "Spine1", "Spine2", "LeftShoulder", "RightShoulder" },
                                               Facing = -1f, Size = 0.16f } },
            // braços: cilindro no eixo do braço
            { TattooSlot.LeftArm,  new SlotDef { Cylinder = true, Start = "LeftArm",  End = "LeftHand",
                                                 LimbBones = new[] { "LeftArm", "LeftForeArm", "LeftHand" }, Size = 0.15f } },
            { TattooSlot.RightArm, new SlotDef { Cylinder = true, Start = "RightArm", End = "RightHand",
                                                 LimbBones = new[] { "RightArm", "RightForeArm", "RightHand" }, Size = 0.15f } },
            // coxas: no eixo da perna. Centrada mais pra cima que nos braços.
            { TattooSlot.LeftLeg,  new SlotDef { Cylinder = true, Start = "LeftUpLeg", End = "LeftFoot",
                                                 LimbBones = new[] { "LeftUpLeg", "LeftLeg" }, Size = 0.16f, Center = 0.60f } },
            { TattooSlot.RightLeg, new SlotDef { Cylinder = true, Start = "RightUpLeg", End = "RightFoot",
                                                 LimbBones = new[] { "RightUpLeg", "RightLeg" }, Size = 0.16f, Center = 0.60f } },
        };

        /// <summary>
        /// Entries are never removed, and invalid results stay cached, so each mesh is analysed at
        /// most once.
        /// </summary>
        private static readonly Dictionary<Mesh, BodyInfo> Infos = new Dictionary<Mesh, BodyInfo>();

        // Diagnóstico: contagens da última construção (pro log de debug).
        private static int _diagBones, _diagFacing, _diagQuad;

        // body = a SkinnedMeshRenderer do corpo (mesh + ossos)
        internal static Mesh Build(SkinnedMeshRenderer body, TattooSlot slot, TattooEntry e)
        {
            if (body == null || body.sharedMesh == null || e == null) return null;
            var info = GetInfo(body);
            if (info == null || !info.Valid) return null;

            var def = Defs[slot];
            int vCount = info.Verts.Length;
            var uvAll = new Vector2[vCount];

            int[] triIn = info.Tris;
            var kept = new List<int>(triIn.Length / 4);

            // Tamanho: fração da altura do corpo, vezes a escala escolhida (0.4 a 2).
            float sz = def.Size * info.Height * Mathf.Clamp(e.Scale, 0.4f, 2f);

            Vector2 min, max;

            if (!def.Cylinder)
            {
                // ----- rosto/peito/costas: plano caído na frente do corpo -----
                var bones = BoneSet(info, def.Bones);
                Vector3 drawDir = info.Front * def.Facing;
                // On the back the right axis is flipped, so the image reads correctly when seen
                // from behind instead of mirrored.
                Vector3 Rn = def.Facing > 0f ? info.Left : -info.Left;
                Vector3 Un = info.Up;
                float H = info.Height;

                Vector3 anchor;
                switch (slot)
                {
                    case TattooSlot.Face: anchor = J(info, "Head") + Un * (0.06f * H); break;
                    case TattooSlot.Chest: anchor = J(info, "Spine2") + Un * (0.01f * H); break;
                    default: anchor = J(info, "Spine2") - Un * (0.02f * H); break;
                }
                // Each unit of offset moves the anchor by 15% of the body height.
                anchor = anchor + Un * (e.OffsetV * 0.15f * H) + Rn * (e.OffsetH * 0.15f * H);

                for (int i = 0; i < vCount; i++)
                {
                    Vector3 rel = info.Verts[i] - anchor;
                    // A vertex exactly at the anchor maps to (0.5, 0.5). A vertex sz/2 along Rn
                    // maps to u = 1, so the tattoo fills UV [0,1] across a span of sz.
                    uvAll[i] = new Vector2(Vector3.Dot(rel, Rn) / sz + 0.5f, Vector3.Dot(rel, Un) / sz + 0.5f);
                }

                _diagQuad = _diagFacing = _diagBones = 0;
                for (int t = 0; t < triIn.Length; t += 3)
                {
                    int a = triIn[t], b = triIn[t + 1], c = triIn[t + 2];
                    int hits = (bones.Contains(info.Dominant[a]) ? 1 : 0)
                             + (bones.Contains(info.Dominant[b]) ? 1 : 0)
                             + (bones.Contains(info.Dominant[c]) ? 1 : 0);
                    // At least two of the three vertices must be dominated by a slot bone. This
                    // keeps edge triangles but drops ones that only brush the region.
                    if (hits < 2) continue; _diagBones++;
                    // tem que estar virado pro lado certo: a normal do triângulo alinhada
                    // com a direção de desenho (frente ou costas)
                    if (Vector3.Dot(TriNormal(info, a, b, c), drawDir) <= 0.3f) continue; _diagFacing++;
                    // só desenha os triângulos que realmente cruzam o quadrado da tatuagem
                    if (!TouchesQuad(uvAll[a], uvAll[b], uvAll[c])) continue; _diagQuad++;
                    kept.Add(a); kept.Add(b); kept.Add(c);
                }
            }
            else
            {
                // ----- braços/pernas: cilindro no eixo do membro -----
                var bones = BoneSet(info, def.LimbBones);
                // Both axis joints are required here. J() would otherwise return the origin and
                // produce a meaningless axis.
                if (!info.Joints.ContainsKey(def.Start) || !info.Joints.ContainsKey(def.End)) return null;
                Vector3 J1 = J(info, def.Start), J2 = J(info, def.End);
                Vector3 A = (J2 - J1).normalized;
                float len = (J2 - J1).magnitude;
                // Front with its component along the limb removed gives the angle-zero direction.
                // This is zero if the limb points straight along Front.
                Vector3 sideRef = (info.Front - A * Vector3.Dot(info.Front, A)).normalized;
                Vector3 sideZ = Vector3.Cross(A, sideRef);
                // Orients the circle so that positive angles always turn toward the character's
                // left, on both arms and both legs.
                if (Vector3.Dot(sideZ, info.Left) < 0) sideZ = -sideZ;

                var angOf = new float[vCount];
                var radii = new List<float>();
                var along = new float[vCount];
                for (int i = 0; i < vCount; i++)
                {
                    Vector3 rel = info.Verts[i] - J1;
                    float al = Vector3.Dot(rel, A);
                    Vector3 rad = rel - A * al;
                    along[i] = al;
                    // Angle 0 is the front of the limb. The range is [-π, π].
                    angOf[i] = Mathf.Atan2(Vector3.Dot(rad, sideZ), Vector3.Dot(rad, sideRef));
                    if (bones.Contains(info.Dominant[i])) radii.Add(rad.magnitude);
                }
                if (radii.Count == 0) return null;
                radii.Sort();
                // The median radius of limb vertices ignores outliers such as hands or cuffs that
                // a mean would pick up.
                float R = radii[radii.Count / 2]; // raio típico do membro

                // OffsetH = 1 rotates the tattoo half a turn, to the back of the limb.
                float aim = e.OffsetH * Mathf.PI;
                // Distance from Start to the tattoo centre along the axis. Example: Center 0.68
                // and OffsetV 0 give 68% of the Start–End length. OffsetV 1 gives 33%, nearer the
                // shoulder or hip.
                float hw = len * (def.Center - e.OffsetV * 0.35f);

                var angD = new float[vCount];
                for (int i = 0; i < vCount; i++)
                {
                    // Angle relative to the aim, wrapped into [-π, π), so 0 is the tattoo centre
                    // line.
                    angD[i] = Mathf.Repeat(angOf[i] - aim + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
                    // u is arc length (angle × radius), so the image is not stretched around the
                    // limb. v grows toward Start, so the top of the image points up the limb.
                    uvAll[i] = new Vector2(angD[i] * R / sz + 0.5f, (hw - along[i]) / sz + 0.5f);
                }

                // 120 degrees either side of the aim. This keeps the ±π wrap seam out of every
                // kept triangle, because a triangle crossing it would have UVs spanning the whole
                // circle.
                float restrict = Mathf.PI * 2f / 3f;

                _diagQuad = _diagFacing = _diagBones = 0;
                for (int t = 0; t < triIn.Length; t += 3)
                {
                    int a = triIn[t], b = triIn[t + 1], c = triIn[t + 2];
                    int hits = (bones.Contains(info.Dominant[a]) ? 1 : 0)
                             + (bones.Contains(info.Dominant[b]) ? 1 : 0)
                             + (bones.Contains(info.Dominant[c]) ? 1 : 0);
                    if (hits < 2) continue; _diagBones++;
                    if (Mathf.Abs(angD[a]) > restrict || Mathf.Abs(angD[b]) > restrict
                        || Mathf.Abs(angD[c]) > restrict) continue; _diagFacing++;
                    if (!TouchesQuad(uvAll[a], uvAll[b], uvAll[c])) continue; _diagQuad++;
                    kept.Add(a); kept.Add(b); kept.Add(c);
                }
            }

            // Faixa real de UV (pro log: vê se tá aparecendo tudo ou cortado)
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < vCount; i++)
            {
                min = Vector2.Min(min, uvAll[i]);
                max = Vector2.Max(max, uvAll[i]);
            }
            Plugin.Log.LogDebug($"[diag] {slot}: tris total {triIn.Length / 3}, nos ossos {_diagBones}, "
                + $"virados certo {_diagFacing}, dentro da tattoo {_diagQuad} | "
                + $"altura corpo {info.Height:0.#####}, tamanho {sz:0.#####}, uv min {min} max {max} | "
                + $"up {info.Up} left {info.Left} front {info.Front} | "
                + $"ossos no corpo {info.BoneIndex.Count}");

            // Null when no triangle survives, for example a tattoo offset completely off the body
            // part.
            if (kept.Count == 0) return null;
            return MakeMesh(info, kept, uvAll, slot);
        }

        private static Vector3 TriNormal(BodyInfo info, int a, int b, int c)
        {
            return (info.Normals[a] + info.Normals[b] + info.Normals[c]).normalized;
        }

        // O triângulo cruza o quadrado [0,1] x [0,1]? (bounding box basta)
        private static bool TouchesQuad(Vector2 a, Vector2 b, Vector2 c)
        {
            float minU = Mathf.Min(a.x, Mathf.Min(b.x, c.x));
            float maxU = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
            float minV = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
            float maxV = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
            return maxU >= 0f && minU <= 1f && maxV >= 0f && minV <= 1f;
        }

        private static Mesh MakeMesh(BodyInfo info, List<int> tris, Vector2[] uvAll, TattooSlot slot)
        {
            // Maps body vertex index to shell vertex index, so shared vertices are emitted once
            // and the shell carries only the vertices it uses.
            var map = new Dictionary<int, int>();
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uv0 = new List<Vector2>();
            var uv1 = new List<Vector2>();
            var weights = new List<BoneWeight>();
            var newTris = new int[tris.Count];

            // Empurrão fixo junto com os pesos dos próprios vértices: a casca segue
            // o corpo em qualquer animação.
            float push = PushOut * info.Height;
            for (int t = 0; t < tris.Count; t++)
            {
                int old = tris[t];
                if (!map.TryGetValue(old, out int ni))
                {
                    ni = verts.Count;
                    map[old] = ni;
                    Vector3 n = info.Normals[old];
                    verts.Add(info.Verts[old] + n * push);
                    norms.Add(n);
                    uv0.Add(uvAll[old]);
                    uv1.Add(info.BodyUV[old]);
                    weights.Add(info.Weights[old]);
                }
                newTris[t] = ni;
            }

            var m = new Mesh { name = "ValheimTattoo_" + slot };
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetUVs(0, uv0);       // uv = posição na tatuagem (cai reta na pele)
            m.SetUVs(1, uv1);       // uv2 = uv original do corpo
            m.boneWeights = weights.ToArray();
            // Same bind poses as the body, so the renderer must use the body's bones array in the
            // same order.
            m.bindposes = info.BindPoses;
            m.SetTriangles(newTris, 0);
            // Recalcula os limites depois de todas as escritas.
            m.RecalculateBounds();
            return m;
        }

        private static HashSet<int> BoneSet(BodyInfo info, string[] names)
        {
            var set = new HashSet<int>();
            foreach (var n in names)
                if (info.BoneIndex.TryGetValue(n, out int idx)) set.Add(idx);
            return set;
        }

        private static Vector3 J(BodyInfo info, string bone)
        {
            return info.Joints.TryGetValue(bone, out var v) ? v : Vector3.zero;
        }

        private static BodyInfo GetInfo(SkinnedMeshRenderer body)
        {
            var mesh = body.sharedMesh;
            if (Infos.TryGetValue(mesh, out var cached)) return cached;
            var info = new BodyInfo();
            // Stored before analysis, so a failure or exception still leaves an invalid entry and
            // is not retried.
            Infos[mesh] = info;   // guarda mesmo inválido, pra não tentar de novo todo frame
            try
            {
                // Se a leitura da malha do corpo falhar, desiste e avisa no log —
                // melhor nenhuma tatuagem do que uma mesh inválida na GPU.
                if (!mesh.isReadable)
                {
                    Plugin.Log.LogError("Malha do corpo '" + mesh.name + "' não é legível, tatuagens desativadas pra ela.");
                    return info;
                }

                info.Verts = mesh.vertices;
                // uv original do corpo: vai pro uv2 da casca.
                info.BodyUV = mesh.uv;
                // Missing or mismatched body UVs are replaced with zeros, so uv2 always has one
                // entry per vertex.
                if (info.BodyUV == null || info.BodyUV.Length != info.Verts.Length)
                    info.BodyUV = new Vector2[info.Verts.Length];
                info.Normals = mesh.normals;
                info.Weights = mesh.boneWeights;
                info.Tris = mesh.GetTriangles(0);
                info.BindPoses = mesh.bindposes;
                var bones = body.bones;
                if (info.Weights == null || info.Weights.Length != info.Verts.Length ||
                    bones == null || bones.Length != info.BindPoses.Length)
                {
                    Plugin.Log.LogError("Malha do corpo '" + mesh.name + "' sem pesos/ossos compatíveis.");
                    return info;
                }
                if (info.Normals == null || info.Normals.Length != info.Verts.Length)
                {
                    // Recalculates on a copy so the shared body mesh is left unchanged.
                    var tmp = UnityEngine.Object.Instantiate(mesh);
                    tmp.RecalculateNormals();
                    info.Normals = tmp.normals;
                    UnityEngine.Object.Destroy(tmp);
                }

                // ossos: o primeiro com cada nome vale
                info.BoneIndex = new Dictionary<string, int>();
                info.Joints = new Dictionary<string, Vector3>();
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == null) continue;
                    string nm = bones[i].name;
                    if (info.BoneIndex.ContainsKey(nm)) continue;
                    info.BoneIndex[nm] = i;
                    // Column 3 of the inverse bind pose is the bone's pivot in mesh space at bind
                    // time.
                    info.Joints[nm] = info.BindPoses[i].inverse.GetColumn(3); // pivô em espaço de repouso
                }

                // osso dominante de cada vértice (maior peso)
                info.Dominant = new int[info.Verts.Length];
                for (int i = 0; i < info.Weights.Length; i++)
                {
                    var w = info.Weights[i];
                    // On equal weights the earlier slot wins.
                    int best = w.boneIndex0; float bw = w.weight0;
                    if (w.weight1 > bw) { best = w.boneIndex1; bw = w.weight1; }
                    if (w.weight2 > bw) { best = w.boneIndex2; bw = w.weight2; }
                    if (w.weight3 > bw) { best = w.boneIndex3; }
                    info.Dominant[i] = best;
                }

                // eixos do corpo: vertical = quadril→cabeça, esquerda e frente do
                // personagem perpendiculares a ela
                var required = new[] { "Head", "Hips", "LeftArm", "RightArm", "LeftFoot", "LeftToeBase", "Spine2" };
                foreach (var bname in required)
                    if (!info.Joints.ContainsKey(bname))
                    {
                        Plugin.Log.LogError("Osso '" + bname + "' não encontrado no corpo, tatuagens desativadas.");
                        return info;
                    }
                // Up runs from hips to head. Left and front are made perpendicular to it, and
                // front also to left, giving an orthonormal frame when nothing is degenerate.
                Vector3 up = (info.Joints["Head"] - info.Joints["Hips"]).normalized;
                Vector3 left = (info.Joints["LeftArm"] - info.Joints["RightArm"]);
                left = (left - up * Vector3.Dot(left, up)).normalized;
                Vector3 front = (info.Joints["LeftToeBase"] - info.Joints["LeftFoot"]);
                front = (front - up * Vector3.Dot(front, up) - left * Vector3.Dot(front, left)).normalized;

                info.Up = up; info.Left = left; info.Front = front;
                // altura: do pé até a cabeça, com folga (referência da tatuagem)
                info.Height = Vector3.Dot(info.Joints["Head"] - info.Joints["LeftFoot"], up) * 1.12f;
                // A degenerate front normalizes to zero, and sqrMagnitude > 0.5 rejects that.
                info.Valid = info.Height > 0f && front.sqrMagnitude > 0.5f;
                if (!info.Valid)
                    Plugin.Log.LogError("Não deu pra calcular os eixos do corpo '" + body.sharedMesh.name + "'.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Erro analisando o corpo: {ex}");
                info.Valid = false;
            }
            return info;
        }
    }
}
