/*
 * Tracks the local player's avatar and runs a mod's per-frame work while a qualifying avatar is
 * worn. OnUpdate looks for a RigManager about once a second and watches its avatar. It calls Setup
 * when IsGraveyard accepts a newly worn avatar, and Teardown when the avatar changes or its root
 * is gone. While the avatar is worn, OnUpdate runs input and gameplay, OnFixedUpdate runs physics
 * steps, and visual simulation runs from PostLate for the tracked rig, with OnLateUpdate as a
 * fallback. The remaining members are shared helpers: constraint math, an aim filter, cached NPC
 * lookups, ragdoll timers, thrown-NPC impact tracking and material bookkeeping, all keyed to the
 * shared fields now, rm, worn and root.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;

namespace GraveyardMod
{
    public partial class GYMod : MelonMod
    {
        public override void OnUpdate()
        {
            // now is set first, so every update below and helpers such as Brains, Ragdoll and
            // UpdateThrown read one timestamp for the frame.
            now = Time.time;
            try
            {
                // With no rig, any worn state is torn down. The search counts down unscaled time,
                // so it keeps running when time scale is zero, and FindObjectOfType is tried at
                // most once per second.
                if (rm == null)
                {
                    if (worn) Teardown();
                    curAv = null;
                    rmSearch -= Time.unscaledDeltaTime;
                    if (rmSearch > 0f) return;
                    rmSearch = 1f;
                    rm = UnityEngine.Object.FindObjectOfType<RigManager>();
                    if (rm == null) return;
                }
                // Comparing against curAv means Setup and Teardown run only when the avatar
                // changes. A swap tears the old avatar down first, then sets up the new one only
                // if it passes IsGraveyard.
                var av = rm.avatar;
                if (av != curAv)
                {
                    if (worn) Teardown();
                    curAv = av;
                    if (IsGraveyard(av)) Setup(av);
                }
                // DebugUpdate runs whether or not the avatar is worn.
                TryRun("Debug", DebugUpdate);
                if (worn) TryRun("RecRead", RecRead);
                if (!worn) return;
                // root is the avatar transform captured in Setup. Unity's null check is true once
                // that object is destroyed, so everything is torn down before any update touches
                // it.
                if (root == null) { Teardown(); return; }
                // One dt is captured here and shared by every lambda below for this frame.
                float dt = Time.deltaTime;
                TryRun("Input", Inputs);
                if (hasTendrils) TryRun("Tendrils", () => UpdateTendrils(dt));
                TryRun("Antimatter", () => UpdateAntimatter(dt));
                TryRun("Souls", () => UpdateSouls(dt));
                TryRun("Glow", () => UpdateGlow(dt));
                TryRun("Thrown", () => UpdateThrown(dt));
            }
            catch (Exception e) { Err("Update", e); }
        }

        /// <summary>
        /// Pointer compares the underlying native objects, so calls for any other rig are ignored.
        /// Stamping lastPostLate suppresses the OnLateUpdate fallback for the next 0.3 s.
        /// </summary>
        public void PostLate(RigManager r)
        {
            if (!worn || rm == null || r == null) return;
            if (r.Pointer != rm.Pointer) return;
            lastPostLate = Time.time;
            AnimateAll(Time.deltaTime);
        }

        public override void OnLateUpdate()
        {
            // Fallback when PostLate has not fired for over 0.3 s. If PostLate ran this frame, the
            // difference is 0, so AnimateAll never runs twice in one frame.
            if (worn && (Time.time - lastPostLate) > 0.3f) AnimateAll(Time.deltaTime);
        }

        /// <summary>
        /// Each visual step runs under its own TryRun label in a fixed order. The tendril and Reem
        /// steps run only when Setup found their bones.
        /// </summary>
        private void AnimateAll(float dt)
        {
            TryRun("Hands", () => Hands(dt));
            TryRun("Mirror", MirrorUpdate);
            TryRun("Rec", RecTick);
            TryRun("Cape", () => CapeSim(dt));
            TryRun("Collar", () => CollarSim(dt));
            if (hasTendrils) TryRun("TendrilSim", () => TendrilSim(dt));
            if (hasReem) TryRun("Reem", () => UpdateReem(dt));
            TryRun("Eyes", () => Eyes(dt));
            TryRun("Drool", () => DroolSim(dt));
            TryRun("SfxAmb", () => SfxAmbient(dt));
        }

        public override void OnFixedUpdate()
        {
            if (!worn) return;
            float dt = Time.fixedDeltaTime;
            if (hasTendrils) TryRun("TFixed", () => TendrilFixed(dt));
            if (hasReem) TryRun("RFixed", () => ReemFixed(dt));
        }

        /// <summary>
        /// Maps every transform under the avatar, inactive ones included, by name for Bn lookups.
        /// Feature flags come from which named bones exist.
        /// </summary>
        private void Setup(Il2CppSLZ.VRMK.Avatar av)
        {
            root = av.transform;
            boneByName.Clear();
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (!boneByName.ContainsKey(t.name)) boneByName[t.name] = t;
            fxRoot = Bn("GY_FX");
            hasTendrils = Bn("LeftArm_Tendrils") != null && Bn("GY_Tendril_1") != null;
            hasReem = Bn("Reem_Root") != null && Bn("Reem") != null;
            isHD = Bn("GY_HD") != null;
            // worn is set before the setup steps, so even if some of them fail, the avatar still
            // counts as worn and is torn down later.
            worn = true;
            TryRun("SetupMats", SetupMats);
            TryRun("SetupLeaks", SetupLeaks);
            TryRun("SetupCape", SetupCape);
            TryRun("SetupEyes", SetupEyes);
            TryRun("SetupPlayer", SetupPlayerBodies);
            TryRun("SetupHands", SetupHands);
            TryRun("SetupAntimatter", SetupAntimatter);
            if (hasTendrils) TryRun("SetupTendrils", SetupTendrils);
            if (hasReem) TryRun("SetupReem", SetupReem);
            TryRun("Shaders", ShaderSafety);
            TryRun("SetupDrool", SetupDrool);
            TryRun("SetupSfx", SetupSfx);
            TryRun("SetupCollar", SetupCollar);
            TryRun("SetupJump", SetupJump);
            TryRun("RecSetup", RecSetup);
            LoggerInstance.Msg("Graveyard worn: " + av.gameObject.name +
                "  tendrils=" + hasTendrils + " reem=" + hasReem + " hd=" + isHD);
        }

        private void Teardown()
        {
            // Clearing worn first keeps OnFixedUpdate and the late-update paths from running while
            // subsystems are being dismantled.
            worn = false;
            TryRun("TD Tendrils", TeardownTendrils);
            TryRun("TD Reem", TeardownReem);
            TryRun("TD Anti", TeardownAntimatter);
            TryRun("TD Souls", TeardownSouls);
            TryRun("TD Cape", TeardownCape);
            TryRun("TD Collar", TeardownCollar);
            TryRun("TD Mats", TeardownMats);
            TryRun("TD Leaks", TeardownLeaks);
            TryRun("TD Jump", TeardownJump);
            TryRun("TD Hands", TeardownHands);
            TryRun("TD Mirror", DestroyMirror);
            // Ragdolls are only timed while worn, so every NPC still held limp gets its muscles back now.
            TryRun("TD Rags", () => { foreach (var r in rags) r.until = now; UpdateRagdolls(); });
            // Each spawned object is destroyed inside its own try, so one failure does not skip
            // the rest.
            foreach (var g in spawned) { try { if (g != null) UnityEngine.Object.Destroy(g); } catch { } }
            spawned.Clear();
            // Dropping root and the bone map makes later Bn lookups and the root check in OnUpdate
            // see nothing until the next Setup.
            root = null; fxRoot = null;
            boneByName.Clear();
        }

        /// <summary>
        /// Clones a child of GY_FX by name, found as a direct child or path, and activates the
        /// clone. It returns null when there is no FX root or no such prototype.
        /// </summary>
        public GameObject SpawnFX(string name, Vector3 pos, Quaternion rot, float life)
        {
            if (fxRoot == null) return null;
            var proto = fxRoot.Find(name);
            if (proto == null) return null;
            var go = UnityEngine.Object.Instantiate(proto.gameObject);
            go.transform.SetPositionAndRotation(pos, rot);
            go.SetActive(true);
            // Destroyed entries are pruned before each add, so the list only holds live effects.
            spawned.RemoveAll(x => x == null);
            spawned.Add(go);
            // A life of 0 or less leaves the clone alive until Teardown destroys everything in
            // spawned.
            if (life > 0f) UnityEngine.Object.Destroy(go, life);
            return go;
        }

        private static void SetActive(GameObject g, bool on)
        {
            // SetActive is called only when the state actually differs.
            if (g != null && g.activeSelf != on) g.SetActive(on);
        }
        private static void KillGO(ref GameObject g)
        {
            // The reference is nulled even if Destroy throws, so callers never keep a stale
            // handle.
            if (g != null) { try { UnityEngine.Object.Destroy(g); } catch { } }
            g = null;
        }
        private static void SetMatColor(GameObject g, Color c)
        {
            if (g == null) return;
            var rr = g.GetComponent<Renderer>();
            // Renderer.material gives this renderer its own material instance, so shared materials
            // are not recolored.
            if (rr != null) rr.material.SetColor("_BaseColor", c);
        }

        // ==== Common lookups ====
        private BaseController LC { get { return rm.controllerRig.leftController; } }
        private BaseController RC { get { return rm.controllerRig.rightController; } }
        private void Buzz(BaseController c, float dur, float amp)
        {
            // A null controller is ignored and any haptic exception is swallowed.
            try { if (c != null) c.HapticAction(0f, dur, 160f, amp); } catch { }
        }
        private bool IsSelf(Rigidbody rb)
        {
            // True only for rigidbodies in the player's own physics rig; a failed lookup counts as
            // not self.
            try { return rb != null && rm.physicsRig.selfRbs.Contains(rb); } catch { return false; }
        }
        private Vector3 HandVel(bool left)
        {
            var h = left ? rm.physicsRig.leftHand : rm.physicsRig.rightHand;
            // Hand velocity relative to the pelvis, so moving the whole body does not register as
            // a swing.
            return h.rb.velocity - rm.physicsRig.torso.rbPelvis.velocity;
        }
        private Vector3 PlayerFwd()
        {
            Vector3 f = root.forward; f.y = 0f;
            // When root points almost straight up or down (flat length under 0.01), world forward
            // is used instead of normalizing a near-zero vector.
            return f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
        }
        // Yaw of vector in X-Z (degrees).
        private static float Yaw(Vector3 v)
        {
            // Atan2(x, z) makes +Z read as 0 and +X as 90, for example (1, 0, 0) gives 90.
            return Mathf.Atan2(v.x, v.z) * (180f / Mathf.PI);
        }
        private static float Ease(float a, float b, float rate, float dt)
        {
            // Frame-rate independent easing. With rate 10 and dt 0.1 the blend is 1 − e⁻¹ ≈ 0.632.
            // Two steps of 0.05 each blend 0.393, and 0.393 + 0.607 × 0.393 ≈ 0.632 reaches the
            // same point.
            return Mathf.Lerp(a, b, 1f - Mathf.Exp(-rate * dt));
        }
        /// <summary>
        /// Returns the nearest sphere-cast hit on any layer, with triggers ignored and some hits
        /// filtered out.
        /// </summary>
        public bool AimCast(Vector3 o, Vector3 d, float range, float radius, out RaycastHit best)
        {
            best = default(RaycastHit);
            float bd = float.MaxValue;
            bool any = false;
            var hits = Physics.SphereCastAll(o, radius, d, range, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                var h = hits[i];
                // SphereCastAll reports distance 0 for colliders already overlapping the start
                // sphere, so those hits are skipped along with hits that have no collider.
                if (h.distance <= 0.001f || h.collider == null) continue;
                var rb = h.rigidbody;
                // Skips the player's own bodies, kinematic bodies whose names start with GY_, and
                // the shield object.
                if (rb != null && (IsSelf(rb) || (rb.isKinematic && rb.gameObject.name.StartsWith("GY_")))) continue;
                if (shieldGO != null && h.collider.gameObject == shieldGO) continue;
                if (h.distance < bd) { bd = h.distance; best = h; any = true; }
            }
            return any;
        }
        /// <summary>
        /// Distance constraint. pinA moves only b; otherwise each end takes half the correction.
        /// Example: a = (0,0,0), b = (2,0,0), len 1 gives a correction of (1,0,0), so unpinned a =
        /// (0.5,0,0) and b = (1.5,0,0).
        /// </summary>
        private static void Dist(ref Vector3 a, ref Vector3 b, float len, bool pinA)
        {
            Vector3 dv = b - a;
            float d = dv.magnitude;
            // Coincident points have no direction, so they are left alone rather than divided by
            // zero.
            if (d < 1e-6f) return;
            Vector3 corr = dv * ((d - len) / d);
            if (pinA) b -= corr;
            else { a += corr * 0.5f; b -= corr * 0.5f; }
        }
        /// <summary>
        /// Rope-like constraint: it pulls the ends together only when they are farther apart than
        /// len, and never pushes them apart.
        /// </summary>
        private static void MaxDist(ref Vector3 a, ref Vector3 b, float len)
        {
            Vector3 dv = b - a;
            float d = dv.magnitude;
            if (d <= len || d < 1e-6f) return;
            Vector3 corr = dv * ((d - len) / d) * 0.5f;
            a += corr; b -= corr;
        }
        private static void Capsule(ref Vector3 p, Vector3 a, Vector3 b, float r)
        {
            Vector3 ab = b - a;
            // t is clamped to the segment, so past the ends the capsule acts as a sphere. The Max
            // guard handles a == b.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
            Vector3 cl = a + ab * t;
            Vector3 n = p - cl;
            float dd = n.magnitude;
            if (dd < r)
            {
                // A point exactly on the axis has no outward direction, so it is pushed along
                // Vector3.back.
                if (dd < 1e-5f) n = Vector3.back; else n /= dd;
                p = cl + n * r;
            }
        }

        // NPCs & combat
        public AIBrain[] Brains()
        {
            // Rescans at most every 1.5 s and otherwise returns the cached array. Entries may have
            // died since the scan, so callers filter with Dead. If the scan throws, the cache
            // holds whatever was collected.
            if (now - brainT > 1.5f)
            {
                brainT = now;
                var list = new List<AIBrain>();
                try
                {
                    foreach (var b in UnityEngine.Object.FindObjectsOfType<AIBrain>())
                        if (b != null) list.Add(b);
                }
                catch { }
                brainCache = list.ToArray();
            }
            return brainCache;
        }
        private static bool Dead(AIBrain b)
        {
            // Null brains and brains whose state cannot be read both count as dead.
            try { return b == null || b.isDead; } catch { return true; }
        }
        public static Vector3 NpcPos(AIBrain b)
        {
            try
            {
                var m = b.puppetMaster.muscles;
                // Uses the first puppet muscle's position when available, otherwise the brain's
                // own transform.
                if (m != null && m.Length > 0 && m[0] != null) return m[0].transform.position;
            }
            catch { }
            return b.transform.position;
        }
        public static Rigidbody NpcPelvis(AIBrain b)
        {
            try
            {
                var m = b.puppetMaster.muscles;
                if (m != null && m.Length > 0) return m[0].transform.GetComponent<Rigidbody>();
            }
            catch { }
            return null;
        }
        public static List<Rigidbody> NpcRbs(AIBrain b)
        {
            var list = new List<Rigidbody>();
            try
            {
                var m = b.puppetMaster.muscles;
                for (int i = 0; i < m.Length; i++)
                {
                    var rb = m[i].transform.GetComponent<Rigidbody>();
                    if (rb != null) list.Add(rb);
                }
            }
            catch { }
            return list;
        }
        private static float NpcMass(AIBrain b)
        {
            float m = 0f;
            foreach (var rb in NpcRbs(b)) m += rb.mass;
            // Sums the mass of all muscle rigidbodies, defaulting to 60 when none are found.
            return m > 0f ? m : 60f;
        }
        private bool NearestNpc(Vector3 from, float range, out Vector3 pos)
        {
            pos = Vector3.zero;
            // range is the starting best distance, so only NPCs strictly closer count. The
            // returned point is raised 0.45 above the NPC position.
            float bd = range;
            bool any = false;
            foreach (var b in Brains())
            {
                if (Dead(b)) continue;
                Vector3 p = NpcPos(b);
                float d = Vector3.Distance(from, p);
                if (d < bd) { bd = d; pos = p + Vector3.up * 0.45f; any = true; }
            }
            return any;
        }

        public void Ragdoll(AIBrain b, float seconds)
        {
            if (b == null) return;
            try
            {
                var pm = b.puppetMaster;
                if (pm == null) return;
                RagRec rec = null;
                // At most one RagRec per brain, matched by native Pointer.
                foreach (var r in rags)
                    if (r.b != null && r.b.Pointer == b.Pointer) rec = r;
                if (rec == null)
                {
                    rec = new RagRec { b = b, mw = 1f, damp = 1f };
                    // The first muscle's weight and damper are saved only when the record is
                    // created, so repeated calls never save the already-limp values.
                    try
                    {
                        var pr = pm.muscles[0].props;
                        rec.mw = pr.muscleWeight; rec.damp = pr.muscleDamper;
                    }
                    catch { }
                    rags.Add(rec);
                }
                // seconds ≤ 0 holds the ragdoll until it is released. Otherwise the end time only
                // extends, and an indefinite hold counts as 0 so a timed call replaces it.
                // Example: until 10 at now 8 stays 10 for seconds 1 and becomes 13 for seconds 5.
                rec.until = seconds <= 0f ? float.MaxValue : Mathf.Max(rec.until == float.MaxValue ? 0f : rec.until, now + seconds);
                pm.SetMuscleWeightsRecursive(0, 0f, 0f, 1f, 0f);
            }
            catch (Exception e) { Err("Ragdoll", e); }
        }
        public void ReleaseRagdoll(AIBrain b, float delay)
        {
            if (b == null) return;
            // Sets when UpdateRagdolls restores the muscles; it does not restore them immediately.
            foreach (var r in rags)
                if (r.b != null && r.b.Pointer == b.Pointer) r.until = now + delay;
        }
        private void UpdateRagdolls()
        {
            // Iterates backwards so RemoveAt keeps the remaining indices valid. Expired records
            // are removed whether or not the restore succeeds.
            for (int i = rags.Count - 1; i >= 0; i--)
            {
                var r = rags[i];
                if (r.b == null) { rags.RemoveAt(i); continue; }
                if (now < r.until) continue;
                try
                {
                    if (!Dead(r.b))
                    {
                        // Restores the saved weight, using 1 if it was saved as 0 or less, and the
                        // saved damper, but only for NPCs still alive.
                        r.b.puppetMaster.SetMuscleWeightsRecursive(0, r.mw <= 0f ? 1f : r.mw, 1f, 1f, r.damp);
                    }
                }
                catch { }
                rags.RemoveAt(i);
            }
        }
        public void Damage(AIBrain b, float frac, Vector3 origin, Vector3 dir)
        {
            if (b == null || Dead(b)) return;
            try
            {
                var h = b.behaviour.health;
                if (h == null) return;
                // Damage is a fraction of max hit points with a floor of 0.25. Example: 100 HP at
                // frac 0.1 gives 10, and 1 HP gives 0.25.
                float dmg = Mathf.Max(0.25f, h.maxHitPoints * frac);
                var atk = new Attack() { damage = dmg, origin = origin, direction = dir, normal = -dir };
                h.TakeDamage(1, atk);
            }
            catch (Exception e)
            {
                Err("Damage", e);
                // If dealing damage fails, a fraction of 1 or more still tries to kill outright.
                try { if (frac >= 1f) b.behaviour.health.Kill(); } catch { }
            }
        }
        public void TrackSmash(AIBrain b, Rigidbody rb, float dur, float frac)
        {
            if (b == null || rb == null) return;
            // Keeps one entry per brain and drops entries whose brain is gone.
            thrown.RemoveAll(x => x.b == null || x.b.Pointer == b.Pointer);
            thrown.Add(new Thrown { b = b, rb = rb, until = now + dur, lastSpeed = rb.velocity.magnitude, frac = frac });
        }
        private void UpdateThrown(float dt)
        {
            // Ragdoll timers are advanced here, so they only expire while the avatar is worn.
            UpdateRagdolls();
            for (int i = thrown.Count - 1; i >= 0; i--)
            {
                var t = thrown[i];
                if (t.b == null || t.rb == null || now > t.until || Dead(t.b)) { thrown.RemoveAt(i); continue; }
                float sp = t.rb.velocity.magnitude;
                // An impact is a sudden stop: previous speed above 7.5 and current speed below 45%
                // of it. Example: lastSpeed 12.75 gives f = 5.25 / 10.5 = 0.5, so damage is frac ×
                // 0.85; at 18 or more it is frac × 1.35.
                if (t.lastSpeed > 7.5f && sp < t.lastSpeed * 0.45f)
                {
                    float f = Mathf.InverseLerp(7.5f, 18f, t.lastSpeed);
                    SpawnFX("FX_Impact", t.rb.position, Quaternion.identity, 2f);
                    Damage(t.b, t.frac * (0.35f + f), t.rb.position, Vector3.down);
                    Buzz(LC, 0.05f, 0.35f); Buzz(RC, 0.05f, 0.35f);
                }
                // Entries stay after an impact, so further sharp stops before until can hit again.
                t.lastSpeed = sp;
            }
        }
        private void Inputs()
        {
            var lc = LC; var rc = RC;
            if (lc == null || rc == null) return;
            if (hasTendrils)
            {
                // Each toggle goes through its own detector with a 0.42 window and the shared now.
                if (dtY.Feed(lc.GetBButtonDown(), now, 0.42f)) ToggleTendrilReady();
                if (dtStick.Feed(lc.GetThumbStickDown(), now, 0.42f)) ToggleFan();
                // A trigger axis above 0.55 counts as pressed. lTrig keeps the previous state, so
                // down and up each fire once per transition. It is tracked only when tendrils
                // exist.
                bool trig = lc.GetPrimaryInteractionButtonAxis() > 0.55f;
                if (trig && !lTrig) LeftTriggerDown();
                if (!trig && lTrig) LeftTriggerUp();
                lTrig = trig;
            }
            // The mirror toggle also requires the pMirror setting to exist and be on.
            if (pMirror != null && pMirror.Value && dtX.Feed(lc.GetAButtonDown(), now, 0.42f))
                ToggleMirror();
            if (dtRS.Feed(rc.GetThumbStickDown(), now, 0.42f)) ToggleAntimatter();
            if (hasReem)
            {
                if (dtB.Feed(rc.GetBButtonDown(), now, 0.42f)) ToggleReemReady();
                bool trigR = rc.GetPrimaryInteractionButtonAxis() > 0.55f;
                // A strike fires only on the press edge while Reem is ready and following.
                if (trigR && !rTrig && reemReady && rs == ReemState.Follow) ReemStrike();
                rTrig = trigR;
            }
        }

        // ==== Shader safety ====
        private void ShaderSafety()
        {
            // Two passes are needed so the replacement shader is known before any material is
            // changed.
            Shader unlitRef = null;
            int unsupported = 0, switched = 0, mats = 0;

            // pass 1: gather & find supported unlit reference
            var list = new List<Material>();
            foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var ms = r.materials;
                for (int i = 0; i < ms.Length; i++)
                    if (ms[i] != null) list.Add(ms[i]);
            }
            foreach (var m in list)
            {
                mats++;
                var s = m.shader;
                // The reference is the first supported shader on the avatar's own materials whose
                // name contains Unlit.
                if (unlitRef == null && s != null && s.isSupported && s.name.Contains("Unlit")) unlitRef = s;
            }
            // pass 2: replace unsupported/Hidden-InternalErrorShader with Unlit ref
            foreach (var m in list)
            {
                var s = m.shader;
                bool bad = s == null || !s.isSupported || s.name.Contains("Error");
                if (!bad) continue;
                unsupported++;
                // Without a reference, bad materials are counted but left unchanged.
                if (unlitRef == null) continue;
                // The base color is carried over, white if the material has none, so a switched
                // material keeps its tint.
                Color c = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.white;
                m.shader = unlitRef;
                m.SetColor("_BaseColor", c);
                switched++;
            }
            LoggerInstance.Msg("[Shaders] materials=" + mats + " unsupported=" + unsupported + " switched=" + switched);
        }

        // ==== Original materials + classified glow kinds ====
        private void SetupMats()
        {
            mats.Clear();
            matR.Clear();
            matOrig.Clear();
            foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var nm = r.gameObject.name;
                if (nm == "Reem") continue;
                matR.Add(r);
                // sharedMaterials is read before .materials, because reading .materials replaces
                // the renderer's shared materials with instances; matOrig therefore holds the
                // originals, aligned by index with matR.
                matOrig.Add(r.sharedMaterials);
                var ms = r.materials;
                // Renderers named Reem are skipped entirely.
                bool tRend = nm.StartsWith("LeftArm_Tendrils");
                for (int i = 0; i < ms.Length; i++)
                {
                    var m = ms[i];
                    if (m == null) continue;
                    var n = m.name;
                    var rec = new MatRec { m = m, tendril = tRend, kind = -1 };
                    // Kinds 0 to 4 come from name prefixes. GY_Black counts only on tendril
                    // renderers, and unmatched materials are not recorded.
                    if (n.StartsWith("GY_GlowPurple")) rec.kind = 0;
                    else if (n.StartsWith("GY_GlowCore")) rec.kind = 1;
                    else if (n.StartsWith("GY_Outline")) rec.kind = 2;
                    else if (n.StartsWith("GY_Black") && tRend) rec.kind = 3;
                    else if (n.StartsWith("GY_RedGlow")) rec.kind = 4;
                    if (rec.kind < 0) continue;
                    // The starting emission and base colors are kept as baselines for later glow
                    // changes.
                    if (m.HasProperty("_EmissionColor")) rec.em = m.GetColor("_EmissionColor");
                    if (m.HasProperty("_BaseColor")) rec.col = m.GetColor("_BaseColor");
                    // Kind 3 gets the _EMISSION keyword enabled so its emission can be driven.
                    if (rec.kind == 3) m.EnableKeyword("_EMISSION");
                    mats.Add(rec);
                }
            }
        }
    }
}
