// Stand-in for the XNA Framework's graphics types (XNA is a renderer and is not rebuilt): only what
// the emulator calls, drawn with GDI+ into a back buffer that Present copies onto the control.
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GDI = System.Drawing;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Values outside 0 to 255 wrap here through the byte cast, unlike XNA, whose Color constructor
    /// clamps them.
    /// </summary>
    public struct Color
    {
        public byte R, G, B, A;

        public Color(int r, int g, int b)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = 255;
        }

        public static Color Black { get { return new Color(0, 0, 0); } }
        public static Color Yellow { get { return new Color(255, 255, 0); } }
        public static Color Red { get { return new Color(255, 0, 0); } }

        internal GDI.Color ToGdi() { return GDI.Color.FromArgb(A, R, G, B); }
    }

    public struct Rectangle
    {
        public int X, Y, Width, Height;

        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    public class GraphicsDevice
    {
        readonly Control Target;
        internal GDI.Bitmap BackBuffer = new GDI.Bitmap(1, 1);

        public GraphicsDevice(IntPtr windowHandle)
        {
            Target = Control.FromHandle(windowHandle);
        }

        /// <summary>
        /// XNA's Viewport property gives a Viewport struct; this stub gives a Rectangle of the back
        /// buffer's size, which stays 1 by 1 until the first Clear sees a non-empty control.
        /// </summary>
        public Rectangle Viewport { get { return new Rectangle(0, 0, BackBuffer.Width, BackBuffer.Height); } }

        /// <summary>Clears the back buffer, first sizing it to the control as XNA does on a resize.</summary>
        public void Clear(Color color)
        {
            GDI.Size size = Target.ClientSize;
            if (size.Width > 0 && size.Height > 0 && size != BackBuffer.Size)
            {
                BackBuffer.Dispose();
                BackBuffer = new GDI.Bitmap(size.Width, size.Height);
            }
            using (GDI.Graphics g = GDI.Graphics.FromImage(BackBuffer)) g.Clear(color.ToGdi());
        }

        public void Present()
        {
            using (GDI.Graphics g = Target.CreateGraphics()) g.DrawImageUnscaled(BackBuffer, 0, 0);
        }
    }

    public class Texture2D
    {
        internal readonly GDI.Bitmap Image;
        int[] Pixels;

        public Texture2D(GraphicsDevice device, int width, int height)
        {
            Image = new GDI.Bitmap(width, height, PixelFormat.Format32bppArgb);
        }

        public int Width { get { return Image.Width; } }
        public int Height { get { return Image.Height; } }

        /// <summary>Takes Width × Height pixels packed as XNA packs them, 0xAABBGGRR.</summary>
        public void SetData(uint[] data)
        {
            int n = Width * Height;
            if (Pixels == null) Pixels = new int[n];
            for (int i = 0; i < n; i++)
            {
                uint c = data[i];
                Pixels[i] = (int)((c & 0xFF00FF00) | (c & 0xFF) << 16 | (c >> 16) & 0xFF);
            }
            BitmapData bits = Image.LockBits(new GDI.Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(Pixels, 0, bits.Scan0, n);
            Image.UnlockBits(bits);
        }

        public void SaveAsPng(Stream stream, int width, int height) { Save(stream, width, height, ImageFormat.Png); }
        public void SaveAsJpeg(Stream stream, int width, int height) { Save(stream, width, height, ImageFormat.Jpeg); }

        void Save(Stream stream, int width, int height, ImageFormat format)
        {
            using (GDI.Bitmap scaled = new GDI.Bitmap(width, height))
            {
                using (GDI.Graphics g = GDI.Graphics.FromImage(scaled))
                {
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(Image, 0, 0, width, height);
                }
                scaled.Save(stream, format);
            }
        }
    }

    /// <summary>A font by family name and size in points (XNA loads its fonts as content).</summary>
    public class SpriteFont
    {
        internal readonly GDI.Font Font;

        public SpriteFont(string family, float size)
        {
            Font = new GDI.Font(family, size);
        }
    }

    public class SpriteBatch
    {
        readonly GraphicsDevice Device;
        GDI.Graphics Target;

        public SpriteBatch(GraphicsDevice device)
        {
            Device = device;
        }

        public void Begin()
        {
            Target = GDI.Graphics.FromImage(Device.BackBuffer);
            // Scaled textures are sampled nearest-neighbour here, while XNA's Begin() with no
            // arguments filters linearly.
            Target.InterpolationMode = InterpolationMode.NearestNeighbor;
            Target.PixelOffsetMode = PixelOffsetMode.Half;
        }

        /// <summary>Draws the texture scaled into the rectangle (XNA's colour tint is left out).</summary>
        public void Draw(Texture2D texture, Rectangle destination)
        {
            // Each Draw paints into the back buffer at once, whereas XNA's default deferred mode
            // holds sprites until End.
            Target.DrawImage(texture.Image, new GDI.Rectangle(destination.X, destination.Y, destination.Width, destination.Height));
        }

        public void DrawString(SpriteFont font, string text, Vector2 position, Color color)
        {
            using (GDI.SolidBrush brush = new GDI.SolidBrush(color.ToGdi())) Target.DrawString(text, font.Font, brush, position.X, position.Y);
        }

        public void End()
        {
            Target.Dispose();
        }
    }
}
