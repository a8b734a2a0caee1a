/*
 * Captures debug screenshots from a secondary camera into BMP files, and sets up, steers and tears
 * down a flying companion rig that can pick, seize and carry a physics target. RecTick queues each
 * shot as a closure that returns a camera position, a look point and an up vector. It arms the
 * camera for one queued shot at a time through recPending, and a later RecRead call reads the
 * render back and writes the file. SetupReem reparents the rig under a new pivot and caches rest
 * poses, which TeardownReem restores. ReemStrike picks a target, AttachTarget joints it to a
 * kinematic anchor that ReemFixed moves each physics step, and ReemDropTarget removes both.
 */
using System;
using System.IO;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;

namespace GraveyardMod {

    public partial class GYMod : MelonMod {
        // ---- debug recording: read back the camera into a 24-bit BMP ----
        void RecRead() {
            // Runs only when RecTick has armed a shot; once recBroken is set by any failure,
            // recording stays off.
            if (recPending == null || recBroken) return;
            // The pending tag is cleared before the read, so a shot that throws is dropped rather
            // than retried every frame.
            string tag = recPending; recPending = null;
            try {
                // ReadPixels copies from whatever RenderTexture is active, so the recording target
                // is swapped in and the previous one is put back afterwards.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = recRT;
                recTex.ReadPixels(new Rect(0f, 0f, RW, RH), 0, 0);
                recTex.Apply();
                RenderTexture.active = prev;
                // The camera is turned off after each read, so it renders only while a shot is
                // armed.
                recCam.enabled = false;
                var px = recTex.GetPixels32();
                int size = 480054;
                byte[] bmp = new byte[size];
                // Writes a standard BMP file header and 40-byte info header: the signature bytes,
                // the file size, a pixel data offset of 54, the width, the height, one plane, 24
                // bits per pixel and the image byte count.
                bmp[0] = 66; bmp[1] = 77;
                BitConverter.GetBytes(size).CopyTo(bmp, 2);
                BitConverter.GetBytes(54).CopyTo(bmp, 10);
                BitConverter.GetBytes(40).CopyTo(bmp, 14);
                BitConverter.GetBytes(RW).CopyTo(bmp, 18);
                BitConverter.GetBytes(RH).CopyTo(bmp, 22);
                bmp[26] = 1; bmp[28] = 24;
                BitConverter.GetBytes(480000).CopyTo(bmp, 34);
                // Pixel data starts right after the 54-byte header, three bytes per pixel in blue,
                // green, red order. A positive height in the header means rows run bottom-up,
                // which is the same order GetPixels32 returns.
                int o = 54;
                for (int i = 0, n = px.Length; i < n; i++) {
                    Color32 c = px[i];
                    bmp[o++] = c.b; bmp[o++] = c.g; bmp[o++] = c.r;
                }
                // Files are numbered with a three-digit counter ahead of the tag, so 7 with tag
                // body_side gives 007_body_side.bmp.
                File.WriteAllBytes(Path.Combine(RECDIR, recIdx.ToString("000") + "_" + tag + ".bmp"), bmp);
                recIdx++;
            } catch (Exception e) { recBroken = true; Err("RecRead", e); }
        }
        /// <summary>
        /// Runs only when the recording preference is on and a camera exists. It schedules shots by
        /// time since recWornT and caps each kind of shot with its own counter.
        /// </summary>
        void RecTick() {
            if (pRec == null || !pRec.Value || recBroken || recCam == null) return;
            // The three body views are queued once, about 8 seconds after recWornT. Each frames a
            // point 1.1 below the head from 6 units away and 0.3 up, in front of, beside and
            // behind the player.
            if (!recBody && now - recWornT > 8f) {
                recBody = true;
                Rec("body_front", () => {
                    Vector3 h = PlayerHead(), f = HeadFwd(), c = h - Vector3.up * 1.1f;
                    return new[] { c + f * 6f + Vector3.up * 0.3f, c, Vector3.up };
                });
                Rec("body_side", () => {
                    Vector3 h = PlayerHead(), f = HeadFwd(), c = h - Vector3.up * 1.1f;
                    return new[] { c + Vector3.Cross(Vector3.up, f) * 6f + Vector3.up * 0.3f, c, Vector3.up };
                });
                Rec("body_back", () => {
                    Vector3 h = PlayerHead(), f = HeadFwd(), c = h - Vector3.up * 1.1f;
                    return new[] { c - f * 6f + Vector3.up * 0.3f, c, Vector3.up };
                });
            }
            if (hasTendrils) {
                // A change of tm opens a 1.3 second window with the first shot 0.1 seconds in.
                // Shots then come every 0.3 seconds, at 0.1, 0.4, 0.7 and 1.0, so one change gives
                // four shots.
                if (tm != recLastTm) { recLastTm = tm; recTendUntil = now + 1.3f; recTendNext = now + 0.1f; }
                // While tm is zero, a short extra window opens between 9 and 9.6 seconds after
                // recWornT.
                if (tm == 0 && now - recWornT > 9f && now - recWornT < 9.6f) recTendUntil = now + 0.3f;
                // Tendril shots stop for good after 50.
                if (now < recTendUntil && now >= recTendNext && recTend < 50) {
                    recTendNext = now + 0.3f; recTend++;
                    Rec("tendril_" + tm.ToString(), () => {
                        Vector3 a = tp[0], b = tp[N - 1], c = (a + b) * 0.5f;
                        // The camera distance grows with the span from base to tip so the
                        // whole tendril stays in frame, but never closer than 3.2.
                        float dist = Mathf.Max(3.2f, Vector3.Distance(a, b) * 1.5f);
                        Vector3 f = HeadFwd();
                        return new[] { c + f * dist * 0.8f + Vector3.Cross(Vector3.up, f) * -dist * 0.5f + Vector3.up * 0.4f, c, Vector3.up };
                    });
                }
            }
            // Companion shots are capped at 110 and spaced by recReemNext.
            if (hasReem && rPivot != null && now >= recReemNext && recReem < 110) {
                // The companion counts as active in any state other than Follow, or while it is
                // readied in Follow.
                bool active = rs != ReemState.Follow || reemReady;
                float t = now - recWornT;
                // An idle companion is shot only between 10 and 12.2 seconds after recWornT, every
                // 0.5 seconds, which gives about five frames. An active one is shot every 0.22
                // seconds.
                if (active || (t > 10f && t < 12.2f)) {
                    recReemNext = now + (active ? 0.22f : 0.5f);
                    recReem++;
                    Rec("reem_" + rs.ToString(), () => {
                        Vector3 c = rPivot.position, d = PlayerHead() - c;
                        d.y = 0f;
                        // The view direction is the flat direction from the pivot to the player's
                        // head. It falls back to world forward when the two are almost on the same
                        // vertical line, so normalizing never divides by near zero.
                        d = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
                        // Turning that direction 40 degrees about the vertical puts the camera at
                        // an angle, 2.5 units out from the companion.
                        d = Quaternion.Euler(0f, 40f, 0f) * d;
                        return new[] { c + d * 2.5f + Vector3.up * 0.35f, c + Vector3.up * 0.15f, Vector3.up };
                    });
                }
            }
            // Only one shot is in flight at a time; the next one is dequeued after RecRead clears
            // recPending.
            if (recPending == null && recQ.Count > 0) {
                var shot = recQ.Dequeue();
                try {
                    Vector3[] v = shot.Value();
                    recCam.transform.position = v[0];
                    // The closure's three vectors are the eye, the look point and the up
                    // direction.
                    recCam.transform.rotation = Quaternion.LookRotation(v[1] - v[0], v[2]);
                    recCam.enabled = true;
                    // recPending is set only after the camera has been placed, so a closure that
                    // throws leaves nothing armed.
                    recPending = shot.Key;
                } catch (Exception e) { Err("RecArm", e); }
            }
        }
        // ---- rig setup / teardown ----
        void SetupReem() {
            // Without the root bone the companion is disabled and nothing else is set up. The rig
            // is the root's parent, and its own parent and local pose are saved for TeardownReem.
            Transform rootT = Bn("Reem_Root");
            if (rootT == null) { hasReem = false; return; }
            rRig = rootT.parent; rRigParent = rRig.parent;
            rRigLP = rRig.localPosition; rRigLR = rRig.localRotation;
            // Rest rotations are recorded per bone index. Missing bones stay null, and every later
            // loop skips them.
            rbn = new Transform[RN.Length]; rbRest = new Quaternion[RN.Length];
            for (int i = 0; i < RN.Length; i++) {
                rbn[i] = Bn(RN[i]);
                if (rbn[i] != null) rbRest[i] = rbn[i].localRotation;
            }
            rHaloLP = rbn[R_HALO] != null ? rbn[R_HALO].localPosition : Vector3.zero;
            Transform sole = Bn("Reem_Sole");
            // Hip height is the distance from root to sole, at least 0.2, or 0.47 without a sole
            // bone. FollowPoint treats 0.47 as its base size.
            rHip = sole != null ? Mathf.Max(0.2f, Vector3.Distance(rootT.position, sole.position)) : 0.47f;
            Transform reemHandR = Bn("Reem_Hand_R"), reemHandL = Bn("Reem_Hand_L"), tailEnd = Bn("Reem_Tail_End");
            // Each hand point is stored in its forearm's local space, so ReemHands can rebuild the
            // world position as the forearms animate. Without a hand bone, a fixed point relative
            // to root is used instead.
            if (rbn[R_FAR] != null) rHandLR = rbn[R_FAR].InverseTransformPoint(reemHandR != null ? reemHandR.position : root.TransformPoint(new Vector3(-1.265f, 3.78f, -0.623f)));
            if (rbn[R_FAL] != null) rHandLL = rbn[R_FAL].InverseTransformPoint(reemHandL != null ? reemHandL.position : root.TransformPoint(new Vector3(-0.463f, 3.787f, -0.362f)));
            tailOK = true;
            // Tail simulation needs all four tail bones; if any is missing, tailOK stays false and
            // no tail data is built.
            for (int i = 0; i < 4; i++) if (rbn[R_T1 + i] == null) tailOK = false;
            if (tailOK) {
                for (int i = 0; i < 4; i++) {
                    Transform n = rbn[R_T1 + i];
                    Vector3 o = n.position, p;
                    // Each segment ends at the next bone. The last one ends at the tail end bone,
                    // or 0.44 past it along the previous segment's direction.
                    if (i < 3) p = rbn[R_T1 + i + 1].position;
                    else if (tailEnd != null) p = tailEnd.position;
                    else p = o + (o - rbn[R_T1 + 2].position).normalized * 0.44f;
                    tlLen[i] = Vector3.Distance(o, p);
                    tlRest[i] = n.localRotation;
                    // The segment direction is kept in bone-local space. The base points, plus the
                    // tip as a fifth point, are kept relative to the root.
                    tlDir[i] = n.InverseTransformDirection((p - o).normalized);
                    tlRestL[i] = rootT.InverseTransformPoint(o);
                    if (i == 3) tlRestL[4] = rootT.InverseTransformPoint(p);
                }
                // Both point arrays start at the rest positions in world space.
                for (int i = 0; i < 5; i++) tlp[i] = tlpp[i] = rootT.TransformPoint(tlRestL[i]);
            }
            LoggerInstance.Msg("[Reem] tail bones ok=" + tailOK + " face bones=" + (Bn("Reem_EyeOpen") != null));
            rPivot = new GameObject("GY_ReemPivot").transform;
            rPivot.SetPositionAndRotation(rootT.position, root.rotation);
            // Reparenting with world positions kept means the rig doesn't jump when the pivot is
            // inserted above it.
            rRig.SetParent(rPivot, true);
            // The pivot starts yawed to the player's facing, with no motion, spin, pitch or roll.
            rYaw = Yaw(PlayerFwd());
            rPivot.rotation = Quaternion.Euler(0f, rYaw, 0f);
            rPos = rPivot.position; rVel = Vector3.zero;
            rSpin = 0f; rPitch = 0f; rRoll = 0f;
            reemSmr = null; rHaloMat = null;
            Transform mesh = Bn("Reem");
            if (mesh != null) {
                reemSmr = mesh.GetComponent<SkinnedMeshRenderer>();
                if (reemSmr != null) {
                    reemSmr.updateWhenOffscreen = true;
                    // The shared materials are saved for TeardownReem to put back. The halo
                    // material is looked up by name prefix among the per-renderer materials, with
                    // the last match winning, and its emission colour is cached.
                    reemOrig = reemSmr.sharedMaterials;
                    var reemMats = reemSmr.materials;
                    for (int i = 0; i < reemMats.Length; i++) {
                        if (reemMats[i] != null && reemMats[i].name.StartsWith("REEM_Halo")) {
                            rHaloMat = reemMats[i];
                            rHaloEm = rHaloMat.GetColor("_EmissionColor");
                        }
                    }
                }
            }
            rs = ReemState.Follow; reemReady = false;
            cFreq = 1.7f; cAmp = 26f;
            fYawInit = false;
            fEyeO = Bn("Reem_EyeOpen"); fEyeH = Bn("Reem_EyeHappy"); fEyeB = Bn("Reem_EyeBlink");
            fMouS = Bn("Reem_MouthSmile"); fMouO = Bn("Reem_MouthOpen");
        }
        /// <summary>
        /// rbn doubles as the "set up" flag: teardown returns at once if it is null, and clearing
        /// it at the end makes a second call do nothing.
        /// </summary>
        void TeardownReem() {
            if (rbn == null) return;
            ReemDropTarget();
            bool parentOk = false;
            // The parent check is wrapped so that any failure counts as having no parent.
            try { parentOk = rRigParent != null; } catch { }
            if (rRig != null && parentOk) {
                // Reparenting without keeping world positions, then restoring the saved local
                // pose, returns the rig exactly to where SetupReem found it.
                rRig.SetParent(rRigParent, false);
                rRig.localPosition = rRigLP; rRig.localRotation = rRigLR;
                for (int i = 0; i < rbn.Length; i++) if (rbn[i] != null) rbn[i].localRotation = rbRest[i];
                if (rbn[R_HALO] != null) rbn[R_HALO].localPosition = rHaloLP;
            }
            if (rPivot != null) try { UnityEngine.Object.Destroy(rPivot.gameObject); } catch { }
            rPivot = null;
            KillGO(ref rAura); KillGO(ref rTrail); KillGO(ref rReticle);
            // Putting the saved shared materials back replaces the per-renderer copies made in
            // SetupReem.
            try { if (reemSmr != null && reemOrig != null) reemSmr.sharedMaterials = reemOrig; } catch { }
            reemReady = false; rs = ReemState.Follow;
            rbn = null;
        }
        // ---- player-relative frame ----
        Vector3 PlayerHead() {
            Transform h = Bn("Head");
            // Without a Head bone, the head point is 2.8 above root.
            return h != null ? h.position : root.position + Vector3.up * 2.8f;
        }
        Vector3 MoveDir() {
            Vector3 v = Vector3.zero;
            try { v = rm.physicsRig.wholeBodyVelocity; } catch { }
            // Horizontal speed of 1.1 or less counts as standing still, so small drift doesn't
            // turn the follow point.
            v.y = 0; return v.magnitude > 1.1f ? v.normalized : Vector3.zero;
        }
        Vector3 FollowPoint(float dt = 0f) {
            Vector3 pf = HeadFwd();
            // The side offset scales with hip height. With rHip 0.47, r is 0 and the offset is
            // (1.3, 0.15, -0.6). With rHip 0.94, r is 1 and it is (2.05, 0.7, -1.1).
            float r = rHip / 0.47f - 1f;
            Vector3 side = new Vector3(1.3f + 0.75f * r, 0.15f + 0.55f * r, -0.6f - 0.5f * r);
            float pyw = Yaw(pf); Vector3 mv = MoveDir();
            if (!fYawInit) { fYaw = pyw; fYawInit = true; }
            // Smoothing uses 1 - exp(-k*dt), so it doesn't depend on frame rate; at 60 fps with k
            // 2.2 it moves about 3.6% per frame. When standing still, fYaw changes only if it is
            // over 100 degrees from the head yaw, and then only back to 100 degrees.
            if (dt > 0f) {
                if (mv != Vector3.zero) fYaw = Mathf.LerpAngle(fYaw, Yaw(mv), 1f - Mathf.Exp(-2.2f * dt));
                else { float d = Mathf.DeltaAngle(fYaw, pyw); if (Mathf.Abs(d) > 100f) fYaw = Mathf.LerpAngle(fYaw, pyw - Mathf.Sign(d) * 100f, 1f - Mathf.Exp(-3f * dt)); }
            }
            Vector3 ph = PlayerHead(), p = ph + Quaternion.Euler(0f, fYaw, 0f) * side;
            // side-flip hysteresis: when moving, side follows travel and only crosses the player's ACTUAL position
            if (mv != Vector3.zero) {
                Vector3 hv = p - ph; hv.y = 0;
                // When the yawed point lies ahead along the direction of travel, it is replaced by
                // a point beside the path and trailing behind. The side is whichever side of the
                // player the companion is on now, so it never cuts across the player's front.
                if (hv.sqrMagnitude > 0.0001f && Vector3.Dot(hv.normalized, mv) > 0.1f) {
                    Vector3 right = Vector3.Cross(Vector3.up, mv);
                    float ds = Vector3.Dot(rPos - ph, right);
                    float sd = ds >= 0f ? 1f : -1f;
                    p = ph + right * sd * (1.5f + 0.75f * r) - mv * (0.8f + 0.5f * r) + Vector3.up * (0.15f + 0.55f * r);
                }
            }
            return p;
        }
        // ---- right-hand aim ----
        Vector3 AimR() { return HandAim(false); }
        // ---- target management ----
        Vector3 TargetPos() { return rBrainT != null ? NpcPos(rBrainT) + Vector3.up * 0.2f : (rTgt != null ? rTgt.worldCenterOfMass : rPos); }
        // ---- state machine ----
        void Enter(ReemState s) { rs = s; rsT = 0f; }
        /// <summary>
        /// The ray starts 0.5 above the point and reaches 40 down, ignoring triggers. Hits on
        /// anything with a rigidbody are skipped and the nearest remaining hit wins; with no hit, y
        /// is 50 below the point and the result is false.
        /// </summary>
        bool GroundBelow(Vector3 p, out float y) {
            y = p.y - 50f; bool f = false; float b = float.MaxValue;
            var h = Physics.RaycastAll(p + Vector3.up * 0.5f, Vector3.down, 40f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < h.Length; i++) { var r = h[i]; if (r.rigidbody != null || r.distance >= b) continue; b = r.distance; y = r.point.y; f = true; }
            return f;
        }
        // accelerate velocity toward pure-pursuit of the target
        void Fly(Vector3 target, float maxSp, float accel, float arrive, float dt) {
            Vector3 to = target - rPos; float d = to.magnitude;
            // Speed is capped by maxSp and shrinks near the target. With maxSp 5 and arrive 2, a
            // target 1 unit away asks for speed 2.
            float sp = Mathf.Min(maxSp, d * arrive);
            Vector3 want = d > 0.001f ? to / d * sp : Vector3.zero;
            // Velocity changes by at most accel*dt per step toward the wanted velocity.
            rVel = Vector3.MoveTowards(rVel, want, accel * dt);
        }
        void Pose(float mid, float amp, float freq, float sweep, float fold, float wrap) {
            tMid = mid; tAmp = amp; tFreq = freq; tSweep = sweep; tFold = fold; tWrap = wrap;
        }
        void Body(float armFwd, float armRaise, float elbow, float legTuck, float legTrail, float kick, float body) {
            tArmFwd = armFwd; tArmRaise = armRaise; tElbow = elbow; tLegTuck = legTuck; tLegTrail = legTrail; tKick = kick; tBody = body;
        }
        // ===== target selection / engagement =====
        bool PickReemTarget(out Rigidbody rbT, out AIBrain brT) {
            rbT = null; brT = null;
            Transform rh = Bn("RightHand"); if (rh == null) return false;
            Vector3 o = rh.position, d = AimR();
            // Live brains between 0.6 and 45 units from the right hand, and within 7 degrees of
            // the aim, compete; the smallest angle wins.
            float bestAng = 7f;
            foreach (var b in Brains()) {
                if (Dead(b)) continue;
                Vector3 v = NpcPos(b) - o; float m = v.magnitude;
                if (m > 45f || m < 0.6f) continue;
                float ang = Vector3.Angle(d, v);
                if (ang < bestAng) { bestAng = ang; brT = b; }
            }
            if (brT != null) {
                rbT = NpcPelvis(brT); if (rbT != null) return true;
                brT = null;
            }
            // If no brain qualifies, or the chosen one has no pelvis, an aim cast along the same
            // ray must hit a non-kinematic rigidbody. That body is swapped for its NPC's pelvis
            // when it belongs to one.
            if (AimCast(o, d, 45f, 0.12f, out var hit) && hit.rigidbody != null && !hit.rigidbody.isKinematic) {
                rbT = hit.rigidbody; brT = rbT.GetComponentInParent<AIBrain>();
                if (brT != null) { var pv = NpcPelvis(brT); if (pv != null) rbT = pv; }
                return true;
            }
            return false;
        }
        void ToggleReemReady() {
            // Readiness toggles only while following.
            if (rs != ReemState.Follow) return;
            reemReady = !reemReady;
            Sfx("r_ready", rPos, reemReady ? 0.8f : 0.4f, reemReady ? 1f : 0.8f);
            readyFlash = reemReady ? 1f : 0f;
            Buzz(RC, reemReady ? 0.15f : 0.06f, reemReady ? 0.6f : 0.3f);
        }
        void ReemStrike() {
            // A failed pick gives just a short, weak buzz.
            if (!PickReemTarget(out var t, out var brain)) { Buzz(RC, 0.05f, 0.25f); return; }
            rTgt = t; rBrainT = brain; rStart = rPos; reemReady = false; readyFlash = 1f;
            rNpc = brain != null;
            Enter(ReemState.Swoop); Sfx("r_whoosh", rPos, 1f, 1f);
            Vector3 d = TargetPos() - rPos;
            // Velocity is blended 60% toward 7 units per second at the target, so the swoop starts
            // at once.
            if (d.sqrMagnitude > 0.01f) rVel = Vector3.Lerp(rVel, d.normalized * 7f, 0.6f);
            Buzz(RC, 0.15f, 0.6f);
        }
        // spring-force latch from the target to an anchor at the hands
        void AttachTarget(float spring, float damper, bool center) {
            if (rTgt == null) return;
            Vector3 anchorPos = ReemHands();
            rAnchor = new GameObject("GY_ReemAnchor");
            rAnchorRb = rAnchor.AddComponent<Rigidbody>();
            rAnchorRb.isKinematic = true;
            rAnchor.transform.position = anchorPos;
            // The joint lives on the target and connects to a kinematic anchor at the hands. Its
            // anchor is the target's centre of mass, and connectedAnchor zero is the anchor
            // object's origin.
            rJoint = rTgt.gameObject.AddComponent<ConfigurableJoint>();
            rJoint.autoConfigureConnectedAnchor = false;
            rJoint.connectedBody = rAnchorRb;
            rJoint.anchor = rTgt.transform.InverseTransformPoint(rTgt.worldCenterOfMass);
            rJoint.connectedAnchor = Vector3.zero;
            // Drive strength scales with mass clamped to 0.3 to 400. With mass 80 and spring 50,
            // the position spring is 4000.
            float mass = Mathf.Clamp(rBrainT != null ? NpcMass(rBrainT) : rTgt.mass, 0.3f, 400f);
            var linDrive = new JointDrive { positionSpring = spring * mass, positionDamper = damper * mass, maximumForce = 9000f * mass };
            rJoint.xDrive = linDrive; rJoint.yDrive = linDrive; rJoint.zDrive = linDrive;
            if (!center) {
                // A weak slerp drive is added only when center is false.
                var angDrive = new JointDrive { positionSpring = 4f * mass, positionDamper = 1f * mass, maximumForce = 300f * mass };
                rJoint.rotationDriveMode = RotationDriveMode.Slerp;
                rJoint.slerpDrive = angDrive;
            }
        }
        void ReemDropTarget() {
            // Joint and anchor are destroyed and their references cleared, so calling this again
            // is harmless.
            CarryEnd();
            if (rJoint != null) try { UnityEngine.Object.Destroy(rJoint); } catch { }
            rJoint = null;
            if (rAnchor != null) try { UnityEngine.Object.Destroy(rAnchor); } catch { }
            rAnchor = null; rAnchorRb = null;
        }
        // release the target and clear it
        void ForgetTarget() { ReemDropTarget(); rTgt = null; rBrainT = null; }
        // where the two hand bones are RIGHT NOW (bones move with the body)
        Vector3 ReemHands() {
            // Without a forearm bone, that hand falls back to the pivot position.
            Vector3 hr = rbn[R_FAR] != null ? rbn[R_FAR].TransformPoint(rHandLR) : rPos;
            Vector3 hl = rbn[R_FAL] != null ? rbn[R_FAL].TransformPoint(rHandLL) : rPos;
            return (hr + hl) * 0.5f;
        }
        // FixedUpdate: move the anchor; the joint pulls the target after it
        void ReemFixed(float dt) {
            // Runs only while an anchor exists. Moving the kinematic anchor with MovePosition lets
            // the joint pull the target after it.
            if (rAnchorRb == null || rbn == null) return;
            // The hold point is raised by rHoldY above the midpoint of the hands.
            Vector3 want = ReemHands() + Vector3.up * rHoldY;
            rAnchorRb.MovePosition(want);
        }
        // is the player's RIGHT hand holding this body (or the NPC the tendril holds)?
        bool PlayerHoldsRight(Rigidbody rb) {
            if (rb == null) return false;
            try {
                GameObject go = rm.physicsRig.rightHand.m_CurrentAttachedGO;
                if (go == null) return false;
                var g = go.GetComponentInParent<Rigidbody>();
                // Bodies are matched by native pointer, and also when either transform is a child
                // of the other. A grip on any part of the NPC in gBrain also counts.
                if (g != null && g.Pointer == rb.Pointer) return true;
                if (go.transform.IsChildOf(rb.transform) || rb.transform.IsChildOf(go.transform)) return true;
                if (gBrain != null && go.GetComponentInParent<AIBrain>() != null && go.GetComponentInParent<AIBrain>().Pointer == gBrain.Pointer) return true;
            } catch { }
            return false;
        }
        // is the player HOLDING this body right now?
        bool PlayerHolds(Rigidbody rb) {
            if (rb == null) return false;
            try {
                // Checks both hands, with the same body and hierarchy tests as PlayerHoldsRight
                // but without the NPC test.
                foreach (var h in new[] { rm.physicsRig.leftHand, rm.physicsRig.rightHand }) {
                    GameObject go = h.m_CurrentAttachedGO;
                    if (go == null) continue;
                    var g = go.GetComponentInParent<Rigidbody>();
                    if (g != null && g.Pointer == rb.Pointer) return true;
                    if (go.transform.IsChildOf(rb.transform) || rb.transform.IsChildOf(go.transform)) return true;
                }
            } catch { }
            return false;
        }
        // damped spring
        static void Spr(ref float c, ref float v, float t, float w, float z, float dt) {
            // A semi-implicit Euler step of a damped spring, with frequency w and damping ratio z,
            // pulling c toward t.
            v += ((t - c) * w * w - v * 2f * z * w) * dt; c += v * dt;
        }
        /// <summary>
        /// Clears any previous carry before starting a new one.
        /// </summary>
        void CarryBegin() {
            CarryEnd();
            if (rTgt == null) return;
            try {
                Transform probe = rTgt.transform;
                // Climbs at most six levels to the highest ancestor that carries a rigidbody, so
                // the whole ragdoll is found.
                for (int d = 0; d < 6; d++) {
                    Transform p = probe.parent;
                    if (p == null) break;
                    Rigidbody up = p.GetComponentInParent<Rigidbody>();
                    if (up == null) break;
                    probe = up.transform;
                }
                var all = probe.GetComponentsInChildren<Rigidbody>(true);
                // Bodies are collected only if there are 48 or fewer. Their kinematic and
                // collision flags are stored by index in parallel lists.
                if (all.Length <= 48) foreach (var x in all) if (x != null) {
                    cRbs.Add(x); cKin.Add(x.isKinematic); cDet.Add(x.detectCollisions);
                }
                bool has = false;
                foreach (var x in cRbs) if (x.Pointer == rTgt.Pointer) has = true;
                // The target itself is always included, even when the collection was skipped.
                if (!has) { cRbs.Add(rTgt); cKin.Add(rTgt.isKinematic); cDet.Add(rTgt.detectCollisions); }
                foreach (var x in cRbs) x.detectCollisions = false;
                rTgt.isKinematic = true;
                // Collisions are turned off on every collected body and the target is made
                // kinematic. Its rotation is stored relative to the pivot's yaw.
                carryRel = Quaternion.Inverse(Quaternion.Euler(0f, rYaw, 0f)) * rTgt.rotation;
                carrying = true;
            } catch (Exception e) { Err("CarryBegin", e); CarryEnd(); }
        }
    }
}
