// Plain stand-in for the game's own player-rig types (rig, controllers, hands, avatar, crates), written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Health : MonoBehaviour
    {
        public float curr_Health = 100f, max_Health = 100f;
    }

    // One VR controller. The host writes the input fields; the one-frame button presses are cleared by EndFrame().
    public class BaseController : MonoBehaviour
    {
        internal bool aDown, bDown, stickDown, thumbTouch;
        internal float trigger, grip, index, middle, ring, thumb;
        internal readonly List<(float time, float duration, float amplitude)> haptics = new List<(float, float, float)>();
        public bool GetAButtonDown() => aDown;
        public bool GetBButtonDown() => bDown;
        public bool GetThumbStickDown() => stickDown;
        public float GetPrimaryInteractionButtonAxis() => Clamp01(trigger);
        public float GetGripForce() => Clamp01(grip);
        public float GetIndexCurlAxis() => Clamp01(index);
        public float GetMiddleCurlAxis() => Clamp01(middle);
        public float GetRingCurlAxis() => Clamp01(ring);
        public float GetThumbCurlAxis() => Clamp01(thumb);
        public bool GetThumbTouch() => thumbTouch;
        public void HapticAction(float delay, float duration, float frequency, float amplitude) => haptics.Add((Time.time + delay, duration, amplitude));
        internal void EndFrame() { aDown = bDown = stickDown = false; }
        static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }

    public class ControllerRig : MonoBehaviour { public BaseController leftController, rightController; }
    public class RemapRig : MonoBehaviour { public float jumpVelocity; }

    // The host's grab/drop sets m_CurrentAttachedGO.
    public class Hand : MonoBehaviour
    {
        public Rigidbody rb;
        public GameObject m_CurrentAttachedGO;
        public bool HasAttachedObject() => m_CurrentAttachedGO != null;
    }

    public class Torso : MonoBehaviour { public Rigidbody rbPelvis; }

    public class PhysicsRig : MonoBehaviour
    {
        public Hand leftHand, rightHand;
        public Torso torso;
        public Il2CppReferenceArray<Rigidbody> selfRbs;
        public Vector3 wholeBodyVelocity => torso != null && torso.rbPelvis != null ? torso.rbPelvis.velocity : Vector3.zero;
    }

    public class RigManager : MonoBehaviour
    {
        public Il2CppSLZ.VRMK.Avatar avatar;
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;
        public Health health;
        public RemapRig remapHeptaRig;

        // Barcode → builder of a new avatar GameObject carrying an Avatar component (registered by the host).
        internal static readonly Dictionary<string, Func<GameObject>> AvatarCrates = new Dictionary<string, Func<GameObject>>();

        // Wears the avatar of a crate: the old one goes at the end of the frame, the new one sits at the rig's origin.
        public void SwapAvatarCrate(Il2CppSLZ.Marrow.Warehouse.Barcode barcode, bool commitToCache = false, Action<bool> callback = null)
        {
            if (barcode?.ID == null || !AvatarCrates.TryGetValue(barcode.ID, out var build)) { callback?.Invoke(false); return; }
            var go = build();
            var av = go != null ? go.GetComponent<Il2CppSLZ.VRMK.Avatar>() : null;
            if (av == null) { callback?.Invoke(false); return; }
            if (avatar != null) UnityEngine.Object.Destroy(avatar.gameObject);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            avatar = av;
            av.ComputeBaseStats();
            callback?.Invoke(true);
        }

        // The game's late update of the rig.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }

        // Clears the static state of these stand-ins (AvatarCrates stays: the host registers again).
        internal static void Reset() { Il2CppSLZ.Bonelab.SceneBootstrapper_Bonelab.Reset(); }
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public float _strengthUpper, _strengthGrip;
        internal float baseHeight = 1.76f, baseMass = 75f;

        // Recomputes (never accumulates) the strength stats from the avatar's base values.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ComputeBaseStats()
        {
            float h = baseHeight / 1.76f;
            _strengthUpper = baseMass * 4f * h;
            _strengthGrip = baseMass * 2.5f * (float)Math.Sqrt(Math.Max(0f, h));
        }
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack { public float damage; public Vector3 origin, direction, normal; }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public string ID;
        public Barcode(string id) { ID = id; }
    }
    public class LevelCrateReference
    {
        public Barcode Barcode;
        public LevelCrateReference(string barcode) { Barcode = new Barcode(barcode); }
    }
}
