using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;
using Avatar = Il2CppSLZ.VRMK.Avatar;

[assembly: MelonInfo(typeof(GraveyardMod.GYMod), "Graveyard", "1.0.0", "Eldelio")]

namespace GraveyardMod
{
    public partial class GYMod : MelonMod
    {
        // tendril points: joints 0-5 and the tip
        const int N = 7;
        /// <summary>
        /// Tallies of self-test lines by kind: 1 ok, 2 failed, 3 skipped. Kind 0 lines are not
        /// counted.
        /// </summary>
        int dbgOk, dbgFail, dbgSkip;
        static readonly string[] FN = { "Index", "Middle", "Ring", "Little", "Thumb" }, FS = { "Proximal", "Intermediate", "Distal" };
        /// <summary>
        /// Bend limits in degrees per segment, in FS order (proximal, intermediate, distal). The
        /// thumb uses TMax and the other fingers FMax.
        /// </summary>
        static readonly float[] FMax = { 75f, 95f, 70f }, TMax = { 40f, 45f, 60f };

        // Harmony postfix on Avatar.ComputeBaseStats: only a Graveyard avatar gets the boost.
        public static void BoostStats(Avatar av)
        {
            try
            {
                // pStrength can still be null when this postfix runs. Any other avatar keeps its
                // stats unchanged.
                if (pStrength == null || !IsGraveyard(av)) return;
                // The boost is a multiplier. A value of 1.5 turns an upper strength of 200 into
                // 300.
                av._strengthUpper *= pStrength.Value; av._strengthGrip *= pStrength.Value;
            }
            catch (Exception e) { I?.Err("BoostStats", e); }
        }

        /// <summary>
        /// The unscaled velocity is saved first so that teardown can put it back.
        /// </summary>
        void SetupJump() { var r = rm.remapHeptaRig; jumpOrig = r.jumpVelocity; r.jumpVelocity = jumpOrig * pJump.Value; }
        void TeardownJump()
        {
            // A negative jumpOrig means nothing was saved. The reset sits in finally, so a failed
            // restore is not tried again on the next teardown.
            try { if (jumpOrig >= 0f && rm != null) rm.remapHeptaRig.jumpVelocity = jumpOrig; }
            finally { jumpOrig = -1f; }
        }

        void SetupPlayerBodies()
        {
            playerRbs.Clear(); playerCols.Clear();
            // Passing true also collects bodies and colliders on inactive objects.
            foreach (var rb in rm.physicsRig.GetComponentsInChildren<Rigidbody>(true)) playerRbs.Add(rb);
            foreach (var c in rm.physicsRig.GetComponentsInChildren<Collider>(true)) playerCols.Add(c);
        }

        void TeardownMats()
        {
            // matR and matOrig are parallel lists. Bounding the loop by both counts and catching
            // per entry means one missing renderer cannot stop the other restores.
            for (int i = 0; i < matR.Count && i < matOrig.Count; i++) { try { if (matR[i] != null) matR[i].sharedMaterials = matOrig[i]; } catch { } }
            mats.Clear(); matR.Clear(); matOrig.Clear();
        }

        void SetupLeaks()
        {
            leaks.Clear();
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
                if (ps.gameObject.name.StartsWith("GY_Leak")) { leaks.Add(ps); ps.Play(); }
        }
        void TeardownLeaks()
        {
            foreach (var ps in leaks) { try { if (ps != null) ps.Stop(); } catch { } }
            leaks.Clear();
        }

        void UpdateGlow(float dt)
        {
            // The core flash dies out in half a second; the tendril glow eases toward what the
            // tendril state asks for.
            coreFlash = Mathf.MoveTowards(coreFlash, 0f, dt * 2f);
            tGlowLvl = Ease(tGlowLvl, tGlowTarget, 6f, dt);
            // Breath swings between 0.6 and 1.0, with a period of about 4.5 s (2π / 1.4).
            float breath = 0.8f + 0.2f * Mathf.Sin(now * 1.4f);
            // Red follows the charge while charging, stays full once charged and is off otherwise.
            float red = amCharging ? amCharge : amCharged ? 1f : 0f;
            foreach (var r in mats)
            {
                if (r.m == null) continue;
                // Kind 3 is tested before the tendril flag. Kinds other than 0 to 3 take the red
                // level.
                Color e = r.kind == 3 ? new Color(0.55f, 0.2f, 1f) * (2f * tGlowLvl) : r.tendril ? r.em * tGlowLvl
                    : r.em * (r.kind == 0 ? breath : r.kind == 1 ? breath + 2f * coreFlash : r.kind == 2 ? coreFlash : red);
                r.m.SetColor("_EmissionColor", e);
            }
        }

