/*
 * Runs a 2D GUI on top of an OgreDotNet OverlayManager, using screen coordinates normalised to
 * 0.0–1.0. The constructor builds a cursor overlay and a 3D overlay, and GUI Overlays added later
 * are kept sorted from highest ZOrder to lowest. Each input notification goes to the item that
 * claimed control on the previous event; otherwise it goes to the topmost item under the cursor.
 * Each handler's boolean result decides whether that item keeps control. The class also word-wraps
 * text using glyph sizes read from a font definition file, and Dispose releases all of this once.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using OgreDotNet;
using RaltaRio.CustomExceptions;

namespace RaltaRio.GUI
{
    public class GUISystem
    {
        /// <summary>
        /// Kept in descending ZOrder by AddOverlay, so GetItemAt tests the topmost overlay first.
        /// </summary>
        private LinkedList<Overlay> overlays;
        internal OverlayManager overlayManager;
        private RenderWindow renderWindow;
        /// <summary>
        /// Item that returned true from its last handler; it receives every following event,
        /// whatever lies under the cursor, until a handler returns false.
        /// </summary>
        private GUIItem currentInputObject;

        /// <summary>
        /// Cursor centre in normalised screen units; ShowMouse resets it to the middle, 0.5, 0.5.
        /// </summary>
        internal float mouseX = 0.5f;
        internal float mouseY = 0.5f;
        /// <summary>
        /// Height stays 0.1, and the constructor multiplies the width by the height-to-width ratio
        /// so the cursor looks square: a ratio of 0.75 gives a width of 0.075.
        /// </summary>
        private float mouseWidth = 0.1f;
        private float mouseHeight = 0.1f;

        private bool mouseShowing;
        private OgreDotNet.Overlay mouseOverlay;
        private OgreDotNet.Overlay overlay3D;
        protected OverlayElement mouseOverlayElement;

        /// <summary>
        /// Every node passed to Add3d, recorded even while the 3D overlay is hidden, so Show3d can
        /// attach them again.
        /// </summary>
        LinkedList<SceneNode> sceneNodes = new LinkedList<SceneNode>();
        bool showing3d = true;

        private float screenHeightDividedByWidth;

        private bool disposed;

        public GUISystem(OverlayManager overlayManager, RenderWindow renderWindow, ushort mouseZ, float screenHeightDividedByWidth)
        {
            overlays = new LinkedList<Overlay>();
            this.overlayManager = overlayManager;
            this.renderWindow = renderWindow;

            this.screenHeightDividedByWidth = screenHeightDividedByWidth;
            // Scales the width before the cursor element is sized below, which needs the corrected
            // value.
            mouseWidth *= screenHeightDividedByWidth;

            //Create Mouse Overlay
            mouseOverlay = overlayManager.create("mouse_overlay");
            // The cursor overlay is created hidden here and appears only after ShowMouse.
            mouseOverlay.setZOrder(mouseZ);
            mouseOverlayElement = overlayManager.CreateOverlayElement("Panel", "mouse_element");
            mouseOverlayElement.setMaterialName("GUI/mouse");
            mouseOverlayElement.setDimensions(mouseWidth, mouseHeight);
            // Element positions are top-left corners, so subtracting half of each dimension
            // centres the cursor on mouseX, mouseY; the same offset is used wherever the cursor
            // moves.
            mouseOverlayElement.setPosition(mouseX - mouseWidth / 2, mouseY - mouseHeight / 2);
            mouseOverlay.add2D(OverlayElement.GetOverlayContainerFrom(mouseOverlayElement));

            overlay3D = overlayManager.create("3d_overlay");
            // One below the cursor, so the cursor draws over 3D content. With mouseZ 0 the ushort
            // cast wraps to 65535, which puts the 3D overlay above the cursor.
            overlay3D.setZOrder((ushort)(mouseZ - 1));
            overlay3D.show();
        }

        /// <summary>
        /// The node is attached only while 3D is showing, but it is always remembered so Show3d can
        /// attach it later.
        /// </summary>
        public void Add3d(SceneNode sceneNode)
        {
            if (showing3d)
                overlay3D.add3D(sceneNode);
            sceneNodes.AddLast(sceneNode);
        }

        /// <summary>
        /// Detaches nodes only if they are attached, then clears the list in every case.
        /// </summary>
        public void RemoveAll3d()
        {
            if (showing3d)
            {
                foreach (SceneNode sceneNode in sceneNodes)
                    overlay3D.remove3D(sceneNode);
            }
            sceneNodes.Clear();
        }

        public void Show3d()
        {
            // Re-attaches the remembered nodes only when coming back from a hidden state, which
            // avoids adding the same node twice.
            if (!showing3d)
            {
                foreach (SceneNode sceneNode in sceneNodes)
                    overlay3D.add3D(sceneNode);
                showing3d = true;
            }
            overlay3D.show();
        }

        public void Hide3d()
        {
            // Detaches the nodes as well as hiding the overlay, while keeping them in sceneNodes
            // for Show3d.
            if (showing3d)
            {
                foreach (SceneNode sceneNode in sceneNodes)
                    overlay3D.remove3D(sceneNode);
                showing3d = false;
            }
            overlay3D.hide();
        }

        public void ShowMouse()
        {
            // Each call re-centres the cursor, and NotifyMouseMove moves the cursor only while
            // this flag is set.
            mouseShowing = true;
            mouseX = 0.5f;
            mouseY = 0.5f;
            mouseOverlayElement.setPosition(mouseX - mouseWidth / 2, mouseY - mouseHeight / 2);
            mouseOverlay.show();
        }

        public void HideMouse()
        {
            mouseOverlay.hide();
            mouseShowing = false;
        }

        /// <summary>
        /// Adds an overlay to the GUISystem. Inserts the overlay in the correct order according to the overlay's ZOrder attribute.
        /// </summary>
        public void AddOverlay(Overlay overlay)
        {
            // Inserts before the first overlay with a lower ZOrder. An overlay with equal ZOrder
            // goes after the existing ones: adding 4 to 5,3 gives 5,4,3, and then adding 3 gives
            // 5,4,3,3 with the new one last.
            foreach (Overlay o in overlays)
            {
                if (overlay.ZOrder > o.ZOrder)
                {
                    overlays.AddBefore(overlays.Find(o), overlay);
                    return;
                }
            }
            overlays.AddLast(overlay);
        }

        /// <summary>
        /// Reads the font file again on every call, from a path relative to the current directory.
        /// For each trimmed line starting with "glyph", it splits on single spaces and takes the
        /// first character of token 1. It then parses tokens 2, 4, 3 and 5, in that order, with
        /// Single.Parse under the current culture. A line with too few tokens throws.
        /// </summary>
        internal LinkedList<Glyph> LoadFontDef()
        {
            LinkedList<Glyph> glyphs = new LinkedList<Glyph>();
            string currentLine;
            string[] splitLine;
            StreamReader fd = new StreamReader("GUI/MainFont.fontdef");
            do
            {
                currentLine = fd.ReadLine();
                if (currentLine != null)
                {
                    currentLine = currentLine.Trim();
                    if (currentLine.StartsWith("glyph"))
                    {
                        splitLine = currentLine.Split(' ');
                        // An empty token 1, as a double space produces, is skipped instead of
                        // indexed.
                        if (splitLine[1] != String.Empty)
                            glyphs.AddLast(new Glyph(splitLine[1][0], Single.Parse(splitLine[2]), Single.Parse(splitLine[4]), Single.Parse(splitLine[3]), Single.Parse(splitLine[5])));
                    }
                }
            }
            while (currentLine != null);
            return glyphs;
        }

        /// <summary>
        /// Walks the cleaned text one character at a time and adds up each character's width. When
        /// the next character would overflow width, it breaks at the last space that follows a word
        /// on the current line; otherwise it breaks hard before that character. A character's width
        /// is the glyph's texture aspect times fontHeight, scaled by screen aspect. For example,
        /// fontHeight 0.05 and a glyph 0.02 wide and 0.04 high in texture units give 0.025, and a
        /// ratio of 0.75 makes that 0.01875. Empty text returns an empty string.
        /// </summary>
        internal string CreateWrappedText(float width, string fontName, float fontHeight, float spaceWidth, string sourceText)
        {
            StringBuilder wrappedText = new StringBuilder();
            sourceText = CleanText(sourceText);

            // Reloaded from disk on each call.
            LinkedList<Glyph> glyphs = LoadFontDef();

            float lineLength = 0.0f;
            float currentLength;
            int counter = 0; //Position in string
            int subStringStart = 0; //Start position in string to add from previous lines
            // Position of a candidate break space; -1 means none. It is compared with
            // subStringStart so that a space from an earlier line is never used.
            int lastSpaceIndex = -1;
            float u1, u2, v1, v2;
            u1 = u2 = v1 = v2 = 0;
            // True once the current line has a non-space character, so leading spaces are never
            // taken as break points.
            bool hasBeenAWordLastTime = false;
            // Set after an automatic wrap so that spaces at the start of the new line are dropped.
            bool justTriggeredWidth = false;


            while (counter < sourceText.Length)
            {
                if (sourceText[counter] == '\n')
                {
                    // Copies the line through the explicit newline, keeping the newline, and
                    // starts a new line with zero width.
                    wrappedText.Append(sourceText.Substring(subStringStart, counter - subStringStart + 1));
                    counter++;
                    subStringStart = counter;

                    lineLength = 0.0f;
                    hasBeenAWordLastTime = false;
                    justTriggeredWidth = false;

                    continue;
                }

                if (sourceText[counter] == ' ')
                {
                    if (hasBeenAWordLastTime == true)
                    {
                        lastSpaceIndex = counter;
                    }
                }
                else
                {
                    hasBeenAWordLastTime = true;
                }

                if (sourceText[counter] != ' ')
                {
                    // Linear search through the glyph list; a character not found in it stops the
                    // whole wrap with an exception.
                    bool characterFound = false;
                    foreach (Glyph g in glyphs)
                    {
                        if (g.character == sourceText[counter])
                        {
                            u1 = g.u1;
                            u2 = g.u2;
                            v1 = g.v1;
                            v2 = g.v2;
                            characterFound = true;
                            break;
                        }
                    }
                    if (!characterFound)
                        throw new CharacterNotFoundException();
                }

                if (sourceText[counter] == ' ')
                {
                    // Advances subStringStart together with counter, so leading spaces after a
                    // wrap are left out of the output.
                    if (justTriggeredWidth && !hasBeenAWordLastTime)
                    {
                        counter++;
                        subStringStart = counter;
                        continue;
                    }
                    // Spaces use the caller's spaceWidth, which is then scaled by screen aspect
                    // like glyph widths.
                    currentLength = spaceWidth;
                }
                else
                {
                    currentLength = (fontHeight / (v2 - v1)) * (u2 - u1);
                }
                currentLength *= screenHeightDividedByWidth;
                // Widths above three times the font height are cut back to fontHeight, and
                // negative widths are raised to zero.
                if (currentLength > fontHeight * 3)
                    currentLength = fontHeight;

                if (currentLength < 0)
                    currentLength = 0;

                // Without this check, a character wider than width would hit the wrap branch at
                // the start of an empty line, append nothing and retry the same character without
                // end.
                if (currentLength >= width)
                    throw new CharacterWidthTooLargeException();

                if (currentLength + lineLength > width)
                {
                    // No usable space on this line: breaks before the current character. Counter
                    // is not advanced, so that character is measured again on the new line.
                    if (lastSpaceIndex < subStringStart)
                    {
                        wrappedText.Append(sourceText.Substring(subStringStart, counter - subStringStart));
                        subStringStart = counter;
                    }
                    else
                    {
                        // Breaks at the space and leaves the space out. Counter rewinds to just
                        // after it, so the characters after the space are measured again on the
                        // new line.
                        wrappedText.Append(sourceText.Substring(subStringStart, lastSpaceIndex - subStringStart));
                        subStringStart = counter = lastSpaceIndex + 1;
                    }

                    wrappedText.Append("\n");
                    lineLength = 0.0f;
                    hasBeenAWordLastTime = false;
                    justTriggeredWidth = true;
                    continue;
                }
                // On the final character, whatever remains from subStringStart is appended and the
                // loop ends.
                if (counter == sourceText.Length - 1)
                {
                    wrappedText.Append(sourceText.Substring(subStringStart));
                    break;
                }
                lineLength += currentLength;
                counter++;
            }
            return wrappedText.ToString();
        }

        internal string CleanText(string text)
        {
            // The order of steps matters: "Hello\nworld~\nBye" becomes "Hello\nworld~Bye" after
            // "~\n" is collapsed, then "Hello world~Bye" after the remaining newlines become
            // spaces, and finally "Hello world\nBye". Source newlines thus act as spaces, and only
            // "~" marks a real line break.
            return text.Replace("\t", "").Replace("\r", "").Replace("\n ", " ").Replace("~\n", "~").Trim('\n').Replace("\n", " ").Replace("~", "\n");
        }

        private GUIItem GetItemToNotify()
        {
            // An item holding control takes precedence over hit-testing at the cursor.
            if (currentInputObject != null)
                return currentInputObject;
            return GetItemAt(mouseX, mouseY);
        }

        private void StoreCurrentItem(GUIItem item, bool retainControl)
        {
            // The boolean comes from the item's own handler, so each handler decides whether input
            // stays captured.
            if (retainControl)
                currentInputObject = item;
            else
                currentInputObject = null;
        }

        public void NotifyMouseMove(float x, float y)
        {
            // The cursor moves and is clamped to 0.0–1.0 only while shown. The item is still
            // notified with the raw deltas when the cursor is hidden, and hit-testing then uses
            // the last stored position.
            if (mouseShowing)
            {
                mouseX += x;
                if (mouseX > 1.0f)
                    mouseX = 1.0f;
                else if (mouseX < 0.0f)
                    mouseX = 0.0f;

                mouseY += y;
                if (mouseY > 1.0f)
                    mouseY = 1.0f;
                else if (mouseY < 0.0f)
                    mouseY = 0.0f;
                mouseOverlayElement.setPosition(mouseX - mouseWidth / 2, mouseY - mouseHeight / 2);
            }

            GUIItem objectToNotify = GetItemToNotify();
            if (objectToNotify != null)
                StoreCurrentItem(objectToNotify, objectToNotify.NotifyMouseMove(x, y));
        }

        public void NotifyKeyDown(char keyChar, KeyCode keyCode)
        {
            GUIItem objectToNotify = GetItemToNotify();
            if (objectToNotify != null)
                StoreCurrentItem(objectToNotify, objectToNotify.NotifyKeyDown(keyChar, keyCode));
        }

        public void NotifyKeyUp(char keyChar, KeyCode keyCode)
        {
            GUIItem objectToNotify = GetItemToNotify();
            if (objectToNotify != null)
                StoreCurrentItem(objectToNotify, objectToNotify.NotifyKeyUp(keyChar, keyCode));
        }

        public void NotifyMouseButtonDown(MouseButton mouseButton)
        {
            GUIItem objectToNotify = GetItemToNotify();
            if (objectToNotify != null)
                StoreCurrentItem(objectToNotify, objectToNotify.NotifyMouseButtonDown(mouseButton));
        }

        public void NotifyMouseButtonUp(MouseButton mouseButton)
        {
            GUIItem objectToNotify = GetItemToNotify();
            if (objectToNotify != null)
                StoreCurrentItem(objectToNotify, objectToNotify.NotifyMouseButtonUp(mouseButton));
        }

        /// <summary>
        /// Gets the object closest to the viewer at the given screen position.
        /// </summary>
        /// <param name="x">The x location on the screen in a 0.0 - 1.0 scale.</param>
        /// <param name="y">The y location on the screen in a 0.0 - 1.0 scale.</param>
        /// <returns>The object at the screen position. Null if no object was found at the position.</returns>
        internal GUIItem GetItemAt(float x, float y)
        {
            // Goes in list order, which is descending ZOrder, so the topmost overlay with an item
            // at the point wins.
            foreach (Overlay overlay in overlays)
            {
                GUIItem overlayItem = overlay.GetItemAt(x, y);
                if (overlayItem != null)
                    return overlayItem;
            }
            return null;
        }

        public void Dispose()
        {
            // The flag makes repeated calls do nothing, so resources are released only once.
            if (this.disposed)
                return;
            disposed = true;

            foreach (Overlay o in overlays)
                o.Dispose();

            mouseOverlayElement.Dispose();
            mouseOverlay.Dispose();

            // Must run before overlay3D is disposed, because it detaches nodes through that
            // overlay.
            RemoveAll3d();
            this.overlay3D.Dispose();

            overlayManager.destroyAllOverlayElements();
        }
    }
}
