/*
 * Drives secondary motion for the worn avatar and sets up the mod. It simulates a cape of several
 * bone chains as Verlet points, seven collar bones as damped springs, and pupil movement that
 * follows the nearest NPC or makes random saccades. Each Setup method looks up bones with Bn,
 * caches rest rotations and lengths, and sets an OK flag. Each simulation method returns early
 * without that flag, resets its bones to rest every frame, simulates in world space, then rotates
 * the bones toward the simulated points. The Teardown methods put the rest rotations back.
 * Initialisation creates the preferences, clears old captures and registers the punch sensor type.
 */
using System;
using System.IO;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;
using Random=UnityEngine.Random;
using Physics=UnityEngine.Physics;
using Avatar=Il2CppSLZ.VRMK.Avatar;
using Animator = UnityEngine.Animator;
using Material = UnityEngine.Material;
namespace GraveyardMod
{
    public partial class GYMod : MelonMod
    {
        // cape
        bool capeOK;
        /// <summary>
        /// Torso and leg bones used as capsule colliders and as a floor reference by the cape
        /// simulation.
        /// </summary>
        Transform chest, hipsB, neckB, lUL, lLL, lF, rUL, rLL, rF;
        Transform pupil, headB;
        /// <summary>
        /// faceF, faceU and faceR are unit directions of the face in head-bone space. eyeOff is the
        /// smoothed gaze, with each axis in -1..1.
        /// </summary>
        Vector3 pupilRest, faceF, faceU, faceR, eyeOff, eyeTgt, sacc;
        /// <summary>
        /// eyeScan counts down to the next NPC search. saccT counts down to the next random
        /// saccade. tremBurst is the time left in a strong tremor burst.
        /// </summary>
        bool eyeHas; float eyeScan, saccT, tremBurst; bool eyeLogged;
        bool collarOK;
        public static GYMod I;
        public const string HUB = "c2534c5a-6b79-40ec-8e98-e58c5363656e";
        public static MelonPreferences_Entry<bool> pHub;
        public static MelonPreferences_Entry<float> pStrength, pJump, pWrist;
        RigManager rm; float rmSearch;
        Avatar curAv; bool worn, hasTendrils, hasReem, isHD;
        Transform root, fxRoot;
        MelonPreferences_Entry<float> pSfxVol;
        MelonPreferences_Entry<bool> pMirror;
        float now; bool lTrig, rTrig;
        float coreFlash;

