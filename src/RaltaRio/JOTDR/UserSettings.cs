/*
 * Holds the player's settings as public fields that callers read and write directly. Fields with
 * initialisers start at the shown defaults. The rest start at the language defaults: strings and
 * soundSettings begin as null, and the flags begin as false.
 */
using System.Collections.Generic;
using OgreDotNet;
using Math3D;
using RaltaRio.GUI;

namespace RaltaRio.JOTDR
{
    // Sort of mooshed and simplified version of Objective. Designed to store
    // user settings in the MainMenu (like difficulty etc).
    internal class UserSettings
    {
        public string language;
        public bool invertMouse;
        public bool shadows;
        public bool testLevel;
        public string videoDevice;
        public string videoMode;
        public string antialiasing;
        public SoundSettings soundSettings;

        public int treePercentage = 100;
        public int musicVolume = 5;
        public bool shaders = true;
        public bool higherQualityCastleShading = true;
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add per-story entries right
        /// away.
        /// </summary>
        public LinkedList<UserStorySetting> storySettings = new LinkedList<UserStorySetting>();
        // Test level parameters
        public string testLevelStoryID = "Main";
        public int testLevelNumber = 1;

        public DifficultyLevel difficultyLevel = DifficultyLevel.Normal;

        public bool displayBarLabels = true;
        
        /// <summary>
        /// Stored as decimal, and the double literal 0.5 converts to it exactly.
        /// </summary>
        public decimal mouseSensitivityHorizontal = (decimal)0.5;
        public decimal mouseSensitivityVertical = (decimal)0.5;
        public bool fullscreen = true;
        public bool vSync = true;
    }
}
