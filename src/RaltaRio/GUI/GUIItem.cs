/*
 * Abstract base of a GUI tree in which each item wraps one overlay element and keeps its own list
 * of child items. AddItem links a child into both the item list and the overlay container
 * hierarchy. GetItemAt hit-tests depth-first, asking children before the item itself. The Notify
 * methods return false by default so that subclasses override only what they handle. Dispose walks
 * the tree recursively.
 */
using System.Collections.Generic;
using OgreDotNet;

namespace RaltaRio.GUI
{
    public abstract class GUIItem
    {
        /// <summary>
        /// Children in insertion order. GetItemAt checks them in this order, so where children
        /// overlap, the earlier-added child wins the hit.
        /// </summary>
        private LinkedList<GUIItem> subItems;

        protected OverlayElement overlayElement;
        protected float x;
        protected float y;
        protected float width;
        protected float height;
        /// <summary>
        /// Null means no manual alpha is applied.
        /// </summary>
        protected float? alpha;
        protected string material;

        private bool disposed = false;

        internal GUISystem guiSystem;
        internal Overlay overlay;

        public string Material
        {
            get { return material; }
            set
            {
                // A null material skips setMaterialName but is still stored, which then stops
                // Alpha from applying. The stored alpha is not reapplied here, so Alpha should be
                // set after Material.
                if (value != null)
                    overlayElement.setMaterialName(value);
                material = value;
            }
        }

        public float? Alpha
        {
            get { return alpha; }
            set
            {
                alpha = value;
                // Applies the alpha to texture unit 0 of pass 0 of technique 0 as a manual source
                // value. It needs both an alpha and a material.
                if (alpha != null && material != null)
                    overlayElement.getMaterial().Get().GetTechnique(0).getPass(0).getTextureUnitState(0).setAlphaOperation(
                        LayerBlendOperationEx.LBX_SOURCE1, LayerBlendSource.LBS_MANUAL, LayerBlendSource.LBS_MANUAL, 1, (float)alpha, 1);
            }
        }

        public bool Visible
        {
            get { return overlayElement.isVisible(); }
            set { if (value) overlayElement.show(); else overlayElement.hide(); }
        }

        /// <summary>
        /// Only guiSystem is set here. Subclasses must assign overlayElement before anything uses
        /// Material, Alpha, Visible, AddItem or Dispose, because all of them dereference it.
        /// </summary>
        public GUIItem(Overlay overlay, GUIItem upper)
        {
            subItems = new LinkedList<GUIItem>();
            guiSystem = overlay.guiSystem;
        }

        public void AddItem(GUIItem item)
        {
            subItems.AddLast(item);
            // This item's element must be usable as an overlay container for the child's element
            // to be attached.
            OverlayElement.GetOverlayContainerFrom(overlayElement).addChild(item.GetOverlayElement());
        }

        public OverlayElement GetOverlayElement()
        {
            return overlayElement;
        }

        public virtual bool AcceptInput()
        {
            return false;
        }

        /// <summary>
        /// offsetX and offsetY are the summed positions of the ancestors. For example, with a
        /// parent at x 0.1 and a child at 0.2, the child is tested from 0.3. A hidden item hides
        /// its whole subtree from hits. Children are still searched even when this item does not
        /// accept input.
        /// </summary>
        public GUIItem GetItemAt(float x, float y, float offsetX, float offsetY)
        {
            if (!Visible)
                return null;
            foreach (GUIItem item in subItems)
            {
                GUIItem itemAt = item.GetItemAt(
                    x, y,
                    offsetX + this.x,
                    offsetY + this.y);
                if (itemAt != null)
                    return itemAt;
            }
            if (!AcceptInput())
                return null;
            // Edges are inclusive. A point exactly on the right or bottom border counts as inside.
            if (x >= offsetX + this.x && x <= offsetX + this.x + width &&
                y >= offsetY + this.y && y <= offsetY + this.y + height)
            {
                return this;
            }
            else
                return null;
        }

        public virtual bool NotifyMouseMove(float x, float y)
        {
            return false;
        }

        public virtual bool NotifyKeyDown(char keyChar, KeyCode keyCode)
        {
            return false;
        }

        public virtual bool NotifyKeyUp(char keyChar, KeyCode keyCode)
        {
            return false;
        }

        public virtual bool NotifyMouseButtonDown(MouseButton mouseButton)
        {
            return false;
        }

        public virtual bool NotifyMouseButtonUp(MouseButton mouseButton)
        {
            return false;
        }

        /// <summary>
        /// The disposed flag makes repeat calls no-ops. Child containers are removed from this
        /// element by name, then the child items are disposed, then this element.
        /// </summary>
        public virtual void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            ChildContainerIteratorWrap it = OverlayElement.GetOverlayContainerFrom(overlayElement).getChildContainerIterator();
            while (it.hasMoreElements())
                OverlayElement.GetOverlayContainerFrom(overlayElement).removeChild(((OverlayElement)it.getNext()).getName());
            foreach (GUIItem item in subItems)
                item.Dispose();
            overlayElement.Dispose();
        }

        /// <summary>
        /// Static, so it is shared across every GUIItem subclass and element names stay unique for
        /// the lifetime of the process.
        /// </summary>
        protected static int currentElementID = 1;
    }
}
