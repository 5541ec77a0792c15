/*
 * Builds and runs one chapter of a story level. The constructor loads and hash-checks the story
 * XML and registers the story's resource folders. It then reads the scene settings and splits the
 * free sound channels among the effects. Next it creates every game object (dragons, catapults,
 * soldier grids, castles, wall sections, trees, water), builds the intro camera spline and reads
 * the chapter's objectives. MoveFrame is called once per frame. It first plays the intro camera
 * flight and story text until a key or click fades it out, then checks objectives, moves every
 * object and applies the adds and removals queued during the frame. AddGameObject and
 * RemoveGameObject keep several index lists in step with the master object list; target searches
 * and objective checks read those lists. Terrain height comes from reusable ray queries, the kept
 * tree bitmaps and recorded water rectangles.
 */
using System;
using RaltaRio.Sound;

using System.Collections.Generic;
using System.IO;
using System.Text;
using Math3D;
using OgreDotNet;
using ODE;
using Microsoft.DirectX;
using System.Drawing;
using System.Xml;

namespace RaltaRio.JOTDR
{
    using RaltaRio.CustomExceptions;
    using System.Security.Cryptography;
    using Vector3 = Microsoft.DirectX.Vector3;

    /// <summary>
    /// Owns all state for one playing of a chapter: scene, sound, objects, objectives and the
    /// story/intro phase. Objects reach back to it to find targets, query the terrain and queue
    /// spawns or removals.
    /// </summary>
    class Level
    {
        #region Private Variables

        /// <summary>
        /// Codes stored in precipitationType. Only rain also claims a sound channel; snow only
        /// creates a particle system.
        /// </summary>
        private const int NO_PRECIPITATION = 0;
        private const int RAIN_TYPE = 1;
        private const int SNOW_TYPE = 2;

        /// <summary>
        /// Master list of live objects, moved each frame by MoveFrame. Objects created while a
        /// frame is in progress go through newGameObjects and removeGameObjects and are applied
        /// after the move loop, so this list is not changed while it is being enumerated.
        /// </summary>
        private LinkedList<GameObject> gameObjects;
        /// <summary>
        /// Queue filled by AddObject; emptied into the master list after all objects have moved.
        /// </summary>
        private LinkedList<GameObject> newGameObjects;
        /// <summary>
        /// Queue filled by RemoveObject; each entry is cleaned up and unlinked after the move loop.
        /// </summary>
        private LinkedList<GameObject> removeGameObjects;

        /// <summary>
        /// Index of AgainstPlayer objects, read by the no-enemies objective. Like the lists below,
        /// it is kept only through AddGameObject and RemoveGameObject.
        /// </summary>
        private LinkedList<GameObject> gameObjects_Enemies;
        /// <summary>
        /// Holds objects whose runtime type is exactly WallBlock (exact GetType match, so
        /// subclasses are not included). Used by the castle-damage objective and
        /// FindClosestWallTarget.
        /// </summary>
        private LinkedList<GameObject> gameObjects_WallBlocks;
        /// <summary>
        /// Soldiers on the player's side. Its count against initialWithPlayerSoldierCount drives
        /// the retain-soldiers objective.
        /// </summary>
        private LinkedList<GameObject> gameObjects_SoldiersWithPlayer;
        /// <summary>
        /// Every non-Neutral object; the pool FindClosestTarget searches.
        /// </summary>
        private LinkedList<GameObject> gameObjects_Targets;
        /// <summary>
        /// PlayerDragon and NonPlayerDragon objects, scanned by IsFriendlyDragonInWayOfFireball.
        /// </summary>
        private LinkedList<GameObject> gameObjects_Dragons;

        /// <summary>
        /// One shared generator behind GetRandomNumber, used for soldier sides and offsets and for
        /// tree choice, offset, scale and yaw.
        /// </summary>
        private Random random = new Random();
        private Camera camera;
        private SceneManager sceneManager;
        private World physicsWorld;
        private Space physicsSpace;
        private ParticleSystem precipitation;
        /// <summary>
        /// Parent of the precipitation particle system. It is placed above the camera when created;
        /// particles are then kept near the camera by UpdatePrecipitation.
        /// </summary>
        public SceneNode precipitationNode;
        private PlayerDragon playerDragon;
        /// <summary>
        /// Seconds the current in-game message has been shown. DisplayMessage resets it and
        /// MoveFrame advances it.
        /// </summary>
        private float displayMessageTime;
        /// <summary>
        /// Kind of message on screen. End-of-level kinds stop further objective checks and start
        /// the exit transition.
        /// </summary>
        private MessageType displayingMessage;
        public Application mainApplication;

        private LinkedList<string> extraResourceDirectories = new LinkedList<string>();

        private bool finished;

        /// <summary>
        /// Drives cameraNode along the intro track; advanced in MoveFrame until its time reaches
        /// endOpeningAnimTime.
        /// </summary>
        AnimationState cameraAnimationState;
        /// <summary>
        /// Node the camera is attached to during the intro. It auto-tracks the look-at node and is
        /// detached once the story has faded.
        /// </summary>
        SceneNode cameraNode;
        /// <summary>
        /// Drives the look-at node the camera tracks during the intro, kept in step with
        /// cameraAnimationState.
        /// </summary>
        AnimationState cameraAnimationStateLookAt;

        /// <summary>
        /// Set by a winWhenNoEnemies objective: the level is won once no enemy object still reports
        /// IsTarget.
        /// </summary>
        private bool objectiveWinWhenNoEnemies;
        private string objectiveWinWhenNoEnemiesMessage;
        private bool objectiveCastle;
        /// <summary>
        /// True when reaching the castle damage percentage wins the level, false when it loses it.
        /// The default is overwritten by the castleDamaged result attribute.
        /// </summary>
        private bool objectiveCastleWin = true;
        /// <summary>
        /// Percentage of wall blocks that must be displaced. Halved on Easy when the objective is a
        /// win.
        /// </summary>
        private float objectiveCastlePercentage = 80;
        private string objectiveCastleMessage;
        private bool objectiveTime;
        /// <summary>
        /// Whether the time limit running out wins (survive) or loses the level.
        /// </summary>
        private bool objectiveTimeLeftWin = true;
        /// <summary>
        /// Counts down by frame time in MoveFrame; set from the seconds attribute.
        /// </summary>
        private float objectiveTimeLeft = 10;
        /// <summary>
        /// Full duration, kept to show the timer bar as objectiveTimeLeft /
        /// objectiveInitialTimeLeft.
        /// </summary>
        private float objectiveInitialTimeLeft = 10;
        private string objectiveTimeMessage;
        /// <summary>
        /// Each entry wins or loses when its named object comes within the radius of a point.
        /// </summary>
        private LinkedList<DistanceToPositionObjective> distanceToPositionObjectives = new LinkedList<DistanceToPositionObjective>();
        /// <summary>
        /// Each entry wins or loses once no object with its ID is left in the master list.
        /// </summary>
        private LinkedList<RemoveObjectObjective> removeObjectObjectives = new LinkedList<RemoveObjectObjective>();
        /// <summary>
        /// Null means no retain-soldiers objective. Otherwise it is the minimum percentage of the
        /// player's soldiers that must survive; on Easy it is scaled by 0.1.
        /// </summary>
        private float? objectiveMustKeepSoldierPercentage = null;
        private string objectiveMustKeepSoldierPercentageMessage;
        /// <summary>
        /// Incremented by CreateSoldiers for every soldier placed on the player's side, including
        /// those given that side by the random split.
        /// </summary>
        private float initialWithPlayerSoldierCount;

        /// <summary>
        /// Cache of one Entity per tree type name, reused for every instance added to the static
        /// tree geometry. It is cleared to null once construction ends.
        /// </summary>
        private LinkedList<TreeEntity> treeEntities = new LinkedList<TreeEntity>();
        /// <summary>
        /// Batch for all tree instances from every treeMap element; built once after all objects
        /// are created.
        /// </summary>
        StaticGeometry staticTreeGeometry;
        /// <summary>
        /// Batch for castle blocks, created only when the higher-quality shaded castle path is off;
        /// otherwise it stays null and castleSceneNode is used.
        /// </summary>
        StaticGeometry staticCastleGeometry;
        private int treeCount;
        /// <summary>
        /// Tree placement bitmaps kept after construction so
        /// GetLandscapeHeightIncludingTreesAndWater can test for trees.
        /// </summary>
        private LinkedList<Bitmap> treeBitmaps = new LinkedList<Bitmap>();
        /// <summary>
        /// World extent of the landscape from the landscape element, used to map world positions
        /// onto tree bitmaps.
        /// </summary>
        private float landscapeWorldSizeX;
        private float landscapeWorldSizeZ;
        /// <summary>
        /// Height of the landscape; height rays start 10 units above it so they begin above the
        /// terrain.
        /// </summary>
        private float landscapeWorldSizeY;

        /// <summary>
        /// Suffix that gives each water plane mesh and entity a unique name: OceanSurface1,
        /// OceanSurface2 and so on.
        /// </summary>
        int currentWaterID = 1;
        /// <summary>
        /// Water rectangles recorded so height queries can return the water surface where it lies
        /// above the ground.
        /// </summary>
        private LinkedList<WaterEntity> waterEntities = new LinkedList<WaterEntity>();
        /// <summary>
        /// One ray and query reused by every GetLandscapeHeight call; only the origin changes
        /// between calls.
        /// </summary>
        Ray groundHeightRay;
        RaySceneQuery groundHeightRaySceneQuery;
        /// <summary>
        /// Ray and query reused by GetLandscapeRayIntersection; origin and direction are reset on
        /// each call.
        /// </summary>
        Ray groundRay;
        RaySceneQuery groundRaySceneQuery;

        /// <summary>
        /// Set while reading the scene element; read later to reserve a rain channel, create
        /// particles and decide whether UpdatePrecipitation runs.
        /// </summary>
        int precipitationType = NO_PRECIPITATION;

        #endregion Private Variables

        #region internal Variables

        /// <summary>
        /// Bounds read from the landscape element's minX, maxX, maxY, minZ and maxZ attributes,
        /// exposed to other classes in the assembly.
        /// </summary>
        internal float minX;
        internal float maxX;
        internal float maxY;
        internal float minZ;
        internal float maxZ;

        #endregion internal Variables

        #region public Variables

        /// <summary>
        /// Material names collected during play; ExitLevel removes each from the MaterialManager.
        /// </summary>
        public LinkedList<string> clonedCastleMaterials = new LinkedList<string>();

        /// <summary>
        /// Texts looked up by ID in the translation list; each stays null when its ID is absent or
        /// not found.
        /// </summary>
        string openingStoryText;
        string endingStoryText;
        string objectiveText;

        /// <summary>
        /// Makes sure the exit transition is queued once, whether it comes from an end message or a
        /// second Escape.
        /// </summary>
        bool exitingLevel;

        /// <summary>
        /// Folder of the story, used for the story XML, the translation lookup and FindResource.
        /// </summary>
        string storyPath;

        /// <summary>
        /// Sound handles stay null when the channel budget in the constructor gave their group no
        /// channel.
        /// </summary>
        public Sound.Sound fireballSound;
        public Sound.Sound playerFlappingSound;
        public Sound.Sound swordClashSound;
        public Sound.Sound roarSound;
        public Sound.Sound stoneSound;
        public Sound.Sound teleportSound;
        public Sound.Sound hitSound;

        /// <summary>
        /// Looping wind instance, created only when a channel was left for it.
        /// </summary>
        public SoundInstance windInstance;

        #endregion public variables

        #region Constructor

