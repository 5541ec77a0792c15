/*
 * Shows an integer spinner: a button displaying the value plus up and down arrow buttons stacked
 * in a 0.03-wide column on the right edge. Arrow clicks step the value by the increment, clamped
 * to the minimum and maximum. SetValue rejects out-of-range values. Every change refreshes the
 * displayed text and raises ValueChanged.
 */
using System.Drawing;

namespace RaltaRio.GUI
{
    public class NumberValue : Container
    {
        private Button valueButton, upButton, downButton;
        private int currentValue, minValue, maxValue, valueIncrement;
        /// <summary>
        /// Raised synchronously with the new value after each change.
        /// </summary>
        public event NumberValueEventHandler ValueChanged;

        public NumberValue(Overlay overlay, GUIItem upper, float x, float y, float width, float height,
            int minValue, int maxValue, int valueIncrement, int currentValue,
            string material, string fontName, Color fontColour, float fontHeight, float alpha) :
            base(overlay, upper, x, y, width, height, material, alpha)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
            this.valueIncrement = valueIncrement;
            this.currentValue = currentValue;
            
            // The value button is narrowed by 0.03 to leave room for the arrow column.
            valueButton = new Button(overlay, this,
                0, 0, width - 0.03f, height,
                null, "MainFont", Color.White, 0.03f, null, "", 0, 0);
            valueButton.Text = currentValue.ToString();

            // The up arrow sits top-right. The down arrow below sits bottom-right, offset by
            // height minus 0.03.
            upButton = new Button(overlay, this,
                width - 0.03f, 0, 0.03f, 0.03f,
                "GUI/upArrow", "MainFont", Color.White, 0.03f, null, "", null, null);
            upButton.OnClick += new ButtonEventHandler(upButton_OnClick);
            downButton = new Button(overlay, this,
                width - 0.03f, height - 0.03f, 0.03f, 0.03f,
                "GUI/downArrow", "MainFont", Color.White, 0.03f, null, "", null, null);
            downButton.OnClick += new ButtonEventHandler(downButton_OnClick);
        }

        /// <summary>
        /// Returns early at the minimum, so no event fires when nothing changes. Otherwise it steps
        /// down and clamps. For example, with min 0, increment 5 and current 3, the value becomes
        /// -2 and is clamped to 0.
        /// </summary>
        private void downButton_OnClick(Button buttonClicked)
        {
            if (currentValue == minValue)
                return;
            currentValue -= valueIncrement;
            if (currentValue < minValue)
                currentValue = minValue;
            UpdateValue();
        }

        /// <summary>
        /// Mirrors the down handler. With max 10, increment 5 and current 8, the value becomes 13
        /// and is clamped to 10.
        /// </summary>
        private void upButton_OnClick(Button buttonClicked)
        {
            if (currentValue == maxValue)
                return;
            currentValue += valueIncrement;
            if (currentValue > maxValue)
                currentValue = maxValue;
            UpdateValue();
        }

        /// <summary>
        /// The range is inclusive. The value is not aligned to the increment, and ValueChanged
        /// fires even when the value is unchanged.
        /// </summary>
        public void SetValue(int value)
        {
            if (value < minValue || value > maxValue)
                throw new CustomExceptions.ValueOutOfRangeException();
            currentValue = value;
            UpdateValue();
        }

        private void UpdateValue()
        {
            valueButton.Text = currentValue.ToString();
            if (ValueChanged != null)
                ValueChanged(currentValue);
        }
    }

}