        float tGlowLvl, tGlowTarget;
        public static MelonPreferences_Entry<string> pDbgAvatar;
        public static MelonPreferences_Entry<bool> pDbgTest;
        bool dbgSwapped; int dbgStep; Rigidbody dbgCube, dbgBall;
        HandRig hR, hL;
        public static MelonPreferences_Entry<string> pCalR, pCalL;
        public static MelonPreferences_Entry<string> pHDHands;
        public static MelonPreferences_Entry<bool> pDbgHands;
        float handLogT;
        float handSetupT;
        GameObject mirGO, mirCamGO; Camera mirCam; RenderTexture mirRT; Material mirMat;
        Vector3 mirP, mirN;
        const float MW=2.4f, MH=4f;
        float amCharge, amChargedAt, amBuzzT; bool amCharging, amCharged;
        GameObject amFX, amGlow, amLightGO; GYPunchSensor amSensor;
        public static MelonPreferences_Entry<bool> pRec;
        const string RECDIR=@"D:\BonelabMods\captures"; const int RW=400, RH=400;
        GameObject recCamGO; Camera recCam; RenderTexture recRT; Texture2D recTex;
        string recPending; int recIdx, recReem, recTend; bool recBroken;
        bool recBody; TendrilMode recLastTm;
        float recTendUntil, recTendNext, recReemNext;
        float recWornT;
        ReemState rs; float rsT; bool reemReady;
        // rig bones
        const int R_ROOT=0,R_BODY=1,R_NECK=2,R_HEAD=3,R_HALO=4,
                  R_UAR=5,R_FAR=6,R_UAL=7,R_FAL=8,
                  R_WRA=9,R_WWA=10,R_WRB=11,R_WWB=12,R_THR=13,R_SHR=14,R_THL=15,R_SHL=16,R_T1=17;
        Transform rRig, rRigParent, rPivot;
        Vector3 rRigLP; Quaternion rRigLR;
        Transform[] rbn; Quaternion[] rbRest;
        Vector3 rHaloLP, rHandLR, rHandLL;
        Vector3 rPos, rVel, rPrevVel;
        Vector3 aimPointR;
        float rYaw, rYawVel, rSpin, rPitch, rRoll, rBarrel, rLookYaw, rLookPit;
        float wPh;
        float cMid, cAmp, cFreq, cSweep, cFold, cWrap, cArmFwd, cArmRaise, cElbow,
              cLegTuck, cLegTrail, cKick, cBody, cTilt, cCrouch, cHeadDown;
        float tMid, tAmp, tFreq, tSweep, tFold, tWrap, tArmFwd, tArmRaise, tElbow,
              tLegTuck, tLegTrail, tKick, tBody, tTilt, tCrouch, tHeadDown;
        float legSwing, legSwingV, hopT, groundY, sadT;
        // track
        Rigidbody rTgt; AIBrain rBrainT;
        GameObject rAnchor; Rigidbody rAnchorRb; ConfigurableJoint rJoint;
        Vector3 rStart, presentSpot; float rTop; bool rHoldUp;
        GameObject rAura, rTrail, rReticle;
        Material rHaloMat; Color rHaloEm;
        SkinnedMeshRenderer reemSmr; Il2CppReferenceArray<Material> reemOrig;
        float readyGlow, readyFlash;
        bool tailOK;
        Quaternion rDiagSet;
        bool rDiagHas;
        int rDiagN;
        float skidFx;
        float watchT;
        float waveT, waveCool, idleLook, tWave, cWave;
        Vector3 idleLookAt;
        float fYaw;
        bool fYawInit;
        bool rNpc;
        bool skidDown;
        bool rSnap;
        bool rLookSet;
        bool rFlapSfx;
        float blinkHold;
        float tStomp, cStomp, stompPh;
        int exEyes=-1, exMouth;
        Vector3 standPos, rLookAt;
        Transform fEyeO, fEyeH, fEyeB, fMouS, fMouO;
        float vArmFwd, vArmRaise, vElbow, vBody, vTilt, vHeadDown, vTrail, vTuck;
        float vCrouch, vSplit, vSq;
        float cSplit, tSplit;
        float cPump, tPump;
        float cRock, tRock;
        bool carrying;
        Quaternion carryRel;
        float tTailP, cTailP, tailPh, tlX, tlY, tlXV, tlYV;
        Vector3 rLv;
        // tendrils
        const int DN=2;
        TendrilMode tm, tmBeforeFan;
        Transform foreL, handL;
        float clawOpen, clawOpenT;
        GameObject tReticle, tAimLine, tTrail, tSmear;
        GameObject shieldGO; Rigidbody shieldRb;
        bool aimValid;
        Vector3 aimPoint;
        Rigidbody aimRb;
        AIBrain aimBrain;
        Rigidbody gRb;
        AIBrain gBrain;
        GameObject gAnchor; Rigidbody gAnchorRb; ConfigurableJoint gJoint;
        float gHold, gShoot;
        Vector3 gPrevAnchor, gAnchorVel;
        Vector3 gLocal;
        Vector3 gpPoint, shootTarget;
        float gpLen;
        bool shootIsGrapple;
        float fanAng, fanSpeed;
        float whipCd;
        Vector3 whipDir;
        const float TRANGE=26f;
        float liveK;
        float hScan;
        float gSwing;
        float gExt;
        float gHandHold;
        float tipSoft;
        bool lGrip, gHand;
        bool hadCand;
        Rigidbody hCand;
        Vector3 hCandPoint;
        Vector3 gPrevAim, gSpring, gSpringV;
        AudioSource breathSrc;
        Animator jawAnim;
        int sfxNext;
        float stepCool;
        void SetupCape()
        {
            capeOK=false;
            chest=Bn("Chest"); hipsB=Bn("Hips"); neckB=Bn("Neck"); lUL=Bn("LeftUpperLeg"); lLL=Bn("LeftLowerLeg"); lF=Bn("LeftFoot");
            rUL=Bn("RightUpperLeg"); rLL=Bn("RightLowerLeg"); rF=Bn("RightFoot");
            if(chest==null||hipsB==null||neckB==null||lF==null||rF==null) return;
            // A model with GY_Cape_A1 gets five chains, A to E; otherwise it gets three, R, C and
            // L. Each chain has five bones suffixed 1 to 5.
            string[] pre=Bn("GY_Cape_A1")!=null?new[]{"A","B","C","D","E"}:new[]{"R","C","L"};
            NC=pre.Length;
            for(int j=0;j<NC;j++)
            {
                for(int k=0;k<5;k++)
                {
                    // One missing bone aborts with capeOK still false, so CapeSim and TeardownCape
                    // do nothing.
                    cb[j,k]=Bn("GY_Cape_"+pre[j]+(k+1)); if(cb[j,k]==null) return;
                    cRest[j,k]=cb[j,k].localRotation;
                }
            }
            for(int j=0;j<NC;j++)
            for(int k=0;k<4;k++)
            {
                // cLen is the rest length from bone k to bone k+1. cDir is that direction in bone
                // k's local space, which CapeSim uses later to re-aim the bone.
                Vector3 d=cb[j,k+1].position-cb[j,k].position;
                cLen[j,k]=d.magnitude;
                cDir[j,k]=cb[j,k].InverseTransformDirection(d.normalized);
            }
            for(int j=0;j<NC;j++)
            for(int k=0;k<5;k++)
            {
                // Current and previous positions start equal, which gives every Verlet point zero
                // initial velocity.
                cp[j,k]=cpp[j,k]=cb[j,k].position;
                // The rest position in chest space becomes a soft target that each point is pulled
                // toward while the torso moves.
                cRestL[j,k]=chest.InverseTransformPoint(cb[j,k].position);
            }
            // rest distance between neighbouring chains at every link
            for(int k=0;k<5;k++)
            for(int j=0;j<NC-1;j++)
                cH[j,k]=Vector3.Distance(cp[j,k],cp[j+1,k]);
            capeOK=true;
        }
        void TeardownCape()
        {
            if(!capeOK) return;
            for(int j=0;j<NC;j++)
            for(int k=0;k<5;k++)
            if(cb[j,k]!=null) cb[j,k].localRotation=cRest[j,k];
            capeOK=false;
        }
        void CapeSim(float dt)
        {
            if(!capeOK||chest==null) return;
            // Clamping keeps a long frame from launching the points. A 0.1 s hitch is simulated as
            // 0.033 s.
            dt=Mathf.Clamp(dt,0.001f,0.033f);
            for(int j=0;j<NC;j++)
            for(int k=0;k<5;k++) cb[j,k].localRotation=cRest[j,k];
            // If the rig cannot be read, the body velocity stays zero and the cape hangs on
            // gravity and wind alone.
            Vector3 wv=Vector3.zero; try{wv=rm.physicsRig.wholeBodyVelocity;}catch{}
            // The floor sits 0.16 below the lower foot.
            float floorY=Mathf.Min(lF.position.y,rF.position.y)-0.16f;
            // Two substeps of half the frame time each.
            float h=dt/2f;
            Vector3 gA=Physics.gravity*0.8f;
            // The wind is horizontal only: a slow sine/cosine drift of up to 0.5 plus Perlin gusts
            // within about ±0.9 per axis.
            Vector3 wind=new Vector3(Mathf.Sin(now*0.7f),0,Mathf.Cos(now*0.53f))*0.5f
                +new Vector3(Mathf.PerlinNoise(now*0.8f,0.3f)-0.5f,0,Mathf.PerlinNoise(0.7f,now*0.8f)-0.5f)*1.8f;
            for(int it=0;it<2;it++)
            {
                for(int j=0;j<NC;j++)
                {
                    // The first point of each chain is pinned to its animated bone, and its
                    // previous position is reset so it carries no velocity.
                    cp[j,0]=cb[j,0].position; cpp[j,0]=cp[j,0];
                    for(int k=1;k<5;k++)
                    {
                        // Verlet velocity loses 3% per substep.
                        Vector3 v=(cp[j,k]-cpp[j,k])*0.97f;
                        cpp[j,k]=cp[j,k];
                        // Subtracting 35% of the body velocity makes the cape trail behind
                        // movement. The scale grows along the chain: 0.45 at link 1 and 1.05 at
                        // the tip.
                        Vector3 a=gA+(wind-wv*0.35f)*(0.25f+0.2f*k);
                        cp[j,k]+=v+a*h*h;
                        Vector3 w=chest.TransformPoint(cRestL[j,k]);
                        float stf=Mathf.Lerp(0.09f,0.035f,(k-1)/3f);
                        // Stiffness falls from 0.09 at link 1 to 0.035 at the tip. The Pow makes
                        // it frame-rate independent: at h = 1/120 the exponent is 0.5, so link 1
                        // blends 1 - 0.91^0.5 ≈ 0.046 toward rest.
                        cp[j,k]=Vector3.Lerp(cp[j,k],w,1f-Mathf.Pow(1f-stf,h*60f));
                    }
                }
                // Collider bones are sampled once per substep and shared by all three constraint
                // passes.
                Vector3 bHip=hipsB.position, bNck=neckB.position, bLUL=lUL.position, bLLL=lLL.position;
                Vector3 bLF=lF.position, bRUL=rUL.position, bRLL=rLL.position, bRF=rF.position;
                for(int t=0;t<3;t++)
                {
                    for(int j=0;j<NC;j++)
                     for(int k=1;k<5;k++){
                        // The last argument is true only for the link attached to the pinned root
                        // point.
                        Dist(ref cp[j,k-1],ref cp[j,k],cLen[j,k-1],k==1);
                     }
                     // Neighbouring chains may not spread wider than their rest spacing at the
                     // same link. Row 0 is skipped because those points are pinned.
                     for(int lk=1;lk<5;lk++)
                      for(int j=0;j<NC-1;j++)
                      MaxDist(ref cp[j,lk],ref cp[j+1,lk],cH[j,lk]);
                     for(int j=0;j<NC;j++)
                      for(int lk=1;lk<5;lk++)
                      {
                      // The capsules are the torso, thighs and shins, with radii of 0.2 to 0.25.
                      // The floor clamp runs after them.
                      Capsule(ref cp[j,lk],bHip,bNck,0.25f);
                        Capsule(ref cp[j,lk],bLUL,bLLL,0.20f);
                        Capsule(ref cp[j,lk],bLLL,bLF,0.23f);
                        Capsule(ref cp[j,lk],bRUL,bRLL,0.20f);
                        Capsule(ref cp[j,lk],bRLL,bRF,0.23f);
                        if(cp[j,lk].y<floorY) cp[j,lk].y=floorY;
                      }
                }
            }
            // k rises, so each parent is rotated before its child's position is read. The tip
            // bone, k = 4, keeps its rest rotation.
            for(int j=0;j<NC;j++)
            for(int k=0;k<4;k++)
            {
                Transform t=cb[j,k]; t.localRotation=cRest[j,k];
                Vector3 d0=t.TransformDirection(cDir[j,k]);
                Vector3 d1=cp[j,k+1]-t.position;
                // Very short distances are skipped so a zero vector is never normalised.
                if(d1.sqrMagnitude>1e-8f) t.rotation=Quaternion.FromToRotation(d0,d1.normalized)*t.rotation;
            }
        }
        // a root-space direction expressed in the named bone's bind space
        Vector3 RestDirInBone(string meshName, string boneName, Vector3 dirRoot)
        {
            // A zero vector is the failure signal, and SetupEyes checks for it.
            Transform mt=Bn(meshName); if(mt==null) return Vector3.zero;
            var smr=mt.GetComponent<SkinnedMeshRenderer>(); if(smr==null) return Vector3.zero;
            var bones=smr.bones; var binds=smr.sharedMesh.bindposes;
            // The direction goes from root space to mesh space, then through the bone's bindpose.
            Vector3 dm=smr.transform.InverseTransformDirection(root.TransformDirection(dirRoot));
            for(int i=0;i<bones.Length&&i<binds.Length;i++)
                if(bones[i]!=null&&bones[i].name==boneName) return binds[i].MultiplyVector(dm).normalized;
            return Vector3.zero;
        }
        void SetupEyes()
        {
            pupil=Bn("GY_Pupil"); headB=Bn("Head");
            // Clearing pupil disables Eyes until setup runs again.
            if(pupil==null||headB==null){pupil=null;return;}
            pupilRest=pupil.localPosition;
            faceF=RestDirInBone("HeadMesh","Head",Vector3.forward);
            faceU=RestDirInBone("HeadMesh","Head",Vector3.up);
            if(faceF==Vector3.zero||faceU==Vector3.zero){pupil=null;return;}
            // Cross(up, forward) gives the face's right-hand direction in Unity's left-handed
            // axes.
            faceR=Vector3.Cross(faceU,faceF).normalized;
            eyeOff=Vector3.zero;
        }
        void Eyes(float dt)
        {
            if(pupil==null||headB==null) return;
            eyeScan-=dt;
            // NPCs within 15 are searched every 0.35 s rather than every frame.
            if(eyeScan<=0f){eyeScan=0.35f; eyeHas=NearestNpc(headB.position,15f,out eyeTgt);}
            float lx,ly;
            if(eyeHas)
            {
                Vector3 d=headB.InverseTransformDirection((eyeTgt-headB.position).normalized);
                // Flooring the forward component at 0.3 keeps targets to the side or behind from
                // blowing up the ratio. A fully sideways target gives 1/0.3 ≈ 3.3, clamped to 1.
                float fw=Mathf.Max(Vector3.Dot(d,faceF),0.3f);
                lx=Mathf.Clamp(Vector3.Dot(d,faceR)/fw,-1f,1f);
                ly=Mathf.Clamp(Vector3.Dot(d,faceU)/fw,-1f,1f);
            }
            else
            {
                saccT-=dt;
                if(saccT<=0f)
                {
                    // A new random gaze point is chosen every 0.25 to 1.9 s.
                    saccT=Random.Range(0.25f,1.9f);
                    sacc=new Vector3(Random.Range(-0.85f,0.85f),Random.Range(-0.6f,0.6f),0f);
                }
                lx=sacc.x; ly=sacc.y;
            }
            // Exponential smoothing at rate 22: at dt = 1/90 the gaze moves about 22% of the way
            // to its target.
            eyeOff=Vector3.Lerp(eyeOff,new Vector3(lx,ly,0f),1f-Mathf.Exp(-22f*dt));
            Vector3 wr=headB.TransformDirection(faceR), wu=headB.TransformDirection(faceU);
            tremT-=dt;
            // Between 1.4 and 3.8 s apart, a tremor burst of 0.3 to 0.8 s raises the jitter
            // amplitude to 0.034.
            if(tremT<=0f){tremT=Random.Range(1.4f,3.8f); tremBurst=Random.Range(0.3f,0.8f);}
            float amp=eyeHas?0.016f:0.011f;
            if(tremBurst>0f){tremBurst-=dt; amp=0.034f;}
            float nx=(Mathf.PerlinNoise(now*34f,0.37f)-0.5f)*2f;
            float ny=(Mathf.PerlinNoise(0.71f,now*41f)-0.5f)*2f;
            // Full gaze moves the pupil 0.062 sideways and 0.045 vertically in world units, plus
            // Perlin tremor.
            Vector3 off=wr*(eyeOff.x*0.062f+nx*amp)+wu*(eyeOff.y*0.045f+ny*amp);
            Transform par=pupil.parent;
            // The world offset is converted into the parent's local space, which accounts for bone
            // scaling.
            pupil.localPosition=pupilRest+(par!=null?par.InverseTransformVector(off):off);
            if(!eyeLogged)
            {
                eyeLogged=true;
                LoggerInstance.Msg("[Eyes] pupil ok, bone scale="+pupil.lossyScale.x.ToString("F3"));
            }
        }
        void SetupCollar()
        {
            collarOK=false;
            for(int i=0;i<7;i++)
            {
                colB[i]=Bn("GY_Collar_"+(i+1)); colE[i]=Bn("GY_CollarEnd_"+(i+1));
                // Each collar bone needs a matching end marker. Any missing pair leaves collarOK
                // false.
                if(colB[i]==null||colE[i]==null) return;
                colRest[i]=colB[i].localRotation;
                colP[i]=colE[i].position; colV[i]=Vector3.zero;
                // The length is floored at 0.05 so the wobble and clamp distances below never
                // collapse to zero.
                colLen[i]=Mathf.Max(0.05f,Vector3.Distance(colB[i].position,colE[i].position));
            }
            collarOK=true;
        }
        void CollarSim(float dt)
        {
            if(!collarOK) return;
            dt=Mathf.Clamp(dt,0.001f,0.05f);
            // Substeps are at most 9 ms. A 0.05 s frame becomes 6 steps of about 8.3 ms.
            int steps=Mathf.Max(1,Mathf.CeilToInt(dt/0.009f));
            float sdt=dt/steps;
            for(int i=0;i<7;i++)
            {
                Transform b=colB[i]; b.localRotation=colRest[i];
                Vector3 pivot=b.position, tip=colE[i].position;
                float len=colLen[i];
                // An idle wobble of 1.2% of the bone length, phase-shifted per bone.
                tip+=(root.right*Mathf.Sin(now*1.9f+i*1.3f)+Vector3.up*Mathf.Cos(now*2.3f+i))*(0.012f*len);
                // If the simulated point is more than three lengths from its target, for example
                // after a teleport, it snaps back with no velocity.
                if((colP[i]-tip).sqrMagnitude>9f*len*len){colP[i]=tip; colV[i]=Vector3.zero;}
                for(int s=0;s<steps;s++)
                {
                    // Stiffness 441 = 21² and damping 12.6 = 2 × 0.3 × 21 give a spring with
                    // natural frequency 21 rad/s and damping ratio 0.3, so it overshoots slightly.
                    colV[i]+=((tip-colP[i])*441f-colV[i]*12.6f)*sdt;
                    colP[i]+=colV[i]*sdt;
                }
                Vector3 off=colP[i]-tip;
                float d=off.magnitude, maxD=0.3f*len;
                // Keeps the point within 30% of the bone length of its target and removes the
                // velocity pointing further outward.
                if(d>maxD)
                {
                    colP[i]=tip+off*(maxD/d);
                    colV[i]-=off/d*Mathf.Max(0f,Vector3.Dot(colV[i],off/d));
                }
                // The bone is turned by the rotation taking its rest tip direction to the
                // simulated one.
                Vector3 rest=tip-pivot, cur=colP[i]-pivot;
                if(rest.sqrMagnitude>1e-8f&&cur.sqrMagnitude>1e-8f)
                    b.rotation=Quaternion.FromToRotation(rest.normalized,cur.normalized)*b.rotation;
            }
        }
        void TeardownCollar()
        {
            if(!collarOK) return;
            for(int i=0;i<7;i++) if(colB[i]!=null) colB[i].localRotation=colRest[i];
            collarOK=false;
        }
        public override void OnInitializeMelon()
        {
            // Sets the static instance used through I.
            I=this;
            var cat=MelonPreferences.CreateCategory("Graveyard");
            // The preferences live in the "Graveyard" category. Each entry is created with its
            // default value and description.
            pHub=cat.CreateEntry("BootToHub",true,"Skip Void G114 and start in the BONELAB Hub");
            pStrength=cat.CreateEntry("StrengthMultiplier",2.2f,"Arm/grip strength multiplier while Graveyard is worn");
            pJump=cat.CreateEntry("JumpMultiplier",1.6f,"Jump velocity multiplier while Graveyard is worn");
            pWrist=cat.CreateEntry("WristRelax",0.3f,"0 = off, 1 = empty hands fully follow the forearm");
            pDbgAvatar=cat.CreateEntry("DebugAutoAvatar","","(debug) avatar barcode to auto-equip on load");
            pDbgTest=cat.CreateEntry("DebugSelfTest",false,"(debug) run the ability self test after equipping");
            pDbgHands=cat.CreateEntry("DebugHands",false,"(debug) log hand/arm angles every second");
            pCalR=cat.CreateEntry("WristOffsetRight","43,0,0","wrist straightening for the right hand (degrees)");
            pCalL=cat.CreateEntry("WristOffsetLeft","46,0,0","wrist straightening for the left hand (degrees)");
            pHDHands=cat.CreateEntry("HDHandMode","native","Graveyard HD hands: native = the game poses the fingers, proxy = the mod poses them");
            pMirror=cat.CreateEntry("Mirror",false,"double-tap X puts a mirror in front of you (off by default: X is also the slow motion button)");
            pSfxVol=cat.CreateEntry("SoundVolume",1f,"volume of the Graveyard / Reem sound effects (0 = off, 1 = normal, 2 = loud)");
            pRec=cat.CreateEntry("Recorder",false,"save pictures of the avatar to D:\\BonelabMods\\captures while playing");
            // Old .bmp captures are removed at start-up. Any file or directory error is ignored.
            try{
                if(Directory.Exists(RECDIR))
                    foreach(string f in Directory.GetFiles(RECDIR,"*.bmp")) File.Delete(f);
            }catch{}
            // The sensor type must be registered with Il2Cpp before it can be added as a
            // component. A failure is logged, not thrown.
            try{ ClassInjector.RegisterTypeInIl2Cpp<GYPunchSensor>(); }
            catch(Exception e){ LoggerInstance.Warning("sensor register: "+e.Message); }
            LoggerInstance.Msg("Graveyard mod ready (Eldelio + Claude).");
        }
        public void Err(string where, Exception e)
        {
            // Each location logs at most once every 5 s, so an error repeating every frame does
            // not flood the log.
            if(errT.TryGetValue(where,out float last)&&Time.time-last<5f) return;
            errT[where]=Time.time;
            LoggerInstance.Warning("["+where+"] "+e?.ToString());
        }
        void TryRun(string n, Action a)
        {
            // Runs the action and sends any exception to Err under the given name.
            try{a();}catch(Exception e){Err(n,e);}
        }
        Transform Bn(string n)
        {
            // Returns null when the name is not in boneByName; every caller checks for this.
            return boneByName.TryGetValue(n,out Transform t)?t:null;
        }
        static bool IsGraveyard(Avatar av)
        {
            // An avatar counts as Graveyard when it has a direct child named GY_FX. Any exception
            // while reading it counts as false.
            try{ return av!=null&&av.transform.Find("GY_FX")!=null; }
            catch{ return false; }
        }
    }
}
