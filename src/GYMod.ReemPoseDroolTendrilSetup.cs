using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GraveyardMod
{
    public partial class GYMod : MelonMod
    {
        void StartBarrel() { rBarrelT = 0; }

        // Piecewise-linear phase warp on [0,1]: the first half of the stroke takes 42% of the cycle,
        // the second half the rest, so the strokes read as organic rather than metronomic.
        static float Warp(float p)
        {
            // Wrap to [0,1) first so callers can pass any phase, including the negative wPh - 0.1
            // used for the lagging joints. For example, Warp(0.21) = 0.25 and Warp(0.71) = 0.5 +
            // 0.5·0.29/0.58 = 0.75.
            p -= Mathf.Floor(p);
            float up = 0.42f;                              // fraction of the cycle spent on the first half
            return p < up ? 0.5f * p / up                               // first half, quick
                          : 0.5f + 0.5f * (p - up) / (1f - up);        // second half, slow
        }

        // apply a rotation given in pivot space to a bone — stays correct as the skeleton turns
        void RRot(int i, Quaternion dp)
        {
            Transform b = rbn[i]; if (b == null) return;
            Quaternion pr = rPivot.rotation;
            // The pivot-space rotation is turned into world space by conjugating with the pivot
            // rotation, then applied on the left of the bone's world rotation. Swapping the
            // factors would turn the bone about its own local axes instead of the pivot's.
            b.rotation = pr * dp * Quaternion.Inverse(pr) * b.rotation;
        }

        void AnimateReem(float dt, Vector3 playerHead)
        {
            // ---- time-varying targets ----
            float stiff = rSnap ? 24f : 13f;               // snappier blending when the state asks for a snap
            float sd    = rSnap ? 0.42f : 0.62f;
            // Exponential smoothing that does not depend on frame rate. At dt = 1/60 and rate 6,
            // about 1 − e^−0.1 ≈ 9.5% of the gap is closed each frame.
            float mrate = 1f - Mathf.Exp(-(rSnap ? 18f : 6f) * dt);
            float frate = 1f - Mathf.Exp(-(rSnap ? 22f : 10f) * dt);
            cStomp = Mathf.Lerp(cStomp, tStomp, 1f - Mathf.Exp(-14 * dt));
            cMid   = Mathf.Lerp(cMid,   tMid,   mrate);
            cAmp   = Mathf.Lerp(cAmp,   tAmp,   mrate);
            cFreq  = Mathf.Lerp(cFreq,  tFreq,  mrate);
            cSweep = Mathf.Lerp(cSweep, tSweep, mrate);
            cFold  = Mathf.Lerp(cFold,  tFold,  mrate);
            cWrap  = Mathf.Lerp(cWrap,  tWrap,  frate);   // faster toward fully-raised for clap impact
            Spr(ref cArmFwd,   ref vArmFwd,   tArmFwd,   stiff, sd, dt);
            Spr(ref cArmRaise, ref vArmRaise, tArmRaise, stiff, sd, dt);
            Spr(ref cElbow,    ref vElbow,    tElbow,    stiff, sd, dt);
            Spr(ref cBody,     ref vBody,     tBody,     stiff, sd, dt);
            Spr(ref cTilt,     ref vTilt,     tTilt,     stiff * 0.8f, 0.6f, dt);
            Spr(ref cHeadDown, ref vHeadDown, tHeadDown, stiff, 0.7f, dt);
            Spr(ref cLegTrail, ref vTrail,    tLegTrail, stiff * 0.85f, sd, dt);
            Spr(ref cLegTuck,  ref vTuck,     tLegTuck,  stiff, 0.7f, dt);
            Spr(ref cSplit,    ref vSplit,    tSplit,    9f, 0.8f, dt);
            Spr(ref cCrouch,   ref vCrouch,   tCrouch,   20f, 0.6f, dt);
            // The crouch spring is clamped after integrating, so its velocity keeps running while
            // the position is held.
            cCrouch = Mathf.Clamp(cCrouch, -0.1f, 1.2f);   // small overshoot tolerated, hard clamp otherwise
            cKick  = Mathf.Lerp(cKick,  tKick,  mrate);
            cPump  = Mathf.Lerp(cPump,  tPump,  frate);
            cRock  = Mathf.Lerp(cRock,  tRock,  frate);
            // safety clamps.  Limits below are generous but bounded — keeps the worst possible
            // pose (e.g. arm-only wave + clap + flap all in phase) well inside anatomical range.
            cArmFwd   = Mathf.Clamp(cArmFwd,   -60f, 120f);
            cArmRaise = Mathf.Clamp(cArmRaise, -95f, 150f);
            cBody     = Mathf.Clamp(cBody,     -60f,  70f);

            // flap rhythm + stomp pattern
            if (rFlapSfx && Mathf.Floor(wPh + dt * cFreq) != Mathf.Floor(wPh))
                Sfx("r_flap", rPos, 0.22f, UnityEngine.Random.Range(0.9f, 1.15f));
            // Advance the phase only after the flap check above. That check fires when the integer
            // part of the phase changes, so there is one flap sound per stroke cycle.
            wPh += dt * cFreq;
            // A sign change of sin(stompPh) marks a zero crossing. At 5 Hz that gives 10 taps per
            // second while cStomp > 0.5, and sNow also drives which leg stamps.
            float sPrev = Mathf.Sin(stompPh);
            stompPh += dt * 2 * Mathf.PI * 5f;
            cWave = Mathf.Lerp(cWave, tWave, 1f - Mathf.Exp(-9 * dt));
            float sNow = Mathf.Sin(stompPh);
            // The negative kick on vSq feeds the squash that cSq later applies to the halo.
            if (cStomp > 0.5f && (sPrev < 0) != (sNow < 0)) { Sfx("r_tap", rPos + Vector3.down * rHip, 0.7f, UnityEngine.Random.Range(0.9f, 1.2f)); vSq -= 1.6f; }

            // ---- wing strokes: rotate the wing bones about the pivot's own axes ----
            // Warp() puts the slow part of the stroke in its second half.
            float stroke = Warp(wPh), strokeLag = Warp(wPh - 0.1f);
            float mid   = cMid + cAmp * Mathf.Cos(2 * Mathf.PI * stroke);
            float sweep = cSweep + 0.25f * cAmp * Mathf.Sin(2 * Mathf.PI * stroke);
            float wristMid  = -0.45f * cAmp * Mathf.Cos(2 * Mathf.PI * strokeLag) - 10 * cFold;
            float wristSweep = -35f * cFold + 6 * Mathf.Sin(2 * Mathf.PI * strokeLag);
            // clap: lock the whole stroke at the peak, hands pulled down to the chest → 'GO!'
            sweep = Mathf.Lerp(sweep, -60f, cWrap);
            mid   = Mathf.Lerp(mid,    -5f, cWrap);
            wristSweep  = Mathf.Lerp(wristSweep,  -55f, cWrap);
            wristMid   = Mathf.Lerp(wristMid,    5f, cWrap);

            // diagnostic: report once whether something else moved the wing bone between frames
            if (rDiagN < 3 && rDiagHas && rbn[R_WRA] != null)
            {
                // rDiagSet is stored at the end of the previous frame. This check must run before
                // the rest-pose reset below, or it would only ever compare the reset against
                // itself.
                float drift = Quaternion.Angle(rbn[R_WRA].localRotation, rDiagSet);
                if (drift > 1f) { LoggerInstance.Msg("[Reem] wing pose was changed by something else between frames: " + drift.ToString("F1") + " deg"); rDiagN++; }
                else if (rDiagN == 0) { LoggerInstance.Msg("[Reem] pose holds between frames (late phase)"); rDiagN = 3; }
            }
            // every frame starts from the rest pose so the rotations below never accumulate
            for (int i = 0; i < rbn.Length; i++) if (rbn[i] != null) rbn[i].localRotation = rbRest[i];
            // Restore the rest local position before the bob offset is added further down. Without
            // this, the += on position would pile up frame after frame.
            if (rbn[R_HALO] != null) rbn[R_HALO].localPosition = rHaloLP;

            Vector3 pUp = Vector3.up, fwd = Vector3.forward, side = Vector3.right;
            float bob = Mathf.Sin(now * 2.1f);
            RRot(R_BODY, Quaternion.AngleAxis(cBody + 2f*bob + 12f*Mathf.Clamp01(cCrouch), side) * Quaternion.AngleAxis(3f * Mathf.Sin(now * 1.1f) + cRock * sNow, fwd));

            // ---- head / neck: aimed so he watches what he's doing ----
            // Generic Look (rLookSet) wins, then lookAtPlayer keeps his eyes on you, then the
            // reticle point while following, otherwise his current target.
            Vector3 lookAt = rLookSet ? rLookAt : lookAtPlayer ? playerHead : (rs == ReemState.Follow ? aimPointR : TargetPos());
            if (rbn[R_HEAD] != null)
            {
                // The look direction is expressed in pivot space, so yaw and pitch are measured
                // relative to the body, not the world.
                Vector3 wd = Quaternion.Inverse(rPivot.rotation) * (lookAt - rbn[R_HEAD].position);
                float yaw = Mathf.Clamp(Mathf.Atan2(wd.x, wd.z) * Mathf.Rad2Deg, -70f, 70f);       // turn
                float pitch = Mathf.Clamp(-Mathf.Atan2(wd.y, new Vector2(wd.x, wd.z).magnitude) * Mathf.Rad2Deg, -50f, 40f); // pitch
                if (cWrap > 0.5f) { yaw = 0f; pitch = 20f; }     // clap: eyes down on his own chest
                // Yaw uses LerpAngle so it blends the short way across ±180°. Pitch is clamped to
                // a narrow range, so a plain Lerp is enough.
                rLookYaw = Mathf.LerpAngle(rLookYaw, yaw, 1f - Mathf.Exp(-7f * dt));
                rLookPit = Mathf.Lerp(rLookPit, pitch, 1f - Mathf.Exp(-7f * dt));
            }
            float pit = rLookPit + cHeadDown + 5f * cStomp * Mathf.Abs(sNow);
            // The neck takes 35% of the look and the head takes 65%, so together they
            // turn by the full yaw and pitch.
            RRot(R_NECK, Quaternion.AngleAxis(rLookYaw * 0.35f, pUp) * Quaternion.AngleAxis(pit * 0.35f, side));
            RRot(R_HEAD, Quaternion.AngleAxis(rLookYaw*0.65f, pUp) * Quaternion.AngleAxis(pit*0.65f + 2*bob, side) * Quaternion.AngleAxis(cTilt + 3f * Mathf.Sin(now * 0.7f), fwd));

            RRot(R_WRA, Quaternion.AngleAxis(sweep, pUp) * Quaternion.AngleAxis(mid, fwd));          // shoulder
            RRot(R_WWA, Quaternion.AngleAxis(wristSweep, pUp) * Quaternion.AngleAxis(wristMid, fwd));

            // mirrored wing
            RRot(R_WRB, Quaternion.AngleAxis(-sweep, pUp) * Quaternion.AngleAxis(-mid, fwd));
            RRot(R_WWB, Quaternion.AngleAxis(-wristSweep, pUp) * Quaternion.AngleAxis(-wristMid, fwd));

            // arms: idle sway plus the pump beat; cWave blends the right arm into a wave
            float sway = 4f * Mathf.Sin(now * 1.3f) - legSwing * 0.3f + 3f * (cAmp / 30f) * Mathf.Sin(2 * Mathf.PI * stroke - 1.2f);
            float pump = cPump * sNow;
            RRot(R_UAR, Quaternion.AngleAxis(Mathf.Lerp(cArmFwd, 22f, cWave), pUp) * Quaternion.AngleAxis(-(Mathf.Lerp(cArmRaise + pump, 58f, cWave) + sway), fwd));
            RRot(R_FAR, Quaternion.AngleAxis(Mathf.Lerp(cElbow + Mathf.Max(0, pump), 55f + 32f * Mathf.Sin(now * 13f), cWave), pUp));
            RRot(R_UAL, Quaternion.AngleAxis(-cArmFwd, pUp) * Quaternion.AngleAxis(cArmRaise - pump + sway, fwd));
            RRot(R_FAL, Quaternion.AngleAxis(-(cElbow + Mathf.Max(0, -pump)), pUp));

            // leg salute + standing-kick wind-up (cKick 0→1 swings each leg by up to ±8°)
            float kickA = cKick * 8f;
            // Each leg's stomp term uses one sign of sNow (this one positive, the other leg
            // negative), so the legs stamp on alternate half-cycles.
            float trail = cLegTrail + legSwing + kickA * Mathf.Sin(now * 2.6f) - 50f*Mathf.Max(0, cLegTuck + cSplit) - 30f * Mathf.Clamp01(cCrouch) - 62f*Mathf.Max(0, cStomp * Mathf.Max(0, sNow));
            RRot(R_THR, Quaternion.AngleAxis(trail, side) * Quaternion.AngleAxis(4f * Mathf.Max(0, cLegTuck + cSplit), fwd));
            RRot(R_SHR, Quaternion.AngleAxis(10f*(1f - Mathf.Clamp01(cCrouch)) + 6f*kickA*0.1f*Mathf.Sin(now*2.6f+0.8f) + 80f * Mathf.Max(0, cLegTuck + cSplit) + 60f * Mathf.Clamp01(cCrouch) + 85f * Mathf.Max(0, cStomp * Mathf.Max(0, sNow)), side));
            float trail2 = cLegTrail + legSwing + kickA * Mathf.Sin(now * 2.6f + 2.2f) - 50f*Mathf.Max(0, cLegTuck - cSplit) - 30f * Mathf.Clamp01(cCrouch) - 62f*Mathf.Max(0, cStomp * Mathf.Max(0, -sNow));
            RRot(R_THL, Quaternion.AngleAxis(trail2, side) * Quaternion.AngleAxis(-4f * Mathf.Max(0, cLegTuck - cSplit), fwd));
            RRot(R_SHL, Quaternion.AngleAxis(10f*(1f - Mathf.Clamp01(cCrouch)) + 6f*kickA*0.1f*Mathf.Sin(now*2.6f+3f) + 80f * Mathf.Max(0, cLegTuck - cSplit) + 60f * Mathf.Clamp01(cCrouch) + 85f * Mathf.Max(0, cStomp * Mathf.Max(0, -sNow)), side));

            // ---- halo: a small bob plus squash ----
            if (rbn[R_HALO] != null) rbn[R_HALO].position += rPivot.up * (0.03f * Mathf.Sin(now * 2.2f) + 0.05f * (cSq - 1f));

            // Store the pose only after every rotation for the frame has been applied, so the next
            // frame's check sees the final value.
            if (rbn[R_WRA] != null) { rDiagSet = rbn[R_WRA].localRotation; rDiagHas = true; }   // checked against next frame
            TailSim(dt);
        }

        void TailSim(float dt)   // each segment swings with a phase lag behind the one in front
        {
            if (!tailOK) return;
            float k = 1f - Mathf.Exp(-6f*dt);
            cTailA = Mathf.Lerp(cTailA, tTailA, k); cTailF = Mathf.Lerp(cTailF, tTailF, k); cTailP = Mathf.Lerp(cTailP, tTailP, k);
            tailPh += dt*2*Mathf.PI*cTailF;
            // pull-behind: offset the swing against lateral motion and turning, and against climbing
            // or diving, so the tail settles behind the motion.
            float tgtX = Mathf.Clamp(rLv.x*5f - rYawVel*0.12f, -40f, 40f);                 // lateral: straight-line pull, minus turning lead
            float tgtY = Mathf.Clamp(-rLv.y*4f + Mathf.Clamp(rLv.z, 0f, 14f)*1.3f, -35f, 35f);   // lift: counter-rise when climbing, counter-sink when diving
            // spring-integrated toward the targets so direction changes ramp in rather than snap
            tlXV += ((tgtX - tlX) * 60f - tlXV * 7f) * dt;  tlX += tlXV * dt;
            tlYV += ((tgtY - tlY) * 60f - tlYV * 7f) * dt;  tlY += tlYV * dt;
            // Hard limits keep a sudden turn or a spring overshoot from folding the tail through
            // itself.
            tlX = Mathf.Clamp(tlX, -55f, 55f); tlY = Mathf.Clamp(tlY, -45f, 45f);
            Vector3 pUp = Vector3.up, side = Vector3.right;
            for (int i = 0; i < 4; i++)
            {
                // Each segment lags the previous one by 0.8 rad of phase.
                float ph = tailPh - i*0.8f;   // slow phase offset → S-wave that meanders, doesn't stab
                // The swing grows toward the tip: the factor is 0.45, 0.75, 1.05 and 1.35 for
                // segments 0 to 3.
                float a = cTailA*(0.45f + 0.3f*i)*Mathf.Sin(ph) + tlX*(0.2f+0.12f*i);
                // Only the root segment carries the full pitch offset cTailP; the later segments
                // carry 35% of it.
                float b = cTailP*(i==0?1f:0.35f) + 0.3f*cTailA*(0.3f + 0.2f*i)*Mathf.Sin(ph*2f + 1f) + tlY*(0.2f+0.12f*i);
                RRot(R_T1 + i, Quaternion.AngleAxis(a, pUp) * Quaternion.AngleAxis(b, side));
            }
        }

        void ReemFX(float dt, Vector3 aim)
        {
            // halo: bright when ready, breathing slowly otherwise, spiking on go.
            // Re-applied every frame.
            readyGlow  = Ease(readyGlow, reemReady ? 1f : 0f, 5f, dt);
            readyFlash = Mathf.MoveTowards(readyFlash, 0f, dt * 2f);
            if (rHaloMat != null) rHaloMat.SetColor("_EmissionColor",
                rHaloEm * (1f + 1.8f*readyGlow + 3f*readyFlash + 0.2f*Mathf.Sin(now*3f)));

            // soul aura: full-body — only while actually doing something
            bool active = reemReady || rs == ReemState.Swoop || rs == ReemState.Climb || rs == ReemState.Throw;
            // worldPositionStays = true keeps the aura where it was spawned while it follows the
            // pivot from then on.
            if (active && rAura == null) { rAura = SpawnFX("FX_ReemAura", rPos, Quaternion.identity, 0); if (rAura != null) rAura.transform.SetParent(rPivot, true); }
            if (!active && rAura != null) KillGO(ref rAura);

            // trail: attached to the pivot only while moving, left to fade out when he stops
            bool flying = rs == ReemState.Swoop || rs == ReemState.Dive || rs == ReemState.Glide || rs == ReemState.Arc || (rs == ReemState.Return && rVel.magnitude > 6);
            if (flying && rTrail == null) { rTrail = SpawnFX("FX_ReemTrail", rPos, Quaternion.identity, 0); if (rTrail != null) rTrail.transform.SetParent(rPivot, true); }
            // Unparent with the world position kept, so the trail stays where he stopped and is
            // destroyed after 0.6 s. Any exception during this is swallowed.
            if (!flying && rTrail != null) { GameObject tr = rTrail; rTrail = null; try { tr.transform.SetParent(null, true); Object.Destroy(tr, 0.6f); } catch { } }

            // aim reticle: only in 'follow' mode while ready
            bool held = reemReady && rs == ReemState.Follow;
            // When not held, the method returns here, so aimPointR keeps its last value.
            if (!held) { SetActive(rReticle, false); return; }
            if (rReticle == null) rReticle = SpawnFX("FX_Reticle", Vector3.zero, Quaternion.identity, 0);
            if (rReticle == null) return;
            Transform hand = Bn("RightHand");
            Vector3 from = hand != null ? hand.position : rPos;
            Rigidbody lockRb; AIBrain lockBrain;
            bool locked = PickReemTarget(out lockRb, out lockBrain);   // crosshair sits on the target he's favouring
            Vector3 p; Vector3 n;
            if (locked)                                      // lock wins over the aim ray
            {
                // The normal points from the target back toward the hand, so the reticle faces the
                // thrower.
                p = lockBrain != null ? NpcPos(lockBrain) + Vector3.up*0.2f : lockRb.worldCenterOfMass; n = (from - p).normalized;
            }
            else if (AimCast(from, aim, 45f, 0.1f, out RaycastHit hit))
            { p = hit.point; n = hit.normal; }
            else { p = from + aim*45f; n = -aim; }
            aimPointR = p;                                  // ← where the head watches
            SetActive(rReticle, true);
            // Lift the reticle 3 cm off the hit surface along the normal.
            rReticle.transform.position = p + n*0.03f;
            rReticle.transform.rotation = Quaternion.LookRotation(n) * Quaternion.Euler(0, 0, -now*120f);
            // Size grows with distance only past 20 m. At 40 m the factor is 2.
            float sz = (locked?0.8f:0.45f) * (1f + 0.1f*Mathf.Sin(now*10f)) * Mathf.Max(1f, Vector3.Distance(from, p) * 0.05f);
            rReticle.transform.localScale = Vector3.one * sz;
            // pink on a locked creature, green on a locked prop, amber when it's just air and range
            SetMatColor(rReticle, locked ? (lockBrain != null ? new Color(1f,0.45f,0.65f,1f) : new Color(0.55f,1f,0.6f,1f)) : new Color(1f,0.8f,0.35f,0.6f));
        }

        // ---------------------------------------------------------------- drool strands ----------------------------------------------------------------
        // Each strand is a 4-point Verlet rope pinned at its root bone.
        // Driven after the skeleton's pose so the attach bone is already correct each frame.
        void SetupDrool()
        {
            string[] prefix = { "A", "B" };
            for (int r = 0; r < 2; r++)
            {
                dOK[r] = false;
                bool ok = true;
                // A strand is simulated only if all four of its bones are found.
                for (int i = 0; i < 4; i++) { db[r, i] = Bn("GY_Drool_" + prefix[r] + (i + 1)); if (db[r, i] == null) ok = false; }
                if (!ok) continue;
                for (int i = 0; i < 4; i++) { dRest[r, i] = db[r, i].localRotation; dp[r, i] = dpp[r, i] = db[r, i].position; }
                for (int i = 0; i < 3; i++)
                {
                    Vector3 d = db[r, i + 1].position - db[r, i].position;
                    dLen[r, i] = d.magnitude; dDir[r, i] = db[r, i].InverseTransformDirection(d.normalized);
                }
                dOK[r] = true;
            }
        }

        void DroolSim(float dt)
        {
            // Clamp dt to between 1 ms and 33 ms, so a hitch cannot give the Verlet step a huge
            // dt² gravity jump.
            dt = Mathf.Clamp(dt, 0.001f, 0.033f);
            for (int r = 0; r < 2; r++)
            {
                if (!dOK[r] || db[r, 0] == null) continue;
                // Restore rest-local rotation on the 3 driven bones before reading positions.
                for (int i = 0; i < 3; i++) db[r, i].localRotation = dRest[r, i];
                dp[r, 0] = db[r, 0].position; dpp[r, 0] = dp[r, 0];   // root pinned
                // Teleport gate: if the root jumped more than 2 m from the first point,
                // snap every non-root point to its bone's position with zero velocity.
                Vector3 tDiff = dp[r, 1] - dp[r, 0];
                // A squared distance above 4 means a gap of more than 2 m.
                if (tDiff.sqrMagnitude > 4f)
                {
                    for (int i = 1; i < 4; i++) { dpp[r, i] = dp[r, i] = db[r, i].position; }
                }
                for (int i = 1; i < 4; i++)                           // verlet integrate with gravity
                {
                    // This drag factor is applied once per frame, so the damping depends on frame
                    // rate.
                    Vector3 v = (dp[r, i] - dpp[r, i]) * 0.965f;      // slight drag
                    dpp[r, i] = dp[r, i];
                    // Gravity is scaled by 1.6.
                    dp[r, i] += v + Physics.gravity * (1.6f * dt * dt);
                }
                for (int it = 0; it < 3; it++)                        // hard distance constraints
                    for (int i = 1; i < 4; i++)
                    {
                        Vector3 dlt = dp[r, i] - dp[r, i - 1]; float d = dlt.magnitude; if (d < 1e-5f) continue;
                        // Only the child point moves, so the root stays pinned. Three passes let a
                        // correction travel down the whole rope.
                        dp[r, i] = dp[r, i - 1] + dlt * (dLen[r, i - 1] / d);
                    }
                for (int i = 0; i < 3; i++)                           // drive bones: aim current dir at target dir
                {
                    Transform t = db[r, i];
                    t.localRotation = dRest[r, i];                   // reset so the current direction reads the rest pose, not the last frame's aim
                    Vector3 cur = t.TransformDirection(dDir[r, i]);
                    Vector3 want = dp[r, i + 1] - t.position;
                    // A zero-length target direction would give FromToRotation an undefined axis,
                    // so it is skipped.
                    if (want.sqrMagnitude > 1e-8f) t.rotation = Quaternion.FromToRotation(cur, want.normalized) * t.rotation;
                }
            }
        }

        // ---------------------------------------------------------------- tendrils ----------------------------------------------------------------
        bool LeftBusy()
        {
            // An exception from the rig counts as the hand not being busy.
            try { return rm.physicsRig.leftHand.HasAttachedObject(); }
            catch { return false; }
        }

        // nearest loose rigidbody within reach of the tendril tip
        void HandScan()
        {
            hCand = null;
            if (liveK > 0.5f)
            {
                // The best distance starts at the sphere radius, so only contacts closer than 0.5
                // m can be picked.
                Vector3 tip = tp[N - 1]; float best = 0.5f;
                Il2CppArrayBase<Collider> cols = Physics.OverlapSphere(tip, 0.5f, -1,
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < cols.Length; i++)
                {
                    Collider c = cols[i]; if (c == null) continue;
                    Rigidbody rb = c.attachedRigidbody;
                    if (rb == null || rb.isKinematic || IsSelf(rb) || rb.gameObject.name.StartsWith("GY_")) continue;
                    // never pick his own shield
                    if (shieldGO != null && c.gameObject == shieldGO) continue;
                    // If reading the bounds throws, the centre of mass is used instead.
                    Vector3 cClosest = rb.worldCenterOfMass; try { cClosest = c.bounds.ClosestPoint(tip); } catch { }
                    float   d = Vector3.Distance(cClosest, tip);
                    if (d < best) { best = d; hCand = rb; hCandPoint = cClosest; }
                }
            }
            // short buzz when something first comes into reach
            if (hCand != null && !hadCand) Buzz(LC, 0.03f, 0.3f);
            // Remember whether there was a candidate, so the buzz above fires only on the frame a
            // candidate first appears.
            hadCand = hCand != null;
        }

        void SetupTendrils()
        {
            foreL = Bn("LeftLowerArm"); handL = Bn("LeftHand");
            if (foreL == null || handL == null) { hasTendrils = false; return; }
            // If any one of the six bones is missing, tendrils are disabled entirely.
            for (int i = 0; i < 6; i++)
            { tb[i] = Bn("GY_Tendril_" + (i + 1)); if (tb[i] == null) { hasTendrils = false; return; } tRest[i] = tb[i].localRotation; tRestLP[i] = tb[i].localPosition; }
            tCum[0] = 0;
            for (int i = 0; i < 6; i++)
            {
                // The last joint has no child bone, so the tip is extrapolated 0.359 m beyond it
                // along the previous segment's direction.
                Vector3 a = tb[i].position, b = i < 5 ? tb[i + 1].position : tb[5].position + (tb[5].position - tb[4].position).normalized * 0.359f;
                tLen[i] = Vector3.Distance(a, b); tCur[i] = tLen[i]; tCum[i+1] = tCum[i] + tLen[i];
                tDir[i] = tb[i].InverseTransformDirection((b - a).normalized);
                tRestL[i] = foreL.InverseTransformPoint(a);
                if (i == 5) tRestL[6] = foreL.InverseTransformPoint(b);
            }
            // Setting the current and previous points equal starts every point with zero velocity.
            for (int i = 0; i < N; i++) tpp[i] = tp[i] = foreL.TransformPoint(tRestL[i]);   // joints 0‥5 + tip

            Vector3 ax = RestDirInBone("LeftArm_Tendrils", "GY_Tendril_6", Vector3.up),
                    hinge = Vector3.Cross(tDir[5], ax);
            for (int i = 0; i < 3; i++) claws[i] = null;
            if (Bn("GY_TendrilClaw_3") != null)                               // three claws: each hinges away from the tendril axis
            {
                Vector3 inA = tb[5].TransformDirection(tDir[5]);
                for (int i = 0; i < 3; i++)
                {
                    claws[i] = Bn("GY_TendrilClaw_" + (i + 1));
                    if (claws[i] == null) continue;
                    clawRest[i] = claws[i].localRotation;
                    Vector3 c = claws[i].position - tb[5].position;
                    Vector3 pl = c - inA * Vector3.Dot(c, inA);
                    // A claw lying on the tendril axis has no sideways direction to open along, so
                    // it is left undriven.
                    if (pl.sqrMagnitude < 1e-8f) { claws[i] = null; continue; }
                    pl.Normalize();
                    Vector3 b = Vector3.Cross(inA, pl); b = b.normalized;
                    // Flip the hinge axis if needed, so a positive rotation always opens the claw
                    // outward.
                    if (Vector3.Dot(Quaternion.AngleAxis(10f, b) * inA, pl) < 0f) b = -b;   // positive rotation opens the claw outward
                    // The axis is stored in the claw parent's space, so it stays valid as the arm
                    // moves.
                    clawAx[i] = claws[i].parent.InverseTransformDirection(b);
                }
            }
            else if (hinge.sqrMagnitude > 1e-6f)
            {
                hinge.Normalize();
                for (int i = 0; i < 2; i++)
                {
                    claws[i] = Bn("GY_TendrilClaw_" + (i + 1));
                    if (claws[i] == null) continue;
                    clawRest[i] = claws[i].localRotation;
                    // In the two-claw case the claws hinge in opposite directions about the same
                    // axis.
                    clawAx[i] = i == 0 ? hinge : -hinge;
                }
            }
            tm = TendrilMode.Idle; tGlowTarget = 0; clawOpen = 0; tStretch = 1; tStretchT = 1;
        }

        void TeardownTendrils()
        {
            // End the grab while tm still reads Grab, before the state is reset below.
            if (tm == TendrilMode.Grab) EndGrab(false);
            StopFan();
            if (shieldGO != null) { Object.Destroy(shieldGO); shieldGO = null; shieldRb = null; }
            KillGO(ref tReticle); KillGO(ref tAimLine); KillGO(ref tSmear); KillGO(ref tTrail);
            for (int i = 0; i < 6; i++) if (tb[i] != null) { tb[i].localRotation = tRest[i]; tb[i].localPosition = tRestLP[i]; }
            for (int i = 0; i < 3; i++) if (claws[i] != null) claws[i].localRotation = clawRest[i];
            tm = TendrilMode.Idle; tGlowTarget = 0;
        }

        void EnsureTendrilFX()
        {
            if (tAimLine == null) { tAimLine = SpawnFX("FX_Aim", Vector3.zero, Quaternion.identity, 0); SetActive(tAimLine, false); }
            if (tReticle == null) { tReticle = SpawnFX("FX_Reticle", Vector3.zero, Quaternion.identity, 0); SetActive(tReticle, false); }
            if (tSmear == null)   { tSmear   = SpawnFX("FX_Smear", Vector3.zero, Quaternion.identity, 0);   SetActive(tSmear, false); if (tSmear != null) SetMatColor(tSmear, new Color(0.6f, 0.3f, 1f, 0.7f)); }
        }

        Vector3 AimOriginL() { return handL.position; }

        Vector3 AimDirL() { return HandAim(true); }

        // ---------------------------------------------------------------- input ----------------------------------------------------------------
        void ToggleTendrilReady()
        {
            if (tm == TendrilMode.Idle)
            { tm = TendrilMode.Ready; Buzz(LC, 0.15f, 0.6f); Sfx("t_ready", tp[N - 1], 0.8f, 1f); SpawnFX("FX_SoulAbsorb", tp[N - 1], Quaternion.identity, 2); }
            else
            {
                if (tm == TendrilMode.Grab) EndGrab(false);
                if (tm == TendrilMode.Fan) StopFan();
                tm = TendrilMode.Idle; tStretchT = 1f; Buzz(LC, 0.08f, 0.3f);
                Sfx("t_release", tp[N - 1], 0.45f, 0.8f);
            }
        }

        void ToggleFan()
        {
            // Leaving fan returns to the mode saved when the fan started.
            if (tm == TendrilMode.Fan) { StopFan(); tm = tmBeforeFan; Buzz(LC, 0.10f, 0.4f); return; }
            if (tm == TendrilMode.Grab) EndGrab(false);
            // Entering fan from Ready or Grab comes back to Ready, and entering from Idle comes
            // back to Idle.
            tmBeforeFan = tm == TendrilMode.Idle ? TendrilMode.Idle : TendrilMode.Ready;   // fan over gripped returns to Ready, not Idle
            tm = TendrilMode.Fan; fanSpeed = 0f;
            StartFan();
            Buzz(LC, 0.25f, 0.9f); Sfx("t_ready", handL.position, 0.9f, 1.25f);
            SpawnFX("FX_SoulAbsorb", handL.position, Quaternion.identity, 2);
        }
    }
}
