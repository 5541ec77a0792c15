/*
 * Data classes for languages, program settings that list them, a saved chapter per story, and
 * story descriptions with their chapter names. Only Language has a constructor; the rest are
 * filled through their public fields.
 */
using System.Collections.Generic;

namespace RaltaRio.JOTDR
{
    internal class Language
    {
        public string name;
        public string languageCode;

        /// <summary>
        /// Takes the code before the name, the reverse of the order in which the fields are
        /// declared.
        /// </summary>
        public Language(string languageCode, string name)
        {
            this.languageCode = languageCode;
            this.name = name;
        }
    }

    internal class ProgSettings
    {
        public LinkedList<Language> languages;
    }

    internal class UserStorySetting
    {
        public string storyID;
        public int chapter;
    }

    internal class Story
    {
        public string storyID;
        public string fullPath;
        public string name;
        public LinkedList<string> chapters;
    }
}
