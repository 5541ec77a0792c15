using System;
using System.Drawing;
using OgreDotNet;
using System.Xml.Serialization;

namespace RaltaRio.GUI
{
	/// <summary>
	/// A toggle can switch between two prearranged values. The top button or the bottom button will be shown fully as the selected value.
	/// ValueChanged event can be attached for handling dynamic value updates.
	/// </summary>
	public class Toggle : Container
	{
		/// <summary>
		/// Shows the selected text. It has no click handler, so it only displays the value.
		/// </summary>
		Button valueButton;
		Button topButton, bottomButton;

		bool topValueSelected;

		/// <summary>
		/// Returns the text on the top button.
		/// </summary>
		public string TopButtonText
		{
			get { return topButton.Text; }
			set 
			{ 
				// Keeps the displayed value in step when the selected side's text changes.
				topButton.Text = value;
				//Update the selected value text if the top value was selected originally.
				if(topValueSelected)
					valueButton.Text = value;
			}
		}

		/// <summary>
		/// Returns the text on the bottom button.
		/// </summary>
		public string BottomButtonText
		{
			get { return bottomButton.Text; }
			set 
			{ 
				bottomButton.Text = value;
				//Update the selected value text button if the bottom value was selected originally.
				if(!topValueSelected)
					valueButton.Text = value;
			}
		}

		/// <summary>
		/// Creates a toggle given the default parameters.
		/// </summary>
		/// <param name="overlay">Overlay GUIItem which can attach overlay items.</param>
		/// <param name="x">The x position of the toggle.</param>
		/// <param name="y">The y position of the toggle.</param>
		/// <param name="width">Toggle width.</param>
		/// <param name="height">Toggle height.</param>
		/// <param name="topButtonText">Top button text value before toggle.</param>
		/// <param name="bottomButtonText">Bottom button text value after toggle.</param>
		/// <param name="topValueSelected">True if the top value is selected initially, false for the bottom value.</param>
		/// <param name="material">The toggle button/panel material</param>
		/// <param name="fontName">The font name.</param>
		/// <param name="fontColour">The font colour.</param>
		/// <param name="fontHeight">The height of the font.</param>
		/// <param name="alpha">The GUI alpha, multiplies the alpha of the material for a cascading alpha effect for containers.</param>
		public Toggle(Overlay overlay, GUIItem upper, float x, float y, float width, float height, string topButtonText, string bottomButtonText, bool topValueSelected, string material, string fontName, Color fontColour, float fontHeight, float alpha)
			: base(overlay, upper, x, y, width, height, material, alpha)
		{
			this.topValueSelected = topValueSelected;

			// Equal texts would make the two choices look the same, so they are rejected.
			if (bottomButtonText == topButtonText)
				throw new RaltaRio.CustomExceptions.ToggleValuesTheSameException();

			//Create the top and bottom buttons..
			valueButton = new Button(overlay, this, 0, 0, width - 0.03f, height, null, "MainFont", Color.White, 0.03f, null, "", 0.0f, 0.0f);

			if(topValueSelected)
				valueButton.Text = topButtonText;
			else
				valueButton.Text = bottomButtonText;

			// Both choice buttons are 0.03 squares on the right, at the top and at the bottom.
			topButton = new Button(overlay, this, width - 0.03f, 0, 0.03f, 0.03f, "GUI/button", "MainFont", Color.White, 0.03f, null, topButtonText, null, null);
			topButton.OnClick += new ButtonEventHandler(topButton_OnClick);

			bottomButton = new Button(overlay, this, width - 0.03f, height - 0.03f, 0.03f, 0.03f, "GUI/button", "MainFont", Color.White, 0.03f, null, bottomButtonText, null, null);
			bottomButton.OnClick += new ButtonEventHandler(bottomButton_OnClick);


		}

		void bottomButton_OnClick(Button buttonClicked)
		{
			// Clicking the side that is already selected neither changes anything nor fires
			// ValueChanged.
			if (!topValueSelected)
				return;

			topValueSelected = false;

			UpdateValue();
		}

		void topButton_OnClick(Button buttonClicked)
		{
			if (topValueSelected)
				return;

			topValueSelected = true;

			UpdateValue();
		}

		void UpdateValue()
		{
			//Update the value displayed.
			if(topValueSelected)
				valueButton.Text = topButton.Text;
			else
				valueButton.Text = bottomButton.Text;

			//Fire off the value changed with the new top value selected.
			if(ValueChanged != null)
				ValueChanged(topValueSelected);
		}

		/// <summary>
		/// Fired when the value changed, passes true when the top value is selected.
		/// </summary>
		public event ToggleEventHandler ValueChanged;
	}

	/// <summary>
	/// A progress bar gives feedback to the user on a task done over time. 
	/// </summary>
	public class ProgressBar : Container
	{
		OverlayElement progressLeft;
		OverlayElement progressBlend;
		OverlayElement progressRight;

