// Plain stand-in for the game's own NPC types (brain, behaviour, hit points, puppet muscles), written from the mod's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Il2CppSLZ.Marrow.AI
{
    // Sits on the NPC root, next to its PuppetMaster.
    public class AIBrain : MonoBehaviour
    {
        public bool isDead;
        public PuppetMaster puppetMaster;
        public AIBehaviour behaviour;

        // The game's death handling: the puppet goes limp.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDeath()
        {
            if (puppetMaster != null) puppetMaster.SetMuscleWeightsRecursive(0, 0f, 0f, 1f, 0f);
        }
    }

    public class AIBehaviour : MonoBehaviour { public NpcHealth health; }

    // The NPC's hit points; the host links it to its brain.
    public class NpcHealth
    {
        public float maxHitPoints = 100f, curHitPoints = 100f;
        internal AIBrain brain;
        internal readonly List<Attack> attacks = new List<Attack>();
        bool Dead => brain != null ? brain.isDead : curHitPoints <= 0f;

        public void TakeDamage(int m, Attack attack)
        {
            if (attack == null || Dead) return;
            attacks.Add(attack);
            curHitPoints -= attack.damage;
            if (curHitPoints <= 0f) Kill();
        }

        public void Kill()
        {
            curHitPoints = 0f;
            if (brain == null || brain.isDead) return;
            brain.isDead = true;
            brain.OnDeath();
        }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class MuscleProps { public float muscleWeight = 1f, pinWeight = 1f, muscleDamper = 1f; }

    // One body part: a dynamic Rigidbody on `transform`; restLocal is its rest position in the NPC root's local space.
    public class Muscle
    {
        public Transform transform;
        public MuscleProps props = new MuscleProps();
        internal Vector3 restLocal;
        internal Rigidbody Body => transform != null ? transform.GetComponent<Rigidbody>() : null;
    }

    // On the NPC root. Muscle 0 is the pelvis. Muscle bodies should not be parented under each other.
    public class PuppetMaster : MonoBehaviour
    {
        public Il2CppReferenceArray<Muscle> muscles;

        public void SetMuscleWeightsRecursive(int muscleIndex, float muscleWeight, float pinWeight, float mappingWeight, float muscleDamper)
        {
            if (muscles == null) return;
            for (int i = Mathf.Max(0, muscleIndex); i < muscles.Length; i++)
            {
                var m = muscles[i]; if (m == null) continue;
                var p = m.props ??= new MuscleProps();
                p.muscleWeight = muscleWeight; p.pinWeight = pinWeight; p.muscleDamper = muscleDamper;
            }
        }

        internal float Weight => muscles != null && muscles.Length > 0 && muscles[0]?.props != null ? muscles[0].props.muscleWeight * muscles[0].props.pinWeight : 0f;
        internal bool Pinned { get { var b = GetComponent<Il2CppSLZ.Marrow.AI.AIBrain>(); return Weight > 0.01f && (b == null || !b.isDead); } }

        // The puppet's physics; the host calls it every fixed step before the physics step.
        internal void Step(float dt)
        {
            if (dt <= 0f || muscles == null || muscles.Length == 0 || muscles[0] == null) return;
            int n = muscles.Length;
            var rbs = new Rigidbody[n];
            for (int i = 0; i < n; i++) rbs[i] = muscles[i]?.Body;
            var root = transform;
            if (Pinned)
            {
                // Holds the pose: every body's velocity is pulled toward its rest spot under the root.
                float k = Mathf.Clamp01(0.5f * Weight);
                for (int i = 0; i < n; i++)
                {
                    var rb = rbs[i]; if (rb == null || rb.isKinematic) continue;
                    Vector3 want = (root.TransformPoint(muscles[i].restLocal) - rb.position) / dt;
                    rb.velocity = Vector3.Lerp(rb.velocity, want, k) - (rb.useGravity ? Physics.gravity * (dt * Mathf.Clamp01(Weight)) : Vector3.zero);
                }
                return;
            }
            var pel = rbs[0]; if (pel == null) return;
            // Ragdoll: bodies are free, but each stays at its rest distance from the pelvis (a rigid link, mass-weighted).
            float wp = InvMass(pel);
            for (int i = 1; i < n; i++)
            {
                var rb = rbs[i]; if (rb == null || muscles[i] == null) continue;
                float wi = InvMass(rb); if (wi + wp <= 0f) continue;
                Vector3 off = root.TransformVector(muscles[i].restLocal - muscles[0].restLocal);
                float rest = off.magnitude;
                Vector3 d = rb.position - pel.position; float len = d.magnitude;
                Vector3 dir = len > 1e-5f ? d / len : rest > 1e-5f ? off / rest : Vector3.up;
                Vector3 corr = dir * ((len - rest) / (wi + wp));
                if (wi > 0f) rb.position = rb.position - corr * wi;
                if (wp > 0f) pel.position = pel.position + corr * wp;
                float sep = Vector3.Dot(rb.velocity - pel.velocity, dir);
                Vector3 imp = dir * (sep / (wi + wp));
                if (wi > 0f) rb.velocity = rb.velocity - imp * wi;
                if (wp > 0f) pel.velocity = pel.velocity + imp * wp;
            }
            // The root follows the pelvis, never below the ground; the bodies keep their world placement.
            Vector3 pp = pel.position;
            Vector3 to = new Vector3(pp.x, Mathf.Max(0f, pp.y - muscles[0].restLocal.y), pp.z);
            if ((to - root.position).sqrMagnitude < 1e-12f) return;
            var keep = new List<(Transform t, int depth, Vector3 p, Quaternion r)>();
            for (int i = 0; i < n; i++)
            {
                var t = muscles[i]?.transform;
                if (t == null || t == root || !t.IsChildOf(root)) continue;
                int depth = 0; for (var q = t; q != null; q = q.parent) depth++;
                keep.Add((t, depth, t.position, t.rotation));
            }
            root.position = to;
            keep.Sort((a, b) => a.depth.CompareTo(b.depth));
            foreach (var k in keep) k.t.SetPositionAndRotation(k.p, k.r);
        }

        static float InvMass(Rigidbody rb) => rb.isKinematic ? 0f : 1f / (rb.mass > 1e-6f ? rb.mass : 1f);
    }
}
