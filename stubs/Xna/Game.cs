// Stand-in for the XNA Framework's Game (XNA is a renderer and is not rebuilt): it runs the WinForms
// message loop and calls Update and Draw 50 times a second until the form closes.
using System;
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
            // The frames come from a WinForms timer inside Application.Run, so menu shortcuts and
            // dialog keys are handled as in any WinForms program.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = FrameMs })
            {
                timer.Tick += (sender, e) =>
                {
                    Update();
                    Draw();
                    GraphicsDevice.Present();
                };
                Window.FormClosed += (sender, e) => timer.Stop();
                timer.Start();
                Application.Run(Window);
            }
        }
    }
}
