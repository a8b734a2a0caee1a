// The rules the jobs rest on: each test drives the mod's own code (frames, commands, or a private call
// where a rule has no practical command path) and fails if its rule breaks.
using System;
using System.Collections.Generic;
using System.Linq;
using GraveyardMod;
using Host;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Starts a world with the given config lines, switches to the graveyard avatar and waits
        /// half a second, so tests that use it begin after that avatar command has settled.
        /// </summary>
        static World Worn(params string[] cfg) => G.Start(cfg).Do("avatar graveyard", "wait 0.5");
        /// <summary>
        /// Finds the object spawned under name n and returns its AIBrain component.
        /// </summary>
        static AIBrain Brain(string n) => G.Go(n).GetComponent<AIBrain>();
        /// <summary>
        /// Reads only the first muscle's weight; the tests use it to tell whether a puppet is limp
        /// (0) or restored.
        /// </summary>
        static float Mw(AIBrain b) => b.puppetMaster.muscles[0].props.muscleWeight;
        /// <summary>
        /// Advances exactly n frames, for checks where a count of frames matters rather than
        /// seconds.
        /// </summary>
        static void Frames(World w, int n) { for (int i = 0; i < n; i++) w.Frame(); }
        /// <summary>
        /// Counts live GameObjects with exactly this name, skipping destroyed entries that compare
        /// equal to null.
        /// </summary>
        static int Count(string name) => Object.live.OfType<GameObject>().Count(g => g != null && g.name == name);

        [Fact]
        public void DoubleTap_FiresOncePerPairWithinWindow()
        {
            // Feed(pressed, time[, window]) returns true only on the second press of a pair that
            // lands inside the window.
            var d = new DoubleTap();
            Assert.False(d.Feed(true, 1f));
            Assert.True(d.Feed(true, 1.1f));          // pair inside 0.42 s
            Assert.False(d.Feed(true, 1.2f));         // reset after a pair: a third quick press starts a new pair
            Assert.True(d.Feed(true, 1.3f));          // the fourth completes it
            // Coming 1.7 s after the last press, this one starts fresh; the press at 3.5 is 0.5 s
            // later, so it does not pair but becomes the new first press.
            Assert.False(d.Feed(true, 3f));
            Assert.False(d.Feed(true, 3.5f));         // 0.5 s apart: too slow
            Assert.False(d.Feed(true, 4f));           // again too slow, each press restarts the window
            // Non-presses run from 4.05 to about 4.25 s; the press at 4.35 is 0.35 s after the one
            // at 4 and still pairs with it.
            for (float t = 4.05f; t < 4.3f; t += 0.05f) Assert.False(d.Feed(false, t)); // a non-press never fires …
            Assert.True(d.Feed(true, 4.35f));         // … nor disturbs the pending press
            // With a 0.2 s window, presses 0.3 s apart do not pair, though they would under the
            // default.
            Assert.False(d.Feed(true, 10f, 0.2f));
            Assert.False(d.Feed(true, 10.3f, 0.2f));  // the window argument is honoured
        }

        [Fact]
        public void Ragdoll_TimesOnlyMoveLater_OpenHoldShortened_WeightRestored()
        {
            // The two npcs get different starting weights and dampers, so restoring the wrong
            // sample or the wrong brain would show in the asserts.
            var w = G.Start().Do("npc A 3 0 3", "npc B -3 0 3", "avatar graveyard", "wait 0.5");
            AIBrain a = Brain("A"), b = Brain("B");
            a.puppetMaster.SetMuscleWeightsRecursive(0, 0.8f, 1f, 1f, 0.6f);
            b.puppetMaster.SetMuscleWeightsRecursive(0, 0.7f, 1f, 1f, 0.5f);
            // open-ended hold, then a timed call shortens it
            w.Call("Ragdoll", a, 0f);
            Assert.Equal(0f, Mw(a));
            w.Wait(2f);
            Assert.Equal(0f, Mw(a));
            // A 1 s call during the open hold sets its end: still limp at 0.8 s, restored by 1.2
            // s.
            w.Call("Ragdoll", a, 1f);
            w.Wait(0.8f); Assert.Equal(0f, Mw(a));
            w.Wait(0.4f);
            Assert.Equal(0.8f, Mw(a));                // back to what it was, damper too
            Assert.Equal(0.6f, a.puppetMaster.muscles[2].props.muscleDamper);
            // a shorter later call does not cut a longer hold
            w.Call("Ragdoll", b, 3f);
            w.Wait(0.5f);
            w.Call("Ragdoll", b, 1f);
            w.Wait(1.5f); Assert.Equal(0f, Mw(b));
            w.Wait(1.2f); Assert.Equal(0.7f, Mw(b));  // the weight sampled before the first call, not the limp 0
            // a release ends an open hold after its delay
            w.Call("Ragdoll", b, 0f);
            w.Wait(1f); Assert.Equal(0f, Mw(b));
            w.Call("ReleaseRagdoll", b, 0.5f);
            w.Wait(0.3f); Assert.Equal(0f, Mw(b));
            w.Wait(0.3f); Assert.Equal(0.7f, Mw(b));
        }

        [Fact]
        public void Thrown_ImpactDamageOnSharpDropFromSpeed()
        {
            var w = Worn();
            w.Do("npc N 4 0 4", "prop K 10 1 10", "wait 0.2");
            var b = Brain("N"); var h = b.behaviour.health;
            // HP is raised high so no hit kills the npc and damage can be read as a difference.
            h.maxHitPoints = h.curHitPoints = 1000f;
            var k = G.Go("K").GetComponent<Rigidbody>(); k.isKinematic = true;
            // Sets speed v0 along x, registers the prop with TrackSmash, and runs one frame at
            // that speed. It then drops the speed to v1 and runs five more frames, returning the
            // HP lost over all of them.
            float Hit(float v0, float v1, float frac)
            {
                float hp = h.curHitPoints = 1000f;
                k.velocity = new Vector3(v0, 0f, 0f);
                w.Call("TrackSmash", b, k, 5f, frac);
                w.Frame();
                k.velocity = new Vector3(0f, 0f, v1);
                Frames(w, 5);
                return hp - h.curHitPoints;
            }
            // Expected damage is 1000·frac·(0.35 + t), where t goes from 0 at 7.5 to 1 at 18 and
            // is clamped, with a floor of 0.25. Example: last 12, frac 0.9 gives t = 4.5/10.5 ≈
            // 0.429, so 900·0.779 ≈ 700.7.
            float Want(float last, float frac) => Mathf.Max(0.25f, 1000f * frac * (0.35f + Mathf.InverseLerp(7.5f, 18f, last)));
            Assert.Equal(Want(12f, 0.9f), Hit(12f, 4f, 0.9f), 3);   // 67 % drop from 12: once (5 later frames add nothing)
            Assert.Single(h.attacks);
            Assert.Equal(Want(20f, 0.5f), Hit(20f, 0f, 0.5f), 3);   // past 18 the speed term stops at 1
            Assert.Equal(Want(8f, 0.2f), Hit(8f, 3.5f, 0.2f), 3);   // just above 7.5, a 56 % drop
            // Here 1000·0.0001·(0.35 + 0.429) ≈ 0.078, which the floor raises to 0.25.
            Assert.Equal(0.25f, Hit(12f, 0f, 0.0001f), 4);          // floored at 0.25
            int n = h.attacks.Count;
            // The count taken above lets the next two misses prove they add no attack record at
            // all, not just zero damage.
            Assert.Equal(0f, Hit(7.4f, 0f, 1f));                    // from below 7.5: no impact
            Assert.Equal(0f, Hit(12f, 5.5f, 1f));                   // a 54 % drop: no impact
            Assert.Equal(n, h.attacks.Count);
        }

        [Fact]
        public void Detonate_FalloffOncePerBrainSparesPlayer()
        {
            // The npc, the props and the player are placed so that point c is within 5 m of every
            // npc muscle and of the pelvis, while Far is 6 m away.
            var w = G.Start().Do("npc N 0 0 6.3", "prop Near 2.5 0 2", "prop Far -6 0 2", "avatar graveyard", "wait 0.5");
            var b = Brain("N"); var h = b.behaviour.health;
            h.maxHitPoints = h.curHitPoints = 1000f;
            Rigidbody near = G.Go("Near").GetComponent<Rigidbody>(), far = G.Go("Far").GetComponent<Rigidbody>();
            // c lies 2.5 m along −x from Near's centre of mass.
            Vector3 c = near.worldCenterOfMass - new Vector3(2.5f, 0f, 0f);
            Assert.Equal(6f, Vector3.Distance(far.worldCenterOfMass, c), 1);
            Assert.True(b.puppetMaster.muscles.All(m => Vector3.Distance(m.transform.position, c) < 5f));
            Assert.True(Vector3.Distance(w.Pelvis.worldCenterOfMass, c) < 5f);
            Vector3 vn = near.velocity, vf = far.velocity, vp = w.Pelvis.velocity;
            w.Call("Detonate", c, Vector3.forward);
            Assert.Single(h.attacks);                                  // three bodies, one brain: damaged once
            Assert.False(b.isDead);
            Assert.Equal(0f, Mw(b));                                   // ragdolled
            Assert.Equal(17f, (near.velocity - vn).magnitude, 3);     // 24·(1 − 2.5/5) + 5
            Assert.Equal(vf, far.velocity);                            // out of range
            Assert.Equal(vp, w.Pelvis.velocity);                       // the player's own body is not pushed
        }

        [Fact]
        public void Sfx_PoolReusesCapsAt14CutsOffScalesVolume()
        {
            // SoundVolume is set to 0.5 so the volume scaling shows in the played volumes.
            var w = Worn("SoundVolume = 0.5");
            var pool = (List<AudioSource>)w.Get("sfxPool");
            // The pool starts empty; the first sound creates its first source.
            Assert.Empty(pool);
            // Calls the public Sfx by reflection with a clip name, position zero, a volume and a
            // fourth argument of 1.
            void S(string clip, float vol = 1f) => w.Mod.GetType().GetMethod("Sfx").Invoke(w.Mod, new object[] { clip, Vector3.zero, vol, 1f });
            S("r_pop");
            Assert.Equal(1, Count("GY_Snd"));
            w.Wait(0.3f);                                              // r_pop (0.2 s) has finished
            S("r_chirp");                                              // the idle source is reused
            Assert.Equal(1, Count("GY_Snd"));
            Assert.True(pool[0].isPlaying && pool[0].clip.name == "r_chirp");
            // Thirteen more sounds while r_chirp still plays bring the count to 14 sources, all
            // playing.
            for (int i = 0; i < 13; i++) S("r_joy");
            Assert.Equal(14, Count("GY_Snd"));
            Assert.All(pool, s => Assert.True(s.isPlaying));
            var before = pool.Select(s => s.clip.name).ToArray();
            S("r_sad", 1.5f);                                          // all busy: one is cut off, none added
            Assert.Equal(14, Count("GY_Snd")); Assert.Equal(14, pool.Count);
            // Compares clip names slot by slot with the snapshot, so exactly one source was taken
            // over.
            var changed = Enumerable.Range(0, 14).Where(i => pool[i].clip.name != before[i]).ToList();
            Assert.Single(changed);
            Assert.Equal("r_sad", pool[changed[0]].clip.name);
            Assert.Equal(0.75f, AudioSource.Played.Last().Volume, 4);  // 1.5 · SoundVolume 0.5
            S("r_boing", 3f);
            Assert.Equal(14, Count("GY_Snd"));
            Assert.Equal(1f, AudioSource.Played.Last().Volume, 4);     // clamped to 1
            // Only 12 sources hold neither name, so r_boing took a different source from the one
            // r_sad took.
            Assert.Equal(12, pool.Count(s => s.clip.name != "r_sad" && s.clip.name != "r_boing"));
            for (int i = 0; i < 20; i++) S("r_tap");
            Assert.Equal(14, Count("GY_Snd"));                         // never past 14
        }

        [Fact]
        public void FollowPoint_FlipsToCompanionsSideWhileWalking()
        {
            var w = Worn();
            // The head position is the reference that FollowPoint results are measured from.
            Vector3 ph = G.Go("Head").transform.position;
            Assert.Equal(0f, (float)w.Get("fYaw"), 1);                 // standing, facing +z
            w.Pelvis.velocity = new Vector3(3f, 0f, 0f);              // starts walking along +x; right of travel is −z
            Vector3 mv = Vector3.right, right = Vector3.back;
            // With the companion 2 m to the right, the follow point sits 1.5 m to that side and
            // 0.8 m behind along the travel direction.
            w.Set("rPos", ph + right * 2f);
            Vector3 p = (Vector3)w.Call("FollowPoint", 0f) - ph;
            Assert.Equal(1.5f, Vector3.Dot(p, right), 2);
            Assert.Equal(-0.8f, Vector3.Dot(p, mv), 2);
            // With the companion moved to the left and 3 m ahead, the point flips to the left
            // side, and the 0.8 m trailing offset does not change.
            w.Set("rPos", ph - right * 2f + mv * 3f);
            p = (Vector3)w.Call("FollowPoint", 0f) - ph;
            Assert.Equal(-1.5f, Vector3.Dot(p, right), 2);
            Assert.Equal(-0.8f, Vector3.Dot(p, mv), 2);
        }

        [Fact]
        public void Cape_Collar_Drool_KeepLengths()
        {
            var w = Worn();
            // The arrays are fetched once before the loop, so each check reads whatever these same
            // array objects hold after that frame.
            var cp = (Vector3[,])w.Get("cp"); var cLen = (float[,])w.Get("cLen");
            var dp = (Vector3[,])w.Get("dp"); var dLen = (float[,])w.Get("dLen");
            var colP = (Vector3[])w.Get("colP"); var colLen = (float[])w.Get("colLen");
            var colB = (Transform[])w.Get("colB"); var colE = (Transform[])w.Get("colE"); var colRest = (Quaternion[])w.Get("colRest");
            int nc = (int)w.Get("NC");
            Assert.Equal(5, nc);
            float capeErr = 0f, droolErr = 0f, colMax = 0f;
            // walking while turning smoothly (up to 480°/s), then standing
            var segs = new (string walk, float turn)[] { ("walk 3 0", 4f), ("walk 0 -4", -6f), ("walk -2 2", 8f), ("walk 0 0", -5f), ("walk 0 0", 0f) };
            foreach (var (walk, turn) in segs)
            {
                w.Do(walk);
                for (int f = 0; f < 40; f++)
                {
                    w.Do("turn " + turn); w.Frame();
                    // Cape: NC chains of five points with four links each; the error is measured
                    // as stretch relative to each link's rest length.
                    for (int j = 0; j < nc; j++) for (int k = 0; k < 4; k++)
                        capeErr = Mathf.Max(capeErr, Mathf.Abs(Vector3.Distance(cp[j, k], cp[j, k + 1]) - cLen[j, k]) / cLen[j, k]);
                    // Drool: two strands of four points; the error is measured in absolute
                    // distance.
                    for (int r = 0; r < 2; r++) for (int i = 0; i < 3; i++)
                        droolErr = Mathf.Max(droolErr, Mathf.Abs(Vector3.Distance(dp[r, i], dp[r, i + 1]) - dLen[r, i]));
                    // For each of the seven collar bones, the rest rotation is set briefly to read
                    // where the bone's end lies at rest. The rotation is then put back, and colP's
                    // distance from that rest tip is measured against the bone length.
                    for (int i = 0; i < 7; i++)
                    {
                        var q = colB[i].localRotation; colB[i].localRotation = colRest[i];
                        Vector3 tip = colE[i].position; colB[i].localRotation = q;
                        colMax = Mathf.Max(colMax, Vector3.Distance(colP[i], tip) / colLen[i]);
                    }
                }
            }
            Assert.True(capeErr < 0.03f, "cape link stretch " + capeErr);
            Assert.True(droolErr < 1e-4f, "drool link error " + droolErr);
            // The bound works out to 0.3 + 0.017 + 0.001 ≈ 0.318.
            Assert.True(colMax <= 0.3f + 0.012f * 1.415f + 1e-3f, "collar tip offset / length " + colMax);  // 0.3 plus the idle sway
        }

        [Fact]
        public void Err_ThrottledPerKeyFor5s()
        {
            var w = G.Start();
            // Counts log lines tagged with "[key]".
            int N(string key) => MelonLogger.Lines.Count(l => l.Contains("[" + key + "]"));
            void E(string key) => w.Call("Err", key, new Exception("boom"));
            // The second immediate call for the same key is suppressed.
            E("RuleA"); E("RuleA");
            Assert.Equal(1, N("RuleA"));
            w.Wait(4.9f);
            E("RuleA"); Assert.Equal(1, N("RuleA"));  // still within 5 s
            E("RuleB"); Assert.Equal(1, N("RuleB"));  // another key logs on its own
            w.Wait(0.2f);
            // 5.1 s after RuleA first logged it logs again, while RuleB, only 0.2 s past its first
            // line, stays throttled.
            E("RuleA"); Assert.Equal(2, N("RuleA"));  // 5 s have passed
            E("RuleB"); Assert.Equal(1, N("RuleB"));
        }

        [Fact]
        public void RigLoss_TearsDownThenFindsNewRig()
        {
            var w = Worn();
            Assert.NotNull(G.Go("GY_ReemPivot"));
            // The spawned list is copied before the level change, so the test can check that the
            // old objects are destroyed and that the mod's own list was emptied.
            var spawned = ((List<GameObject>)w.Get("spawned")).ToList();
            Assert.NotEmpty(spawned);
            // Teardown must complete within the single frame after the level command.
            w.Do("level");
            w.Frame();
            Assert.False((bool)w.Get("worn"));
            Assert.Null(G.Go("GY_ReemPivot"));
            Assert.All(spawned, g => Assert.True(g == null));
            Assert.Empty((List<GameObject>)w.Get("spawned"));
            Assert.Null(w.Get("rPivot") as Transform);
            // After 1.1 s the mod has taken the new rig's avatar, named "Plain", and is not
            // wearing it; no warning is logged anywhere in the switch.
            w.Wait(1.1f);
            Assert.Same(w.Rig.avatar, w.Get("curAv"));
            Assert.Equal("Plain", w.Rig.avatar.gameObject.name);
            Assert.False((bool)w.Get("worn"));
            Assert.DoesNotContain(MelonLogger.Lines, l => l.Contains("[Warning]"));
        }

        [Fact]
        public void FrameDriving_PostLateOnce_LateUpdateFallbackAfter03s()
        {
            var w = Worn();
            // Returns how much wPh advanced over one frame.
            float Step() { float p = (float)w.Get("wPh"); w.Frame(); return (float)w.Get("wPh") - p; }
            // The advance expected if wPh is stepped exactly once per frame.
            float Want() => World.Dt * (float)w.Get("cFreq");
            for (int i = 0; i < 10; i++) { float d = Step(); Assert.True(d > 0f); Assert.Equal(Want(), d, 5); }  // once per frame
            Assert.Equal(Time.time, (float)w.Get("lastPostLate"), 5);
            // Stops the PostLate path so the fallback can be observed.
            w.CallRigLate = false;
            for (int i = 0; i < 17; i++) Assert.Equal(0f, Step());    // PostLate silent for < 0.3 s: nothing animates
            // These two frames cover the switch to OnLateUpdate and are not checked.
            Frames(w, 2);
            for (int i = 0; i < 10; i++) { float d = Step(); Assert.True(d > 0f); Assert.Equal(Want(), d, 5); }  // OnLateUpdate took over
            // With PostLate back, each frame still advances by one step, not two.
            w.CallRigLate = true;
            for (int i = 0; i < 10; i++) Assert.Equal(Want(), Step(), 5);  // PostLate back: still once
        }
    }
}
