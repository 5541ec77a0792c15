/*
 * Works the launch dialog and the menus of the real Application through AppHarness, and checks
 * each choice where it lands: the render system's config options, the viewport size, UserSettings
 * and the saved settings file, the GUI texts, and the scene manager's and viewport's private state
 * read by reflection. Option searches the render system's option map by key. AddGerman writes a
 * second language file whose texts are their own IDs with a prefix, so any label left untranslated
 * stands out.
 */
using System.Windows.Forms;
using System.Xml;
using OgreDotNet;
using RaltaRio.JOTDR;
using Xunit;
using Button = RaltaRio.GUI.Button;

namespace JOTDR.Tests
{
    // The launch dialog and the menus as a user works them: clicks on the GUI's buttons through the real Application.
    public class MenuTests
    {
        private static ConfigOption Option(AppHarness h, string name)
        {
            // The map is searched linearly by key, and null comes back when no option has that
            // name, so a caller reading currentValue then throws NullReferenceException.
            ConfigOptionMap options = h.App.mRoot.RenderSystem.GetConfigOptions();
            for (int i = 0; i < options.size(); i++)
            {
                if (options.getitemKey(i) == name)
                    return options.getitemValue(i);
            }
            return null;
        }

        // A second language, code "de" (from the file name), whose every text is "de:" + its ID.
        private static void AddGerman(AppHarness h)
        {
            XmlDocument text = new XmlDocument();
            text.Load(h.PathOf("ProgramText.english.xml"));
            foreach (XmlNode node in text.GetElementsByTagName("text"))
            {
                string id = node.Attributes["textID"].Value;
                // languageName stays readable as "Deutsch" so that a test can find the list line
                // by that text; every other text becomes its ID with a prefix, so menuPlay becomes
                // "de:menuPlay".
                node.InnerText = id == "languageName" ? "Deutsch" : "de:" + id;
            }
            text.Save(h.PathOf("ProgramText.de.xml"));
        }

        [Fact]
        public void LaunchDialogChoicesReachTheRenderSystemAndTheSavedSettings()
        {
            using (AppHarness h = new AppHarness())
            {
                h.WriteUserSettings("<fullscreen>On</fullscreen><vSync>Off</vSync>");
                // The delegate receives the launch dialog's form and sets its controls as a user
                // would before the dialog closes.
                h.Start(delegate(Form form)
                {
                    ((ComboBox)form.Controls["displayDevices"]).SelectedIndex = -1;
                    ((ComboBox)form.Controls["displayDevices"]).SelectedIndex = 0;
                    ((ComboBox)form.Controls["videoModes"]).SelectedItem = "800 x 600 @ 32-bit colour";
                    ((ComboBox)form.Controls["antialiasing"]).SelectedItem = "Level 2";
                    ((ComboBox)form.Controls["soundSettings"]).SelectedIndex = 2;
                    ((CheckBox)form.Controls["fullscreen"]).Checked = false;
                    ((CheckBox)form.Controls["vsync"]).Checked = true;
                }, true);
                // The render system stores the unchecked fullscreen box as "No" and the checked
                // vsync box as "Yes".
                Assert.Equal(new string[] { "Stand-in Display Adapter", "800 x 600 @ 32-bit colour", "Level 2", "No", "Yes" },
                    new string[] { Option(h, "Rendering Device").currentValue, Option(h, "Video Mode").currentValue,
                        Option(h, "Anti aliasing").currentValue, Option(h, "Full Screen").currentValue, Option(h, "VSync").currentValue });
                // The viewport width of 800 comes from the video mode chosen in the dialog.
                Assert.Equal(800, h.App.mViewport.ActualWidth);
                h.SkipTitle();
                h.Click(h.Gui.mainSettingsButton);
                // Leaving the settings screen writes the file. Fullscreen and vSync are saved as
                // Off and On, unlike the render system's No and Yes, and sound index 2 is saved as
                // HardwareAlternate.
                h.Click(h.Gui.settingsBackButton);
                Assert.Equal(new string[] { "Stand-in Display Adapter", "800 x 600 @ 32-bit colour", "Level 2", "Off", "On", "HardwareAlternate" },
                    new string[] { h.UserSetting("videoDevice"), h.UserSetting("videoMode"), h.UserSetting("antialiasing"),
                        h.UserSetting("fullscreen"), h.UserSetting("vSync"), h.UserSetting("soundSettings") });
            }
        }

