/*
 * Drives a left-arm tendril through a mode state machine. Trigger presses move it from Ready into
 * Shoot, which lands as a Grab on a non-kinematic rigidbody or as a Grapple on a fixed point.
 * UpdateTendrils runs the per-mode logic (aiming, whipping, grab release, fan spin, idle grip
 * scanning) and eases the stretch factor tStretch. TendrilSim reads that factor, builds per-mode
 * target points, integrates the point chain tp/tpp, then orients the bones and hands off to
 * TendrilVisuals. Grabs join the held body to a kinematic anchor through a ConfigurableJoint, and
 * EndGrab destroys both and rescales the body's velocity.
 */
using UnityEngine;
using Il2CppSLZ.Marrow.AI;
using System;
using System.Collections.Generic;

namespace GraveyardMod;

public partial class GYMod : MelonLoader.MelonMod
{
    /// <summary>
    /// Acts only in Ready; an invalid aim just buzzes. A null aimRb (static surface, or a kinematic
    /// body that Ready filters out) makes the shot a grapple. Otherwise the hit point is stored in
    /// the body's local space, so the shot keeps following the body while the tendril flies.
    /// </summary>
    void LeftTriggerDown()
    {
        if (tm != TendrilMode.Ready) return;
        if (!aimValid) { Buzz(LC, 0.05f, 0.2f); return; }
        shootTarget = aimPoint;
        shootIsGrapple = aimRb == null;
        gShoot = 0f;
        if (!shootIsGrapple) { gRb = aimRb; gLocal = gRb.transform.InverseTransformPoint(aimPoint); }
        tm = TendrilMode.Shoot;
        Buzz(LC, 0.06f, 0.5f);
        Sfx("t_shoot", tp[N - 1], 0.9f, UnityEngine.Random.Range(0.94f, 1.08f));

    }
    /// <summary>
    /// Trigger-started grabs (gHand false) end with a throw on release; hand grabs ignore the
    /// trigger because grip release ends them. Releasing during Shoot or Grapple cancels back to
    /// Ready and drops gRb.
    /// </summary>
    void LeftTriggerUp()
    {
        if (tm == TendrilMode.Grab) { if (!gHand) EndGrab(true); }
        else if (tm == TendrilMode.Grapple || tm == TendrilMode.Shoot) { tm = TendrilMode.Ready; gRb = null; tStretchT = 1f; Buzz(LC, 0.05f, 0.3f); }
    }


