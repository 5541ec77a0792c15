/*
 * Wraps an OgreDotNet overlay made by the GUI system's overlay manager and registers it with that
 * system. Items form a tree: the first item added with no upper item becomes the single base item,
 * attached to the overlay as a container. Later items go under an upper item that already belongs
 * to this overlay. Hit testing and disposal both start from the base item.
 */
namespace RaltaRio.GUI
{
    public class Overlay
    {
        private OgreDotNet.Overlay overlay;
        /// <summary>
        /// Shared by every Overlay and never reset. It gives each Ogre overlay a distinct name:
        /// overlay1, then overlay2, and so on.
        /// </summary>
        static int currentOverlayID = 1;
        private GUIItem baseItem;
        internal GUISystem guiSystem;
        private bool disposed = false;

        public ushort ZOrder
        {
            set
            {
                overlay.setZOrder(value);
            }
            get
            {
                return overlay.getZOrder();
            }
        }

        public Overlay(GUISystem guiSystem, ushort zOrder)
        {
            overlay = guiSystem.overlayManager.create("overlay" + currentOverlayID);
            currentOverlayID++;
            // The z-order is applied to the Ogre overlay right after creation, before the overlay
            // registers with the GUI system.
            this.ZOrder = zOrder;
            this.guiSystem = guiSystem;
            guiSystem.AddOverlay(this);
        }

        public void Show()
        {
            overlay.show();
        }

        public void Hide()
        {
            overlay.hide();
        }

        public void AddItem(GUIItem item, GUIItem upperItem)
        {
            // Checks run in order: same GUI system, then not already placed, then the base-item
            // rules. The first failure throws before anything changes.
            if (item.guiSystem != this.guiSystem ||
                (upperItem != null && upperItem.guiSystem != this.guiSystem))
            {
                throw new RaltaRio.CustomExceptions.ItemNotInSameGUISystemException();
            }
            if (item.overlay != null)
            {
                throw new RaltaRio.CustomExceptions.ItemAlreadyInAnOverlayException();
            }

            if (upperItem == null)
            {
                if (baseItem != null)
                {
                    throw new RaltaRio.CustomExceptions.OverlayAlreadyHasBaseItemException();
                }
                else
                {
                    baseItem = item;
                    overlay.add2D(OgreDotNet.OverlayElement.GetOverlayContainerFrom(
                        baseItem.GetOverlayElement()));
                }
            }
            else
            {
                if(upperItem.overlay != this)
                {
                    throw new RaltaRio.CustomExceptions.UpperItemNotInOverlayException();
                }
                upperItem.AddItem(item);
            }
            // Set only after every check passes, so an add that throws leaves the item free to add
            // elsewhere.
            item.overlay = this;
        }

        public GUIItem GetItemAt(float x, float y)
        {
            // A hidden overlay reports no item, whatever lies under the point.
            if (!overlay.isVisible())
            {
                return null;
            }
            // The search starts at the base item with both trailing arguments at zero.
            return baseItem.GetItemAt(x, y,0f,0f);
        }

        public void Dispose()
        {
            // The disposed flag makes a second Dispose a no-op, so the base item and the Ogre
            // overlay are each released at most once.
            if (disposed)
            {
                return;
            }
            disposed = true;
            baseItem.Dispose();
            overlay.Dispose();
        }
    }
}
