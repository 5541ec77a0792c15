/*
 * A soldier unit driven by a per-frame state machine. It finds the closest target, runs toward it,
 * and either attacks it directly or pairs with an enemy soldier at a shared fight position for a
 * duel with synchronized animations. When its hit points reach zero it plays a timed teleport
 * sequence and removes itself from the level. The constructor sets everything up,
 * SetInitialOrientation can face the unit at its first target, MoveFrame runs every frame, and
 * physicsShape_Collide reverts moves that bump into other objects. Static group counters spread
 * the costly target searches across frames, and in a duel the controlling soldier drives the
 * opponent through SetFightingSlave and by writing the opponent's fields directly.
 */
using System;
using System.Collections.Generic;
using ODE;
using OgreDotNet;
using RaltaRio.Sound;
using Microsoft.DirectX;

namespace RaltaRio.JOTDR
{
    /// <summary>
    /// Movement is kinematic: each frame the code writes physicsBody.Position and
    /// physicsBody.Rotation itself, and the physics engine is used mainly for collision detection
    /// and for the death knockback.
    /// </summary>
    class Soldier : GameObject
    {
        /// <summary>
        /// A new soldier starts idle and only begins running once its group's turn in MoveFrame
        /// finds a target for it.
        /// </summary>
        SoldierState state = SoldierState.NoTarget;

        /// <summary>
        /// Read-only for outside code, although soldiers inside this class set each other's state
        /// directly when they pair up for a duel.
        /// </summary>
        public SoldierState State
        {
            get
            {
                return state;
            }
        }

        /// <summary>
        /// Scales both the animation playback rate and the running velocity. The constructor
        /// replaces this default with a random value.
        /// </summary>
        private float speed = 1.0f;
        Entity ogreEntity;
        /// <summary>
        /// Both sound instances are created lazily on first use and removed when no longer needed,
        /// so each soldier holds at most one of each.
        /// </summary>
        SoundInstance swordClash = null, teleportSound = null;
        float currentFightTime;
        /// <summary>
        /// A shared round-robin counter. Each new soldier takes the current value as its group, and
        /// the counter wraps from framesBetweenLogic back to 1.
        /// </summary>
        static int soldierGroup = 1;
        /// <summary>
        /// The number of groups. Changing it affects only soldiers constructed afterwards, because
        /// existing soldiers keep their stored group.
        /// </summary>
        public static int framesBetweenLogic = 30;
        /// <summary>
        /// A soldier runs its target search and facing checks only on frames where its group equals
        /// this value. Nothing in this class changes it.
        /// </summary>
        public static int currentMoveGroup = 1;
        /// <summary>
        /// Can be a Soldier or some other GameObject. The damage code casts any target that is not
        /// a Soldier to Catapult.
        /// </summary>
        GameObject target;
        /// <summary>
        /// Zero acts as the death marker: it starts the teleport sequence in MoveFrame and makes
        /// RemoveHitPoints ignore any further hits.
        /// </summary>
        float hitPoints;
        float timeRunningAround;
        /// <summary>
        /// Accumulates fight time so that damage is applied once per 10 units of
        /// timeSinceLastFrame, never every frame.
        /// </summary>
        float timeSinceRemoveHitPoints;
        /// <summary>
        /// The duel duration, picked randomly when the controller arrives. After it elapses the
        /// final blow is decided.
        /// </summary>
        float fightLength;
        /// <summary>
        /// The meeting point for a duel pair. The initiating soldier writes the same value into
        /// both itself and its opponent.
        /// </summary>
        public System.Nullable<Vector3> fightPosition = null;
        string name;
        /// <summary>
        /// The position at the start of the current frame. Collisions restore it to undo the
        /// frame's move, and it also places the sword clash sound.
        /// </summary>
        Vector3 previousPosition;
        /// <summary>
        /// Chooses which way to turn 135 degrees when a collision starts a detour.
        /// </summary>
        bool runAroundRight = true;
        public AnimationController animationController;
        ParticleSystem ogreParticleSystem;
        SceneNode ogreParticleSceneNode;
        /// <summary>
        /// Steps 1 to 5 through the teleport sequence. Each stage runs once, when finalAnimTime
        /// passes its threshold.
        /// </summary>
        int finalAnimStage = 1;
        bool speedSet = false;
        /// <summary>
        /// Time elapsed since hit points reached zero, used to schedule the teleport stages.
        /// </summary>
        float finalAnimTime;
        int thisSoldierGroup;
        string mesh;
        /// <summary>
        /// If this is set when the soldier dies, the soldier turns toward this point and is knocked
        /// back away from it.
        /// </summary>
        public System.Nullable<Vector3> fireballPosition = null;
        /// <summary>
        /// Set just before a duel's final blow. It stops RemoveHitPoints from queuing a second
        /// Defence1 animation and from applying the knockback.
        /// </summary>
        bool finishedBySoldier = false;
        /// <summary>
        /// Becomes true once the soldier faces its opponent within about 45 degrees (dot product
        /// above 0.7). From then on the fight states stop turning it.
        /// </summary>
        bool alreadyLookingAt = false;

