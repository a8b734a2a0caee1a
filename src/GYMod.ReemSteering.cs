/*
 * Holds a carried rigidbody at the hands, steers the shared velocity rVel and sets pose targets.
 * CarryUpdate pins the held body each call until rTgt goes null, which triggers CarryEnd to
 * restore the flags saved in the parallel lists cRbs, cKin and cDet. Steer and SteerFlat limit
 * both turn rate and speed change per step, and StaticRay reports only static geometry.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace GraveyardMod
{
    public partial class GYMod : MelonMod
    {
        private void CarryUpdate()
        {
            if (!carrying) return;
            if (rTgt == null) { CarryEnd(); return; }
            // centerOfMass is in local space, so it is scaled by lossyScale and rotated by target;
            // subtracting that offset puts the center of mass, not the pivot, at the hand point.
            Quaternion target = Quaternion.Euler(0f, rYaw, 0f) * carryRel;
            Vector3 want = ReemHands() + Vector3.up * rHoldY;
            Transform tt = rTgt.transform;
            tt.rotation = target;
            tt.position = want - target * Vector3.Scale(rTgt.centerOfMass, tt.lossyScale);
        }

        private void CarryEnd()
        {
            // Index i must match across the three lists, so all three are cleared together below.
            for (int i = 0; i < cRbs.Count; i++)
            {
                try
                {
                    Rigidbody r = cRbs[i];
                    if (r == null) continue;
                    r.isKinematic = cKin[i];
                    r.detectCollisions = cDet[i];
                    // Only non-kinematic bodies are given zero velocity, so a released body does
                    // not keep moving.
                    if (!r.isKinematic) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; }
                }
                catch { }
            }
            cRbs.Clear(); cKin.Clear(); cDet.Clear();
            carrying = false;
        }

        private bool StaticRay(Vector3 o, Vector3 d, float len, out float dist)
        {
            // With no qualifying hit, dist stays len and the result is false.
            dist = len;
            bool hit = false;
            Il2CppStructArray<RaycastHit> all = Physics.RaycastAll(o, d, len, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < all.Length; i++)
            {
                RaycastHit hh = all[i];
                // Hits on anything with a rigidbody are skipped, so dynamic objects never block.
                if (hh.rigidbody != null) continue;
                if (hh.distance < dist) { dist = hh.distance; hit = true; }
            }
            return hit;
        }

        private void Steer(Vector3 dir, float speed, float turnDeg, float accel, float dt)
        {
            if (dir.sqrMagnitude < 1e-6f) return;
            dir.Normalize();
            float mag = rVel.magnitude;
            // Below 0.3 speed the old heading is ignored and the new direction applies at once.
            Vector3 cur = mag > 0.3f ? rVel / mag : dir;
            // The turn per step is capped: turnDeg 90 with dt 0.5 allows at most 45 degrees.
            Vector3 d = Vector3.RotateTowards(cur, dir, turnDeg * Mathf.Deg2Rad * dt, 0f);
            mag = Mathf.MoveTowards(mag, speed, accel * dt);
            rVel = d * mag;
        }

        private void SteerFlat(Vector3 dirH, float speed, float turnDeg, float accel, float vyT, float vyAcc, float dt)
        {
            Vector3 cur = new Vector3(rVel.x, 0f, rVel.z);
            float mag = cur.magnitude;
            dirH.y = 0f;
            // With no horizontal input the current heading is kept, so speed still eases toward
            // the target.
            if (dirH.sqrMagnitude < 1e-6f) dirH = cur;
            if (dirH.sqrMagnitude < 1e-6f) return;
            dirH.Normalize();
            Vector3 d = Vector3.RotateTowards(mag > 0.3f ? cur / mag : dirH, dirH, turnDeg * Mathf.Deg2Rad * dt, 0f);
            d.y = 0f; d.Normalize();
            mag = Mathf.MoveTowards(mag, speed, accel * dt);
            rVel = new Vector3(d.x * mag, Mathf.MoveTowards(rVel.y, vyT, vyAcc * dt), d.z * mag);
        }

        private void Arms(float fwd, float raise, float elbow)
        {
            tArmFwd = fwd; tArmRaise = raise; tElbow = elbow;
            // Every arm pose zeroes the leg and kick targets.
            tLegTuck = 0f; tLegTrail = 0f; tKick = 0f;
        }

        private static void FaceSet(Transform t, bool on)
        {
            // Hiding shrinks the transform to a thousandth of its size instead of disabling it.
            if (t != null) t.localScale = on ? Vector3.one : Vector3.one * 0.001f;
        }
    }
}
