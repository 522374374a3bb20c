// Stand-in for the game's character model: a plain placeholder humanoid in T-pose made of tubes (torso, head,
// arms, legs), skinned one bone a vertex to a skeleton with the game's bone names. Its body UVs put the torso
// in [0,.5]x[.5,1], head [.5,1]x[.75,1], left/right arm [.5,.75]/[.75,1]x[.5,.75], left/right leg
// [0,.25]/[.25,.5]x[0,.5]; the armour textures below cover the torso and the legs in that layout.
using System.Collections.Generic;
using UnityEngine;

public static class PlaceholderBody
{
    static readonly (string bone, string parent, Vector3 joint)[] Joints =
    {
        ("Hips", null, new Vector3(0, 1f, 0)), ("Spine", "Hips", new Vector3(0, 1.1f, 0)),
        ("Spine1", "Spine", new Vector3(0, 1.22f, 0)), ("Spine2", "Spine1", new Vector3(0, 1.34f, 0)),
        ("Neck", "Spine2", new Vector3(0, 1.5f, 0)), ("Head", "Neck", new Vector3(0, 1.6f, 0)), ("Jaw", "Head", new Vector3(0, 1.58f, 0.05f)),
        ("LeftShoulder", "Spine2", new Vector3(0.08f, 1.45f, 0)), ("LeftArm", "LeftShoulder", new Vector3(0.2f, 1.45f, 0)),
        ("LeftForeArm", "LeftArm", new Vector3(0.45f, 1.45f, 0)), ("LeftHand", "LeftForeArm", new Vector3(0.7f, 1.45f, 0)),
        ("RightShoulder", "Spine2", new Vector3(-0.08f, 1.45f, 0)), ("RightArm", "RightShoulder", new Vector3(-0.2f, 1.45f, 0)),
        ("RightForeArm", "RightArm", new Vector3(-0.45f, 1.45f, 0)), ("RightHand", "RightForeArm", new Vector3(-0.7f, 1.45f, 0)),
        ("LeftUpLeg", "Hips", new Vector3(0.1f, 0.95f, 0)), ("LeftLeg", "LeftUpLeg", new Vector3(0.1f, 0.52f, 0)),
        ("LeftFoot", "LeftLeg", new Vector3(0.1f, 0.08f, 0)), ("LeftToeBase", "LeftFoot", new Vector3(0.1f, 0.02f, 0.12f)),
        ("RightUpLeg", "Hips", new Vector3(-0.1f, 0.95f, 0)), ("RightLeg", "RightUpLeg", new Vector3(-0.1f, 0.52f, 0)),
        ("RightFoot", "RightLeg", new Vector3(-0.1f, 0.08f, 0)), ("RightToeBase", "RightFoot", new Vector3(-0.1f, 0.02f, 0.12f)),
    };

    static Mesh s_mesh;

    // Builds "Visual" (skeleton under "Armature", the "body" renderer) under parent.
    public static GameObject Create(Transform parent)
    {
        var visual = new GameObject("Visual");
        visual.transform.SetParent(parent, false);
        var armature = new GameObject("Armature");
        armature.transform.SetParent(visual.transform, false);
        var bones = new Dictionary<string, Transform>();
        var list = new List<Transform>();
        foreach (var (bone, par, joint) in Joints)
        {
            var b = new GameObject(bone).transform;
            b.SetParent(par == null ? armature.transform : bones[par], false);
            b.localPosition = joint - (par == null ? Vector3.zero : Find(par));
            bones[bone] = b;
            list.Add(b);
        }
        var bodyGo = new GameObject("body");
        bodyGo.transform.SetParent(visual.transform, false);
        var body = bodyGo.AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = Mesh();
        body.bones = list.ToArray();
        body.rootBone = bones["Hips"];
        body.localBounds = body.sharedMesh.bounds;
        var mat = new Material(Shader.Create("Custom/Player")) { name = "PlayerBody" };
        mat.SetColor("_SkinColor", new Color(0.9f, 0.75f, 0.6f));
        mat.SetTexture("_ChestTex", null);
        mat.SetTexture("_LegsTex", null);
        body.sharedMaterial = mat;
        return visual;
    }

    static Vector3 Find(string bone) { foreach (var j in Joints) if (j.bone == bone) return j.joint; return Vector3.zero; }
    static int Index(string bone) { for (int i = 0; i < Joints.Length; i++) if (Joints[i].bone == bone) return i; return -1; }