		//Float value from 0 to 1, indicating the progress.
		float progress = 0;

		bool disposed;

		float blendWidth = 0.2f;

		public float Progress
		{
			get
			{
				return progress;
			}
			set
			{
				// Progress runs from 0 to 1. The filled part and the blend together span progress
				// * 1.2 of the width, so the blend only fully passes the end at 1.
				progress = value;

				//Calculate the total width of the three progress elements.
				float totalWidth = progress *(1 + blendWidth);

				//No progress.
				if (totalWidth == 0.0f)
				{
					// At zero only the right section is shown, across the full width.
					progressLeft.hide();
					progressBlend.hide();
					progressRight.show();

					progressRight.setWidth(1 * width);
					progressRight.setPosition(0,0);
					return;

				}

				//Progress within the blend width.
				if (totalWidth <= blendWidth)
				{
					progressLeft.hide();

					progressBlend.show();
					progressBlend.setPosition(0,0);
					progressBlend.setWidth(totalWidth * width);

					progressRight.show();
					progressRight.setPosition(totalWidth * width, 0);
					progressRight.setWidth((1-totalWidth) * width);

					return;
				}

				//Partial progress
				if (totalWidth > blendWidth && totalWidth < 1.0f)
				{
					// Example: progress 0.5 gives a total of 0.6, so left spans 0.4, blend spans
					// 0.4 to 0.6 and right fills the remaining 0.4.
					progressLeft.show();
					progressLeft.setWidth((totalWidth - blendWidth) * width);

					progressBlend.show();
					progressBlend.setPosition((totalWidth - blendWidth) * width,0);
					progressBlend.setWidth(blendWidth * width);

					progressRight.show();
					progressRight.setPosition(totalWidth * width, 0);
					progressRight.setWidth((1-totalWidth) * width);

					return;
				}

				if (totalWidth >= 1.0f)
				{
					progressLeft.show();
					progressLeft.setWidth((totalWidth - blendWidth) * width);

					progressBlend.show();
					progressBlend.setPosition((totalWidth - blendWidth) * width,0);
					// At progress 1 left fills the width and the blend width becomes zero.
					progressBlend.setWidth((1-(totalWidth-blendWidth)) * width);

					progressRight.hide();

					return;
				}


			}
		}

		/// <summary>
		/// Creates a progress bar given the default parameters.
		/// </summary>
		/// <param name="overlay">The overlay GUIItem in which this progress bar can attach overlay elements.</param>
		/// <param name="x">The x position of the progress bar.</param>
		/// <param name="y">The y position of the progressbar.</param>
		/// <param name="width">The width of this progressbar.</param>
		/// <param name="height">The height of this progressbar.</param>
		/// <param name="materialLeft">The material for the left portion of the progressbar.</param>
		/// <param name="materialRight">The material for the right portion of the progressbar.</param>
		/// <param name="materialBlend">The material for the curtain/blend portion of the progressbar.</param>
		/// <param name="alpha">The alpha to set the entire progress bar to.</param>
		/// <param name="progress">The progress already made, setting this to 0.5f gives a good example of a halfway complete progress bar.</param>
		public ProgressBar(Overlay overlay, GUIItem upper, float x, float y, float width, float height, string materialLeft, string materialRight, string materialBlend, float alpha, float progress)
			: base(overlay, upper, x, y, width, height, null, alpha)
		{
			//Create three panels for blending...
			CreateSection(overlay, ref progressLeft, materialLeft, 0, 0, width, height);
			// Each section starts at full size; the Progress setter then sizes and places them.
			CreateSection(overlay, ref progressBlend, materialBlend, 0, 0, width, height);
			CreateSection(overlay, ref progressRight, materialRight, 0, 0, width, height);

			Progress = progress;

		}

		void CreateSection(Overlay overlay, ref OverlayElement element, string material, float x, float y, float width, float height)
		{
			// Uses the same counter as the other GUI items so that element names stay unique.
			element = overlay.guiSystem.overlayManager.CreateOverlayElement("Panel", "element" + GUIItem.currentElementID);

			//Relative based...
			element.setMetricsMode(GuiMetricsMode.GMM_RELATIVE);

			GUIItem.currentElementID++;

			//Set up the material, width and height, and setup the position...
			element.setMaterialName(material);
			element.setDimensions(width, height);
			element.setPosition(x, y);

			//Add the panel to the parent element.
			OverlayElement.GetOverlayContainerFrom(overlayElement).addChild(element);
		}

		/// <summary>
		/// Kill off the GUI items and thus free them up for editing again.
		/// </summary>
		public override void Dispose()
		{
			if (disposed)
				return;

			disposed = true;
			progressLeft.Dispose();
			progressRight.Dispose();
			progressBlend.Dispose();
			base.Dispose();
		}
	}
}