        /// <summary>
        /// Work is done in a fixed order: scene reset, story load and check, resource registration,
        /// scene settings, world geometry, sounds, objects, camera track, texts and objectives,
        /// HUD, precipitation. Later steps depend on earlier ones; for example, castles and trees
        /// query terrain height, so SetWorldGeometry must come first. Bad input throws one of the
        /// custom exceptions.
        /// </summary>
        public Level(Application mainApplication, string storyID, int chapter, Camera camera, SceneManager sceneManager, World physicsWorld, Space physicsSpace, bool isMale)
        {

            #region Setup initial variables

            // Resets the application's scene manager before its current instance is read into the
            // field on the next lines.
            mainApplication.FreshSceneManager();
            this.mainApplication = mainApplication;
            this.camera = camera;
            this.sceneManager = mainApplication.mSceneManager;
            this.physicsWorld = physicsWorld;
            this.physicsSpace = physicsSpace;

            XmlDocument story = new XmlDocument();
            // Level assets go into their own group. Locations are added below and the group is
            // initialised once all of them are known.
            ResourceGroupManager.Instance.createResourceGroup("LevelResources");

            // Folder for the story; the story file is expected there as <storyID>.story.xml.
            storyPath = mainApplication.GetStoryPath(storyID);

            #endregion Setup initial variables

            #region Load Story XML

            try
            {
                // Any load failure, whether a missing file or malformed XML, is rethrown as
                // ErrorLoadingStoryXML.
                story.Load(storyPath + "/" + storyID + ".story.xml");
            }
            catch
            {
                throw new ErrorLoadingStoryXML();
            }

            // Runs before any resources are registered, so a story that fails the hash check loads
            // nothing else.
            ValidateDemo(story);

            #endregion Load Story XML

            #region Validate Resources

            try
            {
                // Registers the story folder, then each folder named by useOtherStoryResources.
                // Any failure, such as a missing storyID attribute, becomes
                // ErrorAddingResourceLocationsException.
                mainApplication.mRoot.AddResourceLocation(storyPath, "FileSystem", "LevelResources");

                XmlNodeList useOtherStoryResources = story.GetElementsByTagName("useOtherStoryResources");
                foreach (XmlNode otherStoryResourcesNode in useOtherStoryResources)
                {
                    string extraResourceDirectory = mainApplication.GetStoryPath(otherStoryResourcesNode.Attributes["storyID"].Value);
                    mainApplication.mRoot.AddResourceLocation(extraResourceDirectory, "FileSystem", "LevelResources");

                    // Also remembered for FindResource, which searches these folders after the
                    // story folder.
                    extraResourceDirectories.AddLast(extraResourceDirectory);
                }

            }
            catch
            {
                throw new ErrorAddingResourceLocationsException();
            }
            // Initialised only after every location is added, so the group covers all of them.
            ResourceGroupManager.Instance.initialiseResourceGroup("LevelResources");

            #endregion Validate Resources

            XmlNodeList chapters = story.GetElementsByTagName("chapter");
            
            // Chapter is 1-based: with 3 chapter elements, chapter 3 selects index 2 and chapter 4
            // throws.
            if (chapter > chapters.Count)
            {
                throw new ChapterNotFoundException();
            }

            XmlNode chapterNode = chapters[chapter-1];

            XmlNode sceneNode = null;
            XmlNode cameraTrackNode = null;
            XmlNode objectivesNode = null;

            // If a child name appears more than once, the last one wins.
            foreach (XmlNode subNode in chapterNode.ChildNodes)
            {
                if (subNode.Name == "scene")
                {
                    sceneNode = subNode;
                }
                else if (subNode.Name == "cameraTrack")
                {
                    cameraTrackNode = subNode;
                }
                else if (subNode.Name == "objectives")
                {
                    objectivesNode = subNode;
                }
            }

            if (sceneNode == null)
            {
                throw new NoChapterSceneNodeException();
            }
            if (cameraTrackNode == null)
            {
                throw new NoChapterCameraTrackException();
            }
            if (objectivesNode == null)
            {
                throw new NoChapterObjectivesException();
            }
            ValidateChapter(chapterNode);

            #region Load Scene

            // Any parse error or missing attribute in the scene settings is rethrown as
            // ErrorSettingUpSceneException.
            try
            {
                foreach (XmlNode subNode in sceneNode.ChildNodes)
                {
                    if (subNode.Name == "ambientLight")
                    {
                        // Color.FromArgb with three values gives an opaque colour; each value must
                        // be 0-255 or it throws, and that is wrapped by the catch.
                        this.sceneManager.SetAmbientLight(Color.FromArgb(int.Parse(subNode.Attributes["red"].Value),
                                                                         int.Parse(subNode.Attributes["green"].Value),
                                                                         int.Parse(subNode.Attributes["blue"].Value)));
                    }
                    else if (subNode.Name == "sunLight")
                    {
                        // A single directional light; its colours and direction come straight from
                        // the sunLight attributes.
                        Light sunLight = this.sceneManager.CreateLight("sunLight");

                        sunLight.SetLightType(Light.LightTypes.LT_DIRECTIONAL);
                        sunLight.SetDiffuseColour(Color.FromArgb(int.Parse(subNode.Attributes["diffuseRed"].Value),
                                                                 int.Parse(subNode.Attributes["diffuseGreen"].Value),
                                                                 int.Parse(subNode.Attributes["diffuseBlue"].Value)));
                        sunLight.SetSpecularColour(Color.FromArgb(int.Parse(subNode.Attributes["specularRed"].Value),
                                                                  int.Parse(subNode.Attributes["specularGreen"].Value),
                                                                  int.Parse(subNode.Attributes["specularBlue"].Value)));
                        sunLight.SetDirection(float.Parse(subNode.Attributes["directionX"].Value),
                                              float.Parse(subNode.Attributes["directionY"].Value),
                                              float.Parse(subNode.Attributes["directionZ"].Value));
                    }
                    else if (subNode.Name == "sky")
                    {
                        // Defaults used when the sky element leaves out an attribute; only
                        // material is required.
                        float distance = 1000;
                        float scale = 20000;
                        float bow = 0.8f;
                        int segments = 30;
                        int tiles = 20;
                        string material = subNode.Attributes["material"].Value;

                        if (subNode.Attributes["distance"] != null)
                        {
                            distance = float.Parse(subNode.Attributes["distance"].Value);
                        }
                        if (subNode.Attributes["scale"] != null)
                        {
                            scale = float.Parse(subNode.Attributes["scale"].Value);
                        }
                        if (subNode.Attributes["bow"] != null)
                        {
                            bow = float.Parse(subNode.Attributes["bow"].Value);
                        }
                        if (subNode.Attributes["segments"] != null)
                        {
                            segments = int.Parse(subNode.Attributes["segments"].Value);
                        }
                        if (subNode.Attributes["tiles"] != null)
                        {
                            tiles = int.Parse(subNode.Attributes["tiles"].Value);
                        }

                        // Plane with a downward normal at the given distance, used as a sky plane
                        // over the scene.
                        Plane plane = new Plane();
                        plane.D = distance;
                        plane.Normal = new OgreVector3(0.0f, -1.0f, 0);

                        // segments is passed for both the X and Y segment counts.
                        this.sceneManager.SetSkyPlane(true, plane, material, scale, tiles, true, bow, segments, segments);
                    }
                    else if (subNode.Name == "fog")
                    {
                        Color fogColor = Color.FromArgb(int.Parse(subNode.Attributes["red"].Value),
                                                        int.Parse(subNode.Attributes["green"].Value),
                                                        int.Parse(subNode.Attributes["blue"].Value));

                        // Linear fog from start to end. The viewport background is set to the same
                        // colour so the space past the fog end blends in.
                        sceneManager.SetFog(FogMode.FOG_LINEAR, fogColor, 0, float.Parse(subNode.Attributes["start"].Value), float.Parse(subNode.Attributes["end"].Value));
                        sceneManager.getCurrentViewport().SetBackgroundColour(fogColor);
                    }
                    else if (subNode.Name == "rain")
                    {
                        // Only records the type; the particle system is made near the end of the
                        // constructor, after objects exist.
                        precipitationType = RAIN_TYPE;
                    }
                    else if (subNode.Name == "snow")
                    {
                        precipitationType = SNOW_TYPE;
                    }

                }

            }
            catch
            {
                throw new ErrorSettingUpSceneException();
            }

            #endregion Load Scene

            #region Validate Landscape

            // Reads the first landscape element. These parses sit outside the try above, so a bad
            // value throws its own exception unwrapped.
            string landscape = null;
            foreach (XmlNode subNode in sceneNode.ChildNodes)
            {
                if (subNode.Name == "landscape")
                {
                    landscape = subNode.Attributes["file"].Value;
                    landscapeWorldSizeX = float.Parse(subNode.Attributes["xLength"].Value);
                    landscapeWorldSizeY = float.Parse(subNode.Attributes["height"].Value);
                    landscapeWorldSizeZ = float.Parse(subNode.Attributes["zLength"].Value);

                    minX = float.Parse(subNode.Attributes["minX"].Value);
                    maxX = float.Parse(subNode.Attributes["maxX"].Value);
                    maxY = float.Parse(subNode.Attributes["maxY"].Value);
                    minZ = float.Parse(subNode.Attributes["minZ"].Value);
                    maxZ = float.Parse(subNode.Attributes["maxZ"].Value);
                    break;
                }
            }
            if (landscape == null)
            {
                throw new LandscapeNotSpecifiedException();
            }

            #endregion Validate Landscape
            
            this.sceneManager.SetWorldGeometry(landscape + ".cfg");
         
            #region Create Sounds

            // One channel is held back (the -1) before handing channels to effects.
            int availableChannels = mainApplication.soundController.GetAvailableChannels() - 1;
            bool hasWind = false;
            bool hasRain = false;
            bool hasFlap = false;
            bool hasFireball = false;
            bool hasTransport = false;
            bool hasHit = false;
            bool hasClash = false;

            int fireballSounds = 0;
            int transportSounds = 0;
            int clashSounds = 0;
            int hitSounds = 0;

            // Soldiers in the scene are the condition for reserving sword clash channels.
            bool needsRoar = false;
            foreach (XmlNode sceneSubNode in sceneNode.ChildNodes)
            {
                if (sceneSubNode.Name == "soldiers")
                {
                    needsRoar = true;
                    break;
                }
            }

            // Snow does not use a sound channel; only rain does.
            bool hasPrecipitation = false;
            if (precipitationType == RAIN_TYPE)
            {
                hasPrecipitation = true;
            }

            #region Determine Server Sound Needs

            // Each effect takes one channel in priority order while any remain: fireball, flap,
            // rain, wind, transport, hit, clash.
            if (availableChannels > 0)
            {
                hasFireball = true;
                fireballSounds++;
                availableChannels--;
            }
            if (availableChannels > 0)
            {
                hasFlap = true;
                availableChannels--;
            }
            if (availableChannels > 0)
            {
                if (hasPrecipitation)
                {
                    hasRain = true;
                    availableChannels--;
                }
            }
            if (availableChannels > 0)
            {
                hasWind = true;
                availableChannels--;
            }
            if (availableChannels > 0)
            {
                hasTransport = true;
                transportSounds++;
                availableChannels--;
            }
            if (availableChannels > 0)
            {
                hasHit = true;
                hitSounds++;
                availableChannels--;
            }
            if (availableChannels > 0)
            {
                if (needsRoar)
                {
                    hasClash = true;
                    clashSounds++;
                    availableChannels--;
                }
            }
            // Spare channels are dealt round-robin to fireball, transport, hit and clash. With 12
            // free: 11 after the reserve, 6 used above with no rain, then fireball 2, transport 2,
            // hit 2, clash 2, fireball 3, and none left. The loop ends because reaching it means
            // the fireball slot was taken.
            while (availableChannels > 0)
            {
                if (hasFireball && availableChannels > 0)
                {
                    fireballSounds++;
                    availableChannels--;
                }
                if (hasTransport && availableChannels > 0)
                {
                    transportSounds++;
                    availableChannels--;
                }
                if (hasHit && availableChannels > 0)
                {
                    hitSounds++;
                    availableChannels--;
                }
                if (needsRoar)
                {
                    if (availableChannels > 0)
                    {
                        clashSounds++;
                        availableChannels--;
                    }
                }

            }

            #endregion Determine Server Sound Needs

            SoundController soundController = mainApplication.soundController;
            // Silent while loading; Update(0) applies the volume before any sound starts.
            // SetVolume(1.0f, 0.2f) later brings it back.
            soundController.SetVolume(0.0f);
            soundController.Update(0);

            if (hasWind)
            {
                // Wind and rain are looping ambient instances started here, set relative to the
                // listener so they follow the camera.
                SoundGroup windGroup = mainApplication.soundController.AddSoundGroup(1, true);
                Sound.Sound windSound = mainApplication.soundController.AddSound(windGroup, 1, "sound\\wind.wav", false);
                windInstance = soundController.AddSoundInstance(windSound);
                windInstance.SetRelativeToListener(true);
                windInstance.SetGain(0.5f);
                windInstance.SetPitch(1.2f);
                windInstance.Play(false, true);
            }
            if (hasRain)
            {
                SoundGroup rainGroup = mainApplication.soundController.AddSoundGroup(1, true);
                Sound.Sound rainSound = mainApplication.soundController.AddSound(rainGroup, 1, "sound\\rain.wav", false);
                SoundInstance rainInstance = soundController.AddSoundInstance(rainSound);
                rainInstance.SetRelativeToListener(true);
                rainInstance.SetGain(0.3f);
                rainInstance.Play(false, true);
            }
            if (hasFlap)
            {
                SoundGroup flappingGroup = mainApplication.soundController.AddSoundGroup(1, true);
                // The Software sound setting selects different source files for flap, fireball,
                // transport and hit.
                if (mainApplication.userSettings.soundSettings == SoundSettings.Software)
                {
                    playerFlappingSound = soundController.AddSound(flappingGroup, 1, "sound\\flap.wav", false);
                }
                else
                {
                    playerFlappingSound = soundController.AddSound(flappingGroup, 1, "sound\\flap2.wav", false);
                }
            }
            if (hasFireball)
            {
                SoundGroup fireballGroup = mainApplication.soundController.AddSoundGroup(fireballSounds, true);
                if (mainApplication.userSettings.soundSettings == SoundSettings.Software)
                {
                    fireballSound = soundController.AddSound(fireballGroup, fireballSounds, "sound\\fireball2.wav", false);
                }
                else
                {
                    fireballSound = soundController.AddSound(fireballGroup, fireballSounds, "sound\\fireball.wav", false);
                }

                // Roar shares the fireball group and its channel count.
                roarSound = soundController.AddSound(fireballGroup, fireballSounds, "sound\\roar.wav", true);
            }
            if (hasTransport)
            {
                SoundGroup transportGroup = mainApplication.soundController.AddSoundGroup(transportSounds, false);
                if (mainApplication.userSettings.soundSettings == SoundSettings.Software)
                {
                    // Stone and teleport use the same file in the same transport group.
                    stoneSound = soundController.AddSound(transportGroup, transportSounds, "sound\\teleport2.wav", true);
                    teleportSound = soundController.AddSound(transportGroup, transportSounds, "sound\\teleport2.wav", true);
                }
                else
                {
                    stoneSound = soundController.AddSound(transportGroup, transportSounds, "sound\\teleport.wav", true);
                    teleportSound = soundController.AddSound(transportGroup, transportSounds, "sound\\teleport.wav", true);
                }
            }
            if (hasHit)
            {
                SoundGroup hitGroup = mainApplication.soundController.AddSoundGroup(hitSounds, false);
                if (mainApplication.userSettings.soundSettings == SoundSettings.Software)
                {
                    // Hit uses the teleport sound file, in its own group sized by hitSounds.
                    hitSound = soundController.AddSound(hitGroup, hitSounds, "sound\\teleport2.wav", true);
                }
                else
                {
                    hitSound = soundController.AddSound(hitGroup, hitSounds, "sound\\teleport.wav", true);
                }
            }
            if (hasClash)
            {
                SoundGroup clashGroup = mainApplication.soundController.AddSoundGroup(clashSounds, false);
                swordClashSound = soundController.AddSound(clashGroup, clashSounds, "sound\\swordClash.wav", true);
            }

            // Called once, after every AddSound, so the groups are built with their final
            // contents.
            mainApplication.soundController.CreateSoundGroups();

            #endregion Create Sounds

            #region Create objects

            // Lists are created here, so AddGameObject cannot be used before this point.
            gameObjects = new LinkedList<GameObject>();
            newGameObjects = new LinkedList<GameObject>();
            removeGameObjects = new LinkedList<GameObject>();

            gameObjects_Enemies = new LinkedList<GameObject>();
            gameObjects_WallBlocks = new LinkedList<GameObject>();
            gameObjects_SoldiersWithPlayer = new LinkedList<GameObject>();
            gameObjects_Targets = new LinkedList<GameObject>();
            gameObjects_Dragons = new LinkedList<GameObject>();

            // Per-kind counters that make scene-node names unique: npdW1, catapult2, soldier3_ and
            // so on.
            int dragonNameCount = 1;
            int catapultNameCount = 1;
            int soldierNameCount = 1;

            string dragonID = null;
            foreach (XmlNode subNode in sceneNode.ChildNodes)
            {
                if (subNode.Name == "playerDragon")
                {
                    dragonID = null;
                    if (subNode.Attributes["id"] != null)
                    {
                        dragonID = subNode.Attributes["id"].Value;
                    }

                    // If several playerDragon elements exist, each is created but the field keeps
                    // the last one, which the hit-point check uses.
                    playerDragon = new PlayerDragon(mainApplication.gui, this.sceneManager, physicsWorld, physicsSpace, this, mainApplication.mCamera, 
                                                        new Vector3(float.Parse(subNode.Attributes["x"].Value),
                                                                    float.Parse(subNode.Attributes["y"].Value),
                                                                    float.Parse(subNode.Attributes["z"].Value)),
                                                                    float.Parse(subNode.Attributes["rotation"].Value), 
                                                                    float.Parse(subNode.Attributes["hitPoints"].Value), dragonID, isMale);

                    AddGameObject(playerDragon);

                }
                else if (subNode.Name == "dragon")
                {
                    ObjectSide side;

                    // The side must be exactly WithPlayer or AgainstPlayer; anything else throws.
                    if (subNode.Attributes["side"].Value == "WithPlayer")
                    {
                        side = ObjectSide.WithPlayer;
                    }
                    else if (subNode.Attributes["side"].Value == "AgainstPlayer")
                    {
                        side = ObjectSide.AgainstPlayer;
                    }
                    else
                    {
                        throw new IncorrectObjectSideException();
                    }

                    bool targetGround;
                    // Any priority other than GroundTargets means air targets.
                    if (subNode.Attributes["priority"].Value == "GroundTargets")
                    {
                        targetGround = true;
                    }
                    else 
                    {
                        targetGround = false;
                    }

                    dragonID = null;
                    if (subNode.Attributes["id"] != null)
                    {
                        dragonID = subNode.Attributes["id"].Value;
                    }

                    // The letter goes into the name, e.g. the second dragon overall, on the
                    // player's side, is npdW2. IsFriendlyDragonInWayOfFireball reads this letter
                    // at index 3 to get the side.
                    string dragonName;
                    if (side == ObjectSide.WithPlayer)
                    {
                        dragonName = "W";
                    }
                    else if (side == ObjectSide.AgainstPlayer)
                    {
                        dragonName = "A";
                    }
                    else
                    {
                        throw new IncorrectObjectSideException();
                    }

                    AddGameObject(new NonPlayerDragon(this.sceneManager, physicsWorld, physicsSpace, this,
                                                    "npd" + dragonName + dragonNameCount,
                                                    new Vector3(float.Parse(subNode.Attributes["x"].Value),
                                                                float.Parse(subNode.Attributes["y"].Value),
                                                                float.Parse(subNode.Attributes["z"].Value)),
                                                    side,
                                                    float.Parse(subNode.Attributes["hitPoints"].Value),
                                                    float.Parse(subNode.Attributes["rotation"].Value),
                                                    targetGround, 
                                                    subNode.Attributes["model"].Value,
                                                    dragonID));
                    dragonNameCount++;
                }
                else if (subNode.Name == "catapult")
                {
                    ObjectSide side;

                    if (subNode.Attributes["side"].Value == "WithPlayer")
                    {
                        side = ObjectSide.WithPlayer;
                    }
                    else if (subNode.Attributes["side"].Value == "AgainstPlayer")
                    {
                        side = ObjectSide.AgainstPlayer;
                    }
                    else
                    {
                        throw new IncorrectObjectSideException();
                    }

                    // Catapults get Y 0 here; x, z, rotation, hit points, launch angle and initial
                    // velocity come from the element.
                    AddGameObject(new Catapult(sceneManager, physicsWorld, physicsSpace, this, 
                                                "catapult" + catapultNameCount, 
                                                new Vector3(float.Parse(subNode.Attributes["x"].Value),
                                                            0,
                                                            float.Parse(subNode.Attributes["z"].Value)),
                                                            side,
                                                            float.Parse(subNode.Attributes["rotation"].Value),
                                                            float.Parse(subNode.Attributes["hitPoints"].Value),
                                                            float.Parse(subNode.Attributes["angle"].Value),
                                                            float.Parse(subNode.Attributes["initialVelocity"].Value),
                                                            subNode.Attributes["model"].Value));

                    catapultNameCount++;
                }
                else if (subNode.Name == "soldiers")
                {
                    // Random maps to Neutral, which CreateSoldiers reads as a per-soldier coin
                    // toss between the two sides.
                    ObjectSide side;

                    if (subNode.Attributes["side"].Value == "WithPlayer")
                    {
                        side = ObjectSide.WithPlayer;
                    }
                    else if (subNode.Attributes["side"].Value == "AgainstPlayer")
                    {
                        side = ObjectSide.AgainstPlayer;
                    }
                    else if (subNode.Attributes["side"].Value == "Random")
                    {
                        side = ObjectSide.Neutral;
                    }
                    else
                    {
                        throw new IncorrectObjectSideException();
                    }

                    string model2 = null;
                    if (subNode.Attributes["model2"] != null)
                    {
                        model2 = subNode.Attributes["model2"].Value;
                    }

                    // Every soldier block gets 10 hit points. Names follow soldier<block>_<index>,
                    // e.g. soldier2_5.
                    CreateSoldiers(float.Parse(subNode.Attributes["x"].Value),
                                    float.Parse(subNode.Attributes["z"].Value),
                                    float.Parse(subNode.Attributes["xLength"].Value),
                                    float.Parse(subNode.Attributes["zLength"].Value),
                                    int.Parse(subNode.Attributes["xCount"].Value),
                                    int.Parse(subNode.Attributes["zCount"].Value),
                                    "soldier" + soldierNameCount + "_", 
                                    side,
                                    float.Parse(subNode.Attributes["randomOffsetMax"].Value),
                                    10,
                                    subNode.Attributes["model"].Value,
                                    model2);

                    soldierNameCount++;
                    
                }
                else if (subNode.Name == "castle")
                {

                    // Castle blocks are batched into static geometry unless both shaders and
                    // higher-quality castle shading are on; in that case they hang under
                    // castleSceneNode. CastleBlock receives both references, and one of them is
                    // null.
                    if (staticCastleGeometry == null)
                    {
                        if (!mainApplication.userSettings.shaders || !mainApplication.userSettings.higherQualityCastleShading)
                        {
                            staticCastleGeometry = this.sceneManager.CreateStaticGeometry("castle");
                            staticCastleGeometry.setCastShadows(true);
                        }
                    }

                    float X = float.Parse(subNode.Attributes["x"].Value);
                    float Z = float.Parse(subNode.Attributes["z"].Value);
                    // The castle anchor sits on the terrain at its x, z, raised by yOffset below.
                    float Y = GetLandscapeHeight(X, Z);

                    XmlDocument doc = new XmlDocument();
                    doc.Load(FindResource(subNode.Attributes["file"].Value + ".castle.xml"));

                    Vector3 block1Position = new Vector3(  X, 
                                                           Y + float.Parse(subNode.Attributes["yOffset"].Value),
                                                           Z );

                    float rotation = float.Parse(subNode.Attributes["rotation"].Value);

                    if (castleSceneNode == null && mainApplication.userSettings.shaders && mainApplication.userSettings.higherQualityCastleShading)
                    {
                        castleSceneNode = sceneManager.GetRootSceneNode().CreateChildSceneNode("castle_scene_node");
                    }

                    XmlNodeList castleBlocks = doc.GetElementsByTagName("castleBlock");

                    foreach (XmlNode castleBlock in castleBlocks)
                    {
                        // Grid indices are in 50-unit cells, e.g. xIndex 2, yIndex 1 gives (100,
                        // 50, 0). That offset is then rotated about Y by minus the castle rotation
                        // in degrees.
                        Vector3 offset = Vector3.TransformCoordinate(new Vector3(float.Parse(castleBlock.Attributes["xIndex"].Value) * 50,
                                                                                float.Parse(castleBlock.Attributes["yIndex"].Value) * 50,
                                                                                float.Parse(castleBlock.Attributes["zIndex"].Value) * 50),
                                                                                Matrix.RotationAxis(new Vector3(0.0f, 1.0f, 0.0f), new Degree(rotation * -1).ValueRadians()));

                        float scaleX = 1;
                        float scaleY = 1;
                        float scaleZ = 1;

                        // Missing scale attributes default to 1, so an unscaled block is (1, 1,
                        // 1).
                        if (castleBlock.Attributes["scaleX"] != null)
                        {
                            scaleX = float.Parse(castleBlock.Attributes["scaleX"].Value);
                        }
                        if (castleBlock.Attributes["scaleY"] != null)
                        {
                            scaleY = float.Parse(castleBlock.Attributes["scaleY"].Value);
                        }
                        if (castleBlock.Attributes["scaleZ"] != null)
                        {
                            scaleZ = float.Parse(castleBlock.Attributes["scaleZ"].Value);
                        }

                        Vector3 scale = new Vector3(scaleX, scaleY, scaleZ);
                        
                        // For ground-relative blocks the base height is the terrain under the
                        // rotated x, z; the rotated offset, Y included, is then added. Other
                        // blocks are placed from the anchor height.
                        if (castleBlock.Attributes["relativeTo"].Value == "ground")
                        {
                            float groundHeight = GetLandscapeHeight(block1Position.X + offset.X, block1Position.Z + offset.Z);
                            Vector3 thisBlockPosition = new Vector3(block1Position.X, groundHeight, block1Position.Z);
                            AddGameObject(new CastleBlock(this.sceneManager, physicsWorld, physicsSpace, this, thisBlockPosition + offset, scale, false, rotation + float.Parse(castleBlock.Attributes["rotation"].Value), castleBlock.Attributes["name"].Value, staticCastleGeometry, castleSceneNode));
                        }
                        else
                        {
                            AddGameObject(new CastleBlock(this.sceneManager, physicsWorld, physicsSpace, this, block1Position + offset, scale, false, rotation + float.Parse(castleBlock.Attributes["rotation"].Value), castleBlock.Attributes["name"].Value, staticCastleGeometry, castleSceneNode));
                        }
                    }

                    // Wall Sections

                    XmlNodeList wallSections = doc.GetElementsByTagName("wallSection");

                    // Wall sections use the same 50-unit rotated grid. Each one expands into a
                    // stack of WallBlocks in CreateWallSection, which gets the castle and section
                    // rotations separately.
                    foreach (XmlNode wallSection in wallSections)
                    {
                        Vector3 offset = Vector3.TransformCoordinate(new Vector3(float.Parse(wallSection.Attributes["xIndex"].Value) * 50,
                                                                                float.Parse(wallSection.Attributes["yIndex"].Value) * 50,
                                                                                float.Parse(wallSection.Attributes["zIndex"].Value) * 50),
                                                                                Matrix.RotationAxis(new Vector3(0.0f, 1.0f, 0.0f), new Degree(rotation * -1).ValueRadians()));

                        if (wallSection.Attributes["relativeTo"].Value == "ground")
                        {
                            float groundHeight = GetLandscapeHeight(block1Position.X + offset.X, block1Position.Z + offset.Z);
                            CreateWallSection(block1Position.X + offset.X, groundHeight + offset.Y, block1Position.Z + offset.Z, rotation, float.Parse(wallSection.Attributes["rotation"].Value));
                        }
                        else
                        {
                            CreateWallSection(block1Position.X + offset.X, block1Position.Y + offset.Y, block1Position.Z + offset.Z, rotation, float.Parse(wallSection.Attributes["rotation"].Value));
                        }
                    }

                }
                else if (subNode.Name == "treeMap")
                {
                    // One tree batch is shared by all treeMap elements and built after the object
                    // loop.
                    if (staticTreeGeometry == null)
                    {
                        staticTreeGeometry = this.sceneManager.CreateStaticGeometry("trees");
                        staticTreeGeometry.setCastShadows(false);
                    }

                    LinkedList<TreeDefinition> treeDefinitions = new LinkedList<TreeDefinition>();

                    foreach (XmlNode treeNode in subNode.ChildNodes)
                    {
                        if (treeNode.Name == "treeType")
                        {
                            // Each treeType gives a mesh name, a scale range, the maximum jitter
                            // from its grid point and a relative weight for the random pick.
                            treeDefinitions.AddLast(new TreeDefinition( treeNode.Attributes["name"].Value,
                                                                        float.Parse(treeNode.Attributes["scaleMin"].Value),
                                                                        float.Parse(treeNode.Attributes["scaleMax"].Value),
                                                                        float.Parse(treeNode.Attributes["randomOffsetMax"].Value),
                                                                        float.Parse(treeNode.Attributes["weight"].Value)));
                        }
                    }

                    CreateTreesMap( subNode.Attributes["map"].Value, 
                                    float.Parse(subNode.Attributes["distanceBetweenTrees"].Value),
                                    landscapeWorldSizeX,
                                    landscapeWorldSizeZ,
                                    treeDefinitions);
                }
                else if (subNode.Name == "water")
                {
                    // Upward-facing plane mesh, split into xSections by zSections and uniquely
                    // named with currentWaterID.
                    Plane waterPlane = new Plane();
                    waterPlane.Normal = new OgreVector3(0, 1, 0);
                    waterPlane.D = 20;

                    mainApplication.mRoot.MeshManager.CreatePlane("OceanSurface" + currentWaterID, ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME,
                        waterPlane, float.Parse(subNode.Attributes["xLength"].Value), float.Parse(subNode.Attributes["zLength"].Value),
                        int.Parse(subNode.Attributes["xSections"].Value), int.Parse(subNode.Attributes["zSections"].Value), true, 1, 1.0f, 1.0f, new Math3D.Vector3(0, 0, 1));

                    Entity entity = sceneManager.CreateEntity("OceanSurface" + currentWaterID, "OceanSurface" + currentWaterID);
                    SceneNode node = sceneManager.GetRootSceneNode().CreateChildSceneNode();
                    node.AttachObject(entity);

                    // Ogre plane meshes are centred on their origin, so adding half the lengths
                    // makes the x, z attributes the corner of the water rectangle.
                    node.SetPosition(float.Parse(subNode.Attributes["x"].Value) + float.Parse(subNode.Attributes["xLength"].Value) / 2,
                                    float.Parse(subNode.Attributes["y"].Value),
                                    float.Parse(subNode.Attributes["z"].Value) + float.Parse(subNode.Attributes["zLength"].Value) / 2);

                    entity.SetMaterialName(subNode.Attributes["material"].Value);

                    // The same corner and lengths are stored for the point-in-rectangle test in
                    // GetLandscapeHeightIncludingTreesAndWater.
                    WaterEntity waterEntity = new WaterEntity();
                    waterEntity.x = float.Parse(subNode.Attributes["x"].Value);
                    waterEntity.y = float.Parse(subNode.Attributes["y"].Value);
                    waterEntity.z = float.Parse(subNode.Attributes["z"].Value);
                    waterEntity.xLength = float.Parse(subNode.Attributes["xLength"].Value);
                    waterEntity.zLength = float.Parse(subNode.Attributes["zLength"].Value);

                    waterEntities.AddLast(waterEntity);

                    currentWaterID++;
                }
            }

            // Static geometry is built once, after every tree or castle block has been added to
            // it.
            if (staticTreeGeometry != null)
            {
                staticTreeGeometry.build();
            }

            if (staticCastleGeometry != null)
            {
                staticCastleGeometry.build();
            }

            // The per-type tree entity cache is dropped here.
            treeEntities = null;

            #endregion Create objects

            #region Create Story Animation

            // The camera rides cameraNode, which auto-tracks a second node, so animating both
            // nodes gives position and look direction.
            cameraNode = this.sceneManager.GetRootSceneNode().CreateChildSceneNode();
            cameraNode.AttachObject(mainApplication.mCamera);

            SceneNode cameraNodeLookAt = this.sceneManager.GetRootSceneNode().CreateChildSceneNode();

            cameraNode.SetFixedYawAxis(true);
            cameraNode.SetAutoTracking(true, cameraNodeLookAt, new Math3D.Vector3(0,0,1));

            // endOpeningAnimTime becomes the largest point time. A point at time 0 or earlier must
            // exist, and the largest time must be above 0, or the track is rejected.
            bool foundZero = false;
            foreach (XmlNode node in cameraTrackNode.ChildNodes)
            {
                if (node.Name == "point")
                {
                    if (float.Parse(node.Attributes["time"].Value) > endOpeningAnimTime)
                    {
                        endOpeningAnimTime = float.Parse(node.Attributes["time"].Value);
                    }
                    if (float.Parse(node.Attributes["time"].Value) <= 0)
                    {
                        foundZero = true;
                    }
                }
            }
            if ( ! foundZero)
            {
                throw new CameraTrackNoZeroNodeException();
            }
            
            if (endOpeningAnimTime <= 0)
            {
                throw new CameraTrackNotLongEnoughException();
            }

            // Both animations last endOpeningAnimTime and use spline interpolation between
            // keyframes.
            Animation introCam = this.sceneManager.CreateAnimation("CameraAnim", endOpeningAnimTime);
            Animation introCamLookAt = this.sceneManager.CreateAnimation("CameraAnimLookAt", endOpeningAnimTime);
            introCam.SetInterpolationMode(Animation.InterpolationMode.IM_SPLINE);
            introCamLookAt.SetInterpolationMode(Animation.InterpolationMode.IM_SPLINE);

            NodeAnimationTrack nodeTrack = introCam.CreateNodeTrack(0, cameraNode);
            NodeAnimationTrack nodeTrackLookAt = introCamLookAt.CreateNodeTrack(0, cameraNodeLookAt);

            TransformKeyFrame key;

            foreach (XmlNode node in cameraTrackNode.ChildNodes)
            {
                if (node.Name == "point")
                {
                    // Each point adds a position key to the camera track and a look-at key at the
                    // same time to the look-at track.
                    key = nodeTrack.createNodeKeyFrame(float.Parse(node.Attributes["time"].Value));
                    key.SetTranslate(new Math3D.Vector3(float.Parse(node.Attributes["positionX"].Value),
                                                        float.Parse(node.Attributes["positionY"].Value),
                                                        float.Parse(node.Attributes["positionZ"].Value)));

                    key = nodeTrackLookAt.createNodeKeyFrame(float.Parse(node.Attributes["time"].Value));
                    key.SetTranslate(new Math3D.Vector3(float.Parse(node.Attributes["lookAtX"].Value),
                                                        float.Parse(node.Attributes["lookAtY"].Value),
                                                        float.Parse(node.Attributes["lookAtZ"].Value)));
                }
            }

            // The states run once without looping; MoveFrame advances them until they reach
            // endOpeningAnimTime.
            cameraAnimationState = this.sceneManager.CreateAnimationState("CameraAnim");
            cameraAnimationStateLookAt = this.sceneManager.CreateAnimationState("CameraAnimLookAt");

            cameraAnimationState.Loop = false;
            cameraAnimationStateLookAt.Loop = false;
            cameraAnimationState.SetEnabled(true);
            cameraAnimationStateLookAt.SetEnabled(true);

            #endregion Create Story Animation

            #region Load Story and Objectives

            XmlNodeList stories = story.GetElementsByTagName("story");
            // Translations are looked up with the originalLanguageID of the first story element.
            XmlNodeList storyTranslationText = mainApplication.GetStoryTranslation(storyPath + "/" + storyID + ".story.xml", stories.Item(0).Attributes["originalLanguageID"].Value);

            if (chapterNode.Attributes["introductionTextID"] != null)
            {
                // FillInMessage leaves the field untouched when the ID is not found, so these
                // texts can stay null.
                FillInMessage(ref openingStoryText, storyTranslationText, chapterNode.Attributes["introductionTextID"].Value);
            }
            if (chapterNode.Attributes["objectiveTextID"] != null)
            {
                FillInMessage(ref objectiveText, storyTranslationText, chapterNode.Attributes["objectiveTextID"].Value);
            }
            if (chapterNode.Attributes["endingStoryTextID"] != null)
            {
                FillInMessage(ref endingStoryText, storyTranslationText, chapterNode.Attributes["endingStoryTextID"].Value);
            }

            // The first screen shows the opening story; when there is none it shows the objective
            // text, or else nothing.
            if (openingStoryText != null)
            {
                mainApplication.gui.storyText.Text = openingStoryText;
            }
            else if (objectiveText != null)
            {
                mainApplication.gui.storyText.Text = objectiveText;
            }
            else
            {
                mainApplication.gui.storyText.Text = "";
            }
            
            // Objective elements fill the fields above. A repeated single-kind objective (e.g. two
            // timeLimit elements) overwrites the earlier one; position and removal objectives
            // accumulate.
            foreach (XmlNode node in objectivesNode.ChildNodes)
            {
                if (node.Name == "winWhenNoEnemies")
                {
                    objectiveWinWhenNoEnemies = true;
                    if (node.Attributes["textID"] != null)
                    {
                        FillInMessage(ref objectiveWinWhenNoEnemiesMessage, storyTranslationText, node.Attributes["textID"].Value);
                    }
                    if (objectiveWinWhenNoEnemiesMessage == null)
                    {
                        objectiveWinWhenNoEnemiesMessage = Application.GetMiscTranslationText("noEnemiesLeft");
                    }
                }
                else if (node.Name == "castleDamaged")
                {
                    objectiveCastle = true;
                    if (node.Attributes["result"].Value == "Win")
                    {
                        objectiveCastleWin = true;
                    }
                    else if (node.Attributes["result"].Value == "Lose")
                    {
                        objectiveCastleWin = false;
                    }
                    else
                    {
                        throw new ObjectiveResultAttributeIncorrectException();
                    }
                    // On Easy, a win-on-damage target is halved: 80 becomes 40 percent.
                    objectiveCastlePercentage = float.Parse(node.Attributes["percentage"].Value);
                    if (node.Attributes["textID"] != null)
                    {
                        FillInMessage(ref objectiveCastleMessage, storyTranslationText, node.Attributes["textID"].Value);
                    }

                    if (mainApplication.userSettings.difficultyLevel == DifficultyLevel.Easy && objectiveCastleWin)
                    {
                        objectiveCastlePercentage = objectiveCastlePercentage * 0.5f;
                    }

                    // Without a textID, or with one not found, a default translated message is
                    // chosen by whether the objective wins or loses.
                    if (objectiveCastleMessage == null)
                    {
                        if (objectiveCastleWin)
                        {
                            objectiveCastleMessage = Application.GetMiscTranslationText("succesfullyDamagedCastle");
                        }
                        else
                        {
                            objectiveCastleMessage = Application.GetMiscTranslationText("failedToDefendCastle");
                        }
                    }
                }
                else if (node.Name == "timeLimit")
                {
                    objectiveTime = true;
                    if (node.Attributes["result"].Value == "Win")
                    {
                        objectiveTimeLeftWin = true;
                    }
                    else if (node.Attributes["result"].Value == "Lose")
                    {
                        objectiveTimeLeftWin = false;
                    }
                    else
                    {
                        throw new ObjectiveResultAttributeIncorrectException();
                    }
                    // Both the running and initial values start from the seconds attribute.
                    objectiveTimeLeft = objectiveInitialTimeLeft = float.Parse(node.Attributes["seconds"].Value);

                    // On Easy, a time limit that loses the level is doubled: 60 seconds becomes
                    // 120.
                    if (mainApplication.userSettings.difficultyLevel == DifficultyLevel.Easy && !objectiveTimeLeftWin)
                    {
                        objectiveInitialTimeLeft = objectiveInitialTimeLeft * 2;
                        objectiveTimeLeft = objectiveInitialTimeLeft;
                    }

                    if (node.Attributes["textID"] != null)
                    {
                        FillInMessage(ref objectiveTimeMessage, storyTranslationText, node.Attributes["textID"].Value);
                    }
                    if (objectiveTimeMessage == null)
                    {
                        if (objectiveTimeLeftWin)
                        {
                            objectiveTimeMessage = Application.GetMiscTranslationText("succesfullySurvivedForTime");
                        }
                        else
                        {
                            objectiveTimeMessage = Application.GetMiscTranslationText("runOutOfTime");
                        }
                    }
                }
                else if (node.Name == "distanceToPosition")
                {
                    DistanceToPositionObjective newObjective = new DistanceToPositionObjective();
                    if (node.Attributes["result"].Value == "Win")
                    {
                        newObjective.win = true;
                    }
                    else if (node.Attributes["result"].Value == "Lose")
                    {
                        newObjective.win = false;
                    }
                    else
                    {
                        throw new ObjectiveResultAttributeIncorrectException();
                    }
                    // The radius is compared later against a squared distance, so the test is
                    // radius squared, e.g. 100 becomes 10000.
                    newObjective.radius = float.Parse(node.Attributes["radius"].Value);
                    newObjective.position = new Vector3(    float.Parse(node.Attributes["x"].Value),
                                                            float.Parse(node.Attributes["y"].Value),
                                                            float.Parse(node.Attributes["z"].Value)
                                                            );
                    // The tracked object is matched by ObjectID against every object each frame.
                    newObjective.objectID = node.Attributes["object"].Value;
                    if (node.Attributes["textID"] != null)
                    {
                        FillInMessage(ref newObjective.message, storyTranslationText, node.Attributes["textID"].Value);
                    }
                    if (newObjective.message == null)
                    {
                        if (newObjective.win)
                        {
                            newObjective.message = Application.GetMiscTranslationText("succesfullyReachedTarget");
                        }
                        else
                        {
                            newObjective.message = Application.GetMiscTranslationText("didNotStopTarget");
                        }
                    }
                    distanceToPositionObjectives.AddLast(newObjective);
                }
                else if (node.Name == "objectRemoved")
                {
                    RemoveObjectObjective newObjective = new RemoveObjectObjective();
                    if (node.Attributes["result"].Value == "Win")
                    {
                        newObjective.win = true;
                    }
                    else if (node.Attributes["result"].Value == "Lose")
                    {
                        newObjective.win = false;
                    }
                    else
                    {
                        throw new ObjectiveResultAttributeIncorrectException();
                    }
                    newObjective.objectID = node.Attributes["object"].Value;
                    if (node.Attributes["textID"] != null)
                    {
                        FillInMessage(ref newObjective.message, storyTranslationText, node.Attributes["textID"].Value);
                    }
                    if (newObjective.message == null)
                    {
                        if (newObjective.win)
                        {
                            newObjective.message = Application.GetMiscTranslationText("objectSuccesfullyRemoved");
                        }
                        else
                        {
                            newObjective.message = Application.GetMiscTranslationText("objectLost");
                        }
                    }

                    removeObjectObjectives.AddLast(newObjective);
                }
                else if (node.Name == "retainSoldierPercentage")
                {
                    // On Easy the kept-soldier requirement is scaled by 0.1: 50 percent becomes 5.
                    objectiveMustKeepSoldierPercentage = float.Parse(node.Attributes["percentage"].Value);
                    if (mainApplication.userSettings.difficultyLevel == DifficultyLevel.Easy)
                    {
                        objectiveMustKeepSoldierPercentage = 
                            objectiveMustKeepSoldierPercentage == null ? null : objectiveMustKeepSoldierPercentage * 0.1f;
                    }
                    if (node.Attributes["textID"] != null)
                    {
                        FillInMessage(ref objectiveMustKeepSoldierPercentageMessage, storyTranslationText, node.Attributes["textID"].Value);
                    }
                    if (objectiveMustKeepSoldierPercentageMessage == null)
                    {
                        objectiveMustKeepSoldierPercentageMessage = Application.GetMiscTranslationText("tooManySoldiersLost");
                    }
                } 
            }

            #endregion Load Story and Objectives

            // The timer bar is shown full only when there is a time objective. Its label follows
            // the displayBarLabels setting.
            if (objectiveTime)
            {
                mainApplication.gui.inGameTimeLeft.Visible = true;
                
                if (mainApplication.userSettings.displayBarLabels)
                {
                    mainApplication.gui.inGameTimeLeftLabel.Visible = true;
                }
                else
                {
                    mainApplication.gui.inGameTimeLeftLabel.Visible = false;
                }
                mainApplication.gui.inGameTimeLeft.Progress = 1.0f;
            }
            else
            {
                mainApplication.gui.inGameTimeLeft.Visible = false;
                mainApplication.gui.inGameTimeLeftLabel.Visible = false;
            }

            if (mainApplication.userSettings.displayBarLabels)
            {
                mainApplication.gui.inGameFireballLabel.Visible = true;
                mainApplication.gui.inGameSpeedLabel.Visible = true;
                mainApplication.gui.inGameHitPointsLabel.Visible = true;
            }
            else
            {
                mainApplication.gui.inGameFireballLabel.Visible = false;
                mainApplication.gui.inGameSpeedLabel.Visible = false;
                mainApplication.gui.inGameHitPointsLabel.Visible = false;
            }
            // Clears any message left on the shared GUI.
            mainApplication.gui.inGameMessage.Visible = false;
            mainApplication.gui.inGameMessage.Text = "";

            //Correct soldier orientation suspicion fix

            foreach (GameObject currentEntity in gameObjects)
            {
                // Runs after every object exists; only objects whose runtime type is exactly
                // Soldier get SetInitialOrientation.
                if (currentEntity.GetType() == typeof(Soldier))
                {
                    ((Soldier)currentEntity).SetInitialOrientation();
                }
            }

            // Initialises every resource group, including anything added while creating objects.
            ResourceGroupManager.getSingleton().initialiseAllResourceGroups();

            //Hush up the crowds
            mainApplication.soundController.SetVolume(1.0f, 0.2f);

            #region Create precipitation

            // Particles are created after the scene and camera exist, so they can be placed
            // relative to the camera.
            if (precipitationType != NO_PRECIPITATION)
            {
                if (precipitationType == RAIN_TYPE)
                {
                    precipitation = sceneManager.CreateParticleSystem("precipitation", "Rain");
                }
                else if (precipitationType == SNOW_TYPE)
                {
                    precipitation = sceneManager.CreateParticleSystem("precipitation", "Snow");
                }
                else
                {
                    throw new IncorrectPrecipitationTypeException();
                }
                precipitationNode = sceneManager.GetRootSceneNode().CreateChildSceneNode();
                precipitationNode.AttachObject(precipitation);


                // Starts 1500 units above the camera's position at construction time.
                precipitationNode.SetPosition(camera.Position + new Math3D.Vector3(0,1500,0));

                //Creates a full precipitation system.
                if (precipitationType == RAIN_TYPE)
                {
                    // Runs the system ahead so the volume is already full when play starts: 4.3
                    // seconds for rain, 150 for snow.
                    precipitation.FastForward(4.3f); //For rain time 
                }
                else 
                {
                    precipitation.FastForward(150); //For snow time 
                }
                
                // Emission is switched off once the volume is filled. The existing particles are
                // kept alive and wrapped around the camera by UpdatePrecipitation instead of being
                // re-emitted.
                precipitation.GetEmitter(0).EmissionRate = 0;
            }

            #endregion Create precipitation
            // Hidden at first; MoveFrame fades it in over the last two seconds of the intro track.
            mainApplication.gui.storyContainer.Alpha = 0.0f;

            GC.Collect(); //Force garbage collection - there's sometimes an issue with enummerators not being garbage collected.
            //We should force garbage collection on these issues to free up memory rather than have a memory leak.

            //We run this after GC to save a performance spike at the start of the level


            MaterialManager.Instance.Load("flame", "LevelResources");
            // Preloads level materials after the garbage collection above.
            MaterialManager.Instance.Load("smoke", "LevelResources");
            MaterialManager.Instance.Load("transport", "LevelResources");

            // A counter above 1 means at least one catapult was created, so the boulder mesh is
            // preloaded.
            if (catapultNameCount > 1)
            {
                MeshManager.Instance.Load("boulder.mesh", "LevelResources");
            }

        }

