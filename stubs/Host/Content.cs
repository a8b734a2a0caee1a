// The host's placeholder content: blank art, just named objects, components and positions, built in code.
using System.Collections.Generic;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Host
{
    internal static class Content
    {
        const string Lit = "Universal Render Pipeline/Lit", Unlit = "Universal Render Pipeline/Unlit", Broken = "Legacy/Broken Toon";
        internal static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Little" }, Segs = { "Proximal", "Intermediate", "Distal" };
        // Finger roots of the left hand (1.8 m body); the right hand mirrors x.
        static readonly Vector3[] FingerRoot = { new Vector3(-0.74f, 1.41f, 0.045f), new Vector3(-0.80f, 1.42f, 0.035f), new Vector3(-0.81f, 1.42f, 0.012f), new Vector3(-0.80f, 1.42f, -0.012f), new Vector3(-0.78f, 1.42f, -0.035f) };
        // Every clip name the mod plays, with its length in seconds.
        static readonly (string name, float len)[] Clips =
        {
            ("gy_breath", 3f), ("gy_clack", 0.2f), ("gy_growl", 1.5f), ("gy_step", 0.3f), ("mirror", 0.8f), ("am_charge", 1.2f), ("am_boom", 1.5f),
            ("soul", 0.9f), ("t_ready", 0.5f), ("t_release", 0.4f), ("t_shoot", 0.35f), ("t_grab", 0.3f), ("t_fan", 0.25f), ("r_ready", 0.4f),
            ("r_whoosh", 0.6f), ("r_pop", 0.2f), ("r_chirp", 0.3f), ("r_stomp", 0.3f), ("r_skid", 0.7f), ("r_joy", 1f), ("r_sad", 1f),
            ("r_boing", 0.4f), ("r_throw", 0.5f), ("r_dive", 0.8f), ("r_flap", 0.25f), ("r_tap", 0.2f),
        };

        internal static void Shaders()
        {
            Shader.Register(Lit, true); Shader.Register(Unlit, true); Shader.Register(Broken, false);
        }

        // ---------- avatars ----------
        internal static GameObject Avatar(string kind)
        {
            Shaders();
            bool gy = kind == "graveyard", hd = kind == "graveyard-hd";
            if (kind != "plain" && !gy && !hd) return null;
            float height = kind == "plain" ? 1.8f : 3f, s = height / 1.8f;
            var go = new GameObject(gy ? "Graveyard" : hd ? "Graveyard HD" : "Plain");
            var av = go.AddComponent<Il2CppSLZ.VRMK.Avatar>();
            av.baseHeight = height; av.baseMass = kind == "plain" ? 75f : 140f;
            var root = go.transform;
            var skel = Skeleton(root, s).ToArray();
            if (!gy && !hd)
            {
                Skin("Body", root, skel, null, Mat("Skin", Lit, new Color(0.8f, 0.65f, 0.55f, 1f), Color.black));
                return go;
            }

            Material purple = Mat("GY_GlowPurple", Lit, new Color(0.35f, 0.1f, 0.6f, 1f), new Color(0.6f, 0.2f, 1f, 1f) * 2f),
                core = Mat("GY_GlowCore", Lit, new Color(0.9f, 0.7f, 1f, 1f), new Color(1f, 0.6f, 1f, 1f) * 3f),
                red = Mat("GY_RedGlow", Lit, new Color(0.6f, 0.05f, 0.05f, 1f), new Color(1f, 0.1f, 0.05f, 1f) * 2f),
                skin = Mat("GY_Skin", Broken, new Color(0.2f, 0.18f, 0.22f, 1f), new Color(0.05f, 0.02f, 0.08f, 1f)),
                black = Mat("GY_Black", Lit, new Color(0.02f, 0.02f, 0.02f, 1f), Color.black),
                outline = Mat("GY_Outline", Unlit, new Color(0.1f, 0f, 0.2f, 1f), new Color(0.5f, 0.1f, 1f, 1f));
            Transform Bo(string n) => System.Array.Find(skel, t => t.name == n);
            Transform chest = Bo("Chest"), neck = Bo("Neck"), head = Bo("Head"), foreL = Bo("LeftLowerArm");
            Vector3 P(float x, float y, float z) => new Vector3(x, y, z) * s;

            // face: pupil, jaw, drool
            var pupil = Node("GY_Pupil", head, head.position + P(0f, 0.08f, 0.11f));
            if (!hd) Node("GY_Jaw", head, head.position + P(0f, -0.05f, 0.06f)).gameObject.AddComponent<Animator>().stateLength = 11f;
            foreach (var (strand, x) in new[] { ("A", -0.025f), ("B", 0.025f) })
            {
                var par = head;
                for (int i = 1; i <= 4; i++) par = Node("GY_Drool_" + strand + i, par, head.position + P(x, -0.06f - 0.04f * (i - 1), 0.09f));
            }
            // collar: a ring around the neck, each piece pointing up and out
            for (int i = 1; i <= 7; i++)
            {
                float a = 2f * Mathf.PI * (i - 1) / 7f;
                Vector3 outDir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                var c = Node("GY_Collar_" + i, neck, neck.position + outDir * 0.12f * s);
                Node("GY_CollarEnd_" + i, c, c.position + (outDir + Vector3.up).normalized * 0.12f * s);
            }
            // cape: chains of five hanging from behind the shoulders, slightly back, hem at knee height
            string[] chains = hd ? new[] { "R", "C", "L" } : new[] { "A", "B", "C", "D", "E" };
            Vector3 step = new Vector3(0f, -1f, -0.14f).normalized * 0.22f * s;
            for (int j = 0; j < chains.Length; j++)
            {
                // A…E runs from -x to +x; R, C, L from the right (+x) to the left (-x).
                float x = hd ? 0.2f * (1 - j) : -0.24f + 0.12f * j;
                var par = chest; Vector3 p = P(x, 1.38f, -0.18f);
                for (int k = 1; k <= 5; k++, p += step) par = Node("GY_Cape_" + chains[j] + k, par, p);
            }
            // leaks on the chest
            for (int i = 1; i <= 2; i++) Node("GY_Leak_" + i, chest, P(i == 1 ? -0.08f : 0.08f, 1.3f, 0.13f)).gameObject.AddComponent<ParticleSystem>();
            // tendrils from the left elbow along the forearm toward the hand, three claws at the tip
            var tend = new Transform[6]; var tp = foreL;
            for (int i = 0; i < 6; i++) tp = tend[i] = Node("GY_Tendril_" + (i + 1), tp, foreL.position + new Vector3(-0.1f * s * i, 0f, 0f));
            for (int i = 0; i < 3; i++)
            {
                float a = 2f * Mathf.PI * i / 3f;
                Node("GY_TendrilClaw_" + (i + 1), tend[5], tend[5].position + new Vector3(-0.05f, 0.04f * Mathf.Sin(a), 0.04f * Mathf.Cos(a)) * s);
            }

            // renderers (the body first, as in the asset)
            var body = Skin("Body", root, skel, null, purple, core, red, skin);
            Skin("HeadMesh", root, new[] { neck, head, pupil }, null, purple);
            Skin("LeftArm_Tendrils", root, tend, null, black, purple);
            Skin("Body_Outline", root, skel, body.sharedMesh, outline);
            Reem(root, P(-0.6f, 2.16f, -0.3f));
            Fx(root);
            var sfx = Node("GY_SFX", root, Vector3.zero);
            foreach (var (name, len) in Clips)
            {
                var src = Node(name, sfx, Vector3.zero).gameObject.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.clip = AudioClip.Create(name, Mathf.RoundToInt(len * 44100f), 1, 44100, false);
            }
            if (hd) Node("GY_HD", root, Vector3.zero);
            return go;
        }

        // Unity humanoid bones in T-pose (palms down, arms along ±x), identity rotations, positions scaled by s.
        static List<Transform> Skeleton(Transform root, float s)
        {
            var d = new List<Transform>();
            Transform B(string n, Transform p, Vector3 at) { var t = Node(n, p, at * s); d.Add(t); return t; }
            var hips = B("Hips", root, new Vector3(0f, 0.95f, 0f));
            var chest = B("Chest", B("Spine", hips, new Vector3(0f, 1.1f, 0f)), new Vector3(0f, 1.3f, 0f));
            B("Head", B("Neck", chest, new Vector3(0f, 1.5f, 0f)), new Vector3(0f, 1.62f, 0f));
            foreach (var side in new[] { "Left", "Right" })
            {
                float m = side == "Left" ? 1f : -1f;
                Vector3 M(float x, float y, float z) => new Vector3(x * m, y, z);
                var hand = B(side + "Hand", B(side + "LowerArm", B(side + "UpperArm", B(side + "Shoulder", chest, M(-0.06f, 1.42f, 0f)), M(-0.18f, 1.42f, 0f)), M(-0.46f, 1.42f, 0f)), M(-0.72f, 1.42f, 0f));
                for (int f = 0; f < 5; f++)
                {
                    Vector3 r = FingerRoot[f], dir = f == 0 ? new Vector3(-1f, 0f, 1f).normalized * 0.03f : new Vector3(-0.035f, 0f, 0f);
                    var par = hand;
                    for (int k = 0; k < 3; k++) par = B(side + Fingers[f] + Segs[k], par, M(r.x + dir.x * k, r.y, r.z + dir.z * k));
                }
            }
            foreach (var side in new[] { "Left", "Right" })
            {
                float x = side == "Left" ? -0.1f : 0.1f;
                var foot = B(side + "Foot", B(side + "LowerLeg", B(side + "UpperLeg", hips, new Vector3(x, 0.9f, 0f)), new Vector3(x, 0.5f, 0f)), new Vector3(x, 0.08f, 0f));
                B(side + "Toes", foot, new Vector3(x, 0.02f, 0.12f));
            }
            return d;
        }

        // The companion: about 0.8 m tall, facing +z, Reem_Root at the rig's origin and the sole 0.47 m below it.
        static void Reem(Transform root, Vector3 at)
        {
            var rig = Node("ReemRig", root, at);
            var bones = new List<Transform>();
            Transform R(string n, Transform p, float x, float y, float z) { var t = Node(n, p, at + new Vector3(x, y, z)); bones.Add(t); return t; }
            var rr = R("Reem_Root", rig, 0f, 0f, 0f);
            var body = R("Reem_Body", rr, 0f, 0.1f, 0f);
            var head = R("Reem_Head", R("Reem_Neck", body, 0f, 0.2f, 0.02f), 0f, 0.25f, 0.04f);
            R("Reem_Halo", head, 0f, 0.36f, 0.02f);
            R("Reem_EyeOpen", head, 0f, 0.27f, 0.1f); R("Reem_EyeHappy", head, 0f, 0.27f, 0.1f); R("Reem_EyeBlink", head, 0f, 0.27f, 0.1f);
            R("Reem_MouthSmile", head, 0f, 0.22f, 0.11f); R("Reem_MouthOpen", head, 0f, 0.22f, 0.11f);
            foreach (var (side, m) in new[] { ("R", 1f), ("L", -1f) })
                R("Reem_Hand_" + side, R("Reem_Forearm_" + side, R("Reem_UpperArm_" + side, body, 0.08f * m, 0.15f, 0f), 0.15f * m, 0.08f, 0.03f), 0.2f * m, 0.03f, 0.07f);
            foreach (var (side, m) in new[] { ("A", 1f), ("B", -1f) })
                R("Reem_WingWrist_" + side, R("Reem_WingRoot_" + side, body, 0.06f * m, 0.18f, -0.05f), 0.32f * m, 0.24f, -0.08f);
            R("Reem_Sole", R("Reem_Shin_R", R("Reem_Thigh_R", rr, 0.05f, -0.05f, 0f), 0.05f, -0.26f, 0.02f), 0f, -0.47f, 0f);
            R("Reem_Shin_L", R("Reem_Thigh_L", rr, -0.05f, -0.05f, 0f), -0.05f, -0.26f, 0.02f);
            var tail = body;
            for (int i = 1; i <= 5; i++) tail = R(i < 5 ? "Reem_Tail_" + i : "Reem_Tail_End", tail, 0f, 0.05f, -0.1f * i);
            var halo = Mat("REEM_Halo", Lit, new Color(1f, 0.9f, 0.5f, 1f), new Color(1f, 0.85f, 0.4f, 1f) * 2f);
            Skin("Reem", rig, bones.ToArray(), null, Mat("REEM_Body", Lit, new Color(0.95f, 0.95f, 1f, 1f), new Color(0.1f, 0.1f, 0.15f, 1f)), halo);
        }

        // GY_FX: inactive prototypes the mod copies.
        static void Fx(Transform root)
        {
            var fx = Node("GY_FX", root, Vector3.zero);
            foreach (var (n, mesh, c) in new[]
            {
                ("FX_Impact", Ball(0.25f), new Color(0.7f, 0.4f, 1f, 1f)), ("FX_Charge", Ball(0.15f), new Color(1f, 0.2f, 0.1f, 1f)),
                ("FX_HandGlow", Ball(0.12f), new Color(1f, 0.3f, 0.2f, 1f)), ("FX_SoulAbsorb", Ball(0.3f), new Color(0.5f, 0.9f, 1f, 1f)),
                ("FX_Burst", Ball(0.6f), new Color(1f, 0.3f, 1f, 1f)), ("FX_Soul", Ball(0.08f), new Color(0.6f, 1f, 0.9f, 1f)),
                ("FX_Reticle", Flat(1f), new Color(1f, 0.8f, 0.35f, 1f)), ("FX_Smear", Flat(1.2f), new Color(0.6f, 0.3f, 1f, 0.7f)),
            })
            {
                var go = Node(n, fx, Vector3.zero).gameObject;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = Mat(n, Lit, c, c);
                go.SetActive(false);
            }
            var aim = Node("FX_Aim", fx, Vector3.zero).gameObject;
            var lr = aim.AddComponent<LineRenderer>();
            lr.positionCount = 2; lr.startWidth = 0.01f; lr.endWidth = 0.01f;
            lr.sharedMaterial = Mat("FX_Aim", Unlit, new Color(0.35f, 0.85f, 1f, 0.9f), new Color(0.35f, 0.85f, 1f, 1f));
            aim.SetActive(false);
            foreach (var n in new[] { "FX_TendrilTrail", "FX_ReemAura", "FX_ReemTrail", "FX_WindRing", "FX_Feathers" })
            {
                var go = Node(n, fx, Vector3.zero).gameObject;
                go.AddComponent<ParticleSystem>();
                go.SetActive(false);
            }
        }

        // ---------- level pieces ----------
        internal static GameObject Npc(string name, Vector3 pos)
        {
            Shaders();
            var go = new GameObject(name); go.transform.position = pos;
            var brain = go.AddComponent<AIBrain>();
            var pm = go.AddComponent<PuppetMaster>();
            var beh = go.AddComponent<AIBehaviour>();
            beh.health = new NpcHealth { maxHitPoints = 100f, curHitPoints = 100f, brain = brain };
            brain.puppetMaster = pm; brain.behaviour = beh;
            Muscle Part(string n, float y, float mass, System.Action<GameObject> col)
            {
                var t = Node(n, go.transform, pos + new Vector3(0f, y, 0f));
                col(t.gameObject);
                t.gameObject.AddComponent<Rigidbody>().mass = mass;
                return new Muscle { transform = t, restLocal = go.transform.InverseTransformPoint(t.position) };
            }
            pm.muscles = new[]
            {
                Part("Pelvis", 1f, 20f, g => g.AddComponent<SphereCollider>().radius = 0.18f),
                Part("Chest", 1.4f, 15f, g => g.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.25f)),
                Part("Head", 1.75f, 5f, g => g.AddComponent<SphereCollider>().radius = 0.12f),
            };
            return go;
        }

        internal static GameObject Prop(string name, Vector3 pos, float mass)
        {
            Shaders();
            var go = new GameObject(name); go.transform.position = pos;
            go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
            go.AddComponent<Rigidbody>().mass = mass;
            return go;
        }

        internal static GameObject Wall(string name, Vector3 pos, Vector3 size)
        {
            Shaders();
            var go = new GameObject(name); go.transform.position = pos;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        internal static GameObject Ground() => Wall("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));

        // ---------- helpers ----------
        static Transform Node(string name, Transform parent, Vector3 world)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.position = world;
            return t;
        }

        static Material Mat(string name, string shader, Color baseColor, Color emission)
        {
            var m = new Material(Shader.Find(shader)) { name = name };
            m.SetColor("_BaseColor", baseColor); m.SetColor("_EmissionColor", emission);
            return m;
        }

        // A skinned renderer at the parent's origin; its mesh has a vertex at each bone and bindposes for the current (rest) pose.
        static SkinnedMeshRenderer Skin(string name, Transform parent, Transform[] bones, Mesh mesh, params Material[] mats)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            var smr = t.gameObject.AddComponent<SkinnedMeshRenderer>();
            // Only vertices and bindposes are set, with no triangles or bone weights. This mesh
            // draws nothing, unlike the skinned meshes of a real avatar asset.
            if (mesh == null)
            {
                var binds = new Matrix4x4[bones.Length]; var verts = new Vector3[bones.Length];
                for (int i = 0; i < bones.Length; i++) { binds[i] = bones[i].worldToLocalMatrix * t.localToWorldMatrix; verts[i] = t.InverseTransformPoint(bones[i].position); }
                mesh = new Mesh { name = name, vertices = verts, bindposes = binds };
                mesh.RecalculateBounds();
            }
            smr.bones = bones; smr.sharedMesh = mesh; smr.sharedMaterials = mats;
            return smr;
        }

        static Mesh Ball(float r) => Scaled(Mesh.Primitive(PrimitiveType.Sphere), r * 2f);
        static Mesh Flat(float size) => Scaled(Mesh.Primitive(PrimitiveType.Quad), size);
        static Mesh Scaled(Mesh m, float k)
        {
            var v = m.vertices;
            for (int i = 0; i < v.Length; i++) v[i] *= k;
            m.vertices = v; m.RecalculateBounds();
            return m;
        }
    }
}
