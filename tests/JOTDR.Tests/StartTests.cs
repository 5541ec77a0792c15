/*
 * Both tests drive the whole application through AppHarness. One confirms the launch dialog, runs
 * frames over the title screen, presses Escape and reads the main menu's button texts. The other
 * cancels the dialog and checks that no Ogre root, render window or form remains.
 */
using System.Windows.Forms;
using OgreDotNet;
using RaltaRio.JOTDR;
using Xunit;

namespace JOTDR.Tests
{
    // The program from its start: the launch dialog, the title screen and the main menu (Play into a chapter: MenuFlowTests).
    public class StartTests
    {
        [Fact]
        public void OkThenEscapeShowsTheMainMenuInTheProgramText()
        {
            using (AppHarness h = new AppHarness())
            {
                h.Start();
                Assert.True(h.RunFrames(10, 0.05f));
                // Ten short frames leave the title screen up, and the main menu shows only after
                // Escape.
                Assert.False(AppHarness.Shown(h.Gui.mainOverlay));
                h.Key(KeyCode.KC_ESCAPE, (char)27);
                Assert.True(h.RunFrames(60, 0.1f));
                Assert.True(AppHarness.Shown(h.Gui.mainOverlay));
                Assert.Equal(new string[] { "Play", "Settings", "Keys", "Quit" }, new string[] { h.Gui.mainPlayButton.Text,
                    h.Gui.mainSettingsButton.Text, h.Gui.mainKeysButton.Text, h.Gui.mainQuitButton.Text });
            }
        }

        [Fact]
        public void CancelInTheLaunchDialogLeavesNoWindow()
        {
            using (AppHarness h = new AppHarness())
            {
                h.Start(null, false);
                Assert.Null(h.App.mRoot);
                Assert.Null(h.App.mRenderWindow);
                Assert.Empty(System.Windows.Forms.Application.OpenForms);
            }
        }
    }
}