        #endregion Constructor

        #region Methods

        #region Validation


        /// <summary>
        /// Checks that the story XML has not been modified.
        /// </summary>
        /// <param name="storyXml"></param>
        private void ValidateDemo(XmlDocument storyXml)
        {
            // Hashes the UTF-16 bytes of the whole InnerXml, so any change to the text, including
            // whitespace or attribute order, gives a different hash.
            RIPEMD160 ripMD160 = RIPEMD160.Create();
            UnicodeEncoding unicodeEncoding = new UnicodeEncoding();

            string originalHash = ReturnHash(ripMD160, unicodeEncoding,((storyXml.InnerXml)));

            // The hex string from ReturnHash must equal this constant exactly, or loading stops
            // with LevelXMLModifiedException.
            if (originalHash != "1AA3FA1C96FA7656FA844B02ADCE8DC81BE07D0E")
            {
                throw new LevelXMLModifiedException();
            }

        }

        /// <summary>
        /// Turns each hash byte into two hex digits (e.g. 0x0A becomes "0a") and uppercases the
        /// result. PadLeft(32) only adds zeros to strings under 32 characters; a RIPEMD-160 hash
        /// gives 40.
        /// </summary>
        private string ReturnHash(HashAlgorithm hashAlgorithm, UnicodeEncoding encoding, string data)
        {
            byte[] hash = hashAlgorithm.ComputeHash(encoding.GetBytes(data));
            string hashString = string.Empty;
            for (int i = 0; i < hash.Length; i++)
            {
                hashString += System.Convert.ToString(hash[i], 16).PadLeft(2, '0');
            }
            return hashString.PadLeft(32, '0').ToUpper();
        }