        // ---------- hands ----------
        static Vector3 ParseV3(string s)
        {
            // Null, a wrong number of parts or any part that fails to parse gives zero, never a
            // partial vector. The invariant culture makes "1.5" parse in every locale.
            var p = (s ?? "").Split(',');
            float[] v = new float[3];
            if (p.Length != 3) return Vector3.zero;
            for (int i = 0; i < 3; i++) if (!float.TryParse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return Vector3.zero;
            return new Vector3(v[0], v[1], v[2]);
        }

        void SetupHands()
        {
            handSetupT = now;
            // Native hands are used only on the HD avatar, unless the setting reads "proxy"
            // (trimmed, in any case).
            bool native = isHD && (pHDHands == null || pHDHands.Value.Trim().ToLowerInvariant() != "proxy");
            hR = MakeHand(false, native); hL = MakeHand(true, native);
        }

        HandRig MakeHand(bool left, bool native)
        {
            string s = left ? "Left" : "Right";
            var h = new HandRig { left = left, hand = Bn(s + "Hand"), fore = Bn(s + "LowerArm"), upper = Bn(s + "UpperArm") };
            // calib and fingerLocal are still filled in when an arm bone is missing, so HandAim
            // can still use fingerLocal.
            h.ok = h.hand != null && h.fore != null && h.upper != null;
            h.calib = ParseV3((left ? pCalL : pCalR)?.Value);
            Transform mid = Bn(s + "MiddleProximal");
            // fingerLocal holds the middle-finger root in hand space and serves as the hand's
            // pointing direction.
            if (h.hand != null && mid != null) h.fingerLocal = h.hand.InverseTransformPoint(mid.position);
            if (!h.ok) return h;
            if (native)
            {
                for (int f = 0; f < 5; f++) for (int k = 0; k < 3; k++)
                {
                    Transform b = Bn(s + FN[f] + FS[k]);
                    // Native hands only record limits, which FingerLimit applies to the game's
                    // pose. The rest rotation is the pose at setup time.
                    if (b != null) flim.Add(new FLim { b = b, rest = b.localRotation, max = (f == 4 ? TMax : FMax)[k] });
                }
                return h;
            }
            // Proxy: the rendered hand is a copy the mod poses, so the game's own pose is left alone.
            var map = new Dictionary<Transform, Transform>();
            h.ph = CopyBone(h.hand, h.hand.parent, s, map);
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var bones = smr.bones; bool hit = false;
                var nb = new Transform[bones.Length];
                // Only renderers that use a copied bone are rebound. Their old bone array is kept
                // in hbOrig for teardown.
                for (int i = 0; i < bones.Length; i++) { nb[i] = bones[i]; if (bones[i] != null && map.TryGetValue(bones[i], out var c)) { nb[i] = c; hit = true; } }
                if (!hit) continue;
                hbSmr.Add(smr); hbOrig.Add(bones); smr.bones = nb;
            }
            // Curl axes come from the skeleton: fingers bend toward the palm, whose normal follows
            // from the finger direction and the index-to-little spread.
            Vector3 fd = h.hand.TransformDirection(h.fingerLocal);
            // When the middle root is missing or sits on the hand origin, the forearm line is used
            // instead.
            if (fd.sqrMagnitude < 1e-8f) fd = h.hand.position - h.fore.position;
            fd.Normalize();
            Transform ix = Bn(s + "IndexProximal"), lt = Bn(s + "LittleProximal");
            Vector3 lat = ix != null && lt != null ? ix.position - lt.position : h.hand.forward;
            // The sign flip makes the palm normal face the same way on both hands.
            Vector3 palm = Vector3.Cross(fd, lat).normalized * (left ? -1f : 1f);
            for (int f = 0; f < 5; f++)
            {
                // Input slots: index 0, middle 1, ring and little share 2, thumb 3.
                var fg = new Finger { input = f == 4 ? 3 : Mathf.Min(f, 2) };
                for (int k = 0; k < 3; k++) proxy.TryGetValue(s + FN[f] + FS[k], out fg.b[k]);
                // A finger with no proximal copy is left out entirely.
                if (fg.b[0] == null) continue;
                for (int k = 0; k < 3; k++)
                {
                    Transform b = fg.b[k]; if (b == null) continue;
                    // The bone direction points to the next segment, else runs from the previous
                    // one, else falls back to the finger direction.
                    Vector3 d = k < 2 && fg.b[k + 1] != null ? fg.b[k + 1].position - b.position : k > 0 ? b.position - fg.b[k - 1].position : fd;
                    Vector3 ax = Vector3.Cross(d, palm);
                    // When the bone runs along the palm normal, the cross product vanishes and the
                    // finger direction is used.
                    if (ax.sqrMagnitude < 1e-8f) ax = Vector3.Cross(fd, palm);
                    fg.rest[k] = b.localRotation;
                    // Axes are stored in the bone's own frame so they stay valid as the bone
                    // turns.
                    fg.ax[k] = b.InverseTransformDirection(ax.normalized);
                    fg.max[k] = (f == 4 ? TMax : FMax)[k];
                    // The thumb's second axis swings it across the palm toward the little finger.
                    if (f == 4) fg.ax2[k] = b.InverseTransformDirection(Vector3.Dot(Vector3.Cross(palm, d), lat) <= 0f ? palm : -palm);
                }
                h.fingers.Add(fg);
            }
            return h;
        }

