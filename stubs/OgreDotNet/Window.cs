// Stand-in for OgreDotNet (renderer): the render window, a WinForms form that shows the visible overlays (nothing 3D), and its viewports.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OgreDotNet
{
    public class RenderWindow : Form
    {
        internal int width;
        internal int height;
        private Viewport viewport;
        private bool closed;
        private Bitmap picture;

        internal RenderWindow(string title, int width, int height)
        {
            this.width = width;
            this.height = height;
            Text = title;
            ClientSize = new Size(width, height);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            KeyPreview = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
        }

        // The window has one viewport, covering it whole.
        public Viewport AddViewport(Camera camera)
        {
            // Each call replaces the window's one viewport, whereas Ogre keeps several viewports
            // per window, ordered by their Z order.
            viewport = new Viewport(this);
            camera.creator.currentViewport = viewport;
            return viewport;
        }

        // True once the user has closed the window (or it has been destroyed).
        public new bool Closed
        {
            get { return closed; }
        }

        public void Destroy()
        {
            closed = true;
            if (!IsDisposed)
            {
                Close();
                Dispose();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            closed = true;
            base.OnFormClosed(e);
        }

        // Writes what the window shows as an uncompressed 32-bit TGA named prefix + timestamp + suffix.
        public string WriteContentsToTimestampedFile(string prefix, string suffix)
        {
            // The file is TGA whatever the suffix, while Ogre chooses the image format from the
            // extension the suffix gives.
            string fileName = prefix + DateTime.Now.ToString("MMddyyyy_HHmmssfff", CultureInfo.InvariantCulture) + suffix;
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                    DrawPicture(graphics);
                WriteTga(bitmap, fileName);
            }
            return fileName;
        }

        private static void WriteTga(Bitmap bitmap, string fileName)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.Create(fileName)))
                {
                    writer.Write((byte)0);              // no image id
                    writer.Write((byte)0);              // no colour map
                    writer.Write((byte)2);              // uncompressed true colour
                    writer.Write(new byte[5]);          // colour map specification
                    writer.Write((short)0);             // x origin
                    writer.Write((short)0);             // y origin
                    writer.Write((short)bitmap.Width);
                    writer.Write((short)bitmap.Height);
                    writer.Write((byte)32);             // bits per pixel
                    writer.Write((byte)0x28);           // 8 alpha bits, first row at the top
                    byte[] row = new byte[bitmap.Width * 4];
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        // 32bpp ARGB lies in memory as B, G, R, A: the TGA order.
                        Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), row, 0, row.Length);
                        writer.Write(row);
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        // The viewport's background, then the visible overlays in Z order.
        private void DrawPicture(Graphics graphics)
        {
            graphics.Clear(viewport != null ? viewport.BackgroundColor : Color.Black);
            OverlayManager.Instance.Draw(graphics, width, height);
        }

        internal void Redraw()
        {
            if (IsDisposed || !Visible)
                return;
            if (picture == null)
                picture = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(picture))
                DrawPicture(graphics);
            using (Graphics graphics = CreateGraphics())
                graphics.DrawImageUnscaled(picture, 0, 0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (picture != null)
                e.Graphics.DrawImageUnscaled(picture, 0, 0);
            else
                e.Graphics.Clear(Color.Black);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && picture != null)
            {
                picture.Dispose();
                picture = null;
            }
            base.Dispose(disposing);
        }
    }

    // A viewport covering the whole window.
    public class Viewport
    {
        private RenderWindow target;
        private Color backgroundColour = Color.Black;
        private string materialScheme = "Default";

        internal Viewport(RenderWindow target)
        {
            this.target = target;
        }

        public Color BackgroundColor
        {
            get { return backgroundColour; }
            set { backgroundColour = value; }
        }

        public void SetBackgroundColour(Color colour)
        {
            backgroundColour = colour;
        }

        public int ActualWidth
        {
            get { return target.width; }
        }

        public int ActualHeight
        {
            get { return target.height; }
        }

        public void setMaterialScheme(string schemeName)
        {
            // The scheme is stored but nothing reads it, so all overlays draw the same way; Ogre
            // picks material techniques by the viewport's scheme.
            materialScheme = schemeName;
        }
    }
}