        [Fact]
        public void AnUnofferedSavedVideoModeFallsBackTo1024x768ElseToTheCurrentMode()
        {
            using (AppHarness h = new AppHarness())
            {
                // 1600 x 1200 is not among the offered modes, so the saved setting must be
                // replaced at start.
                h.WriteUserSettings("<videoMode>1600 x 1200 @ 32-bit colour</videoMode>");
                h.Start();
                Assert.Equal("1024 x 768 @ 32-bit colour", h.App.userSettings.videoMode);
                Assert.Equal(1024, h.App.mViewport.ActualWidth);

                // The current render mode becomes 640 x 480, which is the value expected once 1024
                // x 768 is no longer offered either.
                h.App.SetOption("Video Mode", "640 x 480 @ 32-bit colour");
                Option(h, "Video Mode").possibleValues[2] = "1280 x 1024 @ 32-bit colour"; // a device without 1024 x 768
                h.App.userSettings.videoMode = "1600 x 1200 @ 32-bit colour";
                h.App.RefreshAvailableOptions();
                // With neither the saved mode nor 1024 x 768 offered, RefreshAvailableOptions
                // keeps the current render mode as the setting.
                Assert.Equal("640 x 480 @ 32-bit colour", h.App.userSettings.videoMode);
            }
        }

        // FillInLanguages takes the code from the file name (ProgramText.de.xml), the list shows the language's name.
        [Fact]
        public void FirstUseWithTwoLanguagesAsksForTheLanguageAndUsesTheOneChosen()
        {
            using (AppHarness h = new AppHarness())
            {
                AddGerman(h);
                h.Start();
                h.SkipTitle();
                // With two language files and no saved language, the language list comes up before
                // the main menu.
                Assert.True(AppHarness.Shown(h.Gui.languageOverlay));
                Assert.False(AppHarness.Shown(h.Gui.mainOverlay));
                h.Click(AppHarness.ListLine(h.Gui.languageList, "Deutsch"));
                Assert.True(AppHarness.Shown(h.Gui.mainOverlay));
                // The main menu's texts come from the chosen language file, and its code is saved
                // as the language.
                Assert.Equal("de:menuPlay", h.Gui.mainPlayButton.Text);
                Assert.Equal("de", h.UserSetting("language"));
            }
        }

        [Fact]
        public void KeysScreenAndBack()
        {
            using (AppHarness h = new AppHarness())
            {
                h.StartInMainMenu();
                h.Click(h.Gui.mainKeysButton);
                Assert.True(AppHarness.Shown(h.Gui.keysOverlay));
                Assert.False(AppHarness.Shown(h.Gui.mainOverlay));
                h.Click(h.Gui.keysBackButton);
                Assert.False(AppHarness.Shown(h.Gui.keysOverlay));
                Assert.True(AppHarness.Shown(h.Gui.mainOverlay));
            }
        }

        [Fact]
        public void ChoosingAnotherLanguageInSettingsTranslatesEveryScreenAndSavesIt()
        {
            using (AppHarness h = new AppHarness())
            {
                AddGerman(h);
                h.WriteUserSettings("<language>english</language>");
                h.StartInMainMenu();
                h.Click(h.Gui.mainSettingsButton);
                h.Click(h.Gui.settingsLanguageButton);
                h.Click(AppHarness.ListLine(h.Gui.languageList, "Deutsch"));
                // Choosing a language from the settings returns to the settings screen, not to the
                // main menu.
                Assert.True(AppHarness.Shown(h.Gui.settingsOverlay));
                Assert.Equal("de", h.UserSetting("language"));
                // These labels come from every screen, including ones not shown yet, so the change
                // must translate all of them and not just the one on display.
                Button[] labels = new Button[] { h.Gui.mainPlayButton, h.Gui.keysBackButton, h.Gui.settingsLanguageButton,
                    h.Gui.difficultyEasyButton, h.Gui.controlsLabel, h.Gui.displayLabel, h.Gui.soundLabel, h.Gui.chooseStoryBackButton,
                    h.Gui.chooseChapterBackButton, h.Gui.chooseCharacterMaleButton, h.Gui.loadingLabel, h.Gui.storyDoneButton,
                    h.Gui.endStoryDoneButton, h.Gui.inGameSpeedLabel };
                foreach (Button label in labels)
                    Assert.StartsWith("de:", label.Text);
                Assert.Equal("de:menuOn", h.Gui.shadowsValue.TopButtonText);
                // The label joins the translated prefix text and the translated name of the
                // current level, which is Normal here.
                Assert.Equal("de:menuDifficultyCurrentde:menuDifficultyNormal", h.Gui.difficultyCurrentLabel.Text);
            }
        }