        public Soldier(SceneManager sceneManager, World physicsWorld, Space physicsSpace, Level level, string name, Vector3 position, ObjectSide objectSide, float hitPoints, string mesh) : base(sceneManager, physicsWorld, physicsSpace, level)
        {
            // Trace with framesBetweenLogic = 30: the first 30 soldiers get groups 1 to 30, the
            // 31st gets group 1 again, and so on.
            thisSoldierGroup = soldierGroup;
            soldierGroup++;
            if (soldierGroup > framesBetweenLogic)
                soldierGroup = 1;

            this.name = name;
            this.mesh = mesh;

            //init physics shape
            ODE.Geoms.Geom physicsShape = new ODE.Geoms.Sphere(0.5f);
            // Every contact with this sphere goes through physicsShape_Collide, which both steers
            // around obstacles and forwards the contact to AddCollision.
            physicsShape.Collide += new ODE.Geoms.GeomContactEventHandler(physicsShape_Collide);

            //init physics body
            ODE.Body physicsBody = new ODE.Body(physicsWorld);
            // Gravity is off because the soldier is positioned by hand each frame. RemoveHitPoints
            // turns it on only for the death knockback.
            physicsBody.InfluencedByGravity = false;
            physicsBody.Mass = ODE.Mass.BoxTotal(10, 2f, 2f, 2f);

            this.hitPoints = hitPoints;

            // If GetRandomNumber returns values in [0,1], the speed falls between 0.9 and 1.3. For
            // example, 0.5 gives 1.1.
            speed = (float)(0.9f + level.GetRandomNumber() * 0.4f);

            //init entity
            position.Y = level.GetLandscapeHeight(position.X, position.Z);

            // The soldier's name doubles as the scene entity name. The teleport particle names are
            // also built from it.
            ogreEntity = sceneManager.CreateEntity(name, mesh + ".mesh");
            SetupObject(physicsShape, physicsBody, name, objectSide, ogreEntity, position, 0, new Vector3(0.0f, -2.846f, 0.0f), new Vector3(0.5f, 0.5f, 0.5f), null, null, null);
            // With a fixed vertical yaw axis, each LookAt call only turns the model around Y, so
            // the soldier stays upright.
            ogreSceneNode.SetFixedYawAxis(true, Math3D.Vector3.UnitY);

            //setup animations
            animationController = new AnimationController(ogreEntity);
            animationController.AddAnimation("StandingStill", false, speed, 0.1f, 0.2f, TransitionMethod.InstantFade, true);
            // Advancing by zero time applies the idle pose immediately, before the first frame.
            animationController.AddTime(0);

            target = null;

            // Set here so that a collision reported before the first MoveFrame still restores a
            // valid position.
            previousPosition = physicsBody.Position;

            // These events fire at the given points of the Attack2 to Attack4 clips, which are the
            // exchange clips used in duels. MoveFrame plays the clash sound for any triggered
            // event, whatever its id.
            if (level.swordClashSound != null)
            {
                animationController.AddEvent("Attack2", 0.56f, 1);

                animationController.AddEvent("Attack3", 0.56f, 2);

                animationController.AddEvent("Attack4", 0.92f, 3);
            }
        }

        /// <summary>
        /// Turns the soldier instantly, with no slerp, toward the closest target. The look point
        /// uses the soldier's own height so that only the yaw changes.
        /// </summary>
        public void SetInitialOrientation()
        {
            GameObject initialTarget = level.FindClosestTarget(this, false, true, false);
            if (initialTarget != null)
            {
                ogreSceneNode.LookAt(new Math3D.Vector3(initialTarget.PhysicsBody.Position.X, physicsBody.Position.Y, initialTarget.PhysicsBody.Position.Z), Node.TransformSpace.TS_WORLD);
                // A pattern repeated throughout the class: the scene node's LookAt computes the
                // orientation, which is then copied as a quaternion into the physics body
                // rotation.
                physicsBody.Rotation = Matrix.RotationQuaternion(new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w));
            }
        }