        Transform CopyBone(Transform b, Transform par, string side, Dictionary<Transform, Transform> map)
        {
            var t = new GameObject("GY_Proxy_" + b.name).transform;
            t.SetParent(par, false);
            t.localPosition = b.localPosition; t.localRotation = b.localRotation; t.localScale = b.localScale;
            // proxy is keyed by bone name, so a second bone with the same name replaces the first.
            proxy[b.name] = t; map[b] = t; spawned.Add(t.gameObject);
            for (int i = 0; i < b.childCount; i++)
            {
                Transform c = b.GetChild(i);
                // Only children named side plus finger (such as "LeftIndexProximal") are copied.
                // Anything else under the hand is not.
                foreach (var f in FN) if (c.name.StartsWith(side + f)) { CopyBone(c, t, side, map); break; }
            }
            return t;
        }

        void TeardownHands()
        {
            // Original bones are restored before the copies are destroyed, so no renderer is left
            // pointing at a destroyed transform.
            for (int i = 0; i < hbSmr.Count && i < hbOrig.Count; i++) { try { if (hbSmr[i] != null) hbSmr[i].bones = hbOrig[i]; } catch { } }
            foreach (var t in proxy.Values) { try { if (t != null) Object.Destroy(t.gameObject); } catch { } }
            proxy.Clear(); flim.Clear(); hbSmr.Clear(); hbOrig.Clear();
            // With the hands cleared, HandAim falls back to the skeleton bones.
            hR = hL = null;
        }

        // A finger bone the game bent past its limit is brought back to the limit along the same turn.
        void FingerLimit()
        {
            foreach (var f in flim)
            {
                if (f.b == null) continue;
                float a = Quaternion.Angle(f.rest, f.b.localRotation);
                // Example: a bone bent 100° with a limit of 75° keeps 75/100 of its turn, along
                // the same axis.
                if (a > f.max) f.b.localRotation = f.rest * Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(f.rest) * f.b.localRotation, f.max / a);
            }
        }