    // ====================================================================
    // TENDRIL STATE MACHINE + SIMULATION
    // ====================================================================
    void UpdateTendrils(float dt)
    {
        if (foreL == null || handL == null) return;
        EnsureTendrilFX();

        switch (tm)
        {
            case TendrilMode.Ready:
                aimValid = AimCast(AimOriginL(), AimDirL(), TRANGE, 0.16f, out var ah);
                // Kinematic bodies count as static geometry, so shooting them grapples instead of
                // grabbing.
                if (aimValid) { aimPoint = ah.point; aimNormal = ah.normal; aimRb = ah.rigidbody != null && !ah.rigidbody.isKinematic ? ah.rigidbody : null; }
                else { aimPoint = AimOriginL() + AimDirL() * TRANGE; aimNormal = -AimDirL(); aimRb = null; }
                whipCd -= dt;
                Vector3 lv = HandVel(true);
                // A fast hand swing (over 6.5) with the trigger released whips. The swing is
                // rate-limited by whipCd, which Whip resets to 0.55 s.
                if (whipCd <= 0 && lv.magnitude > 6.5f && !lTrig) Whip(lv);
                tGlowTarget = 1f;
                tStretchT = 1f;
                break;
            case TendrilMode.Shoot:
                gShoot += dt;
                // For grab shots the target is recomputed from gLocal every frame, so a moving
                // body is tracked in flight.
                Vector3 sp = shootIsGrapple ? shootTarget : (gRb != null ? gRb.transform.TransformPoint(gLocal) : shootTarget);
                tStretchT = StretchFor(sp);
                // If the target body disappears mid-flight, the shot cancels to Ready.
                if (!shootIsGrapple && gRb == null) { tm = TendrilMode.Ready; break; }
                // The shot lands when the tip is within 0.35 of the target, or after 0.45 s
                // regardless, so it can never hang in flight.
                if (Vector3.Distance(tp[N - 1], sp) < 0.35f || gShoot > 0.45f) { if (shootIsGrapple) BeginGrapple(sp); else BeginGrab(gRb, sp); }
                tGlowTarget = 1.6f;
                break;
            case TendrilMode.Grab:
                gShoot += dt;
                // If the held body was destroyed, the grab ends without a throw.
                if (gRb == null) { EndGrab(false); break; }
                if (gHand)
                {
                    float g = 0f; try { g = LC.GetGripForce(); } catch { }
                    // A grip below 0.3 releases a hand grab, but only after 0.15 s on the timer
                    // BeginGrab resets. A failed grip read leaves g at 0, which also releases.
                    if (g < 0.3f && gShoot > 0.15f) { EndGrab(true); break; }
                }
                // A minimum of 0.35 lets the tendril shrink below its rest length when the held
                // point is close.
                tStretchT = StretchFor(gRb.transform.TransformPoint(gLocal), 0.35f) * 1.03f;
                tGlowTarget = 1.4f;
                break;
            case TendrilMode.Grapple:
                tStretchT = StretchFor(gpPoint) * 1.02f;
                tGlowTarget = 1.4f;
                break;
            case TendrilMode.Fan:
                // Spin speed ramps at 45 per second toward 26, reaching full in about 0.58 s from
                // rest.
                fanSpeed = Mathf.MoveTowards(fanSpeed, 26f, dt * 45f);
                float f0 = fanAng; fanAng += fanSpeed * dt;
                // Each crossing of a multiple of PI in fanAng fires one haptic tick and one
                // whoosh, so ticks come twice per turn and get denser as fanSpeed ramps toward
                // 26; volume and pitch scale with the same fraction.
                if (Mathf.Floor(f0 / Mathf.PI) != Mathf.Floor(fanAng / Mathf.PI)) { Buzz(LC, 0.02f, 0.12f); Sfx("t_fan", handL.position, 0.25f + 0.35f * (fanSpeed / 26f), 0.7f + 0.45f * (fanSpeed / 26f)); }

                tGlowTarget = 2.4f;
                tStretchT = 1.3f;
                break;
            default: // idle: scan for hand grips, pulse resting
                hScan -= dt;
                // HandScan is throttled to one call every 0.07 s.
                if (hScan <= 0) { hScan = 0.07f; HandScan(); }
                float grip = 0f; try { grip = LC.GetGripForce(); } catch { }
                bool gv = grip > 0.6f;
                // A grab starts only on the frame grip first crosses 0.6 (lGrip holds the previous
                // frame), and only with a candidate and a free left hand.
                if (gv && !lGrip && hCand != null && !LeftBusy())
                {
                    var rb = hCand; var pt = hCandPoint;
                    hCand = null;
                    BeginGrab(rb, pt);
                    // gHand must be set after BeginGrab, because BeginGrab resets it to false.
                    // gHold, just computed there as the hand-to-point distance, is clamped: 0.3
                    // gives 0.5, and 2.4 gives 1.9.
                    gHand = true; gHandHold = Mathf.Clamp(gHold, 0.5f, 1.9f);
                    gSpring = pt; gSpringV = Vector3.zero;
                }
                lGrip = gv;
                tGlowTarget = hCand != null ? 0.8f : 0.12f;

                tStretchT = 1f;
                break;
        }
        // The easing rate passed to Ease is 14 while shooting, 7 while shrinking and 10 while
        // growing.
        float gs = tm == TendrilMode.Shoot ? 14f : (tStretchT < tStretch ? 7f : 10f);
        tStretch = Ease(tStretch, tStretchT, gs, dt);
    }

    /// <summary>
    /// Subtracts the fixed last segment from the base-to-X distance and divides by tCum[N-2]
    /// (floored at 0.01), then clamps to min..22. Example: distance 3.1, tLen[N-2] 0.1, tCum[N-2]
    /// 1.5 gives 2. TendrilSim applies the factor to every segment except the last.
    /// </summary>
    float StretchFor(Vector3 X, float min = 1f)
    {
        float dist = Vector3.Distance(tb[0].position, X) - tLen[N - 2];
        float full = tCum[N - 2];
        return Mathf.Clamp(dist / Mathf.Max(full, 0.01f), min, 22f);
    }

