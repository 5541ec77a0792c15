/*
 * A catapult game object with an 11×14×20 ODE box and a body that ignores gravity and is held 7
 * units above the landscape each frame while alive. The constructor builds the catapult entity,
 * two soldier entities on child nodes, non-looping animations and a particle system with emission
 * off. It then faces the closest wall target. While alive, MoveFrame slerps toward the target.
 * When the random shot timer runs out, it restarts the fire animations, flags a boulder and picks
 * a new target; the boulder itself spawns once at least 1 time unit has passed. RemoveHitPoints
 * drives damage. A hit makes a short particle burst; reaching zero makes a large burst, plays the
 * teleport sound and calls CleanUp. After death, MoveFrame tears down the particles at 3.4 and
 * removes the object from the level.
 */
using System.Collections.Generic;

namespace RaltaRio.JOTDR
{
    class Catapult : GameObject
    {
        OgreDotNet.Entity ogreEntity;

        OgreDotNet.Entity ogreEntitySoldier1;
        OgreDotNet.SceneNode ogreSceneNodeSoldier1;
        OgreDotNet.Entity ogreEntitySoldier2;
        OgreDotNet.SceneNode ogreSceneNodeSoldier2;

        OgreDotNet.AnimationState attack1;
        CatapultState state;
        /// <summary>
        /// Counts up while alive. It is reset both when a shot is triggered and when the boulder
        /// spawns, so the next shot timer runs from the spawn.
        /// </summary>
        float timeSinceLastBoulder;
        float timeTillNextBoulder;
        string name;
        OgreDotNet.ParticleSystem ogreParticleSystem;
        OgreDotNet.SceneNode ogreParticleSceneNode;

        float finalAnimTime;
        /// <summary>
        /// Set when a shot starts. The boulder is created on a later frame, once
        /// timeSinceLastBoulder reaches 1, and the flag is then cleared.
        /// </summary>
        bool boulderNeeded = false;
        float angle;
        float initialVelocity;
        RaltaRio.Sound.SoundInstance teleportSound;
        string model;
        OgreDotNet.AnimationState soldierAnimState1;
        OgreDotNet.AnimationState soldierAnimState2;
        WallBlock target;
        /// <summary>
        /// False until the first shot, which keeps the fire animations from playing out at spawn.
        /// </summary>
        bool haveFiredOnce = false;
        /// <summary>
        /// The constructor overwrites this with its hitPoints argument. Death logic relies on the
        /// value being clamped to exactly 0.
        /// </summary>
        float hitPoints = 100f;
        /// <summary>
        /// Remaining time of a non-lethal hit burst. Null means no burst is running.
        /// </summary>
        float? hitParticleTime = null;
        
