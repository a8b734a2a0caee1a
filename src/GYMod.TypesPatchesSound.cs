/*
 * Relays game events into the single GYMod instance and holds that instance's shared state, the
 * tendril physics step and a pooled 3D sound system. The Harmony patches forward avatar stat
 * computation, NPC death, rig late update and scene boot, and the death, late-update and collision
 * relays check GYMod.I and swallow exceptions so the game's own method still finishes. SetupSfx
 * must run before Sfx or SfxAmbient can play anything: it fills the clip table, starts the breath
 * loop and records the foot baselines that SfxAmbient updates every frame. TendrilFixed reads the
 * tendril mode field tm and the grab and grapple fields to choose which physics to apply.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GraveyardMod
{
    /// <summary>
    /// Pairs two downs that arrive within a time window, and each detector keeps its own last time.
    /// </summary>
    public class DoubleTap
    {
        /// <summary>
        /// Starting at -10 keeps a first down at any game time of zero or more from pairing with
        /// the default 0.42 s window.
        /// </summary>
        float last = -10f;

        /// <summary>
        /// Example: a down at 1.0 stores 1.0 and returns false, and a down at 1.3 is 0.3 later, so
        /// it returns true and resets last, meaning a down at 1.5 starts a new pair instead of
        /// pairing again.
        /// </summary>
        public bool Feed(bool down, float now, float win = 0.42f)
        {
            if (!down) return false;
            if (now - last < win) { last = -10f; return true; }
            // A down outside the window becomes the first half of the next possible pair.
            last = now; return false;
        }
    }

    /// <summary>
    /// Runs after the avatar's base stats are computed and passes the avatar to the static
    /// BoostStats, with no null check or try here.
    /// </summary>
    [HarmonyPatch(typeof(Il2CppSLZ.VRMK.Avatar), nameof(Il2CppSLZ.VRMK.Avatar.ComputeBaseStats))]
    static class PatchStats { static void Postfix(Il2CppSLZ.VRMK.Avatar __instance) { GYMod.BoostStats(__instance); } }

    [HarmonyPatch(typeof(AIBrain), nameof(AIBrain.OnDeath))]
    static class PatchDeath { static void Postfix(AIBrain __instance) { try { if (GYMod.I != null) GYMod.I.OnNpcDeath(__instance); } catch { } } }

    /// <summary>
    /// Postfix placement means PostLate sees the rig after the game's own LateUpdate for that
    /// frame.
    /// </summary>
    [HarmonyPatch(typeof(RigManager), nameof(RigManager.LateUpdate))]
    static class PatchLate { static void Postfix(RigManager __instance) { try { if (GYMod.I != null) GYMod.I.PostLate(__instance); } catch { } } }

    [HarmonyPatch(typeof(SceneBootstrapper_Bonelab), nameof(SceneBootstrapper_Bonelab.Start))]
    static class PatchBoot
    {
        /// <summary>
        /// Runs before the bootstrapper's Start and replaces both level crate references with
        /// GYMod.HUB, so whichever of the two Start uses leads to the same level.
        /// </summary>
        static void Prefix(SceneBootstrapper_Bonelab __instance)
        {
            try
            {
                // Only an existing pHub set to false skips the redirect, so a null pHub still
                // redirects.
                if (GYMod.pHub != null && !GYMod.pHub.Value) return;
                __instance.VoidG114CrateRef = new LevelCrateReference(GYMod.HUB);
                __instance.MenuHollowCrateRef = new LevelCrateReference(GYMod.HUB);
                MelonLogger.Msg("[Graveyard] Booting straight into the BONELAB Hub");
            }
            catch (Exception e) { MelonLogger.Error("[Graveyard] hub skip failed: " + e); }
        }
    }

    public class GYPunchSensor : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop needs this IntPtr constructor to wrap native instances of a managed
        /// MonoBehaviour type.
        /// </summary>
        public GYPunchSensor(IntPtr ptr) : base(ptr) { }
        public void OnCollisionEnter(Collision c) { try { if (GYMod.I != null) GYMod.I.OnHandCollision(c); } catch { } }
    }

    public partial class GYMod : MelonMod
    {
        /// <summary>
        /// Twenty-one bone names kept in one readonly static table.
        /// </summary>
        static readonly string[] RN = new string[]
        {
            "Reem_Root","Reem_Body","Reem_Neck","Reem_Head","Reem_Halo",
            "Reem_UpperArm_R","Reem_Forearm_R","Reem_UpperArm_L","Reem_Forearm_L",
            "Reem_WingRoot_A","Reem_WingWrist_A","Reem_WingRoot_B","Reem_WingWrist_B",
            "Reem_Thigh_R","Reem_Shin_R","Reem_Thigh_L","Reem_Shin_L",
            "Reem_Tail_1","Reem_Tail_2","Reem_Tail_3","Reem_Tail_4"
        };

        class RagRec { public AIBrain b; public float until, mw, damp; }
        class Thrown { public AIBrain b; public Rigidbody rb; public float until, lastSpeed, frac; }

        class MatRec { public Material m; public Color em, col; public int kind; public bool tendril; }
        /// <summary>
        /// Each of the three slots in every array belongs to the bone at the same index of b.
        /// </summary>
        class Finger
        {
            public int input;
            public Transform[] b = new Transform[3];
            public Quaternion[] rest = new Quaternion[3];
            public Vector3[] ax = new Vector3[3];
            public Vector3[] ax2 = new Vector3[3];
            public float[] max = new float[3];
        }
        class HandRig
        {
            public bool left, ok;
            public Transform fore, upper, hand, ph;
            public Vector3 fingerLocal;
            public Vector3 calib;
            public bool shotOpen, shotFist;
            public List<Finger> fingers = new List<Finger>();
            public float[] curl = new float[4];
        }

        enum ReemState { Follow, Swoop, Arc, Skid, Present, Joy, Sad, TakeOff, Return, Climb, Throw, Coast, Dive, Glide }
        enum TendrilMode { Idle, Ready, Shoot, Grab, Grapple, Fan }

        readonly Quaternion[] tlRest = new Quaternion[4];
        readonly Vector3[] tlDir = new Vector3[4];
        readonly float[] tlLen = new float[4];
        /// <summary>
        /// Five points, one more than the four segment entries, with tlp holding current and tlpp
        /// previous positions.
        /// </summary>
        readonly Vector3[] tlp = new Vector3[5], tlpp = new Vector3[5], tlRestL = new Vector3[5];

        float rHip = 0.47f;

        /// <summary>
        /// Five chains of five bones, with four segments between them in cDir and cLen.
        /// </summary>
        readonly Transform[,] cb = new Transform[5, 5];
        readonly Quaternion[,] cRest = new Quaternion[5, 5];
        readonly Vector3[,] cDir = new Vector3[5, 4];
        readonly float[,] cLen = new float[5, 4];
        readonly Vector3[,] cp = new Vector3[5, 5], cpp = new Vector3[5, 5], cRestL = new Vector3[5, 5];
        readonly float[,] cH = new float[4, 5];
        float tremT = 2f, idleT = 4f, skidDec = 15f, blinkT = 3f;

        int NC = 3;

        /// <summary>
        /// Seven begin and end transform pairs, each with matching rest, position, velocity and
        /// length slots.
        /// </summary>
        readonly Transform[] colB = new Transform[7], colE = new Transform[7];
        readonly Quaternion[] colRest = new Quaternion[7];
        readonly Vector3[] colP = new Vector3[7], colV = new Vector3[7];
        readonly float[] colLen = new float[7];

        readonly Dictionary<string, Transform> boneByName = new Dictionary<string, Transform>();
        readonly List<GameObject> spawned = new List<GameObject>();
        float lastPostLate = -10f;
        readonly Dictionary<string, float> errT = new Dictionary<string, float>();
        /// <summary>
        /// Starts as an empty array, not null, so it can be looped over before it is first filled.
        /// </summary>
        AIBrain[] brainCache = new AIBrain[0];
        float brainT = -10f;
        readonly List<RagRec> rags = new List<RagRec>();
        readonly List<Thrown> thrown = new List<Thrown>();
        /// <summary>
        /// Separate detectors keep presses on different buttons from pairing with each other.
        /// </summary>
        readonly DoubleTap dtY = new DoubleTap(), dtB = new DoubleTap(), dtStick = new DoubleTap(), dtX = new DoubleTap(), dtRS = new DoubleTap();
        readonly List<MatRec> mats = new List<MatRec>();
        readonly List<Renderer> matR = new List<Renderer>();
        readonly List<Il2CppReferenceArray<Material>> matOrig = new List<Il2CppReferenceArray<Material>>();
        readonly List<ParticleSystem> leaks = new List<ParticleSystem>();
        float jumpOrig = -1f;
        readonly List<Rigidbody> playerRbs = new List<Rigidbody>();
        readonly List<Collider> playerCols = new List<Collider>();
        float dbgSwapAt = -1f, dbgT0 = -1f;
        string dbgLast = "";
        readonly List<SkinnedMeshRenderer> hbSmr = new List<SkinnedMeshRenderer>();
        readonly List<Il2CppReferenceArray<Transform>> hbOrig = new List<Il2CppReferenceArray<Transform>>();

        /// <summary>
        /// Two sides of four bones each, joined by three segments, and dOK holds one flag per side.
        /// </summary>
        readonly Transform[,] db = new Transform[2, 4];
        readonly Quaternion[,] dRest = new Quaternion[2, 4];
        readonly Vector3[,] dDir = new Vector3[2, 3];
        readonly float[,] dLen = new float[2, 3];
        readonly Vector3[,] dp = new Vector3[2, 4], dpp = new Vector3[2, 4];
        readonly bool[] dOK = new bool[2];
        float rHoldY = -0.3f, cSq = 1f, tSq = 1f;
        readonly List<Rigidbody> cRbs = new List<Rigidbody>();
        readonly List<bool> cKin = new List<bool>(), cDet = new List<bool>();

        float tTailA = 13f, tTailF = 0.9f, cTailA = 13f, cTailF = 0.9f;

        readonly Transform[] tb = new Transform[6];
        readonly Quaternion[] tRest = new Quaternion[6];
        readonly Vector3[] tDir = new Vector3[6];
        readonly Vector3[] tRestLP = new Vector3[6];
        readonly float[] tLen = new float[6], tCur = new float[6];
        readonly float[] tCum = new float[N];
        readonly Vector3[] tp = new Vector3[N], tpp = new Vector3[N], tRestL = new Vector3[N], tTgt = new Vector3[N];
        readonly Transform[] claws = new Transform[3];
        readonly Vector3[] clawAx = new Vector3[3];
        readonly Quaternion[] clawRest = new Quaternion[3];
        float tStretch = 1f, tStretchT = 1f;
        Vector3 aimNormal = Vector3.up;
        float whipT = -10f;

        readonly Dictionary<string, Transform> proxy = new Dictionary<string, Transform>();
        readonly List<FLim> flim = new List<FLim>();
        class FLim { public Transform b; public Quaternion rest; public float max; }

        class Soul { public GameObject go; public Vector3 pos, vel; public float age, ang, rad, hgt, life; public int phase; public bool ambient; }
        readonly List<Soul> souls = new List<Soul>();
        float ambientT = 20f;
        readonly Queue<KeyValuePair<string, Func<Vector3[]>>> recQ = new Queue<KeyValuePair<string, Func<Vector3[]>>>();
        float rBarrelT = -1f;
        bool lookAtPlayer = true;
        /// <summary>
        /// Keyed by native pointer, so all bodies of one NPC share a single fan cooldown in
        /// TendrilFixed.
        /// </summary>
        readonly Dictionary<nint, float> fanHit = new Dictionary<nint, float>();
        /// <summary>
        /// Filled by SetupSfx with one entry per child name, and the pool is capped at 14 sources
        /// by Sfx.
        /// </summary>
        readonly Dictionary<string, AudioClip> sfxClips = new Dictionary<string, AudioClip>();
        readonly List<AudioSource> sfxPool = new List<AudioSource>();
        float jawPrevT = -1f, growlT = 12f, sfxVol = 1f;
        /// <summary>
        /// One entry per foot, index 0 left and 1 right, heights measured relative to root.
        /// </summary>
        readonly float[] stepBase = new float[2];
        readonly bool[] stepUp = new bool[2];

        /// <summary>
        /// Runs per physics step: Grab steers an anchor body toward the aim point, Grapple pulls
        /// the player's bodies along a shrinking rope, and Fan moves a shield and shoves whatever
        /// it sweeps through. It does nothing while the forearm or hand is missing.
        /// </summary>
        void TendrilFixed(float dt)
        {
            if (foreL == null || handL == null) return;
            Vector3 dir = (handL.position - foreL.position).normalized;
            if (tm == TendrilMode.Grab && gAnchorRb != null)
            {
                Vector3 hand = rm.physicsRig.leftHand.rb.position;
                Vector3 aim = AimDirL();
                float trig = 1f;
                try { if (LC != null) trig = LC.GetPrimaryInteractionButtonAxis(); } catch { }
                // Aim angular speed in rad/s, and the dt floor keeps a zero step from dividing by
                // zero.
                float angVel = Vector3.Angle(gPrevAim, aim) * Mathf.Deg2Rad / Mathf.Max(dt, 0.0001f);
                gPrevAim = aim;
                // Exponential smoothing: at dt 0.0111 the factor is 1-exp(-0.1), about 0.095 of
                // the gap per step.
                gSwing = Mathf.Lerp(gSwing, angVel, 1f - Mathf.Exp(-9f * dt));
                // Swing above 1.5 rad/s lengthens the hold, so a smoothed 2.5 gives (1.0)*1.6 =
                // 1.6, capped at 1.4 in hand mode or 5 otherwise.
                float ext = Mathf.Clamp((gSwing - 1.5f) * 1.6f, 0f, gHand ? 1.4f : 5f);
                // Extension grows at rate 5 but shrinks at 1.6, so a fast swing reaches out
                // quickly and eases back slowly.
                gExt = Mathf.Lerp(gExt, ext, 1f - Mathf.Exp(-(ext > gExt ? 5f : 1.6f) * dt));
                // Squeezing the trigger shortens the hold: outside hand mode, 0.6 or less gives
                // 3.2, 0.93 or more gives 1.05, and 0.765 gives 2.125.
                float hold = gHand
                    ? Mathf.Lerp(gHandHold, 0.55f, Mathf.InverseLerp(0.35f, 0.95f, trig))
                    : Mathf.Lerp(3.2f, 1.05f, Mathf.InverseLerp(0.6f, 0.93f, trig));
                gHold = Mathf.Lerp(gHold, hold + gExt, 1f - Mathf.Exp(-4.5f * dt));
                // With the right hand holding the grabbed body and gShoot above 0.4, the grab ends
                // and the anchor is not moved this step.
                if (gShoot > 0.4f && gRb != null && PlayerHoldsRight(gRb)) { EndGrab(false); return; }
                Vector3 target = hand + aim * gHold + (gHand ? Vector3.zero : Vector3.up * 0.1f);
                if (gHand)
                {
                    // Semi-implicit spring with stiffness 110 and damping 9 (ratio about 0.43), so
                    // the target overshoots a little, and it snaps back when more than 3 units
                    // off.
                    gSpringV += ((target - gSpring) * 110f - gSpringV * 9f) * dt;
                    gSpring += gSpringV * dt;
                    if ((gSpring - target).sqrMagnitude > 9f) { gSpring = target; gSpringV = Vector3.zero; }
                    target = gSpring;
                }
                // Velocity comes from position change because the anchor is driven by
                // MovePosition, not by forces.
                gAnchorVel = (target - gPrevAnchor) / dt;
                gPrevAnchor = target;
                gAnchorRb.MovePosition(target);
                return;
            }
            if (tm == TendrilMode.Grapple)
            {
                Rigidbody handRb = rm.physicsRig.leftHand.rb;
                Rigidbody pelvis = rm.physicsRig.torso.rbPelvis;
                Vector3 toPoint = gpPoint - handRb.position;
                float dist = toPoint.magnitude;
                // Within 5 cm no force is applied, which also avoids dividing by a near-zero
                // distance.
                if (dist > 0.05f)
                {
                    Vector3 n = toPoint / dist;
                    // The rope reels in 7 units per second down to a floor of 1, so the stretch
                    // keeps growing until the player closes the gap.
                    gpLen = Mathf.Max(1f, gpLen - 7f * dt);
                    float stretch = dist - gpLen;
                    float vAlong = Vector3.Dot(pelvis.velocity, n);
                    Vector3 acc = Vector3.zero;
                    // n points toward the point, so a negative vAlong means moving away and adds
                    // damping pull, and stretch 0.5 with vAlong -1 gives 27.5+7 = 34.5.
                    if (stretch > 0f) acc += n * (stretch * 55f - Mathf.Min(vAlong, 0f) * 7f);
                    // Cancels 60% of gravity when taut or within 0.4 of taut, and 20% when
                    // slacker.
                    acc += -Physics.gravity * (stretch > -0.4f ? 0.6f : 0.2f);
                    acc = Vector3.ClampMagnitude(acc, 48f);
                    // Acceleration mode gives every non-kinematic player body the same
                    // acceleration whatever its mass.
                    foreach (Rigidbody rb in playerRbs)
                        if (rb != null && !rb.isKinematic) rb.AddForce(acc, ForceMode.Acceleration);
                }
            }
            else if (tm == TendrilMode.Fan && shieldRb != null)
            {
                Vector3 center = handL.position + dir * 0.55f;
                shieldRb.MovePosition(center);
                shieldRb.MoveRotation(Quaternion.LookRotation(dir));
                // Searches 1.7 around a point 0.55 ahead of the hand, on all layers, ignoring
                // triggers.
                Il2CppReferenceArray<Collider> hits = Physics.OverlapSphere(center, 1.7f, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider col = hits[i];
                    if (col == null) continue;
                    Rigidbody rb = col.attachedRigidbody;
                    if (rb == null || rb.isKinematic || IsSelf(rb)) continue;
                    Vector3 rel = rb.worldCenterOfMass - center;
                    float along = Vector3.Dot(rel, dir);
                    // Keeps only bodies within 0.5 of the plane through the center across the arm,
                    // a slab one unit thick.
                    if (Mathf.Abs(along) > 0.5f) continue;
                    AIBrain brain = rb.GetComponentInParent<AIBrain>();
                    nint key = brain != null ? brain.Pointer : rb.Pointer;
                    // Each NPC or loose body is hit at most once per 0.22 s.
                    if (fanHit.TryGetValue(key, out float prev) && now - prev < 0.22f) continue;
                    fanHit[key] = now;
                    Vector3 radial = rel - along * dir;
                    float radLen = radial.magnitude;
                    // A body exactly on the arm axis has no radial direction, so it is pushed
                    // upward instead.
                    Vector3 outDir = radLen > 0.001f ? radial / radLen : Vector3.up;
                    // Swirl around the arm (8), forward (6), outward (3) and up (2), so hits spin
                    // away rather than only flying straight.
                    Vector3 push = Vector3.Cross(dir, outDir) * 8f + dir * 6f + outDir * 3f + Vector3.up * 2f;
                    if (brain != null)
                    {
                        Ragdoll(brain, 2.5f);
                        Damage(brain, 0.45f, center, push.normalized);
                        TrackSmash(brain, NpcPelvis(brain), 3f, 0.8f);
                        // VelocityChange gives every NPC body the same speed change whatever its
                        // mass, which keeps the ragdoll together.
                        foreach (Rigidbody nrb in NpcRbs(brain)) nrb.AddForce(push, ForceMode.VelocityChange);
                        Buzz(LC, 0.08f, 0.7f);
                    }
                    else rb.AddForce(push, ForceMode.VelocityChange);
                    SpawnFX("FX_Impact", rb.worldCenterOfMass, Quaternion.identity, 1.5f);
                }
            }
        }

        /// <summary>
        /// Reloads sound state from scratch. When the bank is missing or volume is zero it returns
        /// with an empty clip table, which makes Sfx and SfxAmbient do nothing.
        /// </summary>
        void SetupSfx()
        {
            sfxClips.Clear();
            sfxPool.Clear();
            breathSrc = null;
            jawAnim = null;
            jawPrevT = -1f;
            growlT = UnityEngine.Random.Range(8f, 16f);
            // Volume is clamped to 0..2 and falls back to 1 if the setting can't be read.
            try { sfxVol = Mathf.Clamp(pSfxVol.Value, 0f, 2f); } catch { sfxVol = 1f; }
            Transform bank = Bn("GY_SFX");
            if (bank == null || sfxVol <= 0f) return;
            for (int i = 0; i < bank.childCount; i++)
            {
                Transform ch = bank.GetChild(i);
                AudioSource src = ch.GetComponent<AudioSource>();
                // A later child with the same name overwrites the earlier clip, and the bank's own
                // sources are stopped so only pooled sources play.
                if (src != null && src.clip != null) { sfxClips[ch.name] = src.clip; src.Stop(); }
            }
            Transform jaw = Bn("GY_Jaw");
            if (jaw != null) jawAnim = jaw.GetComponent<Animator>();
            if (headB != null && sfxClips.ContainsKey("gy_breath"))
            {
                GameObject go = new GameObject("GY_Breath");
                go.transform.SetParent(headB, false);
                spawned.Add(go);
                breathSrc = go.AddComponent<AudioSource>();
                SrcDefaults(breathSrc);
                breathSrc.clip = sfxClips["gy_breath"];
                breathSrc.loop = true;
                breathSrc.volume = 0.16f * sfxVol;
                breathSrc.Play();
            }
            if (lF != null && rF != null)
            {
                // Baselines start from the current foot heights so SfxAmbient doesn't fire a step
                // on the first frame.
                stepBase[0] = lF.position.y - root.position.y;
                stepBase[1] = rF.position.y - root.position.y;
            }
            LoggerInstance.Msg("[GY] sounds loaded: " + sfxClips.Count);
        }

        /// <summary>
        /// Full volume within 1.5, linear fade to silence at 45, and no Doppler pitch shift.
        /// </summary>
        static void SrcDefaults(AudioSource s)
        {
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 1.5f;
            s.maxDistance = 45f;
            s.dopplerLevel = 0f;
            s.spread = 40f;
        }

        public void Sfx(string name, Vector3 pos, float vol = 1f, float pitch = 1f)
        {
            try
            {
                // Unknown names, a null clip or zero master volume play nothing.
                if (sfxVol <= 0f || !sfxClips.TryGetValue(name, out AudioClip clip) || clip == null) return;
                AudioSource src = null;
                for (int i = 0; i < sfxPool.Count; i++)
                {
                    AudioSource s = sfxPool[i];
                    if (s != null && !s.isPlaying) { src = s; break; }
                }
                // Reuses an idle source first. Otherwise it adds a new one up to 14 sources,
                // and after that it cuts off the next source in round-robin order.
                if (src == null)
                {
                    // Destroyed sources are dropped before counting, so they don't use up the
                    // 14-source cap.
                    sfxPool.RemoveAll(x => x == null);
                    if (sfxPool.Count < 14)
                    {
                        GameObject go = new GameObject("GY_Snd");
                        spawned.Add(go);
                        src = go.AddComponent<AudioSource>();
                        SrcDefaults(src);
                        sfxPool.Add(src);
                    }
                    else
                    {
                        sfxNext = (sfxNext + 1) % sfxPool.Count;
                        src = sfxPool[sfxNext];
                        src.Stop();
                    }
                }
                src.transform.position = pos;
                src.clip = clip;
                // Scaled volume is clamped to 1, so a master of 2 only lifts quieter calls: 0.55*2
                // = 1.1 plays at 1.
                src.volume = Mathf.Clamp01(vol * sfxVol);
                src.pitch = pitch;
                src.Play();
            }
            catch (Exception e) { Err("Sfx", e); }
        }

        void SfxAmbient(float dt)
        {
            // An empty clip table, meaning sound is off or not loaded, skips both jaw sounds and
            // footsteps.
            if (sfxClips.Count == 0 || headB == null) return;
            Vector3 hp = headB.position;
            if (jawAnim != null)
            {
                // The fraction of the jaw clip's loop is mapped to 0..11, and sounds fire on marks
                // crossed since the last frame.
                float t = Mathf.Repeat(jawAnim.GetCurrentAnimatorStateInfo(0).normalizedTime, 1f) * 11f;
                // Skips frames where t went backward (a loop wrap) or jumped 0.5 or more, so a
                // wrap or stall doesn't fire a burst, and -1 makes the first frame only record t.
                if (jawPrevT >= 0f && t > jawPrevT && t - jawPrevT < 0.5f)
                {
                    for (int k = 1; k <= 9; k++)
                    {
                        // Nine clacks between about 4.69 and 5.42, louder toward the middle: k=5
                        // falls at 5.055 with volume 0.55.
                        float mark = 4.6f + k / 11f;
                        if (jawPrevT < mark && t >= mark)
                            Sfx("gy_clack", hp, 0.3f + 0.25f * Mathf.Sin(Mathf.PI * k / 10f), UnityEngine.Random.Range(0.92f, 1.12f));
                    }
                    if (jawPrevT < 8.25f && t >= 8.25f) Sfx("gy_growl", hp, 0.55f, UnityEngine.Random.Range(0.85f, 1f));
                    if (jawPrevT < 9.58f && t >= 9.58f) Sfx("gy_clack", hp, 0.9f, 0.8f);
                }
                jawPrevT = t;
            }
            else
            {
                growlT -= dt;
                if (growlT <= 0f)
                {
                    // Without a jaw animator, growls come at random 14-30 s gaps after a first
                    // 8-16 s wait.
                    growlT = UnityEngine.Random.Range(14f, 30f);
                    Sfx("gy_growl", hp, 0.5f, UnityEngine.Random.Range(0.85f, 1.05f));
                }
            }
            if (lF != null && rF != null && root != null)
            {
                stepCool -= dt;
                for (int f = 0; f < 2; f++)
                {
                    Transform foot = f == 0 ? lF : rF;
                    float h = foot.position.y - root.position.y;
                    // The baseline follows a drop at once but rises only 0.05 per second, so a
                    // raised foot doesn't become the new floor.
                    stepBase[f] = h < stepBase[f] ? h : Mathf.MoveTowards(stepBase[f], h, 0.05f * dt);
                    // A lift of more than 7 cm arms the foot, and coming back within 2.5 cm of the
                    // baseline counts as a landing.
                    if (h > stepBase[f] + 0.07f) stepUp[f] = true;
                    else if (stepUp[f] && h < stepBase[f] + 0.025f)
                    {
                        stepUp[f] = false;
                        if (stepCool <= 0f)
                        {
                            // The 0.16 s cooldown is shared by both feet, so two near-simultaneous
                            // landings play one step.
                            stepCool = 0.16f;
                            Sfx("gy_step", foot.position, 0.55f, UnityEngine.Random.Range(0.88f, 1.1f));
                        }
                    }
                }
            }
        }
    }
}