    void TendrilSim(float dt)
    {
        if (foreL == null || handL == null) return;
        // Clamping dt to 0.001..0.033 keeps the Verlet step and the softness exponent bounded
        // after frame hitches.
        dt = Mathf.Clamp(dt, 0.001f, 0.033f);
        // Bones are reset to their rest pose first, so B below is read from an unrotated base each
        // frame.
        for (int i = 0; i < N - 1; i++) { tb[i].localRotation = tRest[i]; tb[i].localPosition = tRestLP[i]; }
        for (int i = 0; i < N - 2; i++) tCur[i] = tLen[i] * tStretch;
        // The last segment (the claw) never stretches, which matches StretchFor.
        tCur[N - 2] = tLen[N - 2];
        float full = 0f; for (int i = 0; i < N - 1; i++) full += tCur[i];
        Vector3 B = tb[0].position;
        // Builds a frame from forearm to hand: up is world up with its fwd component removed,
        // falling back to a cross with world right when fwd is nearly vertical.
        Vector3 fwd = handL.position - foreL.position;
        if (fwd.sqrMagnitude < 1e-6f) fwd = foreL.forward;
        fwd.Normalize();
        Vector3 up = Vector3.up - Vector3.Dot(Vector3.up, fwd) * fwd;
        if (up.sqrMagnitude < 1e-4f) up = Vector3.Cross(fwd, Vector3.right);
        up.Normalize();
        Vector3 right = Vector3.Cross(up, fwd);

        float soft = 0f, grav = 0f, jDamp = 0.985f;
        tipSoft = 0f;
        bool isFollow = false; Vector3 F = Vector3.zero;
        bool skipCols = false;
        // segF[i] is the arc length from the base to point i; each mode uses t = segF[i]/full as
        // the point's position along the chain.
        float[] segF = new float[N]; segF[0] = 0f;
        for (int i = 0; i < N - 1; i++) segF[i + 1] = segF[i] + tCur[i];

        switch (tm)
        {
            case TendrilMode.Idle:
                Vector3 ld = AimDirL();
                // liveK eases toward 1 unless the aim points down. y at -0.55 gives 1, -0.725
                // gives 0.5, and -0.9 or lower gives 0, which leaves the tendril on its forearm
                // rest points.
                liveK = Ease(liveK, 1f - Mathf.InverseLerp(-0.55f, -0.9f, ld.y), 3.5f, dt);
                for (int i = 0; i < N; i++)
                {
                    float t = segF[i] / full;
                    // Direction bends from the arm axis to the aim over the first 62.5% of the
                    // length (1/1.6).
                    Vector3 dirS = Vector3.Slerp(fwd, ld, Mathf.Min(1f, t * 1.6f)).normalized;
                    Vector3 goal = B + dirS * (t * full * 0.92f) + up * (Mathf.Sin(t * Mathf.PI) * 0.1f - t * t * 0.12f)
                                + (right * Mathf.Sin(now * 2.1f + t * 5f) + up * Mathf.Cos(now * 1.7f + t * 4f)) * (0.055f * t);
                    // Blends between the forearm-attached rest pose and the live goal by liveK.
                    tTgt[i] = Vector3.Lerp(foreL.TransformPoint(tRestL[i]), goal, liveK);
                }
                // The tip and the point before it lean toward the hand-grab candidate.
                if (hCand != null) { tTgt[N - 1] = Vector3.Lerp(tTgt[N - 1], hCandPoint, 0.75f * liveK); tTgt[N - 2] = Vector3.Lerp(tTgt[N - 2], hCandPoint, 0.3f * liveK); }
                // As liveK falls, the pull toward the targets weakens (0.17 to 0.006) and gravity
                // grows (1.2 to 7.5).
                soft = Mathf.Lerp(0.006f, 0.17f, liveK); grav = Mathf.Lerp(7.5f, 1.2f, liveK); jDamp = Mathf.Lerp(0.988f, 0.955f, liveK);
                tipSoft = 0.6f * liveK;
                clawOpenT = liveK * (hCand != null ? 1.25f : 0.14f + 0.12f * Mathf.Sin(now * 2.3f));
                break;
            case TendrilMode.Ready:
                float br = 1f + 0.07f * Mathf.Sin(now * 2.4f);
                Vector3 rd = AimDirL();
                for (int i = 0; i < N; i++)
                {
                    float t = segF[i] / full;
                    // Lift rises along a quarter sine over the first 62% of the length to 0.55
                    // times the breathing factor, minus a t² droop.
                    float lift = Mathf.Sin(Mathf.Min(t, 0.62f) / 0.62f * Mathf.PI * 0.5f) * 0.55f * br - t * t * 0.25f;
                    Vector3 dirS = Vector3.Slerp(fwd, rd, t).normalized;
                    tTgt[i] = B + dirS * (t * full * 0.8f) + up * lift + right * (0.09f * Mathf.Sin(now * 1.6f + t * 4f) * t);
                }
                // For 0.3 s after Whip, targets start on a straight line along whipDir at 105%
                // length and blend back with weight q². At 0.15 s, q is 0.5, so the ready pose has
                // weight 0.25.
                if (now - whipT < 0.3f)
                {
                    float q = (now - whipT) / 0.3f;
                    for (int i = 1; i < N; i++)
                    {
                        float t = segF[i] / full;

                        tTgt[i] = Vector3.Lerp(B + whipDir * (t * full * 1.05f), tTgt[i], q * q);
                    }
                }
                soft = 0.22f; grav = 1.5f; jDamp = 0.95f; clawOpenT = 1f; tipSoft = 0.5f;
                break;
            case TendrilMode.Shoot:
                Vector3 tgt = shootIsGrapple ? shootTarget : (gRb != null ? gRb.transform.TransformPoint(gLocal) : shootTarget);
                Vector3 seg = tgt - B; float sl = seg.magnitude;
                Vector3 dir = sl > 1e-4f ? seg / sl : fwd;
                // If dir is vertical the cross product is zero, so rt normalizes to zero and the
                // side ripple vanishes.
                Vector3 rt = Vector3.Cross(dir, Vector3.up).normalized;
                for (int i = 0; i < N; i++)
                {
                    float t = segF[i] / full;
                    // Straight line toward the target plus a 0.25 arch and a fast ripple that
                    // fades to nothing at the tip.
                    tTgt[i] = B + dir * (t * full) + up * Mathf.Sin(t * Mathf.PI) * 0.25f + rt * Mathf.Sin(t * Mathf.PI * 2f + now * 25f) * 0.08f * (1 - t);
                }
                soft = 0.55f; grav = 0f; jDamp = 0.9f; clawOpenT = 1.2f;
                break;
            case TendrilMode.Grab:
            case TendrilMode.Grapple:
                // Follow point: the grabbed point, the current tip if the body is gone, or the
                // grapple point.
                F = tm == TendrilMode.Grab ? (gRb != null ? gRb.transform.TransformPoint(gLocal) : tp[N - 1]) : gpPoint;
                isFollow = true;
                Vector3 bd = F - B;

                for (int i = 0; i < N; i++) { float t = segF[i] / full; tTgt[i] = B + bd * t + up * Mathf.Sin(t * Mathf.PI) * 0.15f; }
                soft = 0.04f; grav = 5f; jDamp = 0.97f;
                // A negative target closes the claws past their rest angle.
                clawOpenT = -0.4f;
                break;
            case TendrilMode.Fan:

                Vector3 hp = handL.position + fwd * 0.55f;
                for (int i = 0; i < N; i++)
                {
                    // Points up to segF[2] run straight from the base to a hub 0.55 ahead of the
                    // hand. Each later point radiates from the hub in the up/right plane at
                    // fanAng, lagging 0.3 rad per index, at the arc length beyond point 2.
                    if (i == 0) tTgt[i] = B;
                    else if (segF[i] <= segF[2])
                        tTgt[i] = Vector3.Lerp(B, hp, segF[i] / segF[2]);
                    else
                    {
                        float el = segF[i] - segF[2];
                        float a = fanAng - 0.3f * (i - 2);
                        tTgt[i] = hp + (up * Mathf.Cos(a) + right * Mathf.Sin(a)) * el;
                    }
                }
                // In fan mode points snap straight to their targets, with no integration,
                // constraints or collisions.
                skipCols = true;
                clawOpenT = 0.7f;
                break;
        }
        tp[0] = B;
        if (skipCols)
        {

            // tpp is still updated, so the Verlet velocity on leaving fan mode equals the last
            // frame's motion.
            for (int i = 1; i < N; i++) { tpp[i] = tp[i]; tp[i] = tTgt[i]; }
        }
        else
        {
            Vector3 wind = (right * Mathf.Sin(now * 1.7f) + up * Mathf.Cos(now * 1.3f)) * 0.6f;
            for (int i = 1; i < N; i++)
            {
                // Verlet velocity comes from the previous position, damped by jDamp each step.
                Vector3 v = (tp[i] - tpp[i]) * jDamp;

                tpp[i] = tp[i];
                Vector3 a = Vector3.down * grav + (tm == TendrilMode.Idle ? wind * (i / (float)(N - 1)) : Vector3.zero);
                tp[i] += v + a * dt * dt;
                // tipSoft weakens the pull toward the tip. In Ready (soft 0.22, tipSoft 0.5) the
                // tip gets 0.11.
                float ss = soft * (1 - tipSoft * (i / (float)(N - 1)));
                // 1-(1-ss)^(dt*60) makes the pull frame-rate independent; it equals ss at exactly
                // 60 fps.
                if (ss > 0) tp[i] = Vector3.Lerp(tp[i], tTgt[i], 1f - Mathf.Pow(1f - ss, dt * 60f));
            }
            if (isFollow) tp[N - 1] = F;
            // The floor sits 0.15 below the lower foot; without feet, -1e9 disables it.
            float floorY = lF != null && rF != null ? Mathf.Min(lF.position.y, rF.position.y) - 0.15f : -1e9f;
            for (int iter = 0; iter < 4; iter++)
            {
                for (int i = 1; i < N; i++)
                {
                    // Each pair goes to Dist with that segment's current length; the flag is true
                    // only for the pair that includes the base point.
                    Dist(ref tp[i - 1], ref tp[i], tCur[i - 1], i == 1);
                }
                if (isFollow)
                {

                    tp[N - 1] = F;
                    // After re-pinning the tip, a backward pass from the tip pulls the chain
                    // toward the fixed point.
                    for (int i = N - 2; i >= 1; i--) Dist(ref tp[i + 1], ref tp[i], tCur[i], true);
                }
                if (tm == TendrilMode.Idle && hipsB != null)
                {
                    // Idle-only body avoidance starts at index 2, so the points nearest the arm
                    // can still sit on it.
                    for (int i = 2; i < N; i++)
                    {
                        Capsule(ref tp[i], hipsB.position, neckB.position, 0.30f);
                        // Keeps points out of a hips-to-neck capsule and left-leg capsules, then
                        // clamps them above the floor.
                        if (lUL != null) { Capsule(ref tp[i], lUL.position, lLL.position, 0.21f); Capsule(ref tp[i], lLL.position, lF.position, 0.24f); }
                        if (tp[i].y < floorY) tp[i].y = floorY;
                    }
                }
            }
        }
        // Orient + place bones
        for (int i = 0; i < N - 1; i++)
        {
            // Bone offsets scale with the previous segment's stretch, so the mesh matches the
            // simulated lengths.
            if (i >= 1) tb[i].localPosition = tRestLP[i] * (tCur[i - 1] / tLen[i - 1]);
            tb[i].localRotation = tRest[i];
            Vector3 fd = tb[i].TransformDirection(tDir[i]);
            Vector3 td = tp[i + 1] - tb[i].position;
            // Rotates each bone so its rest axis tDir points at the next simulated point.
            if (td.sqrMagnitude > 1e-8f) tb[i].rotation = Quaternion.FromToRotation(fd, td.normalized) * tb[i].rotation;
        }
        clawOpen = Mathf.Lerp(clawOpen, clawOpenT, 1f - Mathf.Exp(-12f * dt));
        // Ready: claws twitch
        float twitch = tm == TendrilMode.Ready ? 5f * Mathf.Sin(now * 4.2f) : 0f;

        // Each claw opens clawOpen × 27 degrees plus the twitch about its own axis: 1 gives 27°,
        // -0.4 gives -10.8°.
        for (int i = 0; i < 3; i++) if (claws[i] != null) claws[i].localRotation = Quaternion.AngleAxis(clawOpen * 27f + twitch, clawAx[i]) * clawRest[i];
        TendrilVisuals(fwd);
    }