        private void ValidateChapter(XmlNode chapterNode)
        {
        }

        #endregion Validation

        #region Game Objects

        /// <summary>
        /// Appends to the master list, then to each index list whose condition holds. Type tests
        /// compare exact runtime types, so subclasses of these types are not indexed.
        /// </summary>
        private void AddGameObject(GameObject newObject)
        {
            gameObjects.AddLast(newObject);

            #region Side
            if (newObject.ObjectSide == ObjectSide.AgainstPlayer)
            {
                gameObjects_Enemies.AddLast(newObject);
            }
            #endregion Side

            #region Target List
            if (newObject.GetType() == typeof(WallBlock))
            {
                gameObjects_WallBlocks.AddLast(newObject);
            }

            if (newObject.GetType() == typeof(Soldier) && newObject.ObjectSide == ObjectSide.WithPlayer)
            {
                gameObjects_SoldiersWithPlayer.AddLast(newObject);
            }

            // Neutral objects go only in the master list and are never offered by
            // FindClosestTarget.
            if (newObject.ObjectSide != ObjectSide.Neutral)
            {
                gameObjects_Targets.AddLast(newObject);
            }

            #endregion Target List

            #region Dragons

            if (newObject.GetType() == typeof(NonPlayerDragon) || newObject.GetType() == typeof(PlayerDragon))
            {
                gameObjects_Dragons.AddLast(newObject);
            }

            #endregion Dragons
        }

