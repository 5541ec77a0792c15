namespace RaltaRio.JOTDR
{
    /// <summary>
    /// The screen the application is showing. OpeningScreen comes first: the
    /// title screen runs in the default state, which nothing assigns.
    /// </summary>
    enum DCState
    {
        /// <summary>
        /// Keep this first: as value 0, it is the state a field of this type starts in.
        /// </summary>
        OpeningScreen,
        EnteringLevelTest,
        ChooseLanguageFirstUse,
        ChooseLanguageFromSettings,
        MainMenu,
        Settings,
        SettingsDifficulty,
        SettingsControls,
        SettingsDisplay,
        SettingsSound,
        Keys,
        ChooseStory,
        ChooseChapter,
        ChooseCharacter,
        InGame,
        EndStoryText
    }
}
