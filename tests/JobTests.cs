// One test per job of the mod (numbers as in the plan), driven through the host as the loader and the game join it.
using System;
using System.IO;
using System.Linq;
using GraveyardMod;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Each test builds its own world with G.Start, which wipes and recreates the shared temp
    /// folder and makes it the working folder. GYMod preferences and the logger lines are
    /// process-wide too, so the assembly turns off test parallelization.
    /// </summary>
    public class JobTests
    {
        // A straight arm from the graveyard avatar's shoulder toward a point aims that hand at it.
        static string Aim(string side, float x, float y, float z)
        {
            // Worked example: Aim("L", -0.3, 0.2, 6) starts at s = (-0.3, 2.367, 0). The direction
            // to the target is (0, -2.167, 6), length about 6.379. At 1.2 along it the hand lands
            // near (-0.3, 1.959, 1.129).
            var s = new Vector3(side == "L" ? -0.3f : 0.3f, 1.42f * 3f / 1.8f, 0f);
            var h = s + (new Vector3(x, y, z) - s).normalized * 1.2f;
            // Invariant formatting keeps a dot as the decimal separator whatever the current
            // culture, so the command text has the same form on every machine.
            return FormattableString.Invariant($"hand {side} {h.x} {h.y} {h.z}");
        }
        /// <summary>
        /// Two presses 0.1 s apart make a double tap, and the trailing 0.3 s lets the mod react
        /// before the next step. The tests double-tap b for tendrils and the companion, stick for
        /// fan and fist charge, and a for the mirror.
        /// </summary>
        static string[] Twice(string side, string button) => new[] { $"press {side} {button}", "wait 0.1", $"press {side} {button}", "wait 0.3" };
        static Renderer R(string name) => G.Go(name).GetComponent<Renderer>();
        /// <summary>
        /// First throws if no shared material's name starts with mat. The result is the brightest
        /// of the three emission channels, so a flash shows whatever its hue.
        /// </summary>
        static float Em(Renderer r, string mat) { var c = r.sharedMaterials.First(m => m.name.StartsWith(mat)).GetColor("_EmissionColor"); return Mathf.Max(c.r, Mathf.Max(c.g, c.b)); }
        static AIBrain Brain(string name) => G.Go(name).GetComponent<AIBrain>();
        static float Hp(string name) => Brain(name).behaviour.health.curHitPoints;
        /// <summary>
        /// Skipping the first from records leaves only clips played after that count was taken, so
        /// earlier sounds don't satisfy the check.
        /// </summary>
        static bool Played(int from, string clip) => AudioSource.Played.Skip(from).Any(p => p.Clip == clip);

        [Fact] // 1
        public void Load_ReadsAndWritesPreferences_ClearsCaptures_RegistersSensor()
        {
            // The prepare step leaves a stale old.bmp in the captures folder before load, so the
            // empty-folder assert below shows the mod clears it. Only two preferences are written
            // into the config.
            G.Start(() => { Directory.CreateDirectory(@"D:\BonelabMods\captures"); File.WriteAllText(Path.Combine(@"D:\BonelabMods\captures", "old.bmp"), "x"); },
                "JumpMultiplier = 2.5", "HDHandMode = \"proxy\"");
            Assert.Equal(2.5f, GYMod.pJump.Value);
            Assert.Equal("proxy", GYMod.pHDHands.Value);
            // StrengthMultiplier is absent from the config, so its default of 2.2 is expected.
            Assert.Equal(2.2f, GYMod.pStrength.Value);
            var cfg = File.ReadAllText("UserData/MelonPreferences.cfg");
            // The leading "\n" makes each key match only at the start of a line, so every
            // preference must be written back on its own line.
            foreach (var k in new[] { "BootToHub", "StrengthMultiplier", "JumpMultiplier", "WristRelax", "DebugAutoAvatar", "DebugSelfTest", "DebugHands",
                "WristOffsetRight", "WristOffsetLeft", "HDHandMode", "Mirror", "SoundVolume", "Recorder" })
                Assert.Contains("\n" + k + " = ", cfg);
            Assert.Contains("JumpMultiplier = 2.5", cfg);
            Assert.Empty(Directory.GetFiles(@"D:\BonelabMods\captures"));
            Assert.True(ClassInjector.IsRegistered(typeof(GYPunchSensor)));
            Assert.True(G.Logged("Graveyard mod ready"));
        }

        /// <summary>
        /// G.Start is called twice; the second call wipes the folder, so only BootToHub = false
        /// applies to the second world.
        /// </summary>
        [Fact] // 2
        public void BootToHub_LoadsTheHubUnlessTurnedOff()
        {
            G.Start();
            Assert.Equal(GYMod.HUB, SceneBootstrapper_Bonelab.LoadedLevel);
            G.Start("BootToHub = false");
            Assert.Equal("Game.Level.VoidG114", SceneBootstrapper_Bonelab.LoadedLevel);
        }

        [Fact] // 3
        public void Wear_SetsUp_AndTakingOffRestores()
        {
            // Walking for a second moves the body, so the tendril has swung away from its rest
            // rotation before the asserts.
            var w = G.Start().Do("avatar graveyard", "walk 0 3", "wait 1");
            var body = R("Body"); var cape = G.Go("GY_Cape_A3").transform; var tendril = G.Go("GY_Tendril_4").transform;
            Assert.True(G.Logged("Graveyard worn: Graveyard  tendrils=True reem=True hd=False"));
            Assert.NotNull(G.Go("GY_ReemPivot"));
            // Materials named with "(Instance)" are per-renderer copies, so edits while worn don't
            // touch the shared assets. After taking it off, the original materials must be back.
            Assert.All(body.sharedMaterials, m => Assert.EndsWith("(Instance)", m.name));
            Assert.True(Quaternion.Angle(Quaternion.identity, tendril.localRotation) > 2f);
            // Walking stops before the swap so the restored cape and tendril rotations can be
            // compared against identity exactly.
            w.Do("walk 0 0", "avatar plain", "wait 0.2");
            Assert.Null(G.Go("GY_ReemPivot")); Assert.Null(G.Go("GY_Breath")); Assert.Null(G.Go("FX_Aim(Clone)"));
            Assert.All(body.sharedMaterials, m => Assert.DoesNotContain("(Instance)", m.name));
            Assert.True(Quaternion.Angle(Quaternion.identity, cape.localRotation) < 0.01f);
            Assert.True(Quaternion.Angle(Quaternion.identity, tendril.localRotation) < 0.01f);
            // The count of one shows that taking the avatar off and the later frames log no second
            // "worn" line.
            Assert.Equal(1, MelonLoader.MelonLogger.Lines.Count(l => l.Contains("Graveyard worn")));
        }

        [Fact] // 4
        public void Strength_GraveyardIsMultiplied_PlainIsNot()
        {
            var w = G.Start("StrengthMultiplier = 3").Do("avatar graveyard", "wait 0.1");
            // These strengths are read while the mod is active and the multiplier of 3 is in
            // effect.
            var av = w.Rig.avatar; float up = av._strengthUpper, grip = av._strengthGrip;
            // The test removes GY_FX and recomputes. The asserts expect the recomputed strengths
            // to be a third of the earlier ones, so the multiplier no longer applies once that
            // child is gone.
            Object.DestroyImmediate(av.transform.Find("GY_FX").gameObject);
            av.ComputeBaseStats();
            Assert.Equal(up, 3f * av._strengthUpper, 2);
            Assert.Equal(grip, 3f * av._strengthGrip, 2);
            w.Do("avatar plain", "wait 0.1");
            // Copying height and mass onto the plain avatar gives ComputeBaseStats the same
            // inputs. Equal strengths then show the plain avatar is not multiplied.
            var p = w.Rig.avatar; p.baseHeight = av.baseHeight; p.baseMass = av.baseMass;
            p.ComputeBaseStats();
            Assert.Equal(av._strengthUpper, p._strengthUpper, 2);
        }

        [Fact] // 5
        public void Jump_MultipliedWhileWorn_RestoredAfter()
        {
            // The jump speed is sampled before the graveyard avatar is worn, as the baseline for
            // both the doubled value and its restoration.
            var w = G.Start("JumpMultiplier = 2").Do("wait 0.1");
            float j = w.Rig.remapHeptaRig.jumpVelocity;
            w.Do("avatar graveyard", "wait 0.1");
            Assert.Equal(2f * j, w.Rig.remapHeptaRig.jumpVelocity, 3);
            w.Do("avatar plain", "wait 0.1");
            Assert.Equal(j, w.Rig.remapHeptaRig.jumpVelocity, 3);
        }

        [Fact] // 6
        public void LivingBody_CapeTrailsWhenWalking_EyeFollowsNpc()
        {
            var w = G.Start().Do("avatar graveyard", "wait 1");
            // The cape tip is measured in the avatar root's local space, so the walk itself
            // doesn't count as trailing.
            var root = w.Rig.avatar.transform; var tip = G.Go("GY_Cape_C5").transform;
            Vector3 still = root.InverseTransformPoint(tip.position);
            w.Do("walk 0 4", "wait 1");
            // the hem trails behind the walk
            Assert.True((root.InverseTransformPoint(tip.position) - still).z < -0.01f);
            // An NPC stands at x = 6 and is then killed and replaced by one at x = -6. The pupil's
            // head-local x must drop by more than 0.05 as the eye turns from right to left.
            w.Do("walk 0 0", "move 0 0 0", "npc Right 6 0 1", "wait 2");
            var head = G.Go("Head").transform; var pupil = G.Go("GY_Pupil").transform;
            float right = head.InverseTransformPoint(pupil.position).x;
            w.Do("kill Right", "npc Left -6 0 1", "wait 2");
            float left = head.InverseTransformPoint(pupil.position).x;
            Assert.True(right - left > 0.05f, $"right {right} left {left}");
        }

        [Fact] // 7
        public void Hands_ProxyFingersCurl_NativeHdFingersAreLimited()
        {
            var w = G.Start().Do("avatar graveyard", "wait 0.5");
            var idx = G.Go("GY_Proxy_RightIndexProximal").transform; var rest = idx.localRotation;
            // The proxy index bone is in Body's bone list, so the skin bends with the proxy rather
            // than the game's own hand bones.
            Assert.Contains(((SkinnedMeshRenderer)R("Body")).bones, b => b == idx);
            w.Do("set R trigger 1", "set R grip 1", "wait 0.5");
            Assert.True(Quaternion.Angle(rest, idx.localRotation) > 45f);
            Assert.True(Quaternion.Angle(rest, G.Go("GY_Proxy_RightMiddleProximal").transform.localRotation) > 45f);
            // Switching to the hd variant must remove the proxy bones and leave the native finger
            // bones in use.
            w.Do("avatar graveyard-hd", "wait 0.5");
            Assert.Null(G.Go("GY_Proxy_RightIndexProximal"));
            // the game bends the index root 90 degrees; the mod holds it at its 75-degree limit
            Assert.InRange(Quaternion.Angle(Quaternion.identity, G.Go("RightIndexProximal").transform.localRotation), 74.5f, 75.5f);
        }

        [Fact] // 8
        public void Tendrils_ReadyGrabAndRelease()
        {
            // The box sits at z = 6 straight ahead of the left shoulder, so the aimed hand points
            // at it before the double tap arms the tendrils. "tm" is the mod's private tendril
            // mode, read through its ToString.
            var w = G.Start().Do("avatar graveyard", "prop Box1 -0.3 0.2 6 2", "wait 0.5", Aim("L", -0.3f, 0.2f, 6f), "wait 0.2").Do(Twice("L", "b"));
            Assert.Equal("Ready", w.State("tm"));
            Assert.True(G.Go("FX_Aim(Clone)").activeSelf);
            w.Do("set L trigger 1", "wait 0.8");
            var box = G.Go("Box1");
            Assert.Equal("Grab", w.State("tm"));
            Assert.NotNull(box.GetComponent<ConfigurableJoint>());
            // The box started at z = 6; being under 4 after 0.8 s of held trigger shows the joint
            // pulls it in.
            Assert.True(box.transform.position.z < 4f);
            w.Do("set L trigger 0", "wait 0.1");
            Assert.Equal("Ready", w.State("tm"));
            Assert.Null(box.GetComponent<ConfigurableJoint>());
        }

        [Fact] // 8
        public void Tendrils_GrapplePullsThePlayerToAWall()
        {
            // The aim point is just in front of the wall near its height, so holding the trigger
            // latches onto the wall instead of a prop.
            var w = G.Start().Do("avatar graveyard", "wall W 0 3 10 6 6 1", "wait 0.5", Aim("L", -0.3f, 2.4f, 9.5f), "wait 0.2").Do(Twice("L", "b"));
            w.Do("set L trigger 1", "wait 1.5");
            Assert.Equal("Grapple", w.State("tm"));
            Assert.True(w.PlayerPos.z > 1f, "player at " + w.PlayerPos);
            w.Do("set L trigger 0", "wait 0.1");
            Assert.Equal("Ready", w.State("tm"));
        }

        [Fact] // 8
        public void Tendrils_FanShieldHitsAnNpc()
        {
            // Bob stands 1.8 ahead, inside the reach of a fan opened from a hand at z = 0.9. Hp
            // below 100 shows the shield hurt him.
            var w = G.Start().Do("avatar graveyard", "npc Bob -0.3 0 1.8", "wait 0.5", "hand L -0.3 1.7 0.9", "wait 0.2").Do(Twice("L", "stick"));
            w.Do("wait 0.5");
            Assert.Equal("Fan", w.State("tm"));
            Assert.True(G.Go("GY_FanShield").activeSelf);
            Assert.True(Hp("Bob") < 100f);
            w.Do(Twice("L", "stick"));
            Assert.False(G.Go("GY_FanShield").activeSelf);
        }

        [Fact] // 9
        public void Antimatter_ChargesAndAPunchDetonates()
        {
            // The fist starts at z = 0.4, short of Bob at z = 2.6. The stick double tap charges it
            // and GY_FistLight marks the charge.
            var w = G.Start().Do("avatar graveyard", "npc Bob 0.45 0 2.6", "prop Box1 2 0.2 3 2", "wait 0.5", "hand R 0.45 1.45 0.4");
            w.Do("press R stick", "wait 0.1", "press R stick", "wait 0.8");
            Assert.NotNull(G.Go("GY_FistLight"));
            // The hand jumps to z = 2.5 within 0.05 s, a fast punch into Bob. It must damage him,
            // drop his muscle weight to 0, fling the box more than 3 m/s and use up the charge.
            w.Do("hand R 0.45 1.45 2.5", "wait 0.05");
            Assert.True(Hp("Bob") < 100f);
            Assert.Equal(0f, Brain("Bob").puppetMaster.muscles[0].props.muscleWeight);
            Assert.True(G.Go("Box1").GetComponent<Rigidbody>().velocity.magnitude > 3f);
            Assert.Null(G.Go("GY_FistLight"));
        }

        [Fact] // 10
        public void Souls_AKillNearbyHealsTwelvePercent()
        {
            // Al dies within a few metres of the player, who was hurt by 50 first. The 24 s wait
            // gives the soul time to reach the player.
            var w = G.Start().Do("avatar graveyard", "npc Al 2 0 3", "wait 0.5", "hurt 50", "kill Al", "wait 1");
            Assert.NotNull(G.Go("FX_Soul(Clone)"));
            w.Do("wait 24");
            // 62 is the 50 left after the hurt plus 12 from the soul.
            Assert.Equal(62f, w.Rig.health.curr_Health, 3);
        }

        [Fact] // 11
        public void Glow_TendrilReadyAndCoreFlash()
        {
            var w = G.Start().Do("avatar graveyard", "wait 0.5");
            var tend = R("LeftArm_Tendrils"); var body = R("Body");
            // t0 is the tendril glow at rest; readying the tendrils must raise it by more than
            // 0.3.
            float t0 = Em(tend, "GY_Black");
            w.Do(Twice("L", "b")).Do("wait 0.5");
            Assert.True(Em(tend, "GY_Black") > t0 + 0.3f);
            float c0 = Em(body, "GY_GlowCore");
            // a charged fist punched into the ground flashes the core
            w.Do("hand R 0.45 1.45 0.6", "press R stick", "wait 0.1", "press R stick", "wait 0.8", "hand R 0.45 -0.3 0.6", "wait 0.05");
            float c1 = Em(body, "GY_GlowCore");
            Assert.True(c1 > 1.5f * c0, $"{c0} -> {c1}");
            w.Do("wait 1");
            Assert.True(Em(body, "GY_GlowCore") < 0.7f * c1);
        }

        [Fact] // 12
        public void Reem_FetchesAPropPresentsItAndIsGladWhenTaken()
        {
            // A short trigger tap sends the companion after the aimed box. The 6 s wait covers the
            // trip out and back, and "rs" is its private state.
            var w = G.Start().Do("avatar graveyard", "prop Box1 0.3 0.2 6 2", "wait 1", Aim("R", 0.3f, 0.2f, 6f), "wait 0.2").Do(Twice("R", "b"));
            w.Do("set R trigger 1", "wait 0.1", "set R trigger 0", "wait 6");
            Assert.Equal("Present", w.State("rs"));
            var box = G.Go("Box1").transform.position - w.PlayerPos;
            // The box must be held 1.5 to 3.5 m ahead of the player, within a metre to either side
            // and above 0.3 m.
            Assert.InRange(box.z, 1.5f, 3.5f); Assert.InRange(box.x, -1f, 1f); Assert.True(box.y > 0.3f);
            // The play count before the grab lets Played see only the reaction to the hand-over.
            int n = AudioSource.Played.Count;
            w.Do("grab R Box1", "wait 0.3");
            Assert.True(Played(n, "r_joy"));
        }

        [Fact] // 12
        public void Reem_ThrowsAnNpcThatTakesImpactDamage()
        {
            var w = G.Start().Do("avatar graveyard", "npc Bob 0.3 0 8", "wait 1", Aim("R", 0.3f, 1f, 8f), "wait 0.2").Do(Twice("R", "b"));
            w.Do("set R trigger 1", "wait 0.1", "set R trigger 0", "wait 0.5");
            // the trail rides on him, not displaced by the point where it was spawned
            Assert.True(Vector3.Distance(G.Go("FX_ReemTrail(Clone)").transform.position, G.Go("GY_ReemPivot").transform.position) < 0.3f);
            w.Do("wait 8.5");
            // Bob started at z = 8, so past z = 15 he has been thrown more than 7 m, and his lost
            // health comes from the landing.
            Assert.True(G.Go("Bob").transform.position.z > 15f);
            Assert.True(Hp("Bob") < 100f);
        }

        [Fact] // 13
        public void CombatHelpers_RagdollIsRestored_DamageHasAFloor()
        {
            var w = G.Start().Do("avatar graveyard", "npc Bob 3 0 3", "wait 0.5");
            var b = Brain("Bob"); var props = b.puppetMaster.muscles[0].props;
            // The mod's Ragdoll helper is called directly with 1f. The weight drops to 0 at once
            // and is back to 1 after 1.2 s.
            GYMod.I.Ragdoll(b, 1f);
            Assert.Equal(0f, props.muscleWeight);
            w.Do("wait 1.2");
            Assert.Equal(1f, props.muscleWeight);
            // A tiny amount still costs 0.25: from 100 the expected health is 99.75.
            GYMod.I.Damage(b, 0.0001f, Vector3.zero, Vector3.forward);
            Assert.Equal(99.75f, Hp("Bob"), 3);
        }

        [Fact] // 14
        public void Mirror_DoubleTapPlacesAndRemovesIt()
        {
            // Mirror = true allows the mirror; the left a double tap places it with a camera
            // rendering into a texture, and a second double tap removes it.
            var w = G.Start("Mirror = true").Do("avatar graveyard", "wait 0.5").Do(Twice("L", "a"));
            Assert.NotNull(G.Go("GY_Mirror"));
            Assert.NotNull(G.Go("GY_MirrorCam").GetComponent<Camera>().targetTexture);
            w.Do(Twice("L", "a"));
            Assert.Null(G.Go("GY_Mirror"));
        }

        [Fact] // 15
        public void Recorder_WritesA24BitBmp()
        {
            // Only D:\BonelabMods exists beforehand, so the recorder must create the captures
            // folder itself. Files are sorted by name and the first is checked.
            G.Start(() => Directory.CreateDirectory(@"D:\BonelabMods"), "Recorder = true").Do("avatar graveyard", "wait 9");
            var f = Directory.GetFiles(@"D:\BonelabMods\captures", "*.bmp").OrderBy(x => x).First();
            var b = File.ReadAllBytes(f);
            // 400 × 400 pixels × 3 bytes = 480000, plus a 54-byte header, gives 480054. A
            // 1200-byte row is already a multiple of 4, so no row padding is added.
            Assert.Equal(480054, b.Length);
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(b, 0, 2));
            // In the BMP header, offset 2 holds the file size, 10 the pixel data start, 18 and 22
            // the width and height, and 28 the bits per pixel.
            Assert.Equal(480054, BitConverter.ToInt32(b, 2)); Assert.Equal(54, BitConverter.ToInt32(b, 10));
            Assert.Equal(400, BitConverter.ToInt32(b, 18)); Assert.Equal(400, BitConverter.ToInt32(b, 22)); Assert.Equal(24, BitConverter.ToInt16(b, 28));
        }

        [Fact] // 16
        public void Sound_ClipsLoadAndPlay_VolumeZeroLoadsNone()
        {
            var w = G.Start().Do("avatar graveyard", "wait 0.5");
            Assert.True(G.Logged("[GY] sounds loaded: 26"));
            Assert.True(G.Go("GY_Breath").GetComponent<AudioSource>().isPlaying);
            w.Do(Twice("L", "b"));
            Assert.True(Played(0, "t_ready"));
            // The false assert below relies on the play record starting empty for this second
            // world; otherwise the t_ready from the first world would still count.
            G.Start("SoundVolume = 0").Do("avatar graveyard", "wait 0.5").Do(Twice("L", "b"));
            Assert.Null(G.Go("GY_Breath"));
            Assert.False(Played(0, "t_ready"));
        }

        [Fact] // 17
        public void ShaderSafety_SwitchesTheUnsupportedMaterial()
        {
            G.Start().Do("avatar graveyard", "wait 0.1");
            var skin = R("Body").sharedMaterials.First(m => m.name.StartsWith("GY_Skin"));
            Assert.True(skin.shader.isSupported);
            Assert.Contains("Unlit", skin.shader.name);
            // The logged counts show eight materials were checked and only the unsupported one was
            // switched.
            Assert.True(G.Logged("[Shaders] materials=8 unsupported=1 switched=1"));
        }

        [Fact] // 18
        public void Leaks_PlayWhileWorn_StopAfter()
        {
            var w = G.Start().Do("avatar graveyard", "wait 0.1");
            // The same leak reference is checked after the swap, so the emitter must be stopped,
            // not just replaced.
            var leak = G.Go("GY_Leak_1").GetComponent<ParticleSystem>();
            Assert.True(leak.isPlaying);
            w.Do("avatar plain", "wait 0.1");
            Assert.False(leak.isPlaying);
        }

        [Fact] // 19
        public void Debug_AutoAvatarAndSelfTest()
        {
            // No avatar command is sent: the auto-avatar setting must put on the graveyard avatar
            // and the self test must finish within 18 s with all 8 checks passing.
            var w = G.Start("DebugAutoAvatar = \"graveyard\"", "DebugSelfTest = true").Do("wait 18");
            Assert.Equal("Graveyard", w.Rig.avatar.gameObject.name);
            Assert.True(G.Logged("[SelfTest] tendril grab: ok"));
            Assert.True(G.Logged("[SelfTest] companion fetch: ok"));
            Assert.True(G.Logged("[SelfTest] done: 8 ok, 0 failed, 0 skipped"));
        }

        [Fact] // 20
        public void FrameDriving_LateFallbackAnimatesWithoutRigLateUpdate()
        {
            // With CallRigLate off, the world never runs the rig's late update, so the finger curl
            // below must come from the mod's own late fallback.
            var w = G.Start(); w.CallRigLate = false;
            w.Do("avatar graveyard", "wait 0.5");
            var idx = G.Go("GY_Proxy_RightIndexProximal").transform; var rest = idx.localRotation;
            w.Do("set R trigger 1", "wait 0.5");
            Assert.True(Quaternion.Angle(rest, idx.localRotation) > 45f);
        }
    }
}
