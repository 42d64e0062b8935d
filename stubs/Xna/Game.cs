// Stand-in for the XNA Framework's Game (XNA is a renderer and is not rebuilt): a loop that pumps
// the WinForms messages and calls Update and Draw 50 times a second until the form closes.
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public class Game
    {
        const int FrameMs = 20;
        readonly Form Window;

        public GraphicsDevice GraphicsDevice { get; private set; }

        /// <summary>The game draws into the WinForms control of this handle.</summary>
        protected Game(IntPtr windowHandle)
        {
            GraphicsDevice = new GraphicsDevice(windowHandle);
            Window = Control.FromHandle(windowHandle).FindForm();
        }

        protected virtual void Update() { }
        protected virtual void Draw() { }

        public void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            for (long frame = 1; ; frame++)
            {
                Application.DoEvents();
                if (Window.IsDisposed) return;
                Update();
                Draw();
                GraphicsDevice.Present();
                long wait = frame * FrameMs - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                // After a long stall (a modal dialog) the loop starts counting afresh.
                else if (wait < -10 * FrameMs) frame = clock.ElapsedMilliseconds / FrameMs;
            }
        }
    }
}
