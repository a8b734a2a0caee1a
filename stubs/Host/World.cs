// The host's game world: plays the loader's part (loads GraveyardMod.dll, calls the mod every frame) and
// the game's part (boot, level, player rig, frames in Unity's order, the game's own animation of the
// avatar) so a person can drive the mod with typed commands. Plain stand-in: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Host
{
    internal sealed class World
    {
        internal const float Dt = 1f / 60f, PelvisR = 0.3f;
        internal MelonMod Mod;
        internal RigManager Rig;
        internal Rigidbody Pelvis;
        internal bool CallRigLate = true;
        readonly TextWriter o;
        readonly Vector3?[] handAt = new Vector3?[2];
        Vector3 walk; float yaw, gait;
        Il2CppSLZ.VRMK.Avatar posed; readonly Dictionary<string, (Transform t, Vector3 p, Quaternion r)> rest = new();
        int shownSounds;

        World(TextWriter output) { o = output; }

        // Loads the mod the way the loader does, then boots the game.
        internal static World Start(TextWriter output = null, string modPath = null)
        {
            Object.ResetWorld(); Time.Reset(); Physics.Reset(); Shader.Reset(); AudioSource.Reset(); RigManager.Reset();
            Il2CppInterop.Runtime.Injection.ClassInjector.Reset();
            UnityEngine.Random.InitState(12345);
            foreach (var kind in new[] { "plain", "graveyard", "graveyard-hd" }) RigManager.AvatarCrates[kind] = () => Content.Avatar(kind);
            var w = new World(output ?? Console.Out);
            MelonPreferences.Load();
            w.Mod = Loader.Load(modPath ?? Path.Combine(AppContext.BaseDirectory, "GraveyardMod.dll"));
            w.Boot();
            return w;
        }

        void Boot()
        {
            var boot = new GameObject("SceneBootstrapper").AddComponent<SceneBootstrapper_Bonelab>();
            boot.Start();
            o.WriteLine("[Game] boot loads level " + SceneBootstrapper_Bonelab.LoadedLevel);
            Object.DestroyImmediate(boot.gameObject);
            Content.Ground();
            SpawnRig();
        }

        void SpawnRig()
        {
            var go = new GameObject("RigManager");
            Rig = go.AddComponent<RigManager>();
            Rig.health = go.AddComponent<Health>();
            Rig.remapHeptaRig = go.AddComponent<RemapRig>();
            Rig.remapHeptaRig.jumpVelocity = 4.5f;
            var pr = Child(go, "PhysicsRig").AddComponent<PhysicsRig>();
            Rig.physicsRig = pr;
            var pel = Child(pr.gameObject, "Pelvis");
            pel.transform.position = new Vector3(0f, PelvisR, 0f);
            Pelvis = pel.AddComponent<Rigidbody>(); Pelvis.mass = 70f;
            pel.AddComponent<SphereCollider>().radius = PelvisR;
            pr.torso = pr.gameObject.AddComponent<Torso>(); pr.torso.rbPelvis = Pelvis;
            pr.leftHand = HandBody(pr.gameObject, "HandBody_L"); pr.rightHand = HandBody(pr.gameObject, "HandBody_R");
            pr.selfRbs = new[] { Pelvis, pr.leftHand.rb, pr.rightHand.rb };
            var cr = Child(go, "ControllerRig").AddComponent<ControllerRig>();
            cr.leftController = Child(cr.gameObject, "Controller_L").AddComponent<BaseController>();
            cr.rightController = Child(cr.gameObject, "Controller_R").AddComponent<BaseController>();
            Rig.controllerRig = cr;
            handAt[0] = handAt[1] = null; walk = Vector3.zero; yaw = 0f;
            Rig.SwapAvatarCrate(new Barcode("plain"));
            PlaceHands(true);
        }
        static GameObject Child(GameObject p, string name) { var g = new GameObject(name); g.transform.SetParent(p.transform, false); return g; }
        static Hand HandBody(GameObject p, string name)
        {
            var g = Child(p, name);
            var h = g.AddComponent<Hand>();
            h.rb = g.AddComponent<Rigidbody>(); h.rb.isKinematic = true; h.rb.useGravity = false;
            g.AddComponent<SphereCollider>().radius = 0.06f;
            return h;
        }

        internal Vector3 PlayerPos => Pelvis != null ? Pelvis.position - Vector3.up * PelvisR : Vector3.zero;
        float Size => Rig != null && Rig.avatar != null ? Rig.avatar.baseHeight / 1.8f : 1f;
        Vector3 HandTarget(int i)
        {
            float s = Size;
            Vector3 local = handAt[i] ?? new Vector3((i == 0 ? -0.3f : 0.3f) * s, 1.05f * s, 0.3f * s);
            return PlayerPos + Quaternion.Euler(0f, yaw, 0f) * local;
        }
        void PlaceHands(bool teleport)
        {
            if (Rig == null) return;
            var hs = new[] { Rig.physicsRig.leftHand, Rig.physicsRig.rightHand };
            for (int i = 0; i < 2; i++) { if (teleport) hs[i].rb.position = HandTarget(i); else hs[i].rb.MovePosition(HandTarget(i)); }
        }

        // One frame of 1/60 s in Unity's order.
        internal void Frame()
        {
            // Each frame runs exactly one fixed step of the same 1/60 s, so OnFixedUpdate, the
            // puppet step and Physics.Simulate happen once for every OnUpdate. Unity instead runs
            // as many fixed steps as the elapsed time needs at its own fixed timestep, which can
            // be none or several in one frame.
            Time.unscaledDeltaTime = Time.deltaTime = Dt; Time.time += Dt; Time.unscaledTime += Dt; Time.frameCount++;
            Call(Mod.OnFixedUpdate);
            foreach (var pm in Object.live.OfType<PuppetMaster>().ToList()) if (pm != null) pm.Step(Dt);
            if (Pelvis != null && walk != Vector3.zero) Pelvis.velocity = new Vector3(walk.x, Pelvis.velocity.y, walk.z);
            PlaceHands(false);
            Physics.Simulate(Dt);
            Call(Mod.OnUpdate);
            if (Rig != null) { Rig.controllerRig.leftController.EndFrame(); Rig.controllerRig.rightController.EndFrame(); }
            Animate();
            if (CallRigLate && Rig != null) Call(Rig.LateUpdate);
            Call(Mod.OnLateUpdate);
            Object.EndOfFrame();
        }
        /// <summary>
        /// An exception thrown by one callback is logged through MelonLogger.Error and the rest of
        /// the frame still runs. Unity also logs a script's exception without stopping the other
        /// callbacks of that frame.
        /// </summary>
        static void Call(Action a) { try { a(); } catch (Exception e) { MelonLogger.Error(e.ToString()); } }
        internal void Wait(float seconds) { for (int n = Mathf.RoundToInt(seconds / Dt); n > 0; n--) Frame(); }

        // The game's animation: the avatar follows the rig, the tracked hands place the arms, the
        // controllers' curl values bend the fingers, walking swings the feet.
        void Animate()
        {
            if (Rig == null || Rig.avatar == null) return;
            var av = Rig.avatar; var root = av.transform;
            if (posed != av) { posed = av; rest.Clear(); foreach (var t in root.GetComponentsInChildren<Transform>(true)) if (!rest.ContainsKey(t.name)) rest[t.name] = (t, t.localPosition, t.localRotation); }
            root.position = PlayerPos; root.rotation = Quaternion.Euler(0f, yaw, 0f);
            foreach (var side in new[] { "Left", "Right" })
            {
                if (!rest.TryGetValue(side + "UpperArm", out var up) || !rest.TryGetValue(side + "LowerArm", out var lo) || !rest.TryGetValue(side + "Hand", out var hd)) continue;
                foreach (var b in new[] { up, lo, hd }) { b.t.localPosition = b.p; b.t.localRotation = b.r; }
                Vector3 s = up.t.position, h = (side == "Left" ? Rig.physicsRig.leftHand : Rig.physicsRig.rightHand).rb.position;
                float a = (lo.t.position - s).magnitude, bl = (hd.t.position - lo.t.position).magnitude;
                Vector3 d = h - s; float dist = Mathf.Clamp(d.magnitude, 0.01f, a + bl - 1e-3f);
                Vector3 dir = d.sqrMagnitude > 1e-8f ? d.normalized : root.forward;
                Vector3 pole = root.rotation * new Vector3(0f, -1f, -0.3f), bend = pole - dir * Vector3.Dot(pole, dir);
                bend = bend.sqrMagnitude > 1e-6f ? bend.normalized : -root.up;
                float ca = Mathf.Clamp((a * a + dist * dist - bl * bl) / (2f * a * dist), -1f, 1f);
                Vector3 e = s + dir * (a * ca) + bend * (a * Mathf.Sqrt(1f - ca * ca));
                up.t.rotation = Quaternion.FromToRotation(lo.t.position - s, e - s) * up.t.rotation;
                lo.t.rotation = Quaternion.FromToRotation(hd.t.position - lo.t.position, h - lo.t.position) * lo.t.rotation;
                hd.t.position = h;
                if (rest.TryGetValue(side + "MiddleProximal", out var mid)) hd.t.rotation = Quaternion.FromToRotation(mid.t.position - h, h - e) * hd.t.rotation;
                var c = side == "Left" ? Rig.controllerRig.leftController : Rig.controllerRig.rightController;
                float[] curl = { Mathf.Max(c.thumb, c.thumbTouch ? 0.5f : 0f), Mathf.Max(c.index, c.trigger), Mathf.Max(c.middle, c.grip), Mathf.Max(c.ring, c.grip), Mathf.Max(c.ring, c.grip) };
                Vector3 axis = side == "Left" ? Vector3.forward : Vector3.back;
                for (int f = 0; f < 5; f++) foreach (var sg in Content.Segs)
                    if (rest.TryGetValue(side + Content.Fingers[f] + sg, out var fb)) fb.t.localRotation = fb.r * Quaternion.AngleAxis(Mathf.Clamp01(curl[f]) * 90f, axis);
            }
            Vector3 hv = Pelvis.velocity; hv.y = 0f;
            gait = hv.magnitude > 0.3f ? gait + hv.magnitude * Dt * 3f / Size : 0f;
            for (int f = 0; f < 2; f++)
                if (rest.TryGetValue(f == 0 ? "LeftFoot" : "RightFoot", out var ft))
                    ft.t.localPosition = ft.p + Vector3.up * (0.15f * Size * Mathf.Max(0f, (f == 0 ? 1f : -1f) * Mathf.Sin(gait)));
        }

        // ---- commands ----
        static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
        internal void Run(TextReader input) { string line; while ((line = input.ReadLine()) != null) Exec(line); }
        internal void Exec(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            var a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            o.WriteLine("> " + string.Join(" ", a));
            try { if (!Command(a)) o.WriteLine("unknown command: " + a[0]); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { o.WriteLine("bad arguments: " + line.Trim()); }
        }
        bool Command(string[] a)
        {
            BaseController Ctl(string s) => s.ToUpperInvariant() == "L" ? Rig.controllerRig.leftController : Rig.controllerRig.rightController;
            Hand PHand(string s) => s.ToUpperInvariant() == "L" ? Rig.physicsRig.leftHand : Rig.physicsRig.rightHand;
            switch (a[0])
            {
            case "avatar":
                if (!RigManager.AvatarCrates.ContainsKey(a[1])) { o.WriteLine("no avatar " + a[1]); return true; }
                Rig.SwapAvatarCrate(new Barcode(a[1])); PlaceHands(true); return true;
            case "npc": Content.Npc(a[1], V(a, 2)); return true;
            case "prop": Content.Prop(a[1], V(a, 2), a.Length > 5 ? F(a[5]) : 2f); return true;
            case "wall": Content.Wall(a[1], V(a, 2), V(a, 5)); return true;
            case "press":
                var c = Ctl(a[1]);
                switch (a[2]) { case "a": c.aDown = true; break; case "b": c.bDown = true; break; case "stick": c.stickDown = true; break; default: return false; }
                return true;
            case "set":
                var k = Ctl(a[1]); float v = F(a[3]);
                switch (a[2])
                {
                case "trigger": k.trigger = v; break; case "grip": k.grip = v; break; case "index": k.index = v; break;
                case "middle": k.middle = v; break; case "ring": k.ring = v; break; case "thumb": k.thumb = v; break;
                case "touch": k.thumbTouch = v > 0.5f; break; default: return false;
                }
                return true;
            case "hand": handAt[a[1].ToUpperInvariant() == "L" ? 0 : 1] = V(a, 2); return true;
            case "grab":
                var g = Find(a[2]);
                if (g == null) { o.WriteLine("not found: " + a[2]); return true; }
                PHand(a[1]).m_CurrentAttachedGO = g; return true;
            case "drop": PHand(a[1]).m_CurrentAttachedGO = null; return true;
            case "move": Pelvis.position = V(a, 1) + Vector3.up * PelvisR; Pelvis.velocity = Vector3.zero; PlaceHands(true); return true;
            case "walk": walk = new Vector3(F(a[1]), 0f, F(a[2])); if (walk == Vector3.zero) Pelvis.velocity = new Vector3(0f, Pelvis.velocity.y, 0f); return true;
            case "turn": yaw += F(a[1]); return true;
            case "hurt": Rig.health.curr_Health = F(a[1]); return true;
            case "kill":
                var brain = Find(a[1])?.GetComponent<AIBrain>();
                if (brain == null) { o.WriteLine("no npc " + a[1]); return true; }
                brain.behaviour.health.Kill(); return true;
            case "level":
                SceneManager.LoadLevel("Level");
                Boot(); return true;
            case "wait": Wait(F(a[1])); return true;
            case "show":
                foreach (var n in a.Skip(1)) o.WriteLine(Show(n));
                return true;
            }
            return false;
        }

        internal static GameObject Find(string name)
            => Object.live.OfType<GameObject>().FirstOrDefault(g => g != null && g.name == name);

        static string P(Vector3 v) => "(" + v.x.ToString("F2", CultureInfo.InvariantCulture) + ", " + v.y.ToString("F2", CultureInfo.InvariantCulture) + ", " + v.z.ToString("F2", CultureInfo.InvariantCulture) + ")";
        static string N(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
        internal string Show(string name)
        {
            if (name == "sounds")
            {
                var played = AudioSource.Played.Skip(shownSounds).Select(p => p.Clip).ToList();
                shownSounds = AudioSource.Played.Count;
                return "sounds: " + (played.Count == 0 ? "(none)" : string.Join(" ", played));
            }
            if (name == "player")
            {
                var av = Rig.avatar;
                return "player at " + P(PlayerPos) + " health " + N(Rig.health.curr_Health) + "/" + N(Rig.health.max_Health) + " jump " + N(Rig.remapHeptaRig.jumpVelocity)
                    + " avatar " + (av != null ? av.gameObject.name + " strength " + N(av._strengthUpper) + " grip " + N(av._strengthGrip) : "none");
            }
            var go = Find(name);
            if (go == null) return "not found: " + name;
            var t = go.transform;
            var s = name + " at " + P(t.position) + " active " + go.activeInHierarchy + " scale " + P(t.lossyScale);
            var rb = go.GetComponent<Rigidbody>(); if (rb != null) s += " velocity " + P(rb.velocity);
            var r = go.GetComponent<Renderer>();
            if (r != null) s += " emission " + string.Join(",", r.sharedMaterials.Where(m => m != null && m.HasProperty("_EmissionColor")).Select(m => m.name + "=" + N(Lum(m.GetColor("_EmissionColor")))));
            var li = go.GetComponent<Light>(); if (li != null) s += " light " + N(li.intensity);
            var ps = go.GetComponent<ParticleSystem>(); if (ps != null) s += " particles " + (ps.isPlaying ? "playing" : "stopped");
            var br = go.GetComponent<AIBrain>();
            if (br != null) s += " hp " + N(br.behaviour.health.curHitPoints) + " dead " + br.isDead + " muscle " + N(br.puppetMaster.muscles[0].props.muscleWeight);
            return s;
        }
        static float Lum(Color c) => Mathf.Max(c.r, Mathf.Max(c.g, c.b));
    }
}
