/*
 * Builds a panel overlay element in relative metrics from the given position, size, optional
 * material and optional alpha, then registers itself with the overlay under its parent item.
 */
using OgreDotNet;

namespace RaltaRio.GUI
{
    public class Container : GUIItem
    {
        public Container(Overlay overlay, GUIItem upper,
            float x, float y, float width, float height,
            string material, float? alpha) :
            base(overlay, upper)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
            this.material = material;

            // The panel name comes from the counter shared by every GUIItem, and the counter is
            // incremented straight afterwards so the next element gets a distinct name.
            overlayElement = overlay.guiSystem.overlayManager.CreateOverlayElement("Panel", "element" + currentElementID);
            currentElementID++;
            overlayElement.setMetricsMode(GuiMetricsMode.GMM_RELATIVE);
            if (material != null)
                overlayElement.setMaterialName(material);
            overlayElement.setDimensions(width, height);
            overlayElement.setPosition(x, y);
            // Alpha is assigned after the material, because the Alpha setter only touches the
            // element when a material is present.
            Alpha = alpha;

            overlay.AddItem(this, upper);
        }  
    }
}
