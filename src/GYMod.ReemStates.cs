using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow.AI;

namespace GraveyardMod
{
    public partial class GYMod : MelonMod
    {
        /// <summary>
        /// Advances the creature by one tick. The state switch chooses velocity, target pose
        /// values, face indices and the noMove, noAlign and flap flags. The block after the switch
        /// then integrates position, eases yaw, pitch and roll, applies squash scale, and calls
        /// animation, carry and FX in that order.
        /// </summary>
        void UpdateReem(float dt)
        {
            // If any of the three references is null, nothing advances that tick, not even the
            // state timer rsT.
            if (rPivot == null || rRig == null || rbn == null) return;
            // Clamping dt to 0.001–0.05 keeps the springs and eases stable after a hitch. A 0.2 s
            // frame is simulated as 0.05 s, so motion slows instead of overshooting. The floor
            // keeps divisions by dt finite.
            dt = Mathf.Clamp(dt, 0.001f, 0.05f);
            // rsT is read by most states for phase timing and timeouts, e.g. Swoop gives up after
            // 6 s.
            rsT += dt;
            Vector3 head = PlayerHead();
            Vector3 hf = HeadFwd();
            Vector3 follow = FollowPoint(dt);

            // Per-tick pose design. Locomotion (tail, legs, body lag, barrel) is
            // computed later from velocity; these are the *decisions*.
            bool noMove = false, noAlign = false, flap = false;
            // A state that never writes goalYaw keeps the current yaw. Throw relies on this. yawSm
            // is the SmoothDampAngle time used below.
            float goalYaw = rYaw, pitchAdd = 0, yawSm = 0.25f, rollMul = 1f;
            // The targets are reset every tick, so a state only writes what it needs. Anything it
            // leaves falls back to neutral: zero tilt, squash 1, tail amplitude 13.
            lookAtPlayer = true;
            tTilt = 0; tCrouch = 0; tHeadDown = 0; tStomp = 0; tWave = 0; tSplit = 0; tPump = 0; tRock = 0;
            tSq = 1f; tTailA = 13f; tTailF = 0.9f; tTailP = 0;
            rSnap = false; rLookSet = false;
            exEyes = 0; exMouth = 0;
            // n is horizontal speed from the velocity carried in from the last tick. States use it
            // to pick a heading and pose, e.g. above 1.6 m/s he faces along his flight.
            float n = new Vector2(rVel.x, rVel.z).magnitude;

            switch (rs)
            {
                case ReemState.Follow: {
                    // The unrelated sine rates give a slow drift of up to ±0.15, ±0.06 and ±0.12 m
                    // that doesn't visibly repeat.
                    Vector3 idleOff = new Vector3(Mathf.Sin(now * 0.37f) * 0.15f,
                        Mathf.Sin(now * 0.83f) * 0.06f, Mathf.Cos(now * 0.29f) * 0.12f);
                    // When ready he hovers 0.9 m ahead along the head's forward and 0.1 m up.
                    // Otherwise he drifts around the follow point.
                    if (reemReady) Fly(follow + hf * 0.9f + Vector3.up * 0.1f, 12f, 16f, 2.5f, dt);
                    else Fly(follow + idleOff, 13f, 13f, 2f, dt);
                    // personal bubble around the player
                    Vector3 toP = rPos - head; toP.y = 0; float d = toP.magnitude;
                    // Inside 1.6 m horizontally he is pushed away in proportion to the overlap. At
                    // d = 1.0 that is 0.6 × 22 = 13.2 m/s per second. The d > 0.001 test avoids
                    // dividing by zero.
                    if (d < 1.6f && d > 0.001f) rVel += toP / d * ((1.6f - d) * 22f * dt);
                    // never fly through them
                    Vector3 mv = MoveDir();
                    // Only runs when MoveDir returns a direction, since a zero vector gives no
                    // line to keep clear of.
                    if (mv != Vector3.zero) {
                        float ahead = Vector3.Dot(toP, mv);
                        Vector3 lat = toP - mv * ahead; float ld = lat.magnitude;
                        // Pushes sideways when the head-to-creature offset lies between 0.3 m
                        // behind and 4.5 m ahead along mv and within 1.3 m of that line. The push
                        // is harder the nearer he is to the line: at 0.3 m it is 1.0 × 38. Almost
                        // on the line (under 0.05 m), the side is up × mv.
                        if (ahead > -0.3f && ahead < 4.5f && ld < 1.3f)
                            rVel += (ld > 0.05f ? lat / ld : Vector3.Cross(Vector3.up, mv)) * ((1.3f - ld) * 38f * dt);
                    }
                    // stare at a headset
                    Vector3 toR = (rPos - head).normalized;
                    // Counts as watched only when not ready, slower than 2 m/s, and within about
                    // 26° of the head's forward (dot > 0.9).
                    bool watching = !reemReady && n < 2f && Vector3.Dot(hf, toR) > 0.9f;
                    // Looking away resets watchT at once, so a wave needs 0.5 s of unbroken
                    // looking.
                    watchT = watching ? watchT + dt : 0;
                    waveCool -= dt;
                    // A wave lasts 1.5 s and can't repeat for 9 s.
                    if (watchT > 0.5f && waveCool <= 0f) {
                        waveT = 1.5f; waveCool = 9f;
                        Sfx("r_chirp", rPos, 0.6f, 1.1f);
                        // Adding to vSq kicks the squash spring in Spr below, rather than setting
                        // the scale directly.
                        vSq += 2.5f;
                    }
                    // The wave overrides this tick's tilt, tail and face. The idle glance below
                    // yields to it while waveT is positive.
                    if (waveT > 0f) { waveT -= dt;
                        tWave = 1f; exEyes = 1; exMouth = 1; tTilt = 10f;
                        tTailA = 24f; tTailF = 3f;
                    }
                    // Runs after the wave block, so the ready tail wins over the wave tail.
                    if (reemReady) { tTailA = 6f; tTailF = 2.2f; tTailP = 12f; }
                    // idle life while nothing's happening
                    idleT -= dt;
                    if (idleT <= 0f) {
                        // Re-arms every 5–11 s. The glance point is 5 m out in a random horizontal
                        // direction and −1.5 to +2 m vertically, and it is held for 1.6 s.
                        idleT = UnityEngine.Random.Range(5f, 11f);
                        idleLook = 1.6f;
                        idleLookAt = rPos + Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward * 5f
                            + Vector3.up * UnityEngine.Random.Range(-1.5f, 2f);
                    }
                    // The idle glance yields to a wave, to being watched and to readiness.
                    if (idleLook > 0f && waveT <= 0f && !watching && !reemReady) {
                        idleLook -= dt;
                        rLookSet = true; rLookAt = idleLookAt;
                        tTilt = 8f * Mathf.Sin(now * 1.7f);
                    }
                    // 900 is 30²; beyond 30 m he is placed on the follow point with no velocity.
                    if ((rPos - follow).sqrMagnitude > 900f) { rPos = follow; rVel = Vector3.zero; }
                    // face the way he's actually flying; he whips around like a gull
                    goalYaw = (n > 1.6f) ? Yaw(rVel) : Yaw(reemReady ? AimR() : hf);
                    // Three pose sets: ready, fast (over 3 m/s), and slow. Between 1.6 and 3 m/s
                    // he faces his velocity but keeps the slow pose.
                    if (reemReady) {
                        Pose(18f, 30f, 2.1f, -18f, 0f, 0f);
                        Body(40, -25, 30, 0, 0, 0.3f, -6);
                        lookAtPlayer = false;
                    } else if (n > 3f) {
                        Pose(4f, 34f, 2.4f, 18f, 0.15f, 0f);
                        Body(-16, -74, 10, 0, 26, 0.2f, 6);
                    } else {
                        Pose(8f, 27f, 1.7f, 0f, 0f, 0f);
                        Body(16f, -80f, 28f, 0.14f, 8f, 1.1f, 4f);
                        tSplit = 0.12f;
                    }
                    blinkT -= dt;
                    // Blinks every 2.5–5.5 s for 0.13 s. blinkHold is counted down after the
                    // switch, so the blink shows in any state.
                    if (blinkT <= 0f) { blinkT = UnityEngine.Random.Range(2.5f, 5.5f); blinkHold = 0.13f; }
                    break;
                }
                case ReemState.Swoop: {
                    // Losing the target mid-swoop sends him home.
                    if (rTgt == null) { Enter(ReemState.Return); break; }
                    // Non-NPC targets are aimed 0.25 m above their position.
                    Vector3 t = TargetPos() + (rNpc ? Vector3.zero : Vector3.up * 0.25f);
                    Vector3 delta = t - rPos; float dset = delta.magnitude;
                    // Cruise speed is 13 m/s within 4 m and 17 m/s otherwise. The third argument
                    // grows 260 per second spent in the state: 560 at 1 s.
                    Steer(delta, dset < 4f ? 13f : 17f, 300 + 260f * rsT, 45f, dt);
                    goalYaw = Yaw(rVel);
                    yawSm = 0.08f; lookAtPlayer = false; flap = true;
                    tTailA = 5f; tTailF = 1.6f;
                    if (dset < 5f) {
                        Pose(-4f, 8f, 3f, 50f, 0.5f, 0f);
                        Body(85, -8, 6, 0, 36, 0, 14);
                        exMouth = 1;
                    } else {
                        Pose(2f, 30f, 3f, 30f, 0.3f, 0);
                        Body(-14, -72, 12, 0, 34, 0, 12);
                    }
                    // The catch radius is 1.3 m for an NPC and 1.0 m for anything else.
                    if (dset < (rNpc ? 1.3f : 1.0f)) {
                        if (rNpc) {
                            // An NPC is ragdolled and attached hanging 0.45 m below, then carried
                            // up in Climb.
                            Ragdoll(rBrainT, 0f);
                            rHoldY = -0.45f; AttachTarget(1400f, 70f, true);
                            SpawnFX("FX_Impact", ReemHands(), Quaternion.identity, 2f);
                            // the climb target: ceiling above him, else a fixed height
                            float top = 11f; float hit;
                            // Takes hit as the distance up from 0.5 m above him. The climb stops 2
                            // m under a ceiling, but at least 2.5 m up: a hit at 6 gives 4.5, a
                            // hit at 3 gives 2.5.
                            if (StaticRay(rPos + Vector3.up * 0.5f, Vector3.up, 14f, out hit))
                                top = Mathf.Max(2.5f, hit - 1.5f);
                            // rTop is stored as an absolute height because Climb compares it with
                            // rPos.y.
                            rTop = rPos.y + top;
                            Enter(ReemState.Climb);
                        } else {
                            // Anything else is carried at −0.02 and flown to the player in Arc.
                            rHoldY = -0.02f;
                            CarryBegin();
                            SpawnFX("FX_Feathers", rPos, Quaternion.identity, 2f);
                            Enter(ReemState.Arc);
                        }
                        Sfx("r_pop", rPos, 0.9f, 1f);
                        Buzz(RC, 0.1f, 0.7f);
                        vSq += 3.5f;
                    } else if (rsT > 6f) { ForgetTarget(); Enter(ReemState.Return); }
                    break;
                }
                case ReemState.Arc: {
                    if (rTgt == null) { Enter(ReemState.Return); break; }
                    // where to set down: in front of the player, at arm's length
                    Vector3 hoff = new Vector3(hf.x, 0, hf.z);
                    // Uses the horizontal part of the gaze. Looking straight up or down falls back
                    // to world forward, so normalizing never divides by zero.
                    hoff = hoff.sqrMagnitude > 1e-4f ? hoff.normalized : Vector3.forward;
                    float standOff = 2.4f;
                    float wall;
                    // A wall within 3.1 m pulls the spot to 0.7 m short of it, but no closer than
                    // 0.9 m: a hit at 2 gives 1.3, a hit at 1 gives 0.9.
                    if (StaticRay(head, hoff, 3.1f, out wall)) standOff = Mathf.Max(0.9f, wall - 0.7f);
                    Vector3 standPt = head + hoff * standOff;
                    float py;
                    // Without ground under the spot, root's height stands in.
                    if (!GroundBelow(standPt, out py)) py = root.position.y;
                    presentSpot = new Vector3(standPt.x, py, standPt.z);
                    groundY = py;
                    // Recomputed every tick, so the landing spot follows the player's gaze until
                    // Skid takes over.
                    Vector3 goal = presentSpot + Vector3.up * (rHip + 0.7f);
                    Vector3 delta = goal - rPos;
                    Vector3 hd = new Vector3(delta.x, 0, delta.z);
                    Vector3 hvel = new Vector3(rVel.x, 0, rVel.z);
                    if (rsT < 0.3f) {
                        // For the first 0.3 s he steers along his own horizontal velocity, keeping
                        // the swoop's momentum before turning toward the spot.
                        SteerFlat(hvel, 12f, 0f, 20f, 2.5f, 20f, dt);
                    } else {
                        float ang = (hvel.sqrMagnitude > 0.01f && hd.sqrMagnitude > 0.01f) ? Vector3.Angle(hvel, hd) : 0;
                        // Speed cap: 12 m/s when more than 9 m out. Closer in it is 6.5 in a turn
                        // sharper than 50°, otherwise 8.5.
                        float hcap = hd.magnitude > 9f ? 12f : (ang > 50f ? 6.5f : 8.5f);
                        // After 2.5 s the skid term grows 45 per second: 210 at 4.5 s.
                        float skid = 120f + 45f * Mathf.Max(0f, rsT - 2.5f);
                        float ahead2;
                        // A wall within 3.4 m ahead during a turn over 25° at more than 1 m/s
                        // forces at least 320 skid and at most 5.5 m/s.
                        if (ang > 25f && hvel.sqrMagnitude > 1f && StaticRay(rPos, hvel.normalized, 3.4f, out ahead2)) {
                            skid = Mathf.Max(skid, 320f); hcap = Mathf.Min(hcap, 5.5f);
                        }
                        // Vertical drive is 2.5 × the height error, clamped to ±4. Being 1 m low
                        // gives 2.5.
                        SteerFlat(hd, hcap, skid, 10f, Mathf.Clamp(delta.y * 2.5f, -4f, 4f), 14f, dt);
                    }
                    goalYaw = Yaw(rVel);
                    yawSm = 0.1f; flap = true;
                    exEyes = 1; tTailA = 9f; tTailF = 2.2f; rollMul = 1.7f;
                    // He faces the player only while heading within about 72° of the spot (dot >
                    // 0.3). Otherwise he looks 6 m ahead along his velocity.
                    lookAtPlayer = (hvel.sqrMagnitude > 0.01f && hd.sqrMagnitude > 0.01f
                        && Vector3.Dot(hvel.normalized, hd.normalized) > 0.3f);
                    if (!lookAtPlayer && rVel.sqrMagnitude > 0.01f) { rLookSet = true; rLookAt = rPos + rVel.normalized * 6f; }
                    Pose(6f, 34f, 2.6f, 14f, 0.1f, 0f);
                    Body(62, -30, 70, 0.12f, 22, 0.2f, 6);
                    Vector3 hv2 = new Vector3(rVel.x, 0, rVel.z);
                    // Overshoot when the horizontal distance left is inside a stopping margin that
                    // grows with speed and with height above stand height. At 8 m/s and 1 m up,
                    // the margin is 0.3 + 8*(0.1 + 1/7.5) + 64/26. The heading must also be
                    // within about 14° of the spot (dot > 0.97). rsT > 0.5 keeps the momentum he
                    // entered with from firing it at once.
                    bool overshoot = (rsT > 0.5f && hd.magnitude < 0.3f + hv2.magnitude * (0.1f + Mathf.Max(0f, rPos.y - (groundY + rHip * 0.84f)) / 7.5f)
                        + hv2.magnitude * hv2.magnitude / 26f && hv2.sqrMagnitude > 0.01f && hd.sqrMagnitude > 0.01f
                        && Vector3.Dot(hv2.normalized, hd.normalized) > 0.97f);
                    // Clearing skidDown starts Skid in its descending phase.
                    if (overshoot) { skidDown = false; Enter(ReemState.Skid); }
                    // After 12 s without reaching the spot he gives up the target and returns.
                    if (rsT > 12f) { ForgetTarget(); Enter(ReemState.Return); }
                    break;
                }
                case ReemState.Skid: {
                    // If the target is lost, the carry is closed before leaving.
                    if (rTgt == null) { CarryEnd(); Enter(ReemState.TakeOff); break; }
                    // Standing height is 0.84 of rHip above the ground found in Arc.
                    float standY = groundY + rHip * 0.84f;
                    Vector3 hv3 = new Vector3(rVel.x, 0, rVel.z);
                    if (!skidDown) {
                        // pulled down and forward, straight for the spot we turned at
                        rVel.y = Mathf.MoveTowards(rVel.y, -9f, 60f * dt);
                        Vector3 lat = presentSpot - rPos; lat.y = 0;
                        if (lat.magnitude > 0.4f && hv3.magnitude > 0.5f) {
                            // Bends the horizontal heading toward the spot at up to 1.4 rad/s
                            // while keeping speed, but only when more than 0.4 m away and faster
                            // than 0.5 m/s.
                            hv3 = Vector3.RotateTowards(hv3, lat.normalized * hv3.magnitude, 1.4f * dt, 0f);
                            rVel.x = hv3.x; rVel.z = hv3.z;
                        }
                        // Touchdown is detected one step early, and he is snapped to standY so he
                        // never sinks below it.
                        if (rPos.y + rVel.y * dt <= standY) {
                            skidDown = true;
                            rPos.y = standY; rVel.y = 0;
                            float gap = Mathf.Max(0.9f, new Vector2(presentSpot.x - rPos.x, presentSpot.z - rPos.z).magnitude);
                            // v²/(2·gap) is the constant braking that stops him right at the spot,
                            // clamped to 7–34. At 8 m/s with a 2 m gap that is 16. The 0.9 m floor
                            // on gap keeps it from spiking.
                            skidDec = Mathf.Clamp(hv3.sqrMagnitude / (2f * gap), 7f, 34f);
                            Vector3 sp = new Vector3(rPos.x, groundY + 0.05f, rPos.z);
                            SpawnFX("FX_WindRing", sp, Quaternion.identity, 2f);
                            Sfx("r_stomp", sp, 1f, 1f);
                            Sfx("r_skid", sp, 0.8f, 1f);
                            Buzz(RC, 0.12f, 0.7f);
                            // Touchdown squashes to 0.74 with zero spring velocity, so the spring
                            // recovers from there.
                            cSq = 0.74f; vSq = 0;
                        }
                    } else {
                        // snap the heading toward the spot, brake, settle
                        Vector3 lat = presentSpot - rPos; lat.y = 0;
                        if (lat.magnitude > 0.4f && hv3.magnitude > 0.5f)
                            hv3 = Vector3.RotateTowards(hv3, lat.normalized * hv3.magnitude, 1.4f * dt, 0f);
                        hv3 = Vector3.MoveTowards(hv3, Vector3.zero, skidDec * dt);
                        Vector3 toP = head - rPos; toP.y = 0;
                        // Within 1.25 m of the player horizontally he stops dead.
                        if (toP.magnitude < 1.25f) hv3 = Vector3.zero;
                        skidFx -= dt;
                        // While sliding faster than 2 m/s, a feather puff spawns every 0.09 s.
                        if (skidFx <= 0f && hv3.magnitude > 2f) {
                            skidFx = 0.09f;
                            SpawnFX("FX_Feathers", new Vector3(rPos.x, groundY + 0.05f, rPos.z), Quaternion.identity, 1.2f);
                        }
                        // During the slide only horizontal velocity remains, and height is pinned.
                        rVel = hv3; rPos.y = standY;
                    }
                    goalYaw = Yaw(head - rPos);
                    yawSm = 0.12f; noAlign = true;
                    pitchAdd = -16; rSnap = true;
                    tTailA = 4f; tTailF = 1.5f; tTailP = 28f;
                    exEyes = 2;
                    Pose(34f, 5f, 1f, -34f, 0, 0);
                    Body(60, -25, 80, 0f, -38, 0, -22);
                    tCrouch = 0.15f;
                    // He is done once slower than 0.3 m/s on the ground. standPos fixes hip height
                    // for the standing states that follow.
                    if (skidDown && hv3.magnitude < 0.3f) {
                        rVel = Vector3.zero;
                        standPos = new Vector3(rPos.x, groundY + rHip, rPos.z);
                        CarryEnd();
                        rHoldY = -0.03f;
                        AttachTarget(900f, 45f, false);
                        vBody += 320f;
                        Enter(ReemState.Present);
                    }
                    break;
                }
                case ReemState.Present: {
                    // noMove skips velocity integration. In this state position is set only by the
                    // lerp below.
                    noMove = true; rVel = Vector3.zero; goalYaw = Yaw(head - rPos);
                    float bob = 0f;
                    rSnap = true; tTailA = 22; tTailF = 2.8f; tTailP = 8;
                    // The first 0.3 s is the bow, with the crouch ramping from 0 to 0.4: 0.2 at
                    // 0.15 s.
                    if (rsT < 0.3f) {
                        float k = rsT / 0.3f;
                        tBody = 38; tHeadDown = 22; // the bow: head and chest forward
                        Pose(-20, 0, 0, 30, 0.5f, 0);
                        Arms(55, -55, 60);
                        tCrouch = 0.4f * k;
                        rHoldY = -0.03f;
                        exEyes = 2; tSq = 0.9f;
                    } else {
                        // rsT − dt < 0.3 holds only on the first tick past 0.3 s, so the chirp
                        // plays once.
                        if (rsT - dt < 0.3f) { Sfx("r_chirp", rPos, 0.9f, 1f); vSq += 4.5f; }
                        tBody = -4;
                        float bp = 12f + 8f * Mathf.Sin(now * 5f);
                        Pose(bp, 10, 3, -10, 0.1f, 0);
                        Arms(64, -32, 42);
                        rHoldY = 0.03f;
                        exEyes = 1; exMouth = 1;
                        float stp = Mathf.Abs(Mathf.Sin(now * 4.2f));
                        // The bob is up to 3 cm, scaled by rHip against 0.47.
                        bob = 0.03f * stp * (rHip / 0.47f);
                        tTilt = 12f * Mathf.Sin(now * 2.1f);
                        tSq = 1f + 0.035f * stp;
                    }
                    // 1 − exp(−20·dt) makes the settle independent of frame rate. At dt 0.016 it
                    // closes about 27% of the gap per tick.
                    rPos = Vector3.Lerp(rPos, standPos + Vector3.up * bob, 1f - Mathf.Exp(-20f * dt));
                    float dfp = new Vector2(head.x - rPos.x, head.z - rPos.z).magnitude;
                    // A lost target, or one the player holds, counts as taken and leads to Joy.
                    // Walking more than 4.6 m away horizontally, or 25 s passing, leads to Sad.
                    bool stolen = rTgt == null || PlayerHolds(rTgt);
                    if (stolen || dfp > 4.6f || rsT > 25f) {
                        if (stolen) {
                            ReemDropTarget(); rTgt = null; rBrainT = null;
                            Sfx("r_joy", rPos, 1f, 1f);
                            SpawnFX("FX_Feathers", rPos + Vector3.up * 0.5f, Quaternion.identity, 2f);
                            Buzz(RC, 0.1f, 0.5f); vSq += 3f;
                            Enter(ReemState.Joy);
                        } else {
                            ReemDropTarget(); rTgt = null; rBrainT = null;
                            Sfx("r_sad", rPos, 0.9f, 1f);
                            Enter(ReemState.Sad);
                        }
                    }
                    break;
                }
                case ReemState.Joy: {
                    noMove = true; rVel = Vector3.zero; goalYaw = Yaw(head - rPos);
                    exEyes = 1; exMouth = 1;
                    rSnap = true; tTailA = 28; tTailF = 3.6f; tTailP = 10;
                    if (rsT < 1.4f) {
                        // st runs 0–1 from stompPh, which is advanced outside this method.
                        float st = Mathf.Abs(Mathf.Sin(stompPh));
                        tStomp = 1f;
                        Arms(8, -72, 28); tPump = 18f; tRock = 7f; tBody = 6f;
                        tTilt = 6f * Mathf.Sin(now * 9f);
                        Pose(22f, 22f, 5f, -8f, 0, 0);
                        // Squash swings from 0.94 to 1.04 in step with the stomp.
                        tSq = 1.04f - 0.1f * (1f - st);
                        rPos = standPos + Vector3.up * (0.05f * st * (rHip / 0.47f));
                    } else if (rsT < 1.72f) {
                        // the bow: a crouch and a slow lean forward
                        float q = (rsT - 1.4f) / 0.32f;
                        tCrouch = q; tBody = 26f * q;
                        Arms(10, -80, 30);
                        Pose(-15f, 0f, 0f, 20f, 0.4f, 0);
                        tSq = 1f - 0.2f * q;
                        rPos = standPos;
                    } else {
                        Sfx("r_boing", rPos, 0.9f, 1f);
                        // After 1.72 s he is launched up at 8 m/s into TakeOff.
                        rVel = Vector3.up * 8f; vSq += 7;
                        Enter(ReemState.TakeOff);
                    }
                    break;
                }
                case ReemState.Sad: {
                    noMove = true; rVel = Vector3.zero; rPos = standPos; goalYaw = Yaw(head - rPos);
                    exEyes = 2;
                    tTailA = 2f; tTailF = 0.5f; tTailP = -22;
                    Pose(-30, 0, 0, 35, 0.5f, 0);
                    Arms(8, -84, 10);
                    tBody = 20; tSq = 0.94f; tHeadDown = 35;
                    // The crouch breathes between 0.17 and 0.33. After 1.8 s he leaves.
                    tCrouch = 0.25f + 0.08f * Mathf.Sin(rsT * 2);
                    lookAtPlayer = false;
                    if (rsT > 1.8f) Enter(ReemState.TakeOff);
                    break;
                }
                case ReemState.TakeOff: {
                    // The kick fires only in the first 0.05 s and only if he isn't already rising.
                    // Coming from Joy at 8 m/s it doesn't repeat the boing.
                    if (rsT < 0.05f && rVel.y < 0.5f) { rVel = Vector3.up * 8f; Sfx("r_boing", rPos, 0.8f, 1f); vSq += 6f; }
                    // Eases velocity toward 2 m/s up at 10 m/s². From a straight 8 m/s up this
                    // takes 0.6 s, matching the exit time.
                    rVel = Vector3.MoveTowards(rVel, Vector3.up * 2f, 10f * dt);
                    flap = true;
                    // The arm sweep starts at 0.12 s and completes at 0.52 s.
                    float held = Mathf.Clamp01((rsT - 0.12f) / 0.4f);
                    Pose(12, 55, 3.2f, -10, 0, 0);
                    Arms(20, Mathf.Lerp(58, -64, held), 12);
                    tLegTrail = 14; tKick = 0.5f;
                    tBody = 0;
                    exEyes = 1; exMouth = 1;
                    goalYaw = Yaw(head - rPos);
                    if (rsT > 0.6f) Enter(ReemState.Return);
                    break;
                }
                case ReemState.Return: {
                    Fly(follow, 14f, 18f, 2.2f, dt);
                    // He flaps when fast horizontally or moving more than 2 m/s vertically.
                    flap = n > 3f || Mathf.Abs(rVel.y) > 2f;
                    goalYaw = (n > 1.6f) ? Yaw(rVel) : Yaw(hf);
                    Pose(4f, 34f, 2.4f, 15f, 0.1f, 0f);
                    Body(-14, -74, 10, 0, 25, 0.3f, 0);
                    float back = (rPos - follow).magnitude;
                    // He arrives within 0.6 m, but not before 0.4 s. After 8 s he is snapped onto
                    // the follow point.
                    if (back < 0.6f && rsT > 0.4f) Enter(ReemState.Follow);
                    if (rsT > 8f) { rPos = follow; rVel = Vector3.zero; Enter(ReemState.Follow); }
                    break;
                }
                // ---- climb to the top, throw, then fall fast -----------------
                case ReemState.Climb: {
                    if (rTgt == null) { Enter(ReemState.Coast); break; }
                    // Over 0.7 s the steer direction turns from 25% up to straight up.
                    float q = Mathf.Clamp01(rsT / 0.7f);
                    Vector3 forward = new Vector3(rVel.x, 0, rVel.z);
                    // With almost no horizontal velocity, the head's forward stands in so
                    // normalized() has a direction.
                    if (forward.sqrMagnitude < 0.01f) forward = hf;
                    Vector3 pull = Vector3.Lerp(forward.normalized, Vector3.up, 0.25f + 0.75f * q);
                    Steer(pull, 10.5f, 150, 30, dt);
                    // When slow, he keeps his current yaw instead of one from a near-zero
                    // velocity.
                    goalYaw = n > 1.5f ? Yaw(rVel) : rYaw;
                    yawSm = 0.12f; lookAtPlayer = false; flap = true;
                    noAlign = true;
                    pitchAdd = -22f * q;
                    tTailA = 8; tTailF = 2.6f;
                    float lw = Mathf.Sin(now * 7f);
                    Pose(10, 52, 3.4f, 5f, 0, 0);
                    Arms(18f, -72f, 20f);
                    tLegTuck = 0.2f; tLegTrail = 10; tKick = 2.2f;
                    tBody = -6f + 3f * lw;
                    tTilt = 5f * lw;
                    tSplit = 0.1f;
                    exEyes = 2;
                    rLookSet = true; rLookAt = rPos + Vector3.up * 8f + forward.normalized * 2f;
                    rHoldY = -0.45f;
                    // Throws on reaching rTop or after 2.8 s, whichever comes first.
                    if (rPos.y >= rTop || rsT > 2.8f) Enter(ReemState.Throw);
                    break;
                }
                case ReemState.Throw: {
                    // a tiny hover to plant the throw, then one clean snap
                    rVel = Vector3.MoveTowards(rVel, Vector3.up * 3f, 14f * dt);
                    lookAtPlayer = false; noAlign = true; rSnap = true;
                    // th runs over 0.3 s and drives the arm from wind-up to release.
                    float th = Mathf.Clamp01(rsT / 0.3f);
                    Pose(30, 12, 2, -10, 0, 0);
                    Arms(Mathf.Lerp(18f, 30f, th), Mathf.Lerp(-72f, 70f, th), 8f);
                    tBody = Mathf.Lerp(-6f, -24f, th);
                    rLookSet = true; rLookAt = rPos + Vector3.up * 8f;
                    if (rsT > 0.16f && rJoint != null) {
                        // The references are copied first because the target fields are set to
                        // null at the end of this block.
                        Rigidbody tgb = rTgt; AIBrain brn = rBrainT;
                        ReemDropTarget();
                        // out, away from the player, up and hard
                        Vector3 flyOut = rPos - head; flyOut.y = 0;
                        flyOut = flyOut.sqrMagnitude > 0.01f ? flyOut.normalized : hf;
                        // 9 up and 11 away from the player horizontally: about 14.2 m/s at 39°
                        // elevation.
                        Vector3 dir = Vector3.up * 9f + flyOut * 11f;
                        if (brn != null) {
                            // Every NPC rigidbody gets the same velocity so the ragdoll leaves as
                            // one body, with random spin up to 7 rad/s.
                            foreach (Rigidbody ng in NpcRbs(brn))
                                { ng.velocity = dir; ng.angularVelocity = UnityEngine.Random.insideUnitSphere * 7f; }
                            TrackSmash(brn, NpcPelvis(brn), 7f, 1.3f);
                            ReleaseRagdoll(brn, 5f);
                        } else if (tgb != null) {
                            tgb.velocity = dir;
                        }
                        Sfx("r_throw", rPos, 1f, 1f);
                        SpawnFX("FX_Feathers", rPos, Quaternion.identity, 3f);
                        Buzz(RC, 0.1f, 0.5f); vSq += 5f;
                        rTgt = null; rBrainT = null;
                    }
                    // At 0.45 s anything still held is forgotten before coasting.
                    if (rsT > 0.45f) {
                        if (rTgt != null || rJoint != null) ForgetTarget();
                        Enter(ReemState.Coast);
                    }
                    break;
                }
                case ReemState.Coast: {
                    // ease down after the throw, keeping the forward he had
                    rVel += Physics.gravity * (0.55f * dt);
                    rVel.x *= 1f - 1.5f * dt; rVel.z *= 1f - 1.5f * dt;
                    noAlign = true;
                    pitchAdd = -30f * Mathf.Clamp01(rsT / 0.5f);
                    Pose(20, 6, 1.2f, -5, 0.4f, 0);
                    Arms(10f, 25f, 25f);
                    tLegTuck = 0.35f; tSplit = 0.25f; tBody = -6f;
                    exEyes = 1; exMouth = 1;
                    goalYaw = Yaw(head - rPos);
                    // He dives once falling faster than 1.2 m/s, or after 3 s.
                    if (rVel.y < -1.2f || rsT > 3f) { Sfx("r_dive", rPos, 0.9f, 1f); Enter(ReemState.Dive); }
                    break;
                }
                case ReemState.Dive: {
                    // fold, turn to the dive, headlong down at the player
                    rVel += Physics.gravity * (1.7f * dt);
                    if (rVel.y < -32f) rVel.y = -32f;
                    Vector3 toP = head - rPos; toP.y = 0;
                    Vector3 thr = toP.sqrMagnitude > 0.01f ? toP.normalized : hf;
                    // Adds 3 m/s² horizontally toward the player. If directly above him, the
                    // head's forward is used.
                    rVel += thr * (3f * dt);
                    goalYaw = Yaw(thr);
                    yawSm = 0.15f; lookAtPlayer = false;
                    noAlign = true;
                    // Pitch swings from −30° to 78° over 0.4 s.
                    pitchAdd = Mathf.Lerp(-30f, 78f, Mathf.Clamp01(rsT / 0.4f));
                    Pose(-12, 0, 0, 55, 0.85f, 0);
                    Arms(-20, -78f, 5f);
                    tLegTrail = 20; tBody = 0;
                    rLookSet = true; rLookAt = rPos + Vector3.down * 5f + thr * 3f;
                    float ground; bool got = GroundBelow(rPos, out ground);
                    float gap = rPos.y - ground; float spd = rVel.magnitude;
                    // Pulls out when the ground is within speed × 0.215 + 0.9 + rHip: at 20 m/s
                    // with hip 0.47, that is 5.67 m. Without ground, after 4 s groundY is taken as
                    // 3 m below.
                    if ((got && gap < spd * 0.215f + 0.9f + rHip) || rsT > 4f) {
                        groundY = got ? ground : (rPos.y - 3f);
                        Sfx("r_whoosh", rPos, 1f, 1f);
                        SpawnFX("FX_Feathers", rPos, Quaternion.identity, 2f);
                        vSq += 4f;
                        Enter(ReemState.Glide);
                    }
                    break;
                }
                case ReemState.Glide: {
                    // pull out low and head back to the player
                    float ground;
                    if (GroundBelow(rPos, out ground)) groundY = ground;
                    // Glide height is half of rHip plus 0.45 m above the ground.
                    float wantY = groundY + rHip * 0.5f + 0.45f;
                    Vector3 tgt = new Vector3(follow.x, wantY, follow.z);
                    Vector3 delta = tgt - rPos;
                    Vector3 hd = new Vector3(delta.x, 0, delta.z);
                    // A horizontal unit direction plus a vertical term of 0.9 × the height error,
                    // clamped to −0.55..0.9.
                    Vector3 steer = (hd.sqrMagnitude > 0.01f ? hd.normalized : hf)
                        + Vector3.up * Mathf.Clamp((wantY - rPos.y) * 0.9f, -0.55f, 0.9f);
                    Steer(steer, 13f, 330, 12f, dt);
                    // catch the slope rather than plough through it
                    if (rPos.y < wantY - 0.25f) { rPos.y = wantY - 0.25f; if (rVel.y < 0) rVel.y = 0; }
                    goalYaw = Yaw(rVel);
                    yawSm = 0.07f; tTailA = 6; tTailF = 2f; rollMul = 1.5f;
                    Pose(8, 5, 1, 28, 0.05f, 0);
                    Arms(-10f, -70f, 8f);
                    tLegTrail = 34; tBody = 8;
                    exEyes = 1; exMouth = 1;
                    // Returns once within 2.6 m after 0.45 s, or after 5 s.
                    if ((hd.magnitude < 2.6f && rsT > 0.45f) || rsT > 5f) {
                        Sfx("r_chirp", rPos, 0.5f, 1.2f);
                        Enter(ReemState.Return);
                    }
                    break;
                }
            }

            // ---- motion out of that ------------------------------------
            if (!noMove) rPos += rVel * dt;
            // Acceleration is the change since last tick. rPrevVel must be updated after this
            // line, or acceleration reads zero.
            Vector3 rAcc = (rVel - rPrevVel) / Mathf.Max(dt, 0.001f);
            rPrevVel = rVel;
            rYaw = Mathf.SmoothDampAngle(rYaw, goalYaw, ref rYawVel, yawSm);
            Quaternion yq = Quaternion.Euler(0, rYaw, 0);
            // Velocity and acceleration in the yawed frame: z is forward, x is sideways.
            Vector3 rel = Quaternion.Inverse(yq) * rVel;
            Vector3 acc = Quaternion.Inverse(yq) * rAcc;
            rLv = noMove ? Vector3.zero : rel;
            // 4° per m/s of forward speed, clamped −12..42: 5 m/s gives 20°. noAlign drops this
            // part but keeps pitchAdd. noMove zeroes both.
            float targPitch = noMove ? 0f : (noAlign ? 0f : Mathf.Clamp(rel.z * 4f, -12f, 42f)) + pitchAdd;
            // Glide eases pitch faster, 9 against 5.
            rPitch = Ease(rPitch, targPitch, rs == ReemState.Glide ? 9f : 5f, dt);
            float targRoll = noMove ? 0f
                : Mathf.Clamp((-acc.x * 2.2f - rel.x * 2f) * rollMul, -50f, 50f);
            rRoll = Ease(rRoll, targRoll, 4f, dt);
            rBarrel = 0f;
            rSpin = 0f;
            // squash & stretch that restarts from wherever the motion left it
            Spr(ref cSq, ref vSq, tSq, 20f, 0.3f, dt);
            // keepV = 1/√cSq preserves volume: at 0.74, x and z become 1.16, and 0.74 × 1.16² ≈ 1.
            cSq = Mathf.Clamp(cSq, 0.6f, 1.4f);
            float keepV = 1f / Mathf.Sqrt(cSq);
            rPivot.localScale = new Vector3(keepV, cSq, keepV);
            // A wing bob of up to 5 cm, scaled by cAmp/30 and the warped phase. Zero while
            // standing.
            float wing = noMove ? 0f : 0.05f * (cAmp / 30f) * Mathf.Sin(2f * Mathf.PI * Warp(wPh) - 0.6f);
            // Standing or a landed skid sinks him by rHip × (squash deficit + 0.13 × crouch): cSq
            // 0.74 with no crouch gives 0.26 × rHip.
            float landSink = (noMove || (rs == ReemState.Skid && skidDown))
                ? -rHip * (1f - cSq + 0.13f * Mathf.Clamp01(cCrouch)) : 0f;
            rPivot.position = rPos + Vector3.up * (wing + landSink);
            // Yaw is applied first, then pitch and roll in the yawed frame.
            rPivot.rotation = Quaternion.Euler(0f, rYaw, 0f) * Quaternion.Euler(rPitch, 0f, rRoll);

            // the legs chase his acceleration on a spring
            legSwingV += (-legSwing * 40f - legSwingV * 6f + acc.z * 2.2f) * dt;
            legSwing += legSwingV * dt;
            legSwing = Mathf.Clamp(legSwing, -35f, 35f);
            // A blink shows only when the state left the eyes at index 0.
            if (blinkHold > 0f) { blinkHold -= dt; if (exEyes == 0) exEyes = 2; }
            // Each group is called with true only for the index the state chose.
            FaceSet(fEyeO, exEyes == 0); FaceSet(fEyeH, exEyes == 1); FaceSet(fEyeB, exEyes == 2);
            FaceSet(fMouS, exMouth == 0); FaceSet(fMouO, exMouth == 1);
            rFlapSfx = flap;
            // The pose must be final before AnimateReem. CarryUpdate runs after the pivot has
            // moved.
            AnimateReem(dt, head);
            CarryUpdate();
            ReemFX(dt, AimR());
        }
    }
}