        [Fact]
        public void EachDifficultyButtonSetsTheLevelAndTheCurrentLabel()
        {
            using (AppHarness h = new AppHarness())
            {
                h.StartInMainMenu();
                h.Click(h.Gui.mainSettingsButton);
                h.Click(h.Gui.settingsDifficultyButton);
                // Each click picks a different level from the one before, and the order ends on
                // Normal, so every click has to change both the setting and the label.
                Button[] buttons = new Button[] { h.Gui.difficultyEasyButton, h.Gui.difficultyHighButton, h.Gui.difficultyAdvancedButton, h.Gui.difficultyNormalButton };
                DifficultyLevel[] levels = new DifficultyLevel[] { DifficultyLevel.Easy, DifficultyLevel.High, DifficultyLevel.Advanced, DifficultyLevel.Normal };
                string[] names = new string[] { "Easy", "High", "Advanced", "Normal" };
                for (int i = 0; i < buttons.Length; i++)
                {
                    h.Click(buttons[i]);
                    Assert.Equal(levels[i], h.App.userSettings.difficultyLevel);
                    Assert.Equal("Current: " + names[i], h.Gui.difficultyCurrentLabel.Text);
                }
            }
        }

        [Fact]
        public void ControlsSetInvertMouseAndTheSensitivitiesInTenthsFrom1To10()
        {
            using (AppHarness h = new AppHarness())
            {
                h.StartInMainMenu();
                h.Click(h.Gui.mainSettingsButton);
                h.Click(h.Gui.settingsControlsButton);
                // The top button sets invertMouse to true and the bottom button sets it to false.
                h.ClickPart(h.Gui.invertMouseValue, "topButton", 1);
                Assert.True(h.App.userSettings.invertMouse);
                h.ClickPart(h.Gui.invertMouseValue, "bottomButton", 1);
                Assert.False(h.App.userSettings.invertMouse);
                // Six up clicks end at 1.0, the top of the range, with any extra clicks stopping
                // there.
                h.ClickPart(h.Gui.mouseSensitivityHorizontalValue, "upButton", 6);
                Assert.Equal(1.0m, h.App.userSettings.mouseSensitivityHorizontal);
                // Five down clicks end at 0.1, the bottom of the range. Two up clicks then give
                // 0.3, one tenth per click.
                h.ClickPart(h.Gui.mouseSensitivityVerticalValue, "downButton", 5);
                Assert.Equal(0.1m, h.App.userSettings.mouseSensitivityVertical);
                h.ClickPart(h.Gui.mouseSensitivityVerticalValue, "upButton", 2);
                Assert.Equal(0.3m, h.App.userSettings.mouseSensitivityVertical);
            }
        }

        [Fact]
        public void DisplaySetsTreesInStepsOf20ShadowsShadersCastleShadingAndBarLabels()
        {
            using (AppHarness h = new AppHarness())
            {
                h.StartInMainMenu();
                h.Click(h.Gui.mainSettingsButton);
                h.Click(h.Gui.settingsDisplayButton);
                // One click down gives 80, so each step is 20. Five more would pass zero, but the
                // value stops at 0, and one click up then gives 20.
                h.ClickPart(h.Gui.treePercentageValue, "downButton", 1);
                Assert.Equal(80, h.App.userSettings.treePercentage);
                h.ClickPart(h.Gui.treePercentageValue, "downButton", 5);
                Assert.Equal(0, h.App.userSettings.treePercentage);
                h.ClickPart(h.Gui.treePercentageValue, "upButton", 1);
                Assert.Equal(20, h.App.userSettings.treePercentage);

                h.ClickPart(h.Gui.shadowsValue, "topButton", 1);
                Assert.True(h.App.userSettings.shadows);
                // Turning shadows on sets the scene manager's private shadowTechnique to additive
                // stencil shadows, and turning them off sets it back to none.
                Assert.Equal(OgreDotNet.ShadowTechnique.SHADOWTYPE_STENCIL_ADDITIVE, AppHarness.Field<OgreDotNet.ShadowTechnique>(h.App.mSceneManager, "shadowTechnique"));
                h.ClickPart(h.Gui.shadowsValue, "bottomButton", 1);
                Assert.Equal(OgreDotNet.ShadowTechnique.SHADOWTYPE_NONE, AppHarness.Field<OgreDotNet.ShadowTechnique>(h.App.mSceneManager, "shadowTechnique"));
                h.ClickPart(h.Gui.shadersValue, "bottomButton", 1);
                // With shaders off, the viewport uses the material scheme "Default", and with
                // shaders on it uses "UseShaders".
                Assert.Equal("Default", AppHarness.Field<string>(h.App.mViewport, "materialScheme"));
                h.ClickPart(h.Gui.shadersValue, "topButton", 1);
                Assert.Equal("UseShaders", AppHarness.Field<string>(h.App.mViewport, "materialScheme"));
                // The bottom button turns castle shading quality and bar labels off, which the two
                // assertions after these clicks check.
                h.ClickPart(h.Gui.castleQualityValue, "bottomButton", 1);
                h.ClickPart(h.Gui.displayBarLabelsValue, "bottomButton", 1);
                Assert.False(h.App.userSettings.higherQualityCastleShading);
                Assert.False(h.App.userSettings.displayBarLabels);
            }
        }
    }
}