        public Catapult(OgreDotNet.SceneManager sceneManager,
            ODE.World physicsWorld, ODE.Space physicsSpace, Level level,
            string name, Microsoft.DirectX.Vector3 position, ObjectSide objectSide,
            float rotation, float hitPoints, 
            float angle, float initialVelocity, string model)
            : base(sceneManager,physicsWorld,physicsSpace,level)
        {
            this.name = name;
            this.model = model;
            // The collision box is 11×14×20, while the mass is computed from a 10×10×10 box of
            // total 1000.
            ODE.Geoms.Geom physicsShape = new ODE.Geoms.Box(11,14,20);
            physicsShape.Collide += new ODE.Geoms.GeomContactEventHandler(physicsShape_Collide);
            
            ODE.Body body = new ODE.Body(physicsWorld);
            // Gravity is off because MoveFrame places Y on the landscape itself while the catapult
            // is alive.
            body.InfluencedByGravity = false;
            body.Mass = ODE.Mass.BoxTotal(1000, 10,10,10);

            this.angle = angle;
            this.initialVelocity = initialVelocity;
            this.hitPoints = hitPoints;

            // Uses the same +7 landscape offset that MoveFrame reapplies each living frame.
            position.Y = level.GetLandscapeHeight(position.X,position.Z) + 7f;
            ogreEntity = sceneManager.CreateEntity(name, "catapult.mesh");
            SetupObject(physicsShape, body, name, objectSide, ogreEntity, 
                position, rotation, 
                new Microsoft.DirectX.Vector3(8.112f, -5.606f, -7.151f), 
                new Microsoft.DirectX.Vector3(1f, 1f, 1f), null, null, null);
            // Starts the body at zero yaw. If a target is found, the constructor replaces this
            // with the facing orientation.
            body.Rotation = Microsoft.DirectX.Matrix.RotationY(0f);
            // With a fixed vertical yaw axis, later LookAt calls turn the node about Y.
            ogreSceneNode.SetFixedYawAxis(true, new Math3D.Vector3(0, 1, 0));
            attack1 = ogreEntity.GetAnimationState("Fire");
            // Non-looping. Each shot rewinds it with SetTimePosition(0), and MoveFrame advances
            // it.
            attack1.SetLoop(false);
            attack1.SetEnabled(true);

            //Soldier 1 creation
            ogreEntitySoldier1 = sceneManager.CreateEntity(name + "_solider1",
                        "soldier2_" + model + ".mesh");
            ogreSceneNodeSoldier1 = ogreSceneNode.CreateChildSceneNode();
            ogreSceneNodeSoldier1.Scale(.5f, .5f, .5f);
            ogreSceneNodeSoldier1.AttachObject(ogreEntitySoldier1);
            // Both soldiers get the same offset, scale and parent. They differ only by the
            // animations named Catapult1 and Catapult2.
            ogreSceneNodeSoldier1.SetPosition(new Math3D.Vector3(8.112f, 1.394f, -5.728f) * -1f);

            //Soldier 2 creation
            ogreEntitySoldier2 = sceneManager.CreateEntity(name + "_solider2",
                        "soldier2_" + model + ".mesh");
            ogreSceneNodeSoldier2 = ogreSceneNode.CreateChildSceneNode();
            ogreSceneNodeSoldier2.Scale(.5f, .5f, .5f);
            ogreSceneNodeSoldier2.AttachObject(ogreEntitySoldier2);
            ogreSceneNodeSoldier2.SetPosition(new Math3D.Vector3(8.112f, 1.394f, -5.728f) * -1f);

            soldierAnimState1 = ogreEntitySoldier1.GetAnimationState("Catapult1");
            soldierAnimState1.Enabled = true;
            soldierAnimState1.Loop = false;
            soldierAnimState2 = ogreEntitySoldier2.GetAnimationState("Catapult2");
            soldierAnimState2.Enabled = true;
            soldierAnimState2.Loop = false;

            // A null result leaves the catapult at zero yaw and, since shots trigger only with a
            // target, it never fires.
            target = (WallBlock)level.FindClosestWallTarget(this);
            if (target != null)
            {
                // The look-at point uses the catapult's own Y, so the facing stays horizontal.
                ogreSceneNode.LookAt(new Math3D.Vector3(
                    target.PhysicsBody.Position.X, body.Position.Y,
                    target.PhysicsBody.Position.Z),
                    OgreDotNet.Node.TransformSpace.TS_WORLD);
                // Copies the node's orientation into the physics body so both face the target from
                // the start.
                body.Rotation = Microsoft.DirectX.Matrix.RotationQuaternion(
                    new Microsoft.DirectX.Quaternion(
                    ogreSceneNode.Orientation.x,
                    ogreSceneNode.Orientation.y,
                    ogreSceneNode.Orientation.z,
                    ogreSceneNode.Orientation.w));
            }

            // Time until the first shot: 20 plus five times the level's random number. A random
            // value of 0.5 gives 22.5.
            timeTillNextBoulder = 20f + 5f * (float)level.GetRandomNumber();
            ogreParticleSystem = sceneManager.CreateParticleSystem(name + "particles",
                "Transport_catapult_" + model);
            ogreParticleSceneNode =
                sceneManager.GetRootSceneNode().CreateChildSceneNode(
                name + "ParticleNode");
            ogreParticleSceneNode.AttachObject(ogreParticleSystem);
            ogreParticleSceneNode.SetPosition(new Math3D.Vector3(
                body.Position.X, body.Position.Y, body.Position.Z));
            // Emission starts at zero. Only RemoveHitPoints turns the emitter on.
            ogreParticleSystem.GetEmitter(0).EmissionRate = 0f;
        }

