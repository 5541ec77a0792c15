using System.Drawing;
using OgreDotNet;

namespace RaltaRio.GUI
{
    /// <summary>
    /// A panel with a caption. With a click handler it is a button, without one a label.
    /// </summary>
    public class Button : Container
    {
        /// <summary>
        /// Created once in the constructor and only re-captioned and moved afterwards; this button
        /// disposes it.
        /// </summary>
        private TextAreaOverlayElement textArea;
        private string text;
        /// <summary>
        /// Null means the text is centred horizontally. A value is also used as the margin on both
        /// sides when wrapping.
        /// </summary>
        private float? textX;
        /// <summary>
        /// Null means the block of lines is centred vertically, which depends on how many lines the
        /// caption has.
        /// </summary>
        private float? textY;
        private float fontHeight;
        private string fontName;
        private bool wrap;
        private bool disposed;

        /// <summary>
        /// Fired with the button when the left mouse button is released over it.
        /// </summary>
        public event ButtonEventHandler OnClick;

        /// <summary>
        /// The caption. Wrapped to the button's width if the button wraps its text.
        /// </summary>
        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                UpdateText();
            }
        }

        /// <summary>
        /// Creates a button whose text stays on the lines it is given.
        /// </summary>
        /// <param name="textX">The left of the text inside the button, null to centre it.</param>
        /// <param name="textY">The top of the text inside the button, null to centre it.</param>
        public Button(Overlay overlay, GUIItem upper, float x, float y, float width, float height,
            string material, string fontName, Color fontColour, float fontHeight, float? alpha,
            string text, float? textX, float? textY) :
            this(overlay, upper, x, y, width, height, material, fontName, fontColour, fontHeight, alpha, text, textX, textY, false)
        {
        }

        /// <summary>
        /// Creates a button.
        /// </summary>
        /// <param name="textX">The left of the text inside the button, null to centre it.</param>
        /// <param name="textY">The top of the text inside the button, null to centre it.</param>
        /// <param name="wrap">True to break the text into lines that fit the button's width.</param>
        public Button(Overlay overlay, GUIItem upper, float x, float y, float width, float height,
            string material, string fontName, Color fontColour, float fontHeight, float? alpha,
            string text, float? textX, float? textY, bool wrap) :
            base(overlay, upper, x, y, width, height, material, alpha)
        {
            this.fontName = fontName;
            this.fontHeight = fontHeight;
            this.textX = textX;
            this.textY = textY;
            this.wrap = wrap;

            // The shared counter gives each overlay element a unique name; it is bumped straight
            // after use so the next element never reuses it.
            textArea = (TextAreaOverlayElement)overlay.guiSystem.overlayManager.CreateOverlayElement("TextArea", "element" + currentElementID);
            currentElementID++;
            textArea.setMetricsMode(GuiMetricsMode.GMM_RELATIVE);
            textArea.SetFontName(fontName);
            textArea.SetCharHeight(fontHeight);
            textArea.SetColour(fontColour);
            // Centre alignment anchors the text at its middle, so UpdateText places it at width /
            // 2 rather than at the left edge.
            if (textX == null)
                textArea.SetAlignment(TextAreaOverlayElement.Alignment.Center);
            OverlayElement.GetOverlayContainerFrom(overlayElement).addChild(textArea);

            // Set last because UpdateText needs the text area, the font and the offsets already in
            // place.
            Text = text;
        }

        /// <summary>
        /// Re-wraps and re-positions the caption. Runs on every Text change because the line count
        /// drives the vertical centring.
        /// </summary>
        private void UpdateText()
        {
            // Null text is shown as an empty caption.
            string caption = text;
            if (caption == null)
                caption = "";
            if (wrap)
            {
                // The left offset is used as the margin on both sides, e.g. width 0.4 and textX
                // 0.02 leave 0.36 for the text. Spaces count as half the font height.
                float margin = 0.0f;
                if (textX != null)
                    margin = (float)textX;
                caption = guiSystem.CreateWrappedText(width - 2 * margin, fontName, fontHeight, fontHeight / 2, caption);
            }
            textArea.SetCaption(caption);

            // One more line than there are line breaks, so an empty caption still counts as one
            // line.
            int lineCount = 1;
            foreach (char c in caption)
            {
                if (c == '\n')
                    lineCount++;
            }

            float left;
            float top;
            if (textX == null)
                left = width / 2;
            else
                left = (float)textX;
            if (textY == null)
                top = (height - lineCount * fontHeight) / 2;
            else
                top = (float)textY;
            textArea.setPosition(left, top);
        }

        public override bool AcceptInput()
        {
            // True only while a click handler is attached, so a button without one acts as a plain
            // label.
            return OnClick != null;
        }

        public override bool NotifyMouseButtonUp(MouseButton mouseButton)
        {
            if (mouseButton == MouseButton.Left && OnClick != null)
                OnClick(this);
            // Always false, so the GUI system never keeps routing input to this button after the
            // release.
            return false;
        }

        public override void Dispose()
        {
            // Guards against a second Dispose releasing the text area twice.
            if (disposed)
                return;
            disposed = true;
            textArea.Dispose();
            base.Dispose();
        }
    }
}