        /// <summary>
        /// Subtracts damage and handles death. Example: with 15 points, removing 10 leaves 5;
        /// removing 10 again gives -5, which is clamped to 0 and marks the soldier dead.
        /// </summary>
        public void RemoveHitPoints(float pointsToRemove)
        {
            // Without this guard, a second hit after death would replay the death animation and
            // could push the body again.
            if (hitPoints == 0)
                return;

            hitPoints -= pointsToRemove;
            if (hitPoints <= 0)
            {
                hitPoints = 0;
                // Clearing IsTarget makes the opponents' checks on target.IsTarget fail, so they
                // drop this soldier and look for a new target.
                IsTarget = false;

                if (!finishedBySoldier)
                {
                    // This animation does not loop, and nothing re-queues a looping one, so the
                    // soldier holds this pose while the teleport sequence runs.
                    animationController.AddAnimation("Defence1", false, 1.7f, 0.1f, 0.5f, TransitionMethod.InstantFade, false);
                    if (fireballPosition != null)
                    {
                        ogreSceneNode.LookAt(new Math3D.Vector3(fireballPosition.Value.X, physicsBody.Position.Y, fireballPosition.Value.Z), Node.TransformSpace.TS_WORLD);
                        physicsBody.Rotation = Matrix.RotationQuaternion(new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w));
                        // The force is defined in local space and rotated into world space.
                        // Forward movement uses local -Z and the soldier now faces the fireball,
                        // so the +Z part (5000 to 8000) throws it away from the fireball while
                        // 8000 lifts it upward.
                        physicsBody.AddForce(Vector3.TransformCoordinate(new Vector3(0, 1000 * 8, 1000 * (5 + (float)level.GetRandomNumber() * 3)), physicsBody.Rotation));
                        physicsBody.InfluencedByGravity = true;
                    }
                }
            }
        }

        void physicsShape_Collide(ContactEventArgs eventArgs)
        {
            // Contacts with fireballs, the level, and dragons never trigger a detour. Only other
            // objects, such as soldiers and catapults, do.
            if (eventArgs.CollidingGeom.UserData.GetType() != typeof(FireBall) && eventArgs.CollidingGeom.UserData.GetType() != typeof(Level) && 
                eventArgs.CollidingGeom.UserData.GetType() != typeof(PlayerDragon) && eventArgs.CollidingGeom.UserData.GetType() != typeof(NonPlayerDragon))
            {
                if (state == SoldierState.RunningAround || state == SoldierState.RunningTowardsTarget || state == SoldierState.WalkingTowardsTarget)
                {
                    // Bumping into its own target is expected when closing in, so only contact
                    // with other objects makes the soldier detour.
                    if (eventArgs.CollidingGeom.UserData != target)
                    {
                        // If the soldier is already running around, it only reverts its position.
                        // The timer and turn direction are kept so that it does not turn again on
                        // every contact.
                        if (state != SoldierState.RunningAround)
                        {
                            state = SoldierState.RunningAround;
                            timeRunningAround = 0;
                            if (level.GetRandomNumber() >= 0.5)
                                runAroundRight = true;
                            else
                                runAroundRight = false;
                        }

                        // This undoes the move made this frame by restoring the position recorded
                        // at the start of MoveFrame.
                        physicsBody.Position = previousPosition;
                    }
                }

            }

            AddCollision((GameObject)eventArgs.CollidingGeom.UserData, true, eventArgs);
        }

        /// <summary>
        /// The order matters: animation time advances first so its events can trigger sounds, the
        /// position is recorded before any movement, a dead soldier returns early, targeting runs
        /// before the state switch, and the terrain snap comes last.
        /// </summary>
        public override void MoveFrame(float timeSinceLastFrame, LinkedList<InputEvent> inputEvents)
        {
            animationController.AddTime(timeSinceLastFrame);
            // Captured before any movement this frame, so a collision reported during the physics
            // step can roll the soldier back here.
            previousPosition = physicsBody.Position;

            //swordclash sound
            if (level.swordClashSound != null)
            {
                // Releases the clash instance once it has finished playing, so the next event
                // creates a fresh one.
                if (swordClash != null && swordClash.IsPlaying == false)
                {
                    swordClash.Remove();
                    swordClash = null;
                }

                // These are the events from the Attack2 to Attack4 clips that were crossed during
                // the AddTime call above. One clash is played per frame however many events fired.
                uint[] triggeredEvent = animationController.GetTriggeredEvents();
                if (triggeredEvent.Length > 0)
                {
                    if (swordClash == null)
                    {
                        swordClash = level.mainApplication.soundController.AddSoundInstance(level.swordClashSound);
                        swordClash.SetReferenceDistance(5);
                    }
                    swordClash.SetPosition(previousPosition.X, previousPosition.Y, previousPosition.Z, true);

                    // A small random pitch between 0.8 and 0.83 keeps repeated clashes from
                    // sounding identical.
                    swordClash.SetPitch(0.8f + 0.03f * (float)level.GetRandomNumber());
                    swordClash.Play(false, false, null);
                }
            }
            

            // The death sequence. With baseDropTime 0.3 the stages fire at 0.3 (sound), 0.6
            // (particles), 0.7 (hide model), 0.9 (stop emitters) and 2.65 (destroy and remove).
            // The checks run in order within one frame, so a long frame can pass several stages at
            // once.
            if (hitPoints == 0)
            {
                //teleport away
                finalAnimTime += timeSinceLastFrame;
                float baseDropTime = 0.3f;
                if (finalAnimStage == 1 && finalAnimTime >= baseDropTime)
                {
                    if (level.teleportSound != null)
                    {
                        if (teleportSound == null)
                        {
                            teleportSound = level.mainApplication.soundController.AddSoundInstance(level.teleportSound);
                            teleportSound.SetReferenceDistance(100);
                            teleportSound.SetMaxDistance(300);
                        }

                        teleportSound.SetPosition(physicsBody.Position.X, physicsBody.Position.Y, physicsBody.Position.Z, true);
                        // In software sound mode the teleport sound is played with 0.2 as the
                        // third argument; otherwise null is passed.
                        if (level.mainApplication.userSettings.soundSettings == SoundSettings.Software)
                            teleportSound.Play(false, false, 0.2f);
                        else
                            teleportSound.Play(false, false, null);
                    }

                    finalAnimStage++;
                }
                if (finalAnimStage == 2 && finalAnimTime >= baseDropTime + 0.3f)
                {
                    // The names include the soldier's name so that particle objects from different
                    // soldiers do not clash. The effect template is chosen by mesh.
                    ogreParticleSystem = sceneManager.CreateParticleSystem(name + "particles", "Transport_" + mesh);
                    ogreParticleSceneNode = sceneManager.GetRootSceneNode().CreateChildSceneNode(name + "ParticleNode");
                    ogreParticleSceneNode.AttachObject(ogreParticleSystem);
                    // The particles are placed 4 units along the body's local +Z, which is
                    // opposite its running direction, and 3 units above the scene node.
                    Vector3 relativePosition = Vector3.TransformCoordinate(new Vector3(0, 0, 4), physicsBody.Rotation);
                    ogreParticleSceneNode.SetPosition(new Math3D.Vector3(ogreSceneNode.Position.x + relativePosition.X, ogreSceneNode.Position.y + 3, ogreSceneNode.Position.z + relativePosition.Z));
                    finalAnimStage++;
                }
                if (finalAnimStage == 3 && finalAnimTime >= baseDropTime + 0.3f + 0.1f)
                {
                    ogreEntity.SetVisible(false);
                    finalAnimStage++;
                }
                if (finalAnimStage == 4 && finalAnimTime >= baseDropTime + 0.3f + 0.3f)
                {
                    // Removing the emitters lets the particles already emitted fade out before the
                    // system is destroyed at the last stage.
                    ogreParticleSystem.removeAllEmitters();
                    finalAnimStage++;
                }
                if (finalAnimStage == 5 && finalAnimTime >= baseDropTime + 0.3f + 2.05f)
                {
                    ogreParticleSceneNode.DetachAllObjects();
                    sceneManager.DestroyParticleSystem(ogreParticleSystem);
                    sceneManager.GetRootSceneNode().RemoveChild(ogreParticleSceneNode);
                    ogreParticleSceneNode.Dispose();
                    // At the last stage, the particle objects, the soldier's own resources, and
                    // both sounds are released before the soldier is removed from the level.
                    CleanUp();

                    if (teleportSound != null)
                    {
                        teleportSound.Remove();
                        teleportSound = null;
                    }
                    if (swordClash != null)
                    {
                        swordClash.Remove();
                        swordClash = null;
                    }

                    level.RemoveObject(this);
                }

                // A dead soldier still calls the base frame update but skips all of the AI below.
                base.MoveFrame(timeSinceLastFrame, inputEvents);
                return;
            }

            // Re-targeting applies in the fight states and while running to a fight position. For
            // duel states it applies only between exchanges, while the current animation is
            // Shuffle.
            if (state == SoldierState.FightingTargetNoController || state == SoldierState.RunningTowardsFightPosition || ((state == SoldierState.FightingTargetControl || state == SoldierState.FightingTargetSlave) && animationController.GetCurrentAnimationName() == "Shuffle"))
            {
                //get new target if no current target or previous target is dead
                if (target == null || target.IsTarget == false)
                {
                    target = level.FindClosestTarget(this, false, true, false);
                    // The state is set to running first and then downgraded to NoTarget if the
                    // search found nothing, which decides the animation below.
                    state = SoldierState.RunningTowardsTarget;
                    if (target == null)
                        state = SoldierState.NoTarget;

                    //setup animation to running
                    if (state == SoldierState.NoTarget)
                        animationController.AddAnimation("StandingStill", false, speed, 0.1f, 0.5f, TransitionMethod.InstantFade, true);
                    else if (state == SoldierState.RunningTowardsTarget)
                        animationController.AddAnimation("Running", false, speed, 0.1f, 0.5f, TransitionMethod.InstantFade, true);
                }
            }

            //set current move group so move is optimised for all units in that group
            if ((state == SoldierState.RunningAround || state == SoldierState.RunningTowardsTarget || state == SoldierState.WalkingTowardsTarget || state == SoldierState.NoTarget))
            {
                // This is the expensive search, run only on frames where this soldier's group is
                // the current move group. It lets a moving soldier switch to a target that has
                // become closer.
                if (thisSoldierGroup == currentMoveGroup)
                {
                    GameObject previousTarget = target;

                    // The search runs again even when a target already exists. The state and
                    // animation change only if the result differs, so the running animation is not
                    // restarted.
                    target = level.FindClosestTarget(this, false, true, false);
                    if (target == null)
                    {
                        if (state != SoldierState.NoTarget)
                        {
                            state = SoldierState.NoTarget;
                            animationController.AddAnimation("StandingStill", false, speed, 0.1f, 0.5f, TransitionMethod.InstantFade, true);
                        }
                    }
                    else if (target != previousTarget)
                    {
                        // Only walking or idle soldiers need the running animation started. A
                        // detouring soldier is already running, so it just resumes chasing.
                        if (state == SoldierState.WalkingTowardsTarget || state == SoldierState.NoTarget)
                            animationController.AddAnimation("Running", false, speed, 0.1f, 0.5f, TransitionMethod.InstantFade, true);
                        state = SoldierState.RunningTowardsTarget;
                    }
                }
            }

            switch (state)
            {
                case SoldierState.WalkingTowardsTarget:
                    //set position
                    Vector3 walkingVelocity;
                    walkingVelocity = Vector3.TransformCoordinate(new Vector3(0, 0, -0.5f), physicsBody.Rotation);
                    physicsBody.Position = new Vector3(physicsBody.Position.X + walkingVelocity.X * timeSinceLastFrame, physicsBody.Position.Y + walkingVelocity.Y * timeSinceLastFrame, physicsBody.Position.Z + walkingVelocity.Z * timeSinceLastFrame);

                    // Distance2DNoSqrt is compared with squared thresholds. Here 300*300 = 90000
                    // means the soldier breaks into a run within 300 units.
                    if (level.Distance2DNoSqrt(physicsBody.Position.X, physicsBody.Position.Z, target.PhysicsBody.Position.X, target.PhysicsBody.Position.Z) < 300 * 300)
                    {
                        state = SoldierState.RunningTowardsTarget;
                        animationController.AddAnimation("Running", false, speed, 0.1f, 0.5f, TransitionMethod.InstantFade, true);
                    }

                    ogreSceneNode.LookAt(new Math3D.Vector3(target.PhysicsBody.Position.X, physicsBody.Position.Y, target.PhysicsBody.Position.Z), Node.TransformSpace.TS_WORLD);
                    // The turn uses a slerp factor of 2*timeSinceLastFrame. For example, a frame
                    // of 0.05 covers 10% of the remaining angle, which gives a smooth turn.
                    physicsBody.Rotation = Matrix.RotationQuaternion(Quaternion.Slerp(Quaternion.RotationMatrix(physicsBody.Rotation), new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w), 2 * timeSinceLastFrame));

                    break;
                case SoldierState.RunningTowardsTarget:
                    
                    ogreSceneNode.LookAt(new Math3D.Vector3(target.PhysicsBody.Position.X, physicsBody.Position.Y, target.PhysicsBody.Position.Z), Node.TransformSpace.TS_WORLD);
                    physicsBody.Rotation = Matrix.RotationQuaternion(Quaternion.Slerp(Quaternion.RotationMatrix(physicsBody.Rotation), new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w), 2 * timeSinceLastFrame));

                    // The running velocity is 10*speed along local -Z, the forward direction, so a
                    // soldier with speed 1.1 moves 11 units per time unit.
                    walkingVelocity = Vector3.TransformCoordinate(new Vector3(0, 0, 10 * speed * -1), physicsBody.Rotation);
                    physicsBody.Position = new Vector3(physicsBody.Position.X + walkingVelocity.X * timeSinceLastFrame, physicsBody.Position.Y + walkingVelocity.Y * timeSinceLastFrame, physicsBody.Position.Z + walkingVelocity.Z * timeSinceLastFrame);

                    if (target.GetType() == typeof(Soldier))
                    {
                        // Pairing happens only with an enemy soldier that is alive and not already
                        // running to, or engaged in, another fight. This is the same set of states
                        // that EngagedInBattle reports.
                        if (((Soldier)target).State != SoldierState.RunningTowardsFightPosition && ((Soldier)target).State != SoldierState.FightingTargetControl && ((Soldier)target).State != SoldierState.FightingTargetSlave && ((Soldier)target).State != SoldierState.FightingTargetNoController && target != null && ((Soldier)target).IsTarget == true)
                        {
                            double targetDistance = level.Distance2DNoSqrt(physicsBody.Position.X, physicsBody.Position.Z, target.PhysicsBody.Position.X, target.PhysicsBody.Position.Z);
                            // This soldier initiates the duel within 80 units (6400 squared) and
                            // takes charge of choosing the meeting point for both soldiers.
                            if (targetDistance < 80 * 80)
                            {

                                state = SoldierState.RunningTowardsFightPosition;
                                //calculate new target pos
                                Vector3 midPosition = Helpers3D.GetMidpoint(physicsBody.Position, target.PhysicsBody.Position);
                                Vector3 diffVector = physicsBody.Position - target.PhysicsBody.Position;
                                Vector3 rightTargetVector = Vector3.Cross(diffVector, new Vector3(0, 1, 0));
                                rightTargetVector.Normalize();
                                fightPosition = midPosition + rightTargetVector * (float)(-25 + level.GetRandomNumber() * 50);
                                ((Soldier)target).fightPosition = fightPosition;


                                //setup running
                                if (((Soldier)target).state == SoldierState.NoTarget)
                                    ((Soldier)target).animationController.AddAnimation("Running", false, ((Soldier)target).speed, 0.1f, 0.5f, TransitionMethod.InstantFade, true);
                                ((Soldier)target).state = SoldierState.RunningTowardsFightPosition;
                                ((Soldier)target).target = this;
                                // Facing must be checked again, because the soldier now heads
                                // toward a new point.
                                alreadyLookingAt = false;
                            }
                            else if (targetDistance < 150 && speedSet == false)
                            {
                                speedSet = true;
                            }
                        }
                    }
                    else if (level.Distance2DNoSqrt(physicsBody.Position.X, physicsBody.Position.Z, target.PhysicsBody.Position.X, target.PhysicsBody.Position.Z) < 10 * 10)
                    {
                        state = SoldierState.FightingTargetNoController;
                        alreadyLookingAt = false;
                        animationController.AddAnimation("Attack4", false, null, 0.1f, 0.5f, TransitionMethod.InstantFade, true);
                        timeSinceRemoveHitPoints = 0;
                    }
                    break;
                // Both members of a pair sit in this state. The first one processed within 0.6
                // units of the other becomes the controller and switches the other into the slave
                // state, so only one of them reaches the arrival branch.
                case SoldierState.RunningTowardsFightPosition:
                    {
                        //store distance
                        double distanceFromTarget = level.Distance2DNoSqrt(physicsBody.Position.X, physicsBody.Position.Z, target.PhysicsBody.Position.X, target.PhysicsBody.Position.Z);

                        //check if arrived at fight pos
                        if (distanceFromTarget < 0.6f * 0.6f)
                        {
                            state = SoldierState.FightingTargetControl;
                            // If GetRandomNumber returns values in [0,1], the duel lasts 20 to 30
                            // time units.
                            fightLength = 20 + (float)(level.GetRandomNumber() * 10);
                            currentFightTime = 0;
                            alreadyLookingAt = false;

                            //change target to controller
                            ((Soldier)target).SetFightingSlave(this);

                            //start fight
                            animationController.AddAnimation("Shuffle", true, null, 0.1f, 0.2f, TransitionMethod.InstantFade, true);
                            timeSinceRemoveHitPoints = 0;
                        }
                        else
                        {
                            //store fight target distance
                            double fightTargetDistance = level.Distance2DNoSqrt(physicsBody.Position.X, physicsBody.Position.Z, fightPosition.Value.X, fightPosition.Value.Z);
                            Math3D.Vector3 lookAt;
                            bool lookingAtTarget = false;
                            // Within 4 units of the meeting point, the soldier turns to face its
                            // opponent and closes in. Otherwise it runs at full speed toward the
                            // point.
                            if (fightTargetDistance < 4 * 4)
                            {
                                //look at target as close to fighting pos
                                lookAt = new Math3D.Vector3(target.PhysicsBody.Position.X, physicsBody.Position.Y, target.PhysicsBody.Position.Z);
                                lookingAtTarget = true;
                            }
                            else
                                lookAt = new Math3D.Vector3(fightPosition.Value.X, physicsBody.Position.Y, fightPosition.Value.Z);

                            //get turn speed
                            float turnSpeed = 2 * timeSinceLastFrame;

                            //look at pos
                            ogreSceneNode.LookAt(lookAt, Node.TransformSpace.TS_WORLD);
                            physicsBody.Rotation = Matrix.RotationQuaternion(Quaternion.Slerp(Quaternion.RotationMatrix(physicsBody.Rotation), new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w), turnSpeed));

                            if (lookingAtTarget)
                            {
                                float distanceToMove;
                                // Inside 10 units the approach slows in proportion to the
                                // distance. For example, at a distance of 5 (25 squared) it moves
                                // at 10*speed*0.5.
                                if (distanceFromTarget < 10 * 10)
                                    distanceToMove = 10 * speed * ((float)Math.Sqrt(distanceFromTarget) / 10) * -1;
                                else
                                    distanceToMove = 10 * speed * -1;

                                // If the next step would increase the distance to the opponent,
                                // for instance while still turning, the soldier stands still this
                                // frame.
                                walkingVelocity = Vector3.TransformCoordinate(new Vector3(0, 0, distanceToMove), physicsBody.Rotation);

                                //check next position is not beyond target
                                if (level.Distance2DNoSqrt(physicsBody.Position.X + walkingVelocity.X * timeSinceLastFrame, physicsBody.Position.Z + walkingVelocity.Z * timeSinceLastFrame, target.PhysicsBody.Position.X, target.PhysicsBody.Position.Z) > distanceFromTarget)
                                    walkingVelocity = new Vector3(0, 0, 0);

                            }
                            else
                                walkingVelocity = Vector3.TransformCoordinate(new Vector3(0, 0, 10 * speed * -1), physicsBody.Rotation);

                            //set position
                            physicsBody.Position = new Vector3(physicsBody.Position.X + walkingVelocity.X * timeSinceLastFrame, physicsBody.Position.Y + walkingVelocity.Y * timeSinceLastFrame, physicsBody.Position.Z + walkingVelocity.Z * timeSinceLastFrame);
                        }
                    }
                    break;
                // The controller chooses every exchange for both soldiers. A new one starts only
                // when both have returned to the Shuffle loop, which keeps their animations in
                // step.
                case SoldierState.FightingTargetControl:
                    if (target != null && target.IsTarget == true)
                    {
                        currentFightTime += timeSinceLastFrame;

                        //fight animation is in loop - change randomly
                        if (animationController.GetCurrentAnimationName() == "Shuffle" && ((Soldier)target).animationController.GetCurrentAnimationName() == "Shuffle")
                        {
                            string ourAnimation, targetsAnimation;

                            // Odds of the final blow: normally the controller wins when the random
                            // value is above 0.5, about half the time. On Easy the threshold is
                            // 0.3: a controller on ObjectSide.AgainstPlayer wins only when the
                            // value is at most 0.3, and any other controller wins when it is above
                            // 0.3, so the player's side wins the duel about 70% of the time.
                            if (currentFightTime >= fightLength)
                            {
                                //fight is over, end it
                                float difficultyThreshold = 0.5f;
                                bool oppositeDifficulty = true;

                                //setup game to be easiest if on easiest difficulty
                                if (level.mainApplication.userSettings.difficultyLevel == DifficultyLevel.Easy)
                                {
                                    difficultyThreshold = 0.3f;
                                    if (objectSide == ObjectSide.AgainstPlayer)
                                        oppositeDifficulty = false;
                                }

                                bool weAttack;
                                if (oppositeDifficulty)
                                {
                                    if (level.GetRandomNumber() > difficultyThreshold)
                                        weAttack = true;
                                    else
                                        weAttack = false;
                                }
                                else if (level.GetRandomNumber() <= difficultyThreshold)
                                    weAttack = true;
                                else
                                    weAttack = false;

                                //decide who lands the final blow
                                if (weAttack)
                                {
                                    ourAnimation = "Attack1";
                                    targetsAnimation = "Defence1";
                                }
                                else
                                {
                                    ourAnimation = "Defence1";
                                    targetsAnimation = "Attack1";
                                }

                                animationController.AddAnimation(ourAnimation, false, null, 0.1f, 0.5f, TransitionMethod.InstantFade, false);
                                ((Soldier)target).animationController.AddAnimation(targetsAnimation, false, null, 0.1f, 0.5f, TransitionMethod.InstantFade, false);

                                //change animations for target depending on attack
                                if (ourAnimation == "Attack1")
                                {
                                    animationController.AddAnimation("Shuffle", false, null, 0.1f, 0.5f, TransitionMethod.WaitOnPreviousAnimation, true);
                                    ((Soldier)target).finishedBySoldier = true;
                                    ((Soldier)target).RemoveHitPoints(10);
                                }
                                else
                                {
                                    ((Soldier)target).animationController.AddAnimation("Shuffle", false, null, 0.1f, 0.5f, TransitionMethod.WaitOnPreviousAnimation, true);
                                    finishedBySoldier = true;
                                    RemoveHitPoints(10);
                                }

                            }
                            else
                            {
                                //pick random animation
                                int animIndex = (int)(level.GetRandomNumber() * 3);
                                if (animIndex == 3)
                                    animIndex = 2;
                                animIndex += 2;

                                // Either side is equally likely to attack in each exchange, and
                                // the other side plays the matching defence clip.
                                if (level.GetRandomNumber() > 0.5)
                                {
                                    ourAnimation = "Attack" + animIndex;
                                    targetsAnimation = "Defence" + animIndex;
                                }
                                else
                                {
                                    ourAnimation = "Defence" + animIndex;
                                    targetsAnimation = "Attack" + animIndex;
                                }

                                animationController.AddAnimation(ourAnimation, false, null, 0.1f, 0.5f, TransitionMethod.InstantFade, false);
                                ((Soldier)target).animationController.AddAnimation(targetsAnimation, false, null, 0.1f, 0.5f, TransitionMethod.InstantFade, false);

                                //add extra shuffle loop
                                animationController.AddAnimation("Shuffle", true, null, 0.1f, 0.5f, TransitionMethod.WaitOnPreviousAnimation, true);
                                ((Soldier)target).animationController.AddAnimation("Shuffle", true, null, 0.1f, 0.5f, TransitionMethod.WaitOnPreviousAnimation, true);
                            }
                        }

                        // In this state a Soldier target never loses points periodically, since
                        // the duel ends only through fightLength. Any other target is treated as a
                        // Catapult and loses 10 points every 10 time units.
                        if (timeSinceRemoveHitPoints >= 10)
                        {
                            if (target.GetType() != typeof(Soldier))
                                ((Catapult)target).RemoveHitPoints(10);
                            timeSinceRemoveHitPoints = 0;
                        }
                        timeSinceRemoveHitPoints += timeSinceLastFrame;

                        // The soldier keeps turning toward its opponent until, on its group's
                        // frame, the current facing is within about 45 degrees of the ideal one.
                        // After that the turning stops.
                        if (!alreadyLookingAt)
                        {
                            ogreSceneNode.LookAt(new Math3D.Vector3(target.PhysicsBody.Position.X, physicsBody.Position.Y, target.PhysicsBody.Position.Z), Node.TransformSpace.TS_WORLD);
                            physicsBody.Rotation = Matrix.RotationQuaternion(Quaternion.Slerp(Quaternion.RotationMatrix(physicsBody.Rotation), new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w), 2 * timeSinceLastFrame));

                            if (thisSoldierGroup == currentMoveGroup)
                            {
                                Vector3 currentDirection = Vector3.TransformCoordinate(new Vector3(0, 0, -1), physicsBody.Rotation);
                                // Right after LookAt, the scene node holds the exact facing toward
                                // the target, so its forward vector serves as the ideal direction
                                // to compare against.
                                Vector3 targetDirection = Vector3.TransformCoordinate(new Vector3(0, 0, -1), Matrix.RotationQuaternion(new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w)));

                                currentDirection.Normalize();
                                targetDirection.Normalize();

                                if (Vector3.Dot(currentDirection, targetDirection) > 0.7f)
                                {
                                    alreadyLookingAt = true;
                                }
                            }
                        }
                    }
                    break;
                // The slave never picks animations because the controller queues them. It only
                // applies damage to a target that is not a Soldier and turns to face its opponent.
                case SoldierState.FightingTargetSlave:
                    if (target != null && target.IsTarget == true)
                    {
                        if (timeSinceRemoveHitPoints >= 10)
                        {
                            if (target.GetType() != typeof(Soldier))
                                ((Catapult)target).RemoveHitPoints(10);
                            timeSinceRemoveHitPoints = 0;
                        }
                        timeSinceRemoveHitPoints += timeSinceLastFrame;

                        if (!alreadyLookingAt)
                        {
                            ogreSceneNode.LookAt(new Math3D.Vector3(target.PhysicsBody.Position.X, physicsBody.Position.Y, target.PhysicsBody.Position.Z), Node.TransformSpace.TS_WORLD);
                            physicsBody.Rotation = Matrix.RotationQuaternion(Quaternion.Slerp(Quaternion.RotationMatrix(physicsBody.Rotation), new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w), 2 * timeSinceLastFrame));

                            if (thisSoldierGroup == currentMoveGroup)
                            {
                                Vector3 currentDirection = Vector3.TransformCoordinate(new Vector3(0, 0, -1), physicsBody.Rotation);
                                Vector3 targetDirection = Vector3.TransformCoordinate(new Vector3(0, 0, -1), Matrix.RotationQuaternion(new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w)));

                                currentDirection.Normalize();
                                targetDirection.Normalize();

                                if (Vector3.Dot(currentDirection, targetDirection) > 0.7f)
                                {
                                    alreadyLookingAt = true;
                                }
                            }
                        }
                    }
                    break;
                // Direct attack on a target that did not start a duel. The timer was reset on
                // entry, so the first 10-point hit lands after 10 time units and then repeats.
                case SoldierState.FightingTargetNoController:
                    if (timeSinceRemoveHitPoints >= 10)
                    {
                        if (target.GetType() == typeof(Soldier))
                            ((Soldier)target).RemoveHitPoints(10);
                        else
                            ((Catapult)target).RemoveHitPoints(10);
                        timeSinceRemoveHitPoints = 0;
                    }
                    timeSinceRemoveHitPoints += timeSinceLastFrame;

                    if (!alreadyLookingAt)
                    {
                        ogreSceneNode.LookAt(new Math3D.Vector3(target.PhysicsBody.Position.X, physicsBody.Position.Y, target.PhysicsBody.Position.Z), Node.TransformSpace.TS_WORLD);
                        physicsBody.Rotation = Matrix.RotationQuaternion(Quaternion.Slerp(Quaternion.RotationMatrix(physicsBody.Rotation), new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w), 2 * timeSinceLastFrame));

                        if (thisSoldierGroup == currentMoveGroup)
                        {
                            Vector3 currentDirection = Vector3.TransformCoordinate(new Vector3(0, 0, -1), physicsBody.Rotation);
                            Vector3 targetDirection = Vector3.TransformCoordinate(new Vector3(0, 0, -1), Matrix.RotationQuaternion(new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w)));

                            currentDirection.Normalize();
                            targetDirection.Normalize();

                            if (Vector3.Dot(currentDirection, targetDirection) > 0.7f)
                            {
                                alreadyLookingAt = true;
                            }
                        }
                    }

                    break;
                // On the first frame of a detour the body is rotated 135 degrees one way or the
                // other about Y. It then runs straight at a fixed velocity of 10, not scaled by
                // speed.
                case SoldierState.RunningAround:
                    if (timeRunningAround == 0)
                    {
                        if (runAroundRight)
                            physicsBody.Rotation *= Matrix.RotationAxis(new Vector3(0, 1, 0), new Degree(-135).ValueRadians());
                        else
                            physicsBody.Rotation *= Matrix.RotationAxis(new Vector3(0, 1, 0), new Degree(135).ValueRadians());
                    }

                    walkingVelocity = Vector3.TransformCoordinate(new Vector3(0, 0, -10), physicsBody.Rotation);

                    timeRunningAround+=timeSinceLastFrame;

                    // After 5 time units the detour ends with a new search. A group search on an
                    // earlier frame can also end it sooner if the closest target changes.
                    if (timeRunningAround > 5)
                    {
                        //player must have move object away and we have gone past
                        //get new target
                        target = level.FindClosestTarget(this, false, true, false);
                        if (target == null)
                        {
                            state = SoldierState.NoTarget;
                            animationController.AddAnimation("StandingStill", false, speed, 0.1f, 0.5f, TransitionMethod.InstantFade, true);
                        }
                        else
                        {
                            // No animation change is needed here, because the soldier is already
                            // running during a detour.
                            state = SoldierState.RunningTowardsTarget;
                        }
                    }
                    physicsBody.Position = new Vector3(physicsBody.Position.X + walkingVelocity.X * timeSinceLastFrame, physicsBody.Position.Y + walkingVelocity.Y * timeSinceLastFrame, physicsBody.Position.Z + walkingVelocity.Z * timeSinceLastFrame);

                    break;
                case SoldierState.NoTarget:
                    break;
            }

            //stay on ground
            physicsBody.Position = new Vector3(physicsBody.Position.X, level.GetLandscapeHeight(physicsBody.Position.X, physicsBody.Position.Z), physicsBody.Position.Z);

            // Called after every position change this frame, including the terrain snap.
            base.MoveFrame(timeSinceLastFrame, inputEvents);
        }

        /// <summary>
        /// Called by the controller when it arrives. It makes this soldier follow that controller,
        /// resets its facing check, and starts Shuffle so the controller's both-in-Shuffle test
        /// passes right away.
        /// </summary>
        public void SetFightingSlave(GameObject controllerObject)
        {
            target = controllerObject;
            state = SoldierState.FightingTargetSlave;
            alreadyLookingAt = false;

            animationController.AddAnimation("Shuffle", true, null, 0.1f, 0.2f, TransitionMethod.InstantFade, true);
        }

        /// <summary>
        /// Returns true for the three fight states and for running toward a fight position.
        /// Walking, running toward a target, detouring and idle all return false.
        /// </summary>
        public bool EngagedInBattle()
        {
            if (state == SoldierState.FightingTargetControl || state == SoldierState.FightingTargetNoController || state == SoldierState.FightingTargetSlave || state == SoldierState.RunningTowardsFightPosition)
                return true;
            return false;
        }
    }
}