    void TendrilVisuals(Vector3 fwd)
    {
        bool ready = tm == TendrilMode.Ready;
        SetActive(tAimLine, ready);
        SetActive(tReticle, ready);
        if (ready && tAimLine != null && tReticle != null)
        {
            Vector3 o = AimOriginL();
            var lr = tAimLine.GetComponent<LineRenderer>();
            lr.SetPosition(0, o); lr.SetPosition(1, aimPoint);
            // Purple marks a grabbable body, cyan a grapple surface, and dim violet no hit.
            Color c = aimRb != null ? new Color(0.9f, 0.45f, 1f, 0.9f) : (aimValid ? new Color(0.35f, 0.85f, 1f, 0.9f) : new Color(0.45f, 0.3f, 0.65f, 0.35f));
            lr.startColor = new Color(c.r, c.g, c.b, 0.15f); lr.endColor = c;
            // The reticle sits 2 cm off the surface, faces along the normal and spins at 90° per
            // second.
            tReticle.transform.position = aimPoint + aimNormal * 0.02f;
            tReticle.transform.rotation = Quaternion.LookRotation(aimNormal) * Quaternion.Euler(0, 0, now * 90f);
            // The base size (0.5 for bodies, 0.34 otherwise) pulses by 8% and grows only beyond
            // about 14.3 m; at 20 m it is 1.4 times larger.
            float pulse = (aimRb != null ? 0.5f : 0.34f) * (1f + 0.08f * Mathf.Sin(now * 8f)) * Mathf.Max(1f, Vector3.Distance(o, aimPoint) * 0.07f);
            tReticle.transform.localScale = Vector3.one * pulse;
            SetMatColor(tReticle, c);
        }
        bool fan = tm == TendrilMode.Fan;
        SetActive(tSmear, fan);
        if (fan && tSmear != null)
        {
            Vector3 hp = handL.position + fwd * 0.55f;
            tSmear.transform.position = hp;
            tSmear.transform.rotation = Quaternion.LookRotation(fwd) * Quaternion.Euler(0, 0, -fanAng * Mathf.Rad2Deg);
            // The smear radius comes from segments 2 to 5 times 2.1, fading in until fanSpeed
            // reaches 18.
            float r = (tCur[2] + tCur[3] + tCur[4] + tCur[5]) * 2.1f * Mathf.Clamp01(fanSpeed / 18f);
            tSmear.transform.localScale = new Vector3(r, r, 1f);
        }
        if (tTrail != null) tTrail.transform.position = tp[N - 1];
    }