        /// <summary>
        /// Mirrors AddGameObject. The conditions use the object's side and type at removal time, so
        /// they must match those at add time for every index list to drop the object.
        /// </summary>
        private void RemoveGameObject(GameObject removeObject)
        {
            gameObjects.Remove(removeObject);

            #region Side
            if (removeObject.ObjectSide == ObjectSide.AgainstPlayer)
            {
                gameObjects_Enemies.Remove(removeObject);
            }
            #endregion Side

            #region Target List
            if (removeObject.GetType() == typeof(WallBlock))
            {
                gameObjects_WallBlocks.Remove(removeObject);
            }

            if (removeObject.GetType() == typeof(Soldier) && removeObject.ObjectSide == ObjectSide.WithPlayer)
            {
                gameObjects_SoldiersWithPlayer.Remove(removeObject);
            }

            if (removeObject.ObjectSide != ObjectSide.Neutral)
            {
                gameObjects_Targets.Remove(removeObject);
            }

            #endregion Target List

            #region Dragons

            if (removeObject.GetType() == typeof(NonPlayerDragon) || removeObject.GetType() == typeof(PlayerDragon))
            {
                gameObjects_Dragons.Remove(removeObject);
            }

            #endregion Dragons
        }

        #endregion

        /// <summary>
        /// Keeps the particles inside a box around the camera, 2000 by 3000 by 2000 units. A
        /// particle leaving one face reappears at the opposite face, using modulo the box size.
        /// Does nothing without precipitation.
        /// </summary>
        private void UpdatePrecipitation(Math3D.Vector3 cameraPosition)
        {
            if (precipitationType == NO_PRECIPITATION)
            {
                return;
            }

            uint numParticle = precipitation.GetNumParticles();

            float rainWidthX = 2000;
            float rainWidthY = 3000;
            float rainWidthZ = 2000;
            float maxDistanceX = 1000;
            float maxDistanceY = 1500;
            float maxDistanceZ = 1000;

            for (uint count = 0; count < numParticle; count++)
            {
                Particle part = precipitation.GetParticle(count);

                // Emission is off after setup, so particles get an effectively endless life and
                // are recycled by wrapping.
                part.timeToLive = 999999;
                // restrict particles to a box area
 
                if (part.position.y < cameraPosition.y - maxDistanceY)
                {
                    // Example: camera y 100, so the box spans -1400 to 1600. A particle at -1500
                    // becomes 1600 - (3100 % 3000) = 1500, near the top.
                    part.position.y = (cameraPosition.y + maxDistanceY) - ((cameraPosition.y + maxDistanceY) - part.position.y) % rainWidthY;
                }
                else if (part.position.y > cameraPosition.y + maxDistanceY)
                {
                    // Example: camera y 100 and a particle at 1700 becomes -1400 + (3100 % 3000) =
                    // -1300, near the bottom.
                    part.position.y = (cameraPosition.y - maxDistanceY) + ((part.position.y - (cameraPosition.y - maxDistanceY)) % rainWidthY);
                }

                // X and Z wrap the same way over 2000-unit spans, 1000 units each side of the
                // camera.
                if (part.position.x < cameraPosition.x - maxDistanceX)
                {
                    part.position.x = (cameraPosition.x + maxDistanceX) - ((cameraPosition.x + maxDistanceX) - part.position.x) % rainWidthX;
                }
                else if (part.position.x > cameraPosition.x + maxDistanceX)
                {
                    part.position.x = (cameraPosition.x - maxDistanceX) + ((part.position.x - (cameraPosition.x - maxDistanceX)) % rainWidthX);
                }

                if (part.position.z < cameraPosition.z - maxDistanceZ)
                {
                    part.position.z = (cameraPosition.z + maxDistanceZ) - ((cameraPosition.z + maxDistanceZ) - part.position.z) % rainWidthZ;
                }
                else if (part.position.z > cameraPosition.z + maxDistanceZ)
                {
                    part.position.z = (cameraPosition.z - maxDistanceZ) + ((part.position.z - (cameraPosition.z - maxDistanceZ)) % rainWidthZ);
                }

            }
        }


