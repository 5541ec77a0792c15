// Stand-in for OgreDotNet (renderer): overlays and their elements (panels and text areas), drawn by the render window.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace OgreDotNet
{
    public enum GuiMetricsMode
    {
        GMM_RELATIVE = 0,
        GMM_PIXELS = 1
    }

    public class OverlayManager
    {
        private static OverlayManager instance = new OverlayManager();
        private List<Overlay> overlays = new List<Overlay>();
        private Dictionary<string, OverlayElement> elements = new Dictionary<string, OverlayElement>();

        internal OverlayManager()
        {
        }

        public static OverlayManager Instance
        {
            get { return instance; }
        }

        internal static void Reset()
        {
            instance = new OverlayManager();
        }

        public Overlay create(string name)
        {
            foreach (Overlay existing in overlays)
            {
                if (existing.name == name)
                    throw new ArgumentException("An overlay named '" + name + "' already exists.", "name");
            }
            Overlay overlay = new Overlay(this, name);
            overlays.Add(overlay);
            return overlay;
        }

        internal void DestroyOverlay(Overlay overlay)
        {
            overlays.Remove(overlay);
        }

        // typeName is "Panel" (a container) or "TextArea".
        public OverlayElement CreateOverlayElement(string typeName, string instanceName)
        {
            if (elements.ContainsKey(instanceName))
                throw new ArgumentException("An overlay element named '" + instanceName + "' already exists.", "instanceName");
            OverlayElement element;
            if (typeName == "Panel")
                element = new OverlayContainer(this, instanceName);
            else if (typeName == "TextArea")
                element = new TextAreaOverlayElement(this, instanceName);
            else
                throw new ArgumentException("No overlay element type named '" + typeName + "'.", "typeName");
            elements.Add(instanceName, element);
            return element;
        }

        internal void DestroyOverlayElement(OverlayElement element)
        {
            OverlayElement registered;
            if (elements.TryGetValue(element.name, out registered) && registered == element)
                elements.Remove(element.name);
            element.destroyed = true;
        }

        public void destroyAllOverlayElements()
        {
            foreach (OverlayElement element in new List<OverlayElement>(elements.Values))
                DestroyOverlayElement(element);
        }

        // The visible overlays from the lowest Z order up (those of equal Z in the order they were made).
        internal void Draw(Graphics graphics, int screenWidth, int screenHeight)
        {
            List<Overlay> ordered = new List<Overlay>();
            foreach (Overlay overlay in overlays)
            {
                if (!overlay.isVisible())
                    continue;
                int index = ordered.Count;
                while (index > 0 && ordered[index - 1].getZOrder() > overlay.getZOrder())
                    index--;
                ordered.Insert(index, overlay);
            }
            foreach (Overlay overlay in ordered)
                overlay.Draw(graphics, screenWidth, screenHeight);
        }
    }

    // A new overlay is hidden, as in Ogre.
    public class Overlay
    {
        internal string name;
        private OverlayManager manager;
        private ushort zOrder;
        private bool visible;
        private List<OverlayContainer> elements2D = new List<OverlayContainer>();

        internal Overlay(OverlayManager manager, string name)
        {
            this.manager = manager;
            this.name = name;
        }

        /// <summary>
        /// Any Z order is kept here. Ogre asserts that an overlay's Z order is below 650.
        /// </summary>
        public void setZOrder(ushort zOrder)
        {
            this.zOrder = zOrder;
        }

        public ushort getZOrder()
        {
            return zOrder;
        }

        public void show()
        {
            visible = true;
        }

        public void hide()
        {
            visible = false;
        }

        public bool isVisible()
        {
            return visible;
        }

        public void add2D(OverlayContainer container)
        {
            elements2D.Add(container);
        }

        // 3D nodes are not drawn: the stand-in draws nothing 3D.
        public void add3D(SceneNode node)
        {
        }

        public void remove3D(SceneNode node)
        {
        }

        // Destroys the overlay: it is no longer drawn and its name is free again.
        public void Dispose()
        {
            manager.DestroyOverlay(this);
        }

        internal void Draw(Graphics graphics, int screenWidth, int screenHeight)
        {
            RectangleF screen = new RectangleF(0, 0, screenWidth, screenHeight);
            foreach (OverlayContainer container in elements2D)
                container.Draw(graphics, screen, screenWidth, screenHeight);
        }
    }

    // Elements start visible. Positions are relative to the parent element.
    public class OverlayElement
    {
        internal string name;
        internal OverlayManager manager;
        internal OverlayContainer parent;
        internal bool destroyed;
        private GuiMetricsMode metricsMode = GuiMetricsMode.GMM_RELATIVE;
        private float left = 0f;
        private float top = 0f;
        private float width = 1f;
        private float height = 1f;
        private string materialName;
        private bool visible = true;
        protected string caption = "";
        protected Color colour = Color.White;
        protected string fontName;
        protected float charHeight = 0.02f;

        internal OverlayElement(OverlayManager manager, string name)
        {
            this.manager = manager;
            this.name = name;
        }

        public static OverlayContainer GetOverlayContainerFrom(OverlayElement element)
        {
            return (OverlayContainer)element;
        }

        public string getName()
        {
            return name;
        }

        public void setMetricsMode(GuiMetricsMode metricsMode)
        {
            this.metricsMode = metricsMode;
        }

        public void setMaterialName(string materialName)
        {
            this.materialName = materialName;
        }

        public MaterialPtr getMaterial()
        {
            if (materialName == null)
                return new MaterialPtr(new ResourcePtr(null));
            return new MaterialPtr(MaterialManager.Instance.getByName(materialName));
        }

        public void setDimensions(float width, float height)
        {
            this.width = width;
            this.height = height;
        }

        public void setPosition(float left, float top)
        {
            this.left = left;
            this.top = top;
        }

        public void setWidth(float width)
        {
            this.width = width;
        }

        public void show()
        {
            visible = true;
        }

        public void hide()
        {
            visible = false;
        }

        public bool isVisible()
        {
            return visible;
        }

        public void SetCaption(string caption)
        {
            this.caption = caption == null ? "" : caption;
        }

        public string GetCaption()
        {
            return caption;
        }

        public void SetColour(Color colour)
        {
            this.colour = colour;
        }

        // Font name and character height matter to text areas only; the stand-in draws every font alike.
        public void SetFontName(string fontName)
        {
            this.fontName = fontName;
        }

        public void SetCharHeight(float charHeight)
        {
            this.charHeight = charHeight;
        }

        // Destroys the element: it leaves its parent and its name is free again.
        public void Dispose()
        {
            if (parent != null)
                parent.RemoveChildElement(this);
            manager.DestroyOverlayElement(this);
        }

        internal void Draw(Graphics graphics, RectangleF parentArea, int screenWidth, int screenHeight)
        {
            if (destroyed || !visible)
                return;
            RectangleF area;
            if (metricsMode == GuiMetricsMode.GMM_PIXELS)
                area = new RectangleF(parentArea.X + left, parentArea.Y + top, width, height);
            else
                area = new RectangleF(parentArea.X + left * screenWidth, parentArea.Y + top * screenHeight,
                    width * screenWidth, height * screenHeight);
            DrawSelf(graphics, area, screenHeight);
            DrawChildren(graphics, area, screenWidth, screenHeight);
        }

        // A panel with a material is a grey rectangle, as opaque as the material's manual alpha.
        internal virtual void DrawSelf(Graphics graphics, RectangleF area, int screenHeight)
        {
            if (materialName == null)
                return;
            float alpha = MaterialManager.Instance.GetMaterial(materialName).ManualAlpha;
            int alphaByte = (int)(Math.Max(0f, Math.Min(1f, alpha)) * 255f);
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(alphaByte, 96, 96, 96)))
                graphics.FillRectangle(brush, area);
        }

        internal virtual void DrawChildren(Graphics graphics, RectangleF area, int screenWidth, int screenHeight)
        {
        }

        internal float CharHeightInPixels(int screenHeight)
        {
            if (metricsMode == GuiMetricsMode.GMM_PIXELS)
                return charHeight;
            return charHeight * screenHeight;
        }
    }

    public class OverlayContainer : OverlayElement
    {
        private List<OverlayElement> children = new List<OverlayElement>();

        internal OverlayContainer(OverlayManager manager, string name)
            : base(manager, name)
        {
        }

        public void addChild(OverlayElement element)
        {
            foreach (OverlayElement child in children)
            {
                if (child.name == element.name)
                    throw new ArgumentException("A child named '" + element.name + "' is already in '" + name + "'.", "element");
            }
            if (element.parent != null)
                element.parent.RemoveChildElement(element);
            children.Add(element);
            element.parent = this;
        }

        // Removing a name that is not a child does nothing.
        public void removeChild(string name)
        {
            foreach (OverlayElement child in children)
            {
                if (child.name == name)
                {
                    RemoveChildElement(child);
                    return;
                }
            }
        }

        internal void RemoveChildElement(OverlayElement element)
        {
            if (children.Remove(element))
                element.parent = null;
        }

        // As Ogre's: the child containers only, taken as they are now, so children may be removed meanwhile.
        public ChildContainerIteratorWrap getChildContainerIterator()
        {
            List<OverlayContainer> containers = new List<OverlayContainer>();
            foreach (OverlayElement child in children)
            {
                OverlayContainer container = child as OverlayContainer;
                if (container != null)
                    containers.Add(container);
            }
            return new ChildContainerIteratorWrap(containers);
        }

        internal override void DrawChildren(Graphics graphics, RectangleF area, int screenWidth, int screenHeight)
        {
            foreach (OverlayElement child in children)
                child.Draw(graphics, area, screenWidth, screenHeight);
        }
    }

    public class TextAreaOverlayElement : OverlayElement
    {
        public enum Alignment
        {
            Left,
            Right,
            Center
        }

        private Alignment alignment = Alignment.Left;

        internal TextAreaOverlayElement(OverlayManager manager, string name)
            : base(manager, name)
        {
        }

        // As in Ogre, the element's left is where centred lines have their middle and right-aligned lines their end.
        public void SetAlignment(Alignment alignment)
        {
            this.alignment = alignment;
        }

        // The caption in its colour, a line for each character height down from the element's top.
        internal override void DrawSelf(Graphics graphics, RectangleF area, int screenHeight)
        {
            float size = CharHeightInPixels(screenHeight);
            if (caption.Length == 0 || size < 1f)
                return;
            using (Font font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel))
            using (SolidBrush brush = new SolidBrush(colour))
            {
                float y = area.Y;
                foreach (string line in caption.Split('\n'))
                {
                    float x = area.X;
                    if (alignment != Alignment.Left)
                    {
                        float lineWidth = graphics.MeasureString(line, font).Width;
                        x -= alignment == Alignment.Center ? lineWidth / 2 : lineWidth;
                    }
                    graphics.DrawString(line, font, brush, x, y);
                    y += size;
                }
            }
        }
    }

    public class ChildContainerIteratorWrap : IteratorWrap<OverlayContainer>
    {
        internal ChildContainerIteratorWrap(List<OverlayContainer> containers)
            : base(containers)
        {
        }
    }
}
