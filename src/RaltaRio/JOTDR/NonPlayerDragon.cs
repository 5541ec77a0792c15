/*
 * Drives one computer-controlled enemy dragon with a rider on its back: it picks targets, chases
 * them, shoots fireballs, breaks away, turns back from obstacles and level bounds, and animates
 * its own neck, tail, wings and banking. The constructor builds the physics sphere and body, the
 * mesh, two animation controllers, the rider and a hit-particle effect. The physics callback and
 * RemoveHitPoints react to contacts and damage between frames, leaving a slide vector, an
 * avoidance turn or a death countdown for MoveFrame to act on. Each MoveFrame runs a four-state
 * machine, moves the body forward, clamps it to the level and terrain, then poses bones
 * procedurally. Throughout, the scene node's orientation after LookAt serves as the desired
 * heading, and the physics rotation is slerped toward it.
 */
namespace RaltaRio.JOTDR
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Xml.Serialization;

    using ODE;
    using ODE.Geoms;
    using OgreDotNet;

    using Quaternion = Microsoft.DirectX.Quaternion;
    using Vector3 = Microsoft.DirectX.Vector3;
    using Matrix = Microsoft.DirectX.Matrix;
    using RaltaRio.Sound;
    using Math3D;

    /// <summary>
    /// An enemy dragon held as a GameObject; most fields below are per-frame timers and easing
    /// targets that MoveFrame reads and writes every frame.
    /// </summary>
    internal class NonPlayerDragon : GameObject
    {
        /// <summary>
        /// Starting in FlyingAway makes a new dragon fly straight for flyAwayForTime seconds before
        /// its first attack run.
        /// </summary>
        private NonPlayerDragonState state = NonPlayerDragonState.FlyingAway;

        /// <summary>
        /// Only counts up once the dragon has been within 2000 units of its target; reaching 30
        /// seconds forces a break-away.
        /// </summary>
        private float timeSinceLastFlyaway;
        /// <summary>
        /// Base wing-flap rate. Also sets the fireball spawn distance (2 * -15 = 30 units ahead)
        /// and the fireball velocity (2 * 50 = 100 along its heading).
        /// </summary>
        private const float flappingSpeed = 2f;
        /// <summary>
        /// Seconds spent in the current attack run. While the dragon is not lined up, it glides
        /// during the first 3 seconds and flaps after that.
        /// </summary>
        private float timeInAttackingTarget;

        /// <summary>
        /// Seconds spent flying away. It is compared against flyAwayForTime.
        /// </summary>
        private float timeInFlyaway;
        /// <summary>
        /// Replaces the Y part of the forward vector while flying away: positive values climb and
        /// negative values dive. It is set to -0.3 + 0.6r after an attack run and to 0.3 after
        /// avoiding or flying too low.
        /// </summary>
        private float flyingAwayAngleAdjustment;

        private Entity ogreEntity;

        private Entity ogreEntityRider;
        private SceneNode ogreSceneNodeRider;

        private GameObject target;

        /// <summary>
        /// Forward-speed multiplier, 0.9 + 0.4r for a random value r. For r = 0.5 this gives 1.1,
        /// so 110 units per second in level flight; it is rolled again at the start of each attack
        /// run.
        /// </summary>
        private float speed;

        /// <summary>
        /// Starts at 30 so the first fireball needs no wait, since the cooldown only requires 3
        /// seconds.
        /// </summary>
        private float timeSinceLastFireball = 30f;

        /// <summary>
        /// Zero marks the dragon as dead; RemoveHitPoints clamps at zero and ignores further
        /// damage.
        /// </summary>
        private float hitPoints = 100;

        private string name;

        private ParticleSystem ogreParticleSystem;
        private SceneNode ogreParticleSceneNode;

        private ParticleSystem ogreHitParticleSystem;
        private SceneNode ogreHitParticleSceneNode;

        /// <summary>
        /// The roar test is strictly greater than 30, so starting at 30 lets the first dragon
        /// contact roar as soon as any frame time has been added.
        /// </summary>
        private float timeSinceLastRoar = 30f;

        /// <summary>
        /// Seconds since death. At 0.3 the transport particles stop emitting, and at 3.4 everything
        /// is torn down and the dragon is removed from the level.
        /// </summary>
        private float finalAnimTime;

        /// <summary>
        /// Null while no hit effect is running. A hit sets it to 1 second, and MoveFrame counts it
        /// down before switching the emitter off.
        /// </summary>
        private float? hitParticleTime = null;
        /// <summary>
        /// Written by the collision callback and applied once, then cleared, at the start of the
        /// next MoveFrame.
        /// </summary>
        private Vector3? slideVector = null;
        /// <summary>
        /// Orientation the avoidance turn is heading for, computed once when avoidance starts.
        /// </summary>
        private Quaternion avoidingTargetOrientation;
        /// <summary>
        /// Orientation at the moment avoidance starts; the turn slerps from here to
        /// avoidingTargetOrientation.
        /// </summary>
        private Quaternion avoidingTargetStartOrientation;
        /// <summary>
        /// Progress of the avoidance turn from 0 to 1. It grows by 0.5 per second, so a full turn
        /// takes 2 seconds.
        /// </summary>
        private float avoidingTargetCurrentRotation;

        /// <summary>
        /// How long the current fly-away lasts: 1 + r after construction, 7 + r after an attack
        /// run, and 5 + 10r after avoiding or flying low.
        /// </summary>
        private float flyAwayForTime;

        /// <summary>
        /// Gates the break-away timer so it only runs once the dragon has come within 2000 units of
        /// its target.
        /// </summary>
        private bool hasBeenInRangeOfTarget = false;

        /// <summary>
        /// Whether the target was in front of the dragon on the previous attacking frame. Null
        /// means there is no previous sample, so no pass can be detected yet.
        /// </summary>
        private bool? targetWasInFront = null;

        /// <summary>
        /// Selects which of the two target queries FindClosestTarget tries first.
        /// </summary>
        private bool groundTargetsFirst;

        /// <summary>
        /// Physics position at the start of the current frame. SetStateAvoiding rewinds to it, and
        /// sounds are placed at it.
        /// </summary>
        private Vector3 previousPosition;

        public AnimationController animationController;
        public AnimationController animationControllerLegs;

        /// <summary>
        /// Starts at 10 against a 25-second cooldown, so the first claw can happen about 15 seconds
        /// after spawning.
        /// </summary>
        private float timeSinceLastClaw = 10f;

        /// <summary>
        /// Records which wing animation was last queued, so each animation is only queued on a
        /// change and not every frame.
        /// </summary>
        private DragonAnimState animState;
        private string mesh;

        /// <summary>
        /// Per-frame neck and tail offsets with the newest first, trimmed to about 10 seconds of
        /// frame time. Older entries drive bones further along the body.
        /// </summary>
        private LinkedList<HeadPosition> headPositions = new LinkedList<HeadPosition>();

        private SoundInstance roarSound;

        private SoundInstance teleportSound;

        /// <summary>
        /// Position of the bone named "Bone.011" at construction. Each frame the scene node is
        /// shifted so this bone stays put.
        /// </summary>
        private Math3D.Vector3 initialNeckPosition;
        /// <summary>
        /// Orientation of the same bone at construction; each frame the node is rotated back toward
        /// it.
        /// </summary>
        private Math3D.Quaternion initialNeckOrientation;

        /// <summary>
        /// Lags behind pitch at only 0.01 per second. The gap between the two bends the head and
        /// tail.
        /// </summary>
        private float neckPitch;
        private float neckRoll;

        /// <summary>
        /// Clamped goal values that pitch and roll ease toward at 0.2 per second.
        /// </summary>
        private float attemptPitch;
        private float attemptRoll;

        private float pitch;
        private float roll;

        /// <summary>
        /// True unless the difficulty is Advanced. It selects the slower turn rate and the
        /// automatic ±70 banking.
        /// </summary>
        private bool simpleControls = true;

        /// <summary>
        /// Scene node orientation from the previous frame, used to measure how much the dragon
        /// turned this frame.
        /// </summary>
        private Math3D.Quaternion previousOrientation;

        /// <summary>
        /// Derived each frame from the wing bone's height. It bobs the body vertically and tilts
        /// the head and tail.
        /// </summary>
        private float flappingAdjustment;

        /// <summary>
        /// Reset to 0 every frame and set to ±70 only while turning in an attack run under simple
        /// controls; actualRoll chases it at 70 per second.
        /// </summary>
        private float targetRoll;
        private float actualRoll;

        public NonPlayerDragon(SceneManager sceneManager, World physicsWorld, Space physicsSpace,
                               Level level, string name, Vector3 position, ObjectSide objectSide,
            float hitPoints, float rotation, bool groundTargetsFirst, string mesh, string objectID)
            : base(sceneManager, physicsWorld, physicsSpace, level)
        {
            this.name = name;

            this.mesh = mesh;
            this.hitPoints = hitPoints;

            // Advanced difficulty turns off simpleControls, giving a faster turn rate and no
            // automatic banking.
            if (level.mainApplication.userSettings.difficultyLevel == DifficultyLevel.Advanced)
            {
                this.simpleControls = false;
            }

            // Collision sphere of radius 40. Every contact is routed to physicsShape_Collide.
            Geom physicsShape = new Sphere(40f);
            physicsShape.Collide += new GeomContactEventHandler(this.physicsShape_Collide);
            Body physicsObject = new Body(physicsWorld);
            // With gravity off, height only changes through the explicit moves and clamps in
            // MoveFrame.
            physicsObject.InfluencedByGravity = false;
            physicsObject.Mass = Mass.BoxTotal(1000.0f, 10f, 10f, 10f);

            // Random speed of 0.9 + 0.4r, so the dragons in a level fly at different rates.
            this.speed = (float)(0.9f + level.GetRandomNumber() * 0.40f);

            this.groundTargetsFirst = groundTargetsFirst;

            // The entity takes the dragon's name, so each dragon needs a unique name. The query
            // flag of 1 is what scene queries filter on.
            this.ogreEntity = sceneManager.CreateEntity(name, mesh + ".mesh");
            this.ogreEntity.SetQueryFlags(1);

            // The (2, 2, 2) vector passed here matches the factor of 2 applied later when bone
            // positions are turned into world offsets.
            SetupObject(physicsShape, physicsObject, name, objectSide,
                        this.ogreEntity, position, rotation, new Vector3(0f, 0f, 0f), new Vector3(2f, 2f, 2f),
                        null, objectID, null);

            // So the dragon doesn't do something weird like go upside down
            this.ogreSceneNode.SetFixedYawAxis(true, Math3D.Vector3.UnitY);

            this.animationController = new AnimationController(this.ogreEntity);
            // Flap rate is 2 + (speed - 0.9), so it rises with speed; speed 1.1 gives 2.2.
            this.animationController.AddAnimation("Flapping", false, (flappingSpeed + (this.speed - 0.9f)), 0.5f, 0.5f, TransitionMethod.InstantFade, true);
            this.animState = DragonAnimState.Flapping;

            this.animationControllerLegs = new AnimationController(this.ogreEntity);
            this.animationControllerLegs.AddAnimation("Legs", false, null, 0.1f, 0.2f, TransitionMethod.InstantFade, true);

            // A random head start of up to 2r seconds keeps several dragons from flapping in step.
            this.animationController.AddTime((float)level.GetRandomNumber() * 2f);

            this.FindClosestTarget();

            // The first fly-away lasts 1 + r seconds before the first attack run.
            this.flyAwayForTime = 1f + (float)(1f * level.GetRandomNumber());

            // Add the rider to the dragon
            string riderMesh = "";
            // Chooses the rider mesh from the dragon mesh name; any name not listed falls back to
            // "soldier2_green".
            if (mesh == "dragon1")
            {
                riderMesh = "soldier2_green";
            }
            else if (mesh == "dragon2")
            {
                riderMesh = "soldier2_blue";
            }
            else if (mesh == "dragon3")
            {
                riderMesh = "soldier2_red";
            }
            else if (mesh == "dragon4")
            {
                riderMesh = "princess";
            }
            else if (mesh == "dragon5")
            {
                riderMesh = "soldier2_green";
            }
            else
            {
                riderMesh = "soldier2_green";
            }

            this.ogreEntityRider = sceneManager.CreateEntity(name + "_rider", riderMesh + ".mesh");
            // As a child of the dragon's node, the rider moves with it, scaled to a quarter size.
            this.ogreSceneNodeRider = this.ogreSceneNode.CreateChildSceneNode();
            this.ogreSceneNodeRider.Scale(0.25f, 0.25f, 0.25f);
            this.ogreSceneNodeRider.AttachObject(this.ogreEntityRider);

            AnimationState animationState = this.ogreEntityRider.GetAnimationState("DragonFast");
            animationState.Loop = true;
            animationState.Enabled = true;

            // Sets the rider on the bone named "Bone.009", turned 90 degrees about X. The local
            // offset (0, -0.2, -0.9) is rotated into that orientation before being added to the
            // bone position. MoveFrame repeats the same calculation every frame.
            Bone bodyBone = this.ogreEntity.Skeleton.GetBone("Bone.009");
            this.ogreSceneNodeRider.SetOrientation(bodyBone.GetWorldOrientation() * Math3D.Quaternion.FromAngleDegreeAxis(90, Math3D.Vector3.UnitX));
            Vector3 newPosition = new Vector3(0f, -0.2f, -0.9f);
            newPosition = Vector3.TransformCoordinate(newPosition,
                Matrix.RotationQuaternion(new Quaternion(this.ogreSceneNodeRider.Orientation.x, this.ogreSceneNodeRider.Orientation.y, this.ogreSceneNodeRider.Orientation.z, this.ogreSceneNodeRider.Orientation.w)));

            this.ogreSceneNodeRider.SetPosition(bodyBone.GetWorldPosition() + new Math3D.Vector3(newPosition.X, newPosition.Y, newPosition.Z));

            // Captures the baseline that MoveFrame's neck compensation holds the head to.
            Bone headBone = this.ogreEntity.Skeleton.GetBone("Bone.011");
            this.initialNeckPosition = headBone.WorldPosition;
            this.initialNeckOrientation = headBone.WorldOrientation;

            // Seeds the per-frame turn measurement so the first frame sees no spurious change.
            this.previousOrientation = this.ogreSceneNode.Orientation;
                        
            this.previousPosition = physicsObject.Position;

            // A per-dragon hit-particle system; its emitter runs at rate 25 for one second after
            // each non-fatal hit.
            this.ogreHitParticleSystem = sceneManager.CreateParticleSystem(name + "hitparticles", "Hit");
            this.ogreHitParticleSceneNode = sceneManager.GetRootSceneNode().CreateChildSceneNode(this.name + "HitParticleNode");
            this.ogreHitParticleSceneNode.AttachObject(this.ogreHitParticleSystem);
            this.ogreHitParticleSceneNode.SetPosition(this.ogreSceneNode.Position);
            this.ogreHitParticleSceneNode.SetOrientation(this.ogreSceneNode.Orientation);
        }

        /// <summary>
        /// Tries one target query and, if it returns null, runs the other query with the second and
        /// third flags swapped. If both return null, target stays null, and MoveFrame then moves to
        /// or stays in NoTarget.
        /// </summary>
        private void FindClosestTarget()
        {
            // With groundTargetsFirst set, the (false, true) query runs first, and the (true,
            // false) query is the fallback.
            if (this.groundTargetsFirst == true)
            {
                this.target = this.level.FindClosestTarget(this, false, true, false);

                if (this.target == null)
                {
                    this.target = this.level.FindClosestTarget(this, true, false, false);
                }
            }
            else
            {
                this.target = this.level.FindClosestTarget(this, true, false, false);

                if (this.target == null)
                {
                    this.target = this.level.FindClosestTarget(this, false, true, false);
                }
            }
        }

        /// <summary>
        /// Applies damage and either starts the death sequence or plays a hit reaction. For
        /// example, 100 points minus 30 leaves 70 and shows hit particles; 80 more gives -10, which
        /// is clamped to 0 and triggers death.
        /// </summary>
        public void RemoveHitPoints(float pointsToRemove)
        {
            // A dragon already at zero ignores further hits, so the death setup runs only once.
            if (this.hitPoints == 0)
            {
                return;
            }

            this.hitPoints -= pointsToRemove;

            if (this.hitPoints <= 0)
            {
                this.hitPoints = 0;
                // Clearing IsTarget makes dragons attacking this one search for a new target on
                // their next frame.
                IsTarget = false;

                // The "Transport_" + mesh particle effect marks the death. MoveFrame stops its
                // emitters after 0.3 seconds and destroys it after 3.4 seconds.
                this.ogreParticleSystem = this.sceneManager.CreateParticleSystem(this.name + "particles", "Transport_" + this.mesh);
                this.ogreParticleSceneNode = this.sceneManager.GetRootSceneNode().CreateChildSceneNode(this.name + "ParticleNode");
                this.ogreParticleSceneNode.AttachObject(this.ogreParticleSystem);
                this.ogreParticleSceneNode.SetPosition(this.ogreSceneNode.Position);

                this.CleanUp();

                if (this.level.teleportSound != null)
                {
                    // The teleport sound instance is created once and reused, with volume falling
                    // off between 100 and 200 units.
                    if (this.teleportSound == null)
                    {
                        this.teleportSound = this.level.mainApplication.soundController.AddSoundInstance(this.level.teleportSound);

                        this.teleportSound.SetReferenceDistance(100f);
                        this.teleportSound.SetMaxDistance(200f);
                    }

                    this.teleportSound.SetPosition(this.previousPosition.X, this.previousPosition.Y, this.previousPosition.Z, true);
                    this.teleportSound.Play(false, false);
                }
            }
            else
            {
                // Shows hit particles for one second; MoveFrame counts this down and sets the rate
                // back to 0.
                this.hitParticleTime = 1f;
                this.ogreHitParticleSystem.GetEmitter(0).EmissionRate = 25f;

                // A surviving hit also tries a claw, subject to Claw's own 25-second cooldown.
                Claw();
            }
        }

        /// <summary>
        /// Sorts each contact by the runtime type of the other geom's UserData. Unlisted kinds of
        /// object make the dragon turn round, while dragons get a roar, a sideways push and a claw.
        /// Every contact, of any kind, is then passed on to AddCollision.
        /// </summary>
        private void physicsShape_Collide(ContactEventArgs eventArgs)
        {
            // Anything that is not a fireball, the level, a dragon or a soldier counts as an
            // obstacle and starts a 180-degree avoidance turn, unless one is already running.
            if (eventArgs.CollidingGeom.UserData.GetType() != typeof(FireBall) && 
                eventArgs.CollidingGeom.UserData.GetType() != typeof(Level) &&
                eventArgs.CollidingGeom.UserData.GetType() != typeof(PlayerDragon) &&
                eventArgs.CollidingGeom.UserData.GetType() != typeof(NonPlayerDragon) &&
                eventArgs.CollidingGeom.UserData.GetType() != typeof(Soldier))
            {
                if (this.state != NonPlayerDragonState.Avoiding)
                {
                    this.SetStateAvoiding();
                }
            }
            else if (eventArgs.CollidingGeom.UserData.GetType() == typeof(PlayerDragon) ||
                     eventArgs.CollidingGeom.UserData.GetType() == typeof(NonPlayerDragon))
            {
                if (this.state != NonPlayerDragonState.Avoiding)
                {
                    // Roars at most once every 30 seconds, and only if the level provides a roar
                    // sound.
                    if (this.timeSinceLastRoar > 30f)
                    {
                        if (this.level.roarSound != null)
                        {
                            if (this.roarSound == null)
                            {
                                this.roarSound = this.level.mainApplication.soundController.AddSoundInstance(this.level.roarSound);

                                this.roarSound.SetReferenceDistance(80f);
                                this.roarSound.SetMaxDistance(1000f);
                            }

                            this.roarSound.SetPosition(this.previousPosition.X, this.previousPosition.Y, this.previousPosition.Z, true);
                            this.roarSound.Play(false, false);
                        }

                        this.timeSinceLastRoar = 0f;
                    }

                    // Projects the other geom's centre onto the line along this dragon's forward
                    // axis. t = dot(offset, dir) / dot(dir, dir) gives the closest point D on that
                    // line, and D minus the other's position points from it toward the line.
                    // Example: facing -Z at the origin with the other at (3, 0, -10) gives t = 10,
                    // D = (0, 0, -10) and a push of (-3, 0, 0), normalised to (-1, 0, 0).
                    Vector3 dragonDirection = Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), this.physicsBody.Rotation);

                    Vector3 pointA = eventArgs.CollidingGeom.Position - this.physicsBody.Position;

                    float tTop = Vector3.Dot(pointA, dragonDirection);
                    float tBottom = Vector3.Dot(dragonDirection, dragonDirection);
                    float finalT = tTop / tBottom;

                    Vector3 pointD = this.physicsBody.Position + (finalT * dragonDirection);

                    this.slideVector = pointD - eventArgs.CollidingGeom.Position;

                    Vector3 tempSlideVector = this.slideVector.Value;
                    tempSlideVector.Normalize();
                    this.slideVector = tempSlideVector;

                    // After normalising, the push is scaled by one minus its alignment with the
                    // forward axis. A push at right angles stays one unit long, and any part along
                    // the flight direction shrinks it.
                    this.slideVector = this.slideVector.Value * (1f - Math.Abs(Vector3.Dot(this.slideVector.Value, dragonDirection)));

                    this.Claw();
                }
            }

            // Runs for every contact, whatever branch was taken above.
            this.AddCollision((GameObject)eventArgs.CollidingGeom.UserData, true, eventArgs);
        }

        /// <summary>
        /// Plays a claw animation on the legs controller at most once every 25 seconds, then queues
        /// the looping "Legs" animation to resume after it.
        /// </summary>
        private void Claw()
        {
            if (this.timeSinceLastClaw > 25f)
            {
                // floor(2r) + 2 gives 2 or 3. A random value of exactly 1 would give 4, which is
                // folded back to 3.
                int clawAnim = (int)(this.level.GetRandomNumber() * 2) + 2;

                if (clawAnim == 4)
                {
                    clawAnim = 3;
                }

                this.animationControllerLegs.AddAnimation("Clawing" + clawAnim.ToString(), false, 1.5f, 0.1f, 0.1f, TransitionMethod.InstantFade, false);
                this.animationControllerLegs.AddAnimation("Legs", false, 1.5f, 0.1f, 0.2f, TransitionMethod.WaitOnPreviousAnimation, true);

                this.timeSinceLastClaw = 0f;
            }
        }

        /// <summary>
        /// Default avoidance is a half turn, used for obstacles and terrain; level-edge hits use 30
        /// degrees.
        /// </summary>
        private void SetStateAvoiding()
        {
            SetStateAvoiding(180);
        }

        /// <summary>
        /// Starts a turn of the given number of degrees about the dragon's local Y axis. It rewinds
        /// the body to the start of the frame, turns the scene node temporarily to read off the
        /// goal orientation, restores the node, and records the physics rotation as the starting
        /// point.
        /// </summary>
        private void SetStateAvoiding(float angle)
        {
            this.state = NonPlayerDragonState.Avoiding;

            // Undoes this frame's move so the dragon does not stay inside whatever it hit or
            // crossed.
            this.physicsBody.Position = this.previousPosition;

            Math3D.Quaternion orientationBackup = this.ogreSceneNode.Orientation;
            this.ogreSceneNode.Rotate(Math3D.Vector3.UnitY, new Radian(new Degree(angle)), Node.TransformSpace.TS_LOCAL);

            this.avoidingTargetOrientation = new Quaternion(this.ogreSceneNode.Orientation.x,
                                                           this.ogreSceneNode.Orientation.y,
                                                           this.ogreSceneNode.Orientation.z,
                                                           this.ogreSceneNode.Orientation.w);

            // The node was rotated only to compute the goal orientation; putting it back leaves
            // the visible turn to the slerp in the Avoiding state.
            this.ogreSceneNode.Orientation = orientationBackup;

            this.avoidingTargetStartOrientation = Quaternion.RotationMatrix(this.physicsBody.Rotation);
            this.avoidingTargetCurrentRotation = 0;
        }

        /// <summary>
        /// Runs one frame in a fixed order: animation and sound upkeep, the death countdown, the
        /// pending slide, the state machine, forward motion, bounds and terrain clamps,
        /// base.MoveFrame, then procedural bone posing and rider placement. The pose code reads
        /// node orientations set by the earlier steps, so the order matters.
        /// </summary>
        public override void MoveFrame(float timeSinceLastFrame, LinkedList<InputEvent> inputEvents)
        {
            this.animationController.AddTime(timeSinceLastFrame);
            this.animationControllerLegs.AddTime(timeSinceLastFrame);

            // Taken before any movement this frame, so SetStateAvoiding and the sounds use the
            // pre-move position.
            this.previousPosition = this.physicsBody.Position;

            this.timeSinceLastClaw += timeSinceLastFrame;

            // Cleared each frame, so the simple-controls bank eases back to level whenever the
            // attack turn below does not ask for one.
            this.targetRoll = 0f;

            if (this.roarSound != null)
            {
                // A finished roar is released so the next roar creates a fresh instance; one still
                // playing follows the dragon.
                if (this.roarSound.IsPlaying == false)
                {
                    this.roarSound.Remove();
                    this.roarSound = null;
                }
                else
                {
                    this.roarSound.SetPosition(this.previousPosition.X, this.previousPosition.Y, this.previousPosition.Z, false);
                }
            }

            if (this.teleportSound != null)
            {
                this.teleportSound.SetPosition(this.previousPosition.X, this.previousPosition.Y, this.previousPosition.Z, false);
            }

            if (this.hitParticleTime != null)
            {
                this.hitParticleTime -= timeSinceLastFrame;

                if (this.hitParticleTime <= 0 && this.hitParticleTime != null)
                {
                    this.hitParticleTime = null;

                    this.ogreHitParticleSystem.GetEmitter(0).EmissionRate = 0f;
                }
            }

            // A dead dragon skips all AI, movement, clamping and posing. Only the timed teardown
            // below runs, and it returns early.
            if (this.hitPoints == 0)
            {
                this.finalAnimTime += timeSinceLastFrame;

                if (this.finalAnimTime >= .3)
                {
                    // Once at least 0.3 seconds have passed, the transport effect stops emitting,
                    // and the particles already emitted play out.
                    this.ogreParticleSystem.removeAllEmitters();
                }

                if (this.finalAnimTime >= 3.4)
                {
                    // At 3.4 seconds both particle systems and their nodes are destroyed, the
                    // sounds are released, and the dragon removes itself from the level. No field
                    // here is used after this.
                    this.ogreParticleSceneNode.DetachAllObjects();
                    this.sceneManager.DestroyParticleSystem(this.ogreParticleSystem);
                    this.sceneManager.GetRootSceneNode().RemoveChild(this.ogreParticleSceneNode);
                    this.ogreParticleSceneNode.Dispose();

                    this.ogreHitParticleSceneNode.DetachAllObjects();
                    this.sceneManager.DestroyParticleSystem(this.ogreHitParticleSystem);
                    this.sceneManager.GetRootSceneNode().RemoveChild(this.ogreHitParticleSceneNode);
                    this.ogreHitParticleSceneNode.Dispose();

                    if (this.teleportSound != null)
                    {
                        this.teleportSound.Remove();
                        this.teleportSound = null;
                    }

                    if (this.roarSound != null)
                    {
                        this.roarSound.Remove();
                        this.roarSound = null;
                    }

                    this.level.RemoveObject(this);
                }

                return;
            }

            // Applies the push from the last dragon contact directly to both the body and the
            // node, then clears it so it happens once per contact.
            if (this.slideVector != null)
            {
                this.physicsBody.Position += this.slideVector.Value; // slideVector is the direction the dragon needs to slide

                this.ogreSceneNode.Position = new Math3D.Vector3(this.physicsBody.Position.X, this.physicsBody.Position.Y, this.physicsBody.Position.Z);

                this.slideVector = null;
            }

            this.timeSinceLastFireball += timeSinceLastFrame;
            this.timeSinceLastRoar += timeSinceLastFrame;

            if (this.state == NonPlayerDragonState.AttackingTarget)
            {
                // A lost target, or one that is no longer a valid target, triggers a new search,
                // and the in-range flag starts over for the new target.
                if (this.target == null || this.target.IsTarget == false)
                {
                    this.FindClosestTarget();

                    this.hasBeenInRangeOfTarget = false;
                }

                // With nothing left to chase, the dragon switches to NoTarget, where it searches
                // again each frame.
                if (this.target == null)
                {
                    this.state = NonPlayerDragonState.NoTarget;
                }
            }

            // Reset here, because we want it to be reset by the time the target is close to the player.
            if (this.state != NonPlayerDragonState.AttackingTarget)
            {
                // Clearing this outside attack runs means a new run cannot report the target as
                // having passed behind using an old sample.
                this.targetWasInFront = null;
            }

            switch (this.state)
            {
                case NonPlayerDragonState.AttackingTarget:
                    if (this.hasBeenInRangeOfTarget == true)
                    {
                        this.timeSinceLastFlyaway += timeSinceLastFrame;
                    }

                    this.timeInAttackingTarget += timeSinceLastFrame;

                    Vector3 targetLocation;

                    // Vector from target to dragon; its squared length is compared against 500²
                    // and 2000² for the range bands.
                    Vector3 targetToDragon = this.physicsBody.Position - this.target.PhysicsBody.Position;

                    float leadDistance;

                    // Beyond 2000 or within 500 units, the dragon aims straight at the target and
                    // adds no lead.
                    if (targetToDragon.LengthSq() > 2000f * 2000f || targetToDragon.LengthSq() < 500f * 500f)
                    {
                        leadDistance = 0f;
                        targetLocation = this.target.PhysicsBody.Position;
                    }
                    else
                    {
                        // Get closer the further away the target is.  We want to attack from a constant distance
                        leadDistance = ((targetToDragon.Length() - 500f) / (1500f)) * 200f;

                        // Adjust speed based on how fast the player is going, but only if you're a dragon
                        if (this.target.GetType() != typeof(Soldier) &&
                             this.target.GetType() != typeof(NonPlayerDragon) &&
                             this.target.GetType() == typeof(PlayerDragon))
                        {
                            PlayerDragon targetPlayerDragon = (PlayerDragon)this.target;
                            // For a player dragon the lead also scales with its forward speed: a
                            // velocity of 50 halves the lead, and 200 doubles it.
                            leadDistance *= targetPlayerDragon.currentForwardsVelocity / 100f;
                        }

                        // Fly slightly ahead of the target, taking into account the speed it's going
                        targetLocation = this.target.PhysicsBody.Position + Vector3.TransformCoordinate(
                            new Vector3(0f, 0f, leadDistance * -1), this.target.PhysicsBody.Rotation);
                    }

                    // LookAt turns the scene node toward the aim point. The slerps below then read
                    // that orientation as the desired heading.
                    this.ogreSceneNode.LookAt(new Math3D.Vector3(targetLocation.X, targetLocation.Y, targetLocation.Z), Node.TransformSpace.TS_WORLD);

                    if (this.simpleControls == true)
                    {
                        // If the current and desired headings differ by more than about 18 degrees
                        // (dot below 0.95), the dragon banks toward the turn.
                        if (Vector3.Dot(Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), this.physicsBody.Rotation),
                                            Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), Matrix.RotationQuaternion(new Quaternion(this.ogreSceneNode.Orientation.x, this.ogreSceneNode.Orientation.y, this.ogreSceneNode.Orientation.z, this.ogreSceneNode.Orientation.w)))) < 0.95f)
                        {
                            // up × forward gives a horizontal side axis: facing -Z it is (-1, 0,
                            // 0). A desired heading toward -X then gives a positive dot and a +70
                            // bank, and a heading toward +X gives -70.
                            Vector3 axisOfRotation = Vector3.Cross(new Vector3(0f, 1f, 0f), Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), this.physicsBody.Rotation));
                            float angle = Vector3.Dot(axisOfRotation, Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), Matrix.RotationQuaternion(new Quaternion(this.ogreSceneNode.Orientation.x, this.ogreSceneNode.Orientation.y, this.ogreSceneNode.Orientation.z, this.ogreSceneNode.Orientation.w))));

                            if (angle < 0f)
                            {
                                this.targetRoll = -70f;
                            }
                            else if (angle > 0f)
                            {
                                this.targetRoll = 70f;
                            }
                        }
                    }

                    if (this.simpleControls == false)
                    {
                        // Advanced difficulty turns at 0.7 times the frame time toward the desired
                        // heading, and simple controls at 0.6. At 60 frames per second that is
                        // about 1.2% and 1.0% of the remaining angle per frame.
                        this.physicsBody.Rotation = Matrix.RotationQuaternion(Quaternion.Slerp(
                            Microsoft.DirectX.Quaternion.RotationMatrix(this.physicsBody.Rotation),
                                   new Quaternion(this.ogreSceneNode.Orientation.x, this.ogreSceneNode.Orientation.y, this.ogreSceneNode.Orientation.z, this.ogreSceneNode.Orientation.w), 0.7f * timeSinceLastFrame));
                    }
                    else
                    {
                        this.physicsBody.Rotation = Matrix.RotationQuaternion(Quaternion.Slerp(
                            Microsoft.DirectX.Quaternion.RotationMatrix(this.physicsBody.Rotation),
                                   new Quaternion(this.ogreSceneNode.Orientation.x, this.ogreSceneNode.Orientation.y, this.ogreSceneNode.Orientation.z, this.ogreSceneNode.Orientation.w), 0.6f * timeSinceLastFrame));
                    }

                    // When lined up within about 8 degrees (dot above 0.99) and within 2000 units,
                    // the dragon flaps and may fire.
                    if (Vector3.Dot(Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), this.physicsBody.Rotation),
                        Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), Matrix.RotationQuaternion(new Quaternion(this.ogreSceneNode.Orientation.x, this.ogreSceneNode.Orientation.y, this.ogreSceneNode.Orientation.z, this.ogreSceneNode.Orientation.w)))) > 0.99 && targetToDragon.LengthSq() < 2000f * 2000f)
                    {
                        // The node is reset here and then used as scratch space to aim the
                        // fireball.
                        this.ogreSceneNode.Orientation = Math3D.Quaternion.FromAngleAxis(0f, Math3D.Vector3.UnitY);
                        this.ogreSceneNode.SetFixedYawAxis(true, Math3D.Vector3.UnitY);
                        if (this.timeSinceLastFireball >= 3)
                        {
                            // The fireball starts 30 units ahead of the body along its forward
                            // axis. The node is moved there and pointed at the aim point to get
                            // the ball's heading.
                            Vector3 newBallPosition = this.physicsBody.Position + Vector3.TransformCoordinate(new Vector3(0f, 0f, flappingSpeed * -15), this.physicsBody.Rotation);
                            this.ogreSceneNode.Position = new Math3D.Vector3(newBallPosition.X, newBallPosition.Y, newBallPosition.Z);
                            this.ogreSceneNode.LookAt(new Math3D.Vector3(targetLocation.X, targetLocation.Y, targetLocation.Z), Node.TransformSpace.TS_WORLD);
                            Math3D.Quaternion ballOrientation = this.ogreSceneNode.Orientation;

                            Matrix matrix = Microsoft.DirectX.Matrix.RotationQuaternion(new Quaternion(ballOrientation.x, ballOrientation.y, ballOrientation.z, ballOrientation.w));

                            // The cooldown restarts even when the shot is cancelled below, so a
                            // blocked shot waits another 3 seconds.
                            this.timeSinceLastFireball = 0f;

                            // Should we create the fireball?  First work out how far away the target is.
                            if (level.IsFriendlyDragonInWayOfFireball(newBallPosition, Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), matrix), this.name, (targetLocation - newBallPosition).LengthSq(), this.objectSide) == false)
                            {
                                this.level.AddObject(new FireBall(this.sceneManager, this.physicsWorld, this.physicsSpace, this.level,
                                    matrix, newBallPosition, this,
                                    Vector3.TransformCoordinate(new Vector3(0f, 0f, -flappingSpeed * 50f), matrix)));
                            }
                        }

                        if (this.animState != DragonAnimState.Flapping)
                        {
                            // The boolean passed to AddAnimation differs only when the previous
                            // wing state was FlappingFast.
                            if (this.animState == DragonAnimState.FlappingFast)
                            {
                                this.animationController.AddAnimation("Flapping", true, (flappingSpeed + (this.speed - 0.9f)), 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                            }
                            else
                            {
                                this.animationController.AddAnimation("Flapping", false, (flappingSpeed + (this.speed - 0.9f)), 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                            }

                            this.animState = DragonAnimState.Flapping;
                        }
                    }
                    else if (this.timeInAttackingTarget <= 3f)
                    {
                        if (this.simpleControls == false)
                        {
                            // Advanced difficulty lets the node's yaw axis follow the line to the
                            // target while gliding.
                            this.ogreSceneNode.SetFixedYawAxis(true, new Math3D.Vector3(targetToDragon.X, targetToDragon.Y, targetToDragon.Z));
                        }

                        if (this.animState != DragonAnimState.Gliding)
                        {
                            this.animationController.AddAnimation("Gliding", false, null, 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                            this.animState = DragonAnimState.Gliding;
                        }
                    }
                    else
                    {
                        // After 3 seconds the yaw axis is reset to the engine default and the
                        // wings return to flapping.
                        this.ogreSceneNode.SetFixedYawAxis(true);

                        if (this.animState != DragonAnimState.Flapping)
                        {
                            if (this.animState == DragonAnimState.FlappingFast)
                            {
                                this.animationController.AddAnimation("Flapping", true, (flappingSpeed + (this.speed - 0.9f)), 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                            }
                            else
                            {
                                this.animationController.AddAnimation("Flapping", false, (flappingSpeed + (this.speed - 0.9f)), 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                            }

                            this.animState = DragonAnimState.Flapping;
                        }
                    }

                    // Entering 2000 units starts the 30-second break-away timer from the next
                    // frame.
                    if (targetToDragon.LengthSq() < 2000f * 2000f)
                    {
                        this.hasBeenInRangeOfTarget = true;
                    }

                    // Work out if this is the first frame that the target got behind the dragon
                    bool targetIsInFront;
                    bool targetPassedBehind = false;
                    Vector3 dragonForward = Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), physicsBody.Rotation);
                    Vector3 dragonToTarget = target.PhysicsBody.Position - physicsBody.Position;
                    // A negative dot between the forward axis and the direction to the target
                    // means the target is behind.
                    if (Vector3.Dot(dragonForward, dragonToTarget) < 0f)
                    {
                        targetIsInFront = false;
                    }
                    else
                    {
                        targetIsInFront = true;
                    }

                    // A pass is only counted on the frame the target moves from in front to
                    // behind, and only within 2000 units. Flying past it at long range does not
                    // count.
                    if (this.targetWasInFront != null && targetIsInFront == false && this.targetWasInFront == true &&
                        targetToDragon.LengthSq() < 2000f * 2000f)
                    {
                        targetPassedBehind = true;
                    }

                    this.targetWasInFront = targetIsInFront;

                    // After 30 seconds in range, or right after passing the target, the dragon
                    // breaks away for 7 + r seconds at a random climb between -0.3 and 0.3, and
                    // all attack timers restart.
                    if (this.timeSinceLastFlyaway >= 30f || targetPassedBehind)
                    {
                        this.state = NonPlayerDragonState.FlyingAway;
                        this.flyAwayForTime = 7f + (float)(1f * level.GetRandomNumber());
                        this.flyingAwayAngleAdjustment = -0.3f + 0.6f * (float)level.GetRandomNumber();

                        this.timeSinceLastFlyaway = 0f;
                        this.timeInAttackingTarget = 0f;
                        this.timeInFlyaway = 0f;
                    }

                    break;
                case NonPlayerDragonState.FlyingAway:
                    // Keeps the current compass heading but swaps the vertical part of the forward
                    // vector for flyingAwayAngleAdjustment. For example, forward (0, 0, -1) with
                    // 0.3 aims at (0, 0.3, -1), about 17 degrees up, and the body turns toward it
                    // at 0.5 times the frame time.
                    this.ogreSceneNode.SetFixedYawAxis(true, Math3D.Vector3.UnitY);

                    Vector3 goTowards = Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), this.physicsBody.Rotation);
                    goTowards.Y = this.flyingAwayAngleAdjustment;
                    this.ogreSceneNode.LookAt(new Math3D.Vector3(this.physicsBody.Position.X + goTowards.X, this.physicsBody.Position.Y + goTowards.Y, this.physicsBody.Position.Z + goTowards.Z), Node.TransformSpace.TS_WORLD);
                    this.physicsBody.Rotation = Matrix.RotationQuaternion(Quaternion.Slerp(
                        Microsoft.DirectX.Quaternion.RotationMatrix(this.physicsBody.Rotation),
                                new Quaternion(this.ogreSceneNode.Orientation.x, this.ogreSceneNode.Orientation.y, this.ogreSceneNode.Orientation.z, this.ogreSceneNode.Orientation.w), 0.5f * timeSinceLastFrame));

                    this.timeInFlyaway += timeSinceLastFrame;

                    // When the break-away ends, the dragon rolls a new speed and attacks again. If
                    // no target is found, the next frame's check moves it to NoTarget.
                    if (this.timeInFlyaway >= this.flyAwayForTime)
                    {
                        this.state = NonPlayerDragonState.AttackingTarget;
                        this.speed = (float)(0.9f + this.level.GetRandomNumber() * 0.40f);

                        this.hasBeenInRangeOfTarget = false;
                        this.FindClosestTarget();
                    }

                    break;

                case NonPlayerDragonState.Avoiding:
                    // A linear progress value clamped at 1, so the slerp below reaches its goal
                    // after 2 seconds.
                    this.avoidingTargetCurrentRotation += 0.5f * timeSinceLastFrame;

                    if (this.avoidingTargetCurrentRotation > 1f)
                    {
                        this.avoidingTargetCurrentRotation = 1f;
                    }

                    this.physicsBody.Rotation = Matrix.RotationQuaternion(Quaternion.Slerp(this.avoidingTargetStartOrientation, this.avoidingTargetOrientation, this.avoidingTargetCurrentRotation));

                    Vector3 direction1 = Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), this.physicsBody.Rotation);
                    Vector3 direction2 = Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), Matrix.RotationQuaternion(this.avoidingTargetOrientation));
                    direction1.Normalize();
                    direction2.Normalize();

                    // Once within about 8 degrees of the goal, the rotation snaps to it and the
                    // dragon climbs away at 0.3 for 5 + 10r seconds.
                    if (Vector3.Dot(direction1, direction2) >= 0.99f)
                    {
                        this.physicsBody.Rotation = Matrix.RotationQuaternion(this.avoidingTargetOrientation);

                        this.state = NonPlayerDragonState.FlyingAway;
                        this.flyAwayForTime = 5f + (float)(10f * level.GetRandomNumber());
                        this.flyingAwayAngleAdjustment = 0.3f;
                        this.timeInFlyaway = 0f;
                    }

                    break;

                // Keeps the dragon turning toward its own forward axis and searches for a target
                // every frame. Forward motion is skipped in this state, so the dragon does not
                // travel until a target is found.
                case NonPlayerDragonState.NoTarget:
                    this.ogreSceneNode.SetFixedYawAxis(true, Math3D.Vector3.UnitY);

                    Vector3 aheadDirection = Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), this.physicsBody.Rotation);
                    this.ogreSceneNode.LookAt(new Math3D.Vector3(this.physicsBody.Position.X + aheadDirection.X, this.physicsBody.Position.Y + aheadDirection.Y, this.physicsBody.Position.Z + aheadDirection.Z), Node.TransformSpace.TS_WORLD);
                    this.physicsBody.Rotation = Matrix.RotationQuaternion(Quaternion.Slerp(
                        Microsoft.DirectX.Quaternion.RotationMatrix(this.physicsBody.Rotation),
                                new Quaternion(this.ogreSceneNode.Orientation.x, this.ogreSceneNode.Orientation.y, this.ogreSceneNode.Orientation.z, this.ogreSceneNode.Orientation.w), 0.5f * timeSinceLastFrame));

                    this.FindClosestTarget();
                    if (this.target != null)
                    {
                        this.state = NonPlayerDragonState.AttackingTarget;
                        this.speed = (float)(0.9f + this.level.GetRandomNumber() * 0.40f);

                        this.hasBeenInRangeOfTarget = false;
                    }

                    break;
            }

            if (this.state != NonPlayerDragonState.Avoiding && this.state != NonPlayerDragonState.NoTarget)
            {
                // Speeds up in dives and slows in climbs: the factor is 1 + dot(down, forward) /
                // 5, so 1.2 straight down, 0.8 straight up and 1 level. At speed 1.1 in level
                // flight and a 0.02-second frame, the move is 2.2 units.
                float adjustment = Vector3.Dot(new Vector3(0f, -1f, 0f), Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), this.physicsBody.Rotation));
                adjustment /= 5f;
                adjustment++;

                Vector3 goForward = Vector3.TransformCoordinate(new Vector3(0f, 0f, 100f * this.speed * adjustment * -1),
                    this.physicsBody.Rotation);

                this.physicsBody.Position = new Vector3(this.physicsBody.Position.X + (goForward.X * timeSinceLastFrame),
                        this.physicsBody.Position.Y + (goForward.Y * timeSinceLastFrame),
                        this.physicsBody.Position.Z + (goForward.Z * timeSinceLastFrame));
            }

            // Now reposition the dragon within bounds if it went slightly too far

            bool ceilingHit = false;

            // Crossing the X or Z bounds starts a 30-degree avoidance turn, which also rewinds
            // this frame's move. Height above maxY is clamped instead and noted as a ceiling hit.
            if (this.physicsBody.Position.X < this.level.minX ||
                this.physicsBody.Position.X > this.level.maxX)
            {
                if (this.state != NonPlayerDragonState.Avoiding)
                {
                    this.SetStateAvoiding(30);
                }
            }

            if (this.physicsBody.Position.Y > this.level.maxY)
            {
                this.physicsBody.Position = new Vector3(this.physicsBody.Position.X,
                                                       this.level.maxY,
                                                       this.physicsBody.Position.Z);

                ceilingHit = true;
            }

            if (this.physicsBody.Position.Z < this.level.minZ ||
                this.physicsBody.Position.Z > this.level.maxZ)
            {
                if (this.state != NonPlayerDragonState.Avoiding)
                {
                    this.SetStateAvoiding(30);
                }
            }

            bool floorHit = false;
            float groundHeight;
            // Keeps the dragon at least 20 units above trees and water. It is lifted unless it is
            // also at the ceiling, or the required height would be above maxY; in those cases it
            // turns away instead.
            float heightIncludingTrees = this.level.GetLandscapeHeightIncludingTreesAndWater(this.physicsBody.Position.X, this.physicsBody.Position.Z, out groundHeight);
            if (this.physicsBody.Position.Y < heightIncludingTrees + 20f)
            {
                if (ceilingHit == true)
                {
                    floorHit = true; // bit of a hack - this prevents the case where we're against the ceiling and the terrain, meaning we never get to the terrain height.
                }
                else if (heightIncludingTrees + 20f > level.maxY)
                {
                    floorHit = true;
                }

                if (floorHit == true)
                {
                    if (this.state != NonPlayerDragonState.Avoiding)
                    {
                        this.SetStateAvoiding();
                    }
                }
                else
                {
                    this.physicsBody.Position = new Vector3(this.physicsBody.Position.X,
                                                               heightIncludingTrees + 20f,
                                                               this.physicsBody.Position.Z);
                }
            }

            // Below the bare ground, a dragon within 10 units is set onto the ground. Otherwise it
            // goes to 10 above its previous height, or turns away if it is at the ceiling or that
            // height would exceed maxY. Example: ground 100 and y 95 sets y to 100, while y 80
            // uses previousPosition.Y + 10.
            if (this.physicsBody.Position.Y < groundHeight)
            {
                if (ceilingHit)
                {
                    floorHit = true;
                }

                float acceptablePhysicsY;

                if (this.physicsBody.Position.Y + 10f > groundHeight)
                {
                    acceptablePhysicsY = groundHeight;
                }
                else
                {
                    acceptablePhysicsY = this.previousPosition.Y + 10;
                }

                if (acceptablePhysicsY > level.maxY)
                {
                    floorHit = true;
                }

                if (floorHit == true)
                {
                    if (this.state != NonPlayerDragonState.Avoiding)
                    {
                        this.SetStateAvoiding();
                    }
                }
                else
                {
                    this.physicsBody.Position = new Vector3(this.physicsBody.Position.X,
                                                        acceptablePhysicsY,
                                                        this.physicsBody.Position.Z);
                }
            }

            // Flying within 150 units of the trees forces a climbing break-away. This check
            // repeats every frame, so the dragon cannot stay in an attack run that low.
            if (this.physicsBody.Position.Y < heightIncludingTrees + 150f &&
                this.state != NonPlayerDragonState.Avoiding)
            {
                this.state = NonPlayerDragonState.FlyingAway;
                this.flyAwayForTime = 5f + (float)(10f * level.GetRandomNumber());
                this.flyingAwayAngleAdjustment = 0.3f;

                this.timeSinceLastFlyaway = 0f;
                this.timeInAttackingTarget = 0f;
                this.timeInFlyaway = 0f;
            }

            base.MoveFrame(timeSinceLastFrame, inputEvents);

            // The wing bone's height sets the bob: -(y / 2 - 0.314), so a wing at y 0.628 gives 0
            // and one at y 1.0 gives -0.186.
            Bone wing = this.ogreEntity.Skeleton.GetBone("Bone.007_R.004");

            this.flappingAdjustment = -((wing.WorldPosition.y / 2f) - 0.314f);

            Quaternion previousQuaternion = new Quaternion(this.previousOrientation.x, this.previousOrientation.y, this.previousOrientation.z, this.previousOrientation.w);
            Quaternion newQuaternion = new Quaternion(this.ogreSceneNode.Orientation.x, this.ogreSceneNode.Orientation.y, this.ogreSceneNode.Orientation.z, this.ogreSceneNode.Orientation.w);
            // new * conjugate(previous) is this frame's turn. Its forward vector's up component
            // measures the pitch change, and its X component, negated, measures the roll change.
            Matrix changeMatrix = Matrix.RotationQuaternion(newQuaternion * (Quaternion.Conjugate(previousQuaternion)));

            float pitchAdjustment = Vector3.Dot(Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), changeMatrix), new Vector3(0f, 1f, 0f));
            float pitchSpeed = 0.2f;

            // Pitch rate is halved and clamped to ±0.4; pitch then moves toward it at 0.2 per
            // second. Example: a 0.01 change over 0.02 seconds gives an attemptPitch of 0.25.
            this.attemptPitch = (pitchAdjustment / timeSinceLastFrame) * 0.5f;
            if (this.attemptPitch > 0.4f)
            {
                this.attemptPitch = 0.4f;
            }
            else if (this.attemptPitch < -0.4f)
            {
                this.attemptPitch = -0.4f;
            }
            if (this.pitch < this.attemptPitch)
            {
                this.pitch += pitchSpeed * timeSinceLastFrame;

                if (this.pitch > this.attemptPitch)
                {
                    this.pitch = this.attemptPitch;
                }
            }
            else if (this.pitch > this.attemptPitch)
            {
                this.pitch -= pitchSpeed * timeSinceLastFrame;

                if (this.pitch < this.attemptPitch)
                {
                    this.pitch = this.attemptPitch;
                }
            }

            Vector3 changeInDirection = Vector3.TransformCoordinate(new Vector3(0f, 0f, -1f), changeMatrix);

            float rollAdjustment = Vector3.Dot(changeInDirection, new Vector3(1f, 0f, 0f));
            float rollSpeed = 0.2f;

            // Roll rate is scaled by 0.8 and clamped to ±0.2, then approached at 0.2 per second
            // like pitch.
            this.attemptRoll = (rollAdjustment * -1) / timeSinceLastFrame * 0.8f;
            if (this.attemptRoll > 0.2f)
            {
                this.attemptRoll = 0.2f;
            }
            else if (this.attemptRoll < -0.2f)
            {
                this.attemptRoll = -0.2f;
            }

            if (this.roll < this.attemptRoll)
            {
                this.roll += rollSpeed * timeSinceLastFrame;

                if (this.roll > this.attemptRoll)
                {
                    this.roll = this.attemptRoll;
                }
            }
            else if (this.roll > this.attemptRoll)
            {
                this.roll -= rollSpeed * timeSinceLastFrame;

                if (this.roll < this.attemptRoll)
                {
                    this.roll = this.attemptRoll;
                }
            }

            // Captured before the neck compensation and roll below change the node.
            this.previousOrientation = this.ogreSceneNode.Orientation;

            // These constants fix the bend scale: 20 / 4 = 5 times 10 pieces per second gives
            // offsets of 50 times the skew in degrees. Each bone is sampled 0.1 seconds further
            // back in the history.
            float maxNeckAngle = 20f;
            float percentageNeckAngle = maxNeckAngle / 4f;

            float anglePieceSize = 0.1f;
            float anglePiecesPerSecond = 1f / anglePieceSize;

            float neckSpeed = 0.01f;
            // The neck trails pitch and roll at only 0.01 per second. Sustained manoeuvres
            // therefore build a skew that bends the head and tail until the neck catches up.
            if (this.neckPitch < this.pitch)
            {
                this.neckPitch += neckSpeed * timeSinceLastFrame;

                if (this.neckPitch > this.pitch)
                {
                    this.neckPitch = this.pitch;
                }
            }
            else if (this.neckPitch > this.pitch)
            {
                this.neckPitch -= neckSpeed * timeSinceLastFrame;

                if (this.neckPitch < this.pitch)
                {
                    this.neckPitch = this.pitch;
                }
            }

            if (this.neckRoll < this.roll)
            {
                this.neckRoll += neckSpeed * timeSinceLastFrame;

                if (this.neckRoll > this.roll)
                {
                    this.neckRoll = this.roll;
                }
            }
            else if (this.neckRoll > this.roll)
            {
                this.neckRoll -= neckSpeed * timeSinceLastFrame;

                if (this.neckRoll < this.roll)
                {
                    this.neckRoll = this.roll;
                }
            }

            float skewPitch = this.pitch - this.neckPitch;
            float skewRoll = this.roll - this.neckRoll;

            HeadPosition newPosition = new HeadPosition();
            newPosition.time = timeSinceLastFrame;
            // A skew of 0.1 gives 5 degrees. The head and tail records use opposite pitch signs,
            // and they get different X tilts tied to the wing bob: -3 * bob - 2 for the head and 5
            // * bob + 3 for the tail.
            newPosition.pitch = percentageNeckAngle * skewPitch * anglePiecesPerSecond;
            newPosition.roll = percentageNeckAngle * skewRoll * anglePiecesPerSecond;

            newPosition.orientation = Quaternion.RotationYawPitchRoll((new Degree((percentageNeckAngle * -skewRoll * anglePiecesPerSecond) / 2f)).ValueRadians(), (new Degree(percentageNeckAngle * skewPitch * anglePiecesPerSecond)).ValueRadians(), (new Degree(percentageNeckAngle * skewRoll * anglePiecesPerSecond)).ValueRadians())
                * Quaternion.RotationAxis(new Vector3(1f, 0f, 0f), new Degree((-flappingAdjustment *3) -2).ValueRadians());

            newPosition.tailOrientation = Quaternion.RotationYawPitchRoll((new Degree((percentageNeckAngle * -skewRoll * anglePiecesPerSecond) / 2f)).ValueRadians(), (new Degree(percentageNeckAngle * -skewPitch * anglePiecesPerSecond)).ValueRadians(), (new Degree(percentageNeckAngle * skewRoll * anglePiecesPerSecond)).ValueRadians())
                * Quaternion.RotationAxis(new Vector3(1f, 0f, 0f), new Degree((flappingAdjustment * 5f) + 3).ValueRadians());

            // Newest first, so walking from First moves back in time.
            this.headPositions.AddFirst(newPosition);

            // Keeps about the last 10 seconds of frames: once the running total of frame times
            // passes 10, every older node is removed.
            float total = 0f;
            LinkedListNode<HeadPosition> node = this.headPositions.First;
            LinkedListNode<HeadPosition> nextNode;
            while (node != null)
            {
                nextNode = node.Next;

                total += node.Value.time;

                if (total > 10f)
                {
                    this.headPositions.Remove(node);
                }

                node = nextNode;
            }

            string[] boneList = new string[] {"011", //"Head"
            "010", //Neck3
            "009", //Neck2
            "008", //Neck1
            "007", //Back5
            "001", //Back1
            "002", //Back2
            "003", //Back3
            "004", //Back4
            "005", //Back5
            "006" //Tail
            };

            // Bone i takes the record from about i * 0.1 seconds ago, so a bend starts at the head
            // and travels down the body. The first five bones use the head records and the rest
            // use the tail records. At least two records are needed, and bones the walk does not
            // reach are left as they were.
            int boneCount = 0;
            float totalPitch = 0f;
            float totalRoll = 0f;
            total = 0f;
            node = this.headPositions.First;
            while (node != null && node.Next != null && boneCount < boneList.Length)
            {
                // The bone's sample age falls within this record's time slot, so this record and
                // the next one bracket it.
                if (total + node.Value.time >= boneCount * anglePieceSize)
                {
                    Bone bone = this.ogreEntity.Skeleton.GetBone("Bone." + boneList[boneCount]);
                    bone.SetManuallyControlled(true);
                    // Each processed bone is reset to its bind pose before the new rotation is
                    // applied, so rotations do not build up over frames.
                    bone.Orientation = bone.InitialOrientation;

                    // Fraction of this slot at which the bone's age falls, between 0 and 1.
                    // Example: total 0.08, slot 0.04 and age 0.1 give 0.5.
                    float proportion = ((boneCount * anglePieceSize) - total) / node.Value.time;

                    float tempPitch = (node.Value.pitch * proportion) + (node.Next.Value.pitch * (1 - proportion));
                    float tempRoll = (node.Value.roll * proportion) + (node.Next.Value.roll * (1 - proportion));

                    Quaternion toQuaternion;
                    if (boneCount > 4)
                    {
                        toQuaternion = node.Value.tailOrientation;
                    }
                    else
                    {
                        toQuaternion = node.Value.orientation;
                    }

                    Quaternion beforeQuaternion;
                    if (node.Previous == null)
                    {
                        beforeQuaternion = Quaternion.Identity;
                    }
                    else
                    {
                        if (boneCount > 4)
                        {
                            beforeQuaternion = node.Previous.Value.tailOrientation;
                        }
                        else
                        {
                            beforeQuaternion = node.Previous.Value.orientation;
                        }
                    }

                    Quaternion fromQuaternion;
                    if (boneCount > 4)
                    {
                        fromQuaternion = node.Value.tailOrientation;
                    }
                    else
                    {
                        fromQuaternion = node.Value.orientation;
                    }

                    Quaternion toBoneTargetQuaternion;
                    if (boneCount > 4)
                    {
                        toBoneTargetQuaternion = node.Next.Value.tailOrientation;
                    }
                    else
                    {
                        toBoneTargetQuaternion = node.Next.Value.orientation;
                    }

                    Quaternion afterQuaternion;
                    if (node.Next.Next == null)
                    {
                        afterQuaternion = Quaternion.Identity;
                    }
                    else
                    {
                        if (boneCount > 4)
                        {
                            afterQuaternion = node.Next.Next.Value.tailOrientation;
                        }
                        else
                        {
                            afterQuaternion = node.Next.Next.Value.orientation;
                        }
                    }

                    Quaternion a = new Quaternion();
                    Quaternion b = new Quaternion();
                    Quaternion c = new Quaternion();

                    // Squad interpolation between this record and the next, using the neighbouring
                    // records as control points and identity where a neighbour does not exist.
                    // This bends the body more smoothly than a plain slerp.
                    Quaternion.SquadSetup(ref a, ref b, ref c, beforeQuaternion, fromQuaternion, toBoneTargetQuaternion, afterQuaternion);

                    toQuaternion = Quaternion.Squad(fromQuaternion, a, b, c, proportion);

                    // Converts from the DirectX order (X, Y, Z, W) to the engine constructor's (W,
                    // X, Y, Z) order, and applies the result on top of the bind pose.
                    bone.Orientation = bone.Orientation * new Math3D.Quaternion(toQuaternion.W, toQuaternion.X, toQuaternion.Y, toQuaternion.Z);

                    if (boneCount <= 4)
                    {
                        totalPitch += tempPitch;
                        totalRoll += tempRoll;
                    }

                    ++boneCount;
                }

                // Moves to the next record only when the next bone's age lies past this slot, so
                // several bones can sample the same record.
                if (total + node.Value.time < boneCount * anglePieceSize)
                {
                    total += node.Value.time;
                    node = node.Next;
                }
            }

            // Repeats the constructor's rider placement every frame so the rider follows the
            // animated body bone.
            Bone bodyBone = this.ogreEntity.Skeleton.GetBone("Bone.009");
            this.ogreSceneNodeRider.SetOrientation(bodyBone.GetWorldOrientation() * Math3D.Quaternion.FromAngleDegreeAxis(90, Math3D.Vector3.UnitX));
            Vector3 riderPosition = new Vector3(0f, -0.2f, -0.9f);
            riderPosition = Vector3.TransformCoordinate(riderPosition,
                Matrix.RotationQuaternion(new Quaternion(this.ogreSceneNodeRider.Orientation.x, this.ogreSceneNodeRider.Orientation.y, this.ogreSceneNodeRider.Orientation.z, this.ogreSceneNodeRider.Orientation.w)));

            this.ogreSceneNodeRider.SetPosition(bodyBone.GetWorldPosition() + new Math3D.Vector3(riderPosition.X, riderPosition.Y, riderPosition.Z));

            Bone headBone = this.ogreEntity.Skeleton.GetBone("Bone.011");

            // Where the head bone would be in world space with its starting local position, scaled
            // by 2 and rotated by the node.
            Vector3 initialNeckWorldPosition = new Vector3(this.ogreSceneNode.Position.x, this.ogreSceneNode.Position.y, this.ogreSceneNode.Position.z) + Vector3.TransformCoordinate(new Vector3(this.initialNeckPosition.x * 2, this.initialNeckPosition.y * 2, this.initialNeckPosition.z * 2),
                Matrix.RotationQuaternion(new Quaternion(this.ogreSceneNode.Orientation.x, this.ogreSceneNode.Orientation.y, this.ogreSceneNode.Orientation.z, this.ogreSceneNode.Orientation.w)));

            Math3D.Quaternion headOrientation = headBone.WorldOrientation * Math3D.Quaternion.FromAngleDegreeAxis(90, Math3D.Vector3.UnitX);
            Quaternion inverseHeadOrientation = new Quaternion(headOrientation.x, headOrientation.y, headOrientation.z, headOrientation.w);
            inverseHeadOrientation = Quaternion.Conjugate(inverseHeadOrientation);
            Math3D.Quaternion finalQuaternion = new Math3D.Quaternion(inverseHeadOrientation.W, inverseHeadOrientation.X, inverseHeadOrientation.Y, inverseHeadOrientation.Z);
            // Cancels the head bone's current rotation and reapplies the one captured at
            // construction, so the body turns around a steady head.
            this.ogreSceneNode.Orientation = this.ogreSceneNode.Orientation * finalQuaternion * (this.initialNeckOrientation * Math3D.Quaternion.FromAngleDegreeAxis(90, Math3D.Vector3.UnitX));

            Vector3 currentNeckWorldPosition = new Vector3(this.ogreSceneNode.Position.x, this.ogreSceneNode.Position.y, this.ogreSceneNode.Position.z) + Vector3.TransformCoordinate(new Vector3(headBone.WorldPosition.x * 2, headBone.WorldPosition.y * 2, headBone.WorldPosition.z * 2),
                Matrix.RotationQuaternion(new Quaternion(this.ogreSceneNode.Orientation.x, this.ogreSceneNode.Orientation.y, this.ogreSceneNode.Orientation.z, this.ogreSceneNode.Orientation.w)));

            Vector3 finalPositionDifference = currentNeckWorldPosition - initialNeckWorldPosition;

            // Shifts the node by how far the head moved after that rotation, keeping the head in
            // place. It then lifts the node by the wing bob in local space, and the hit particles
            // follow the result.
            this.ogreSceneNode.Position -= new Math3D.Vector3(finalPositionDifference.X, finalPositionDifference.Y, finalPositionDifference.Z);
            this.ogreSceneNode.Translate(0f, this.flappingAdjustment, 0f, Node.TransformSpace.TS_LOCAL);
            this.ogreHitParticleSceneNode.SetPosition(this.ogreSceneNode.Position);
            this.ogreHitParticleSceneNode.SetOrientation(this.ogreSceneNode.Orientation);

            if (this.simpleControls == true)
            {
                // Under simple controls the visible bank moves toward ±70 or 0 at 70 per second,
                // so a full bank takes one second. It is applied as a roll on top of the node's
                // orientation.
                if (this.actualRoll < this.targetRoll)
                {
                    this.actualRoll += 70 * timeSinceLastFrame;
                    if (this.actualRoll > this.targetRoll)
                    {
                        this.actualRoll = this.targetRoll;
                    }
                }
                else if (this.actualRoll > this.targetRoll)
                {
                    this.actualRoll -= 70 * timeSinceLastFrame;
                    if (this.actualRoll < this.targetRoll)
                    {
                        this.actualRoll = this.targetRoll;
                    }
                }

                this.ogreSceneNode.Roll(this.actualRoll);
            }
        }
    }
}