        public void RemoveHitPoints(float pointsToRemove)
        {
            // Once dead, further damage is ignored, so the death branch below runs only once. This
            // works only because of the clamp to exactly 0.
            if (hitPoints == 0)
            {
                return;
            }
            // For example, 30 points minus 50 gives −20. That is clamped to 0 and takes the death
            // branch.
            hitPoints -= pointsToRemove;
            if (hitPoints <= 0)
            {
                hitPoints = 0;
                IsTarget = false;
                // Cancels any hit burst so MoveFrame does not drop the death burst's 6000 rate
                // back to 0 when the burst timer ends.
                hitParticleTime = null;
                ogreParticleSystem.GetEmitter(0).EmissionRate = 6000f;
                CleanUp();

                if (level.teleportSound != null)
                {
                    // The sound instance is created lazily on first use and kept until MoveFrame
                    // removes it during teardown.
                    if (teleportSound == null)
                    {
                        teleportSound = level.mainApplication.soundController.AddSoundInstance(
                            level.teleportSound);
                        teleportSound.SetReferenceDistance(100f);
                        teleportSound.SetMaxDistance(200f);
                    }
                    teleportSound.SetPosition(physicsBody.Position.X,
                        physicsBody.Position.Y,
                        physicsBody.Position.Z, true);
                    // The Software sound setting plays with an extra 0.2 argument; other settings
                    // use the two-argument form.
                    if (level.mainApplication.userSettings.soundSettings ==
                        SoundSettings.Software)
                    {
                        teleportSound.Play(false, false, 0.2f);
                    }
                    else
                    {
                        teleportSound.Play(false, false);
                    }
                }
            }
            else
            {
                // Each non-lethal hit restarts a 0.3 burst at rate 1000. MoveFrame switches it off
                // when the time runs out.
                hitParticleTime = 0.3f;
                ogreParticleSystem.GetEmitter(0).EmissionRate = 1000f;
            }
        }

