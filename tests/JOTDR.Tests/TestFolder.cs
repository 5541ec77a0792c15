using System;

namespace JOTDR.Tests
{
    // The game reads its data (GUI/MainFont.fontdef ...) from the working folder; the build copies data/ to the test output folder.
    public static class TestFolder
    {
        public static void UseOutputFolder()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
