using System;
using System.Collections.Generic;
using System.Drawing;
using RaltaRio.CustomExceptions;

namespace RaltaRio.GUI
{
    /// <summary>
    /// A drop down menu or list box type GUI object
    /// </summary>
    public class List : Container
    {
        #region variables

        /// <summary>
        /// A linked list holding all of the list options
        /// </summary>
        private LinkedList<string> options;

        /// <summary>
        /// The position in the options list that the first line in the text box
        /// begins at
        /// </summary>
        private ushort scrollPosition;

        /// <summary>
        /// The number of items in the list
        /// </summary>
        public ushort ItemCount
        {
            get
            {
                // Cast to ushort, so the count is expected to stay within its range.
                return (ushort)options.Count;
            }
        }

        /// <summary>
        /// A linked list containing references to the buttons that are used to
        /// interact with the items in the list
        /// </summary>
        private LinkedList<Button> itemButtons;

        /// <summary>
        /// The button at the top of the list that is used to go back through the items
        /// </summary>
        private Button upButton;

        /// <summary>
        /// The button at the bottom of the list that is used to go forward through the items
        /// </summary>
        private Button downButton;

        /// <summary>
        /// The number of lines that will be displayed in the list
        /// </summary>
        private ushort lines;

        /// <summary>
        /// The number of lines that will be displayed in the list
        /// </summary>
        public ushort LineCount
        {
            get
            {
                return lines;
            }
        }

        #endregion variables

        #region properties

        /// <summary>
        /// The position in the options list that the first line in the text box
        /// begins at
        /// </summary>
        public ushort ScrollPosition
        {
            set
            {
                scrollPosition = value;

                if (scrollPosition < 0)
                {
                    scrollPosition = 0;
                }

                // The comparison uses int, so an empty list gives -1 and the cast on the next line
                // turns it into a ushort.
                if (scrollPosition > options.Count - 1)
                {
                    scrollPosition = (ushort)(options.Count - 1);
                }

                UpdateText();
            }

            get
            {
                return scrollPosition;
            }
        }

        #endregion properties

        #region event handler delegates

        /// <summary>
        /// A delegate that is invoked when a list item is selected
        /// </summary>
        private ListEventHandler itemSelectedHandlers = null;

        /// <summary>
        /// A list of events to be invoked when an item in the list is selected
        /// </summary>
        public event ListEventHandler ItemSelected
        {
            // Synchronized, so adding and removing handlers lock on the list object.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                itemSelectedHandlers += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                itemSelectedHandlers -= value;
            }
        }

        #endregion event handler delegates

        #region constructor

        /// <summary>
        /// Creates a new list object
        /// </summary>
        /// <param name="overlay">The container to add the object to</param>
        /// <param name="upper">The parent object of this object</param>
        /// <param name="x">The x position of the object</param>
        /// <param name="y">The y position of the object</param>
        /// <param name="width">The width of the object</param>
        /// <param name="lines">The number of lines of text visible in the list</param>
        /// <param name="material">The material of the list</param>
        /// <param name="fontName">The name of the font file</param>
        /// <param name="fontHeight">The height of the font</param>
        /// <param name="fontColour">The colour of the font</param>
        /// <param name="alpha">The transparency of the container</param>
        public List(Overlay overlay, GUIItem upper, float x, float y, float width, ushort lines,
            string material, string fontName, Color fontColour, float fontHeight, float alpha)
            : base(overlay, upper, x, y, width, lines * fontHeight, material, alpha)
        {

            // The list is lines * fontHeight tall, one button per visible row.
            this.lines = lines;

            itemButtons = new LinkedList<Button>();
            options = new LinkedList<string>();

            for (ushort j = 0; j < lines; j++)
            {
                // Rows leave a 0.03-wide strip on the right for the arrow buttons.
                itemButtons.AddLast(new Button(overlay, this, 0, j * fontHeight, width - 0.03f,
                    fontHeight, null, "MainFont", Color.White, fontHeight, null, "", 0.0f, 0.0f));

                itemButtons.Last.Value.OnClick += new ButtonEventHandler(ListItem_OnClick);
            }

            upButton = new Button(overlay, this, width - 0.03f, 0, 0.03f,
                    0.03f, "GUI/upArrow", "MainFont", Color.White, 0.03f, null, "", null, null);

            upButton.OnClick += new ButtonEventHandler(upButton_OnClick);


            // The down arrow sits in the bottom 0.03 of that strip, and the up arrow sits at the
            // top.
            downButton = new Button(overlay, this, width - 0.03f, lines * fontHeight - 0.03f, 0.03f,
             0.03f, "GUI/downArrow", "MainFont", Color.White, 0.03f, null, "", null, null);

            downButton.OnClick += new ButtonEventHandler(downButton_OnClick);
        }