        /// <summary>
        /// The ending story is passed only on success. Cloned castle materials are removed before
        /// control goes back to the application.
        /// </summary>
        private void ExitLevel(bool success)
        {

            string endingStory = null;

            if (success)
            {
                endingStory = endingStoryText;
            }

            foreach (string materialName in clonedCastleMaterials)
            {
                MaterialManager.Instance.remove(materialName);
            }

            mainApplication.ExitLevel(success, endingStory);
                // Setting finished makes later MoveFrame calls return at once.
                finished = true;
                mainApplication.FadeIn();
        }

        #region Event Handlers

        /// <summary>
        /// Passed as callbacks to AddTransition, so the exit runs when the queued transition fires.
        /// </summary>
        public void ExitLevelSuccess()
        {
            ExitLevel(true);
        }

        public void ExitLevelFailure()
        {
            ExitLevel(false);
        }

        #endregion Event Handlers

        //If false, we move on to MoveFrame, which does the main logic for the level.
        public bool DisplayingStory
        {
            get
            {
                return displayingStory;
            }
        }

        /// <summary>
        /// True until the intro has faded out; while true, MoveFrame runs the story branch.
        /// </summary>
        private bool displayingStory = true;

        /// <summary>
        /// Set when the player skips and FadeOut starts; input is no longer read after that.
        /// </summary>
        private bool fadingOut = false;

        /// <summary>
        /// Set once the fade has reached level 1. The switch to play then happens at the start of
        /// the next frame.
        /// </summary>
        private bool storyFullyFaded = false;

        /// <summary>
        /// Length of the intro track in seconds, the largest point time in cameraTrack.
        /// </summary>
        float endOpeningAnimTime = 0;

        /// <summary>
        /// Makes the first skip input switch to the objective text when both texts exist; the next
        /// input fades out.
        /// </summary>
        bool objectivesDisplayed;

        /// <summary>
        /// Story phase: animates the intro, fades in the text and waits for input to fade out. Play
        /// phase: ages messages, checks objectives and handles Escape, moves every object, then
        /// applies queued adds and removals and wraps precipitation.
        /// </summary>
        public void MoveFrame(float timeSinceLastFrame, LinkedList<InputEvent> inputEvents)
        {
            if(this.finished)
            {
                return;
            }
            if ( displayingStory)
            {
                if(storyFullyFaded)
                {
                    // Detaches the camera from the animated intro node and stops tracking, so the
                    // player's objects can control it during play.
                    cameraNode.DetachAllObjects();
                    cameraNode.SetAutoTracking(false);
                    cameraNode.SetFixedYawAxis(false);
                    mainApplication.gui.storyOverlay.Hide();
                    mainApplication.gui.inGameOverlay.Show();
                    mainApplication.FadeIn();
                    displayingStory = false;
                }

                // The fade started on a skip has finished, so the switch happens on the following
                // frame.
                if (fadingOut && mainApplication.fadeLevel == 1)
                {
                    storyFullyFaded = true;
                }

                // The track advances until it reaches its end time and then stays there while the
                // story text waits for input.
                if (cameraAnimationState.TimePosition < endOpeningAnimTime)
                {
                    cameraAnimationState.AddTime(timeSinceLastFrame);
                    cameraAnimationStateLookAt.AddTime(timeSinceLastFrame);

                    if (cameraAnimationState.TimePosition >= endOpeningAnimTime)
                    {
                        mainApplication.gui.storyContainer.Alpha = 1;
                    }
                    else if (cameraAnimationState.TimePosition > endOpeningAnimTime - 2)
                    {
                        // Alpha ramps over the last two seconds: end time 10 and position 9 give
                        // (2 - 1) / 2 = 0.5.
                        mainApplication.gui.storyContainer.Alpha = (2 - (endOpeningAnimTime - cameraAnimationState.TimePosition)) / 2;
                    }

                    // During the intro, precipitation follows the animated camera node rather than
                    // the player's camera.
                    UpdatePrecipitation(cameraNode.Position);
                }
                if (!fadingOut)
                {
                    foreach (InputEvent input in inputEvents)
                    {
                        // Mouse moves and releases, and key releases, are ignored. Only presses
                        // skip, so a key still held from the menu does not skip at once.
                        if (input.GetType() != typeof(MouseMoveEvent) &&
                            input.GetType() != typeof(MouseReleaseEvent) &&
                            input.GetType() != typeof(KeyReleaseEvent)) //Stop them skipping straight away
                        {
                            //Has control info
                            if (objectiveText != null && openingStoryText != null && ! objectivesDisplayed)
                            {
                                // The first press switches from the opening story to the objective
                                // text; break stops other events in the same frame from also
                                // skipping.
                                mainApplication.gui.storyText.Text = objectiveText;
                                objectivesDisplayed = true;
                                break;
                            }

                            mainApplication.FadeOut();
                            fadingOut = true;
                            break;
                        }
                    }
                    
                }
            }
            else
            {
                #region Display and remove Message

                // Ordinary messages disappear after 3 seconds.
                if (displayingMessage != MessageType.None)
                {

                    displayMessageTime = displayMessageTime + timeSinceLastFrame;

                    float maximumMessageTime = 3;

                    // End messages queue the exit transition after 3 seconds, once only thanks to
                    // exitingLevel.
                    if (displayingMessage == MessageType.EndLevelFailure ||
                        displayingMessage == MessageType.EndLevelSuccess)
                    {
                        if (displayMessageTime >= maximumMessageTime && ! exitingLevel)
                        {
                            if (displayingMessage == MessageType.EndLevelSuccess)
                            {
                                mainApplication.AddTransition(true, ExitLevelSuccess);
                            }
                            else
                            {
                                mainApplication.AddTransition(true, ExitLevelFailure);
                            }
                            mainApplication.soundController.SetVolume(0.0f, 0.6f);
                            exitingLevel = true;
                        }

                        // Raises the limit for end messages so the check below uses 5 seconds.
                        maximumMessageTime = 5;
                    }
                    
                    if (displayMessageTime > maximumMessageTime)
                    {
                        // End messages are never cleared, and an Exit prompt stays while a
                        // transition is pending or running.
                        if (displayingMessage == MessageType.EndLevelFailure ||
                            displayingMessage == MessageType.EndLevelSuccess ||
                            (displayingMessage == MessageType.Exit && (mainApplication.transitionDelegate != null || mainApplication.transitionQueue.Count != 0)))
                        {
                            return;
                        }
                        // Hides the message and resets state, so a later DisplayMessage starts
                        // from zero.
                        displayMessageTime = 0;
                        displayingMessage = MessageType.None;
                        mainApplication.gui.inGameMessage.Visible = false;
                        mainApplication.gui.inGameMessage.Text = "";
                    }
                }

                #endregion Display and remove Message

                #region Check Objectives


                // Objectives are not checked once an end message is on screen. Within one frame
                // several checks may call DisplayMessage, and the last call decides the message
                // shown.
                if (displayingMessage != MessageType.EndLevelFailure && displayingMessage != MessageType.EndLevelSuccess)
                {
                    //Losing Points
                    if (playerDragon.HitPoints <= 0)
                    {
                        // Losing all hit points fails the level whatever other objectives say in
                        // the same frame, unless a later check replaces the message.
                        DisplayMessage(MessageType.EndLevelFailure, Application.GetMiscTranslationText("lostAllHitPoints"));
                    }

                    if (objectiveWinWhenNoEnemies)
                    {
                        // Enemies still in the list count only while IsTarget is true.
                        bool foundEnemy = false;
                        foreach (GameObject gameObject in gameObjects_Enemies)
                        {
                            if (gameObject.IsTarget)
                            {
                                foundEnemy = true;
                                break;
                            }
                        }
                        if (!foundEnemy)
                        {
                            DisplayMessage(MessageType.EndLevelSuccess, objectiveWinWhenNoEnemiesMessage);
                        }
                    }
                    if (objectiveCastle)
                    {
                        // Counts are floats so the ratio below is not integer division.
                        float totalWallBlocks = 0;
                        float missingWallBlocks = 0;

                        foreach (GameObject gameObject in gameObjects_WallBlocks)
                        {
                            totalWallBlocks++;
                            WallBlock wallBlock = (WallBlock)gameObject;
                            
                            Vector3 difference = wallBlock.InitialPosition - wallBlock.CurrentPosition;

                            if (difference.LengthSq() > 100) //Its only - 10 on X and Z position
                            {
                                missingWallBlocks++;
                            }
                        }

                        // Example: 50 blocks with 20 moved is 40 percent, enough for a 40 percent
                        // target. With no wall blocks, the objective cannot trigger.
                        if (totalWallBlocks != 0 && (missingWallBlocks / totalWallBlocks) * 100 >= objectiveCastlePercentage)
                        {
                            if (objectiveCastleWin)
                            {
                                DisplayMessage(MessageType.EndLevelSuccess, objectiveCastleMessage);
                            }
                            else
                            {
                                DisplayMessage(MessageType.EndLevelFailure, objectiveCastleMessage);
                            }
                        }
                    }

                    if (objectiveTime)
                    {
                        // The timer counts down by frame time. The bar shows the remaining
                        // fraction: 30 of 60 seconds gives 0.5.
                        objectiveTimeLeft = objectiveTimeLeft - timeSinceLastFrame;
                        // Avoids dividing by zero when the limit is 0 seconds.
                        if (objectiveInitialTimeLeft == 0)
                        {
                            mainApplication.gui.inGameTimeLeft.Progress = 0;
                        }
                        else
                        {
                            mainApplication.gui.inGameTimeLeft.Progress = objectiveTimeLeft / objectiveInitialTimeLeft;
                        }
                        if (objectiveTimeLeft <= 0)
                        {
                            if (objectiveTimeLeftWin)
                            {
                                DisplayMessage(MessageType.EndLevelSuccess, objectiveTimeMessage);
                            }
                            else
                            {
                                DisplayMessage(MessageType.EndLevelFailure, objectiveTimeMessage);
                            }
                        }
                    }
                    foreach (DistanceToPositionObjective distanceToPositionObjective in distanceToPositionObjectives)
                    {
                        foreach (GameObject gameObject in gameObjects)
                        {
                            if (gameObject.ObjectID == distanceToPositionObjective.objectID)
                            {
                                // Squared distance against radius squared, so no square root is
                                // needed. Every object with the matching ID is tested.
                                if (DistanceBetweenNoSqrt(gameObject.PhysicsBody.Position, distanceToPositionObjective.position) <= distanceToPositionObjective.radius * distanceToPositionObjective.radius)
                                {
                                    if (distanceToPositionObjective.win)
                                    {
                                        DisplayMessage(MessageType.EndLevelSuccess, distanceToPositionObjective.message);
                                    }
                                    else
                                    {
                                        DisplayMessage(MessageType.EndLevelFailure, distanceToPositionObjective.message);
                                    }
                                }
                            }
                        }
                    }
                    // The objective fires as soon as no object with the ID is left, including on
                    // the first frame if none was ever created.
                    foreach (RemoveObjectObjective removeObjectObjective in removeObjectObjectives)
                    {
                        bool objectFound = false;
                        foreach (GameObject gameObject in gameObjects)
                        {
                            if (gameObject.ObjectID == removeObjectObjective.objectID)
                            {
                                objectFound = true;
                                break;
                            }
                        }
                        if (!objectFound)
                        {
                            if (removeObjectObjective.win)
                            {
                                DisplayMessage(MessageType.EndLevelSuccess, removeObjectObjective.message);
                            }
                            else
                            {
                                DisplayMessage(MessageType.EndLevelFailure, removeObjectObjective.message);
                            }
                        }
                    }
                    if (objectiveMustKeepSoldierPercentage != null)
                    {
                        float soldiersWithPlayer = 0;
                        foreach (GameObject gameObject in gameObjects_SoldiersWithPlayer)
                        {
                            soldiersWithPlayer++;
                        }
                        // Example: 40 soldiers at the start and 15 left is 37.5 percent, which
                        // fails a 50 percent requirement. With no friendly soldiers at the start,
                        // the check is skipped.
                        if (initialWithPlayerSoldierCount != 0 && (soldiersWithPlayer / initialWithPlayerSoldierCount) * 100 < objectiveMustKeepSoldierPercentage.Value)
                        {
                            DisplayMessage(MessageType.EndLevelFailure, objectiveMustKeepSoldierPercentageMessage);
                        }
                    }

                    foreach (InputEvent input in inputEvents)
                    {
                        if (input.GetType() == typeof(KeyReleaseEvent))
                        {
                            // The first Escape release shows the exit prompt. A second one while
                            // the prompt is up exits, and the prompt goes after 3 seconds unless a
                            // transition is pending.
                            if (((KeyReleaseEvent)input).keyCode == KeyCode.KC_ESCAPE)
                            {
                                if (displayingMessage == MessageType.Exit)
                                {
                                    // In level-testing mode, a second Escape saves settings and
                                    // ends the application instead of going back through a
                                    // transition.
                                    if (mainApplication.testingLevel)
                                    {
                                        mainApplication.SaveUserSettings();
                                        mainApplication.mDone = true;
                                        break;
                                    }
                                    else
                                    {
                                        if (!exitingLevel)
                                        {
                                            mainApplication.AddTransition(true, ExitLevelFailure);
                                            mainApplication.soundController.SetVolume(0.0f, 0.6f);
                                            exitingLevel = true;
                                        }
                                        break;
                                    }
                                }
                                else
                                {
                                    DisplayMessage(MessageType.Exit, Application.GetMiscTranslationText("hitESCAgainToExit"));
                                }
                            }
                        }
                    }
                }
                #endregion Check Objectives

                // Cycles a shared soldier counter from 1 to framesBetweenLogic: with 3 it runs 2,
                // 3, 1, 2 and so on.
                Soldier.currentMoveGroup += 1;
                if (Soldier.currentMoveGroup > Soldier.framesBetweenLogic)
                {
                    Soldier.currentMoveGroup = 1;
                }

                #region Move Objects
                // Each object is aligned, moved and has its collisions cleared. Objects must use
                // AddObject or RemoveObject rather than changing gameObjects while this loop
                // enumerates it.
                foreach (GameObject gameObject in gameObjects)
                {
                    gameObject.AlignSceneNode();
                    gameObject.MoveFrame(timeSinceLastFrame, inputEvents);
                    gameObject.ClearCollisions();
                }
                #endregion Move Objects

                #region Add New Objects
                // Queued spawns join the master list and indexes after the move loop; they first
                // move next frame.
                foreach (GameObject gameObject in newGameObjects)
                {
                    AddGameObject(gameObject);
                }
                newGameObjects.Clear();
                #endregion Add New Objects

                #region Remove Objects
                // CleanUp runs before the object is unlinked from the master and index lists.
                foreach (GameObject gameObject in removeGameObjects)
                {
                    gameObject.CleanUp();
                    RemoveGameObject(gameObject);
                }
                removeGameObjects.Clear();
                #endregion Remove Objects

                // During play, precipitation is wrapped around the real camera position.
                UpdatePrecipitation(camera.Position);
            }
        }