    static Mesh Mesh()
    {
        if (s_mesh != null) return s_mesh;
        var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>();
        var w = new List<BoneWeight>(); var t = new List<int>();
        void Tube(Vector3 a, Vector3 b, float r, int rings, Rect tile, System.Func<Vector3, string> boneAt)
        {
            const int segs = 12;
            bool vertical = Mathf.Abs(b.y - a.y) > Mathf.Abs(b.x - a.x);
            int start = v.Count;
            for (int k = 0; k <= rings; k++)
                for (int s = 0; s <= segs; s++)
                {
                    float th = 2 * Mathf.PI * s / segs, sin = (float)System.Math.Sin(th), cos = (float)System.Math.Cos(th);
                    Vector3 dir = vertical ? new Vector3(sin, 0, cos) : new Vector3(0, sin, cos);
                    Vector3 p = Vector3.Lerp(a, b, (float)k / rings) + dir * r;
                    v.Add(p); n.Add(dir);
                    uv.Add(new Vector2(tile.x + tile.width * s / segs, tile.y + tile.height * k / rings));
                    w.Add(new BoneWeight { boneIndex0 = Index(boneAt(p)), weight0 = 1f });
                }
            for (int k = 0; k < rings; k++)
                for (int s = 0; s < segs; s++)
                {
                    int i0 = start + k * (segs + 1) + s, i1 = i0 + segs + 1;
                    t.AddRange(new[] { i0, i1, i0 + 1, i0 + 1, i1, i1 + 1 });
                }
        }
        Tube(new Vector3(0, 0.95f, 0), new Vector3(0, 1.5f, 0), 0.15f, 8, new Rect(0, 0.5f, 0.5f, 0.5f),
            p => p.y < 1.05f ? "Hips" : p.y < 1.16f ? "Spine" : p.y < 1.28f ? "Spine1" : "Spine2");
        Tube(new Vector3(0, 1.5f, 0), new Vector3(0, 1.85f, 0), 0.1f, 5, new Rect(0.5f, 0.75f, 0.5f, 0.25f), p => p.y < 1.55f ? "Neck" : "Head");
        foreach (float side in new[] { 1f, -1f })
        {
            string s = side > 0 ? "Left" : "Right";
            Tube(new Vector3(0.17f * side, 1.45f, 0), new Vector3(0.75f * side, 1.45f, 0), 0.05f, 8, new Rect(side > 0 ? 0.5f : 0.75f, 0.5f, 0.25f, 0.25f),
                p => Mathf.Abs(p.x) < 0.45f ? s + "Arm" : Mathf.Abs(p.x) < 0.7f ? s + "ForeArm" : s + "Hand");
            Tube(new Vector3(0.1f * side, 0.97f, 0), new Vector3(0.1f * side, 0.05f, 0), 0.07f, 10, new Rect(side > 0 ? 0f : 0.25f, 0f, 0.25f, 0.5f),
                p => p.y > 0.52f ? s + "UpLeg" : p.y > 0.1f ? s + "Leg" : s + "Foot");
        }
        var binds = new Matrix4x4[Joints.Length];
        for (int i = 0; i < Joints.Length; i++) binds[i] = Matrix4x4.Translate(-Joints[i].joint);
        s_mesh = new Mesh { name = "PlaceholderBody", vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray(), boneWeights = w.ToArray(), bindposes = binds };
        s_mesh.SetTriangles(t, 0);
        s_mesh.RecalculateBounds();
        return s_mesh;
    }

    // Armour overlay textures (alpha = coverage) in the body's UV layout.
    public static Texture2D ChestArmour() => Armour("ChestArmour", new Rect(0, 0.5f, 0.5f, 0.5f));
    public static Texture2D LegArmour() => Armour("LegArmour", new Rect(0, 0, 0.5f, 0.5f));
    static Texture2D Armour(string name, Rect area)
    {
        const int size = 64;
        var tex = new Texture2D(size, size) { name = name };
        var px = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = (x + 0.5f) / size, vv = (y + 0.5f) / size;
                bool covered = u >= area.xMin && u < area.xMax && vv >= area.yMin && vv < area.yMax;
                px[y * size + x] = new Color32(90, 70, 50, (byte)(covered ? 255 : 0));
            }
        tex.SetPixels32(px);
        tex.Apply(false, true);
        return tex;
    }
}