        #endregion constructor

        #region event handlers

        /// <summary>
        /// Invoked when a list item button is clicked, and results in the selection of
        /// the approprate list item
        /// </summary>
        /// <param name="buttonClicked">The item in the list that was selected</param>
        private void ListItem_OnClick(Button buttonClicked)
        {
            ushort i = 0;
            Boolean foundItem = false;
            foreach (Button b in itemButtons)
            {
                // The row is found by its position among the row buttons.
                if (b == buttonClicked)
                {
                    foundItem = true;
                    break;
                }
                i++;
            }

            if (!foundItem)
            {
                // Only the row buttons have this handler attached.
                throw new ListItemNotFoundException();
            }

            // Rows below the last item show empty text and fire nothing.
            if (scrollPosition + i <= options.Count - 1 && itemSelectedHandlers != null)
            {
                itemSelectedHandlers((ushort)(scrollPosition + i));
            }
        }

        /// <summary>
        /// Invoked when teh down arrow button is clicked, scrolling the list down
        /// </summary>
        /// <param name="buttonClicked">The down arrow button</param>
        private void downButton_OnClick(Button buttonClicked)
        {
            if (scrollPosition >= options.Count - 1)
            {
                return;
            }

            // Scrolls a whole page, clamped so the last item can still be the top row.
            scrollPosition += lines;

            if (scrollPosition > options.Count - 1)
            {
                scrollPosition = (ushort)(options.Count - 1);
            }

            UpdateText();
        }

        /// <summary>
        /// Invoked when the up arrow button is clicked, scrolling the list up
        /// </summary>
        /// <param name="buttonClicked">The up arrow</param>
        private void upButton_OnClick(Button buttonClicked)
        {
            if (scrollPosition == 0)
            {
                return;
            }

            // Worked out in int, so the difference can go below zero before it is clamped.
            if (scrollPosition - lines < 0)
            {
                scrollPosition = 0;
            }
            else
            {
                scrollPosition -= lines;
            }

            UpdateText();
        }

        #endregion event handlers

        #region methods

        /// <summary>
        /// Adds an item to the list
        /// </summary>
        /// <param name="item">The item to add to the list</param>
        public void AddListItem(string item)
        {
            options.AddLast(item);
            // The scroll position is left as it is when an item is added.
            UpdateText();
        }

        /// <summary>
        /// Clears all of the items in the list
        /// </summary>
        public void ClearList()
        {
            options.Clear();
            // Reset before UpdateText, which skips scrollPosition items before filling the rows.
            scrollPosition = 0;
            UpdateText();
        }

        /// <summary>
        /// Updates the text in the list to match the values in the list (by position)
        /// </summary>
        private void UpdateText()
        {
            ushort i = scrollPosition;

            LinkedList<string>.Enumerator linkedListEnum = options.GetEnumerator();

            //Find the first relevant item
            for (ushort j = 0; j < i; j++)
            {
                linkedListEnum.MoveNext();
            }

            //Loop through each item in the list, adding the items stored starting at
            //the specified place
            foreach (Button b in itemButtons)
            {
                if (i < options.Count)
                {
                    linkedListEnum.MoveNext();
                    // Rows past the last item are blanked so old text does not remain.
                    b.Text = linkedListEnum.Current;
                    i++;
                }
                else
                {
                    b.Text = "";
                }
            }
        }

        #endregion methods
    }
}
