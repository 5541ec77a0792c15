/*
 * Builds, holds and re-labels every menu, settings page, list screen, story screen, loading screen
 * and in-game display of an overlay GUI. The constructor creates one GUISystem, then calls one
 * Create method per screen. Each of those makes an Overlay with a full-area Container and places
 * Buttons, Toggles, NumberValues, Lists and ProgressBars on it at coordinates between 0 and 1,
 * wiring their events straight to handler methods of the passed Application. The widgets are
 * exposed as public fields and carry no game logic. UpdateText re-reads each translated caption
 * after a language change, and the Fill methods rebuild the language, story and chapter lists,
 * using private flags so a list is cleared only when it holds items. The demo page is built later,
 * on demand, by CreateDemoPage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using RaltaRio.GUI;

namespace RaltaRio.JOTDR {
    
    
    /// <summary>
    /// Keeps no state of its own beyond the Application reference and three list flags; every other
    /// field is a widget created once, in the constructor or, for the demo fields, in
    /// CreateDemoPage.
    /// </summary>
    internal class GUI2
    {
        /// <summary>
        /// Shared root that every Overlay here is created from; it is built first in the
        /// constructor, so each Create method depends on it already existing.
        /// </summary>
        public GUISystem guiSystem;
        
        /// <summary>
        /// The fade overlay and its container are built at the very end of the constructor, after
        /// every screen overlay, and cover the whole area from 0,0 to 1,1 with the "GUI/fade"
        /// material.
        /// </summary>
        public Overlay fadeOverlay;
        
        public Container fadeContainer;
        
        public Overlay languageOverlay;
        
        public Container languageContainer;
        
        /// <summary>
        /// Filled by FillInLanguageList with one entry per language name; selecting an entry raises
        /// application.LanguageChosen.
        /// </summary>
        public List languageList;
        
        public Overlay mainOverlay;
        
        public Container mainContainer;
        
        /// <summary>
        /// Created with null where real buttons pass "GUI/button" and given no OnClick handler, so
        /// it acts as a title label; UpdateText rewrites its caption.
        /// </summary>
        public Button mainTitleLabel;
        
        public Button mainPlayButton;
        
        public Button mainSettingsButton;
        
        public Button mainQuitButton;
        
        public Button mainKeysButton;
        
        public Overlay keysOverlay;
        
        public Container keysContainer;
        
        public Button keysBackButton;
        
        public Button keysLabel;
        
        public Button keysLabel2;
        
        public Overlay settingsOverlay;
        
        public Container settingsContainer;
        
        public Button settingsLanguageButton;
        
        public Button settingsDifficultyButton;
        
        public Button settingsControlsButton;
        
        public Button settingsDisplayButton;
        
        public Button settingsSoundButton;
        
        public Button settingsBackButton;
        
        public Overlay difficultyOverlay;
        
        public Container difficultyContainer;
        
        public Button difficultyBackButton;
        
        public Button difficultyLabel;
        
        /// <summary>
        /// Shows the "menuDifficultyCurrent" text followed by the current difficulty's name;
        /// nothing here watches userSettings.difficultyLevel, so UpdateCurrentDifficultyText has to
        /// be called after that setting changes.
        /// </summary>
        public Button difficultyCurrentLabel;
        
        public Button difficultyEasyButton;
        
        public Button difficultyEasyLabel;
        
        public Button difficultyNormalButton;
        
        public Button difficultyNormalLabel;
        
        public Button difficultyHighButton;
        
        public Button difficultyHighLabel;
        
        public Button difficultyAdvancedButton;
        
        public Button difficultyAdvancedLabel;
        
        public Overlay controlsOverlay;
        
        public Container controlsContainer;
        
        public Button controlsBackButton;
        
        public Button controlsLabel;
        
        public Button invertMouseLabel;
        
        /// <summary>
        /// Starts from application.userSettings.invertMouse and reports changes to
        /// application.ChangeInvertMouse.
        /// </summary>
        public Toggle invertMouseValue;
        
        public Button mouseSensitivityHorizontalLabel;
        
        /// <summary>
        /// Holds the horizontal sensitivity scaled by ten as an int; the conversion is in
        /// CreateSettingsControls.
        /// </summary>
        public NumberValue mouseSensitivityHorizontalValue;
        
        public Button mouseSensitivityVerticalLabel;
        
        public NumberValue mouseSensitivityVerticalValue;
        
        public Button controlsNotesLabel;
        
        public Overlay displayOverlay;
        
        public Container displayContainer;
        
        public Button displayBackButton;
        
        public Button displayLabel;
        
        public Button treePercentageLabel;
        
        /// <summary>
        /// Starts from userSettings.treePercentage as it is, without the scaling used for the mouse
        /// values.
        /// </summary>
        public NumberValue treePercentageValue;
        
        public Button shadowsLabel;
        
        public Toggle shadowsValue;
        
        public Button shadersLabel;
        
        public Toggle shadersValue;
        
        public Button castleQualityLabel;
        
        public Toggle castleQualityValue;
        
        public Button displayBarLabelsLabel;
        
        public Toggle displayBarLabelsValue;
        
        public Overlay soundOverlay;
        
        public Container soundContainer;
        
        public Button soundBackButton;
        
        public Button soundLabel;
        
        public Button musicVolumeLabel;
        
        public NumberValue musicVolumeValue;
        
        public Overlay chooseStoryOverlay;
        
        public Container chooseStoryContainer;
        
        /// <summary>
        /// Filled by FillInStoryList; its entries follow the order of the story collection passed
        /// in.
        /// </summary>
        public List chooseStoryList;
        
        public Button chooseStoryBackButton;
        
        public Overlay chooseChapterOverlay;
        
        public Container chooseChapterContainer;
        
        /// <summary>
        /// Filled by FillInChapterList, which lists only the chapters the user has reached in the
        /// chosen story.
        /// </summary>
        public List chooseChapterList;
        
        public Button chooseChapterBackButton;
        
        public Button chooseChapterLabel;
        
        public Overlay chooseCharacterOverlay;
        
        public Container chooseCharacterContainer;
        
        public Button chooseCharacterMaleButton;
        
        public Button chooseCharacterFemaleButton;
        
        public Button chooseCharacterBackButton;
        
        public Overlay loadingOverlay;
        
        public Container loadingContainer;
        
        public Button loadingLabel;
        
        public Overlay inGameOverlay;
        
        public Container inGameContainer;
        
        /// <summary>
        /// The four bars of the in-game display; their placement is in CreateGameDisplay.
        /// </summary>
        public ProgressBar inGameSpeed;
        
        public ProgressBar inGameHitPoints;
        
        public ProgressBar inGameFireball;
        
        public ProgressBar inGameTimeLeft;
        
        /// <summary>
        /// Starts empty and hidden; UpdateText never touches its text.
        /// </summary>
        public Button inGameMessage;
        
        public Button inGameSpeedLabel;
        
        public Button inGameHitPointsLabel;
        
        public Button inGameFireballLabel;
        
        public Button inGameTimeLeftLabel;
        
        public Overlay storyOverlay;
        
        public Container storyContainer;
        
        /// <summary>
        /// Starts as an empty string, and UpdateText leaves it as it is.
        /// </summary>
        public Button storyText;
        
        public Button storyDoneButton;
        
        public Overlay endStoryOverlay;
        
        public Container endStoryContainer;
        
        public Button endStoryText;
        
        public Button endStoryDoneButton;
        
        /// <summary>
        /// This field and every demo field below stay null until CreateDemoPage runs, and the guard
        /// in UpdateText depends on that.
        /// </summary>
        public Overlay demoPageOverlay;
        
        public Container demoPageContainer;
        
        public Button demoPageButton;
        
        /// <summary>
        /// The three demo text containers cover the same full area of demoPageContainer; only the
        /// first starts visible, and the other two are hidden as soon as they are made.
        /// </summary>
        public Container demoPageTextContainer1;
        
        public Button demoLabel1_1;
        
        public Button demoLabel1_2;
        
        public Container demoPageTextContainer2;
        
        public Button demoLabel2_1;
        
        public Button demoLabel2_2;
        
        public Container demoPageTextContainer3;
        
        public Button demoLabel3_1;
        
        /// <summary>
        /// Kept for GetCurrentDifficulty, which reads userSettings through this field rather than
        /// through a parameter.
        /// </summary>
        private Application application;
        
        /// <summary>
        /// True once at least one item has been added to languageList since its last clear;
        /// ResetLanguageList uses it to skip ClearList on a list that is already empty. The next
        /// two flags keep the same rule for the story and chapter lists.
        /// </summary>
        private bool itemsInLanguageList;
        
        private bool itemsInStoryList;
        
        private bool itemsInChapterList;

        /// <summary>
        /// 2000 and screenHeightDividedByWidth go to the GUISystem unchanged. Every screen is built
        /// eagerly here, so once the constructor returns, every widget field except the demo-page
        /// ones is non-null.
        /// </summary>
        public GUI2(OgreDotNet.OverlayManager overlayManager, OgreDotNet.RenderWindow renderWindow, ProgSettings progSettings, Application application, float screenHeightDividedByWidth)
        {
            this.guiSystem = new RaltaRio.GUI.GUISystem(overlayManager, renderWindow, 2000, screenHeightDividedByWidth);
            // This assignment has to come before the Create calls: CreateSettingsDifficulty calls
            // GetCurrentDifficulty, which dereferences this.application and would throw
            // NullReferenceException if the field were still unset.
            this.application = application;
            
            // The language list is filled here from progSettings, so progSettings.languages must
            // already be a non-null collection when the GUI is constructed.
            this.CreateChooseLanguage(progSettings, application);
            this.CreateMainMenu(application);
            this.CreateKeys(application);
            this.CreateSettings(application);
            this.CreateSettingsDifficulty(application);
            this.CreateSettingsControls(application);
            this.CreateSettingsDisplay(application);
            this.CreateSettingsSound(application);
            this.CreateChooseStory(application);
            this.CreateChooseChapter(application);
            this.CreateChooseCharacter(application);
            this.CreateGameDisplay(application);
            this.CreateStory(application);
            this.CreateEndStory(application);
            this.CreateLoading(application);
            
            // Built after all screens, with its own overlay rather than one of the screen
            // overlays.
            this.fadeOverlay = new Overlay(this.guiSystem, 2001);
            this.fadeContainer = new Container(this.fadeOverlay, null, 0, 0, 1, 1, "GUI/fade", 1);
        }

        /// <summary>
        /// Captions are read from Application.GetMiscTranslationText once, when each widget is
        /// created, so after a language change this method writes every translated caption again.
        /// Each line dereferences a field the constructor made, so calling it before construction
        /// finishes would throw NullReferenceException.
        /// </summary>
        public void UpdateText()
        {
            this.mainTitleLabel.Text = Application.GetMiscTranslationText("menuTitle");
            this.mainPlayButton.Text = Application.GetMiscTranslationText("menuPlay");
            this.mainKeysButton.Text = Application.GetMiscTranslationText("menuKeys");
            this.mainSettingsButton.Text = Application.GetMiscTranslationText("menuSettings");
            this.mainQuitButton.Text = Application.GetMiscTranslationText("menuQuit");
            
            // All back buttons share the "menuBack" key but are separate widgets, so each needs
            // its own line here; a new screen with a back button needs another one.
            this.settingsBackButton.Text = Application.GetMiscTranslationText("menuBack");
            this.settingsLanguageButton.Text = Application.GetMiscTranslationText("menuLanguage");
            this.settingsDifficultyButton.Text = Application.GetMiscTranslationText("menuDifficulty");
            this.settingsControlsButton.Text = Application.GetMiscTranslationText("menuControls");
            this.settingsDisplayButton.Text = Application.GetMiscTranslationText("menuDisplay");
            this.settingsSoundButton.Text = Application.GetMiscTranslationText("menuSound");
            
            this.difficultyLabel.Text = Application.GetMiscTranslationText("menuDifficulty");
            this.controlsLabel.Text = Application.GetMiscTranslationText("menuControls");
            this.displayLabel.Text = Application.GetMiscTranslationText("menuDisplay");
            this.soundLabel.Text = Application.GetMiscTranslationText("menuSound");
            
            this.difficultyBackButton.Text = Application.GetMiscTranslationText("menuBack");
            this.controlsBackButton.Text = Application.GetMiscTranslationText("menuBack");
            this.displayBackButton.Text = Application.GetMiscTranslationText("menuBack");
            this.soundBackButton.Text = Application.GetMiscTranslationText("menuBack");
            
            this.treePercentageLabel.Text = Application.GetMiscTranslationText("menuTreePercentage");
            this.shadowsLabel.Text = Application.GetMiscTranslationText("menuShadows");
            // Each Toggle gets its two captions through TopButtonText and BottomButtonText, and
            // the same "menuOn"/"menuOff" pair is set on all five toggles.
            this.shadowsValue.TopButtonText = Application.GetMiscTranslationText("menuOn");
            this.shadowsValue.BottomButtonText = Application.GetMiscTranslationText("menuOff");
            this.shadersLabel.Text = Application.GetMiscTranslationText("menuShaders");
            this.shadersValue.TopButtonText = Application.GetMiscTranslationText("menuOn");
            this.shadersValue.BottomButtonText = Application.GetMiscTranslationText("menuOff");
            this.castleQualityLabel.Text = Application.GetMiscTranslationText("menuHigherQualityCastleShading");
            this.castleQualityValue.TopButtonText = Application.GetMiscTranslationText("menuOn");
            this.castleQualityValue.BottomButtonText = Application.GetMiscTranslationText("menuOff");
            this.displayBarLabelsLabel.Text = Application.GetMiscTranslationText("menuDisplayBarLabels");
            this.displayBarLabelsValue.TopButtonText = Application.GetMiscTranslationText("menuOn");
            this.displayBarLabelsValue.BottomButtonText = Application.GetMiscTranslationText("menuOff");
            
            this.musicVolumeLabel.Text = Application.GetMiscTranslationText("menuMusicVolume");
            
            this.invertMouseLabel.Text = Application.GetMiscTranslationText("menuInvertMousePitch");
            this.invertMouseValue.TopButtonText = Application.GetMiscTranslationText("menuOn");
            this.invertMouseValue.BottomButtonText = Application.GetMiscTranslationText("menuOff");
            this.mouseSensitivityHorizontalLabel.Text = Application.GetMiscTranslationText("menuMouseSensitivityHorizontal");
            this.mouseSensitivityVerticalLabel.Text = Application.GetMiscTranslationText("menuMouseSensitivityVertical");
            this.controlsNotesLabel.Text = Application.GetMiscTranslationText("menuControlsNotes");
            
            this.difficultyEasyButton.Text = Application.GetMiscTranslationText("menuDifficultyEasy");
            this.difficultyNormalButton.Text = Application.GetMiscTranslationText("menuDifficultyNormal");
            this.difficultyHighButton.Text = Application.GetMiscTranslationText("menuDifficultyHigh");
            this.difficultyAdvancedButton.Text = Application.GetMiscTranslationText("menuDifficultyAdvanced");
            
            this.difficultyEasyLabel.Text = Application.GetMiscTranslationText("menuDifficultyEasyLabel");
            this.difficultyNormalLabel.Text = Application.GetMiscTranslationText("menuDifficultyNormalLabel");
            this.difficultyHighLabel.Text = Application.GetMiscTranslationText("menuDifficultyHighLabel");
            this.difficultyAdvancedLabel.Text = Application.GetMiscTranslationText("menuDifficultyAdvancedLabel");
            
            // Rebuilds the current-difficulty line so that both its prefix and the difficulty name
            // switch to the new language.
            this.UpdateCurrentDifficultyText();
            
            this.keysBackButton.Text = Application.GetMiscTranslationText("menuBack");
            this.keysLabel.Text = Application.GetMiscTranslationText("menuKeysText");
            this.keysLabel2.Text = Application.GetMiscTranslationText("menuKeysText2");

            this.chooseStoryBackButton.Text = Application.GetMiscTranslationText("menuBack");
            this.chooseChapterBackButton.Text = Application.GetMiscTranslationText("menuBack");
            // Uses the "easyHint" key, the same key the chapter screen is created with.
            this.chooseChapterLabel.Text = Application.GetMiscTranslationText("easyHint");

            this.chooseCharacterBackButton.Text = Application.GetMiscTranslationText("menuBack");
            this.chooseCharacterMaleButton.Text = Application.GetMiscTranslationText("menuMale");
            this.chooseCharacterFemaleButton.Text = Application.GetMiscTranslationText("menuFemale");

            this.loadingLabel.Text = Application.GetMiscTranslationText("menuLoading");

            // Only the done button's caption is refreshed; storyText and endStoryText keep
            // whatever text they hold.
            this.storyDoneButton.Text = Application.GetMiscTranslationText("menuAnyKeyToContinue");

            this.endStoryDoneButton.Text = Application.GetMiscTranslationText("menuDone");
            
            // The short captions to the left of the in-game bars.
            this.inGameFireballLabel.Text = Application.GetMiscTranslationText("fireballBar");
            this.inGameSpeedLabel.Text = Application.GetMiscTranslationText("speedBar");
            this.inGameHitPointsLabel.Text = Application.GetMiscTranslationText("hitPointsBar");
            this.inGameTimeLeftLabel.Text = Application.GetMiscTranslationText("timeLeftBar");

            if (this.demoPageOverlay == null) // the demo pages are made when Quit shows them, in the language of that time
                return;
            this.demoLabel1_1.Text = Application.GetMiscTranslationText("menuDemo1_1");
            this.demoLabel1_2.Text = Application.GetMiscTranslationText("menuDemo1_2");
            this.demoLabel2_1.Text = Application.GetMiscTranslationText("menuDemo2_1");
            this.demoLabel2_2.Text = Application.GetMiscTranslationText("menuDemo2_2");
            this.demoLabel3_1.Text = Application.GetMiscTranslationText("menuDemo3_1");
        }
        
        /// <summary>
        /// Unlike the other Create methods it needs progSettings, because the list is filled at
        /// creation; the ItemSelected handler is attached after the list has been filled.
        /// </summary>
        private void CreateChooseLanguage(ProgSettings progSettings, Application application) {
            this.languageOverlay = new Overlay(this.guiSystem, 5);
            this.languageContainer = new Container(this.languageOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            this.languageList = new List(this.languageOverlay, this.languageContainer, 0.35f, 0.35f, 0.3f, 5, "GUI/background", "MainFont", Color.White, 0.03f, 1f);
            this.FillInLanguageList(progSettings);
            this.languageList.ItemSelected += new ListEventHandler(application.LanguageChosen);
        }
        
        /// <summary>
        /// Public so the list can be rebuilt later. It clears old entries first, so calling it
        /// twice does not duplicate names. The flag is set inside the loop, so an empty languages
        /// collection leaves it false and the next reset skips ClearList.
        /// </summary>
        public void FillInLanguageList(ProgSettings progSettings) {
            this.ResetLanguageList();
            foreach (Language language in progSettings.languages) {
                this.languageList.AddListItem(language.name);
                this.itemsInLanguageList = true;
            }
        }
        
        /// <summary>
        /// Four buttons of width 0.15 sit in a row at y 0.8, at x 0.17, 0.34, 0.51 and 0.68. Each
        /// starts 0.17 after the previous one, leaving a 0.02 gap, and the row runs from 0.17 to
        /// 0.83, centred on 0.5. On screen the order is Play, Settings, Keys, Quit.
        /// </summary>
        private void CreateMainMenu(Application application) {
            this.mainOverlay = new Overlay(this.guiSystem, 5);
            this.mainContainer = new Container(this.mainOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            // The title passes no "GUI/button" material and gets no click handler, so it works as
            // plain text.
            this.mainTitleLabel = new Button(this.mainOverlay, this.mainContainer, 0.1f, 0.1f, 0.8f, 0.05f, null, "MainFont", Color.White, 0.08f, null, Application.GetMiscTranslationText("menuTitle"), null, null);
            this.mainPlayButton = new Button(this.mainOverlay, this.mainContainer, 0.17f, 0.8f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuPlay"), null, null);
            // Each OnClick is bound directly to an Application method; GUI2 itself does nothing on
            // a click.
            this.mainPlayButton.OnClick += new ButtonEventHandler(application.PlayButton);
            this.mainSettingsButton = new Button(this.mainOverlay, this.mainContainer, 0.34f, 0.8f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuSettings"), null, null);
            this.mainSettingsButton.OnClick += new ButtonEventHandler(application.SettingsButton);
            this.mainKeysButton = new Button(this.mainOverlay, this.mainContainer, 0.51f, 0.8f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuKeys"), null, null);
            this.mainKeysButton.OnClick += new ButtonEventHandler(application.KeysButton);
            this.mainQuitButton = new Button(this.mainOverlay, this.mainContainer, 0.68f, 0.8f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuQuit"), null, null);
            this.mainQuitButton.OnClick += new ButtonEventHandler(application.QuitButton);
        }
        
        /// <summary>
        /// Back button in the top-left corner, then two text blocks: keysLabel spans x 0.3 to 0.7,
        /// and keysLabel2, below it, spans 0.15 to 0.85.
        /// </summary>
        private void CreateKeys(Application application) {
            this.keysOverlay = new Overlay(this.guiSystem, 5);
            this.keysContainer = new Container(this.keysOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            this.keysBackButton = new Button(this.keysOverlay, this.keysContainer, 0.1f, 0.1f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuBack"), null, null);
            this.keysBackButton.OnClick += new ButtonEventHandler(application.KeysBackButton);
            this.keysLabel = new Button(this.keysOverlay, this.keysContainer, 0.3f, 0.25f, 0.4f, 0.3f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuKeysText"), 0f, 0f, true);
            this.keysLabel2 = new Button(this.keysOverlay, this.keysContainer, 0.15f, 0.65f, 0.7f, 0.35f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuKeysText2"), 0f, 0f, true);
        }

        /// <summary>
        /// Five buttons of width 0.15 at y 0.3, at x = 0.1 + n × 0.1625 for n from 0 to 4 (0.1,
        /// 0.2625, 0.425, 0.5875, 0.75). The last one ends at 0.9, so the margins are 0.1 on both
        /// sides and each gap is 0.1625 − 0.15 = 0.0125. Their font size is 0.04, smaller than the
        /// 0.05 of the back button.
        /// </summary>
        private void CreateSettings(Application application) {
            this.settingsOverlay = new Overlay(this.guiSystem, 5);
            this.settingsContainer = new Container(this.settingsOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            this.settingsBackButton = new Button(this.settingsOverlay, this.settingsContainer, 0.1f, 0.1f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuBack"), null, null);
            this.settingsBackButton.OnClick += new ButtonEventHandler(application.SettingsBackButton);
            this.settingsLanguageButton = new Button(this.settingsOverlay, this.settingsContainer, 0.1f, 0.3f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.04f, null, Application.GetMiscTranslationText("menuLanguage"), null, null);
            this.settingsLanguageButton.OnClick += new ButtonEventHandler(application.SettingsLanguageButton);
            this.settingsDifficultyButton = new Button(this.settingsOverlay, this.settingsContainer, 0.2625f, 0.3f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.04f, null, Application.GetMiscTranslationText("menuDifficulty"), null, null);
            this.settingsDifficultyButton.OnClick += new ButtonEventHandler(application.SettingsDifficultyButton);
            this.settingsControlsButton = new Button(this.settingsOverlay, this.settingsContainer, 0.425f, 0.3f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.04f, null, Application.GetMiscTranslationText("menuControls"), null, null);
            this.settingsControlsButton.OnClick += new ButtonEventHandler(application.SettingsControlsButton);
            this.settingsDisplayButton = new Button(this.settingsOverlay, this.settingsContainer, 0.5875f, 0.3f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.04f, null, Application.GetMiscTranslationText("menuDisplay"), null, null);
            this.settingsDisplayButton.OnClick += new ButtonEventHandler(application.SettingsDisplayButton);
            this.settingsSoundButton = new Button(this.settingsOverlay, this.settingsContainer, 0.75f, 0.3f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.04f, null, Application.GetMiscTranslationText("menuSound"), null, null);
            this.settingsSoundButton.OnClick += new ButtonEventHandler(application.SettingsSoundButton);
        }
        
        /// <summary>
        /// Four rows at y 0.4, 0.55, 0.7 and 0.85, 0.15 apart. Each row has a clickable button at x
        /// 0.1 and, at x 0.3 with width 0.5, a description with no handler. The heading sits at
        /// 0.425 with width 0.15, so it is centred on 0.5.
        /// </summary>
        private void CreateSettingsDifficulty(Application application) {
            this.difficultyOverlay = new Overlay(this.guiSystem, 5);
            this.difficultyContainer = new Container(this.difficultyOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            this.difficultyBackButton = new Button(this.difficultyOverlay, this.difficultyContainer, 0.1f, 0.1f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuBack"), null, null);
            this.difficultyBackButton.OnClick += new ButtonEventHandler(application.DifficultyBackButton);
            this.difficultyLabel = new Button(this.difficultyOverlay, this.difficultyContainer, 0.425f, 0.1f, 0.15f, 0.1f, null, "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuDifficulty"), null, null);
            // Built the same way as in UpdateCurrentDifficultyText, so the two expressions have to
            // stay in step.
            this.difficultyCurrentLabel = new Button(this.difficultyOverlay, this.difficultyContainer, 0.4f, 0.25f, 0.2f, 0.1f, null, "MainFont", Color.White, 0.04f, null, Application.GetMiscTranslationText("menuDifficultyCurrent") + this.GetCurrentDifficulty(), 0f, null);
            this.difficultyEasyButton = new Button(this.difficultyOverlay, this.difficultyContainer, 0.1f, 0.4f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuDifficultyEasy"), null, null);
            this.difficultyEasyButton.OnClick += new ButtonEventHandler(application.DifficultyEasyButton);
            this.difficultyEasyLabel = new Button(this.difficultyOverlay, this.difficultyContainer, 0.3f, 0.4f, 0.5f, 0.1f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuDifficultyEasyLabel"), null, 0.01f, true);
            this.difficultyNormalButton = new Button(this.difficultyOverlay, this.difficultyContainer, 0.1f, 0.55f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuDifficultyNormal"), null, null);
            this.difficultyNormalButton.OnClick += new ButtonEventHandler(application.DifficultyNormalButton);
            this.difficultyNormalLabel = new Button(this.difficultyOverlay, this.difficultyContainer, 0.3f, 0.55f, 0.5f, 0.1f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuDifficultyNormalLabel"), null, 0.01f, true);
            this.difficultyHighButton = new Button(this.difficultyOverlay, this.difficultyContainer, 0.1f, 0.7f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuDifficultyHigh"), null, null);
            this.difficultyHighButton.OnClick += new ButtonEventHandler(application.DifficultyHighButton);
            this.difficultyHighLabel = new Button(this.difficultyOverlay, this.difficultyContainer, 0.3f, 0.7f, 0.5f, 0.1f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuDifficultyHighLabel"), null, 0.01f, true);
            this.difficultyAdvancedButton = new Button(this.difficultyOverlay, this.difficultyContainer, 0.1f, 0.85f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuDifficultyAdvanced"), null, null);
            this.difficultyAdvancedButton.OnClick += new ButtonEventHandler(application.DifficultyAdvancedButton);
            this.difficultyAdvancedLabel = new Button(this.difficultyOverlay, this.difficultyContainer, 0.3f, 0.85f, 0.5f, 0.1f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuDifficultyAdvancedLabel"), null, 0.01f, true);
        }

        /// <summary>
        /// Maps userSettings.difficultyLevel to its translated name. Easy, High and Advanced are
        /// tested explicitly, and Normal, like any other value the enum may hold, falls through to
        /// the "menuDifficultyNormal" text.
        /// </summary>
        private string GetCurrentDifficulty() {
            if (this.application.userSettings.difficultyLevel == DifficultyLevel.Easy) {
                return Application.GetMiscTranslationText("menuDifficultyEasy");
            }
            if (this.application.userSettings.difficultyLevel == DifficultyLevel.High) {
                return Application.GetMiscTranslationText("menuDifficultyHigh");
            }
            if (this.application.userSettings.difficultyLevel == DifficultyLevel.Advanced) {
                return Application.GetMiscTranslationText("menuDifficultyAdvanced");
            }
            return Application.GetMiscTranslationText("menuDifficultyNormal");
        }

        /// <summary>
        /// Call this after changing the difficulty or the language. With Advanced set, for example,
        /// the label reads the "menuDifficultyCurrent" text followed directly by the
        /// "menuDifficultyAdvanced" text; no separator is added here, so any spacing has to come
        /// from the translation.
        /// </summary>
        public void UpdateCurrentDifficultyText() {
            this.difficultyCurrentLabel.Text = Application.GetMiscTranslationText("menuDifficultyCurrent") + this.GetCurrentDifficulty();
        }
        
        /// <summary>
        /// Rows at y 0.4, 0.55 and 0.7, with the label at x 0.1 and its control at x 0.4; the notes
        /// label sits at x 0.5, beside the horizontal sensitivity row.
        /// </summary>
        private void CreateSettingsControls(Application application) {
            this.controlsOverlay = new Overlay(this.guiSystem, 5);
            this.controlsContainer = new Container(this.controlsOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            this.controlsBackButton = new Button(this.controlsOverlay, this.controlsContainer, 0.1f, 0.1f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuBack"), null, null);
            this.controlsBackButton.OnClick += new ButtonEventHandler(application.ControlsBackButton);
            this.controlsLabel = new Button(this.controlsOverlay, this.controlsContainer, 0.425f, 0.1f, 0.15f, 0.1f, null, "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuControls"), null, null);
            this.invertMouseLabel = new Button(this.controlsOverlay, this.controlsContainer, 0.1f, 0.4f, 0.25f, 0.05f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuInvertMousePitch"), null, null);
            this.invertMouseValue = new Toggle(this.controlsOverlay, this.controlsContainer, 0.4f, 0.4f, 0.08f, 0.08f, Application.GetMiscTranslationText("menuOn"), Application.GetMiscTranslationText("menuOff"), application.userSettings.invertMouse, "GUI/background", "MainFont", Color.White, 0.03f, 1f);
            this.invertMouseValue.ValueChanged += new ToggleEventHandler(application.ChangeInvertMouse);
            this.mouseSensitivityHorizontalLabel = new Button(this.controlsOverlay, this.controlsContainer, 0.1f, 0.55f, 0.25f, 0.05f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuMouseSensitivityHorizontal"), null, null);
            // The stored sensitivity is multiplied by ten and cast to int, which truncates toward
            // zero: 0.5 becomes 5, and 0.55 (5.5) also becomes 5, so any part beyond one decimal
            // place is lost on display. The other values passed are 1, 10 and 1.
            this.mouseSensitivityHorizontalValue = new NumberValue(this.controlsOverlay, this.controlsContainer, 0.4f, 0.55f, 0.08f, 0.08f, 1, 10, 1, (int)(application.userSettings.mouseSensitivityHorizontal * 10), "GUI/background", "MainFont", Color.White, 0.03f, 1f);
            this.mouseSensitivityHorizontalValue.ValueChanged += new NumberValueEventHandler(application.ChangeMouseSensitivityHorizontal);
            this.mouseSensitivityVerticalLabel = new Button(this.controlsOverlay, this.controlsContainer, 0.1f, 0.7f, 0.25f, 0.05f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuMouseSensitivityVertical"), null, null);
            // Same scaling and truncation as the horizontal value, read from
            // mouseSensitivityVertical.
            this.mouseSensitivityVerticalValue = new NumberValue(this.controlsOverlay, this.controlsContainer, 0.4f, 0.7f, 0.08f, 0.08f, 1, 10, 1, (int)(application.userSettings.mouseSensitivityVertical * 10), "GUI/background", "MainFont", Color.White, 0.03f, 1f);
            this.mouseSensitivityVerticalValue.ValueChanged += new NumberValueEventHandler(application.ChangeMouseSensitivityVertical);
            this.controlsNotesLabel = new Button(this.controlsOverlay, this.controlsContainer, 0.5f, 0.55f, 0.4f, 0.05f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuControlsNotes"), null, null, true);
        }

        /// <summary>
        /// The left column holds four rows at y 0.4, 0.55, 0.7 and 0.85 (tree percentage, shadows,
        /// shaders, castle shading); the bar-label toggle forms a second column at x 0.5 and 0.8 on
        /// the first row.
        /// </summary>
        private void CreateSettingsDisplay(Application application) {
            this.displayOverlay = new Overlay(this.guiSystem, 5);
            this.displayContainer = new Container(this.displayOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            this.displayBackButton = new Button(this.displayOverlay, this.displayContainer, 0.1f, 0.1f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuBack"), null, null);
            this.displayBackButton.OnClick += new ButtonEventHandler(application.DisplayBackButton);
            this.displayLabel = new Button(this.displayOverlay, this.displayContainer, 0.425f, 0.1f, 0.15f, 0.1f, null, "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuDisplay"), null, null);
            this.treePercentageLabel = new Button(this.displayOverlay, this.displayContainer, 0.1f, 0.4f, 0.25f, 0.05f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuTreePercentage"), null, null);
            // treePercentage goes in directly as an int, with the values 0, 100 and 20.
            this.treePercentageValue = new NumberValue(this.displayOverlay, this.displayContainer, 0.4f, 0.4f, 0.08f, 0.08f, 0, 100, 20, application.userSettings.treePercentage, "GUI/background", "MainFont", Color.White, 0.03f, 1f);
            this.treePercentageValue.ValueChanged += new NumberValueEventHandler(application.ChangeTreePercentage);
            this.shadowsLabel = new Button(this.displayOverlay, this.displayContainer, 0.1f, 0.55f, 0.25f, 0.05f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuShadows"), null, null);
            // Every display toggle starts from its matching userSettings field and reports changes
            // to its own Application handler.
            this.shadowsValue = new Toggle(this.displayOverlay, this.displayContainer, 0.4f, 0.55f, 0.08f, 0.08f, Application.GetMiscTranslationText("menuOn"), Application.GetMiscTranslationText("menuOff"), application.userSettings.shadows, "GUI/background", "MainFont", Color.White, 0.03f, 1f);
            this.shadowsValue.ValueChanged += new ToggleEventHandler(application.ChangeShadows);
            this.shadersLabel = new Button(this.displayOverlay, this.displayContainer, 0.1f, 0.7f, 0.25f, 0.05f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuShaders"), null, null);
            this.shadersValue = new Toggle(this.displayOverlay, this.displayContainer, 0.4f, 0.7f, 0.08f, 0.08f, Application.GetMiscTranslationText("menuOn"), Application.GetMiscTranslationText("menuOff"), application.userSettings.shaders, "GUI/background", "MainFont", Color.White, 0.03f, 1f);
            this.shadersValue.ValueChanged += new ToggleEventHandler(application.ChangeShaders);
            this.castleQualityLabel = new Button(this.displayOverlay, this.displayContainer, 0.1f, 0.85f, 0.25f, 0.05f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuHigherQualityCastleShading"), null, null);
            this.castleQualityValue = new Toggle(this.displayOverlay, this.displayContainer, 0.4f, 0.85f, 0.08f, 0.08f, Application.GetMiscTranslationText("menuOn"), Application.GetMiscTranslationText("menuOff"), application.userSettings.higherQualityCastleShading, "GUI/background", "MainFont", Color.White, 0.03f, 1f);
            this.castleQualityValue.ValueChanged += new ToggleEventHandler(application.ChangeHigherQualityCastleShading);
            this.displayBarLabelsLabel = new Button(this.displayOverlay, this.displayContainer, 0.5f, 0.4f, 0.25f, 0.05f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuDisplayBarLabels"), null, null);
            this.displayBarLabelsValue = new Toggle(this.displayOverlay, this.displayContainer, 0.8f, 0.4f, 0.08f, 0.08f, Application.GetMiscTranslationText("menuOn"), Application.GetMiscTranslationText("menuOff"), application.userSettings.displayBarLabels, "GUI/background", "MainFont", Color.White, 0.03f, 1f);
            this.displayBarLabelsValue.ValueChanged += new ToggleEventHandler(application.ChangeDisplayBarLabels);
        }

        /// <summary>
        /// A single control: musicVolume is passed unscaled, with the values 0, 10 and 1.
        /// </summary>
        private void CreateSettingsSound(Application application) {
            this.soundOverlay = new Overlay(this.guiSystem, 5);
            this.soundContainer = new Container(this.soundOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            this.soundBackButton = new Button(this.soundOverlay, this.soundContainer, 0.1f, 0.1f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuBack"), null, null);
            this.soundBackButton.OnClick += new ButtonEventHandler(application.SoundBackButton);
            this.soundLabel = new Button(this.soundOverlay, this.soundContainer, 0.425f, 0.1f, 0.15f, 0.1f, null, "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuSound"), null, null);
            this.musicVolumeLabel = new Button(this.soundOverlay, this.soundContainer, 0.1f, 0.4f, 0.25f, 0.05f, null, "MainFont", Color.White, 0.03f, null, Application.GetMiscTranslationText("menuMusicVolume"), null, null);
            this.musicVolumeValue = new NumberValue(this.soundOverlay, this.soundContainer, 0.4f, 0.4f, 0.08f, 0.08f, 0, 10, 1, application.userSettings.musicVolume, "GUI/background", "MainFont", Color.White, 0.03f, 1f);
            this.musicVolumeValue.ValueChanged += new NumberValueEventHandler(application.ChangeMusicVolume);
        }
        
        /// <summary>
        /// Full-area screen with a list 0.5 wide starting at x 0.25, so it is centred horizontally,
        /// and a back button in the top-left corner.
        /// </summary>
        private void CreateChooseStory(Application application) {
            this.chooseStoryOverlay = new Overlay(this.guiSystem, 5);
            this.chooseStoryContainer = new Container(this.chooseStoryOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            this.chooseStoryList = new List(this.chooseStoryOverlay, this.chooseStoryContainer, 0.25f, 0.3f, 0.5f, 10, "GUI/background", "MainFont", Color.White, 0.04f, 1f);
            this.chooseStoryList.ItemSelected += new ListEventHandler(application.StoryChosen);
            this.chooseStoryBackButton = new Button(this.chooseStoryOverlay, this.chooseStoryContainer, 0.1f, 0.1f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuBack"), null, null);
            this.chooseStoryBackButton.OnClick += new ButtonEventHandler(application.StoryBackButton);
        }
        
        /// <summary>
        /// Clears the list, then adds story names in the collection's order; an empty collection
        /// leaves both the list and the flag empty, the flag being false.
        /// </summary>
        public void FillInStoryList(LinkedList<Story> stories) {
            this.ResetStoryList();
            foreach(Story story in stories) {
                this.chooseStoryList.AddListItem(story.name);
                this.itemsInStoryList = true;
            }
        }
        
        /// <summary>
        /// Same layout as the story screen, plus a hint label at y 0.8, drawn in MainFont2.
        /// </summary>
        private void CreateChooseChapter(Application application) {
            this.chooseChapterOverlay = new Overlay(this.guiSystem, 5);
            this.chooseChapterContainer = new Container(this.chooseChapterOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            this.chooseChapterList = new List(this.chooseChapterOverlay, this.chooseChapterContainer, 0.25f, 0.3f, 0.5f, 10, "GUI/background", "MainFont", Color.White, 0.04f, 1f);
            this.chooseChapterList.ItemSelected += new ListEventHandler(application.ChapterChosen);
            this.chooseChapterBackButton = new Button(this.chooseChapterOverlay, this.chooseChapterContainer, 0.1f, 0.1f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuBack"), null, null);
            this.chooseChapterBackButton.OnClick += new ButtonEventHandler(application.ChapterBackButton);
            this.chooseChapterLabel = new Button(this.chooseChapterOverlay, this.chooseChapterContainer, 0.1f, 0.8f, 0.8f, 0.1f, null, "MainFont2", Color.White, 0.03f, null, Application.GetMiscTranslationText("easyHint"), null, null, true);
        }
        
        /// <summary>
        /// Finds the first story whose storyID matches and lists its chapters up to the highest one
        /// the user has reached. maxChapter starts at 1, so a story with no saved setting shows
        /// only its first chapter.
        /// </summary>
        public void FillInChapterList(LinkedList<Story> stories, string storyID, UserSettings userSettings) {
            this.ResetChapterList();
            int maxChapter;
            int index;
            foreach (Story story in stories) {
                if (story.storyID == storyID) {
                    maxChapter = 1;
                    // Scans every saved setting without stopping, so if several share the storyID,
                    // the last one in the collection decides maxChapter.
                    foreach (UserStorySetting storySetting in userSettings.storySettings) {
                        if (storySetting.storyID == storyID) {
                            maxChapter = storySetting.chapter;
                        }
                    }
                    index = 1;
                    foreach (string chapter in story.chapters) {
                        // index counts chapters from 1, and the loop stops once it passes
                        // maxChapter: with maxChapter 3 and five chapters, chapters 1 to 3 are
                        // added. A maxChapter of 0 or less adds nothing and leaves the flag false,
                        // and one beyond the chapter count lists them all.
                        if (index > maxChapter) break;
                        this.chooseChapterList.AddListItem(chapter);
                        index++;
                        this.itemsInChapterList = true;
                    }
                    // A list at least as long as LineCount is scrolled toward its end: with 12
                    // items and a LineCount of 10 the position is 12 − 10 + 1 = 3, and with
                    // exactly 10 items it is 1. Shorter lists start at 0. The result is cast to
                    // ushort.
                    if (this.chooseChapterList.ItemCount >= this.chooseChapterList.LineCount) {
                        this.chooseChapterList.ScrollPosition = (ushort)(this.chooseChapterList.ItemCount - this.chooseChapterList.LineCount + 1);
                    } else {
                        this.chooseChapterList.ScrollPosition = 0;
                    }
                    // Returns after the first match, so later stories with the same ID are
                    // ignored.
                    return;
                }
            }
            // Reached only when no story has the ID; by then ResetChapterList has already run, so
            // the list stays empty when the exception propagates.
            throw new ApplicationException("Story not found.");
        }
        
        /// <summary>
        /// The male and female buttons mirror each other at y 0.7: one spans x 0.1 to 0.25 and the
        /// other 0.75 to 0.9, leaving a 0.1 margin on each side.
        /// </summary>
        private void CreateChooseCharacter(Application application) {
            this.chooseCharacterOverlay = new Overlay(this.guiSystem, 5);
            this.chooseCharacterContainer = new Container(this.chooseCharacterOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            this.chooseCharacterBackButton = new Button(this.chooseCharacterOverlay, this.chooseCharacterContainer, 0.1f, 0.1f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuBack"), null, null);
            this.chooseCharacterBackButton.OnClick += new ButtonEventHandler(application.CharacterBackButton);
            this.chooseCharacterMaleButton = new Button(this.chooseCharacterOverlay, this.chooseCharacterContainer, 0.1f, 0.7f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuMale"), null, null);
            this.chooseCharacterMaleButton.OnClick += new ButtonEventHandler(application.CharacterMaleButton);
            this.chooseCharacterFemaleButton = new Button(this.chooseCharacterOverlay, this.chooseCharacterContainer, 0.75f, 0.7f, 0.15f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuFemale"), null, null);
            this.chooseCharacterFemaleButton.OnClick += new ButtonEventHandler(application.CharacterFemaleButton);
        }

        private void CreateLoading(Application application) {
            this.loadingOverlay = new Overlay(this.guiSystem, 5);
            this.loadingContainer = new Container(this.loadingOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            // Centred: 0.4 + 0.2 / 2 = 0.5 across and 0.45 + 0.1 / 2 = 0.5 down.
            this.loadingLabel = new Button(this.loadingOverlay, this.loadingContainer, 0.4f, 0.45f, 0.2f, 0.1f, null, "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuLoading"), null, null);
        }

        /// <summary>
        /// The in-game container passes null where the menu screens pass "GUI/background".
        /// </summary>
        private void CreateGameDisplay(Application application) {
            this.inGameOverlay = new Overlay(this.guiSystem, 5);
            this.inGameContainer = new Container(this.inGameOverlay, null, 0f, 0f, 1f, 1f, null, 1f);
            // The bars stack from x 0.05 with width 0.1 at y 0.9, 0.93, 0.95 and 0.97. The
            // fireball bar is 0.02 tall and the others 0.01, so each bar ends 0.01 above the next:
            // 0.9 + 0.02 = 0.92 before 0.93, and 0.93 + 0.01 = 0.94 before 0.95.
            this.inGameFireball = new ProgressBar(this.inGameOverlay, this.inGameContainer, 0.05f, 0.9f, 0.1f, 0.02f, "GUI/progressLeft1", "GUI/progressRight1", "GUI/progressBlend1", 1f, 0f);
            this.inGameSpeed = new ProgressBar(this.inGameOverlay, this.inGameContainer, 0.05f, 0.93f, 0.1f, 0.01f, "GUI/progressLeft1", "GUI/progressRight1", "GUI/progressBlend1", 1, 0f);
            this.inGameHitPoints = new ProgressBar(this.inGameOverlay, this.inGameContainer, 0.05f, 0.95f, 0.1f, 0.01f, "GUI/progressLeft1", "GUI/progressRight1", "GUI/progressBlend1", 1f, 0f);
            this.inGameTimeLeft = new ProgressBar(this.inGameOverlay, this.inGameContainer, 0.05f, 0.97f, 0.1f, 0.01f, "GUI/progressLeft1", "GUI/progressRight1", "GUI/progressBlend1", 1f, 0f);
            // Centred at 0.3 + 0.4 / 2 = 0.5 across and 0.4 + 0.2 / 2 = 0.5 down, with an empty
            // caption; it is hidden on the next line until its Visible is set.
            this.inGameMessage = new Button(this.inGameOverlay, this.inGameContainer, 0.3f, 0.4f, 0.4f, 0.2f, "GUI/message", "MainFont", Color.White, 0.03f, 0.3f, "", null, null);
            this.inGameMessage.Visible = false;
            // Each label shares its bar's y and height, spans x 0.01 to 0.04 and so ends 0.01
            // before the bar starts at 0.05.
            this.inGameFireballLabel = new Button(this.inGameOverlay, this.inGameContainer, 0.01f, 0.9f, 0.03f, 0.02f, "GUI/message", "MainFont2", Color.White, 0.021f, 0f, Application.GetMiscTranslationText("fireballBar"), null, null);
            this.inGameSpeedLabel = new Button(this.inGameOverlay, this.inGameContainer, 0.01f, 0.93f, 0.03f, 0.01f, "GUI/message", "MainFont2", Color.White, 0.021f, 0f, Application.GetMiscTranslationText("speedBar"), null, null);
            this.inGameHitPointsLabel = new Button(this.inGameOverlay, this.inGameContainer, 0.01f, 0.95f, 0.03f, 0.01f, "GUI/message", "MainFont2", Color.White, 0.021f, 0f, Application.GetMiscTranslationText("hitPointsBar"), null, null);
            this.inGameTimeLeftLabel = new Button(this.inGameOverlay, this.inGameContainer, 0.01f, 0.97f, 0.03f, 0.01f, "GUI/message", "MainFont2", Color.White, 0.021f, 0f, Application.GetMiscTranslationText("timeLeftBar"), null, null);
        }

        /// <summary>
        /// The story text fills 0.05 to 0.95 in both directions, and the done button sits below it,
        /// from y 0.955 to 0.995. Unlike endStoryDoneButton, this button gets no OnClick handler
        /// here.
        /// </summary>
        private void CreateStory(Application application) {
            this.storyOverlay = new Overlay(this.guiSystem, 5);
            this.storyContainer = new Container(this.storyOverlay, null, 0f, 0f, 1f, 1f, "GUI/storyFade", 0f);
            this.storyText = new Button(this.storyOverlay, this.storyContainer, 0.05f, 0.05f, 0.9f, 0.9f, "GUI/story", "MainFont2", Color.White, 0.03f, 0.2f, "", 0.01f, 0.01f, true);
            this.storyDoneButton = new Button(this.storyOverlay, this.storyContainer, 0.4f, 0.955f, 0.2f, 0.04f, "GUI/story", "MainFont2", Color.White, 0.025f, null, Application.GetMiscTranslationText("menuAnyKeyToContinue"), null, null);
        }

        private void CreateEndStory(Application application) {
            this.endStoryOverlay = new Overlay(this.guiSystem, 5);
            this.endStoryContainer = new Container(this.endStoryOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
            // The text height is 0.86, so it ends at 0.91, just above the done button that starts
            // at 0.92.
            this.endStoryText = new Button(this.endStoryOverlay, this.endStoryContainer, 0.05f, 0.05f, 0.9f, 0.86f, "GUI/story", "MainFont2", Color.White, 0.03f, 0.2f, "", 0.01f, 0.01f, true);
            this.endStoryDoneButton = new Button(this.endStoryOverlay, this.endStoryContainer, 0.45f, 0.92f, 0.1f, 0.07f, "GUI/button", "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuDone"), null, null);
            this.endStoryDoneButton.OnClick += new ButtonEventHandler(application.EndStoryDoneButton);
        }

        /// <summary>
        /// Public and not called by the constructor, so the demo fields exist only after this runs.
        /// It builds a centred picture box plus three text layers and shows its overlay at once.
        /// </summary>
        public void CreateDemoPage(Application application, int screenWidth, int screenHeight) {
            this.demoPageOverlay = new Overlay(this.guiSystem, 6);
            this.demoPageContainer = new Container(this.demoPageOverlay, null, 0f, 0f, 1f, 1f, "GUI/background", 1f);
            // The ratios compare a 1024 × 768 reference size with the screen. For 1280 × 1024,
            // widthRatio = 0.8 and heightRatio = 0.75; for 1920 × 1080, widthRatio ≈ 0.533 and
            // heightRatio ≈ 0.711.
            float widthRatio = (float)1024 / screenWidth;
            float heightRatio = (float)768 / screenHeight;
            float width;
            float height;
            // The side with the larger ratio gets 0.95, and the other side is scaled by
            // heightRatio / widthRatio, which equals 0.75 × screenWidth / screenHeight. For 1280 ×
            // 1024: height = 0.95 × 0.75 / 0.8 = 0.890625, and in pixels 0.95 × 1280 = 1216 by
            // 0.890625 × 1024 = 912, which is 4:3. For 1920 × 1080 the else branch gives width =
            // 0.95 × 0.75 = 0.7125.
            if (heightRatio <= widthRatio) {
                // widthRatio is the greater one
                width = 0.95f;
                height = 0.95f * (heightRatio / widthRatio);
            } else {
                // heightRatio is the greater one
                height = 0.95f;
                width = 0.95f * (widthRatio / heightRatio);
            }
            // (1 − size) / 2 centres the box: for 1280 × 1024 it is placed at x 0.025 and y
            // 0.0546875.
            this.demoPageButton = new Button(this.demoPageOverlay, this.demoPageContainer, (1f - width) / 2f, (1f - height) / 2f, width, height, "GUI/demoPage1", "MainFont", Color.White, 0.05f, null, "", null, null);
            // The text containers are added after the picture button as children of
            // demoPageContainer, and each spans the full area.
            this.demoPageTextContainer1 = new Container(this.demoPageOverlay, this.demoPageContainer, 0f, 0f, 1f, 1f, "GUI/background", 1f);
            this.demoLabel1_1 = new Button(this.demoPageOverlay, this.demoPageTextContainer1, 0.5f, 0.1f, 0.25f, 0.05f, null, "MainFont", Color.White, 0.05f, null, Application.GetMiscTranslationText("menuDemo1_1"), 0f, null);
            this.demoLabel1_2 = new Button(this.demoPageOverlay, this.demoPageTextContainer1, 0.06f, 0.62f, 0.55f, 0.05f, null, "MainFont", Color.White, 0.035f, null, Application.GetMiscTranslationText("menuDemo1_2"), 0f, 0f, true);
            this.demoPageTextContainer2 = new Container(this.demoPageOverlay, this.demoPageContainer, 0f, 0f, 1f, 1f, "GUI/background", 1f);
            this.demoLabel2_1 = new Button(this.demoPageOverlay, this.demoPageTextContainer2, 0.06f, 0.55f, 0.28f, 0.05f, null, "MainFont", Color.White, 0.035f, null, Application.GetMiscTranslationText("menuDemo2_1"), 0f, 0f, true);
            this.demoLabel2_2 = new Button(this.demoPageOverlay, this.demoPageTextContainer2, 0.7f, 0.55f, 0.28f, 0.05f, null, "MainFont", Color.White, 0.035f, null, Application.GetMiscTranslationText("menuDemo2_2"), 0f, 0f, true);
            this.demoPageTextContainer2.Visible = false;
            this.demoPageTextContainer3 = new Container(this.demoPageOverlay, this.demoPageContainer, 0f, 0f, 1f, 1f, "GUI/background", 1f);
            this.demoLabel3_1 = new Button(this.demoPageOverlay, this.demoPageTextContainer3, 0.4f, 0.4f, 0.2f, 0.2f, null, "MainFont", Color.White, 0.07f, null, Application.GetMiscTranslationText("menuDemo3_1"), null, null);
            this.demoPageTextContainer3.Visible = false;
            // Only this Create method calls Show on its own overlay; the others leave their
            // overlays as the constructor made them.
            this.demoPageOverlay.Show();
        }

        /// <summary>
        /// Calls ClearList only when the flag says items were added, and resets the flag, so
        /// repeated resets do nothing more.
        /// </summary>
        public void ResetLanguageList() {
            if (this.itemsInLanguageList == true) {
                this.languageList.ClearList();
                this.itemsInLanguageList = false;
            }
        }

        /// <summary>
        /// Same rule as ResetLanguageList, for chooseStoryList; FillInStoryList calls it first.
        /// </summary>
        public void ResetStoryList() {
            if (this.itemsInStoryList == true) {
                this.chooseStoryList.ClearList();
                this.itemsInStoryList = false;
            }
        }
        
        /// <summary>
        /// Same rule for chooseChapterList; FillInChapterList calls it before searching, so the
        /// list is cleared even when the story isn't found.
        /// </summary>
        public void ResetChapterList() {
            if (this.itemsInChapterList == true) {
                this.chooseChapterList.ClearList();
                this.itemsInChapterList = false;
            }
        }
    
        public void CleanUpGUI() {
        }
    }
}
