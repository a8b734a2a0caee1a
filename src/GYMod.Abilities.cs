/*
 * Drives several worn-suit abilities from per-frame updates and event hooks. Controller axes bend
 * the rendered fingers. A quad with its own camera acts as a mirror. A right-hand charge turns the
 * next hard punch into an area blast. Souls rise from nearby NPC deaths, circle the chest and heal
 * on absorption. Camera shots are queued for capture. State lives in fields of the partial class:
 * curl arrays, the mir fields, the am flags, the souls list and recQ. The order is fixed:
 * ToggleAntimatter starts charging, UpdateAntimatter promotes it to charged, and only then do
 * OnHandCollision and Detonate act. UpdateHand also reads the same flags to clench the right fist.
 */
using MelonLoader;
using UnityEngine;
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace GraveyardMod
{
    public partial class GYMod : MelonMod
    {
        // ---------- hand ----------

        // The controller's trigger, grip and curl axes drive the rendered fingers; the physical hand stays put.
        void UpdateHand(HandRig h, BaseController c, Hand phys, float dt)
        {
            if (h == null || !h.ok || h.ph == null || c == null) return;
            // Any exception from HasAttachedObject is swallowed, so holding just stays false.
            bool holding = false; try { holding = phys.HasAttachedObject(); } catch { }
            h.ph.position = h.hand.position;
            // WristFix(h) is multiplied on the left, so its correction applies in world space
            // after the tracked hand's rotation.
            h.ph.rotation = WristFix(h) * h.hand.rotation;
            float trig = 0f, grip = 0f, raw0=0, raw1=0, raw2=0, raw3=0, thumbTouch = 0f; bool tt=false;
            // All axis reads share one try, so an exception part way leaves the remaining axes at
            // 0.
            try { trig = c.GetPrimaryInteractionButtonAxis(); grip = c.GetGripForce(); raw0 = c.GetIndexCurlAxis(); raw1 = c.GetMiddleCurlAxis(); raw2 = c.GetRingCurlAxis(); raw3 = c.GetThumbCurlAxis(); tt = c.GetThumbTouch(); } catch { }
            // The channels are index, middle, ring and thumb. Index takes the trigger, middle and
            // ring take grip, and the thumb takes 0.45 when touched or 70% of grip. Example: grip
            // 0.5, no touch and thumb curl 0.2 give max(0.2, 0.35) = 0.35.
            float[] drive = { Mathf.Max(raw0, trig), Mathf.Max(raw1, grip), Mathf.Max(raw2, grip), Mathf.Max(raw3, Mathf.Max(tt ? .45f : 0f, grip * .7f)) };
            // While holding, the fingers are floored at 0.85 and the thumb at 0.6, so the hand
            // wraps the held object even under a light grip.
            if (holding) { drive[1] = Mathf.Max(drive[1], .85f); drive[2] = Mathf.Max(drive[2], .85f); drive[3] = Mathf.Max(drive[3], .6f); }
            // The right hand clenches fully for as long as the antimatter charge is building or
            // held.
            if (!h.left && (amCharged || amCharging)) for (int i = 0; i < 4; i++) drive[i] = 1f;
            // curl keeps the smoothed value between frames, and each channel eases toward its
            // clamped target using dt, so poses blend instead of snapping.
            for (int i = 0; i < 4; i++) h.curl[i] = Ease(h.curl[i], Mathf.Clamp01(drive[i]), 18f, dt);
            foreach (var f in h.fingers)
            {
                float u = h.curl[f.input];
                for (int k = 0; k < 3; k++) if (f.b[k] != null)
                {
                    // Each present bone bends by the curl fraction of its own maximum angle; for
                    // example u 0.5 with max 80 bends 40 degrees around ax.
                    Quaternion q = Quaternion.AngleAxis(u * f.max[k], f.ax[k]);
                    // Thumb-channel fingers that have a second axis also swing up to 22 degrees
                    // around ax2, composed with the bend.
                    if (f.input == 3 && f.ax2[k] != Vector3.zero) q = Quaternion.AngleAxis(u * 22f, f.ax2[k]) * q;
                    // The rotation is rebuilt from the rest pose every frame rather than
                    // accumulated, so no error builds up.
                    f.b[k].localRotation = f.rest[k] * q;
                }
            }
            string shot = h.left ? "handL" : "handR";
            // Each hand takes one open and one fist capture, only after 6 seconds past handSetupT.
            // The shotOpen and shotFist flags stop repeats.
            if (!h.shotOpen && now - handSetupT > 6f && h.curl[1] < 0.1f) { h.shotOpen = true; HandShots(h, shot + "_open"); }
            if (!h.shotFist && now - handSetupT > 6f && h.curl[0] > 0.9f && h.curl[1] > 0.9f) { h.shotFist = true; HandShots(h, shot + "_fist"); }
        }

        /// <summary>
        /// Queues three views through Rec: from either side and from above. The lambdas read the
        /// hand positions when they are invoked, not when they are queued.
        /// </summary>
        void HandShots(HandRig h, string name)
        {
            Rec(name + "_side", () => {
                Vector3 fw = (h.hand.position - h.fore.position).normalized;
                Vector3 side = Vector3.Cross(fw, Vector3.up);
                // With the forearm near vertical the cross product has length under 0.1, so
                // root.right stands in for the side direction.
                if (side.sqrMagnitude < .01f) side = root.right;
                side.Normalize();
                // The camera aims 0.2 m past the hand along the forearm direction and sits 1.7 m
                // away.
                Vector3 c = h.hand.position + fw * .2f;
                return new[] { c + side * 1.7f, c, Vector3.up };
            });
            Rec(name + "_side2", () => {
                Vector3 fw = (h.hand.position - h.fore.position).normalized;
                Vector3 side = Vector3.Cross(fw, Vector3.up);
                if (side.sqrMagnitude < .01f) side = root.right;
                side.Normalize();
                Vector3 c = h.hand.position + fw * .2f;
                return new[] { c - side * 1.7f, c, Vector3.up };
            });
            Rec(name + "_top", () => {
                Vector3 fw = (h.hand.position - h.fore.position).normalized;
                Vector3 c = h.hand.position + fw * .2f;
                // The forearm direction serves as the up vector, so the arm points up in the top
                // view.
                return new[] { c + Vector3.up * 1.7f, c, fw };
            });
        }
        void Hands(float dt)
        {
            // dt is clamped to 0.001–0.05, so a 0.2 s hitch eases as if only 0.05 s had passed.
            dt = Mathf.Clamp(dt, .001f, .05f);
            UpdateHand(hR, RC, rm.physicsRig.rightHand, dt);
            UpdateHand(hL, LC, rm.physicsRig.leftHand, dt);
            FingerLimit();

            // When the right rig has no rendered hand, the capture poses are judged from raw
            // trigger and grip instead of the eased curls.
            if (isHD && hR != null && hR.ok && hR.ph == null && RC != null)
            {
                float trig = 0f, grip = 0f;
                try { trig = RC.GetPrimaryInteractionButtonAxis(); grip = RC.GetGripForce(); } catch { }
                if (!hR.shotOpen && now - handSetupT > 6f && trig < .1f && grip < .1f) { hR.shotOpen = true; HandShots(hR, "handR_open"); }
                if (!hR.shotFist && now - handSetupT > 6f && trig > .9f && grip > .9f) { hR.shotFist = true; HandShots(hR, "handR_fist"); }
            }
        }

        // ---------- mirror ----------

        void ToggleMirror()
        {
            Transform head = Bn("Head");
            if (head == null) return;
            // The sound plays at pitch 0.8 when a mirror already exists and the toggle will remove
            // or move it.
            Sfx("mirror", head.position + HeadFwd() * 1.5f, 0.8f, mirGO != null ? 0.8f : 1f);
            if (mirGO != null)
            {
                // Only horizontal distance counts. Beyond 8 m the toggle rebuilds the mirror in
                // front of the player; closer, it just removes it.
                bool away = Vector3.Distance(new Vector3(head.position.x, 0, head.position.z), new Vector3(mirP.x, 0, mirP.z)) > 8f;
                DestroyMirror();
                if (!away) { Buzz(LC, 0.05f, 0.3f); return; }
                // else: we moved away, fall through and place a new one
            }
            Vector3 f = HeadFwd();
            // The lower foot minus 0.2 m sets the ground height, with root height used for any
            // missing foot.
            float ground = Mathf.Min(lF != null ? lF.position.y : root.position.y, rF != null ? rF.position.y : root.position.y) - 0.2f;
            mirN = -f;
            // The mirror centre sits 2 m above that ground and 2.8 m ahead on the flattened view
            // direction. mirN points back toward the player.
            mirP = new Vector3(head.position.x, ground + 2f, head.position.z) + f * 2.8f;
            mirGO = GameObject.CreatePrimitive(PrimitiveType.Quad);
            mirGO.name = "GY_Mirror";
            // Removing the primitive's collider keeps the glass out of physics.
            var col = mirGO.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col);
            mirGO.transform.position = mirP;
            mirGO.transform.rotation = Quaternion.LookRotation(-mirN, Vector3.up);
            mirGO.transform.localScale = new Vector3(MW, MH, 1f);
            // The render target is a 960×1600 portrait texture with 2x antialiasing.
            mirRT = new RenderTexture(960, 1600, 24); mirRT.antiAliasing = 2; mirRT.Create();
            Material duplicated = null;
            Transform src = Bn("Body_Outline");
            if (src != null) { var sr = src.GetComponent<Renderer>(); if (sr != null) duplicated = sr.sharedMaterial; }
            // The mirror copies the body material when it is found, otherwise it uses a new unlit
            // URP material. Either way mirMat is its own instance, so edits here touch no shared
            // material.
            mirMat = duplicated != null ? new Material(duplicated) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            mirMat.SetTexture("_BaseMap", mirRT);
            mirMat.SetColor("_BaseColor", Color.white);
            // Mirror the image itself, not the placement: scale U by -1 and re-anchor at U=1.
            mirMat.SetTextureScale("_BaseMap", new Vector2(-1f, 1f));
            mirMat.SetTextureOffset("_BaseMap", new Vector2(1f, 0f));
            // Culling is turned off where the shader exposes _Cull, so the quad shows from both
            // faces.
            if (mirMat.HasProperty("_Cull")) mirMat.SetFloat("_Cull", 0f);
            var mr = mirGO.GetComponent<MeshRenderer>(); mr.sharedMaterial = mirMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
            mirCamGO = new GameObject("GY_MirrorCam");
            mirCam = mirCamGO.AddComponent<Camera>();
            mirCam.targetTexture = mirRT;
            // This camera draws only into the texture, never to a headset eye, and depth -50
            // orders it ahead of higher-depth cameras.
            mirCam.stereoTargetEye = StereoTargetEyeMask.None;
            mirCam.depth = -50f; mirCam.allowHDR = false;
            mirCam.cullingMask = -1;
            spawned.Add(mirGO); spawned.Add(mirCamGO);
            Buzz(LC, 0.1f, 0.5f);
            try {
                // This is diagnostic logging of the head mesh layer, its shadow mode and the main
                // camera mask. It is wrapped so that a failure cannot abort the toggle.
                Transform hm = Bn("HeadMesh");
                SkinnedMeshRenderer hmr = hm != null ? hm.GetComponent<SkinnedMeshRenderer>() : null;
                Camera main = Camera.main;
                LoggerInstance.Msg("[Mirror] head layer=" + (hmr != null ? hmr.gameObject.layer : -1) +
                    " shadowMode=" + (hmr != null ? hmr.shadowCastingMode.ToString() : "?") +
                    " mainCam=" + (main != null ? main.name + " mask=" + main.cullingMask : "none"));
            } catch {}
        }

        void DestroyMirror()
        {
            try {
                if (mirGO != null) UnityEngine.Object.Destroy(mirGO);
                if (mirCamGO != null) UnityEngine.Object.Destroy(mirCamGO);
                // The texture is released before the object is destroyed.
                if (mirRT != null) { mirRT.Release(); UnityEngine.Object.Destroy(mirRT); }
                if (mirMat != null) UnityEngine.Object.Destroy(mirMat);
            } catch {}
            // The fields are cleared outside the try, so MirrorUpdate stops at its null check even
            // if a destroy threw.
            mirGO = null; mirCamGO = null; mirCam = null; mirRT = null; mirMat = null;
        }

        Vector3 HeadFwd()
        {
            Transform head = Bn("Head");
            // faceF is a head-local facing mapped to world. It is flattened to horizontal and
            // falls back to PlayerFwd when nearly vertical.
            Vector3 f = head != null && faceF != Vector3.zero ? head.TransformDirection(faceF) : root.forward;
            f.y = 0;
            if (f.sqrMagnitude < 1e-4f) f = PlayerFwd();
            return f.normalized;
        }

        void MirrorUpdate()
        {
            if (mirCam == null || mirGO == null) return;
            Transform head = Bn("Head");
            if (head == null) return;
            // Mirror the eye across the glass, then fit an off-axis frustum to the glass's corners.
            Vector3 eye = head.position + HeadFwd() * 0.12f;
            // d is the eye's distance in front of the glass along mirN. It is clamped to 0.05 so
            // an eye on or behind the plane still gives a camera behind it.
            float d = Vector3.Dot(eye - mirP, mirN);
            if (d < 0.05f) d = 0.05f;
            // The camera mirrors the eye through the plane; for example an eye 2.8 m in front puts
            // the camera 2.8 m behind the glass.
            Vector3 reflPos = eye - 2f * d * mirN;
            mirCam.transform.position = reflPos;
            // The camera looks along mirN, back through the glass toward the player.
            mirCam.transform.rotation = Quaternion.LookRotation(mirN, Vector3.up);
            // The glass is taken as 2.4 m wide and 4 m tall for framing, whatever the quad's
            // scale.
            Vector3 halfW = mirGO.transform.right * 1.2f;
            Vector3 halfH = Vector3.up * 2f;
            // With the camera facing squarely through the plane, both corners share one
            // camera-space z, which is the distance to the glass.
            Vector3 lo = mirCam.transform.InverseTransformPoint(mirP - halfW - halfH);
            Vector3 hi = mirCam.transform.InverseTransformPoint(mirP + halfW + halfH);
            float dist = Mathf.Max(0.05f, lo.z);
            // The near plane sits 2 cm short of the glass, so almost everything behind the mirror
            // is clipped.
            float near = Mathf.Max(0.05f, dist - 0.02f);
            // Corner offsets are scaled onto the near plane. Example: dist 3, near 2.98 and x 1.2
            // give 1.192.
            float left = Mathf.Min(lo.x, hi.x) * near / dist;
            float right = Mathf.Max(lo.x, hi.x) * near / dist;
            float bottom = Mathf.Min(lo.y, hi.y) * near / dist;
            float top = Mathf.Max(lo.y, hi.y) * near / dist;
            mirCam.nearClipPlane = near;
            mirCam.farClipPlane = 300f;
            mirCam.projectionMatrix = Matrix4x4.Frustum(left, right, bottom, top, near, 300f);
        }

        // ---------- antimatter fist ----------

        void SetupAntimatter()
        {
            try
            {
                // The sensor goes on the right physics hand's rigidbody object and is reused if
                // one is already there.
                var go = rm.physicsRig.rightHand.rb.gameObject;
                amSensor = go.GetComponent<GYPunchSensor>();
                if (amSensor == null) amSensor = go.AddComponent<GYPunchSensor>();
            }
            catch (Exception e) { Err("PunchSensor", e); }
        }

        void ToggleAntimatter()
        {
            // A press while charging or charged cancels with a short buzz instead of restarting.
            if (amCharged || amCharging) { CancelAntimatter(); Buzz(RC, 0.06f, 0.3f); return; }
            amCharging = true; amCharge = 0f;
            var wr = Bn("RightHand");
            Sfx("am_charge", wr != null ? wr.position : root.position, 0.9f, 1f);
            if (wr != null)
            {
                // The charge effect is parented with world position kept, so it follows the wrist.
                amFX = SpawnFX("FX_Charge", wr.position, Quaternion.identity, 0f);
                if (amFX != null) amFX.transform.SetParent(wr, true);
            }
        }

        void UpdateAntimatter(float dt)
        {
            var c = RC; if (c == null) return;
            var wr = Bn("RightHand");
            if (amCharging)
            {
                // The full charge takes 0.7 s of accumulated dt, independent of frame rate.
                amCharge += dt / 0.7f; // 0.7s
                if (amFX != null) amFX.transform.localScale = Vector3.one * Mathf.Lerp(0.4f, 1.2f, amCharge);
                amBuzzT -= dt;
                // A pulse fires every 0.08 s, its strength rising from 0.2 to 0.8 as the charge
                // fills.
                if (amBuzzT <= 0) { amBuzzT = 0.08f; Buzz(c, 0.04f, 0.2f + 0.6f * amCharge); }
                if (amCharge >= 1f)
                {
                    amCharging = false; amCharged = true; amChargedAt = now;
                    Buzz(c, 0.3f, 1f);
                    if (wr != null)
                    {
                        amGlow = SpawnFX("FX_HandGlow", wr.position, Quaternion.identity, 0f);
                        // The glow is scaled 2.2x. The point light is attached at the wrist's own
                        // origin because worldPositionStays is false.
                        if (amGlow != null) { amGlow.transform.SetParent(wr, true); amGlow.transform.localScale = Vector3.one * 2.2f; }
                        amLightGO = new GameObject("GY_FistLight");
                        amLightGO.transform.SetParent(wr, false);
                        var li = amLightGO.AddComponent<Light>();
                        li.type = LightType.Point; li.color = new Color(.6f, .25f, 1f); li.range = 3f; li.intensity = 3f;
                        spawned.Add(amLightGO);
                        SpawnFX("FX_SoulAbsorb", wr.position, Quaternion.identity, 2f);
                    }
                }
            }
            else if (amCharged)
            {
                if (amLightGO != null)
                {
                    var li = amLightGO.GetComponent<Light>();
                    // The intensity flickers at 18 rad/s with random noise, ranging from 1.0 to
                    // 4.8.
                    if (li != null) li.intensity = 2.5f + 1.5f * Mathf.Sin(now * 18f) + UnityEngine.Random.Range(0f, 0.8f);
                }
                // hand tremble
                if (wr != null) wr.rotation = Quaternion.Euler(UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(-1.5f, 1.5f)) * wr.rotation;
                amBuzzT -= dt;
                // While charged, a faint pulse repeats every 0.5 s.
                if (amBuzzT <= 0) { amBuzzT = 0.5f; Buzz(c, 0.03f, 0.25f); }
                if (now - amChargedAt > 20f) CancelAntimatter(); // auto-cancel charged state
            }
        }

        public void OnHandCollision(Collision col)
        {
            // Impacts are ignored unless the suit is worn and the fist is fully charged.
            if (!worn || !amCharged || col == null) return;
            try
            {
                var c = col.collider; if (c == null || c.isTrigger) return;
                var rb = c.attachedRigidbody;
                // Hits on the player's own bodies or the shield collider never detonate.
                if (rb != null && IsSelf(rb)) return;
                if (shieldGO != null && c.gameObject == shieldGO) return;
                // The impact must close at 2.2 m/s or more.
                if (col.relativeVelocity.magnitude < 2.2f) return;
                Vector3 p = col.contactCount > 0 ? col.GetContact(0).point : rm.physicsRig.rightHand.rb.position;
                // The blast direction is opposite the relative velocity. A near-zero velocity
                // normalizes to zero and falls back to the hand aim.
                Vector3 dir = -col.relativeVelocity.normalized;
                if (dir.sqrMagnitude < 0.5f) dir = HandAim(false);
                Detonate(p, dir);
            }
            catch (Exception e) { Err("HandCollision", e); }
        }

        void CancelAntimatter()
        {
            amCharging = false; amCharged = false; amCharge = 0f;
            KillGO(ref amFX); KillGO(ref amGlow); KillGO(ref amLightGO);
        }

        void TeardownAntimatter()
        {
            CancelAntimatter();
            // The sensor survives CancelAntimatter and is removed only here, so it stays ready for
            // the next charge.
            try { if (amSensor != null) UnityEngine.Object.Destroy(amSensor); } catch {}
            amSensor = null;
        }

        void Detonate(Vector3 c, Vector3 dir)
        {
            // Cancelling first clears amCharged, so collisions during the blast cannot re-enter
            // Detonate.
            CancelAntimatter();
            Sfx("am_boom", c, 1f, 1f);
            SpawnFX("FX_Burst", c, Quaternion.identity, 4f);
            coreFlash = 1f;
            // The sphere has a 5 m radius over all layers, with trigger colliders excluded.
            Il2CppReferenceArray<Collider> cols = Physics.OverlapSphere(c, 5f, ~0, QueryTriggerInteraction.Ignore);
            // seen holds both rigidbody and brain pointers, so each body is pushed once and each
            // NPC is hurt once despite many colliders.
            var seen = new HashSet<IntPtr>();
            for (int i = 0; i < cols.Length; i++)
            {
                var cl = cols[i]; if (cl == null) continue;
                var rb = cl.attachedRigidbody;
                if (rb == null || rb.isKinematic || IsSelf(rb)) continue;
                if (!seen.Add(rb.Pointer)) continue;
                Vector3 dv = rb.worldCenterOfMass - c;
                float dist = dv.magnitude;
                // Falloff is 1 at the centre and 0 at 5 m; at 2 m it is 0.6.
                float fal = Mathf.Clamp01(1f - dist / 5f);
                // npc: ragdoll, damage and track the flight, once per brain
                var brain = rb.GetComponentInParent<AIBrain>();
                if (brain != null && seen.Add(brain.Pointer))
                {
                    Ragdoll(brain, 3f);
                    // Damage ranges from 0.7 to 2.0; at 2 m it is 0.7 + 1.3 × 0.6 = 1.48.
                    Damage(brain, 0.7f + 1.3f * fal, c, dv.normalized);
                    TrackSmash(brain, NpcPelvis(brain), 4f, 0.9f);
                }
                // The push blends outward (0.7), the punch direction (0.6) and upward lift (0.35).
                // A body at the centre uses dir for its outward part.
                Vector3 af = (dist > 0.001f ? dv / dist : dir) * 0.7f + dir * 0.6f + Vector3.up * 0.35f;
                // The speed change runs from 5 to 29 m/s regardless of mass; at 2 m it is 24 × 0.6
                // + 5 = 19.4.
                af = af.normalized * (24f * fal + 5f);
                rb.AddForce(af, ForceMode.VelocityChange);
            }
            Buzz(RC, 0.4f, 1f); Buzz(LC, 0.2f, 0.6f);
        }

        // ---------- soul absorption ----------

        public void OnNpcDeath(AIBrain b)
        {
            if (!worn || b == null || root == null) return;
            try
            {
                Vector3 p = NpcPos(b);
                // Only deaths within 40 m of the player release a soul.
                if (Vector3.Distance(p, root.position) > 40f) return;
                SpawnSoul(p + Vector3.up * 0.3f, false);
            }
            catch (Exception e) { Err("NpcDeath", e); }
        }

        void SpawnSoul(Vector3 p, bool ambient)
        {
            // At most 8 souls exist at once, and extra spawns are dropped.
            if (souls.Count >= 8) return;
            var go = SpawnFX("FX_Soul", p, Quaternion.identity, 0f);
            if (go == null) return;
            if (ambient) go.transform.localScale = Vector3.one * 0.7f;
            // Each soul gets a random orbit angle, a radius of 1–1.5 m, a height offset, and an
            // orbit life of 8–14 s.
            souls.Add(new Soul {
                go = go, pos = p, vel = Vector3.up * 1.2f,
                ang = UnityEngine.Random.Range(0f, 6.28f), rad = UnityEngine.Random.Range(1.0f, 1.5f),
                hgt = UnityEngine.Random.Range(-0.5f, 0.6f), life = UnityEngine.Random.Range(8f, 14f), ambient = ambient
            });
        }

        void UpdateSouls(float dt)
        {
            ambientT -= dt;
            if (ambientT <= 0f)
            {
                // An ambient soul appears every 25–45 s, 1.5–3 m from the player horizontally.
                ambientT = UnityEngine.Random.Range(25f, 45f);
                Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(1.5f, 3f);
                SpawnSoul(root.position + new Vector3(off.x, 0.1f, off.y), true);
            }

            Transform chest = Bn("Chest");
            // The core is the chest, or 2.2 m above root without one, nudged 0.2 m forward.
            Vector3 core = chest != null ? chest.position : root.position + Vector3.up * 2.2f;
            core += PlayerFwd() * 0.2f;

            // The loop walks backward, so RemoveAt never skips an entry.
            for (int i = souls.Count - 1; i >= 0; i--)
            {
                Soul s = souls[i];
                if (s.go == null) { souls.RemoveAt(i); continue; }
                s.age += dt;
                // Phases run in order: 0 rises, 1 drifts to the orbit, 2 orbits, 3 exits. Age
                // resets at each later phase change.
                switch (s.phase)
                {
                case 0: // rise from the corpse
                    // Blending by 1 − exp(−k·dt) makes the smoothing frame-rate independent; at k
                    // 4 and dt 0.011 it is about 4.3% per frame.
                    s.vel = Vector3.Lerp(s.vel, Vector3.up * 1.3f + new Vector3(Mathf.Sin(s.age * 5f), 0f, Mathf.Cos(s.age * 4f)) * 0.4f, 1f - Mathf.Exp(-4f * dt));
                    if (s.age > 0.9f) s.phase = 1;
                    break;
                case 1: // drift toward the core
                    Vector3 orb = core + new Vector3(Mathf.Cos(s.ang) * s.rad, s.hgt, Mathf.Sin(s.ang) * s.rad);
                    Vector3 to = orb - s.pos;
                    float tl = to.magnitude;
                    // The approach speed is 2 + 2 × distance, capped at 7 m/s; at 1 m away it is 4
                    // m/s.
                    s.vel = Vector3.Lerp(s.vel, to / Mathf.Max(tl, 0.01f) * Mathf.Min(7f, 2f + tl * 2f), 1f - Mathf.Exp(-3f * dt));
                    // The soul starts orbiting once it is within 0.5 m of its orbit point.
                    if (tl < 0.5f) { s.phase = 2; s.age = 0f; }
                    if (s.age > 6f) { s.pos = orb; s.phase = 2; s.age = 0f; } // slow fallback: just seat it
                    break;
                case 2: // orbit the core
                    // The soul circles at 1.6 rad/s, about 3.9 s per lap.
                    s.ang += dt * 1.6f;
                    Vector3 tgt = core + new Vector3(Mathf.Cos(s.ang) * s.rad, s.hgt + 0.15f * Mathf.Sin(s.age * 2f + s.ang), Mathf.Sin(s.ang) * s.rad);
                    Vector3 np = Vector3.Lerp(s.pos, tgt, 1f - Mathf.Exp(-6f * dt));
                    // Velocity is taken from the position step, so the shared integration below
                    // lands the soul exactly on np.
                    s.vel = (np - s.pos) / Mathf.Max(dt, 1e-4f);
                    // Ambient souls orbit for 6 s; others orbit for their random life.
                    if (s.age > (s.ambient ? 6f : s.life)) { s.phase = 3; s.age = 0f; }
                    break;
                case 3: // into the core, or up off screen
                    if (s.ambient)
                    {
                        s.vel = Vector3.Lerp(s.vel, Vector3.up * 1.5f, 1f - Mathf.Exp(-2f * dt));
                        // Ambient souls rise and shrink linearly from 0.7 to nothing over 1.5 s.
                        s.go.transform.localScale = Vector3.one * Mathf.Max(0f, 0.7f * (1f - s.age / 1.5f));
                        if (s.age > 1.5f) { UnityEngine.Object.Destroy(s.go); souls.RemoveAt(i); continue; }
                    }
                    else
                    {
                        Vector3 in2 = core - s.pos;
                        float l = in2.magnitude;
                        s.vel = Vector3.Lerp(s.vel, in2 / Mathf.Max(l, 0.01f) * 6f, 1f - Mathf.Exp(-6f * dt));
                        // A soul is absorbed within 0.18 m of the core or after 3 s, whichever
                        // comes first.
                        if (l < 0.18f || s.age > 3f)
                        {
                            AbsorbSoul(core);
                            UnityEngine.Object.Destroy(s.go);
                            souls.RemoveAt(i);
                            continue;
                        }
                    }
                    break;
                }
                // Removed souls skipped this step through continue.
                s.pos += s.vel * dt;
                s.go.transform.position = s.pos;
            }
        }
        void AbsorbSoul(Vector3 core)
        {
            SpawnFX("FX_SoulAbsorb", core, Quaternion.identity, 2f);
            Sfx("soul", core, 0.9f, UnityEngine.Random.Range(0.92f, 1.08f));
            coreFlash = 1f;
            Buzz(LC, 0.1f, 0.4f); Buzz(RC, 0.1f, 0.4f);
            try
            {
                Health hp = rm.health;
                // Each absorption heals 12% of max health, capped at max; with max 100 and current
                // 95 the result is 100.
                hp.curr_Health = Mathf.Min(hp.max_Health, hp.curr_Health + hp.max_Health * 0.12f);
            }
            catch {}
        }

        void TeardownSouls()
        {
            // Each destroy has its own try, so one failure does not stop the rest.
            foreach (var s in souls) { try { if (s.go != null) UnityEngine.Object.Destroy(s.go); } catch {} }
            souls.Clear();
        }

        // ---------- camera captures ----------

        // Queue a capture shot; f gives the camera position, the target and the up direction.
        void Rec(string name, Func<Vector3[]> f)
        {
            // Nothing is queued when the recording preference is off or setup has failed.
            if (pRec == null || !pRec.Value || recBroken) return;
            // recIdx plus the queue length caps total shots at 260 for the session.
            if (recIdx + recQ.Count >= 260) return;
            recQ.Enqueue(new KeyValuePair<string, Func<Vector3[]>>(name, f));
        }

        // arms the delayed shot, and builds the camera the first time
        void RecSetup()
        {
            // The delay markers reset on every call, even with recording off. The camera itself is
            // built only once.
            recWornT = now; recBody = false; recLastTm = tm;
            if (pRec == null || !pRec.Value) return;
            if (recCamGO != null) return;
            // A missing base folder disables recording for good by setting recBroken.
            if (!System.IO.Directory.Exists(@"D:\BonelabMods")) { recBroken = true; return; }
            try
            {
                System.IO.Directory.CreateDirectory(RECDIR);
                recCamGO = new GameObject("GY_RecCam");
                // The capture camera persists across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(recCamGO);
                recCam = recCamGO.AddComponent<Camera>();
                recCam.fieldOfView = 40f;
                recCam.nearClipPlane = 0.05f;
                recCam.farClipPlane = 150f;
                recCam.stereoTargetEye = StereoTargetEyeMask.None;
                recCam.allowHDR = false;
                recRT = new RenderTexture(RW, RH, 24);
                recRT.Create();
                recCam.targetTexture = recRT;
                recCam.enabled = false; // rendered manually, once per shot
                // A CPU-side texture matching the render size, presumably used to read back shots.
                recTex = new Texture2D(RW, RH, TextureFormat.RGBA32, false);
            }
            catch (Exception e) { recBroken = true; Err("RecSetup", e); }
        }
    }
}