    // ====================================================================
    // ACTIONS
    // ====================================================================
    void Whip(Vector3 hv)
    {
        // whipT and whipDir drive the Ready whip pose in TendrilSim.
        whipCd = 0.55f; whipT = now; whipDir = hv.normalized;
        var B = tp[0];
        // Sphere cast of radius 0.55 and length 4.5 from the tendril base along the swing, on all
        // layers, ignoring triggers.
        var hits = Physics.SphereCastAll(B, 0.55f, whipDir, 4.5f, -1, QueryTriggerInteraction.Ignore);
        // Keyed by native pointer, so each rigidbody and each NPC is handled once even when the
        // cast hits many ragdoll parts.
        var done = new HashSet<IntPtr>();
        for (int i = 0; i < hits.Length; i++)
        {
            var rb = hits[i].rigidbody;
            if (rb == null || rb.isKinematic || IsSelf(rb) || !done.Add(rb.Pointer)) continue;
            var brain = rb.GetComponentInParent<AIBrain>();
            // A hit distance of 0 means the cast began overlapping, so the center of mass stands
            // in for the point.
            var hp = hits[i].distance > 0 ? hits[i].point : rb.worldCenterOfMass;
            if (brain != null)
            {
                if (!done.Add(brain.Pointer)) continue;
                Ragdoll(brain, 2f); Damage(brain, 0.4f, B, whipDir);
                // VelocityChange ignores mass, so every NPC part gets the same kick.
                foreach (var r in NpcRbs(brain)) r.AddForce(whipDir * 10f + Vector3.up * 3f, ForceMode.VelocityChange);
                TrackSmash(brain, NpcPelvis(brain), 2.5f, 0.7f);
            }
            else rb.AddForce(whipDir * 12f + Vector3.up * 2f, ForceMode.VelocityChange);
            SpawnFX("FX_Impact", hp, Quaternion.identity, 2f);
        }
        if (tTrail == null) tTrail = SpawnFX("FX_TendrilTrail", tp[N - 1], Quaternion.identity, 0.8f);
        Buzz(LC, 0.12f, 0.8f);
        Sfx("t_shoot", tp[N - 1], 0.8f, 0.8f);

    }

