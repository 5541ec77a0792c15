/*
 * Drives the real Application through AppHarness from the main menu onwards and checks each result
 * where it lands: the music gain, UserSettings and the saved UserSettings.xml, which GUI overlays
 * are shown, private fields read by reflection, files written in the harness folder, and the
 * custom exceptions thrown. Each test owns one harness, and the using block disposes it. Setup
 * files in the harness folder are rewritten before Start so that the application reads them at
 * startup. MainsText invokes Application's private static InterpretException by reflection, so the
 * assertions compare exactly the text that Main would show.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using OgreDotNet;
using RaltaRio.CustomExceptions;
using RaltaRio.JOTDR;
using Xunit;
using Application = RaltaRio.JOTDR.Application;

namespace JOTDR.Tests
{
    // The menu jobs from the main menu onwards: sound, saving the settings, playing, test-level mode, quitting,
    // screenshots and the setup errors, each as a user meets it.
    public class MenuFlowTests
    {
        // The text that Main shows for the exception.
        private static string MainsText(CustomException e)
        {
            // GetMethod returns null if InterpretException stops being a non-public static method,
            // and the chained Invoke then throws NullReferenceException. A static method is
            // invoked with a null target and the exception as its only argument.
            return (string)typeof(Application).GetMethod("InterpretException", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { e });
        }

        [Fact]
        public void MusicVolumeFromZeroToTenReachesTheMusicGain()
        {
            using (AppHarness h = new AppHarness())
            {
                h.StartInMainMenu();
                h.Click(h.Gui.mainSettingsButton);
                h.Click(h.Gui.settingsSoundButton);
                // musicSound is a nullable handle read by reflection. Value throws if no music
                // sound was created, so the test relies on music having been started on the way to
                // the menu.
                uint music = AppHarness.Field<uint?>(h.App.soundController, "musicSound").Value;
                // Six down clicks are expected to bottom out at volume 0. The gain assertion below
                // proves the value did not go under zero.
                h.ClickPart(h.Gui.musicVolumeValue, "downButton", 6);
                Assert.Equal(0f, FreeSLDotNet.fslSoundGetGain(music));
                h.ClickPart(h.Gui.musicVolumeValue, "upButton", 1);
                // Volume 1 maps to a gain of 1/10 as a float, so the comparison is made to 5
                // decimal places rather than exactly.
                Assert.Equal(0.1f, FreeSLDotNet.fslSoundGetGain(music), 5);
                // Ten more clicks from 1 would give 11. Gain 1 and musicVolume 10 can only hold if
                // the value stops at 10.
                h.ClickPart(h.Gui.musicVolumeValue, "upButton", 10);
                Assert.Equal(1f, FreeSLDotNet.fslSoundGetGain(music));
                Assert.Equal(10, h.App.userSettings.musicVolume);
            }
        }

        // Every public field of the user settings, the story progress too, as one text.
        private static string Describe(UserSettings settings)
        {
            StringBuilder text = new StringBuilder();
            // Append writes a field's ToString, so a collection shows only its type name. The loop
            // below therefore writes each story's ID and chapter as well.
            foreach (FieldInfo field in typeof(UserSettings).GetFields())
                text.Append(field.Name).Append('=').Append(field.GetValue(settings)).Append(';');
            foreach (UserStorySetting story in settings.storySettings)
                text.Append(story.storyID).Append(':').Append(story.chapter).Append(';');
            return text.ToString();
        }

        [Fact]
        public void SettingsBackSavesEveryValueAndTheNextStartReadsThemBack()
        {
            using (AppHarness h = new AppHarness())
            {
                h.StartInMainMenu();
                h.Click(h.Gui.mainSettingsButton);
                UserSettings s = h.App.userSettings;
                s.invertMouse = true;
                s.shadows = true;
                s.videoMode = "640 x 480 @ 32-bit colour";
                s.antialiasing = "Level 2";
                s.soundSettings = SoundSettings.HardwareAlternate;
                s.treePercentage = 40;
                s.musicVolume = 2;
                s.shaders = false;
                s.higherQualityCastleShading = false;
                s.testLevelStoryID = "Other";
                s.testLevelNumber = 3;
                s.difficultyLevel = DifficultyLevel.Advanced;
                s.displayBarLabels = false;
                s.mouseSensitivityHorizontal = 0.3m;
                s.mouseSensitivityVertical = 1m;
                s.fullscreen = false;
                s.vSync = false;
                s.storySettings.First.Value.chapter = 2;
                // Any setting that the Back click does not write, or that the next start does not
                // read back, makes this text differ from the one compared at the end.
                string before = Describe(s);
                // The file must not exist yet, which proves that the Back click writes it and that
                // no earlier step does.
                Assert.False(File.Exists(h.PathOf("UserSettings.xml")));
                h.Click(h.Gui.settingsBackButton);
                Assert.True(AppHarness.Shown(h.Gui.mainOverlay));

                // Disposing the application and starting again in the same harness folder makes
                // the new Application read the file saved just before.
                h.App.Dispose();
                h.Start();
                Assert.Equal(before, Describe(h.App.userSettings));
            }
        }

        // Play with german chosen and the progress at chapter 2 of 3: the German story name, two chapters, chapter 2
        // chosen, a character, the loading screen, then the demo check refuses the story with the text Main shows.
        [Fact]
        public void PlayGoesThroughStoryChapterAndCharacterToLoadingAndTheDemoCheck()
        {
            using (AppHarness h = new AppHarness())
            {
                // german: the English program texts under another name, and the story in German
                File.WriteAllText(h.PathOf("ProgramText.german.xml"),
                    File.ReadAllText(h.PathOf("ProgramText.english.xml")).Replace(">English<", ">Deutsch<"));
                // The German story file is the English one with its story name and the word
                // Chapter replaced, so its texts can be recognised in the lists.
                string storyText = File.ReadAllText(h.PathOf("stories/Main/Main.story.english.xml"));
                File.WriteAllText(h.PathOf("stories/Main/Main.story.german.xml"),
                    storyText.Replace("The Dragon Rider", "Der Drachenreiter").Replace("Chapter", "Kapitel"));
                XmlDocument story = new XmlDocument();
                story.Load(h.PathOf("stories/Main/Main.story.xml"));
                XmlNodeList chapters = story.GetElementsByTagName("chapter");
                // A third chapter is cloned from the last one under another name text ID, so the
                // story has three chapters while the progress is only at chapter 2.
                XmlNode chapter3 = chapters[chapters.Count - 1].CloneNode(true);
                chapter3.Attributes["nameTextID"].Value = "chapter3Name";
                story.DocumentElement.AppendChild(chapter3);
                story.Save(h.PathOf("stories/Main/Main.story.xml"));
                // Sets the language to german and the progress of the story Main to chapter 2.
                h.WriteUserSettings("<language>german</language><storySettings><story storyID=\"Main\" chapter=\"2\" /></storySettings>");

                h.StartInMainMenu();
                h.Click(h.Gui.mainPlayButton);
                Assert.Equal("Der Drachenreiter", AppHarness.ListLine(h.Gui.chooseStoryList, 0).Text);
                h.Click(AppHarness.ListLine(h.Gui.chooseStoryList, 0));
                // Only two of the three chapters are listed, so chapters beyond the saved progress
                // are not offered.
                Assert.Equal(2, h.Gui.chooseChapterList.ItemCount);
                Assert.Equal("Kapitel 2: The Valley", AppHarness.ListLine(h.Gui.chooseChapterList, 1).Text);
                h.Click(AppHarness.ListLine(h.Gui.chooseChapterList, 1));
                Assert.True(AppHarness.Shown(h.Gui.chooseCharacterOverlay));
                h.Click(h.Gui.chooseCharacterFemaleButton);
                // RunFrames gives true while the frame loop keeps running; here that is 30 frames
                // of 0.1 each.
                Assert.True(h.RunFrames(30, 0.1f));
                Assert.True(AppHarness.Shown(h.Gui.loadingOverlay));
                Assert.Equal(2, AppHarness.Field<int?>(h.App, "currentChapter"));
                // The loading goes on in later frames. The story files edited above make the demo
                // check refuse the story there.
                LevelXMLModifiedException e = Assert.Throws<LevelXMLModifiedException>(delegate { h.RunFrames(30, 0.1f); });
                Assert.Equal("The story files have been changed. This demo plays only its own unchanged story.", MainsText(e));
            }
        }

        [Fact]
        public void TestLevelModeGoesStraightToLoadingItsChapter()
        {
            using (AppHarness h = new AppHarness())
            {
                // An enabled testLevel element makes Start skip the menus and load story Main at
                // chapter 2 directly.
                h.WriteUserSettings("<testLevel enabled=\"True\" storyID=\"Main\" level=\"2\" />");
                h.Start();
                Assert.True(AppHarness.Shown(h.Gui.loadingOverlay));
                Assert.Equal("Main", AppHarness.Field<string>(h.App, "currentStoryID"));
                Assert.Equal(2, AppHarness.Field<int?>(h.App, "currentChapter"));
                Assert.Throws<LevelXMLModifiedException>(delegate { h.RunFrames(30, 0.1f); });
                // The main menu is never shown, not even after the exception.
                Assert.False(AppHarness.Shown(h.Gui.mainOverlay));
            }
        }

        // Quit from its button or by Esc in a menu; the pages turn by a key, a click and Esc; then the settings are
        // saved and the frame loop ends.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void QuitShowsThreeDemoPagesThenSavesAndEnds(bool quitButton)
        {
            using (AppHarness h = new AppHarness())
            {
                h.StartInMainMenu();
                // With quitButton false, the path goes through the keys screen and presses Esc
                // there instead.
                if (quitButton)
                    h.Click(h.Gui.mainQuitButton);
                else
                {
                    h.Click(h.Gui.mainKeysButton);
                    h.Key(KeyCode.KC_ESCAPE, (char)27);
                }
                Assert.True(h.RunFrames(50, 0.1f));
                Assert.True(AppHarness.Shown(h.Gui.demoPageOverlay));
                Assert.False(AppHarness.Shown(h.Gui.mainOverlay) || AppHarness.Shown(h.Gui.keysOverlay));
                Assert.Equal("GUI/demoPage1", h.Gui.demoPageButton.Material);
                h.Key(KeyCode.KC_A, 'a');
                Assert.True(h.RunFrames(50, 0.1f));
                Assert.Equal("GUI/demoPage2", h.Gui.demoPageButton.Material);
                // ClickAt takes fractions of the window, so 0.5, 0.5 clicks the window's centre.
                h.ClickAt(0.5f, 0.5f);
                Assert.True(h.RunFrames(50, 0.1f));
                Assert.Equal("GUI/demoPage3", h.Gui.demoPageButton.Material);
                Assert.True(h.Gui.demoPageTextContainer3.Visible);
                // Nothing is saved while the demo pages are showing; the settings are written only
                // after the last page.
                Assert.False(File.Exists(h.PathOf("UserSettings.xml")));
                h.Key(KeyCode.KC_ESCAPE, (char)27);
                // False means the frame loop has ended, and UserSetting then reads the file saved
                // on the way out.
                Assert.False(h.RunFrames(50, 0.1f));
                Assert.Equal("english", h.UserSetting("language"));
            }
        }

        [Fact]
        public void F10WritesAScreenshotOfTheWindow()
        {
            using (AppHarness h = new AppHarness())
            {
                h.StartInMainMenu();
                h.Key(KeyCode.KC_F10, '\0');
                // Exactly one file matching screenshot*.tga must be written by the single F10
                // press.
                string[] files = Directory.GetFiles(h.Folder, "screenshot*.tga");
                Assert.Single(files);
                // A TGA header is 18 bytes long; it holds the image width at offset 12 and the
                // height at offset 14 as little-endian 16-bit values.
                byte[] header = new byte[18];
                using (FileStream file = File.OpenRead(files[0]))
                    file.Read(header, 0, 18);
                Assert.Equal(h.App.mViewport.ActualWidth, BitConverter.ToInt16(header, 12));
                Assert.Equal(h.App.mViewport.ActualHeight, BitConverter.ToInt16(header, 14));
            }
        }

        // content null: the file is removed; a folder name: that folder's files are copied to path.
        [Theory]
        [InlineData("ProgramSettings.xml", null, typeof(NoProgramSettingsException), "Error: No program setting found.")]
        [InlineData("UserSettings.xml", "<settings><language>", typeof(ErrorLoadingUserSettingsException), "Error: Error loading user settings.")]
        [InlineData("UserSettings.xml", "<settings><musicVolume>loud</musicVolume></settings>", typeof(ErrorParsingUserSettingsException), "Error: Error parsing user settings.")]
        [InlineData("stories/Copy", "stories/Main", typeof(DuplicateStoryIDException), "Two stories have the same ID.")]
        public void ASetupErrorEndsInItsExceptionWhoseTextMainShows(string path, string content, Type expected, string text)
        {
            using (AppHarness h = new AppHarness())
            {
                // A null content deletes the file, a content that names an existing folder copies
                // that folder, and any other content is written as the file's text.
                if (content == null)
                    File.Delete(h.PathOf(path));
                else if (Directory.Exists(h.PathOf(content)))
                    AppHarness.CopyFolder(h.PathOf(content), h.PathOf(path));
                else
                    File.WriteAllText(h.PathOf(path), content);
                // Assert.Throws with a Type requires that exact exception type, not a subclass of
                // it.
                CustomException e = (CustomException)Assert.Throws(expected, delegate { h.Start(); });
                Assert.Equal(text, MainsText(e));
            }
        }

        [Fact]
        public void GetStoryTranslationFallsBackToTheStorysOriginalLanguage()
        {
            using (AppHarness h = new AppHarness())
            {
                h.Start();
                h.App.userSettings.language = "german";
                string storyFile = Path.Combine("stories", Path.Combine("Main", "Main.story.xml"));
                // With german set and no German story file present, asking with english gives the
                // English story name, while naming french, which has no file, throws.
                Assert.Equal("The Dragon Rider", Application.GetTranslationText(h.App.GetStoryTranslation(storyFile, "english"), "storyName"));
                Assert.Throws<ErrorLoadingStoryTranslationException>(delegate { h.App.GetStoryTranslation(storyFile, "french"); });
            }
        }
    }
}