        public bool Rolling()
        {
            // Velocity is compared exactly against zero, so any tiny leftover speed counts as
            // rolling. A living catapult never reports rolling.
            if (hitPoints <= 0f && physicsBody.Velocity != new Microsoft.DirectX.Vector3(0f,0f,0f))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        void physicsShape_Collide(ODE.ContactEventArgs eventArgs)
        {
            bool blowup = false;
            if (hitPoints > 0)
            {
                // UserData is compared by exact type, so subclasses of FireBall or Soldier do not
                // match these checks.
                if (eventArgs.CollidingGeom.UserData.GetType() != typeof(FireBall))
                {
                    blowup = true;
                }
            }
            else
            {
                // After death, the catapult deals 100 damage to any Soldier it touches.
                if (eventArgs.CollidingGeom.UserData.GetType() == typeof(Soldier))
                {
                    ((Soldier)eventArgs.CollidingGeom.UserData).RemoveHitPoints(100f);
                }
                // A dead catapult does not blow up on FireBall or Level contacts. While alive,
                // only FireBall contacts are spared.
                if (eventArgs.CollidingGeom.UserData.GetType() != typeof(FireBall) &&
                    eventArgs.CollidingGeom.UserData.GetType() != typeof(Level))
                {
                    blowup = true;
                }
            }
            AddCollision((GameObject)eventArgs.CollidingGeom.UserData, blowup, eventArgs);
        }


        public override void MoveFrame(float timeSinceLastFrame, System.Collections.Generic.LinkedList<InputEvent> inputEvents)
        {
            // Keeps the sound source at the body each frame. Here the last argument is false,
            // while RemoveHitPoints passes true.
            if (teleportSound != null)
            {
                teleportSound.SetPosition(physicsBody.Position.X,
                    physicsBody.Position.Y,
                    physicsBody.Position.Z, false);
            }

            if (hitParticleTime != null)
            {
                // Counts down the hit burst. Once it reaches zero or below, the timer is cleared
                // and emission stops.
                hitParticleTime = hitParticleTime - timeSinceLastFrame;
                if (hitParticleTime <= 0f && hitParticleTime != null)
                {
                    hitParticleTime = null;
                    ogreParticleSystem.GetEmitter(0).EmissionRate = 0f;
                }
            }

            // The dead branch skips height clamping, targeting and firing, so the body moves only
            // by physics until removal.
            if (hitPoints == 0)
            {
                finalAnimTime += timeSinceLastFrame;
                // At 0.3 after death the emitters are removed, which ends the death burst.
                if (finalAnimTime >= .3)
                {
                    ogreParticleSystem.removeAllEmitters();
                }
                // At 3.4 the particle node and system are destroyed, the sound is removed and the
                // level removes the catapult.
                if (finalAnimTime >= 3.4)
                {
                    ogreParticleSceneNode.DetachAllObjects();
                    sceneManager.DestroyParticleSystem(ogreParticleSystem);
                    sceneManager.GetRootSceneNode().RemoveChild(ogreParticleSceneNode);
                    ogreParticleSceneNode.Dispose();
                    if (teleportSound != null)
                    {
                        teleportSound.Remove();
                        teleportSound = null;
                    }
                    level.RemoveObject(this);
                }
                base.MoveFrame(timeSinceLastFrame, inputEvents);
                return;
            }

            // The shot timer accumulates only while alive. The height clamp below replaces any
            // vertical motion on every living frame.
            timeSinceLastBoulder += timeSinceLastFrame;

            // Make sure to stay above the ground
            physicsBody.Position =
                new Microsoft.DirectX.Vector3(physicsBody.Position.X,
                level.GetLandscapeHeight(physicsBody.Position.X, physicsBody.Position.Z) + 7f,
                physicsBody.Position.Z);

            // Only the FightingTarget state has handling. In any other state, only the height
            // clamp and base.MoveFrame run.
            switch (state)
            {
                case CatapultState.FightingTarget:

                    if (haveFiredOnce)
                    {
                        attack1.AddTime(timeSinceLastFrame);
                        soldierAnimState1.AddTime(timeSinceLastFrame);
                        soldierAnimState2.AddTime(timeSinceLastFrame);
                    }
                    // The boulder spawns once at least 1 has passed since the shot began. Its
                    // spawn checks only this flag, not whether a target still exists.
                    if (boulderNeeded && timeSinceLastBoulder >= 1f)
                    {
                        // The (0, 30, 15) offset is rotated by the body's current rotation, so the
                        // spawn point turns with the catapult.
                        Microsoft.DirectX.Vector3 positionOffset = Microsoft.DirectX.Vector3.TransformCoordinate(
                            new Microsoft.DirectX.Vector3(0f,30f,15f), physicsBody.Rotation);
                        Microsoft.DirectX.Vector3 boulderPosition = physicsBody.Position + positionOffset;
                        level.AddObject(
                            new Boulder(sceneManager, physicsWorld, physicsSpace,
                            level, physicsBody.Rotation, boulderPosition, this,
                            angle, initialVelocity));
                        timeSinceLastBoulder = 0f;
                        boulderNeeded = false;
                    }

                    //Aligns Catapult  to face Target
                    if (target != null)
                    {
                        // The node snaps to face the target at the catapult's own height. The body
                        // then turns toward that orientation gradually.
                        ogreSceneNode.LookAt(new Math3D.Vector3(
                            target.PhysicsBody.Position.X, physicsBody.Position.Y,
                            target.PhysicsBody.Position.Z),
                            OgreDotNet.Node.TransformSpace.TS_WORLD);

                        // The slerp factor is the frame time. A 0.1 frame covers 10% of the
                        // remaining turn, so the body closes in on the target over several frames.
                        physicsBody.Rotation = Microsoft.DirectX.Matrix.RotationQuaternion(
                            Microsoft.DirectX.Quaternion.Slerp(
                            Microsoft.DirectX.Quaternion.RotationMatrix(physicsBody.Rotation),
                            new Microsoft.DirectX.Quaternion(
                            ogreSceneNode.Orientation.x,
                            ogreSceneNode.Orientation.y,
                            ogreSceneNode.Orientation.z,
                            ogreSceneNode.Orientation.w),
                            1f * timeSinceLastFrame));

                        // The timer counts from the last boulder spawn. When it passes the random
                        // limit, a new shot starts with fresh animations and a new limit.
                        if (timeSinceLastBoulder > timeTillNextBoulder)
                        {
                            timeSinceLastBoulder = 0;
                            timeTillNextBoulder = 20f + 5f * (float)level.GetRandomNumber();
                            attack1.SetTimePosition(0f);
                            soldierAnimState1.SetTimePosition(0f);
                            soldierAnimState2.SetTimePosition(0f);
                            boulderNeeded = true;
                            haveFiredOnce = true;
                            // A target is picked again on each shot. A null result stops further
                            // shots, although a boulder already flagged still spawns.
                            target = (WallBlock)level.FindClosestWallTarget(this);
                        }
                    }

                    break;
            }
            // Called on every living frame, after all state handling.
            base.MoveFrame(timeSinceLastFrame, inputEvents);
        }
    }
}