        Quaternion WristFix(HandRig h)
        {
            Quaternion hr = h.hand.rotation;
            // The calibration turns the hand in its own frame.
            Quaternion w = hr * Quaternion.Euler(h.calib) * Quaternion.Inverse(hr);
            float relax = 0f;
            // Holding an object, or any failure reading the rig, turns the relaxation off.
            try { relax = Mathf.Clamp01(pWrist.Value); if ((h.left ? rm.physicsRig.leftHand : rm.physicsRig.rightHand).HasAttachedObject()) relax = 0f; } catch { relax = 0f; }
            Vector3 fa = h.hand.position - h.fore.position, cur = w * (hr * h.fingerLocal);
            // Degenerate directions give the calibration alone.
            if (relax <= 0f || fa.sqrMagnitude < 1e-8f || cur.sqrMagnitude < 1e-8f) return w;
            // An empty hand relaxes toward the line of the forearm.
            return Quaternion.Slerp(w, Quaternion.FromToRotation(cur.normalized, fa.normalized) * w, relax);
        }

        Vector3 HandAim(bool left)
        {
            var h = left ? hL : hR;
            try
            {
                if (h != null && h.hand != null)
                {
                    Vector3 d = h.hand.TransformPoint(h.fingerLocal) - h.hand.position;
                    if (d.sqrMagnitude > 1e-8f) return d.normalized;
                }
                string s = left ? "Left" : "Right";
                Transform hb = Bn(s + "Hand"), fb = Bn(s + "LowerArm");
                if (hb != null && fb != null && (hb.position - fb.position).sqrMagnitude > 1e-8f) return (hb.position - fb.position).normalized;
            }
            catch { }
            return PlayerFwd();
        }

        // ---------- debug ----------
        void DebugUpdate()
        {
            string av = pDbgAvatar != null ? pDbgAvatar.Value.Trim() : "";
            // dbgSwapped is never cleared here, so the avatar is equipped once.
            if (!dbgSwapped && av.Length > 0 && rm != null)
            {
                dbgSwapped = true; dbgSwapAt = now;
                LoggerInstance.Msg("[Debug] auto-equipping avatar " + av);
                rm.SwapAvatarCrate(new Barcode(av), true);
            }
            if (pDbgTest != null && pDbgTest.Value) SelfTest();
            if (pDbgHands != null && pDbgHands.Value && worn && now >= handLogT)
            {
                // Hand angles are logged at most once a second.
                handLogT = now + 1f;
                foreach (var h in new[] { hL, hR })
                {
                    if (h == null || !h.ok) continue;
                    // A straight arm reads 180°.
                    float elbow = Vector3.Angle(h.upper.position - h.fore.position, h.hand.position - h.fore.position);
                    float wrist = Vector3.Angle(h.hand.position - h.fore.position, HandAim(h.left));
                    LoggerInstance.Msg("[Hands] " + (h.left ? "L" : "R") + " elbow=" + elbow.ToString("F0") + " wrist=" + wrist.ToString("F0")
                        + " curl=" + h.curl[0].ToString("F2") + "," + h.curl[1].ToString("F2") + "," + h.curl[2].ToString("F2") + "," + h.curl[3].ToString("F2"));
                }
            }
        }