        /// <summary>
        /// Replaces any current message and restarts its timer. Calling it with an end kind stops
        /// objective checks from the next frame.
        /// </summary>
        public void DisplayMessage(MessageType messageType, string message)
        {
            mainApplication.gui.inGameMessage.Text = message;
            mainApplication.gui.inGameMessage.Visible = true;
            displayMessageTime = 0;
            displayingMessage = messageType;
        }

        /// <summary>
        /// Deferred spawn; safe to call from inside an object's MoveFrame.
        /// </summary>
        public void AddObject(GameObject gameObject)
        {
            newGameObjects.AddLast(gameObject);
        }

        /// <summary>
        /// Deferred removal, applied after all objects have moved this frame.
        /// </summary>
        public void RemoveObject(GameObject gameObject)
        {
            removeGameObjects.AddLast(gameObject);
        }

        /// <summary>
        /// Linear scan of the target list for the nearest object on a different side from the
        /// searcher, by squared distance. Filters drop dragons when air is excluded, soldiers and
        /// catapults when ground is excluded, fighting soldiers when not allowed, and anything not
        /// IsTarget. Returns null when nothing qualifies; on equal distances the earlier object
        /// stays.
        /// </summary>
        public GameObject FindClosestTarget(GameObject searcher, bool includeAir, bool includeGround, bool allowFindFightingSoldier)
        {
            GameObject target = null;
            double targetDistance = 0;

            foreach (GameObject gameObject in gameObjects_Targets)
            {
                if (gameObject != searcher)
                {
                    bool includeObject = true;
                    if (!includeAir)
                    {
                        if (gameObject.GetType() == typeof(PlayerDragon) || gameObject.GetType() == typeof(NonPlayerDragon))
                        {
                            includeObject = false;
                        }
                    }
                    if (!includeGround)
                    {
                        if (gameObject.GetType() == typeof(Soldier) || gameObject.GetType() == typeof(Catapult))
                        {
                            includeObject = false;
                        }
                    }
                    if (!allowFindFightingSoldier)
                    {
                        if (gameObject.GetType() == typeof(Soldier) && ((Soldier)gameObject).EngagedInBattle())
                        {
                            includeObject = false;
                        }
                    }
                    if (!gameObject.IsTarget)
                    {
                        includeObject = false;
                    }
                    if (includeObject)
                    {
                        if (gameObject.ObjectSide != searcher.ObjectSide)
                        {
                            if (target == null)
                            {
                                target = gameObject;
                                targetDistance = DistanceBetweenNoSqrt(searcher, gameObject);
                            }
                            else
                            {
                                double newTargetDistance = DistanceBetweenNoSqrt(searcher, gameObject);
                                if (newTargetDistance < targetDistance)
                                {
                                    target = gameObject;
                                    targetDistance = newTargetDistance;
                                }
                            }
                        }
                    }
                }
            }
            return target;
        }

        /// <summary>
        /// Nearest wall block that reports IsInPlaceTarget, by squared distance, ignoring sides.
        /// Returns null when none does.
        /// </summary>
        public GameObject FindClosestWallTarget(GameObject searcher)
        {
            GameObject target = null;
            double targetDistance = 0;

            foreach (GameObject gameObject in gameObjects_WallBlocks)
            {
                if (((WallBlock)gameObject).IsInPlaceTarget())
                {
                    if (target == null)
                    {
                        target = gameObject;
                        targetDistance = DistanceBetweenNoSqrt(searcher, gameObject);
                    }
                    else
                    {
                        double newTargetDistance = DistanceBetweenNoSqrt(searcher, gameObject);
                        if (newTargetDistance < targetDistance)
                        {
                            target = gameObject;
                            targetDistance = newTargetDistance;
                        }
                    }
                }
            }
            return target;
        }

        /// <summary>
        /// Squared 3-D distance between physics body positions. It orders the same way as the true
        /// distance, so it is enough for nearest-object comparisons and checks against a squared
        /// radius.
        /// </summary>
        public double DistanceBetweenNoSqrt(GameObject objectOne, GameObject objectTwo)
        {
            Vector3 objectOnePosition = objectOne.PhysicsBody.Position;
            Vector3 objectTwoPosition = objectTwo.PhysicsBody.Position;
            float a = objectTwoPosition.X - objectOnePosition.X;
            float b = objectTwoPosition.Y - objectOnePosition.Y;
            float c = objectTwoPosition.Z - objectOnePosition.Z;
            return (a * a) + (b * b) + (c * c);
        }

        /// <summary>
        /// Same squared distance for two raw positions.
        /// </summary>
        public double DistanceBetweenNoSqrt(Vector3 objectOnePosition, Vector3 objectTwoPosition)
        {
            float a = objectTwoPosition.X - objectOnePosition.X;
            float b = objectTwoPosition.Y - objectOnePosition.Y;
            float c = objectTwoPosition.Z - objectOnePosition.Z;
            return (a * a) + (b * b) + (c * c);
        }

        /// <summary>
        /// True 3-D distance, with a square root, for callers that need real units.
        /// </summary>
        public double DistanceBetween(GameObject objectOne, GameObject objectTwo)
        {
            Vector3 objectOnePosition = objectOne.PhysicsBody.Position;
            Vector3 objectTwoPosition = objectTwo.PhysicsBody.Position;
            float a = objectTwoPosition.X - objectOnePosition.X;
            float b = objectTwoPosition.Y - objectOnePosition.Y;
            float c = objectTwoPosition.Z - objectOnePosition.Z;
            return System.Math.Sqrt((a * a) + (b * b) + (c * c));
        }

        /// <summary>
        /// Squared distance between two 2-D points.
        /// </summary>
        public double Distance2DNoSqrt(float x1, float y1, float x2, float y2)
        {
            float a = (x1 - x2);
            float b = (y1 - y2);
            return (a * a) + (b * b);
        }

        /// <summary>
        /// 2-D distance with a square root.
        /// </summary>
        public double Distance2D(float x1, float y1, float x2, float y2)
        {
            float a = (x1 - x2);
            float b = (y1 - y2);
            return System.Math.Sqrt((a * a) + (b * b));
        }

        /// <summary>
        /// Builds one wall section as a brick-style stack of WallBlocks around (X, Y, Z). Rows at
        /// heights 0, 12, 24 and 36 have five blocks at -20 to 20, step 10. Rows at 6, 18 and 30
        /// have six blocks at ±22.5, ±15 and ±5, with the end blocks given 2 as the last argument.
        /// That makes 38 blocks.
        /// </summary>
        void CreateWallSection(float X, float Y, float Z, float worldRotation, float localRotation)
        {
            // Castle and section rotations add up, e.g. 90 + 45 = 135 degrees; the negative of
            // that is used for the matrix.
            float totalRotation = worldRotation + localRotation;

            Matrix rotate = Matrix.RotationY(new Degree(totalRotation * -1).ValueRadians());
            Vector3 newPosition;

            // Each local offset is rotated and added to the section origin. Only the bottom row
            // passes false for the boolean argument.
            newPosition = Vector3.TransformCoordinate(new Vector3(-20,0,0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), false, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(-10,0,0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), false, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(0, 0, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), false, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(10, 0, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), false, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(20, 0, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), false, totalRotation, 1));

