using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace LordeNo
{
    /// <summary>
    /// Shows the emulated screen: the frame buffers that ULA draws into, on-screen messages and
    /// activity indicators, the remote keyboard and the software-library browser.
    /// </summary>
    public partial class XNA : Game
    {
        public const string VERZE = "1.0";

        // Pixels as 0xAABBGGRR. ULA writes them from the CPU thread before XNA exists.
        public static uint[] colorData = new uint[640 * 240];
        public static uint[] colorDataUHD = new uint[640 * 480];
        public static uint[] colorDataUHDtemp = new uint[640 * 480];
        public static uint[] colorDataPALtemp = new uint[720 * 576];

        public static bool Flash, Multicolor_pageB, Multicolor_change, ScreenshotPlease;
        public static string Message = "";
        /// <summary>
        /// Keys still to be typed by Remote(), one at a time: letters (upper case), digits and space
        /// as on the Spectrum keyboard, e for Enter; x (Symbol Shift) and q (Caps Shift) are held
        /// together with the key after them (so "qx" is extended mode, "xP" a quote).
        /// </summary>
        public static string RemoteKeyboard = "";
        public static int indicatorTimer_IDEr, indicatorTimer_IDEw, indicatorTimer_SDr, indicatorTimer_SDw;
        public static int DMA_indicatorTimer, FDMA_indicatorTimer, LCU_indicatorTimer;
        public static string[] GameListName = new string[0];
        public static string[] GameListFilenameName = new string[0];
        public static ExecuteProgramDef ExecuteProgram;

        /// <summary>The last finished frame, FrameW × FrameH pixels, handed over by VideoSync.</summary>
        internal static uint[] Frame = new uint[720 * 576];
        internal static int FrameW = 640, FrameH = 240;
        static bool FrameNew;
        static string InfoText = "", Activity = "";
        static int InfoTimer;
        static string RemoteHeld = "";
        static int RemoteTimer;
        /// <summary>Emulated frames counted by Remote().</summary>
        internal static long Frames;

        readonly SpriteBatch Batch;
        readonly SpriteFont Font = new SpriteFont("Arial", 10);
        Texture2D Screen, Shot, Leds;

        public XNA(IntPtr drawSurface) : base(drawSurface)
        {
            Batch = new SpriteBatch(GraphicsDevice);
        }

        /// <summary>
        /// Called by the CPU thread at the end of each emulated frame: copies the buffer of the
        /// current graphics mode into Frame for drawing.
        /// </summary>
        public static void VideoSync()
        {
            lock (Frame)
            {
                switch (ULA.GraphicsMode)
                {
                    case 5: FrameCopy(colorDataUHDtemp, 640, 640, 480); break;
                    case 6: FrameCopy(colorDataPALtemp, 720, 720, 546); break;
                    case 7: FrameCopy(colorDataPALtemp, 720, 720, 576); break;
                    case 8:
                    case 9: FrameCopy(colorDataPALtemp, 720, 360, 288); break;
                    default: FrameCopy(colorData, 640, 640, 240); break;
                }
                FrameNew = true;
            }
            Multicolor_pageB = !Multicolor_pageB;
        }

        static void FrameCopy(uint[] buffer, int stride, int width, int height)
        {
            for (int y = 0; y < height; y++)
                Array.Copy(buffer, y * stride, Frame, y * width, width);
            FrameW = width;
            FrameH = height;
        }

        /// <summary>
        /// Called by the CPU thread once a frame: lets go of PC keys whose release waited, and presses
        /// the next key of RemoteKeyboard for 4 frames, then releases it for 6 (the ROM takes a key
        /// again only after 5 frames up).
        /// </summary>
        public static void Remote()
        {
            Frames++;
            ZXspectrumForm.ReleaseDueKeys();
            if (RemoteTimer > 0)
            {
                RemoteTimer--;
                return;
            }
            if (RemoteHeld != "")
            {
                foreach (char key in RemoteHeld) ZXspectrumForm.ZxKey(key, false);
                RemoteHeld = "";
                RemoteTimer = 5;
                return;
            }
            string keys = RemoteKeyboard;
            if (keys == "") return;
            RemoteHeld = keys.Substring(0, (keys[0] == 'q' || keys[0] == 'x') && keys.Length > 1 ? 2 : 1);
            foreach (char key in RemoteHeld) ZXspectrumForm.ZxKey(key, true);
            RemoteKeyboard = keys.Substring(RemoteHeld.Length);
            RemoteTimer = 3;
        }

        /// <summary>Shows the text over the screen for 3 seconds.</summary>
        public static void Info(string text)
        {
            InfoText = text;
            InfoTimer = 150;
        }

        protected override void Update()
        {
            if (Message != "")
            {
                Info(Message);
                Message = "";
            }
            if (InfoTimer > 0) InfoTimer--;
            LibraryUpdate();
            Activity = Active(ref indicatorTimer_IDEr, "IDE read") + Active(ref indicatorTimer_IDEw, "IDE write")
                + Active(ref indicatorTimer_SDr, "SD read") + Active(ref indicatorTimer_SDw, "SD write")
                + Active(ref DMA_indicatorTimer, "DMA") + Active(ref FDMA_indicatorTimer, "FDMA") + Active(ref LCU_indicatorTimer, "LCU");
        }

        /// <summary>An indicator is set to 2 on activity and counts down by one a frame.</summary>
        static string Active(ref int timer, string name)
        {
            if (timer <= 0) return "";
            timer--;
            return name + "  ";
        }

        protected override void Draw()
        {
            lock (Frame)
            {
                if (ScreenshotPlease)
                {
                    Shot = new Texture2D(GraphicsDevice, FrameW, FrameH);
                    Shot.SetData(Frame);
                    ScreenshotPlease = false;
                }
                if (FrameNew)
                {
                    if (Screen == null || Screen.Width != FrameW || Screen.Height != FrameH)
                        Screen = new Texture2D(GraphicsDevice, FrameW, FrameH);
                    Screen.SetData(Frame);
                    FrameNew = false;
                }
            }
            GraphicsDevice.Clear(Color.Black);
            Batch.Begin();
            if (Screen != null) Batch.Draw(Screen, GraphicsDevice.Viewport);
            if (MB03.Enable) DrawLedMatrix();
            if (LibraryOpen) DrawLibrary();
            if (InfoTimer > 0) Batch.DrawString(Font, InfoText, new Vector2(8, GraphicsDevice.Viewport.Height - 24), Color.Yellow);
            if (Activity != "") Batch.DrawString(Font, Activity, new Vector2(8, 6), Color.Red);
            Batch.End();
        }

        /// <summary>MB03's 8 × 8 LED matrix as a dot panel in the top right corner, bit 7 of a row on the left.</summary>
        void DrawLedMatrix()
        {
            uint[] dots = new uint[16 * 16];
            for (int row = 0; row < 8; row++)
            {
                byte line = MB03.LCU_XNA_Read(row);
                for (int column = 0; column < 8; column++)
                    dots[row * 32 + column * 2] = (line & 0x80 >> column) != 0 ? 0xFF0000FF : 0xFF000040;
            }
            if (Leds == null) Leds = new Texture2D(GraphicsDevice, 16, 16);
            Leds.SetData(dots);
            Batch.Draw(Leds, new Rectangle(GraphicsDevice.Viewport.Width - 56, 8, 48, 48));
        }

        public void ZXScreenshotPng(string path)
        {
            Texture2D frame = Shot ?? Screen;
            using (Stream file = File.Create(path)) frame.SaveAsPng(file, frame.Width, frame.Width * 3 / 4);
        }

        public void ZXScreenshotJpg(string path)
        {
            Texture2D frame = Shot ?? Screen;
            using (Stream file = File.Create(path)) frame.SaveAsJpeg(file, frame.Width, frame.Width * 3 / 4);
        }
    }
}