    void BeginGrab(Rigidbody rb, Vector3 point)
    {
        // Resets all grab state; gPrevAim is seeded from the current aim.
        gRb = rb; gBrain = rb.GetComponentInParent<AIBrain>(); gHand = false; gExt = 0f; gSwing = 0f; gPrevAim = AimDirL();
        gLocal = rb.transform.InverseTransformPoint(point);
        // Let the body go limp
        if (gBrain != null) { Ragdoll(gBrain, 0f); TrackSmash(gBrain, NpcPelvis(gBrain), 999f, 0.9f); }
        // A kinematic anchor at the grab point; the joint below pulls the body's gLocal point
        // toward it.
        gAnchor = new GameObject("GY_TendrilAnchor");
        gAnchorRb = gAnchor.AddComponent<Rigidbody>();
        gAnchorRb.isKinematic = true;
        gAnchor.transform.position = point;
        gPrevAnchor = point; gAnchorVel = Vector3.zero;
        gJoint = rb.gameObject.AddComponent<ConfigurableJoint>();
        // With auto-configure off, the body-local anchor gLocal and the anchor object's origin
        // stay as set.
        gJoint.autoConfigureConnectedAnchor = false;
        gJoint.connectedBody = gAnchorRb;
        gJoint.anchor = gLocal;
        gJoint.connectedAnchor = Vector3.zero;
        // Drive gains scale with mass clamped to 0.5..400. For m = 80: spring 56000, damper 2800
        // and max force 480000.
        float m = Mathf.Clamp(gBrain != null ? NpcMass(gBrain) : rb.mass, 0.5f, 400f);
        var d = new JointDrive { positionSpring = 700f * m, positionDamper = 35f * m, maximumForce = 6000f * m };
        gJoint.xDrive = d; gJoint.yDrive = d; gJoint.zDrive = d;
        // The rotation drive has zero spring and only damping, so the body stays free to turn
        // while its spin is slowed.
        var rd = new JointDrive { positionSpring = 0f, positionDamper = 1f * m, maximumForce = 200f * m };
        gJoint.rotationDriveMode = RotationDriveMode.Slerp; gJoint.slerpDrive = rd;
        // gHold feeds the hand-grab setup in the idle branch.
        gHold = Vector3.Distance(rm.physicsRig.leftHand.rb.position, point);
        // gShoot now times the grab for the grip-release delay.
        gShoot = 0f;
        tm = TendrilMode.Grab;
        Buzz(LC, 0.12f, 0.8f);
        Sfx("t_grab", tp[N - 1], 1f, 1f);
        SpawnFX("FX_Impact", point, Quaternion.identity, 2f);

    }