            newPosition = Vector3.TransformCoordinate(new Vector3(-22.5f, 6, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 2));
            newPosition = Vector3.TransformCoordinate(new Vector3(-15, 6, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(-5, 6, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(5, 6, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(15, 6, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(22.5f, 6, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 2));

            newPosition = Vector3.TransformCoordinate(new Vector3(-20, 12, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(-10, 12, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(0, 12, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(10, 12, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(20, 12, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));

            newPosition = Vector3.TransformCoordinate(new Vector3(-22.5f, 18, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 2));
            newPosition = Vector3.TransformCoordinate(new Vector3(-15, 18, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(-5, 18, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(5, 18, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(15, 18, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(22.5f, 18, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 2));

            newPosition = Vector3.TransformCoordinate(new Vector3(-20, 24, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(-10, 24, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(0, 24, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(10, 24, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(20, 24, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));

            newPosition = Vector3.TransformCoordinate(new Vector3(-22.5f, 30, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 2));
            newPosition = Vector3.TransformCoordinate(new Vector3(-15, 30, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(-5, 30, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(5, 30, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(15, 30, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(22.5f, 30, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 2));

            newPosition = Vector3.TransformCoordinate(new Vector3(-20, 36, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(-10, 36, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(0, 36, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(10, 36, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
            newPosition = Vector3.TransformCoordinate(new Vector3(20, 36, 0), rotate);
            AddGameObject(new WallBlock(sceneManager, physicsWorld, physicsSpace, this, new Vector3(X + newPosition.X, Y + newPosition.Y, Z + newPosition.Z), true, totalRotation, 1));
        }

        /// <summary>
        /// Takes the text of the first translation node whose textID matches. If none matches, the
        /// message keeps its old value, which callers then test for null.
        /// </summary>
        public void FillInMessage(ref string message, XmlNodeList storyTranslationText, string textID)
        {
            foreach (XmlNode node in storyTranslationText)
            {
                if (node.Attributes["textID"].Value == textID)
                {
                    // The message is the value of the node's first child, i.e. its leading text.
                    message = node.FirstChild.Value;
                    break;
                }
            }
        }

        /// <summary>
        /// Places soldiers on a grid of XCount by ZCount cells over the rectangle from (X, Z). Each
        /// soldier goes at a cell centre, with random jitter of up to randomOffsetMax on each axis
        /// and Y 0. Example: X 0, XLength 100, XCount 4 gives 25-unit cells centred at 12.5, 37.5,
        /// 62.5 and 87.5. Stepping uses float addition, so rounding can change the final count.
        /// </summary>
        public void CreateSoldiers(float X, float Z, float XLength, float ZLength, int XCount, int ZCount, string namePrefix, ObjectSide objectSides, float randomOffsetMax, float hitPoints, string model1, string model2)
        {
            // Suffix for unique names such as soldier1_1, soldier1_2 and so on, across the whole
            // block.
            int iterationCount = 1;
            if (XLength <= 0)
            {
                throw new soldierXLengthNotLargerThanZeroException();
            }
            if (ZLength <= 0)
            {
                throw new soldierZLengthNotLargerThanZeroException();
            }

            for (float x = X; x < X + XLength; x = x + (XLength / XCount))
            {
                for (float z = Z; z < Z + ZLength; z = z + (ZLength / ZCount))
                {
                    ObjectSide currentSide;
                    string model = model1;
                    if (objectSides == ObjectSide.AgainstPlayer)
                    {
                        currentSide = ObjectSide.AgainstPlayer;
                    }
                    else if (objectSides == ObjectSide.WithPlayer)
                    {
                        currentSide = ObjectSide.WithPlayer;
                        initialWithPlayerSoldierCount++;
                    }
                    else
                    {
                        // For the Random side each soldier has an even chance. AgainstPlayer
                        // soldiers get model2, which is null when the element has none.
                        if (GetRandomNumber() >= 0.5)
                        {
                            currentSide = ObjectSide.AgainstPlayer;
                            model = model2;
                        }
                        else
                        {
                            currentSide = ObjectSide.WithPlayer;
                            model = model1;
                            initialWithPlayerSoldierCount++;
                        }
                    }


                    float randomOffsetMaximum;
                    if (randomOffsetMax == 0)
                    {
                        randomOffsetMaximum = 0;
                    }
                    else
                    {
                        randomOffsetMaximum = randomOffsetMax;
                    }

                    // Jitter is centre - max + 2 * max * random, so it lies in [-max, +max) on
                    // each axis.
                    AddGameObject(new Soldier(  sceneManager, 
                        physicsWorld,
                        physicsSpace,
                        this, 
                        namePrefix + iterationCount, 
                        new Vector3(x + ((XLength / XCount) / 2) - randomOffsetMaximum + (float)(randomOffsetMax * 2 * GetRandomNumber()), 
                                    0, 
                                    z + ((ZLength / ZCount) / 2) - randomOffsetMaximum + (float)(randomOffsetMax * 2 * GetRandomNumber())), 
                                    currentSide, 
                                    hitPoints, model));
                    
                    iterationCount++;
                }
            }
        }
        
        /// <summary>
        /// Returns the terrain height, or the highest water surface over the point if that is
        /// higher. treeHeight gets that height plus 200 when any tree bitmap has a full blue
        /// channel at the point, and otherwise the same height.
        /// </summary>
        public float GetLandscapeHeightIncludingTreesAndWater(float x, float z, out float treeHeight)
        {
            float groundHeight = GetLandscapeHeight(x, z);

            foreach (WaterEntity waterEntity in waterEntities)
            {
                if (x >= waterEntity.x && x <= waterEntity.x + waterEntity.xLength && z >= waterEntity.z && z <= waterEntity.z + waterEntity.zLength)
                {
                    if (waterEntity.y > groundHeight)
                    {
                        groundHeight = waterEntity.y;
                    }
                }
            }

            treeHeight = groundHeight;

            // Points outside the landscape extent skip the tree test.
            if (x >= 0 && z >= 0 && x < landscapeWorldSizeX && z < landscapeWorldSizeZ)
            {
                foreach (Bitmap treeMap in treeBitmaps)
                {
                    float imageSizeX = treeMap.Width - 1;
                    float imageSizeZ = treeMap.Height - 1;

                    // Maps onto the bitmap's last pixel index. A 257-pixel-wide map over 10000
                    // units puts x 5000 at pixel 128.
                    float relativeX = ((x / landscapeWorldSizeX) * imageSizeX);
                    float relativeZ = ((z / landscapeWorldSizeZ) * imageSizeZ);

                    // Tests only the blue channel; tree placement itself requires pure white.
                    if (treeMap.GetPixel((int)relativeX, (int)relativeZ).B == 255)
                    {
                        treeHeight = groundHeight + 200;
                        return groundHeight;
                    }
                }
            }

            return groundHeight;
        }

        /// <summary>
        /// Casts one reused ray straight down from just above the landscape height and returns the
        /// y of the first world-geometry hit, or 0 when the ray hits nothing (e.g. outside the
        /// terrain).
        /// </summary>
        public float GetLandscapeHeight(float x, float z)
        {
            if (groundHeightRay == null)
            {
                groundHeightRay = new Ray(new Math3D.Vector3(x, landscapeWorldSizeY + 10, z), Math3D.Vector3.NegativeUnitY);
                groundHeightRaySceneQuery = sceneManager.CreateRayQuery(groundHeightRay);
                // Query mask 0 with the world geometry type mask means only the terrain is tested,
                // not entities.
                groundHeightRaySceneQuery.setQueryMask(0);
                groundHeightRaySceneQuery.setQueryTypeMask(SceneManager.WORLD_GEOMETRY_TYPE_MASK);
                groundHeightRaySceneQuery.setWorldFragmentType(SceneQuery.WorldFragmentType.WFT_SINGLE_INTERSECTION);
            }
            else
            {
                groundHeightRay.setOrigin(new Math3D.Vector3(x, landscapeWorldSizeY + 10, z));
            }

            groundHeightRaySceneQuery.setRay(groundHeightRay);
            RaySceneQueryResult result = groundHeightRaySceneQuery.execute();
            foreach (RaySceneQueryResultEntry entry in result)
            {
                return entry.getWorldFragment().getSingleIntersection().y;
            }
            return 0.0f;
        }

        /// <summary>
        /// Casts a reused ray from position along direction against world geometry only. Returns
        /// the first hit in DirectX vector form, or null when nothing is hit.
        /// </summary>
        public Vector3? GetLandscapeRayIntersection(Vector3 position, Vector3 direction)
        {
            if (groundRay == null)
            {
                groundRay = new Ray(new Math3D.Vector3(position.X, position.Y, position.Z), new Math3D.Vector3(direction.X, direction.Y, direction.Z));
                groundRaySceneQuery = sceneManager.CreateRayQuery(groundRay);
                groundRaySceneQuery.setQueryMask(0);
                groundRaySceneQuery.setQueryTypeMask(SceneManager.WORLD_GEOMETRY_TYPE_MASK);
                groundRaySceneQuery.setWorldFragmentType(SceneQuery.WorldFragmentType.WFT_SINGLE_INTERSECTION);
            }
            else
            {
                groundRay.setOrigin(new Math3D.Vector3(position.X, position.Y, position.Z));
                groundRay.setDirection(new Math3D.Vector3(direction.X, direction.Y, direction.Z));
            }
            groundRaySceneQuery.setRay(groundRay);
            RaySceneQueryResult result = groundRaySceneQuery.execute();
            foreach (RaySceneQueryResultEntry entry in result)
            {
                Math3D.Vector3 intersection = entry.getWorldFragment().getSingleIntersection();
                return new Vector3(intersection.x, intersection.y, intersection.z);
            }
            return null;
        }

        /// <summary>
        /// Checks each dragon within range, other than the firing one, with a ray-sphere test of
        /// radius 70 (4900 is 70 squared). It returns true for the first hit dragon on
        /// friendlySide. The side is taken from the name: player_dragon, or W at index 3 as in
        /// npdW2, means with the player.
        /// </summary>
        public bool IsFriendlyDragonInWayOfFireball(Vector3 position, Vector3 direction, string fireBallingDragon, float expectedRangeSquared, ObjectSide friendlySide)
        {
            // DirectX Vector3 is a value type, so this normalises the local copy. A unit direction
            // makes b the projected distance along the ray.
            direction.Normalize();
            
            foreach (GameObject gameObject in gameObjects_Dragons)
            {
                Vector3 pointPosition = position - gameObject.PhysicsBody.Position;

                if (pointPosition.LengthSq() <= expectedRangeSquared && gameObject.entityName != fireBallingDragon)
                {
                    float b = Vector3.Dot(pointPosition, direction);
                    float c = Vector3.Dot(pointPosition, pointPosition) - 4900;
                    float d = (b * b) - c;
                    // d > 0 means the line passes within 70 units of the centre. b < 0 means the
                    // centre lies ahead of the start point rather than behind it.
                    if (d > 0 && b < 0)
                    {
                        //It hit, but is it a friendly
                        ObjectSide objectSide;
                        if (gameObject.entityName == "player_dragon")
                        {
                            objectSide = ObjectSide.WithPlayer;
                        }
                        else if (gameObject.entityName.Substring(3,1) == "W")
                        {
                            objectSide = ObjectSide.WithPlayer;
                        }
                        else
                        {
                            objectSide = ObjectSide.AgainstPlayer;
                        }
                        if (objectSide == friendlySide)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Places trees on a grid over the world extent. Each grid point picks a weighted tree
        /// type, is jittered, and becomes a tree only if the bitmap pixel under it is pure white.
        /// Trees go into the static tree geometry with terrain height, random yaw and a uniform
        /// scale between scaleMin and scaleMax.
        /// </summary>
        public void CreateTreesMap(string map, float distanceBetweenTrees, float worldSizeX, float worldSizeZ, LinkedList<TreeDefinition> treeDefinitions)
        {
            if (distanceBetweenTrees <= 0)
            {
                throw new distanceBetweenTreesNotLargerThanZeroException();
            }
            if (mainApplication.userSettings.treePercentage == 0)
            {
                return;
            }
            // Lower tree settings widen the spacing: 20 units at 50 percent becomes 40. Zero
            // percent returned above, so there is no division by zero here.
            distanceBetweenTrees = distanceBetweenTrees / (mainApplication.userSettings.treePercentage / 100f);

            Bitmap bmp = new Bitmap(FindResource(map + ".png"));
            // The bitmap is kept for later tree-height queries.
            treeBitmaps.AddLast(bmp);

            //Find the total weighting
            if (treeDefinitions.Count == 0)
            {
                // At least one tree type with a positive total weight is required.
                throw new NoTreeDefinitionsException();
            }

            float totalWeighting = 0;
            foreach (TreeDefinition definition in treeDefinitions)
            {
                totalWeighting += definition.weight;
            }

            if (totalWeighting == 0)
            {
                throw new NoTreeWeightsException();
            }


            // Grid points start half a spacing in from the edge, e.g. 20, 60, 100 for spacing 40.
            for (float currentWorldPositionX = distanceBetweenTrees / 2; currentWorldPositionX < worldSizeX; currentWorldPositionX = currentWorldPositionX + distanceBetweenTrees)
            {
                for (float currentWorldPositionZ = distanceBetweenTrees / 2; currentWorldPositionZ < worldSizeZ; currentWorldPositionZ = currentWorldPositionZ + distanceBetweenTrees)
                {
                    #region Pick Definition
                    // Weighted pick: a number in [0, total) is matched against running sums. With
                    // weights 1 and 3, a draw of 2.2 passes 1 and stops at 4, picking the second
                    // type.
                    float pickDefinitionNumber = (float)((totalWeighting * GetRandomNumber()));
                    float calculatedTotal = 0;

                    TreeDefinition pickedDefinition = null;
                    foreach (TreeDefinition definition in treeDefinitions)
                    {
                        calculatedTotal += definition.weight;
                        if (calculatedTotal >= pickDefinitionNumber)
                        {
                            pickedDefinition = definition;
                            break;
                        }
                    }
                    if (pickedDefinition == null)
                    {
                        throw new UnableToFindTreeDefinitionException();
                    }
                    #endregion Pick Definition

                    #region Random Offset

                    float randomOffsetMaximum;
                    float randomOffsetDistance;
                    if (pickedDefinition.randomOffsetMax == 0)
                    {
                        randomOffsetMaximum = 0;
                        randomOffsetDistance = 0;
                    }
                    else
                    {
                        // Jitter is widened by the same tree-percentage factor as the spacing, so
                        // sparser forests keep a similar look.
                        randomOffsetDistance = pickedDefinition.randomOffsetMax / (mainApplication.userSettings.treePercentage / 100f);
                        randomOffsetMaximum = randomOffsetDistance;
                    }

                    #endregion Random Offset

                    #region Create Instance
                    // Counts every candidate point, including ones that land off the map or on a
                    // non-white pixel.
                    treeCount++;
                    float actualWorldPositionX = (currentWorldPositionX - randomOffsetMaximum) + (float)(randomOffsetDistance * 2 * GetRandomNumber());
                    float actualWorldPositionZ = (currentWorldPositionZ - randomOffsetMaximum) + (float)(randomOffsetDistance * 2 * GetRandomNumber());

                    // Maps using the full width and height, unlike the height query, which uses
                    // width and height minus one.
                    int imagePositionX = (int)((actualWorldPositionX * bmp.Width) / worldSizeX);
                    int imagePositionZ = (int)((actualWorldPositionZ * bmp.Height) / worldSizeZ);

                    if (imagePositionX >= 0 && imagePositionZ >= 0 && imagePositionX < bmp.Width && imagePositionZ < bmp.Height)
                    {
                        // Exact match with opaque white; any other colour leaves the spot empty.
                        if (bmp.GetPixel(imagePositionX, imagePositionZ) == Color.FromArgb(255, 255, 255))
                        {
                            Entity entity = null;
                            // One entity per tree type, named tree_<type>, is reused for every
                            // instance added to the static geometry.
                            foreach (TreeEntity treeEntity in treeEntities)
                            {
                                if (treeEntity.name == pickedDefinition.name)
                                {
                                    entity = treeEntity.ogreEntity;
                                    break;
                                }
                            }
                            if (entity == null)
                            {
                                TreeEntity treeEntity = new TreeEntity();
                                treeEntity.name = pickedDefinition.name;
                                treeEntity.ogreEntity = sceneManager.CreateEntity("tree_" + pickedDefinition.name, pickedDefinition.name + ".mesh");
                                treeEntities.AddLast(treeEntity);
                                entity = treeEntity.ogreEntity;
                            }

                            float actualWorldPositionY = GetLandscapeHeight(actualWorldPositionX, actualWorldPositionZ);

                            float scale = pickedDefinition.scaleMin + (float)((pickedDefinition.scaleMax - pickedDefinition.scaleMin) * GetRandomNumber());

                            // Yaw is uniform over 0-360 degrees about Y; the same scale is used on
                            // all three axes.
                            staticTreeGeometry.addEntity(entity, new Math3D.Vector3(actualWorldPositionX, actualWorldPositionY, actualWorldPositionZ), Math3D.Quaternion.FromAngleAxis(new OgreDotNet.Degree((float)(360 * GetRandomNumber())).ValueRadians(), Math3D.Vector3.UnitY), new Math3D.Vector3(scale, scale, scale));
                        }
                    }
                    #endregion Create Instance
                }
            }
        }

        /// <summary>
        /// Uniform value in [0, 1) from the shared generator.
        /// </summary>
        public double GetRandomNumber()
        {
            return random.NextDouble();
        }

        /// <summary>
        /// Returns the path in the story folder if the file exists there, otherwise the first match
        /// among the extra folders in the order they were added; throws ResourceNotFoundException
        /// when none has it.
        /// </summary>
        private string FindResource(string resourceName)
        {
            if (File.Exists(storyPath + "/" + resourceName))
            {
                return storyPath + "/" + resourceName;
            }

            foreach (string extraDirectory in extraResourceDirectories)
            {
                if (File.Exists(extraDirectory + "/" + resourceName))
                {
                    return extraDirectory + "/" + resourceName;
                }
            }
            throw new ResourceNotFoundException();
        }
        #endregion Methods

        /// <summary>
        /// Parent node for castle blocks in the higher-quality shaded mode; created on the first
        /// castle in that mode and null otherwise.
        /// </summary>
        private SceneNode castleSceneNode;
    }
}
