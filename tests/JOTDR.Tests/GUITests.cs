/*
 * Tests of the GUI library on the stub overlay manager. Each test builds a GUISystem with the
 * mouse shown and puts full-screen containers on shown overlays. It places buttons, lists, number
 * values, toggles, progress bars or labels on them, then clicks through the GUISystem's mouse
 * notifications. It checks the events raised, or private overlay fields read through
 * AppHarness.Field. AppHarness is used only for its working folder with a copy of the data; Start
 * is never called, so no Application is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using OgreDotNet;
using RaltaRio.CustomExceptions;
using RaltaRio.GUI;
using Xunit;
using Overlay = RaltaRio.GUI.Overlay;

namespace JOTDR.Tests
{
    // The GUI library as the game drives it: a GUISystem on the renderer's overlay manager, told the mouse's
    // movement in screen fractions and its buttons, as Application forwards them.
    public class GUITests : IDisposable
    {
        /// <summary>
        /// This is a field initializer, so the working folder is switched to the temporary copy
        /// before the constructor below runs; Dispose switches it back and deletes the copy.
        /// </summary>
        private AppHarness folder = new AppHarness();
        private GUISystem guiSystem;

        public GUITests()
        {
            new Root("plugins.cfg", "ogre.cfg", "ogre.log");
            guiSystem = new GUISystem(OverlayManager.Instance, null, 2000, 0.75f);
            guiSystem.ShowMouse();
        }

        // The working folder (with the data: GUI/MainFont.fontdef) back as it was.
        public void Dispose()
        {
            folder.Dispose();
        }

        // A shown overlay with a full-screen container, as GUI2 makes each menu.
        private Container Screen(ushort zOrder)
        {
            Overlay overlay = new Overlay(guiSystem, zOrder);
            overlay.Show();
            // The container has no parent, so it becomes the overlay's base item; a second one is
            // refused, as the last test shows.
            return new Container(overlay, null, 0f, 0f, 1f, 1f, "GUI/background", 0.7f);
        }

        private Button MakeButton(Container screen, string text)
        {
            // Every button made here covers x 0.4 to 0.6 and y 0.4 to 0.5, so (0.5, 0.45) is its
            // centre.
            return new Button(screen.overlay, screen, 0.4f, 0.4f, 0.2f, 0.1f, "GUI/button", "MainFont", Color.White, 0.05f, null, text, null, null);
        }

        private void Click(float x, float y)
        {
            // NotifyMouseMove takes a movement, not a position, so each step is the difference
            // from the current cursor. For example, going from (0.5, 0.45) to (0.7, 0.45) is a
            // step of (0.2, 0).
            guiSystem.NotifyMouseMove(x - guiSystem.mouseX, y - guiSystem.mouseY);
            guiSystem.NotifyMouseButtonDown(MouseButton.Left);
            guiSystem.NotifyMouseButtonUp(MouseButton.Left);
        }

        [Fact]
        public void AButtonIsClickedOnceByTheLeftButtonOverItOnAShownOverlay()
        {
            Container screen = Screen(5);
            // This button is made first, at the same place and with no handler; the click still
            // raises the later button's OnClick.
            MakeButton(screen, "a label over the button");
            Button button = MakeButton(screen, "Play");
            List<Button> clicked = new List<Button>();
            button.OnClick += delegate(Button buttonClicked) { clicked.Add(buttonClicked); };

            Click(0.5f, 0.45f);
            Assert.Equal(new Button[] { button }, clicked);

            // A release with no press, a click beside the button and a click on the hidden overlay
            // add nothing.
            guiSystem.NotifyMouseButtonUp(MouseButton.Right);
            Click(0.7f, 0.45f);
            screen.overlay.Hide();
            Click(0.5f, 0.45f);
            Assert.Single(clicked);
        }

        [Fact]
        public void TheOverlayWithTheHigherZOrderGetsTheClick()
        {
            string clicked = "";
            foreach (ushort zOrder in new ushort[] { 5, 6, 4 })
                MakeButton(Screen(zOrder), "z" + zOrder).OnClick += delegate(Button buttonClicked) { clicked += buttonClicked.Text; };

            Click(0.5f, 0.45f);
            Assert.Equal("z6", clicked);
        }

        // The texts on the list's three lines (the line buttons are found where the mouse would click them).
        private string Lines()
        {
            string[] lines = new string[3];
            for (int i = 0; i < 3; i++)
                lines[i] = ((Button)guiSystem.GetItemAt(0.4f, 0.32f + 0.04f * i)).Text;
            return string.Join(",", lines);
        }

        [Fact]
        public void AListScrollsByItsLineCountAndSelectsTheItemUnderTheClick()
        {
            Container screen = Screen(5);
            List list = new List(screen.overlay, screen, 0.25f, 0.3f, 0.5f, 3, "GUI/background", "MainFont", Color.White, 0.04f, 1f);
            foreach (string item in new string[] { "A", "B", "C", "D", "E" })
                list.AddListItem(item);
            List<ushort> selected = new List<ushort>();
            list.ItemSelected += delegate(ushort index) { selected.Add(index); };

            string seen = Lines();
            // This selects row 1 (B, index 1). It then clicks the down button near the list's
            // right edge, which scrolls three rows so D and E show.
            Click(0.4f, 0.36f);
            Click(0.735f, 0.405f);
            seen += " " + Lines();
            // Row 1 now shows E (index 4); row 2 is empty and selects nothing.
            Click(0.4f, 0.36f);
            Click(0.4f, 0.40f);
            // Scrolling down stops with E, the last item, on the top row. Scrolling up then steps
            // three rows back to B, and stops at A.
            for (int i = 0; i < 2; i++)
            {
                Click(0.735f, 0.405f);
                seen += " " + Lines();
            }
            for (int i = 0; i < 3; i++)
            {
                Click(0.735f, 0.315f);
                seen += " " + Lines();
            }

            Assert.Equal("A,B,C D,E, E,, E,, B,C,D A,B,C A,B,C", seen);
            Assert.Equal(new ushort[] { 1, 4 }, selected);

            Click(0.735f, 0.405f);
            // After a scroll, clearing the list and adding one item shows that item on the top row
            // again.
            list.ClearList();
            list.AddListItem("F");
            Assert.Equal("F,,", Lines());
        }

        [Fact]
        public void ANumberValueStepsByItsIncrementWithinItsRange()
        {
            Container screen = Screen(5);
            NumberValue number = new NumberValue(screen.overlay, screen, 0.4f, 0.4f, 0.08f, 0.08f, 0, 10, 3, 5, "GUI/background", "MainFont", Color.White, 0.03f, 1f);
            List<int> values = new List<int>();
            number.ValueChanged += delegate(int value) { values.Add(value); };

            // The upper part steps up from 5: to 8, then to 10, capped at the maximum, then no
            // event at 10. The lower part steps down to 7, 4, 1 and 0, then nothing. So only real
            // changes raise ValueChanged.
            for (int i = 0; i < 3; i++)
                Click(0.465f, 0.415f);
            for (int i = 0; i < 5; i++)
                Click(0.465f, 0.465f);

            Assert.Equal(new int[] { 8, 10, 7, 4, 1, 0 }, values);
            Assert.Throws<ValueOutOfRangeException>(() => number.SetValue(11));
            Assert.Throws<ValueOutOfRangeException>(() => number.SetValue(-1));
        }

        [Fact]
        public void AToggleReportsTheSideChosenAndRefusesEqualTexts()
        {
            Container screen = Screen(5);
            Toggle toggle = new Toggle(screen.overlay, screen, 0.4f, 0.4f, 0.08f, 0.08f, "On", "Off", true, "GUI/background", "MainFont", Color.White, 0.03f, 1f);
            List<bool> values = new List<bool>();
            toggle.ValueChanged += delegate(bool topValueSelected) { values.Add(topValueSelected); };

            // The toggle starts on the top value. The first lower click reports false, the second
            // changes nothing and raises no event, and the upper click reports true.
            Click(0.465f, 0.465f);
            Click(0.465f, 0.465f);
            Click(0.465f, 0.415f);

            Assert.Equal(new bool[] { false, true }, values);
            Assert.Throws<ToggleValuesTheSameException>(() => new Toggle(screen.overlay, screen, 0.6f, 0.4f, 0.08f, 0.08f, "On", "On", true, "GUI/background", "MainFont", Color.White, 0.03f, 1f));
        }

        // "left/width" of the filled, blend and empty sections, "-" for a hidden one.
        private static string Sections(ProgressBar bar)
        {
            string[] sections = new string[3];
            string[] names = { "progressLeft", "progressBlend", "progressRight" };
            for (int i = 0; i < 3; i++)
            {
                OverlayElement section = AppHarness.Field<OverlayElement>(bar, names[i]);
                sections[i] = "-";
                if (section.isVisible())
                    sections[i] = Metric(section, "left") + "/" + Metric(section, "width");
            }
            return string.Join("|", sections);
        }

        private static string Metric(OverlayElement element, string name)
        {
            float value = AppHarness.Field<float>(element, name);
            // Values within 0.0001 of zero print as "0", so float noise or a negative zero does
            // not change the string.
            return Math.Abs(value) < 0.0001f ? "0" : value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        [Fact]
        public void AProgressBarShowsItsFilledBlendAndEmptySections()
        {
            Container screen = Screen(5);
            ProgressBar bar = new ProgressBar(screen.overlay, screen, 0.05f, 0.9f, 0.5f, 0.02f, "GUI/progressLeft1", "GUI/progressRight1", "GUI/progressBlend1", 1f, 0f);

            string seen = Sections(bar);
            foreach (float progress in new float[] { 0.1f, 0.5f, 1f })
            {
                bar.Progress = progress;
                seen += " " + Sections(bar);
            }

            // Lefts are relative to the bar, running 0 to 0.5. Before Progress is set, only the
            // empty section shows, at full width. At 0.5, the filled 0.2, a 0.1 blend from 0.2 and
            // 0.2 empty from 0.3 add up to 0.5, with the blend across the 0.25 mark. At 1, the
            // filled section spans the bar, the blend has width 0 and the empty section is hidden.
            Assert.Equal("-|-|0/0.5 -|0/0.06|0.06/0.44 0/0.2|0.2/0.1|0.3/0.2 0/0.5|0.5/0|-", seen);
        }

        [Fact]
        public void WrappedTextBreaksAtSpacesAndTildesWithTheFontsGlyphs()
        {
            Container screen = Screen(5);
            // 0.158 of the screen's width between the margins: ten glyphs (or spaces) of 0.04 * 0.5 * 0.75.
            Button label = new Button(screen.overlay, screen, 0.1f, 0.1f, 0.178f, 0.3f, null, "MainFont", Color.White, 0.04f, null, "the quick brown fox~jumps", 0.01f, 0.01f, true);

            // There are ten glyphs per line. "the quick brown" would need 15, so the line breaks
            // after "quick". The tilde forces the break before "jumps" and is not shown.
            Assert.Equal("the quick\nbrown fox\njumps", AppHarness.Field<OverlayElement>(label, "textArea").GetCaption());
            // Setting text with a character the font has no glyph for throws.
            Assert.Throws<CharacterNotFoundException>(() => label.Text = "caf\u00e9");
        }

        [Fact]
        public void AnOverlayRefusesASecondBaseItemAndItemsOfAnotherGUISystem()
        {
            Container screen = Screen(5);
            Assert.Throws<OverlayAlreadyHasBaseItemException>(() => new Container(screen.overlay, null, 0f, 0f, 1f, 1f, null, 1f));

            new Root("plugins.cfg", "ogre.cfg", "ogre.log");
            // A second GUISystem on the same overlay manager. A container on its overlay whose
            // parent belongs to the first system is refused.
            Overlay otherOverlay = new Overlay(new GUISystem(OverlayManager.Instance, null, 2000, 0.75f), 5);
            Assert.Throws<ItemNotInSameGUISystemException>(() => new Container(otherOverlay, screen, 0.1f, 0.1f, 0.2f, 0.2f, null, 1f));
        }
    }
}
