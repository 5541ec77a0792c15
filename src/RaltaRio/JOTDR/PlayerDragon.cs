/*
 * Drives the player's dragon and its rider. The constructor builds a gravity-free ODE sphere body,
 * the Ogre dragon and rider entities, animation controllers, a flapping sound and a hit particle
 * system. MoveFrame runs once per frame and turns input events into rotation, speed and a position
 * it integrates itself. It stores previousPosition before moving the body, and both the collision
 * handler and the terrain check put the body back there when a move is rejected. The collision
 * handler can leave a slideVector that the next MoveFrame adds once and clears. After movement,
 * MoveFrame keeps a ten-second history of head poses that bends up to eleven skeleton bones with a
 * delay, re-anchors the scene node around the Bone.011 bone, and places the camera, sound
 * listener, wind gain and particles from the result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.DirectX;
using OgreDotNet;
using ODE;
using ODE.Geoms;
using ODE.Joints;
using RaltaRio.Sound;

namespace RaltaRio.JOTDR
{
    /// <summary>
    /// Player dragon as a GameObject; MoveFrame handles only the Flying and Flaring values of its
    /// state field.
    /// </summary>
    class PlayerDragon : GameObject
    {
        private Entity ogreEntity;
        private Entity ogreEntityRider;
        private SceneNode ogreSceneNodeRider;
        private Camera camera;
        /// <summary>
        /// Speed change in units per second squared; MoveFrame adds acceleration *
        /// timeSinceLastFrame along the body's local -Z to speed up and along +Z to brake.
        /// </summary>
        private float acceleration = 60f;
        /// <summary>
        /// Upper bound for desiredForwardsVelocity; the X key raises the target in steps of 10 up
        /// to this value, and half of it (150) is the threshold for the fast flapping animation.
        /// </summary>
        private float maxDesiredForwardsVelocity = 300f;
        /// <summary>
        /// Target speed that the acceleration step chases; Z lowers it in steps of 10 down to 0,
        /// and ground contact caps the velocity length at this value.
        /// </summary>
        private float desiredForwardsVelocity = 100f;
        /// <summary>
        /// Roll and pitch are per-frame rotation rates. With advanced controls they accumulate
        /// mouse movement, clamped to ±maxRollRate and ±maxPitchRate. With simple controls they are
        /// recomputed each frame from the simple angles. The neck lag code follows both.
        /// </summary>
        private float roll;
        private float pitch;
        /// <summary>
        /// RemoveHitPoints never lets hitPoints go below 0, and the HUD shows hitPoints /
        /// maxHitPoints.
        /// </summary>
        private float hitPoints = 100f;
        private float maxHitPoints = 100f;
        /// <summary>
        /// World-space velocity in units per second; the body ignores ODE gravity, so MoveFrame
        /// adds velocity * timeSinceLastFrame to the position itself.
        /// </summary>
        private Vector3 velocity;
        /// <summary>
        /// Component of velocity along the body's forward (-Z) axis, recomputed each Flying frame
        /// and compared with desiredForwardsVelocity to choose between accelerating and braking.
        /// </summary>
        public float currentForwardsVelocity;
        /// <summary>
        /// Base time multiplier of the Flapping animation; climbing uses flappingSpeed + 1 and fast
        /// flight adds up to 1 more.
        /// </summary>
        private const float flappingSpeed = 2f;
        private ParticleSystem ogreHitParticleSystem;
        private SceneNode ogreHitParticleSceneNode;
        private GUI2 gui;
        public AnimationController animationController;
        public AnimationController animationControllerLegs;
        public AnimationController animationControllerRider;
        /// <summary>
        /// Record which clip is current, so the animation selection only calls AddAnimation when
        /// the wanted state changes.
        /// </summary>
        private DragonAnimState animState;
        private DragonRiderAnimState animStateRider;
        /// <summary>
        /// Seconds spent in the Flaring state; after 5 seconds MoveFrame returns to Flying.
        /// </summary>
        private float timeSinceStartFlare;
        private PlayerDragonState state;
        /// <summary>
        /// Body position captured at the start of each MoveFrame, before any movement; collisions
        /// and rejected terrain moves restore the body to it.
        /// </summary>
        private Vector3 previousPosition;
        /// <summary>
        /// Camera position from the last frame, null until the first MoveFrame; used to derive the
        /// velocity passed to the sound listener.
        /// </summary>
        private Nullable<Math3D.Vector3> cameraPreviousPosition = null;
        private SoundInstance flappingSound;
        /// <summary>
        /// timeSinceLastFireball starts equal to fireballRechargeTime, so the first shot is
        /// available at once. It is clamped at the recharge time, so the HUD progress never passes
        /// 1.
        /// </summary>
        private float fireballRechargeTime = 1f;
        private float timeSinceLastFireball = 1f;

        /// <summary>
        /// Starting world position and orientation of the Bone.011 bone, read in the constructor
        /// before any bone is manually controlled; MoveFrame re-anchors the scene node so this bone
        /// keeps this pose.
        /// </summary>
        private Math3D.Vector3 initialNeckPosition;
        private Math3D.Quaternion initialNeckOrientation;
        /// <summary>
        /// Lagging copies of pitch and roll that move toward them at 0.1 per second; the gap
        /// between each pair drives how far the head and tail bend.
        /// </summary>
        private float neckPitch;
        private float neckRoll;

        /// <summary>
        /// History of head poses, newest first, one entry per frame, trimmed to about ten seconds
        /// of summed frame time; bones further along the body read older entries.
        /// </summary>
        private LinkedList<HeadPosition> headPositions = new LinkedList<HeadPosition>();
        /// <summary>
        /// Claw only plays when this exceeds 25, so the starting value of 10 delays the first claw
        /// by 15 seconds.
        /// </summary>
        private float timeSinceLastClaw = 10f;
        /// <summary>
        /// Hold state for the speed keys; while a key is held, MoveFrame repeats the 10-unit step
        /// each time the held time reaches 0.05 seconds.
        /// </summary>
        private bool xKeyDown;
        private bool zKeyDown;
        private float xKeyDownTime;
        private float zKeyDownTime;
        /// <summary>
        /// Set by the terrain check when the body is pushed up to ground clearance. The next frame
        /// reads it to skip the vertical velocity change and to allow braking during a dive.
        /// </summary>
        private bool sittingOnGround;
        /// <summary>
        /// Seconds left for hit particles, null when none are showing; MoveFrame turns emission off
        /// when it reaches zero.
        /// </summary>
        private Nullable<float> hitParticleTime = null;
        private float rollDamping;
        /// <summary>
        /// Copied once from the application and user settings in the constructor.
        /// </summary>
        private float mouseSensitivityHorizontal;
        private float mouseSensitivityVertical;
        private float turnRate;
        /// <summary>
        /// Read-only view; changes go through RemoveHitPoints.
        /// </summary>
        public float HitPoints
        {
            get { return hitPoints; }
        }
        /// <summary>
        /// Camera heights between which the wind sound gain rises linearly from 0.3 to 1.
        /// </summary>
        private float windMin = 1000f;
        private float windMax = 2000f;
        /// <summary>
        /// Sideways push computed by the collision handler on contact with a NonPlayerDragon; the
        /// next MoveFrame adds it to the position once and clears it.
        /// </summary>
        private Nullable<Vector3> slideVector = null;
        /// <summary>
        /// The right mouse button sets flyingUpTime to 2.5 seconds. While it runs, each flap sound
        /// event sets flyingUpTime_IndividualFlap to 1.5, which adds a decaying extra climb to the
        /// position.
        /// </summary>
        private Nullable<float> flyingUpTime = null;
        private Nullable<float> flyingUpTime_IndividualFlap = null;
        /// <summary>
        /// Vertical bob derived from the Bone.007_R.004 bone height each frame. It translates the
        /// scene node in local Y and tilts the head and tail poses by that many degrees about X.
        /// </summary>
        private float flappingAdjustment;

        /// <summary>
        /// Simple controls are the default; High and Advanced difficulty switch to rate-based roll
        /// and pitch.
        /// </summary>
        bool simpleControls = true;
        /// <summary>
        /// Simple-mode angles are in degrees. Mouse input clamps simpleRoll to ±50 and simplePitch
        /// to ±80, and the Actual values have dead-zone shaping applied. simpleYaw is the heading,
        /// wrapped back into 0 to 360 when it leaves that range.
        /// </summary>
        private float simpleRoll;
        private float simplePitch;
        private float simpleYaw;
        private float simpleRollActual;
        private float simplePitchActual;
        /// <summary>
        /// Clamp limits for roll and pitch with advanced controls.
        /// </summary>
        private float maxRollRate = 0.2f;
        private float maxPitchRate = 0.2f;

        /// <summary>
        /// hitPoints sets both current and maximum hit points. rotation is handed to SetupObject
        /// and, in simple mode, also seeds simpleYaw.
        /// </summary>
        public PlayerDragon(GUI2 gui, SceneManager sceneManager, ODE.World physicsWorld, ODE.Space physicsSpace, Level level, Camera camera, Vector3 position, float rotation, float hitPoints, string objectID, bool isMale)
            : base(sceneManager, physicsWorld, physicsSpace, level)
        {
            this.camera = camera;
            this.gui = gui;

            // A 40-unit sphere is the collision shape, and its Collide event routes each contact
            // to physicsShape_Collide.
            Geom physicsShape = new Sphere(40f);
            physicsShape.Collide += new GeomContactEventHandler(physicsShape_Collide);
            Body physicsBody = new Body(physicsWorld);
            // ODE gravity is off because MoveFrame applies its own vertical acceleration and moves
            // the body by setting Position directly.
            physicsBody.InfluencedByGravity = false;
            physicsBody.Mass = Mass.BoxTotal(1000f, 10, 10, 10);

            // Current and maximum start equal, so the hit point bar starts full.
            this.hitPoints = hitPoints;
            this.maxHitPoints = hitPoints;
            rollDamping = level.mainApplication.rollDamping;
            mouseSensitivityHorizontal = (float)level.mainApplication.userSettings.mouseSensitivityHorizontal;
            mouseSensitivityVertical = (float)level.mainApplication.userSettings.mouseSensitivityVertical;
            turnRate = level.mainApplication.turnRate;
            // Only High and Advanced turn simple controls off; every other difficulty keeps the
            // default of true.
            if (level.mainApplication.userSettings.difficultyLevel == DifficultyLevel.High ||
                level.mainApplication.userSettings.difficultyLevel == DifficultyLevel.Advanced)
            {
                simpleControls = false;
            }

            ogreEntity = sceneManager.CreateEntity("player_dragon", "dragon1.mesh");
            ogreEntity.SetQueryFlags(1);
            // SetupObject receives the shape, body, entity, position, rotation and a scale of 2 on
            // each axis; bone positions used in MoveFrame are multiplied by the same factor of 2.
            this.SetupObject(physicsShape, physicsBody, "player_dragon", ObjectSide.WithPlayer, ogreEntity, position, rotation, new Vector3(0, 0, 0), new Vector3(2, 2, 2), null, objectID, null);
            // Seeds previousPosition, so a collision before the first MoveFrame restores a real
            // point rather than the zero vector.
            previousPosition = physicsBody.Position;

            if (simpleControls)
            {
                // Simple mode rebuilds the whole rotation from simpleYaw each frame, so the
                // starting heading is stored here; for example, a rotation of 90 gives simpleYaw
                // 270.
                simpleYaw = 360f - rotation;
            }

            // set up animations
            animationController = new AnimationController(ogreEntity);
            // Flapping loops at flappingSpeed, and animState records it as the current clip.
            animationController.AddAnimation("Flapping", false, flappingSpeed, 0.5f, 0.5f, TransitionMethod.InstantFade, true);
            animState = DragonAnimState.Flapping;

            // A second controller on the same entity plays the looping Legs clip; Claw queues
            // clawing clips on it without touching the wing animation.
            animationControllerLegs = new AnimationController(ogreEntity);
            animationControllerLegs.AddAnimation("Legs", false, 1.5f, 0.1f, 0.2f, TransitionMethod.InstantFade, true);

            // Advances the wings by GetRandomNumber() * 2 seconds, so the flapping starts at a
            // varied phase.
            animationController.AddTime((float)level.GetRandomNumber() * 2f);

            if (isMale)
            {
                ogreEntityRider = sceneManager.CreateEntity("player_dragon_rider", "male.mesh");
            }
            else
            {
                ogreEntityRider = sceneManager.CreateEntity("player_dragon_rider", "female.mesh");
            }
            // The rider is a child of the dragon's scene node, so it moves with the dragon; its
            // local pose is set relative to the Bone.009 bone here and again every frame.
            ogreSceneNodeRider = ogreSceneNode.CreateChildSceneNode();
            if (isMale)
            {
                ogreSceneNodeRider.Scale(0.2375f, 0.2375f, 0.2375f);
            }
            else
            {
                ogreSceneNodeRider.Scale(0.25f, 0.25f, 0.25f);
            }
            ogreSceneNodeRider.AttachObject(ogreEntityRider);
            
            animationControllerRider = new AnimationController(ogreEntityRider);
            // The rider starts on DragonSlow; MoveFrame switches between DragonSlow and DragonFast
            // with the flight state.
            animationControllerRider.AddAnimation("DragonSlow", false, null, 1f, 1f, TransitionMethod.InstantFade, true);
            animationControllerRider.AddTime(0f);
            animStateRider = DragonRiderAnimState.Slow;

            Bone bone = ogreEntity.Skeleton.GetBone("Bone.009");
            // Orients the rider to the bone's world orientation turned 90 degrees about X; the
            // same formula runs near the end of MoveFrame, so both must change together.
            ogreSceneNodeRider.SetOrientation(bone.GetWorldOrientation() * Math3D.Quaternion.FromAngleDegreeAxis(90f, Math3D.Vector3.UnitX));

            Vector3 positionOffset = new Vector3(0f, -0.1f, -0.2f);
            // The (0, -0.1, -0.2) offset is rotated by the rider's new orientation before it is
            // added to the bone position, so the seat offset follows the bone's tilt.
            positionOffset = Vector3.TransformCoordinate(positionOffset,
                        Matrix.RotationQuaternion(new Quaternion(ogreSceneNodeRider.Orientation.x, ogreSceneNodeRider.Orientation.y, ogreSceneNodeRider.Orientation.z, ogreSceneNodeRider.Orientation.w)));
            ogreSceneNodeRider.SetPosition(bone.GetWorldPosition() + new Math3D.Vector3(positionOffset.X, positionOffset.Y, positionOffset.Z));

            // MoveFrame skips all flap sound work when flappingSound stays null.
            if (level.playerFlappingSound != null)
            {
                flappingSound = level.mainApplication.soundController.AddSoundInstance(level.playerFlappingSound);
                // Software sound uses a lower gain of 0.5 instead of 0.7.
                if (level.mainApplication.userSettings.soundSettings != SoundSettings.Software)
                {
                    flappingSound.SetGain(0.7f);
                }
                else
                {
                    flappingSound.SetGain(0.5f);
                }
                // Registers event 1 at time 1 of the Flapping clip; MoveFrame plays the flap sound
                // whenever GetTriggeredEvents returns any event.
                animationController.AddEvent("Flapping", 1f, 1);
            }

            // save starting neck orientation
            Bone neckBone = ogreEntity.Skeleton.GetBone("Bone.011");
            // These are read before any bone is set to manual control, so they hold the skeleton's
            // starting values that MoveFrame uses as the reference pose when re-anchoring.
            initialNeckPosition = neckBone.WorldPosition;
            initialNeckOrientation = neckBone.WorldOrientation;

            // The particle node hangs off the root scene node, not the dragon node, so MoveFrame
            // copies the dragon node's position and orientation onto it every frame.
            ogreHitParticleSystem = sceneManager.CreateParticleSystem("player_dragon_hitParticles", "Hit");
            ogreHitParticleSceneNode = sceneManager.GetRootSceneNode().CreateChildSceneNode();
            ogreHitParticleSceneNode.AttachObject(ogreHitParticleSystem);
            ogreHitParticleSceneNode.SetPosition(ogreSceneNode.Position);
            ogreHitParticleSceneNode.SetOrientation(ogreSceneNode.Orientation);
        }

        /// <summary>
        /// Handles each contact of the dragon's sphere. While Flaring, any contact ends the flare.
        /// Otherwise, blocks undo the move, and other dragons cause a sideways slide and a claw.
        /// Every contact is then reported through AddCollision.
        /// </summary>
        void physicsShape_Collide(ContactEventArgs eventArgs)
        {
            // Any hit during a flare stops all motion, sets the target speed to 0, returns to
            // Flying and restores the position from the start of the frame.
            if (state == PlayerDragonState.Flaring)
            {
                velocity = new Vector3(0, 0, 0);
                desiredForwardsVelocity = 0;
                state = PlayerDragonState.Flying;
                physicsBody.Position = new Vector3(previousPosition.X, previousPosition.Y, previousPosition.Z);
            }
            else
            {
                // The type checks use exact GetType equality, so only CastleBlock and WallBlock
                // themselves match, not types derived from them.
                if (eventArgs.CollidingGeom.UserData.GetType() == typeof(CastleBlock) || eventArgs.CollidingGeom.UserData.GetType() == typeof(WallBlock))
                {
                    if (state != PlayerDragonState.Flaring)
                    {
                        // A wall hit restores the previous position raised by 1 unit, while a
                        // castle hit restores it unchanged; both zero the velocity.
                        if (eventArgs.CollidingGeom.UserData.GetType() == typeof(WallBlock))
                        {
                            physicsBody.Position = new Vector3(previousPosition.X, previousPosition.Y + 1, previousPosition.Z);
                        }
                        else
                        {
                            physicsBody.Position = new Vector3(previousPosition.X, previousPosition.Y, previousPosition.Z);
                        }
                        velocity = new Vector3(0, 0, 0);
                    }
                }

                // Contact with a NonPlayerDragon pushes the player sideways, away from the other
                // dragon's centre and across the player's forward line.
                if (eventArgs.CollidingGeom.UserData.GetType() == typeof(NonPlayerDragon))
                {
                    // Find Dragon's forward vector
                    Vector3 directionVector = Vector3.TransformCoordinate(new Vector3(0, 0, -1), physicsBody.Rotation);

                    // Find vector and distance from dragon to the other dragon
                    Vector3 p_p0 = eventArgs.CollidingGeom.Position - physicsBody.Position;
                    // t projects the offset to the other dragon onto the forward direction, so
                    // intersectPoint is the point on the forward line closest to that dragon's
                    // centre. For example, with forward (0,0,-1) and the other dragon at offset
                    // (30,0,-50), t is 50 and the slide points along -X.
                    float t = Vector3.Dot(p_p0, directionVector) / Vector3.Dot(directionVector, directionVector);
                    Vector3 intersectPoint = physicsBody.Position + t * directionVector;

                    // Reverse solution and normalise
                    slideVector = intersectPoint - eventArgs.CollidingGeom.Position;
                    // Normalize works on a copy because slideVector is nullable, and the unit
                    // vector is written back. The slide is perpendicular to the forward line, so
                    // the scaling by 1 - |dot| that follows leaves it at about one unit.
                    Vector3 tempSlideVector = slideVector.Value;
                    tempSlideVector.Normalize();
                    slideVector = tempSlideVector;

                    // Find speed of slide
                    slideVector = slideVector * (1f - Math.Abs(Vector3.Dot(slideVector.Value, directionVector)));

                    // Do claw
                    Claw();
                }
            }

            // Reported for every contact after the state handling above, including a contact that
            // just ended a flare.
            this.AddCollision((GameObject)eventArgs.CollidingGeom.UserData, true, eventArgs);
        }

        /// <summary>
        /// Plays a one-shot claw on the legs controller at most once per 25 seconds, then queues
        /// the looping Legs clip to resume after it.
        /// </summary>
        private void Claw()
        {
            if (timeSinceLastClaw > 25f)
            {
                // Picks side 2 or 3 from the random number; a value that would give 4 is folded
                // into 3.
                int clawSide = ((int)(level.GetRandomNumber() * 2)) + 2;
                if (clawSide == 4)
                {
                    clawSide = 3;
                }
                animationControllerLegs.AddAnimation("Clawing" + clawSide, false, 1.5f, 0.1f, 0.1f, TransitionMethod.InstantFade, false);
                // WaitOnPreviousAnimation queues Legs to start once the claw clip ends, so the
                // legs return to their loop.
                animationControllerLegs.AddAnimation("Legs", false, 1.5f, 0.1f, 0.2f, TransitionMethod.WaitOnPreviousAnimation, true);
                // Restarting the timer here enforces the 25-second gap.
                timeSinceLastClaw = 0;
            }
        }

        /// <summary>
        /// Shows hit particles for 1 second and tries a claw only while hit points are above 0,
        /// then subtracts and clamps at 0; for example, 10 hit points minus 25 leaves 0.
        /// </summary>
        public void RemoveHitPoints(float pointsToRemove)
        {
            if (hitPoints > 0)
            {
                hitParticleTime = 1f;
                // Emitter 0 runs at 25 per second until MoveFrame counts hitParticleTime down to
                // zero.
                ogreHitParticleSystem.GetEmitter(0).EmissionRate = 25f;
                // Claw
                Claw();
            }
            hitPoints -= pointsToRemove;

            if (hitPoints <= 0f)
            {
                hitPoints = 0f;
            }
        }

        /// <summary>
        /// Runs each frame in this order: animation clocks, fireball cooldown, previousPosition
        /// snapshot, sounds, hit particles, pending slide and roll damping. Then come the
        /// state-specific movement and base.MoveFrame. Last are the bone chain, rider, camera,
        /// listener and wind.
        /// </summary>
        public override void MoveFrame(float timeSinceLastFrame, LinkedList<InputEvent> inputEvents)
        {
            // All three controllers advance by the same frame time, so the flap events read below
            // come from this advance.
            animationController.AddTime(timeSinceLastFrame);
            animationControllerLegs.AddTime(timeSinceLastFrame);
            animationControllerRider.AddTime(timeSinceLastFrame);
            timeSinceLastClaw += timeSinceLastFrame;

            // The cooldown counts up only while below the recharge time and is clamped to it; for
            // example, 0.5 seconds after a shot the bar shows 0.5.
            if (timeSinceLastFireball < fireballRechargeTime)
            {
                timeSinceLastFireball += timeSinceLastFrame;
                if (timeSinceLastFireball > fireballRechargeTime)
                {
                    timeSinceLastFireball = fireballRechargeTime;
                }
            }
            gui.inGameFireball.Progress = timeSinceLastFireball / fireballRechargeTime;

            // Taken before any movement this frame, so restoring it undoes everything done to the
            // position since the previous frame.
            previousPosition = physicsBody.Position;

            // Sounds
            if (flappingSound != null)
            {
                // Flap events trigger the sound; the emitter position follows the body every
                // frame, whether or not a flap fired.
                uint[] events = animationController.GetTriggeredEvents();
                flappingSound.SetPosition(previousPosition.X, previousPosition.Y, previousPosition.Z, false);
                if (events.Length > 0)
                {
                    // During a climb, each flap restarts the 1.5-second extra lift and plays at
                    // pitch 1.7; normal flaps play at 1.8.
                    if (flyingUpTime != null)
                    {
                        flyingUpTime_IndividualFlap = 1.5f;
                        flappingSound.SetPitch(1.7f);
                    }
                    else
                    {
                        flappingSound.SetPitch(1.8f);
                    }
                    // Software sound passes 0.2 as the third Play argument; other settings pass
                    // null.
                    if (level.mainApplication.userSettings.soundSettings != SoundSettings.Software)
                    {
                        flappingSound.Play(true, false, null);
                    }
                    else
                    {
                        flappingSound.Play(true, false, 0.2f);
                    }
                }
            }

            // Nullable arithmetic keeps the value null when unset; once it drops to 0 or below,
            // the emitter is stopped and the timer cleared.
            if (hitParticleTime != null)
            {
                hitParticleTime -= timeSinceLastFrame;
                if (hitParticleTime <= 0f && hitParticleTime != null)
                {
                    hitParticleTime = null;
                    ogreHitParticleSystem.GetEmitter(0).EmissionRate = 0f;
                }
            }

            // Handle slide movement from Geom collisions
            if (slideVector != null)
            {
                // The slide from a dragon contact is applied once as a direct position shift, then
                // cleared so it does not repeat.
                physicsBody.Position = physicsBody.Position + slideVector.Value;

                // Reset slideVector
                slideVector = null;
            }

            // Roll decays toward zero by rollDamping per second without crossing it; for example,
            // roll 0.1, rollDamping 2 and a 0.02-second frame give 0.06, while roll 0.03 becomes
            // 0.
            float rollDampingAdjust = timeSinceLastFrame * rollDamping;
            if (roll > 0f)
            {
                if (rollDampingAdjust > roll)
                {
                    roll = 0f;
                }
                else
                {
                    roll -= rollDampingAdjust;
                }
            }
            else if (roll < 0f)
            {
                if (rollDampingAdjust > -roll)
                {
                    roll = 0f;
                }
                else
                {
                    roll += rollDampingAdjust;
                }
            }

            // Only Flying and Flaring have cases; any other state skips movement and input but
            // still runs the bone, camera and sound code below.
            switch (state)
            {
                case PlayerDragonState.Flying:
                    // Input events are only read while Flying; in Flaring they are ignored.
                    foreach (InputEvent inputEvent in inputEvents)
                    {
                        if (inputEvent.GetType() == typeof(MouseMoveEvent))
                        {
                            // Advanced controls treat mouse movement as a change of turn rate:
                            // moving right lowers roll, and both rates are clamped to ±0.2.
                            if (!simpleControls)
                            {
                                roll -= ((MouseMoveEvent)inputEvent).deltaX * mouseSensitivityHorizontal;
                                if (roll <= -maxRollRate)
                                {
                                    roll = -maxRollRate;
                                }
                                else if (roll >= maxRollRate)
                                {
                                    roll = maxRollRate;
                                }

                                // invertMouse swaps the sign of vertical mouse movement for pitch
                                // in both control modes.
                                if (!level.mainApplication.userSettings.invertMouse)
                                {
                                    pitch += ((MouseMoveEvent)inputEvent).deltaY * mouseSensitivityVertical;
                                }
                                else
                                {
                                    pitch -= ((MouseMoveEvent)inputEvent).deltaY * mouseSensitivityVertical;
                                }
                                if (pitch <= -maxPitchRate)
                                {
                                    pitch = -maxPitchRate;
                                }
                                else if (pitch >= maxPitchRate)
                                {
                                    pitch = maxPitchRate;
                                }
                            }
                            else
                            {
                                // Simple controls treat the mouse as setting an angle in degrees,
                                // scaled by 500; for example, deltaX 10 with sensitivity 0.01
                                // changes simpleRoll by 50, which is the full clamp limit.
                                simpleRoll -= ((MouseMoveEvent)inputEvent).deltaX * 500 * mouseSensitivityHorizontal;
                                if (simpleRoll < -50)
                                {
                                    simpleRoll = -50;
                                }
                                else if (simpleRoll > 50)
                                {
                                    simpleRoll = 50;
                                }

                                if (!level.mainApplication.userSettings.invertMouse)
                                {
                                    simplePitch += ((MouseMoveEvent)inputEvent).deltaY * 500 * mouseSensitivityVertical;
                                }
                                else
                                {
                                    simplePitch -= ((MouseMoveEvent)inputEvent).deltaY * 500 * mouseSensitivityVertical;
                                }
                                // Pitch is clamped to ±80 degrees and roll to ±50.
                                if (simplePitch <= -80)
                                {
                                    simplePitch = -80;
                                }
                                else if (simplePitch >= 80)
                                {
                                    simplePitch = 80;
                                }
                            }
                        }
                        if (inputEvent.GetType() == typeof(KeyPressEvent))
                        {
                            // X raises and Z lowers the target speed by 10 per press, clamped to
                            // 0..maxDesiredForwardsVelocity; the press also restarts that key's
                            // hold timer.
                            if (((KeyPressEvent)inputEvent).keyCode == KeyCode.KC_X)
                            {
                                desiredForwardsVelocity += 10f;
                                if (desiredForwardsVelocity > maxDesiredForwardsVelocity)
                                {
                                    desiredForwardsVelocity = maxDesiredForwardsVelocity;
                                }
                                xKeyDown = true;
                                xKeyDownTime = 0f;
                            }
                            else if (((KeyPressEvent)inputEvent).keyCode == KeyCode.KC_Z)
                            {
                                desiredForwardsVelocity -= 10f;
                                if (desiredForwardsVelocity < 0f)
                                {
                                    desiredForwardsVelocity = 0f;
                                }
                                zKeyDown = true;
                                zKeyDownTime = 0f;
                            }
                            else if (((KeyPressEvent)inputEvent).keyCode == KeyCode.KC_F5)
                            {
                                // Write out the camera position ready for cut scene
                                Microsoft.DirectX.Vector3 cameraPosition = new Microsoft.DirectX.Vector3(physicsBody.Position.X, physicsBody.Position.Y, physicsBody.Position.Z);
                                // F5 captures the current body position and a look-at point 100
                                // units ahead along the camera's -Z axis.
                                Microsoft.DirectX.Matrix cameraRotation = Microsoft.DirectX.Matrix.RotationQuaternion(new Microsoft.DirectX.Quaternion(camera.Orientation.x, camera.Orientation.y, camera.Orientation.z, camera.Orientation.w));
                                Microsoft.DirectX.Vector3 cameraLookAt = cameraPosition + Microsoft.DirectX.Vector3.TransformCoordinate(new Microsoft.DirectX.Vector3(0f, 0f, -100f), cameraRotation);

                                // Each press appends one point element with time 0 to
                                // CameraPoints.txt, resolved against the current directory and
                                // written with Encoding.Unicode.
                                System.IO.File.AppendAllText("CameraPoints.txt", "<point time=\"0\" positionX=\"" +
                                    cameraPosition.X + "\" positionY=\"" + cameraPosition.Y + "\" positionZ=\"" +
                                    cameraPosition.Z + "\" lookAtX=\"" + cameraLookAt.X + "\" lookAtY=\"" + cameraLookAt.Y +
                                    "\" lookAtZ=\"" + cameraLookAt.Z + "\"/>\r\n", Encoding.Unicode);
                            }
                        }
                        else if (inputEvent.GetType() == typeof(KeyReleaseEvent))
                        {
                            // A release stops the hold repeat for that key.
                            if (((KeyReleaseEvent)inputEvent).keyCode == KeyCode.KC_X)
                            {
                                xKeyDown = false;
                                xKeyDownTime = 0f;
                            }
                            else if (((KeyReleaseEvent)inputEvent).keyCode == KeyCode.KC_Z)
                            {
                                zKeyDown = false;
                                zKeyDownTime = 0f;
                            }
                        }
                        else if (inputEvent.GetType() == typeof(MousePressEvent))
                        {
                            if (((MousePressEvent)inputEvent).buttonID == (int)MouseButtonID.MB_Left)
                            {
                                // A fireball is only launched when the cooldown is full. It starts
                                // 30 units ahead along the body's -Z axis and receives the body
                                // rotation, this dragon as owner and the current velocity.
                                if (timeSinceLastFireball >= fireballRechargeTime)
                                {
                                    Vector3 fireballStartPosition = physicsBody.Position + Vector3.TransformCoordinate(new Vector3(0f, 0f, -30f), physicsBody.Rotation);
                                    level.AddObject(new FireBall(sceneManager, physicsWorld, physicsSpace, level, physicsBody.Rotation, fireballStartPosition, this, velocity));
                                    timeSinceLastFireball = 0f;
                                }
                            }
                            else if (((MousePressEvent)inputEvent).buttonID == (int)MouseButtonID.MB_Right)
                            {
                                // move dragon up
                                flyingUpTime = 2.5f;
                                // A new climb cancels any running per-flap lift, so the next flap
                                // event starts a fresh 1.5-second lift.
                                flyingUpTime_IndividualFlap = null;
                            }
                        }
                    }

                    // The step fires when the timer has reached 0.05 seconds before this frame's
                    // time is added. At 60 frames per second, a held key steps every third frame,
                    // about 200 units per second.
                    float maxTime = 0.05f;
                    if (zKeyDown)
                    {
                        if (zKeyDownTime >= maxTime)
                        {
                            desiredForwardsVelocity -= 10f;
                            if (desiredForwardsVelocity < 0f)
                            {
                                desiredForwardsVelocity = 0f;
                            }
                            zKeyDownTime = 0f;
                        }
                        zKeyDownTime += timeSinceLastFrame;
                    }
                    if (xKeyDown)
                    {
                        if (xKeyDownTime >= maxTime)
                        {
                            desiredForwardsVelocity += 10f;
                            if (desiredForwardsVelocity > maxDesiredForwardsVelocity)
                            {
                                desiredForwardsVelocity = maxDesiredForwardsVelocity;
                            }
                            xKeyDown = true;
                            xKeyDownTime = 0f;
                        }
                        xKeyDownTime += timeSinceLastFrame;
                    }

                    // Advanced controls apply roll about Z and pitch about X in the body's own
                    // frame, scaled by 12 per second; for example, pitch 0.2 over a 0.02-second
                    // frame turns 0.048 radians.
                    if (!simpleControls)
                    {
                        physicsBody.Rotation = Matrix.RotationZ(roll * (timeSinceLastFrame * 12f)) * physicsBody.Rotation;
                        physicsBody.Rotation = Matrix.RotationX(pitch * (timeSinceLastFrame * 12f)) * physicsBody.Rotation;

                        // yaw is the world-up component of the body's local X axis, so it is zero
                        // with level wings and grows with bank; turning comes only from rolling.
                        float yaw = Vector3.Dot(Vector3.TransformCoordinate(new Vector3(1f, 0f, 0f), physicsBody.Rotation), new Vector3(0f, 1f, 0f));
                        // Multiplying on the right rotates about the world Y axis, so the turn
                        // does not add further tilt to the body.
                        physicsBody.Rotation = physicsBody.Rotation * Matrix.RotationY(yaw * timeSinceLastFrame * turnRate);
                    }
                    else
                    {
                        // Dead-zone shaping halves the input inside ±10 degrees and moves it 5
                        // toward zero outside; the two meet at ±10. For example, 10 gives 5, 20
                        // gives 15 and -50 gives -45.
                        if ((simpleRoll >= -10) && (simpleRoll <= 10))
                        {
                            simpleRollActual = simpleRoll / 2f;
                        }
                        else if (simpleRoll < 0f)
                        {
                            simpleRollActual = simpleRoll + 5f;
                        }
                        else
                        {
                            simpleRollActual = simpleRoll - 5f;
                        }

                        if ((simplePitch >= -10) && (simplePitch <= 10))
                        {
                            simplePitchActual = simplePitch / 2f;
                        }
                        else if (simplePitch < 0f)
                        {
                            simplePitchActual = simplePitch + 5f;
                        }
                        else
                        {
                            simplePitchActual = simplePitch - 5f;
                        }

                        // In simple mode, roll and pitch are recomputed each frame from the shaped
                        // angles. The neck lag code reads them, while the body rotation below uses
                        // the angles directly.
                        roll = simpleRollActual / 200f;
                        pitch = simplePitchActual / 800f;

                        // The heading changes with the shaped roll at simpleRollActual * turnRate
                        // * 2 degrees per second.
                        simpleYaw += (simpleRollActual * timeSinceLastFrame) * (turnRate*2f);
                        // Wraps the heading; for example, -5 becomes 355 and 365 becomes 5.
                        if (simpleYaw > 360f)
                        {
                            simpleYaw = simpleYaw % 360f;
                        }
                        else if (simpleYaw < 0f)
                        {
                            simpleYaw = simpleYaw % 360f;
                            simpleYaw += 360f;
                        }

                        // The rotation is rebuilt each frame from yaw, pitch and roll in degrees,
                        // so in simple mode the body keeps no accumulated rotation.
                        physicsBody.Rotation = Matrix.RotationYawPitchRoll((new Degree(simpleYaw)).ValueRadians(), (new Degree(simplePitchActual)).ValueRadians(), (new Degree(simpleRollActual)).ValueRadians());
                    }

                    // Calculate boost

                    // Dragon flats out when going up at speed
                    float boost = Vector3.Dot(Vector3.TransformCoordinate(new Vector3(0, 1, 0), physicsBody.Rotation), new Vector3(0, 1f, 0));
                    // boost2 is the world-up component of the body's local up axis: 1 when level,
                    // 0 on its side and negative upside down. boost becomes 1 upside down, which
                    // also cancels any climb; otherwise it is 1 - boost2.
                    float boost2 = boost;
                    if (boost < 0)
                    {
                        boost = 1;
                        flyingUpTime = null;
                    }
                    else
                    {
                        boost = 1f - boost;
                    }
                    // Vertical velocity is left alone while on the ground. With boost2 at least
                    // 0.7, a falling velocity shrinks by 32.1768 * boost2 per second until it
                    // reaches 0. Otherwise it falls faster by 32.1768 * boost per second, for
                    // example 16.09 per second at boost2 0.5.
                    if (!sittingOnGround)
                    {
                        if (boost2 >= 0.7f)
                        {
                            if (velocity.Y < 0)
                            {
                                velocity.Y += 32.1768f * (1f - boost) * timeSinceLastFrame;
                                if (velocity.Y > 0)
                                {
                                    velocity.Y = 0;
                                }
                            }
                        }
                        else
                        {
                            velocity.Y += -32.1768f * boost * timeSinceLastFrame;
                        }
                    }

                    // Dragon lift when in dive
                    float look = Vector3.Dot(Vector3.TransformCoordinate(new Vector3(0, 0, -1), physicsBody.Rotation), new Vector3(0, 1f, 0));
                    // look2 is the world-up component of the forward axis, the sine of the nose
                    // angle: -1 points straight down and +1 straight up. The -0.3, -0.8 and -0.2
                    // thresholds below are read against it.
                    float look2 = look;
                    if (look > 0)
                    {
                        look = 1;
                    }
                    else
                    {
                        look = 1f - (look*-1f);
                        if (look < 0.0f)
                        {
                            look = 0;
                        }
                    }

                    Vector3 acceleratedVelocity = new Vector3(0, 0, 0);
                    // When upright, the dragon accelerates forward while below the target. Above
                    // the target it brakes only if look2 is at least -0.3 or it is on the ground,
                    // so a steep dive keeps its speed.
                    if (boost2 >= 0.0f)
                    {
                        if (currentForwardsVelocity < desiredForwardsVelocity)
                        {
                            // For example, acceleration 60 over a 0.02-second frame adds 1.2 units
                            // per second along the nose.
                            acceleratedVelocity = Vector3.TransformCoordinate(new Vector3(0, 0, (acceleration * timeSinceLastFrame) * -1f), physicsBody.Rotation);
                        }
                        else if (currentForwardsVelocity > desiredForwardsVelocity && (look2 >= -0.3f || sittingOnGround))
                        {
                            acceleratedVelocity = Vector3.TransformCoordinate(new Vector3(0, 0, (acceleration * timeSinceLastFrame)), physicsBody.Rotation);
                        }
                    }
                    else if (currentForwardsVelocity > 0)
                    {
                        // Upside down with forward speed, the dragon brakes at the full rate above
                        // the target and at a third of it below, provided look2 is at least -0.3
                        // or it is on the ground.
                        if (look2 >= -0.3f || sittingOnGround)
                        {
                            if (currentForwardsVelocity > desiredForwardsVelocity)
                            {
                                acceleratedVelocity = Vector3.TransformCoordinate(new Vector3(0, 0, (acceleration * timeSinceLastFrame)), physicsBody.Rotation);
                            }
                            else
                            {
                                acceleratedVelocity = Vector3.TransformCoordinate(new Vector3(0, 0, (acceleration / 3f * timeSinceLastFrame)), physicsBody.Rotation);
                            }
                        }
                    }

                    // The speed change is added in world space before the velocity is realigned
                    // below.
                    velocity = velocity + acceleratedVelocity;

                    // Ensure that the dragons velocity behaves like a car's. In the sense that pulling back in the
                    // opposite direction will stop the car completly before reversing.

                    // To do this check the angle between the dragon and the velocity
                    Vector3 v = velocity;
                    v.Normalize();
                    Vector3 direction = Vector3.TransformCoordinate(new Vector3(0, 0, -1), physicsBody.Rotation);
                    direction.Normalize();

                    // Within about 45 degrees of the nose (dot above 0.7), the velocity is turned
                    // to point exactly forward with its length kept. For example, (0,-30,-40) with
                    // forward (0,0,-1) has dot 0.8 and becomes 50 along the nose, dropping the
                    // downward part.
                    if (Vector3.Dot(direction, v) > 0.7f)
                    {
                        // Reset the velocity back to heading forward and retain the same magnitude
                        velocity = Vector3.TransformCoordinate(new Vector3(0, 0, velocity.Length() * -1f), physicsBody.Rotation);
                    }


                    // Find the current forwards velocity
                    Vector3 localVelocity = Vector3.TransformCoordinate(velocity, Matrix.Invert(physicsBody.Rotation));
                    // Transforming by the inverse rotation expresses velocity in body space;
                    // forward is -Z, so the sign is flipped.
                    currentForwardsVelocity = localVelocity.Z * -1f;

                    // The position is integrated by hand. The per-flap climb adds 100 * liftTime *
                    // warpUpSpeed, which falls as the 1.5-second timer runs down and totals about
                    // 112.5 units per flap.
                    if (flyingUpTime != null || flyingUpTime_IndividualFlap != null)
                    {
                        // Move dragon up straight away so it looks like it has taken off rather than jumped
                        if (flyingUpTime != null)
                        {
                            // flyingUpTime is only a countdown. While it is non-null, flap events
                            // restart the per-flap lift and the FlyingUp animation is chosen.
                            flyingUpTime -= timeSinceLastFrame;
                            if (flyingUpTime <= 0f && flyingUpTime != null)
                            {
                                flyingUpTime = null;
                            }
                        }
                        if (flyingUpTime_IndividualFlap != null)
                        {
                            float liftTime;
                            float warpUpSpeed = flyingUpTime_IndividualFlap.Value;
                            flyingUpTime_IndividualFlap -= timeSinceLastFrame;
                            if (flyingUpTime_IndividualFlap <= 0f && flyingUpTime_IndividualFlap != null)
                            {
                                flyingUpTime_IndividualFlap = null;
                                // On the frame the per-flap timer expires, liftTime is the time
                                // that was left instead of the frame time.
                                liftTime = warpUpSpeed;
                            }
                            else
                            {
                                liftTime = timeSinceLastFrame;
                            }
                            physicsBody.Position = new Vector3(physicsBody.Position.X + (velocity.X * timeSinceLastFrame), physicsBody.Position.Y + (velocity.Y * timeSinceLastFrame) + (100f * liftTime * warpUpSpeed), physicsBody.Position.Z + (velocity.Z * timeSinceLastFrame));
                        }
                        else
                        {
                            physicsBody.Position = new Vector3(physicsBody.Position.X + (velocity.X * timeSinceLastFrame), physicsBody.Position.Y + (velocity.Y * timeSinceLastFrame), physicsBody.Position.Z + (velocity.Z * timeSinceLastFrame));
                        }
                    }
                    else
                    {
                        physicsBody.Position = new Vector3(physicsBody.Position.X + (velocity.X * timeSinceLastFrame), physicsBody.Position.Y + (velocity.Y * timeSinceLastFrame), physicsBody.Position.Z + (velocity.Z * timeSinceLastFrame));
                    }

                    // Check physics movement hasn't exceeded the world boundaries or hit any terrain
                    bool tooHigh = false;
                    
                    // X
                    if (physicsBody.Position.X < level.minX)
                    {
                        // X and Z are clamped to the level's box. Y has only an upper limit, and
                        // hitting it sets tooHigh, so a ground contact in the same frame rejects
                        // the move.
                        physicsBody.Position = new Vector3(level.minX, physicsBody.Position.Y, physicsBody.Position.Z);
                    }
                    else if (physicsBody.Position.X > level.maxX)
                    {
                        physicsBody.Position = new Vector3(level.maxX, physicsBody.Position.Y, physicsBody.Position.Z);
                    }

                    // Y
                    if (physicsBody.Position.Y > level.maxY)
                    {
                        physicsBody.Position = new Vector3(physicsBody.Position.X, level.maxY, physicsBody.Position.Z);
                        tooHigh = true;
                    }

                    // Z
                    if (physicsBody.Position.Z < level.minZ)
                    {
                        physicsBody.Position = new Vector3(physicsBody.Position.X, physicsBody.Position.Y, level.minZ);
                    }
                    else if (physicsBody.Position.Z > level.maxZ)
                    {
                        physicsBody.Position = new Vector3(physicsBody.Position.X, physicsBody.Position.Y, level.maxZ);
                    }

                    bool resetPosition = false;
                    float tempLandscapeHeight;
                    float otherLandscapeHeight;
                    
                    // Terrain
                    float landscapeHeight = level.GetLandscapeHeightIncludingTreesAndWater(physicsBody.Position.X, physicsBody.Position.Z, out tempLandscapeHeight);
                    // Ground height is sampled at the centre and 40 units ahead, left and right in
                    // the body's frame. The highest sample wins and carries its own second out
                    // value in tempLandscapeHeight.
                    Vector3 tempPosition = physicsBody.Position + Vector3.TransformCoordinate(new Vector3(0, 0, -40f), physicsBody.Rotation);
                    float tempTreeHeight = level.GetLandscapeHeightIncludingTreesAndWater(tempPosition.X, tempPosition.Z, out otherLandscapeHeight);
                    if (tempTreeHeight > landscapeHeight)
                    {
                        landscapeHeight = tempTreeHeight;
                        tempLandscapeHeight = otherLandscapeHeight;
                    }
                    tempPosition = physicsBody.Position + Vector3.TransformCoordinate(new Vector3(-40f, 0, 0), physicsBody.Rotation);
                    tempTreeHeight = level.GetLandscapeHeightIncludingTreesAndWater(tempPosition.X, tempPosition.Z, out otherLandscapeHeight);
                    if (tempTreeHeight > landscapeHeight)
                    {
                        landscapeHeight = tempTreeHeight;
                        tempLandscapeHeight = otherLandscapeHeight;
                    }
                    tempPosition = physicsBody.Position + Vector3.TransformCoordinate(new Vector3(40f, 0, 0), physicsBody.Rotation);
                    tempTreeHeight = level.GetLandscapeHeightIncludingTreesAndWater(tempPosition.X, tempPosition.Z, out otherLandscapeHeight);
                    if (tempTreeHeight > landscapeHeight)
                    {
                        landscapeHeight = tempTreeHeight;
                        tempLandscapeHeight = otherLandscapeHeight;
                    }

                    // Below 50 units above the highest sample, the dragon counts as grounded. It
                    // is lifted to exactly that clearance and its speed capped at the target,
                    // unless it was clamped at maxY or the clearance is above maxY; then the whole
                    // frame's move is undone. For example, ground 200 and Y 230 give Y 250.
                    float safeDistanceAboveGround = 50f;
                    sittingOnGround = false;
                    if (physicsBody.Position.Y < landscapeHeight + safeDistanceAboveGround)
                    {
                        sittingOnGround = true;
                        if (tooHigh)
                        {
                            // reset to old position
                            resetPosition = true;
                        }
                        else if (landscapeHeight + safeDistanceAboveGround > level.maxY)
                        {
                            // Invalid position
                            resetPosition = true;
                        }
                        if (resetPosition)
                        {
                            physicsBody.Position = previousPosition;
                        }
                        else
                        {
                            physicsBody.Position = new Vector3(physicsBody.Position.X, landscapeHeight + safeDistanceAboveGround, physicsBody.Position.Z);
                            if (velocity.LengthSq() > desiredForwardsVelocity * desiredForwardsVelocity)
                            {
                                velocity.Normalize();
                                velocity = velocity * desiredForwardsVelocity;
                            }
                        }
                    }
                    // A second check runs against the sample's out height. A dip of less than 10
                    // below it snaps to that height, and a deeper one snaps to 10 above the
                    // previous frame's Y; a reset here also zeroes the velocity.
                    if (physicsBody.Position.Y < tempLandscapeHeight)
                    {
                        sittingOnGround = true;
                        if (tooHigh)
                        {
                            // reset to old position
                            resetPosition = true;
                        }
                        float landscapeHeightToUse;
                        if (physicsBody.Position.Y + 10f > tempLandscapeHeight)
                        {
                            landscapeHeightToUse = tempLandscapeHeight;
                        }
                        else
                        {
                            landscapeHeightToUse = previousPosition.Y + 10f;
                        }

                        if (landscapeHeightToUse > level.maxY)
                        {
                            // Invalid position
                            resetPosition = true;
                        }
                        if (resetPosition)
                        {
                            physicsBody.Position = previousPosition;
                            velocity = new Vector3(0, 0, 0);
                        }
                        else
                        {
                            physicsBody.Position = new Vector3(physicsBody.Position.X, landscapeHeightToUse, physicsBody.Position.Z);
                            if (velocity.LengthSq() > desiredForwardsVelocity * desiredForwardsVelocity)
                            {
                                velocity.Normalize();
                                velocity = velocity * desiredForwardsVelocity;
                            }
                        }
                    }

                    // Select correct animation
                    if (flyingUpTime != null)
                    {
                        // The animation is chosen by the first match, in this order: climbing, a
                        // steep dive high above ground, a fast target speed while upright, then
                        // flapping or gliding.
                        if (animState != DragonAnimState.FlyingUp)
                        {
                            // The second argument is true when coming from a Flapping variant and
                            // false otherwise; the climb plays Flapping at flappingSpeed + 1.
                            if (animState == DragonAnimState.Flapping || animState == DragonAnimState.FlappingFast)
                            {
                                animationController.AddAnimation("Flapping", true, flappingSpeed + 1f, 0.1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                            }
                            else
                            {
                                animationController.AddAnimation("Flapping", false, flappingSpeed + 1f, 0.1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                            }

                            animState = DragonAnimState.FlyingUp;
                        }
                    }
                    else if (look2 < -0.8f && physicsBody.Position.Y > landscapeHeight + 70f)
                    {
                        // Diving needs look2 below -0.8 and more than 70 units above the highest
                        // ground sample.
                        if (animState != DragonAnimState.Diving)
                        {
                            animationController.AddAnimation("Diving", false, null, 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                            animState = DragonAnimState.Diving;
                        }
                        if (animStateRider != DragonRiderAnimState.Fast)
                        {
                            animationControllerRider.AddAnimation("DragonFast", false, null, 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                            animStateRider = DragonRiderAnimState.Fast;
                        }
                    }
                    else if (desiredForwardsVelocity > maxDesiredForwardsVelocity * 0.5f && boost2 >= 0)
                    {
                        // Fast flapping scales with the target speed above half of maximum: 225
                        // gives a multiplier of 2.5 and 300 gives 3. When already FlappingFast,
                        // only the multiplier is updated.
                        if (animState != DragonAnimState.FlappingFast)
                        {
                            if (animState == DragonAnimState.Flapping || animState == DragonAnimState.FlyingUp)
                            {
                                animationController.AddAnimation("Flapping", true, flappingSpeed + ((desiredForwardsVelocity - (maxDesiredForwardsVelocity*0.5f)) / (maxDesiredForwardsVelocity*0.5f)), 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                            }
                            else
                            {
                                animationController.AddAnimation("Flapping", false, flappingSpeed + ((desiredForwardsVelocity - (maxDesiredForwardsVelocity*0.5f)) / (maxDesiredForwardsVelocity*0.5f)), 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                            }
                            
                            animState = DragonAnimState.FlappingFast;
                        }
                        else
                        {
                            animationController.UpdateTimeMultiplier("Flapping", flappingSpeed + ((desiredForwardsVelocity - (maxDesiredForwardsVelocity*0.5f)) / (maxDesiredForwardsVelocity*0.5f)));
                        }
                        if (animStateRider != DragonRiderAnimState.Fast)
                        {
                            animationControllerRider.AddAnimation("DragonFast", false, null, 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                            animStateRider = DragonRiderAnimState.Fast;
                        }
                    }
                    else
                    {
                        // The dragon flaps when it is not upside down and its nose is above -0.2,
                        // it is within 70 units of the ground, or it is nearly stopped; otherwise
                        // it glides. Both cases use the slow rider pose.
                        if ((look2 > -0.2f || physicsBody.Position.Y < landscapeHeight + 70f || desiredForwardsVelocity <= 10f) && boost2 >= 0f)
                        {
                            if (animState != DragonAnimState.Flapping)
                            {
                                if (animState == DragonAnimState.FlappingFast || animState == DragonAnimState.FlyingUp)
                                {
                                    animationController.AddAnimation("Flapping", true, flappingSpeed, 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                                }
                                else
                                {
                                    animationController.AddAnimation("Flapping", false, flappingSpeed, 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                                }
                                animState = DragonAnimState.Flapping;
                            }
                            if (animStateRider != DragonRiderAnimState.Slow)
                            {
                                animationControllerRider.AddAnimation("DragonSlow", false, null, 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                                animStateRider = DragonRiderAnimState.Slow;
                            }
                        }
                        else
                        {
                            if (animState != DragonAnimState.Gliding)
                            {
                                animationController.AddAnimation("Gliding", false, null, 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                                animState = DragonAnimState.Gliding;
                            }
                            if (animStateRider != DragonRiderAnimState.Slow)
                            {
                                animationControllerRider.AddAnimation("DragonSlow", false, null, 1f, 1f, TransitionMethod.WaitOnPreviousTransition, true);
                                animStateRider = DragonRiderAnimState.Slow;
                            }
                        }
                    }
                    break;
                case PlayerDragonState.Flaring:
                    // Flaring moves the camera slowly through the level until it hits something. In a sense it acts
                    // as funeral procession.
                    camera.Position = new Math3D.Vector3(physicsBody.Position.X, physicsBody.Position.Y, physicsBody.Position.Z);
                    // The body is placed at the camera after moving 10 units per second along the
                    // camera's local +Z, so the camera's orientation steers the motion. After 5
                    // seconds, or on any contact, the state returns to Flying with zero velocity.
                    camera.MoveRelative(new Math3D.Vector3(0f, 0f, 10f * timeSinceLastFrame));
                    physicsBody.Position = new Microsoft.DirectX.Vector3(camera.Position.x, camera.Position.y, camera.Position.z);

                    timeSinceStartFlare += timeSinceLastFrame;
                    if (timeSinceStartFlare >= 5f)
                    {
                        state = PlayerDragonState.Flying;
                        velocity = new Vector3(0, 0, 0);
                    }
                    break;
            }

            // The base update runs after the body has its new position and before the bone, camera
            // and sound code below.
            base.MoveFrame(timeSinceLastFrame, inputEvents);

            //================================
            // Set up camera
            //================================

            Bone bone = ogreEntity.Skeleton.GetBone("Bone.007_R.004");
            // flappingAdjustment is zero when the bone's y is 2.198 and grows as that y drops; for
            // example, y 0.7 gives about 0.214.
            flappingAdjustment = -((bone.WorldPosition.y / 7f) - 0.314f);

            // The speed bar shows the target speed, not the actual speed.
            gui.inGameSpeed.Progress = desiredForwardsVelocity / maxDesiredForwardsVelocity;
            gui.inGameHitPoints.Progress = hitPoints / maxHitPoints;

            // Calculate neckPitch
            
            // Maximum neck angle
            float maxNeckAngle = 20;

            // percentageNeckAngle is 5 and speed is 10, so each unit of lag between a rate and its
            // lagging copy becomes 50 degrees of bend.
            float percentageNeckAngle = maxNeckAngle / 4;

            // The time it takes to adjust to b from a
            float movementTime = 0.1f;
            // Calculate speed of movement based on the movementTime
            float speed = 1f / movementTime;

            // The speed at which the neck moves upto the new orientation
            float tempRateOfMovement = 0.1f;

            // neckPitch and neckRoll chase pitch and roll at 0.1 per second without overshooting;
            // the remaining gap is what bends the neck.
            if (neckPitch < pitch)
            {
                neckPitch += tempRateOfMovement * timeSinceLastFrame;
                if (neckPitch > pitch)
                {
                    neckPitch = pitch;
                }
            }
            else if (neckPitch > pitch)
            {
                neckPitch -= tempRateOfMovement * timeSinceLastFrame;
                if (neckPitch < pitch)
                {
                    neckPitch = pitch;
                }
            }

            if (neckRoll < roll)
            {
                neckRoll += tempRateOfMovement * timeSinceLastFrame;
                if (neckRoll > roll)
                {
                    neckRoll = roll;
                }
            }
            else if (neckRoll > roll)
            {
                neckRoll -= tempRateOfMovement * timeSinceLastFrame;
                if (neckRoll < roll)
                {
                    neckRoll = roll;
                }
            }

            // For example, pitch 0.2 with neckPitch 0.1 leaves 0.1, so the head pose pitches by 5
            // degrees.
            float pitchRemaining = pitch - neckPitch;
            float rollRemaining = roll - neckRoll;

            HeadPosition headPosition = new HeadPosition();
            headPosition.time = timeSinceLastFrame;
            headPosition.pitch = percentageNeckAngle * pitchRemaining * speed;
            headPosition.roll = percentageNeckAngle * rollRemaining * speed;
            // The head pose has a yaw of half the roll bend in the opposite sense, then the pitch
            // and roll bends, then a tilt of -flappingAdjustment degrees about X. The tail pose
            // reverses the pitch bend and uses +flappingAdjustment.
            headPosition.orientation = Quaternion.RotationYawPitchRoll((new Degree(percentageNeckAngle * -rollRemaining * speed / 2f)).ValueRadians(), (new Degree(percentageNeckAngle * pitchRemaining * speed)).ValueRadians(), (new Degree(percentageNeckAngle * rollRemaining * speed)).ValueRadians()) * Quaternion.RotationAxis(new Vector3(1, 0, 0), (new Degree((-flappingAdjustment))).ValueRadians());
            headPosition.tailOrientation = Quaternion.RotationYawPitchRoll((new Degree(percentageNeckAngle * -rollRemaining * speed / 2f)).ValueRadians(), (new Degree(percentageNeckAngle * -pitchRemaining * speed)).ValueRadians(), (new Degree(percentageNeckAngle * rollRemaining * speed)).ValueRadians()) * Quaternion.RotationAxis(new Vector3(1, 0, 0), (new Degree((flappingAdjustment))).ValueRadians());
            // The newest entry goes first, so walking forward through the list goes back in time.
            headPositions.AddFirst(headPosition);

            // Remove excess headPositions
            float totalTime = 0f;
            // Frame times are summed from the newest entry, and each entry whose running total
            // passes 10 seconds is removed. Next is stored first, so a removal does not break the
            // walk.
            LinkedListNode<HeadPosition> headPositionNode = headPositions.First;
            LinkedListNode<HeadPosition> nextHeadPositionNode;
            while (headPositionNode != null)
            {
                nextHeadPositionNode = headPositionNode.Next;
                totalTime += headPositionNode.Value.time;
                if (totalTime > 10f)
                {
                    headPositions.Remove(headPositionNode);
                }
                headPositionNode = nextHeadPositionNode;
            }

            // Bones are bent in this order along the chain; the first five use the head pose and
            // the rest use the tail pose.
            string[] boneList = { "011", "010", "009", "008", "007", "001", "002", "003", "004", "005", "006" };

            int boneIndex = 0;

            // Position of step being processed
            float progress = 0f;

            // Overall orientation of calculation
            float orientationRoll = 0f;
            float orientationPitch = 0f;

            // Work back along the list until time has been used up or a point is reached that has had
            // enough time done
            progress = 0f;
            // Bone i is posed from the history at an age of i * 0.1 seconds, so each bone repeats
            // the motion of the one before it a tenth of a second later.
            LinkedListNode<HeadPosition> previousPositionNode = headPositions.First;
            Quaternion orientation;

            // Interpolation needs a following entry, so with fewer than two entries no bone is
            // changed this frame. The walk stops when the history runs out or all eleven bones are
            // set.
            while (previousPositionNode != null && previousPositionNode.Next != null && boneIndex < boneList.Length)
            {
                // When the current entry spans the target age, this bone is set. Its orientation
                // is reset to the initial one and the history pose is multiplied onto it, so bends
                // do not pile up across frames.
                if (progress + previousPositionNode.Value.time >= boneIndex * movementTime)
                {
                    Bone segmentBone = ogreEntity.Skeleton.GetBone("Bone." + boneList[boneIndex]);
                    segmentBone.SetManuallyControlled(true);
                    segmentBone.Orientation = segmentBone.InitialOrientation;
                    // ratio is how far the target age lies into the current entry's span; for
                    // example, progress 0.09, entry time 0.02 and target 0.1 give 0.5.
                    float ratio = ((boneIndex * movementTime) - progress) / previousPositionNode.Value.time;

                    float effectivePitch = (previousPositionNode.Value.pitch * ratio) + (previousPositionNode.Next.Value.pitch * (1 - ratio));
                    float effectiveRoll = (previousPositionNode.Value.roll * ratio) + (previousPositionNode.Next.Value.roll * (1 - ratio));

                    // Select rotations
                    Quaternion orientation0, orientation1, orientation2, orientation3, orientation4;
                    // The squad control points come from the previous, current, next and
                    // next-but-one entries, with identity at either end of the list.
                    if (boneIndex > 4)
                    {
                        orientation1 = previousPositionNode.Value.tailOrientation;
                    }
                    else
                    {
                        orientation1 = previousPositionNode.Value.orientation;
                    }

                    if (previousPositionNode.Previous == null)
                    {
                        orientation0 = Quaternion.Identity;
                    }
                    else if (boneIndex > 4)
                    {
                        orientation0 = previousPositionNode.Previous.Value.tailOrientation;
                    }
                    else
                    {
                        orientation0 = previousPositionNode.Previous.Value.orientation;
                    }

                    if (boneIndex > 4)
                    {
                        orientation2 = previousPositionNode.Value.tailOrientation;
                    }
                    else
                    {
                        orientation2 = previousPositionNode.Value.orientation;
                    }

                    if (boneIndex > 4)
                    {
                        orientation3 = previousPositionNode.Next.Value.tailOrientation;
                    }
                    else
                    {
                        orientation3 = previousPositionNode.Next.Value.orientation;
                    }

                    if (previousPositionNode.Next.Next == null)
                    {
                        orientation4 = Quaternion.Identity;
                    }
                    else if (boneIndex > 4)
                    {
                        orientation4 = previousPositionNode.Next.Next.Value.tailOrientation;
                    }
                    else
                    {
                        orientation4 = previousPositionNode.Next.Next.Value.orientation;
                    }

                    Quaternion q0 = new Quaternion(), q1 = new Quaternion(), q2 = new Quaternion();
                    // SquadSetup builds smoothing points from the four neighbours, and Squad
                    // interpolates from the current entry's pose by ratio along a smooth curve
                    // rather than a straight blend.
                    Quaternion.SquadSetup(ref q0, ref q1, ref q2, orientation0, orientation2, orientation3, orientation4);
                    orientation = Quaternion.Squad(orientation1, q0, q1, q2, ratio);
                    // Math3D.Quaternion takes w first, while the DirectX quaternion exposes X, Y,
                    // Z, W, so the components are reordered here.
                    segmentBone.Orientation *= new Math3D.Quaternion(orientation.W, orientation.X, orientation.Y, orientation.Z);

                    // Only the head-side bones add to the running pitch and roll totals.
                    if (boneIndex <= 4)
                    {
                        orientationPitch += effectivePitch;
                        orientationRoll += effectiveRoll;
                    }
                    boneIndex++;
                }
                // The walk moves to the next entry only once its span is used up, so one entry can
                // serve several bones.
                if (progress + previousPositionNode.Value.time < boneIndex * movementTime)
                {
                    progress += previousPositionNode.Value.time;
                    previousPositionNode = previousPositionNode.Next;
                }
            }
            

            // The rider follows the now-bent Bone.009 bone with the same orientation and offset
            // formula as the constructor.
            Bone neckBone = ogreEntity.Skeleton.GetBone("Bone.009");
            ogreSceneNodeRider.SetOrientation(neckBone.GetWorldOrientation() * Math3D.Quaternion.FromAngleDegreeAxis(90f, Math3D.Vector3.UnitX));

            Vector3 positionOffset = new Vector3(0f, -0.1f, -0.2f);
            positionOffset = Vector3.TransformCoordinate(positionOffset,
                        Matrix.RotationQuaternion(new Quaternion(ogreSceneNodeRider.Orientation.x, ogreSceneNodeRider.Orientation.y, ogreSceneNodeRider.Orientation.z, ogreSceneNodeRider.Orientation.w)));
            ogreSceneNodeRider.SetPosition(neckBone.GetWorldPosition() + new Math3D.Vector3(positionOffset.X, positionOffset.Y, positionOffset.Z));

            {
                // Re-anchors the scene node around Bone.011. The node is rotated by the inverse of
                // the bone's current orientation times its initial one, then shifted so the bone's
                // scaled point lands where the initial pose would place it.
                Bone neckBone2 = ogreEntity.Skeleton.GetBone("Bone.011");

                // fallBack keeps the node orientation from before the re-anchoring; the camera
                // offset below uses it.
                Math3D.Quaternion fallBack = ogreSceneNode.Orientation;
                // Bone positions are doubled, matching the node's scale of 2, before being rotated
                // into world space.
                Vector3 originalSceneNodePosition = new Vector3(ogreSceneNode.Position.x, ogreSceneNode.Position.y, ogreSceneNode.Position.z) +
                    Vector3.TransformCoordinate(new Vector3(initialNeckPosition.x * 2f, initialNeckPosition.y * 2f, initialNeckPosition.z * 2f),
                        Matrix.RotationQuaternion(new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w)));

                    Math3D.Quaternion newOrientation;
                    newOrientation = neckBone2.WorldOrientation * Math3D.Quaternion.FromAngleDegreeAxis(90f, Math3D.Vector3.UnitX);
                    Quaternion newOrientation2 = new Quaternion(newOrientation.x, newOrientation.y, newOrientation.z, newOrientation.w);
                    // The conjugate inverts the unit orientation, cancelling the bone's current
                    // rotation before the initial one is applied.
                    newOrientation2 = Quaternion.Conjugate(newOrientation2);
                    Math3D.Quaternion newOrientation3 = new Math3D.Quaternion(newOrientation2.W, newOrientation2.X, newOrientation2.Y, newOrientation2.Z);
                    
                    ogreSceneNode.Orientation = ogreSceneNode.Orientation * newOrientation3 * (initialNeckOrientation * Math3D.Quaternion.FromAngleDegreeAxis(90f, Math3D.Vector3.UnitX));
                    
                    Vector3 newSceneNodePosition = new Vector3(ogreSceneNode.Position.x, ogreSceneNode.Position.y, ogreSceneNode.Position.z) +
                    Vector3.TransformCoordinate(new Vector3(neckBone2.WorldPosition.x * 2f, neckBone2.WorldPosition.y * 2f, neckBone2.WorldPosition.z * 2f),
                        Matrix.RotationQuaternion(new Quaternion(ogreSceneNode.Orientation.x, ogreSceneNode.Orientation.y, ogreSceneNode.Orientation.z, ogreSceneNode.Orientation.w)));
                
                    // newDifference is how far the bone point moved because of the rotation;
                    // subtracting it keeps that point fixed.
                    Vector3 newDifference = newSceneNodePosition - originalSceneNodePosition;

                    ogreSceneNode.Position = ogreSceneNode.Position - new Math3D.Vector3(newDifference.X, newDifference.Y, newDifference.Z);

                    // The camera starts at the doubled bone point in the re-anchored frame. It
                    // then switches to the earlier orientation and moves 80 units along its +Z and
                    // 15 up, so the view is not turned by the head bend.
                    camera.Orientation = ogreSceneNode.Orientation;
                    camera.SetPosition(ogreSceneNode.Position);
                    camera.MoveRelative(neckBone2.GetWorldPosition() * 2f);
                    camera.Orientation = fallBack;
                    camera.MoveRelative(new Math3D.Vector3(0f, 15f, 80f));
            }

            // The bob is applied after the camera is placed, so the camera does not follow it.
            ogreSceneNode.Translate(0f, flappingAdjustment, 0f, Node.TransformSpace.TS_LOCAL);

            Math3D.Vector3 cameraVelocity;
            if (cameraPreviousPosition == null)
            {
                cameraVelocity = new Math3D.Vector3(0f, 0f, 0f);
            }
            else
            {
                // Listener velocity is the camera displacement per second scaled by 0.2; for
                // example, 10 units in 0.02 seconds gives 100. The first frame uses zero.
                cameraVelocity = (new Math3D.Vector3(camera.Position.x - cameraPreviousPosition.Value.x, camera.Position.y - cameraPreviousPosition.Value.y, camera.Position.z - cameraPreviousPosition.Value.z)) / timeSinceLastFrame * 0.2f;
            }
            cameraPreviousPosition = camera.Position;
            // The listener is oriented by the body rotation, not the camera.
            level.mainApplication.soundController.SetListener(camera.Position.x, camera.Position.y, camera.Position.z, cameraVelocity.x, cameraVelocity.y, cameraVelocity.z, physicsBody.Rotation);

            if (level.windInstance != null)
            {
                if (camera.Position.y < windMin)
                {
                    level.windInstance.SetGain(0.3f);
                }
                else if (camera.Position.y > windMax)
                {
                    level.windInstance.SetGain(1f);
                }
                else
                {
                    // For example, a camera height of 1500 gives a gain of 0.3 + 0.7 * 0.5 = 0.65.
                    level.windInstance.SetGain(0.3f + (0.7f * ((camera.Position.y - windMin) / (windMax - windMin))));
                }
            }

            // Keep hit particle system in sync with ogreSceneNode
            ogreHitParticleSceneNode.SetPosition(ogreSceneNode.Position);
            // These copies run last, so the particles take the node's pose after re-anchoring and
            // the bob.
            ogreHitParticleSceneNode.SetOrientation(ogreSceneNode.Orientation);
        }
    }
}