    void EndGrab(bool throwIt)
    {
        // Destroys the joint and anchor inside guards, and nulls the fields even if destroying
        // fails.
        if (gJoint != null) { try { UnityEngine.Object.Destroy(gJoint); } catch { } }
        gJoint = null;
        if (gAnchor != null) { try { UnityEngine.Object.Destroy(gAnchor); } catch { } }
        gAnchor = null; gAnchorRb = null;
        if (gRb != null)
        {
            // Only a throw with gSwing over 1.4 keeps full velocity; otherwise velocity drops to
            // 30%. Every case is capped at 45, so 30 m/s unboosted becomes 9.
            bool boosted = throwIt && gSwing > 1.4f;
            float keep = boosted ? 1f : 0.3f;
            if (gBrain != null)
            {
                foreach (var r in NpcRbs(gBrain)) r.velocity = Vector3.ClampMagnitude(r.velocity * keep, 45f);
                TrackSmash(gBrain, NpcPelvis(gBrain), 4f, 0.9f);
                ReleaseRagdoll(gBrain, boosted ? 3.5f : 2f);
            }
            else gRb.velocity = Vector3.ClampMagnitude(gRb.velocity * keep, 45f);
            if (boosted) Buzz(LC, 0.08f, 0.6f);
            Sfx("t_release", tp[N - 1], boosted ? 0.9f : 0.5f, boosted ? 1f : 0.85f);

        }
        gRb = null; gBrain = null;
        // The mode changes only from Grab: hand grabs return to Idle, trigger grabs to Ready.
        if (tm == TendrilMode.Grab) tm = gHand ? TendrilMode.Idle : TendrilMode.Ready;
        gHand = false; gExt = 0f;
        tStretchT = 1f;
    }