        void Dbg(string line, int kind)
        {
            // A line equal to the previous one is neither logged nor counted.
            if (line == dbgLast) return;
            dbgLast = line;
            if (kind == 1) dbgOk++; else if (kind == 2) dbgFail++; else if (kind == 3) dbgSkip++;
            LoggerInstance.Msg("[SelfTest] " + line);
        }
        void Check(string step, bool ok, string seen, int next)
        {
            Dbg(step + (ok ? ": ok" : ": FAIL (" + seen + ")"), ok ? 1 : 2);
            // A negative dbgT0 makes the next step see its first frame.
            dbgStep = next; dbgT0 = -1f;
        }
        void Skip(string step, int next) { Dbg(step + ": skipped", 3); dbgStep = next; dbgT0 = -1f; }
        Rigidbody TestBody(PrimitiveType type, string name, float dist, float size)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            // The bottom of the body sits 2 cm above the root: half its size plus 0.02 m.
            go.transform.position = root.position + PlayerFwd() * dist + Vector3.up * (size * 0.5f + 0.02f);
            go.transform.localScale = Vector3.one * size;
            spawned.Add(go);
            return go.AddComponent<Rigidbody>();
        }

        void KillTestBodies()
        {
            foreach (var rb in new[] { dbgCube, dbgBall }) { var g = rb != null ? rb.gameObject : null; KillGO(ref g); }
            dbgCube = dbgBall = null;
        }

        // The ability self test: one step a frame or more, each timed from dbgT0, once per wear.
        void SelfTest()
        {
            if (!worn)
            {
                // Taking the avatar off drops the test bodies and restarts the test on the next
                // wear.
                if (dbgStep != 0) KillTestBodies();
                dbgStep = 0;
                return;
            }
            // dbgT0 < 0 marks a step's first frame
            bool first = dbgT0 < 0f;
            if (first) dbgT0 = now;
            float t = now - dbgT0;
            switch (dbgStep)
            {
            case 0:
                if (now - recWornT < 3f) return;
                // dbgLast is cleared so that "start" is logged even when it matches the last line
                // of the previous run.
                dbgOk = dbgFail = dbgSkip = 0; dbgLast = "";
                dbgCube = TestBody(PrimitiveType.Cube, "SelfTestCube", 1.5f, 0.35f);
                dbgBall = TestBody(PrimitiveType.Sphere, "SelfTestBall", 3f, 0.3f);
                Dbg("start", 0);
                dbgStep = 1; dbgT0 = -1f;
                break;
            case 1:
                // Each Skip sets the next step, so the chain ends at step 5.
                if (!hasTendrils) { Skip("tendril grab", 3); Skip("tendril throw", 4); Skip("fan", 5); break; }
                if (tm == TendrilMode.Idle) ToggleTendrilReady();
                BeginGrab(dbgCube, dbgCube.worldCenterOfMass);
                Check("tendril grab", tm == TendrilMode.Grab && gJoint != null, "tm=" + tm, 2);
                break;
            case 2:
                if (t < 0.5f) return;
                EndGrab(true);
                Check("tendril throw", tm == TendrilMode.Ready, "tm=" + tm, 3);
                break;
            case 3:
                // The toggle happens on the first frame only, so later frames don't switch the fan
                // back off.
                if (first && tm != TendrilMode.Fan) ToggleFan();
                if (t < 0.5f) return;
                Check("fan on", shieldGO != null && shieldGO.activeSelf, "shield=" + (shieldGO != null), 4);
                break;
            case 4:
                if (tm == TendrilMode.Fan) ToggleFan();
                if (tm != TendrilMode.Idle) ToggleTendrilReady();
                Check("fan off", shieldGO == null || !shieldGO.activeSelf, "shield shown", 5);
                break;
            case 5:
                if (first && !amCharging && !amCharged) ToggleAntimatter();
                // The step waits until fully charged or 1 s has passed, whichever comes first.
                if (!amCharged && t < 1f) return;
                Check("antimatter charge", amCharged, "charge=" + amCharge.ToString("F2"), 6);
                break;
            case 6:
                // The blast goes off 0.3 m behind the ball along the facing direction, so it
                // pushes the ball away.
                if (first) { Vector3 d = PlayerFwd(); Detonate(dbgBall.worldCenterOfMass - d * 0.3f, d); }
                if (t < 0.2f) return;
                // The ball starts 3 m out, so a distance over 4 m means it was moved.
                Check("antimatter detonation", dbgBall.velocity.magnitude > 0.5f || (dbgBall.position - root.position).magnitude > 4f, "ball speed=" + dbgBall.velocity.magnitude.ToString("F2"), 7);
                break;
            case 7:
                SpawnSoul(root.position + PlayerFwd() * 2f + Vector3.up, false);
                Check("soul", souls.Count > 0, "no soul", 8);
                break;
            case 8:
                if (!hasReem || rbn == null) { Skip("companion fetch", 9); break; }
                if (first)
                {
                    ForgetTarget();
                    rTgt = dbgBall; rBrainT = null; rNpc = false; rStart = rPos; reemReady = false;
                    Enter(ReemState.Swoop);
                }
                // The companion gets up to 12 s to come back.
                if (rs != ReemState.Present && t < 12f) return;
                Check("companion fetch", rs == ReemState.Present, "state=" + rs, 9);
                break;
            case 9:
                KillTestBodies();
                Dbg("done: " + dbgOk + " ok, " + dbgFail + " failed, " + dbgSkip + " skipped", 0);
                // No case handles step 10, so the test stays finished until the avatar is taken
                // off.
                dbgStep = 10;
                break;
            }
        }
    }
}
