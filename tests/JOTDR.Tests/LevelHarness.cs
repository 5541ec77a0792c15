/*
 * Builds a playable Level inside a started AppHarness without ever running the Level constructor.
 * The object is allocated blank, its fields are filled by reflection from a table of name and
 * value pairs, and then the terrain, the sounds and the empty object lists are set up. Tests add
 * objects through the level's own AddGameObject and CreateWallSection, write objective fields with
 * Set, and then call Begin or Play to enter the in-game state. Frames forwards to the host's frame
 * loop, which advances game time. Get, Set and Call are reflection wrappers over Level, and
 * Dispose shuts down the host.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using Microsoft.DirectX;
using ODE;
using OgreDotNet;
using RaltaRio.JOTDR;
using RaltaRio.Sound;
using Application = RaltaRio.JOTDR.Application;

namespace JOTDR.Tests
{
    // In-level play behind the demo check: the real Application (AppHarness), a Level made without its constructor
    // with the fields set that its constructor sets, objects made as its parser makes them, frames run through
    // Root.RenderOneFrame with injected input. Use: set App.userSettings, add objects (Player, Dragon, Add,
    // Level.CreateSoldiers, WallSection), objectives (Set), then Begin(texts) or Play(), and Frames(n, seconds).
    internal sealed class LevelHarness : IDisposable
    {
        /// <summary>
        /// Created with the harness but started only in the constructor, before any other member is
        /// used.
        /// </summary>
        public readonly AppHarness Host = new AppHarness();
        public readonly Application App;
        public readonly Level Level;
        public readonly SceneManager Scene;
        public readonly World World;
        public readonly Space Space;
        /// <summary>
        /// One counter is shared by both sides, so dragon names carry a running number.
        /// </summary>
        private int dragonCount = 1;

        public LevelHarness()
        {
            Host.Start();
            App = Host.App;
            // Scene is read only after FreshSceneManager, so every object below is built in the
            // same scene manager.
            App.FreshSceneManager();
            ResourceGroupManager.Instance.createResourceGroup("LevelResources");
            Scene = App.mSceneManager;
            World = AppHarness.Field<World>(App, "world");
            Space = AppHarness.Field<Space>(App, "space");
            // No constructor and no field initialiser runs, so every Level field is null, zero or
            // false until it is set. A field left out of the table below keeps that default.
            Level = (Level)FormatterServices.GetUninitializedObject(typeof(Level));
            Level.mainApplication = App;
            // The field initialisers, then the constructor's settings: a flat landscape of 10000 x 10000.
            object[] fields = { "random", new Random(1), "extraResourceDirectories", new LinkedList<string>(),
                "objectiveCastleWin", true, "objectiveCastlePercentage", 80f, "objectiveTimeLeftWin", true,
                "objectiveTimeLeft", 10f, "objectiveInitialTimeLeft", 10f,
                "distanceToPositionObjectives", new LinkedList<DistanceToPositionObjective>(),
                "removeObjectObjectives", new LinkedList<RemoveObjectObjective>(),
                "treeBitmaps", new LinkedList<System.Drawing.Bitmap>(), "waterEntities", new LinkedList<WaterEntity>(),
                "currentWaterID", 1, "clonedCastleMaterials", new LinkedList<string>(), "displayingStory", true,
                "camera", App.mCamera, "sceneManager", Scene, "physicsWorld", World, "physicsSpace", Space,
                "landscapeWorldSizeX", 10000f, "landscapeWorldSizeY", 3000f, "landscapeWorldSizeZ", 10000f,
                "minX", 0f, "maxX", 10000f, "maxY", 3000f, "minZ", 0f, "maxZ", 10000f };
            // The table is read two entries at a time, with the field name at i and its value at i
            // + 1, so it must hold complete pairs.
            for (int i = 0; i < fields.Length; i += 2)
                Set((string)fields[i], fields[i + 1]);
            Scene.SetWorldGeometry("landscape.cfg");
            CreateSounds();
            // Replaces the null lists with empty ones: the main list, the pending add and remove
            // lists, and the per-category lists that Objects and All read.
            foreach (string list in new string[] { "gameObjects", "newGameObjects", "removeGameObjects", "gameObjects_Enemies",
                "gameObjects_WallBlocks", "gameObjects_SoldiersWithPlayer", "gameObjects_Targets", "gameObjects_Dragons" })
                Set(list, new LinkedList<GameObject>());
        }

        // The sounds as the constructor makes them with channels to spare.
        private void CreateSounds()
        {
            SoundController sounds = App.soundController;
            // Volume is set to zero before any group or sound is added.
            sounds.SetVolume(0.0f);
            sounds.Update(0);
            SoundGroup wind = sounds.AddSoundGroup(1, true);
            Level.windInstance = sounds.AddSoundInstance(sounds.AddSound(wind, 1, "sound\\wind.wav", false));
            Level.windInstance.SetRelativeToListener(true);
            Level.windInstance.Play(false, true);
            Level.playerFlappingSound = sounds.AddSound(sounds.AddSoundGroup(1, true), 1, "sound\\flap2.wav", false);
            // The fireball and roar sounds share one group of size 4.
            SoundGroup fireball = sounds.AddSoundGroup(4, true);
            Level.fireballSound = sounds.AddSound(fireball, 4, "sound\\fireball.wav", false);
            Level.roarSound = sounds.AddSound(fireball, 4, "sound\\roar.wav", true);
            SoundGroup transport = sounds.AddSoundGroup(4, false);
            Level.stoneSound = sounds.AddSound(transport, 4, "sound\\teleport.wav", true);
            Level.teleportSound = sounds.AddSound(transport, 4, "sound\\teleport.wav", true);
            Level.hitSound = sounds.AddSound(sounds.AddSoundGroup(4, false), 4, "sound\\teleport.wav", true);
            Level.swordClashSound = sounds.AddSound(sounds.AddSoundGroup(4, false), 4, "sound\\swordClash.wav", true);
            // Called last, after every group and sound has been added.
            sounds.CreateSoundGroups();
        }

        /// <summary>
        /// Reads a Level field by name; T must match the field's stored type.
        /// </summary>
        public T Get<T>(string field)
        {
            return AppHarness.Field<T>(Level, field);
        }

        public void Set(string field, object value)
        {
            AppHarness.SetField(Level, field, value);
        }

        /// <summary>
        /// Finds the method by name with AppHarness.AnyInstance binding flags. If there is no such
        /// method, GetMethod returns null and the call fails. If there are overloads with the name,
        /// GetMethod throws.
        /// </summary>
        public object Call(string method, params object[] arguments)
        {
            try
            {
                return typeof(Level).GetMethod(method, AppHarness.AnyInstance).Invoke(Level, arguments);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the level method's own exception with its original stack trace, so
                // failures point into level code rather than into reflection. The throw after it
                // only satisfies the rule that every path must return or throw.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        public LinkedList<GameObject> Objects(string list)
        {
            return Get<LinkedList<GameObject>>(list);
        }

        // The level's objects of that type.
        public List<T> All<T>() where T : GameObject
        {
            // Only gameObjects is scanned, in list order. An object held only in newGameObjects or
            // removeGameObjects is not returned.
            List<T> found = new List<T>();
            foreach (GameObject gameObject in Objects("gameObjects"))
                if (gameObject is T)
                    found.Add((T)gameObject);
            return found;
        }

        // Where the object's nose (its -Z) points.
        public static Vector3 Forward(GameObject gameObject)
        {
            // Rotates the unit -Z vector by the body's rotation. A body that has not turned gives
            // about (0, 0, -1), and tests read the signs of X, Y and Z from the result.
            return Vector3.TransformCoordinate(new Vector3(0, 0, -1), gameObject.PhysicsBody.Rotation);
        }

        // As the parser adds objects.
        public T Add<T>(T gameObject) where T : GameObject
        {
            Call("AddGameObject", gameObject);
            return gameObject;
        }

        public PlayerDragon Player(Vector3 position, float rotation, float hitPoints, string objectID = null)
        {
            // Besides being added, the dragon is stored in playerDragon, which is how the level
            // finds its player.
            PlayerDragon player = Add(new PlayerDragon(App.gui, Scene, World, Space, Level, App.mCamera, position, rotation, hitPoints, objectID, true));
            Set("playerDragon", player);
            return player;
        }

        public NonPlayerDragon Dragon(ObjectSide side, Vector3 position, float rotation, float hitPoints, bool targetGround)
        {
            // Example: an enemy first gives npdA1, then a friend gives npdW2.
            string name = "npd" + (side == ObjectSide.WithPlayer ? "W" : "A") + dragonCount++;
            return Add(new NonPlayerDragon(Scene, World, Space, Level, name, position, side, hitPoints, rotation, targetGround, "dragon2", null));
        }

        public void WallSection(float x, float y, float z, float rotation)
        {
            Call("CreateWallSection", x, y, z, rotation, 0f);
        }

        // The rest of the constructor (a 2 s camera track, texts, bars, soldiers' orientation), then LevelLoaded.
        public void Begin(string openingText, string objectiveText)
        {
            // The camera rides on one node that auto-tracks a second look-at node, with fixed yaw,
            // as the opening camera track needs.
            SceneNode cameraNode = Scene.GetRootSceneNode().CreateChildSceneNode();
            cameraNode.AttachObject(App.mCamera);
            SceneNode lookAtNode = Scene.GetRootSceneNode().CreateChildSceneNode();
            cameraNode.SetFixedYawAxis(true);
            cameraNode.SetAutoTracking(true, lookAtNode, new Math3D.Vector3(0, 0, 1));
            Set("cameraNode", cameraNode);
            // Matches the 2 s length of both animations created below.
            Set("endOpeningAnimTime", 2f);
            foreach (string name in new string[] { "CameraAnim", "CameraAnimLookAt" })
            {
                // Each animation gets a single key frame at time 0 that places its node 500 up.
                Scene.CreateAnimation(name, 2f).CreateNodeTrack(0, name == "CameraAnim" ? cameraNode : lookAtNode)
                    .createNodeKeyFrame(0).SetTranslate(new Math3D.Vector3(0, 500, 0));
                AnimationState state = Scene.CreateAnimationState(name);
                // Not looping, so the opening track runs once.
                state.Loop = false;
                state.SetEnabled(true);
                Set(name == "CameraAnim" ? "cameraAnimationState" : "cameraAnimationStateLookAt", state);
            }
            Set("openingStoryText", openingText);
            Set("objectiveText", objectiveText);
            // The opening text is shown if there is one, otherwise the objective text, otherwise
            // nothing. Play passes both as null.
            App.gui.storyText.Text = openingText != null ? openingText : (objectiveText != null ? objectiveText : "");
            // The time bar is shown only when objectiveTime is set, and each bar label only when
            // displayBarLabels is on.
            bool timeLimit = Get<bool>("objectiveTime"), labels = App.userSettings.displayBarLabels;
            App.gui.inGameTimeLeft.Visible = timeLimit;
            App.gui.inGameTimeLeftLabel.Visible = timeLimit && labels;
            App.gui.inGameTimeLeft.Progress = 1.0f;
            App.gui.inGameFireballLabel.Visible = App.gui.inGameSpeedLabel.Visible = App.gui.inGameHitPointsLabel.Visible = labels;
            App.gui.inGameMessage.Visible = false;
            App.gui.inGameMessage.Text = "";
            // Orientation is set only for soldiers already in gameObjects, so soldiers must be
            // created before Begin.
            foreach (GameObject gameObject in Objects("gameObjects"))
                if (gameObject is Soldier)
                    ((Soldier)gameObject).SetInitialOrientation();
            App.soundController.SetVolume(1.0f, 0.2f);
            App.gui.storyContainer.Alpha = 0.0f;
            App.soundController.StopMusic();
            // The in-game state and current level are set on the app directly; then the story
            // overlay is shown and the fade-in starts.
            AppHarness.SetField(App, "currentState", DCState.InGame);
            AppHarness.SetField(App, "currentLevel", Level);
            App.gui.storyOverlay.Show();
            App.FadeIn();
        }

        // No story texts; a key leaves the story, as a player does.
        public void Play()
        {
            // After the key, up to 100 frames of 0.1 s (10 s) are run until DisplayingStory
            // clears. Play does not fail if it never clears.
            Begin(null, null);
            Key(KeyCode.KC_SPACE, ' ');
            for (int i = 0; i < 100 && Level.DisplayingStory; i++)
                Frames(1, 0.1f);
        }

        public bool Frames(int count, float secondsPerFrame)
        {
            // Passes back the host's result; the Esc test reads it to tell whether the program is
            // still running.
            return Host.RunFrames(count, secondsPerFrame);
        }

        public void Key(KeyCode keyCode, char keyChar)
        {
            Host.Key(keyCode, keyChar);
        }

        /// <summary>
        /// The app's event handler, through which tests inject mouse and key events directly.
        /// </summary>
        public OgreDotNet.EventHandler Input
        {
            get { return App.mEventHandler; }
        }

        public void Dispose()
        {
            Host.Dispose();
        }
    }
}