    void BeginGrapple(Vector3 p)
    {
        gpPoint = p;
        // gpLen records the hand-to-point distance at attachment.
        gpLen = Vector3.Distance(rm.physicsRig.leftHand.rb.position, p);
        tm = TendrilMode.Grapple;
        Buzz(LC, 0.12f, 0.8f);
        Sfx("t_grab", p, 1f, 1.15f);
        SpawnFX("FX_Impact", p, Quaternion.identity, 2f);

    }

    // ---- fan: two-sided radial prism + shield ----
    static Mesh Prism(float r, float h, int n)
    {
        // Vertices 0..n-1 form the back ring at -h/2 and n..2n-1 the front ring at +h/2, centered
        // on the local z axis.
        var v = new Vector3[n * 2]; var tr = new List<int>();
        for (int i = 0; i < n; i++)
        {
            float a = i * Mathf.PI * 2f / n;
            v[i] = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, -h / 2);
            v[i + n] = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, h / 2);
        }
        // Both caps are fan-triangulated from their first vertex with opposite winding, so they
        // face outward on opposite sides.
        for (int i = 1; i < n - 1; i++) { tr.Add(0); tr.Add(i); tr.Add(i + 1); tr.Add(n); tr.Add(n + i + 1); tr.Add(n + i); }
        // Each side quad is two triangles, and j wraps the last edge back to vertex 0.
        for (int i = 0; i < n; i++) { int j = (i + 1) % n; tr.Add(i); tr.Add(j + n); tr.Add(j); tr.Add(i); tr.Add(i + n); tr.Add(j + n); }
        var m = new Mesh { vertices = v, triangles = tr.ToArray() };
        m.RecalculateBounds(); m.RecalculateNormals();
        return m;
    }

    void StartFan()
    {
        // The shield is built once and only toggled afterward.
        if (shieldGO == null)
        {
            shieldGO = new GameObject("GY_FanShield");
            shieldRb = shieldGO.AddComponent<Rigidbody>();
            shieldRb.isKinematic = true;
            var mc = shieldGO.AddComponent<MeshCollider>();
            // An 18-sided disc of radius 1.55 and thickness 0.16, marked convex.
            mc.sharedMesh = Prism(1.55f, 0.16f, 18);
            mc.convex = true;
            // Collisions with the player's own colliders are disabled, with failures skipped per
            // collider.
            foreach (var c in playerCols) { try { if (c != null) Physics.IgnoreCollision(mc, c, true); } catch { } }
            if (handL != null) shieldGO.transform.position = handL.position;
        }
        shieldGO.SetActive(true);
        if (tTrail == null) tTrail = SpawnFX("FX_TendrilTrail", tp[N - 1], Quaternion.identity, 0f);

    }

    void StopFan()
    {
        if (shieldGO != null) shieldGO.SetActive(false);
        // The trail is destroyed after 0.3 s but its reference is cleared at once, so the next
        // StartFan or Whip spawns a fresh one.
        if (tTrail != null) { try { UnityEngine.Object.Destroy(tTrail, 0.3f); } catch { } tTrail = null; }
        // Resetting the speed makes the next fan ramp up from zero.
        fanSpeed = 0f;
    }
}
