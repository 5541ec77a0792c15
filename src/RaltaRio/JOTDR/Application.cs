/*
 * Starts and runs the game. The constructor reads the program settings, language files, user
 * settings and story files from XML, picks the Direct3D9 renderer and shows the launch dialog. It
 * then builds the Ogre window, scene, input handlers, sound, GUI and ODE physics, and opens on a
 * test level, the title animation or the menu. FrameStarted runs every frame: it works through a
 * queue of fade-out or fade-in transitions whose delegates swap scenes, animates the title and
 * menu, and steps the level and physics in game. Input goes to the GUI in menus and is queued for
 * the level in game, while button callbacks switch overlays and currentState and write settings
 * back through SaveUserSettings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using OgreDotNet;
using Mogre = OgreDotNet;
using Math3D;
using ODE;
using ODE.Geoms;
using Microsoft.DirectX;
using System.Drawing;
using System.Windows.Forms;
using EventHandler = OgreDotNet.EventHandler; // to stop conflicting with System.EventHandler
using Vector3 = Math3D.Vector3;
using System.Security.Cryptography;
using System.Xml;
using System.IO;
using System.Threading;
using System.Globalization;

namespace RaltaRio.JOTDR
{
    /// <summary>
    /// Owns the Ogre root, window, scene manager, GUI, sound controller and ODE world for the whole
    /// run. The constructor is private, so only Main creates an instance, and Dispose releases the
    /// GUI, then the sound, then the window and root. Most state lives in fields that the frame
    /// loop, the input handlers and the GUI callbacks all read and write on the same thread.
    /// </summary>
    class Application : IDisposable
    {
        /// <summary>
        /// Null after the launch dialog is cancelled or after Dispose, and Start checks for that
        /// before rendering.
        /// </summary>
        public Mogre.Root mRoot;
        public Mogre.RenderWindow mRenderWindow;
        public Mogre.SceneManager mSceneManager;
        public Mogre.Camera mCamera;
        public Mogre.Viewport mViewport;
        public Mogre.EventHandler mEventHandler;
        /// <summary>
        /// Set by ExitGame; FrameStarted returns false once it is true, which ends the rendering
        /// loop that Start entered.
        /// </summary>
        public bool mDone = false;
        /// <summary>
        /// Decides where input goes (the GUI or the level's event queue) and which per-frame
        /// updates FrameStarted makes.
        /// </summary>
        DCState currentState;

        XmlDocument progSettingsXml;
        ProgSettings progSettings;
        XmlDocument userSettingsXml;
        public UserSettings userSettings;
        /// <summary>
        /// Story summaries in display order, with the "Main" story placed first; GetStoryID and the
        /// GUI lists rely on this order to map a list position to a story.
        /// </summary>
        LinkedList<Story> basicStoryInformation;

        /// <summary>
        /// Both start from the test-level settings and are later set by StoryChosen and
        /// ChapterChosen; currentChapter is 1-based.
        /// </summary>
        string currentStoryID;
        int? currentChapter = null;

        /// <summary>
        /// Opacity of the fade overlay: 1 hides the scene completely and 0 shows it. It starts at
        /// 1, so the first frames fade in.
        /// </summary>
        public float fadeLevel = 1.0f;
        /// <summary>
        /// Nothing changes this, so a normal start shows the title animation rather than going
        /// straight to the menu.
        /// </summary>
        bool displayOpeningLogo = true;

        /// <summary>
        /// Looping "Menu" animations of the two character models, advanced only while currentState
        /// is ChooseCharacter.
        /// </summary>
        AnimationState maleAnimation;
        AnimationState femaleAnimation;

        Level currentLevel;

        ODE.World world;
        Space space;
        DefaultCollider collider;
        /// <summary>
        /// Filled by the input handlers only while currentState is InGame, handed to the level's
        /// MoveFrame and cleared at the end of each in-game frame.
        /// </summary>
        LinkedList<InputEvent> inputEvents;

        /// <summary>
        /// The direction of the fade: true moves fadeLevel toward 1 (covered) and false toward 0
        /// (clear).
        /// </summary>
        bool faded = false;

        public GUI2 gui;

        /// <summary>
        /// Seconds spent on the title animation; after 13 seconds a fade to the menu is queued.
        /// </summary>
        float titleScreenTime;

        /// <summary>
        /// Pending fades with their delegates; FrameStarted takes at most one entry from the front
        /// per frame.
        /// </summary>
        public LinkedList<Transition> transitionQueue = new LinkedList<Transition>();

        /// <summary>
        /// Menu backdrop motion: yaw in degrees, pitch in degrees, and the pitch direction as -1 or
        /// 1.
        /// </summary>
        float backdropRotation;
        float backdropPitch;
        float backdropDirection;
        /// <summary>
        /// Upper limit in seconds on one frame's elapsed time, so a stall of 0.5 s counts as 0.1 s
        /// for fades, animation and physics.
        /// </summary>
        float maxFrameTime = 0.1f;

        public RaltaRio.Sound.SoundController soundController;

        /// <summary>
        /// Delegate taken from the queue that runs once the current fade reaches its target; null
        /// when nothing is waiting.
        /// </summary>
        public TransitionDelegate transitionDelegate;
        public bool testingLevel;

        /// <summary>
        /// Defaults that ProgramSettings.xml can override through rollDamping and turnRate
        /// elements.
        /// </summary>
        internal float rollDamping = 0.05f;
        internal float turnRate = 1.0f;

        /// <summary>
        /// Countdown in seconds before the menu music restarts after leaving a level; null means no
        /// countdown is running.
        /// </summary>
        float? playMenuMusicTime = null;

        /// <summary>
        /// While true, the key and mouse button handlers and MouseDragged return at once, so menus
        /// ignore input during a locked fade. MouseMoved does not check it.
        /// </summary>
        public bool lockTransition = false;

        /// <summary>
        /// Values offered by the render system, refreshed by RefreshAvailableOptions and used to
        /// fill the launch dialog.
        /// </summary>
        LinkedList<string> availableVideoDevices = new LinkedList<string>();
        LinkedList<string> availableVideoModes = new LinkedList<string>();
        LinkedList<string> availableAntialiasingOptions = new LinkedList<string>();

        /// <summary>
        /// Static so that the static GetMiscTranslationText and InterpretException can read it; it
        /// is reloaded when the language changes.
        /// </summary>
        public static System.Xml.XmlNodeList miscTranslations;

        /// <summary>
        /// When set, the next FrameStarted returns straight away, so the frame after a scene
        /// rebuild does no fading, animation or physics.
        /// </summary>
        private bool skipFrame = false;

        /// <summary>
        /// DSA public key as XML, used by CompareNameAndSignature to check a registration
        /// signature; one character sequence is replaced before it is parsed.
        /// </summary>
        private string publicKey = "<DSAKeyValue><P>vu3thplRd91R62TH7MQd" +
                                  "6IYcLPEzIOgcVUcCzIjE2ONlHlRyTrZ//" +
                                  "zV6xlb9TGqJDjgy7qC5dn2U-nr7m8M63" +
                                  "1zIBmtFVo0faPOydmBVYkGmG7bxAvoa5" +
                                  "vchG7+DWKuPiZ5uGt9escgDmcact16L3" +
                                  "IOEBcO4vbK4UJl790wcQP8=</P><Q>lF" +
                                  "C0yYdcRCQwGCcLpiFYfGt/gHE=</Q><G>" +
                                  "ZPbR8F+QB+J1dL4D57tYRW8CLZLHuxgY" +
                                  "1wxFZV7zFKiJ3aUxR2836oCPmDx3VErN" +
                                  "eRZ85JNGrzGq2osNUHcnnR/P76EVQsSO" +
                                  "O3HBZxdpDPyKUtqv8zCT13ulQgkXGgZ/" +
                                  "hYB7gNPwkckj/CXPHCWVTm7u4gS9LJB6" +
                                  "nSKuQjdiIN0=</G><Y>r4ukJOp9eXNNin" +
                                  "zyfyDI/Vk0dU7VMMSQq9yP5VNYIseGe2" +
                                  "iZ3j4oqX/otAOnwP47TlnMjkIQkoVjuJ" +
                                  "vvSI7gFQKpQTDoMkVUZ3rc8DRXdE8aK8" +
                                  "+TCDM5IkfPI+Elw+C5Xic3euo8tqTQr2" +
                                  "ZI3lUCzq7/qcuNpLRQmUan4lRJJOI=</" +
                                  "Y><J>AAAAAUmN5RtUzJAgl2GzjzeS+L4V" +
                                  "3KUmQtpRBbpYOq4/2kDqtsU9Uq0wif3Z" +
                                  "/cOnDLmVATrBtqfGgIDvuExL6BRreY7M" +
                                  "9qHE+VgNZEafTiqPUmWANO4HP93KG1sY" +
                                  "kW/scogriM4GhpbRPgy43WhP3g==</J>" +
                                  "<Seed>op+Y/+/262dhyImWphzFZ6hgX8I=" +
                                  "</Seed><PgenCounter>bQ==</PgenCounter></DSAKeyValue>";

        /// <summary>
        /// The order of steps matters: program settings and languages come first, so user settings
        /// can be checked against known language codes; translations come before stories and the
        /// window title; the render system is chosen before its options are read; and the launch
        /// dialog runs before the window exists. Cancelling the dialog disposes the root and
        /// returns with mRoot null. Any exception disposes what was built and is thrown again for
        /// Main to report.
        /// </summary>
        Application()
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture; // Although it shouldn't need to be invariant culture, many Windows cultures are none-English which can cause conversion problems with numbers and dates in XML files
                
                progSettingsXml = new XmlDocument();
                // Any failure to load, including a missing file, turns into
                // NoProgramSettingsException.
                try
                {
                    progSettingsXml.Load("ProgramSettings.xml");
                }
                catch
                {
                    throw new CustomExceptions.NoProgramSettingsException();
                }
                
                progSettings = new ProgSettings();
                progSettings.languages = new LinkedList<Language>();
                // Needs the empty languages list created just above; it throws if no ProgramText
                // language file is found.
                FillInLanguages();
                // Only the first rollDamping element is read. Its text is parsed under the
                // invariant culture set above, so "0.05" always reads as five hundredths.
                XmlNodeList progSettingsRollDampingNodes = progSettingsXml.GetElementsByTagName("rollDamping");
                if (progSettingsRollDampingNodes.Count != 0)
                    rollDamping = float.Parse(progSettingsRollDampingNodes[0].FirstChild.Value);

                XmlNodeList progSettingsTurnRateNodes = progSettingsXml.GetElementsByTagName("turnRate");
                if (progSettingsTurnRateNodes.Count != 0)
                    turnRate = float.Parse(progSettingsTurnRateNodes[0].FirstChild.Value);

                // Any value missing from the file keeps whatever the new UserSettings holds.
                userSettings = new UserSettings();
                if (File.Exists("UserSettings.xml"))
                {
                    userSettingsXml = new XmlDocument();
                    try
                    {
                        userSettingsXml.Load("UserSettings.xml");
                    }
                    catch
                    {
                        throw new CustomExceptions.ErrorLoadingUserSettingsException();
                    }

                    // Any error while reading the values below, such as a missing text child or a
                    // number that will not parse, turns into ErrorParsingUserSettingsException.
                    try
                    {
                        // A saved language counts only if it equals a code found by
                        // FillInLanguages; otherwise, with exactly one language installed that one
                        // is chosen, and with more it stays unset so LoadMenu shows the language
                        // chooser.
                        XmlNodeList languageNodes = userSettingsXml.GetElementsByTagName("language");
                        if (languageNodes.Count == 0)
                        {
                            // If only one language is available, set the language to that
                            if (progSettings.languages.Count == 1)
                                userSettings.language = progSettings.languages.First.Value.languageCode;
                        }
                        else
                        {
                            bool userSettingsLanguageCoded = false;
                            foreach (Language language in progSettings.languages)
                            {
                                // An empty language element has no FirstChild and is treated as an
                                // unknown code.
                                if (languageNodes[0].FirstChild != null && language.languageCode == languageNodes[0].FirstChild.Value)
                                {
                                    userSettingsLanguageCoded = true;
                                    break;
                                }
                            }
                            if (userSettingsLanguageCoded)
                                userSettings.language = languageNodes[0].FirstChild.Value;
                            else
                            {
                                // If only one language is available, set the language to that
                                if (progSettings.languages.Count == 1)
                                    userSettings.language = progSettings.languages.First.Value.languageCode;
                            }
                        }

                        XmlNodeList treePercentageNodes = userSettingsXml.GetElementsByTagName("treePercentage");
                        if (treePercentageNodes.Count != 0)
                            userSettings.treePercentage = int.Parse(treePercentageNodes[0].FirstChild.Value);
                        XmlNodeList musicVolumeNodes = userSettingsXml.GetElementsByTagName("musicVolume");
                        if (musicVolumeNodes.Count != 0)
                            userSettings.musicVolume = int.Parse(musicVolumeNodes[0].FirstChild.Value);
                        // The On/Off settings compare exact text: only "On" gives true, and
                        // anything else such as "on" or "Yes" gives false.
                        XmlNodeList invertMouseNodes = userSettingsXml.GetElementsByTagName("invertMouse");
                        if (invertMouseNodes.Count != 0)
                        {
                            if (invertMouseNodes[0].FirstChild.Value == "On")
                                userSettings.invertMouse = true;
                            else
                                userSettings.invertMouse = false;
                        }
                        // Any text other than Easy, High or Advanced falls back to Normal.
                        XmlNodeList difficultyLevelNodes = userSettingsXml.GetElementsByTagName("difficultyLevel");
                        if (difficultyLevelNodes.Count != 0)
                        {
                            if (difficultyLevelNodes[0].FirstChild.Value == "Easy")
                                userSettings.difficultyLevel = DifficultyLevel.Easy;
                            else if (difficultyLevelNodes[0].FirstChild.Value == "High")
                                userSettings.difficultyLevel = DifficultyLevel.High;
                            else if (difficultyLevelNodes[0].FirstChild.Value == "Advanced")
                                userSettings.difficultyLevel = DifficultyLevel.Advanced;
                            else
                                userSettings.difficultyLevel = DifficultyLevel.Normal;
                        }
                        XmlNodeList shadowsNodes = userSettingsXml.GetElementsByTagName("shadows");
                        if (shadowsNodes.Count != 0)
                        {
                            if (shadowsNodes[0].FirstChild.Value == "On")
                                userSettings.shadows = true;
                            else
                                userSettings.shadows = false;
                        }
                        XmlNodeList shadersNodes = userSettingsXml.GetElementsByTagName("shaders");
                        if (shadersNodes.Count != 0)
                        {
                            if (shadersNodes[0].FirstChild.Value == "On")
                                userSettings.shaders = true;
                            else
                                userSettings.shaders = false;
                        }
                        XmlNodeList higherQualityCastleShadingNodes = userSettingsXml.GetElementsByTagName("higherQualityCastleShading");
                        if (higherQualityCastleShadingNodes.Count != 0)
                        {
                            if (higherQualityCastleShadingNodes[0].FirstChild.Value == "On")
                                userSettings.higherQualityCastleShading = true;
                            else
                                userSettings.higherQualityCastleShading = false;
                        }
                        XmlNodeList displayBarLabelsNodes = userSettingsXml.GetElementsByTagName("displayBarLabels");
                        if (displayBarLabelsNodes.Count != 0)
                        {
                            if (displayBarLabelsNodes[0].FirstChild.Value == "On")
                                userSettings.displayBarLabels = true;
                            else
                                userSettings.displayBarLabels = false;
                        }
                        // Sensitivities are decimals, written back by SaveUserSettings with
                        // ToString under the invariant culture, so "1.5" reads back as 1.5.
                        XmlNodeList mouseSensitivityHorizontalNodes = userSettingsXml.GetElementsByTagName("mouseSensitivityHorizontal");
                        if (mouseSensitivityHorizontalNodes.Count != 0)
                            userSettings.mouseSensitivityHorizontal = decimal.Parse(mouseSensitivityHorizontalNodes[0].FirstChild.Value);
                        XmlNodeList mouseSensitivityVerticalNodes = userSettingsXml.GetElementsByTagName("mouseSensitivityVertical");
                        if (mouseSensitivityVerticalNodes.Count != 0)
                            userSettings.mouseSensitivityVertical = decimal.Parse(mouseSensitivityVerticalNodes[0].FirstChild.Value);
                        // Video strings are stored as read; RefreshAvailableOptions later replaces
                        // any that the driver does not offer.
                        XmlNodeList videoDeviceNodes = userSettingsXml.GetElementsByTagName("videoDevice");
                        if (videoDeviceNodes.Count != 0)
                            userSettings.videoDevice = videoDeviceNodes[0].FirstChild.Value;
                        XmlNodeList videoModeNodes = userSettingsXml.GetElementsByTagName("videoMode");
                        if (videoModeNodes.Count != 0)
                            userSettings.videoMode = videoModeNodes[0].FirstChild.Value;
                        XmlNodeList antialiasingNodes = userSettingsXml.GetElementsByTagName("antialiasing");
                        if (antialiasingNodes.Count != 0)
                            userSettings.antialiasing = antialiasingNodes[0].FirstChild.Value;
                        XmlNodeList fullscreenNodes = userSettingsXml.GetElementsByTagName("fullscreen");
                        if (fullscreenNodes.Count != 0)
                        {
                            if (fullscreenNodes[0].FirstChild.Value == "On")
                                userSettings.fullscreen = true;
                            else
                                userSettings.fullscreen = false;
                        }
                        XmlNodeList vSyncNodes = userSettingsXml.GetElementsByTagName("vSync");
                        if (vSyncNodes.Count != 0)
                        {
                            if (vSyncNodes[0].FirstChild.Value == "On")
                                userSettings.vSync = true;
                            else
                                userSettings.vSync = false;
                        }
                        // Any text other than Software or HardwareAlternate selects Hardware.
                        XmlNodeList soundSettingsNodes = userSettingsXml.GetElementsByTagName("soundSettings");
                        if (soundSettingsNodes.Count != 0)
                        {
                            if (soundSettingsNodes[0].FirstChild.Value == "Software")
                                userSettings.soundSettings = SoundSettings.Software;
                            else if (soundSettingsNodes[0].FirstChild.Value == "HardwareAlternate")
                                userSettings.soundSettings = SoundSettings.HardwareAlternate;
                            else
                                userSettings.soundSettings = SoundSettings.Hardware;
                        }
                        // "enabled" is compared after ToUpper, so "true" and "True" both work.
                        // When the element exists, its storyID and level attributes are required,
                        // and a missing one fails the whole parse.
                        XmlNodeList testLevelNodes = userSettingsXml.GetElementsByTagName("testLevel");
                        if (testLevelNodes.Count != 0)
                        {
                            if (testLevelNodes[0].Attributes["enabled"].Value.ToUpper() == "TRUE")
                                userSettings.testLevel = true;
                            else
                                userSettings.testLevel = false;
                            userSettings.testLevelStoryID = testLevelNodes[0].Attributes["storyID"].Value;
                            userSettings.testLevelNumber = int.Parse(testLevelNodes[0].Attributes["level"].Value);
                        }

                        // Each story element found anywhere in the document adds one entry.
                        // Entries are not merged here, and later story loading only adds entries
                        // for story IDs not already present.
                        XmlNodeList storySettingsNodes = userSettingsXml.GetElementsByTagName("story");
                        foreach (XmlNode storyNode in storySettingsNodes)
                        {
                            UserStorySetting storySetting = new UserStorySetting();
                            storySetting.storyID = storyNode.Attributes["storyID"].Value;
                            storySetting.chapter = int.Parse(storyNode.Attributes["chapter"].Value);
                            userSettings.storySettings.AddLast(storySetting);
                        }
                    }
                    catch
                    {
                        throw new CustomExceptions.ErrorParsingUserSettingsException();
                    }
                }
                else
                {
                    // If only one language is available, set the language to that
                    if (progSettings.languages.Count == 1)
                        userSettings.language = progSettings.languages.First.Value.languageCode;
                }

                // Loaded once the language is known and before the window is created, because
                // Initialise needs the translated window title.
                miscTranslations = GetMiscTranslations();

                string[] storyFiles;
                try
                {
                    // Searches the stories folder and its subfolders. The EndsWith check drops
                    // names the wildcard can also return, such as extensions that only start with
                    // "xml".
                    storyFiles = Directory.GetFiles("stories", "*.story.xml", SearchOption.AllDirectories);
                    basicStoryInformation = new LinkedList<Story>();
                    foreach (string storyFile in storyFiles)
                    {
                        if (storyFile.EndsWith(".story.xml"))
                        {
                            XmlDocument storyXml = new XmlDocument();
                            storyXml.Load(storyFile);
                            XmlNodeList storyNode = storyXml.GetElementsByTagName("story");
                            // The story's names come from its translation file in the user's
                            // language, or otherwise in the language named by originalLanguageID.
                            XmlNodeList translations = GetStoryTranslation(storyFile, storyNode.Item(0).Attributes["originalLanguageID"].Value);

                            Story newStory = new Story();
                            FileInfo fi = new FileInfo(storyFile);
                            // Ten characters are removed from the end of the file name, so
                            // "Main.story.xml" gives the ID "Main".
                            newStory.storyID = fi.Name.Substring(0, fi.Name.Length - 10); // Remove ".story.xml"
                            newStory.fullPath = fi.DirectoryName;
                            newStory.name = GetTranslationText(translations, storyNode.Item(0).Attributes["nameTextID"].Value);
                            // Each new story is checked against those already loaded; a repeated
                            // ID or translated name anywhere under stories stops startup.
                            foreach (Story s in basicStoryInformation)
                            {
                                if (s.storyID == newStory.storyID)
                                    throw new CustomExceptions.DuplicateStoryIDException();
                                if (s.name == newStory.name)
                                    throw new CustomExceptions.DuplicateStoryNameException();
                            }
                            newStory.chapters = new LinkedList<string>();
                            XmlNodeList chapterNodes = storyXml.GetElementsByTagName("chapter");
                            foreach (XmlNode chapter in chapterNodes)
                            {
                                newStory.chapters.AddLast(GetTranslationText(translations, chapter.Attributes["nameTextID"].Value));
                            }
                            // Putting "Main" first makes it list item 0 whatever order the files
                            // were found in.
                            if (newStory.storyID == "Main")
                                basicStoryInformation.AddFirst(newStory);
                            else
                                basicStoryInformation.AddLast(newStory);

                            // Every loaded story ends up with a progress entry; a story seen for
                            // the first time starts at chapter 1.
                            bool matchingStory = false;
                            foreach (UserStorySetting userStory in userSettings.storySettings)
                            {
                                if (userStory.storyID == newStory.storyID)
                                {
                                    matchingStory = true;
                                    break;
                                }
                            }
                            if (!matchingStory)
                            {
                                UserStorySetting newUserStory = new UserStorySetting();
                                newUserStory.storyID = newStory.storyID;
                                newUserStory.chapter = 1;
                                userSettings.storySettings.AddLast(newUserStory);
                            }
                        }
                    }
                }
                catch (CustomExceptions.CustomException ex)
                {
                    throw ex;
                }
                catch
                {
                    throw new CustomExceptions.ErrorParsingStoriesException();
                }

                // Plugins come from Plugins.cfg, no configuration file is given, and the engine
                // log goes to application.log.
                mRoot = new Root("Plugins.cfg", "", "application.log");

                // Registers the resource locations now; the groups are only initialised after the
                // render window exists.
                SetupResources("resources.cfg");

                Mogre.RenderSystemList renderers = mRoot.GetAvailableRenderers();
                Mogre.RenderSystem selectedRenderSystem = null;
                // Only the Direct3D9 render system is accepted; without it startup throws
                // UnableToFindRenderingSystem.
                foreach (Mogre.RenderSystem renderer in renderers)
                {
                    if (renderer.Name == "Direct3D9 Rendering Subsystem")
                    {
                        selectedRenderSystem = renderer;
                        break;
                    }
                }
                if (selectedRenderSystem == null)
                    throw new CustomExceptions.UnableToFindRenderingSystem();

                mRoot.SetRenderSystem(selectedRenderSystem);
                // Fills the device, mode and antialiasing lists and brings the user settings and
                // the driver options into agreement before the dialog shows them.
                RefreshAvailableOptions();

                // Load launch setup form
                using (LaunchForm launchForm = new LaunchForm(this))
                {
                    // Fills the device list and selects the saved device; when no entry matches,
                    // the selection is left as it is.
                    int itemNumber = 0;
                    int? newSelectedIndex = null;
                    ComboBox displayDevices = (ComboBox)launchForm.Controls["displayDevices"];
                    foreach (string videoDevice in availableVideoDevices)
                    {
                        displayDevices.Items.Add(videoDevice);
                        if (videoDevice == userSettings.videoDevice)
                            newSelectedIndex = itemNumber;
                        itemNumber++;
                    }
                    if (newSelectedIndex != null)
                        displayDevices.SelectedIndex = (int)newSelectedIndex;
                    UpdateForm(launchForm);
                    CheckBox fs = (CheckBox)launchForm.Controls["fullscreen"];
                    if (userSettings.fullscreen)
                        fs.Checked = true;
                    else
                        fs.Checked = false;
                    // Full screen and VSync go to the render system now, so they hold even if the
                    // user leaves the check boxes alone.
                    SetOption("Full Screen", userSettings.fullscreen ? "Yes" : "No");
                    CheckBox vsync = (CheckBox)launchForm.Controls["vsync"];
                    if (userSettings.vSync)
                        vsync.Checked = true;
                    else
                        vsync.Checked = false;
                    SetOption("VSync", userSettings.vSync ? "Yes" : "No");
                    ComboBox soundSetting = (ComboBox)launchForm.Controls["soundSettings"];
                    // Combo positions are 0 Hardware, 1 Software and 2 HardwareAlternate, the same
                    // mapping SetSoundSettings reads back.
                    if (userSettings.soundSettings == SoundSettings.Software)
                        soundSetting.SelectedIndex = 1;
                    else if (userSettings.soundSettings == SoundSettings.HardwareAlternate)
                        soundSetting.SelectedIndex = 2;
                    else
                        soundSetting.SelectedIndex = 0;
                    // Switched on only after every control holds its starting value.
                    launchForm.RespondToEvents = true;
                    launchForm.ShowDialog();
                    // Any result other than OK ends startup with mRoot null, so Start renders
                    // nothing and Main just disposes.
                    if (launchForm.DialogResult != DialogResult.OK)
                    {
                        mRoot.Dispose();
                        mRoot = null;
                        return;
                    }
                }

                // Initialise creates the window from the options set through the dialog, with the
                // title taken from the misc translations.
                mRenderWindow = mRoot.Initialise(true, GetMiscTranslationText("windowTitle"));
                // Sets anisotropic minification, magnification and mip filtering on texture unit
                // 0.
                mRoot.RenderSystem._setTextureUnitFiltering(0, FilterOptions.FO_ANISOTROPIC, FilterOptions.FO_ANISOTROPIC, FilterOptions.FO_ANISOTROPIC);
                mSceneManager = mRoot.CreateSceneManager((ushort)SceneType.ST_EXTERIOR_CLOSE, "SceneManager");
                // Stencil shadows are set up only when enabled at start; ChangeShadows switches
                // them later with the same values.
                if (userSettings.shadows)
                {
                    mSceneManager.SetShadowTechnique(ShadowTechnique.SHADOWTYPE_STENCIL_ADDITIVE);
                    mSceneManager.SetShadowFarDistance(40000);
                    mSceneManager.SetShadowColour(Color.FromArgb(200, 200, 200));
                }
                mCamera = mSceneManager.CreateCamera("MainCamera");
                mCamera.SetPosition(0.0f, 0.0f, 0.0f);
                mCamera.LookAt = new Math3D.Vector3(0.0f, 0.0f, -1.0f);
                // Clip distances for the menu and levels; DisplayTitleScreen narrows them and
                // FreshSceneManager sets them again.
                mCamera.NearClipDistance = 5;
                mCamera.FarClipDistance = 40000;

                mViewport = mRenderWindow.AddViewport(mCamera);
                mViewport.BackgroundColor = Color.Black;

                // The aspect ratio follows the viewport, for example 1024 by 768 gives 1.333.
                mCamera.AspectRatio = (float)mViewport.ActualWidth / (float)mViewport.ActualHeight;

                // "UseShaders" and "Default" are material schemes, so the same materials render
                // with or without shader techniques.
                if (userSettings.shaders)
                    mViewport.setMaterialScheme("UseShaders");
                else
                    mViewport.setMaterialScheme("Default");

                // Resource groups are initialised only here, after the render system and window
                // exist.
                ResourceGroupManager.getSingleton().initialiseAllResourceGroups();

                MaterialManager.Instance.SetDefaultTextureFiltering(TextureFilterOptions.TFO_BILINEAR);
                MaterialManager.Instance.SetDefaultAnisotropy(1);
                TextureManager.Instance.SetDefaultNumMipmaps(5);

                // Routes the engine's frame and input events to the methods of this class.
                mEventHandler = new Mogre.EventHandler(mRoot, mRenderWindow);
                mEventHandler.SubscribeEvents();
                mEventHandler.FrameStarted += FrameStarted;
                mEventHandler.FrameEnded += FrameEnded;
                mEventHandler.KeyClicked += KeyClicked;
                mEventHandler.MouseMoved += mEventHandler_MouseMoved;
                mEventHandler.KeyPressed += mEventHandler_KeyPressed;
                mEventHandler.KeyReleased += mEventHandler_KeyReleased;
                mEventHandler.MousePressed += mEventHandler_MousePressed;
                mEventHandler.MouseReleased += mEventHandler_MouseReleased;
                mEventHandler.MouseDragged += mEventHandler_MouseDragged;

                inputEvents = new LinkedList<InputEvent>();

                // Music volume is kept on a 0 to 10 scale and passed on divided by 10, so 7
                // becomes 0.7.
                soundController = new RaltaRio.Sound.SoundController(userSettings.soundSettings);
                soundController.SetMusicVolume((float)userSettings.musicVolume / 10);

                // The GUI receives height over width, the inverse of the camera aspect ratio, for
                // example 0.75 for 1024 by 768.
                gui = new GUI2(OverlayManager.Instance, mRenderWindow, progSettings, this, (float)mViewport.ActualHeight / (float)mViewport.ActualWidth);
                // The GUI starts fully covered, so the first scene fades in as fadeLevel drops
                // from 1.
                gui.fadeContainer.Alpha = fadeLevel;
                gui.fadeOverlay.Show();

                world = new ODE.World();
                space = new Space();
                // Gravity points down the Y axis. Sleeping bodies are switched off automatically,
                // and FreshSceneManager sets the thresholds for that.
                world.Gravity = new Microsoft.DirectX.Vector3(0.0f, -32.1768f, 0.0f);
                world.AutoDisable = true;
                collider = new DefaultCollider(world);
                // Every pair of touching geoms in the space goes through NearCallback to the
                // DefaultCollider, which builds the contact joints.
                space.Collider = new CollisionDelegate(this.NearCallback);

                // The story and chapter are copied even when testing is off; a test start goes
                // straight to the loading screen and skips the title and menu.
                testingLevel = userSettings.testLevel;
                currentStoryID = userSettings.testLevelStoryID;
                currentChapter = userSettings.testLevelNumber;

                if (testingLevel)
                {
                    currentState = DCState.EnteringLevelTest;
                    LoadingScreen();
                }
                else if (displayOpeningLogo)
                {
                    DisplayTitleScreen();
                    soundController.PlayMusic("sound\\opening_tune.ogg", false);
                }
                else
                    LoadMenu();
            }
            catch (Exception ex)
            {
                // Releases whatever was already built before the exception reaches Main.
                Dispose();
                throw ex;
            }
        }
        /// <summary>
        /// Checks a saved registration file or asks for one. If JOTDR_KEY.xml cannot be loaded, a
        /// form collects the key text; the hex-encoded name and the signature are pulled out,
        /// verified, saved in plain form and confirmed in a message. Otherwise the stored name and
        /// key are read and verified. Each failure ends in a custom exception.
        /// </summary>
        void ValidateKey()
        {
            XmlDocument document = new XmlDocument();
            try
            {
                document.Load("JOTDR_KEY.xml");
            }
            catch
            {
                using (RaltaRio.JOTDR.RegistrationKeyForm form = new RegistrationKeyForm())
                {
                    form.ShowDialog();
                    if (form.DialogResult != DialogResult.OK)
                        throw new CustomExceptions.NoKeyException();

                    // Every line break, space and tab is removed. This cannot change the name,
                    // because the name is carried as hex digits.
                    string entry = form.GetValue();
                    entry = entry.Replace("\r", "");
                    entry = entry.Replace("\n", "");
                    entry = entry.Replace(" ", "");
                    entry = entry.Replace("\t", "");
                    if (entry.Length == 0)
                        throw new CustomExceptions.UnableToVerifyKeyException();
                    // Both tags must be present with the closing one after the opening one; text
                    // around them is dropped.
                    int startIndex = entry.IndexOf("<JOTDR_KEY>");
                    if (startIndex == -1)
                        throw new CustomExceptions.UnableToVerifyKeyException();
                    int endIndex = entry.IndexOf("</JOTDR_KEY>");
                    if (endIndex == -1 || endIndex < startIndex)
                        throw new CustomExceptions.UnableToVerifyKeyException();
                    // The length runs to the end of the closing tag: with the opening tag at 3 and
                    // the closing tag at 50, 59 characters are kept, ending at 62.
                    entry = entry.Substring(startIndex, endIndex - startIndex + 12); // 12 = length("</JOTDR_KEY>")
                    XmlDocument document2 = new XmlDocument();
                    document2.LoadXml(entry);
                    try
                    {
                        XmlNodeList registeredTo = document2.GetElementsByTagName("EncodedName");
                        string encodedName = registeredTo[0].FirstChild.Value;

                        XmlNodeList keyFromFile = document2.GetElementsByTagName("Key");
                        string key = keyFromFile[0].FirstChild.Value;

                        // The name is hex of UTF-16 bytes, two digits per byte, so an odd length
                        // cannot be valid. For example "4100" gives the bytes 0x41 and 0x00, which
                        // decode as "A".
                        if (encodedName.Length % 2 != 0)
                            throw new CustomExceptions.ErrorParsingKeyFileException();
                        byte[] encodedNameBytes = new byte[encodedName.Length / 2];
                        for (int i = 0; i < encodedName.Length; i += 2)
                            encodedNameBytes[i / 2] = Convert.ToByte(encodedName.Substring(i, 2), 16);
                        UnicodeEncoding encoding = new UnicodeEncoding();
                        string name = encoding.GetString(encodedNameBytes);

                        // The signature must verify before anything is saved, so a rejected key
                        // never reaches the file.
                        CompareNameAndSignature(name, key);
                        SaveRegistrationKey(name, key);
                        MessageBox.Show("Registered to: " + name, "Journeys of the Dragon Rider");
                    }
                    catch (CustomExceptions.ErrorSavingRegistrationKeyException ex)
                    {
                        throw ex;
                    }
                    catch (CustomExceptions.NameInKeyTooShortException ex)
                    {
                        throw ex;
                    }
                    catch (CustomExceptions.ErrorParsingKeyFileException ex)
                    {
                        throw ex;
                    }
                    catch (CustomExceptions.UnableToVerifyKeyException ex)
                    {
                        throw ex;
                    }
                    catch
                    {
                        throw new CustomExceptions.ErrorParsingKeyFileException();
                    }
                    return;
                }
            }
            // The stored file holds the name as plain text under RegisteredTo, the form
            // SaveRegistrationKey writes.
            string name2;
            string key2;
            try
            {
                XmlNodeList registeredTo = document.GetElementsByTagName("RegisteredTo");
                name2 = registeredTo[0].FirstChild.Value;

                XmlNodeList keyFromFile = document.GetElementsByTagName("Key");
                key2 = keyFromFile[0].FirstChild.Value;
            }
            catch
            {
                throw new CustomExceptions.ErrorParsingKeyFileException();
            }

            CompareNameAndSignature(name2, key2);
        }
        /// <summary>
        /// Needs a name of at least five characters. The key's hex pairs become signature bytes,
        /// and DSA verifies them against the UTF-16 bytes of the name using the embedded public
        /// key. A mismatch throws UnableToVerifyKeyException.
        /// </summary>
        void CompareNameAndSignature(string name, string key)
        {
            if (name.Length < 5)
                throw new CustomExceptions.NameInKeyTooShortException();
            DSACryptoServiceProvider dsa = new DSACryptoServiceProvider();

            // Mono xml parser doesn't like "-n" in base64, but it works fine if I change it to "+n"
            string publicKeyFixed = publicKey.Replace("U-n", "U+n");

            dsa.FromXmlString(publicKeyFixed);
            if (key.Length % 2 != 0)
                throw new CustomExceptions.ErrorParsingKeyFileException();
            // Same hex decoding as for the name: an even length is needed and each pair of digits
            // becomes one byte.
            byte[] keyBytes = new byte[key.Length / 2];
            for (int i = 0; i < key.Length; i += 2)
                keyBytes[i / 2] = Convert.ToByte(key.Substring(i, 2), 16);
            UnicodeEncoding ByteConverter = new UnicodeEncoding();
            if (!dsa.VerifyData(ByteConverter.GetBytes(name), keyBytes))
                throw new CustomExceptions.UnableToVerifyKeyException();
        }
        /// <summary>
        /// Writes the name in plain text under RegisteredTo and the signature under Key, in the
        /// layout the saved-file branch of ValidateKey reads. A write failure becomes
        /// ErrorSavingRegistrationKeyException.
        /// </summary>
        void SaveRegistrationKey(string name, string key)
        {
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-16", null));
            XmlNode nodeJOTDR_KEY = document.CreateNode(XmlNodeType.Element, "JOTDR_KEY", null);
            document.AppendChild(nodeJOTDR_KEY);
            XmlNode registeredTo = document.CreateNode(XmlNodeType.Element, "RegisteredTo", null);
            XmlText registeredToText = document.CreateTextNode(name);
            registeredTo.AppendChild(registeredToText);
            nodeJOTDR_KEY.AppendChild(registeredTo);

            XmlNode keyToStore = document.CreateNode(XmlNodeType.Element, "Key", null);
            XmlText keyToStoreText = document.CreateTextNode(key);
            keyToStore.AppendChild(keyToStoreText);
            nodeJOTDR_KEY.AppendChild(keyToStore);
            try
            {
                document.Save("JOTDR_KEY.xml");
            }
            catch
            {
                throw new CustomExceptions.ErrorSavingRegistrationKeyException();
            }
        }

        /// <summary>
        /// Finds the installed languages from files named ProgramText.&lt;code&gt;.xml in the
        /// working folder. The code is taken from the file name, and the display name from the text
        /// entry whose textID is languageName. It throws NoLanguagesDefinedException when none are
        /// found, and turns other errors into ErrorLoadingProgramTranslationException.
        /// </summary>
        void FillInLanguages()
        {
            try
            {
                string[] files = Directory.GetFiles(".", "ProgramText.*.xml", SearchOption.TopDirectoryOnly);
                foreach (string file in files)
                {
                    if (file.EndsWith(".xml"))
                    {
                        string fileName;
                        // Removes a leading "./" so the fixed offsets below apply, for example
                        // "./ProgramText.english.xml" becomes "ProgramText.english.xml".
                        if (file.StartsWith("." + Path.DirectorySeparatorChar))
                            fileName = file.Substring(2);
                        else
                            fileName = file;
                        // Sixteen characters are exactly "ProgramText..xml", so a name that short
                        // has no code; the loop ends there.
                        if (fileName.Length <= 16) // length("ProgramText..xml")
                            break;
                        XmlDocument textDocument = new XmlDocument();
                        textDocument.Load(file);
                        XmlNodeList textNodes = textDocument.GetElementsByTagName("text");
                        string languageName = null;
                        foreach (XmlNode node in textNodes)
                        {
                            if (node.Attributes["textID"].Value == "languageName")
                            {
                                languageName = node.FirstChild.Value;
                                break;
                            }
                        }
                        // A file without a languageName entry, or with an empty one, also ends the
                        // loop.
                        if (languageName == null || languageName == "")
                            break;
                        // 12 = length("ProgramText.")
                        string languageCode = fileName.Substring(12, fileName.Length - 16);
                        progSettings.languages.AddLast(new Language(languageCode, languageName));
                    }
                }
                if (progSettings.languages.Count == 0)
                    throw new RaltaRio.CustomExceptions.NoLanguagesDefinedException();
            }
            catch (CustomExceptions.CustomException ex)
            {
                throw ex;
            }
            catch
            {
                throw new RaltaRio.CustomExceptions.ErrorLoadingProgramTranslationException();
            }
        }

        /// <summary>
        /// Returns the folder of the story with this ID; an unknown ID throws
        /// UnableToFindStoryException.
        /// </summary>
        public string GetStoryPath(string storyID)
        {
            foreach (Story story in basicStoryInformation)
                if (story.storyID == storyID)
                    return story.fullPath;
            throw new CustomExceptions.UnableToFindStoryException();
        }
        /// <summary>
        /// Builds the translation name by replacing the trailing "xml" of the story file with the
        /// language code plus ".xml", so "Main.story.xml" in french becomes
        /// "Main.story.french.xml". The user's language is tried first, then originalLanguageID;
        /// with neither file present, or a load error, it throws
        /// ErrorLoadingStoryTranslationException. With no language set, the first name becomes
        /// "Main.story..xml".
        /// </summary>
        public XmlNodeList GetStoryTranslation(string storyFile, string originalLanguageID)
        {
            try
            {
                string translationFile;
                translationFile = storyFile.Substring(0, storyFile.Length - 3) + userSettings.language + ".xml"; // 3 = length("xml")
                if (File.Exists(translationFile))
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(translationFile);
                    return document.GetElementsByTagName("text");
                }
                translationFile = storyFile.Substring(0, storyFile.Length - 3) + originalLanguageID + ".xml";
                if (File.Exists(translationFile))
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(translationFile);
                    return document.GetElementsByTagName("text");
                }
            }
            catch
            {
                throw new CustomExceptions.ErrorLoadingStoryTranslationException();
            }
            throw new CustomExceptions.ErrorLoadingStoryTranslationException();
        }
        /// <summary>
        /// Loads the program texts in the user's language, or otherwise ProgramText.english.xml. It
        /// throws when neither file exists, and wraps load errors as
        /// ErrorLoadingProgramTranslationException.
        /// </summary>
        public XmlNodeList GetMiscTranslations()
        {
            try
            {
                string translationFile;
                if (userSettings.language != null)
                {
                    translationFile = "ProgramText." + userSettings.language + ".xml";
                    if (File.Exists(translationFile))
                    {
                        XmlDocument document = new XmlDocument();
                        document.Load(translationFile);
                        return document.GetElementsByTagName("text");
                    }
                }
                translationFile = "ProgramText.english.xml";
                if (File.Exists(translationFile))
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(translationFile);
                    return document.GetElementsByTagName("text");
                }
            }
            catch
            {
                throw new CustomExceptions.ErrorLoadingProgramTranslationException();
            }
            throw new CustomExceptions.UnableToFindMiscellaneousTranslationsException();
        }
        public static string GetMiscTranslationText(string textID)
        {
            return GetTranslationText(miscTranslations, textID);
        }
        /// <summary>
        /// Linear search for the first text node with the given textID. A missing ID gives an empty
        /// string instead of an error, so a missing entry shows as blank text.
        /// </summary>
        public static string GetTranslationText(XmlNodeList textNodes, string textID)
        {
            foreach (XmlNode textnode in textNodes)
            {
                if (textnode.Attributes["textID"].Value == textID)
                {
                    return textnode.FirstChild.Value;
                }
            }
            return String.Empty;
        }
        /// <summary>
        /// Reads the driver's Rendering Device, Video Mode and Anti aliasing options and throws if
        /// any is absent. For each one, a saved value is kept and pushed to the driver only if the
        /// driver lists it; otherwise the driver's current value is copied into the settings. The
        /// device is settled first, and the option map is scanned again afterwards for mode and
        /// antialiasing.
        /// </summary>
        public void RefreshAvailableOptions()
        {
            ConfigOptionMap options = mRoot.RenderSystem.GetConfigOptions();
            ConfigOption configVideoDevice = null;
            ConfigOption configVideoMode = null;
            ConfigOption configAntialiasing = null;

            uint numKeys = options.size();
            for(int index = 0; index < numKeys; index++)
            {
                if (options.getitemKey(index) == "Rendering Device")
                    configVideoDevice = options.getitemValue(index);
            }
            if (configVideoDevice == null)
                throw new CustomExceptions.UnableToFindVideoDeviceSettings();
            if (userSettings.videoDevice == null || !OptionAvailable(configVideoDevice, userSettings.videoDevice))
                userSettings.videoDevice = configVideoDevice.currentValue;
            else
                configVideoDevice.currentValue = userSettings.videoDevice;
            FillInOptions(configVideoDevice, availableVideoDevices);

            for (int index = 0; index < numKeys; index++)
            {
                if (options.getitemKey(index) == "Video Mode")
                    configVideoMode = options.getitemValue(index);
                else if (options.getitemKey(index) == "Anti aliasing")
                    configAntialiasing = options.getitemValue(index);
            }
            if (configVideoMode == null)
                throw new CustomExceptions.UnableToFindVideoModeSettings();
            if (configAntialiasing == null)
                throw new CustomExceptions.UnableToFindAntialiasingSettings();
            // An unsaved or unavailable mode falls back to 1024 x 768 at 32-bit colour when
            // offered, and otherwise to the driver's current mode.
            if (userSettings.videoMode == null || !OptionAvailable(configVideoMode, userSettings.videoMode))
            {
                if (OptionAvailable(configVideoMode, "1024 x 768 @ 32-bit colour"))
                {
                    userSettings.videoMode = "1024 x 768 @ 32-bit colour";
                    configVideoMode.currentValue = userSettings.videoMode;
                }
                else
                    userSettings.videoMode = configVideoMode.currentValue;
            }
            else
                configVideoMode.currentValue = userSettings.videoMode;
            if (userSettings.antialiasing == null || !OptionAvailable(configAntialiasing, userSettings.antialiasing))
                userSettings.antialiasing = configAntialiasing.currentValue;
            else
                configAntialiasing.currentValue = userSettings.antialiasing;

            FillInOptions(configVideoMode, availableVideoModes);
            FillInOptions(configAntialiasing, availableAntialiasingOptions);
        }
        /// <summary>
        /// Exact, case-sensitive match against the values the driver offers.
        /// </summary>
        bool OptionAvailable(ConfigOption configOption, string value)
        {
            foreach (string possibleValue in configOption.possibleValues)
            {
                if (possibleValue == value)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Clears first, so calling it again replaces the list rather than adding to it.
        /// </summary>
        void FillInOptions(ConfigOption configOption, LinkedList<string> listToFillIn)
        {
			listToFillIn.Clear();
            foreach (string possibleValue in configOption.possibleValues)
            {
                listToFillIn.AddLast(possibleValue);
            }
        }
        /// <summary>
        /// Refills the mode and antialiasing combos from the current lists and selects the entry
        /// equal to the saved setting. Clearing the items removes the old selection, so when
        /// nothing matches, no entry is selected.
        /// </summary>
        public void UpdateForm(LaunchForm launchForm)
        {
            int itemNumber = 0;
            int? newSelectedIndex = null;
            ComboBox videoModes = (ComboBox)launchForm.Controls["videoModes"];
            videoModes.Items.Clear();
            foreach (string videoMode in availableVideoModes)
            {
                videoModes.Items.Add(videoMode);
                if (videoMode == userSettings.videoMode)
                    newSelectedIndex = itemNumber;
                itemNumber++;
            }
            if (newSelectedIndex != null)
                videoModes.SelectedIndex = (int)newSelectedIndex;
            
            itemNumber = 0;
            newSelectedIndex = null;
            ComboBox antialiasingOptions = (ComboBox)launchForm.Controls["antialiasing"];
            antialiasingOptions.Items.Clear();
            foreach (string antialiasingOption in availableAntialiasingOptions)
            {
                antialiasingOptions.Items.Add(antialiasingOption);
                if (antialiasingOption == userSettings.antialiasing)
                    newSelectedIndex = itemNumber;
                itemNumber++;
            }
            if (newSelectedIndex != null)
                antialiasingOptions.SelectedIndex = (int)newSelectedIndex;
        }
        /// <summary>
        /// Passes the option straight to the render system's configuration; it takes effect when
        /// the window is created.
        /// </summary>
        public void SetOption(string optionName, string value)
        {
            mRoot.RenderSystem.SetConfigOption(optionName, value);
        }
        /// <summary>
        /// Converts a combo index into a sound setting: 1 Software, 2 HardwareAlternate, and any
        /// other index Hardware.
        /// </summary>
        public void SetSoundSettings(int soundSettingsIndex)
        {
            if (soundSettingsIndex == 1)
                userSettings.soundSettings = SoundSettings.Software;
            else if (soundSettingsIndex == 2)
                userSettings.soundSettings = SoundSettings.HardwareAlternate;
            else
                userSettings.soundSettings = SoundSettings.Hardware;
        }

        /// <summary>
        /// Builds the character and backdrop scenes and opens the language chooser when no language
        /// is set, or the main menu otherwise. The menu music then plays looped at full volume. The
        /// entities it creates have fixed names, so it needs a fresh or cleared scene.
        /// </summary>
        public void LoadMenu()
        {
            gui.guiSystem.ShowMouse();

            LoadCharacterSelect3d();
            LoadMenuBackdrop();

            if (userSettings.language == null)
            {
                gui.languageOverlay.Show();
                currentState = DCState.ChooseLanguageFirstUse;
            }
            else
            {
                gui.mainOverlay.Show();
                currentState = DCState.MainMenu;
            }

            soundController.SetVolume(1.0f, null, null);
            soundController.PlayMusic("sound\\menu_music.ogg", true);
        }

        /// <summary>
        /// Every geom added by a level is recorded here, so FreshSceneManager can take them all out
        /// of the collision space.
        /// </summary>
        LinkedList<Geom> odeGeoms = new LinkedList<Geom>();
        public void AddGeom(Geom geom)
        {
            odeGeoms.AddLast(geom);
        }
        public void RemoveGeom(Geom geom)
        {
            odeGeoms.Remove(geom);
        }

        /// <summary>
        /// Static holder for the two characters. It is not attached to the scene root but handed to
        /// the GUI's 3D list, and the menu callbacks move it to z -40 while a character is being
        /// chosen and back to z 50 otherwise.
        /// </summary>
        public static SceneNode characterSelectSceneNode;

        /// <summary>
        /// Creates the male and female models side by side, 12 units apart, with their Menu
        /// animations looping, plus a point light. It sets the ambient light to black and gives the
        /// node to the GUI.
        /// </summary>
        public void LoadCharacterSelect3d()
        {
            // Load characters
            Mogre.Entity ent = mSceneManager.CreateEntity("male_character", "male.mesh");
            Mogre.Entity ent2 = mSceneManager.CreateEntity("female_character", "female.mesh");
            characterSelectSceneNode = new SceneNode(mSceneManager);
            characterSelectSceneNode.SetPosition(0, 0, 50);
            SceneNode childSceneNode1 = characterSelectSceneNode.CreateChildSceneNode(new Vector3(-6, -10, 0));
            childSceneNode1.SetScale(0.95f, 0.95f, 0.95f);
            childSceneNode1.AttachObject(ent);
            maleAnimation = ent.GetAnimationState("Menu");
            maleAnimation.Loop = true;
            maleAnimation.Enabled = true;
            SceneNode childSceneNode2 = characterSelectSceneNode.CreateChildSceneNode(new Vector3(6, -10, 0));
            childSceneNode2.AttachObject(ent2);
            femaleAnimation = ent2.GetAnimationState("Menu");
            femaleAnimation.Loop = true;
            femaleAnimation.Enabled = true;

            // Add light
            Mogre.Light newlight = mSceneManager.CreateLight("character_light");
            newlight.SetLightType(Light.LightTypes.LT_POINT);
            newlight.SetDiffuseColour(Color.FromArgb(100, 100, 100));
            newlight.SetSpecularColour(Color.FromArgb(150, 150, 150));
            newlight.SetPosition(0.0f, 50.0f, 0.0f);
            mSceneManager.SetAmbientLight(Color.FromArgb(0, 0, 0));

            gui.guiSystem.Add3d(characterSelectSceneNode);
        }

        SceneNode menuBackdropSceneNode;

        /// <summary>
        /// Creates the dragon backdrop and its light, and resets the motion FrameStarted applies:
        /// yaw starting at -160 degrees, pitch 0, heading downward. Its entity and light names are
        /// fixed, like those in LoadCharacterSelect3d.
        /// </summary>
        public void LoadMenuBackdrop()
        {
            Mogre.Entity ent = mSceneManager.CreateEntity("menu_backdrop", "dragon_menu.mesh");
            AnimationState animationState = ent.GetAnimationState("MenuPose");
            animationState.Enabled = true;
            backdropRotation = -160.0f; //180 - 20
            backdropPitch = 0.0f;
            backdropDirection = -1.0f;
            menuBackdropSceneNode = mSceneManager.GetRootSceneNode().CreateChildSceneNode();
            menuBackdropSceneNode.SetPosition(0, 0, -100);
            menuBackdropSceneNode.SetOrientation(Math3D.Quaternion.FromAngleDegreeAxis(backdropRotation, Vector3.UnitY));
            SceneNode childSceneNode = menuBackdropSceneNode.CreateChildSceneNode();
            childSceneNode.SetPosition(0, 0, 5);
            childSceneNode.SetScale(2, 2, 2);
            childSceneNode.AttachObject(ent);

            // Add light
            Mogre.Light newlight = mSceneManager.CreateLight("menu_backdrop_light");
            newlight.SetLightType(Light.LightTypes.LT_POINT);
            newlight.SetDiffuseColour(Color.FromArgb(255, 255, 255));
            newlight.SetSpecularColour(Color.FromArgb(255, 255, 255));
            newlight.SetPosition(0.0f, 15.0f, 10.0f);
        }

        SceneNode openingTitleCameraNode;
        AnimationState cameraAnimationState;
        AnimationState cameraAnimationStateLookAt;

        /// <summary>
        /// Puts the logo at z -25 and flies the camera past it along a 15 second spline with keys
        /// at 0, 5, 10 and 15 seconds. The camera moves from (-5, 19, -15) through (-2.5, 9.5, -5)
        /// and (2.5, -9.5, -5) to (5, -19, -15), rolling from 7.5 to -7.5 degrees. Neither
        /// animation loops; FrameStarted advances both while the state is OpeningScreen.
        /// </summary>
        public void DisplayTitleScreen()
        {
            Entity entity = mSceneManager.CreateEntity("title_object", "logo.mesh");

            SceneNode titleObjectNode = mSceneManager.GetRootSceneNode().CreateChildSceneNode("overlaytest");
            titleObjectNode.SetPosition(0.0f, 0.0f, -25.0f);
            titleObjectNode.AttachObject(entity);

            Light light = mSceneManager.CreateLight("title_light");
            light.SetLightType(Light.LightTypes.LT_POINT);
            light.SetDiffuseColour(Color.FromArgb(50, 50, 100));
            light.SetSpecularColour(Color.FromArgb(100, 100, 200));
            light.SetPosition(-30.0f, 30.0f, -23.0f);

            mSceneManager.SetAmbientLight(Color.FromArgb(100, 100, 100));

            openingTitleCameraNode = mSceneManager.GetRootSceneNode().CreateChildSceneNode();
            openingTitleCameraNode.AttachObject(mCamera);

            SceneNode targetSceneNode = mSceneManager.GetRootSceneNode().CreateChildSceneNode();
            // Auto-tracking turns the camera node toward the target node every frame, and all the
            // target's keys sit at the logo, so the camera keeps looking at it.
            openingTitleCameraNode.SetAutoTracking(true, targetSceneNode, new Math3D.Vector3(0, 0, -1));

            Animation anim = mSceneManager.CreateAnimation("CameraAnim", 15f);
            Animation animLookAt = mSceneManager.CreateAnimation("CameraAnimLookAt", 15f);
            anim.SetInterpolationMode(Animation.InterpolationMode.IM_SPLINE);
            animLookAt.SetInterpolationMode(Animation.InterpolationMode.IM_SPLINE);

            NodeAnimationTrack track = anim.CreateNodeTrack(0, openingTitleCameraNode);
            NodeAnimationTrack trackLookAt = animLookAt.CreateNodeTrack(0, targetSceneNode);

            TransformKeyFrame key = track.createNodeKeyFrame(0);
            key.SetTranslate(new Vector3(-5, 19, -15));
            key.SetRotation(Math3D.Quaternion.FromAngleAxis(new Degree(7.5f).ValueRadians(), Vector3.NegativeUnitZ));
            key = trackLookAt.createNodeKeyFrame(0);
            key.SetTranslate(new Vector3(0, 0, -25));

            key = track.createNodeKeyFrame(5);
            key.SetTranslate(new Vector3(-2.5f, 9.5f, -5));
            key.SetRotation(Math3D.Quaternion.FromAngleAxis(new Degree(3.75f).ValueRadians(), Vector3.NegativeUnitZ));
            key = trackLookAt.createNodeKeyFrame(5);
            key.SetTranslate(new Vector3(0, 0, -25));

            key = track.createNodeKeyFrame(10);
            key.SetTranslate(new Vector3(2.5f, -9.5f, -5));
            key.SetRotation(Math3D.Quaternion.FromAngleAxis(new Degree(-3.75f).ValueRadians(), Vector3.NegativeUnitZ));
            key = trackLookAt.createNodeKeyFrame(10);
            key.SetTranslate(new Vector3(0, 0, -25));

            key = track.createNodeKeyFrame(15);
            key.SetTranslate(new Vector3(5, -19, -15));
            key.SetRotation(Math3D.Quaternion.FromAngleAxis(new Degree(-7.5f).ValueRadians(), Vector3.NegativeUnitZ));
            key = trackLookAt.createNodeKeyFrame(15);
            key.SetTranslate(new Vector3(0, 0, -25));

            cameraAnimationState = mSceneManager.CreateAnimationState("CameraAnim");
            cameraAnimationStateLookAt = mSceneManager.CreateAnimationState("CameraAnimLookAt");
            cameraAnimationState.Loop = false;
            cameraAnimationStateLookAt.Loop = false;
            cameraAnimationState.SetEnabled(true);
            cameraAnimationStateLookAt.SetEnabled(true);

            // Tighter clip planes for the small title scene; FreshSceneManager sets wider ones
            // later.
            mCamera.NearClipDistance = 0.1f;
            mCamera.FarClipDistance = 100;
        }

        /// <summary>
        /// Runs as a transition delegate once the title has faded out: it clears the title scene,
        /// builds the menu and starts the fade back in.
        /// </summary>
        private void LoadMenuFromLogo()
        {
            FreshSceneManager();
            LoadMenu();
            FadeIn();
            skipFrame = true;
        }

        /// <summary>
        /// Prepares an empty scene. It takes every recorded geom out of the space, resets the
        /// world's CFM and auto-disable settings (a body stops after 2 steps below 1 linear and 1
        /// angular velocity), drops the GUI's 3D nodes, clears the scene, removes the terrain
        /// material, unloads unreferenced textures and meshes, and resets the camera.
        /// </summary>
        public void FreshSceneManager()
        {
            foreach(Geom geom in odeGeoms)
            {
                space.Remove(geom);
            }
            odeGeoms.Clear();
            world.CFM = .001f;
            world.AutoDisable = true;
            world.AutoDisableLinearThreshold = 1;
            world.AutoDisableAngularThreshold = 1;
            world.AutoDisableSteps = 2;
            gui.guiSystem.RemoveAll3d();
            mSceneManager.ClearScene();

            Mogre.MaterialManager.GetSingleton().remove("SceneManager/Terrain");
            mRoot.TextureManager.unloadUnreferencedResources();
            mRoot.MeshManager.unloadUnreferencedResources();

            mCamera.SetPosition(0.0f, 0.0f, 0.0f);
            mCamera.LookAt = new Math3D.Vector3(0.0f, 0.0f, -1.0f);
            mCamera.NearClipDistance = 20;
            mCamera.FarClipDistance = 40000;
        }
        /// <summary>
        /// Called by the space for each pair of touching geoms; the joints it makes are cleared
        /// after every physics step in FrameStarted.
        /// </summary>
        private void NearCallback(ODE.Joints.ContactInfo[] contacts, Geom geomA, Geom geomB)
        {
            collider.Collide(contacts, geomA, geomB);
        }

        /// <summary>
        /// A drag is handled as a plain move, but, unlike MouseMoved, it is dropped during a locked
        /// transition.
        /// </summary>
        void mEventHandler_MouseDragged(MouseMotionEvent e)
        {
            if (lockTransition)
                return;

            mEventHandler_MouseMoved(e);
        }
        /// <summary>
        /// In game the release is queued with its raw button ID; elsewhere only left and right
        /// buttons reach the GUI.
        /// </summary>
        void mEventHandler_MouseReleased(MouseEvent e)
        {
            if (lockTransition)
                return;

            if (currentState == DCState.InGame)
            {
                inputEvents.AddLast(new MouseReleaseEvent((int)e.ButtonID));
            }
            else
            {
                switch (e.ButtonID)
                {
                    case (uint)MouseButtonID.MB_Left:
                        gui.guiSystem.NotifyMouseButtonUp(RaltaRio.GUI.MouseButton.Left);
                        break;
                    case (uint)MouseButtonID.MB_Right:
                        gui.guiSystem.NotifyMouseButtonUp(RaltaRio.GUI.MouseButton.Right);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// In game the press is queued and the method returns, so demo pages advance on a mouse
        /// press only in the menus.
        /// </summary>
        void mEventHandler_MousePressed(MouseEvent e)
        {
            if (lockTransition)
                return;

            if (currentState == DCState.InGame)
            {
                inputEvents.AddLast(new MousePressEvent((int)e.ButtonID));
                return;
            }
            else
            {
                switch (e.ButtonID)
                {
                    case (uint)MouseButtonID.MB_Left:
                        gui.guiSystem.NotifyMouseButtonDown(RaltaRio.GUI.MouseButton.Left);
                        break;
                    case (uint)MouseButtonID.MB_Right:
                        gui.guiSystem.NotifyMouseButtonDown(RaltaRio.GUI.MouseButton.Right);
                        break;
                    default:
                        break;
                }
            }
            if (currentDemoPage != null) // Must be after the above code so the text isn't missed when going from the last page to the game
                ExitDemoPage();
        }
        /// <summary>
        /// Key presses and releases follow the same rule as the mouse buttons: queued for the level
        /// in game, sent to the GUI otherwise.
        /// </summary>
        void mEventHandler_KeyReleased(KeyEvent e)
        {
            if (lockTransition)
                return;

            if (currentState == DCState.InGame)
            {
                inputEvents.AddLast(new KeyReleaseEvent(e.KeyChar, e.KeyCode));
            }
            else
            {
                gui.guiSystem.NotifyKeyUp(e.KeyChar, e.KeyCode);
            }
        }
        void mEventHandler_KeyPressed(KeyEvent e)
        {
            if (lockTransition)
                return;

            if (currentState == DCState.InGame)
            {
                inputEvents.AddLast(new KeyPressEvent(e.KeyChar, e.KeyCode));
            }
            else
            {
                gui.guiSystem.NotifyKeyDown(e.KeyChar, e.KeyCode);
            }
        }
        /// <summary>
        /// Passes relative motion, not absolute position, to either the level queue or the GUI
        /// cursor.
        /// </summary>
        void mEventHandler_MouseMoved(MouseMotionEvent e)
        {
            if (currentState == DCState.InGame)
            {
                inputEvents.AddLast(new MouseMoveEvent(e.DeltaX, e.DeltaY));
            }
            else
            {
                gui.guiSystem.NotifyMouseMove(e.DeltaX, e.DeltaY);
            }
        }

        /// <summary>
        /// Each part is released once and its field set to null, so a second call does nothing. The
        /// auto-created window is destroyed before the root is disposed.
        /// </summary>
        public void Dispose()
        {
            if (gui != null)
            {
                gui.guiSystem.Dispose();
                gui = null;
            }
            if (soundController != null)
            {
                soundController.CleanUp();
                soundController = null;
            }
            if (mRoot != null)
            {
                RenderWindow window = mRoot.GetAutoCreatedWindow();
                if (window != null)
                    window.Destroy();
                mRoot.Dispose();
                mRoot = null;
            }
        }

        /// <summary>
        /// Reads an INI-style resource list. Text after "#" is dropped, "[Name]" starts a group,
        /// and each "type=path" line registers the path with that location type; for example
        /// "FileSystem=media" adds "media" as a FileSystem location. Lines before the first group
        /// are ignored, and a line with no "=" or starting with one throws
        /// ResourceConfigurationException.
        /// </summary>
        protected void SetupResources(string sFileName)
        {
            // Load resource path config file
            using (StreamReader reader = new StreamReader(sFileName))
            {
                string currResourceGroup = "";
                string sLine;
                while ((sLine = reader.ReadLine()) != null)
                {
                    int iComment = sLine.IndexOf("#");
                    if (iComment > -1)
                        sLine = sLine.Substring(0, iComment);

                    sLine = sLine.Trim();
                    if (sLine.Length > 0)
                    {
                        if (sLine[0] == '[')
                            currResourceGroup = sLine.Substring(1, sLine.Length - 2);
                        else if (currResourceGroup.Length > 0)
                        {
                            int iEquals = sLine.IndexOf("=");
                            if (iEquals <= 0)
                                throw new CustomExceptions.ResourceConfigurationException();
                            string sKey = sLine.Substring(0, iEquals);
                            string sValue = sLine.Substring(iEquals + 1);

                            ResourceGroupManager.getSingleton().addResourceLocation(sValue, sKey);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Blocks inside the engine's render loop until FrameStarted returns false; it does nothing
        /// when the launch dialog was cancelled.
        /// </summary>
        public void Start()
        {
            if (mRoot != null)
                mRoot.StartRendering();
        }

        /// <summary>
        /// Queues one fade: with fadeOut true the screen is covered and then the delegate runs,
        /// with false the screen clears and then it runs. A null delegate just fades.
        /// lockTransition blocks input until the delegate has run.
        /// </summary>
        public void AddTransition(bool fadeOut, TransitionDelegate transitionDelegate, bool lockTransition = false)
        {
            Transition transition = new Transition();
            transition.fadeOut = fadeOut;
            transition.transitionDelegate = transitionDelegate;
            transition.lockTransition = lockTransition;
            transitionQueue.AddLast(transition);
        }

        /// <summary>
        /// Set in the frame where a fade reaches its target, so the delegate runs at the start of
        /// the next frame.
        /// </summary>
        bool handleTransition = false;

        /// <summary>
        /// Does the frame's work in order: optional skip, clamping of elapsed time, the pending
        /// delegate, the fade step, one queued transition, the exit check, menu and title
        /// animation, and, in game, the level update and physics. A menu change therefore takes a
        /// full fade of two seconds plus a frame before its delegate runs.
        /// </summary>
        protected bool FrameStarted(Mogre.FrameEvent e)
        {
            if (skipFrame)
            {
                skipFrame = false;
                return true;
            }

            float timeElapsed = e.TimeSinceLastFrame;
            if (timeElapsed > maxFrameTime)
                timeElapsed = maxFrameTime;


            TransitionDelegate transitionDelegateToExecute;
            // The delegate is copied and the field cleared before the call, so it runs once. The
            // lock is lifted after it, even when no delegate was set.
            if (handleTransition)
            {
                if (transitionDelegate != null)
                {
                    transitionDelegateToExecute = transitionDelegate;
                    transitionDelegate = null;

                    transitionDelegateToExecute();
                }
                lockTransition = false;
                handleTransition = false;
            }
            // fadeLevel changes by half the elapsed time, so a full fade takes two seconds, about
            // 0.0083 per frame at 60 frames per second. On reaching 0 the overlay is hidden and
            // the delegate is released.
            if (!faded && fadeLevel != 0)
            {
                fadeLevel -= timeElapsed / 2.0f;
                if (fadeLevel <= 0)
                {
                    fadeLevel = 0;
                    gui.fadeOverlay.Hide();
                    handleTransition = true;
                }
                gui.fadeContainer.Alpha = fadeLevel;
            }
            // Fading out needs the overlay that FadeOut has already shown; reaching 1 releases the
            // delegate.
            if (faded && fadeLevel != 1)
            {
                fadeLevel += timeElapsed / 2.0f;
                if (fadeLevel >= 1)
                {
                    fadeLevel = 1;
                    handleTransition = true;
                }
                gui.fadeContainer.Alpha = fadeLevel;
            }

            // Taking an entry replaces transitionDelegate and lockTransition at once. When the
            // screen is already at the requested level, for example a fade out while fadeLevel is
            // 1, handleTransition is set here and the delegate runs next frame without any fade.
            if (transitionQueue.First != null)
            {
                transitionDelegate = transitionQueue.First.Value.transitionDelegate;
                lockTransition = transitionQueue.First.Value.lockTransition;
                if (transitionQueue.First.Value.fadeOut)
                {
                    if (!faded)
                        FadeOut();
                    if (fadeLevel == 1)
                        handleTransition = true;
                }
                else
                {
                    if (faded)
                        FadeIn();
                    if (fadeLevel == 0)
                        handleTransition = true;
                }

                transitionQueue.RemoveFirst();
            }

            // Closing the window or setting mDone cleans up the GUI and returns false, which stops
            // the render loop.
            if (mRenderWindow.Closed || mDone)
            {
                gui.CleanUpGUI();
                return false;
            }

            // A test start never builds the menu backdrop, so this early return keeps the backdrop
            // code below from running until LoadLevel switches the state to InGame.
            if (currentState == DCState.EnteringLevelTest)
                return true;
            if (currentState == DCState.ChooseCharacter)
            {
                maleAnimation.AddTime(timeElapsed);
                femaleAnimation.AddTime(timeElapsed);
            }
            if (currentState == DCState.OpeningScreen)
            {
                titleScreenTime += timeElapsed;

                cameraAnimationState.AddTime(timeElapsed);
                cameraAnimationStateLookAt.AddTime(timeElapsed);

                // At 13 seconds, the two-second fade to the menu ends around the 15 second mark
                // where the camera path stops. The checks keep Escape and the timer from queueing
                // it twice.
                if (titleScreenTime > 13.0f && transitionDelegate == null && transitionQueue.Count == 0)
                {
                    AddTransition(true, LoadMenuFromLogo, false);
                }
            }
            // In every menu state the backdrop yaws at 10 degrees per second. Its pitch moves 1
            // degree per second, from 0 down to -90 (90 seconds), then up to 45 (135 seconds), and
            // back. Each frame the yaw is set absolutely and the pitch applied on top in local
            // space.
            if (currentState != DCState.InGame && currentState != DCState.OpeningScreen)
            {
                backdropRotation += -10.0f * timeElapsed;
                menuBackdropSceneNode.SetOrientation(Math3D.Quaternion.FromAngleDegreeAxis(backdropRotation, Vector3.UnitY));

                if (backdropDirection == -1)
                {
                    backdropPitch -= timeElapsed;
                    if (backdropPitch <= -90)
                        backdropDirection = 1;
                }
                else
                {
                    backdropPitch += timeElapsed;
                    if (backdropPitch >= 45)
                        backdropDirection = -1;
                }
                menuBackdropSceneNode.Rotate(Vector3.UnitX, new Radian(new Degree(backdropPitch)), Node.TransformSpace.TS_LOCAL);

                // ExitLevel sets 0.5, so the menu music restarts after half a second of clamped
                // frame time.
                if (playMenuMusicTime != null)
                {
                    playMenuMusicTime -= timeElapsed;
                    if (playMenuMusicTime <= 0)
                    {
                        soundController.PlayMusic("sound\\menu_music.ogg", true);
                        playMenuMusicTime = null;
                    }
                }
            }
            // Outside the game, only the sound controller is updated beyond the steps above.
            if (currentState != DCState.InGame)
            {
                soundController.Update(timeElapsed);
                return true;
            }

            // A zero-length frame updates only the sound; otherwise the level moves first with
            // this frame's queued input.
            if (timeElapsed == 0)
            {
                soundController.Update(timeElapsed);
                return true;
            }
            // Update 3D stuff
            currentLevel.MoveFrame(timeElapsed, inputEvents);

            // collision detection & physics if not at the end of a chapter or displaying something to read
            if (!currentLevel.DisplayingStory)
            {
                //// Fixed update - for (maybe) better physics
                float cummulativeTimeElapsed = timeElapsed + remainder;
                // Physics runs in fixed 0.015 second steps, and the leftover time is carried to
                // the next frame. For example 0.04 s plus a carried 0.005 s gives 3 steps and
                // nearly nothing left; the 0.1 s clamp allows at most 7 steps. While the level
                // displays story text, no steps run and the carried time stays.
                const float step = 0.015f;
                int numSteps = (int)(cummulativeTimeElapsed / step);
                remainder = cummulativeTimeElapsed - step * numSteps;

                for (int i = 0; i < numSteps; i++)
                {
                    // Each step collides the space, advances the world with 20 QuickStep
                    // iterations, then removes that step's contact joints.
                    space.Collide();
                    world.QuickStep(step, 20);
                    collider.ClearContactJoints();
                }
            }
            // Cleared even when physics was skipped, so input never carries over to the next
            // frame.
            inputEvents.Clear();

            soundController.Update(timeElapsed);

            return true;
        }
        float remainder = 0.0f;

        /// <summary>
        /// Only sets the direction; FrameStarted lowers fadeLevel and hides the overlay once it
        /// reaches 0.
        /// </summary>
        public void FadeIn()
        {
            faded = false;
        }

        /// <summary>
        /// The overlay must be visible for the rising alpha to cover the scene.
        /// </summary>
        public void FadeOut()
        {
            gui.fadeOverlay.Show();
            faded = true;
        }

        protected bool FrameEnded(Mogre.FrameEvent e)
        {
            return true;
        }

        /// <summary>
        /// Saves the settings and then flags the loop to stop, so it ends on the next FrameStarted.
        /// </summary>
        private void ExitGame()
        {
            SaveUserSettings();
            mDone = true;
        }

        /// <summary>
        /// Escape on the title queues the fade to the menu (once) and changes the volume. In other
        /// menu states it opens the demo pages or advances them. F10 saves a screenshot, and any
        /// other key advances a showing demo page. In game none of these branches do anything.
        /// </summary>
        protected void KeyClicked(KeyEvent e)
        {
            if (lockTransition)
                return;

            if (e.KeyCode == KeyCode.KC_ESCAPE) // Escape key
            {
                if (currentState == DCState.OpeningScreen)
                {
                    if (transitionDelegate == null && transitionQueue.Count == 0)
                    {
                        AddTransition(true, LoadMenuFromLogo, false);
                        soundController.SetVolume(0.0f, 1.0f, null);
                    }
                }
                else if (currentState != DCState.InGame)
                {
                    if (currentDemoPage != null)
                    {
                        ExitDemoPage();
                    }
                    else
                    {
                        AddTransition(true, DisplayDemoPage, true);
                    }
                }
            }
            else if (e.KeyCode == KeyCode.KC_F10)
                mRenderWindow.WriteContentsToTimestampedFile("screenshot", ".tga");
            else
            {
                if (currentDemoPage != null)
                    ExitDemoPage();
            }
        }

        /// <summary>
        /// Null while no demo page is shown; otherwise 1 to 3.
        /// </summary>
        int? currentDemoPage = null;

        /// <summary>
        /// Runs behind a covered screen: it builds page 1, hides every menu overlay, moves the
        /// characters back to z 50 and queues a locked fade in.
        /// </summary>
        private void DisplayDemoPage()
        {
            gui.CreateDemoPage(this, mViewport.ActualWidth, mViewport.ActualHeight);
            currentDemoPage = 1;
            gui.chooseCharacterOverlay.Hide();
            gui.languageOverlay.Hide();
            gui.mainOverlay.Hide();
            gui.keysOverlay.Hide();
            gui.settingsOverlay.Hide();
            gui.difficultyOverlay.Hide();
            gui.controlsOverlay.Hide();
            gui.displayOverlay.Hide();
            gui.soundOverlay.Hide();
            gui.chooseStoryOverlay.Hide();
            gui.chooseChapterOverlay.Hide();
            gui.loadingOverlay.Hide();

            characterSelectSceneNode.SetPosition(0, 0, 50);

            AddTransition(false, null, true);
        }
        /// <summary>
        /// Callers check that a page is showing. From page 3 the game fades out and exits; from any
        /// earlier page the next one is shown after a fade.
        /// </summary>
        private void ExitDemoPage()
        {
            if (currentDemoPage.Value == 3)
            {
                AddTransition(true, ExitGame, true);
                soundController.SetVolume(0.0f, 1.0f, null);
            }
            else
                AddTransition(true, UpdateDemoPage, true);
        }
        /// <summary>
        /// Moves to the next page: the material becomes "GUI/demoPage2" or "GUI/demoPage3", the
        /// matching text block is shown in place of the previous one, and the page fades back in.
        /// </summary>
        private void UpdateDemoPage()
        {
            currentDemoPage++;
            gui.demoPageButton.Material = "GUI/demoPage" + currentDemoPage;
            if (currentDemoPage == 2)
            {
                gui.demoPageTextContainer1.Visible = false;
                gui.demoPageTextContainer2.Visible = true;
            }
            else if (currentDemoPage == 3)
            {
                gui.demoPageTextContainer2.Visible = false;
                gui.demoPageTextContainer3.Visible = true;
            }
            AddTransition(false, null, true);
        }

        /// <summary>
        /// The menu button callbacks below change only overlays and currentState. Back buttons
        /// return to the overlay that opened them, and SettingsBackButton also saves the settings.
        /// </summary>
        public void PlayButton(RaltaRio.GUI.Button buttonClicked)
        {
            gui.mainOverlay.Hide();
            gui.chooseStoryOverlay.Show();

            gui.FillInStoryList(basicStoryInformation);

            currentState = DCState.ChooseStory;
        }
        public void SettingsButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.Settings;
            gui.mainOverlay.Hide();
            gui.settingsOverlay.Show();
        }
        /// <summary>
        /// Queues the demo pages with input locked, unless they are already showing.
        /// </summary>
        public void QuitButton(RaltaRio.GUI.Button buttonClicked)
        {
            // There must be a more elegant way of doing this
            if (currentDemoPage == null)
                AddTransition(true, DisplayDemoPage, true);
        }
        public void KeysButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.Keys;
            gui.mainOverlay.Hide();
            gui.keysOverlay.Show();
        }
        public void KeysBackButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.MainMenu;
            gui.keysOverlay.Hide();
            gui.mainOverlay.Show();
        }
        public void SettingsBackButton(RaltaRio.GUI.Button buttonClicked)
        {
            SaveUserSettings();
            currentState = DCState.MainMenu;
            gui.settingsOverlay.Hide();
            gui.mainOverlay.Show();
        }
        public void DifficultyBackButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.Settings;
            gui.difficultyOverlay.Hide();
            gui.settingsOverlay.Show();
        }
        public void ControlsBackButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.Settings;
            gui.controlsOverlay.Hide();
            gui.settingsOverlay.Show();
        }
        public void DisplayBackButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.Settings;
            gui.displayOverlay.Hide();
            gui.settingsOverlay.Show();
        }
        public void SoundBackButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.Settings;
            gui.soundOverlay.Hide();
            gui.settingsOverlay.Show();
        }
        /// <summary>
        /// After the end-of-story text, shows the chapter list with the current progress.
        /// </summary>
        public void EndStoryDoneButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.ChooseChapter;

            gui.FillInChapterList(basicStoryInformation, currentStoryID, userSettings);
            gui.endStoryOverlay.Hide();
            gui.chooseChapterOverlay.Show();
        }

        /// <summary>
        /// The list index follows the order of basicStoryInformation, which starts with "Main".
        /// </summary>
        public void StoryChosen(ushort itemNumber)
        {
            currentStoryID = GetStoryID(itemNumber);

            currentState = DCState.ChooseChapter;

            gui.chooseStoryOverlay.Hide();
            gui.chooseChapterOverlay.Show();

            gui.FillInChapterList(basicStoryInformation, currentStoryID, userSettings);
        }

        public void StoryBackButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.MainMenu;
            gui.chooseStoryOverlay.Hide();
            gui.mainOverlay.Show();
        }

        /// <summary>
        /// List positions are zero-based and chapters 1-based, so item 0 is chapter 1. The
        /// characters come forward to z -40 for the choice.
        /// </summary>
        public void ChapterChosen(ushort itemNumber)
        {
            currentChapter = itemNumber + 1;

            currentState = DCState.ChooseCharacter;
            gui.chooseChapterOverlay.Hide();
            gui.chooseCharacterOverlay.Show();
            characterSelectSceneNode.SetPosition(0, 0, -40);
        }

        public void ChapterBackButton(RaltaRio.GUI.Button buttonClicked)
        {
            gui.chooseChapterOverlay.Hide();
            gui.chooseStoryOverlay.Show();

            gui.FillInStoryList(basicStoryInformation);

            currentState = DCState.ChooseStory;
        }

        public void CharacterBackButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.ChooseChapter;
            gui.chooseCharacterOverlay.Hide();
            characterSelectSceneNode.SetPosition(0, 0, 50);
            gui.chooseChapterOverlay.Show();

            gui.FillInChapterList(basicStoryInformation, currentStoryID, userSettings);
        }

        /// <summary>
        /// Set by the character buttons and passed to the Level when it is created.
        /// </summary>
        bool isMale;
        /// <summary>
        /// Fades out with input locked, then LoadingScreen runs behind the covered screen.
        /// </summary>
        public void CharacterFemaleButton(RaltaRio.GUI.Button buttonClicked)
        {
            isMale = false;

            AddTransition(true, LoadingScreen, true);
            soundController.SetVolume(0.0f, 0.5f, null);
        }
        /// <summary>
        /// Shows the loading overlay without the 3D nodes or the cursor and queues a fade in, so
        /// the loading text appears before LoadLevel does its work. The chain runs: fade out,
        /// LoadingScreen, fade in, LoadLevel, fade out, LevelLoaded, fade in.
        /// </summary>
        public void LoadingScreen()
        {
            gui.chooseCharacterOverlay.Hide();
            gui.guiSystem.Hide3d();
            gui.loadingOverlay.Show();
            gui.loadingContainer.Alpha = 1.0f;
            gui.guiSystem.HideMouse();
            mCamera.LookAt = new Vector3(0, 0, 1);

            AddTransition(false, LoadLevel, false);
        }
        /// <summary>
        /// Runs with the loading screen fully visible. The state turns InGame before the Level is
        /// built, so input from then on goes to the level queue. It then fades out to LevelLoaded.
        /// </summary>
        public void LoadLevel()
        {
            soundController.StopMusic();

            currentState = DCState.InGame;

            currentLevel = new Level(this, currentStoryID, currentChapter.Value, mCamera, mSceneManager, world, space, isMale);

            mCamera.LookAt = new Vector3(0, 0, 1);

            AddTransition(true, LevelLoaded, false);
        }
        /// <summary>
        /// Swaps the loading overlay for the story overlay, resets the loading alpha that
        /// LoadingScreen raised to 1, and fades the level in. It skips one frame after the swap.
        /// </summary>
        public void LevelLoaded()
        {
            gui.loadingContainer.Alpha = 0.7f;
            gui.loadingOverlay.Hide();
            gui.storyOverlay.Show();

            FadeIn();

            skipFrame = true;
        }

        public void CharacterMaleButton(RaltaRio.GUI.Button buttonClicked)
        {
            isMale = true;

            AddTransition(true, LoadingScreen, true);
            soundController.SetVolume(0.0f, 0.5f, null);
        }

        public void SettingsLanguageButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.ChooseLanguageFromSettings;

            gui.settingsOverlay.Hide();
            gui.languageOverlay.Show();

            gui.FillInLanguageList(progSettings);
        }
        public void SettingsDifficultyButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.SettingsDifficulty;

            gui.settingsOverlay.Hide();
            gui.difficultyOverlay.Show();
        }
        public void SettingsControlsButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.SettingsControls;

            gui.settingsOverlay.Hide();
            gui.controlsOverlay.Show();
        }
        public void SettingsDisplayButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.SettingsDisplay;

            gui.settingsOverlay.Hide();
            gui.displayOverlay.Show();
        }
        public void SettingsSoundButton(RaltaRio.GUI.Button buttonClicked)
        {
            currentState = DCState.SettingsSound;

            gui.settingsOverlay.Hide();
            gui.soundOverlay.Show();
        }

        /// <summary>
        /// A new language is saved at once, then story names, program texts and GUI labels are
        /// reloaded in it. The chooser returns to the main menu on first use, or to settings
        /// otherwise.
        /// </summary>
        public void LanguageChosen(ushort itemNumber)
        {
            string newLanguageCode = GetLanguageCode(itemNumber);
            if (newLanguageCode != userSettings.language)
            {
                userSettings.language = newLanguageCode;

                SaveUserSettings();
                RefreshStoryInformation();
                miscTranslations = GetMiscTranslations();
                gui.UpdateText();
            }

            gui.ResetLanguageList();

            gui.languageOverlay.Hide();
            if (currentState == DCState.ChooseLanguageFirstUse)
                gui.mainOverlay.Show();
            else
                gui.settingsOverlay.Show();
        }
        /// <summary>
        /// Reloads every story's name and chapter names for the current language from
        /// "&lt;folder&gt;/&lt;ID&gt;.story.xml", for example "stories/Main/Main.story.xml". Unlike
        /// loading at startup, it does not check for duplicates.
        /// </summary>
        void RefreshStoryInformation()
        {
            try
            {
                foreach (Story story in basicStoryInformation)
                {
                    string storyFile = story.fullPath + "/" + story.storyID + ".story.xml";
                    XmlDocument storyXml = new XmlDocument();
                    storyXml.Load(storyFile);
                    XmlNodeList storyNode = storyXml.GetElementsByTagName("story");
                    XmlNodeList translations = GetStoryTranslation(storyFile, storyNode.Item(0).Attributes["originalLanguageID"].Value);
                    story.name = GetTranslationText(translations, storyNode.Item(0).Attributes["nameTextID"].Value);
                    story.chapters.Clear();
                    XmlNodeList chapterNodes = storyXml.GetElementsByTagName("chapter");
                    foreach (XmlNode chapter in chapterNodes)
                    {
                        story.chapters.AddLast(GetTranslationText(translations, chapter.Attributes["nameTextID"].Value));
                    }
                }
            }
            catch (CustomExceptions.CustomException ex)
            {
                throw ex;
            }
            catch
            {
                throw new CustomExceptions.ErrorRefreshingStoryInformationException();
            }
        }
        /// <summary>
        /// Maps a list position onto the order found by FillInLanguages; a position past the end
        /// throws LanguageNotFoundException.
        /// </summary>
        private string GetLanguageCode(uint index)
        {
            int itemNumber = 0;
            foreach (Language language in progSettings.languages)
            {
                if (itemNumber == index)
                    return language.languageCode;
                itemNumber++;
            }
            throw new CustomExceptions.LanguageNotFoundException();
        }

        /// <summary>
        /// Takes the 0 to 10 slider value and passes a tenth of it to the sound controller.
        /// </summary>
        public void ChangeMusicVolume(int musicVolume)
        {
            userSettings.musicVolume = musicVolume;
            soundController.SetMusicVolume((float)musicVolume / 10);
        }
        public void ChangeTreePercentage(int treePercentage)
        {
            userSettings.treePercentage = treePercentage;
        }
        public void ChangeInvertMouse(bool invertMouse)
        {
            userSettings.invertMouse = invertMouse;
        }
        public void ChangeDifficultyLevel(DifficultyLevel difficultyLevel)
        {
            userSettings.difficultyLevel = difficultyLevel;
            gui.UpdateCurrentDifficultyText();
        }
        public void DifficultyEasyButton(RaltaRio.GUI.Button buttonClicked)
        {
            ChangeDifficultyLevel(DifficultyLevel.Easy);
        }
        public void DifficultyNormalButton(RaltaRio.GUI.Button buttonClicked)
        {
            ChangeDifficultyLevel(DifficultyLevel.Normal);
        }
        public void DifficultyHighButton(RaltaRio.GUI.Button buttonClicked)
        {
            ChangeDifficultyLevel(DifficultyLevel.High);
        }
        public void DifficultyAdvancedButton(RaltaRio.GUI.Button buttonClicked)
        {
            ChangeDifficultyLevel(DifficultyLevel.Advanced);
        }
        public void ChangeDisplayBarLabels(bool displayBarLabels)
        {
            userSettings.displayBarLabels = displayBarLabels;
        }
        public void ChangeShadows(bool shadows)
        {
            userSettings.shadows = shadows;
            if (shadows)
            {
                mSceneManager.SetShadowTechnique(ShadowTechnique.SHADOWTYPE_STENCIL_ADDITIVE);
                mSceneManager.SetShadowFarDistance(40000);
                mSceneManager.SetShadowColour(Color.FromArgb(200, 200, 200));
            }
            else
                mSceneManager.SetShadowTechnique(ShadowTechnique.SHADOWTYPE_NONE);
        }
        public void ChangeShaders(bool shaders)
        {
            userSettings.shaders = shaders;
            if (shaders)
                mViewport.setMaterialScheme("UseShaders");
            else
                mViewport.setMaterialScheme("Default");
        }
        public void ChangeHigherQualityCastleShading(bool higherQualityCastleShading)
        {
            userSettings.higherQualityCastleShading = higherQualityCastleShading;
        }
        /// <summary>
        /// Slider values are tenths: 15 becomes a sensitivity of 1.5.
        /// </summary>
        public void ChangeMouseSensitivityHorizontal(int mouseSensitivityHorizontal)
        {
            userSettings.mouseSensitivityHorizontal = (decimal)mouseSensitivityHorizontal / 10;
        }
        public void ChangeMouseSensitivityVertical(int mouseSensitivityVertical)
        {
            userSettings.mouseSensitivityVertical = (decimal)mouseSensitivityVertical / 10;
        }

        /// <summary>
        /// Maps a list position onto basicStoryInformation; a position past the end throws
        /// StoryNotFoundException.
        /// </summary>
        private string GetStoryID(uint index)
        {
            int itemNumber = 0;
            foreach (Story story in basicStoryInformation)
            {
                if (itemNumber == index)
                    return story.storyID;
                itemNumber++;
            }
            throw new CustomExceptions.StoryNotFoundException();
        }

        /// <summary>
        /// Returns from a level to the menus. Finishing the chapter that matches the saved progress
        /// unlocks the next one: saved 3 and finished 3 gives 4, while replaying chapter 2 leaves
        /// 3. It then clears the scene, drops the LevelResources group, rebuilds the menu scenes
        /// and shows the end text or the chapter list.
        /// </summary>
        public void ExitLevel(bool completedLevel, string endStoryText)
        {
            soundController.StopMusic();
            soundController.RemoveAllSounds();

            if (completedLevel)
            {
                foreach (UserStorySetting setting in userSettings.storySettings)
                {
                    if (setting.storyID == currentStoryID)
                    {
                        if (currentChapter == setting.chapter)
                        {
                            setting.chapter++;
                            SaveUserSettings();
                        }
                    }
                }
            }

            // The scene must be cleared before the menu scenes are created again, because their
            // entity and light names are fixed.
            FreshSceneManager();
            ResourceGroupManager.Instance.destroyResourceGroup("LevelResources");

            mSceneManager.getCurrentViewport().SetBackgroundColour(Color.Black);

            mSceneManager.SetFog(Mogre.FogMode.FOG_NONE);
            LoadCharacterSelect3d();
            LoadMenuBackdrop();
            ResourceGroupManager.Instance.initialiseAllResourceGroups();

            gui.inGameOverlay.Hide();
            if (endStoryText != null)
            {
                gui.endStoryText.Text = endStoryText;
                gui.endStoryOverlay.Show();
                currentState = DCState.EndStoryText;
            }
            else
            {
                gui.chooseChapterOverlay.Show();
                currentState = DCState.ChooseChapter;

                gui.FillInChapterList(basicStoryInformation, currentStoryID, userSettings);
            }

            gui.guiSystem.ShowMouse();

            gui.guiSystem.Show3d();

            soundController.SetVolume(0.0f, null, null); // Hacks to reset volumes
            soundController.Update(0); // More hacks
            soundController.SetVolume(1.0f, 0.5f, null);
            // Restarts the menu music after half a second through the countdown in FrameStarted.
            playMenuMusicTime = 0.5f;

            GC.Collect(); // Ugly but necessary I think
        }

        /// <summary>
        /// Writes every setting under the element names the constructor reads, so the file loads
        /// back unchanged. Booleans become "On" or "Off" and enums their names; the story progress
        /// entries go inside a storySettings element, which the constructor's search for "story"
        /// still finds. A write failure becomes ErrorSavingUserSettingsException.
        /// </summary>
        public void SaveUserSettings()
        {
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-16", null));
            XmlNode nodeSettings = document.CreateNode(XmlNodeType.Element, "settings", null);
            document.AppendChild(nodeSettings);

            XmlNode nodeLanguage = document.CreateNode(XmlNodeType.Element, "language", null);
            XmlText textLanguage = document.CreateTextNode(userSettings.language);
            nodeLanguage.AppendChild(textLanguage);
            nodeSettings.AppendChild(nodeLanguage);

            XmlNode nodeVideoDevice = document.CreateNode(XmlNodeType.Element, "videoDevice", null);
            XmlText textVideoDevice = document.CreateTextNode(userSettings.videoDevice);
            nodeVideoDevice.AppendChild(textVideoDevice);
            nodeSettings.AppendChild(nodeVideoDevice);

            XmlNode nodeVideoMode = document.CreateNode(XmlNodeType.Element, "videoMode", null);
            XmlText textVideoMode = document.CreateTextNode(userSettings.videoMode);
            nodeVideoMode.AppendChild(textVideoMode);
            nodeSettings.AppendChild(nodeVideoMode);

            XmlNode nodeFullScreen = document.CreateNode(XmlNodeType.Element, "fullscreen", null);
            XmlText textFullScreen;
            if (userSettings.fullscreen)
                textFullScreen = document.CreateTextNode("On");
            else
                textFullScreen = document.CreateTextNode("Off");
            nodeFullScreen.AppendChild(textFullScreen);
            nodeSettings.AppendChild(nodeFullScreen);

            XmlNode nodeVSync = document.CreateNode(XmlNodeType.Element, "vSync", null);
            XmlText textVSync;
            if (userSettings.vSync)
                textVSync = document.CreateTextNode("On");
            else
                textVSync = document.CreateTextNode("Off");
            nodeVSync.AppendChild(textVSync);
            nodeSettings.AppendChild(nodeVSync);

            XmlNode nodeAntialising = document.CreateNode(XmlNodeType.Element, "antialiasing", null);
            XmlText textAntialiasing = document.CreateTextNode(userSettings.antialiasing);
            nodeAntialising.AppendChild(textAntialiasing);
            nodeSettings.AppendChild(nodeAntialising);

            XmlNode nodeTreePercentage = document.CreateNode(XmlNodeType.Element, "treePercentage", null);
            XmlText textTreePercentage = document.CreateTextNode(userSettings.treePercentage.ToString());
            nodeTreePercentage.AppendChild(textTreePercentage);
            nodeSettings.AppendChild(nodeTreePercentage);

            XmlNode nodeMusicVolume = document.CreateNode(XmlNodeType.Element, "musicVolume", null);
            XmlText textMusicVolume = document.CreateTextNode(userSettings.musicVolume.ToString());
            nodeMusicVolume.AppendChild(textMusicVolume);
            nodeSettings.AppendChild(nodeMusicVolume);

            XmlNode nodeSoundSettings = document.CreateNode(XmlNodeType.Element, "soundSettings", null);
            XmlText textSoundSettings;
            if (userSettings.soundSettings == SoundSettings.Software)
                textSoundSettings = document.CreateTextNode("Software");
            else if (userSettings.soundSettings == SoundSettings.HardwareAlternate)
                textSoundSettings = document.CreateTextNode("HardwareAlternate");
            else
                textSoundSettings = document.CreateTextNode("Hardware");
            nodeSoundSettings.AppendChild(textSoundSettings);
            nodeSettings.AppendChild(nodeSoundSettings);

            XmlNode nodeInvertMouse = document.CreateNode(XmlNodeType.Element, "invertMouse", null);
            XmlText textInvertMouse;
            if (userSettings.invertMouse)
                textInvertMouse = document.CreateTextNode("On");
            else
                textInvertMouse = document.CreateTextNode("Off");
            nodeInvertMouse.AppendChild(textInvertMouse);
            nodeSettings.AppendChild(nodeInvertMouse);

            XmlNode nodeDifficultyLevel = document.CreateNode(XmlNodeType.Element, "difficultyLevel", null);
            XmlText textDifficultyLevel;
            if (userSettings.difficultyLevel == DifficultyLevel.Easy)
                textDifficultyLevel = document.CreateTextNode("Easy");
            else if (userSettings.difficultyLevel == DifficultyLevel.High)
                textDifficultyLevel = document.CreateTextNode("High");
            else if (userSettings.difficultyLevel == DifficultyLevel.Advanced)
                textDifficultyLevel = document.CreateTextNode("Advanced");
            else
                textDifficultyLevel = document.CreateTextNode("Normal");
            nodeDifficultyLevel.AppendChild(textDifficultyLevel);
            nodeSettings.AppendChild(nodeDifficultyLevel);

            XmlNode nodeShadows = document.CreateNode(XmlNodeType.Element, "shadows", null);
            XmlText textShadows;
            if (userSettings.shadows)
                textShadows = document.CreateTextNode("On");
            else
                textShadows = document.CreateTextNode("Off");
            nodeShadows.AppendChild(textShadows);
            nodeSettings.AppendChild(nodeShadows);

            XmlNode nodeShaders = document.CreateNode(XmlNodeType.Element, "shaders", null);
            XmlText textShaders;
            if (userSettings.shaders)
                textShaders = document.CreateTextNode("On");
            else
                textShaders = document.CreateTextNode("Off");
            nodeShaders.AppendChild(textShaders);
            nodeSettings.AppendChild(nodeShaders);

            XmlNode nodeHigherQualityCastleShading = document.CreateNode(XmlNodeType.Element, "higherQualityCastleShading", null);
            XmlText textHigherQualityCastleShading;
            if (userSettings.higherQualityCastleShading)
                textHigherQualityCastleShading = document.CreateTextNode("On");
            else
                textHigherQualityCastleShading = document.CreateTextNode("Off");
            nodeHigherQualityCastleShading.AppendChild(textHigherQualityCastleShading);
            nodeSettings.AppendChild(nodeHigherQualityCastleShading);

            XmlNode nodeDisplayBarLabels = document.CreateNode(XmlNodeType.Element, "displayBarLabels", null);
            XmlText textDisplayBarLabels;
            if (userSettings.displayBarLabels)
                textDisplayBarLabels = document.CreateTextNode("On");
            else
                textDisplayBarLabels = document.CreateTextNode("Off");
            nodeDisplayBarLabels.AppendChild(textDisplayBarLabels);
            nodeSettings.AppendChild(nodeDisplayBarLabels);

            XmlNode nodeMouseSensitivityHorizontal = document.CreateNode(XmlNodeType.Element, "mouseSensitivityHorizontal", null);
            XmlText textMouseSensitivityHorizontal = document.CreateTextNode(userSettings.mouseSensitivityHorizontal.ToString());
            nodeMouseSensitivityHorizontal.AppendChild(textMouseSensitivityHorizontal);
            nodeSettings.AppendChild(nodeMouseSensitivityHorizontal);

            XmlNode nodeMouseSensitivityVertical = document.CreateNode(XmlNodeType.Element, "mouseSensitivityVertical", null);
            XmlText textMouseSensitivityVertical = document.CreateTextNode(userSettings.mouseSensitivityVertical.ToString());
            nodeMouseSensitivityVertical.AppendChild(textMouseSensitivityVertical);
            nodeSettings.AppendChild(nodeMouseSensitivityVertical);

            // "True" and "False" match the ToUpper comparison used when the file is read.
            XmlNode nodeTestLevel = document.CreateNode(XmlNodeType.Element, "testLevel", null);
            XmlAttribute attributeEnabled = document.CreateAttribute("enabled");
            if (userSettings.testLevel)
                attributeEnabled.Value = "True";
            else
                attributeEnabled.Value = "False";
            nodeTestLevel.Attributes.Append(attributeEnabled);
            XmlAttribute attributeStoryID = document.CreateAttribute("storyID");
            attributeStoryID.Value = userSettings.testLevelStoryID;
            nodeTestLevel.Attributes.Append(attributeStoryID);
            XmlAttribute attributeNumber = document.CreateAttribute("level");
            attributeNumber.Value = userSettings.testLevelNumber.ToString();
            nodeTestLevel.Attributes.Append(attributeNumber);
            nodeSettings.AppendChild(nodeTestLevel);

            XmlNode nodeStorySettings = document.CreateNode(XmlNodeType.Element, "storySettings", null);
            foreach (UserStorySetting storySetting in userSettings.storySettings)
            {
                XmlNode nodeStory = document.CreateNode(XmlNodeType.Element, "story", null);
                XmlAttribute attributeID = document.CreateAttribute("storyID");
                attributeID.Value = storySetting.storyID;
                nodeStory.Attributes.Append(attributeID);
                XmlAttribute attributeChapter = document.CreateAttribute("chapter");
                attributeChapter.Value = storySetting.chapter.ToString();
                nodeStory.Attributes.Append(attributeChapter);
                nodeStorySettings.AppendChild(nodeStory);
            }
            nodeSettings.AppendChild(nodeStorySettings);

            try
            {
                document.Save("UserSettings.xml");
            }
            catch
            {
                throw new CustomExceptions.ErrorSavingUserSettingsException();
            }
        }

        /// <summary>
        /// The exceptions listed here can occur before translations are available, so they get
        /// fixed English text. Any other exception's message is looked up in the program texts
        /// under its type name, for example the text with textID DuplicateStoryIDException.
        /// </summary>
        static string InterpretException(CustomExceptions.CustomException e)
        {
            Type exType = e.GetType();
            if (exType == typeof(CustomExceptions.NoProgramSettingsException))
                return "Error: No program setting found.";
            if (exType == typeof(CustomExceptions.NoLanguagesDefinedException))
                return "Error: No languages defined.";
            if (exType == typeof(CustomExceptions.ErrorParsingProgramSettingsException))
                return "Error: Error parsing program settings.";
            if (exType == typeof(CustomExceptions.ErrorLoadingUserSettingsException))
                return "Error: Error loading user settings.";
            if (exType == typeof(CustomExceptions.ErrorParsingUserSettingsException))
                return "Error: Error parsing user settings.";
            if (exType == typeof(CustomExceptions.ErrorLoadingProgramTranslationException))
                return "Error: Error loading program translation.";
            if (exType == typeof(CustomExceptions.UnableToFindMiscellaneousTranslationsException))
                return "Error: Unable to find miscellaneous translations.";

            return GetMiscTranslationText(exType.Name);
        }

        /// <summary>
        /// Windows Forms dialogs such as the launch and message boxes need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                using (Application application = new Application())
                {
                    application.Start();
                }
            }
            catch (CustomExceptions.CustomException ex)
            {
                Cursor.Show();
                MessageBox.Show(InterpretException(ex), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                Cursor.Show();
                // A failure to load the DirectX assembly gets a hint added in front of the full
                // exception text.
                if (ex.Message.Contains("Could not load file or assembly 'Microsoft.DirectX"))
                {
                    MessageBox.Show("You may need to download the latest version of DirectX from http://www.microsoft.com/directx." + "\r\n\r\n" + ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                    MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
