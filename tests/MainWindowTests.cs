/*
 * Tests the input and video paths around the main window. ZXspectrumForm.PcKey clears a bit in a
 * ULA half-row byte while a key is down, or sets joystick bits instead. XNA.Remote, called once
 * per frame, releases keys held past their minimum time and types queued text. Ula_Beam_Sync hands
 * finished frames to XNA.Frame, and RemoteServer takes text over TCP.
 */
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LordeNo.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void PcKeysSetMatrixBitsAndStayDownUntilTheRomHasSeenThem()
        {
            ZXspectrumForm.PcKey(Keys.A, true);
            ZXspectrumForm.PcKey(Keys.Enter, true);
            // A is bit 0 of half-row FD and Enter is bit 0 of half-row BF; a pressed key reads as
            // a cleared bit, so each row shows FE.
            Assert.Equal(0xFE, ULA.Keyb_FD);
            Assert.Equal(0xFE, ULA.Keyb_BF);

            // Backspace is Caps Shift with 0; let go at once, it stays down for 2 frames.
            ZXspectrumForm.PcKey(Keys.Back, true);
            ZXspectrumForm.PcKey(Keys.Back, false);
            Assert.Equal(0xFE, ULA.Keyb_FE);
            Assert.Equal(0xFE, ULA.Keyb_EF);
            XNA.Remote();
            Assert.Equal(0xFE, ULA.Keyb_EF);
            XNA.Remote();
            // Both rows reading FF after the second frame means both keys are up.
            Assert.Equal(0xFF, ULA.Keyb_FE & ULA.Keyb_EF);

            ZXspectrumForm.PcKey(Keys.A, false);
            ZXspectrumForm.PcKey(Keys.Enter, false);
            Assert.Equal(0xFF, ULA.Keyb_FD & ULA.Keyb_BF);
        }

        [Fact]
        public void KempstonJoystickBitsReadOnPort31WhileTheKeysAreHeld()
        {
            ULA.Joystick = ULA.Joystick_Kempston;
            try
            {
                ULA.MHB_A = 0;
                ZXspectrumForm.PcKey(Keys.Right, true);
                Assert.Equal(1, ULA.ReadPort(0x1F, 0));
                ZXspectrumForm.PcKey(Keys.Up, true);
                ZXspectrumForm.PcKey(Keys.Insert, true);
                // Kempston bits are set while their keys are pressed: Right 1, Up 8 and Insert 16,
                // together 25.
                Assert.Equal(1 + 8 + 16, ULA.ReadPort(0x1F, 0));
                Assert.Equal(0xFF, ULA.Keyb_FE & ULA.Keyb_EF);   // no Caps Shift, no 7 or 8
                ZXspectrumForm.PcKey(Keys.Right, false);
                ZXspectrumForm.PcKey(Keys.Up, false);
                ZXspectrumForm.PcKey(Keys.Insert, false);
                Assert.Equal(0, ULA.ReadPort(0x1F, 0));
            }
            finally { ULA.Joystick = ULA.Joystick_Cursor; }
        }

        [Theory]
        [InlineData(2, 0xEF)]   // Sinclair 1: left is 6, row 0xEFFE bit 4
        [InlineData(4, 0xF7)]   // Protek: left is 5, row 0xF7FE bit 4
        public void SinclairAndProtekJoysticksPressTheirNumberKeys(int type, int row)
        {
            ULA.Joystick = type;
            try
            {
                ZXspectrumForm.PcKey(Keys.Left, true);
                // The mask keeps the five key bits and sets the top three, so a pressed bit 4
                // reads 0x0F | 0xE0 = EF.
                Assert.Equal(0xEF, ULA.ReadPort(0xFE, row) & 0x1F | 0xE0);
                Assert.Equal(0xFF, ULA.Keyb_FE);   // without Caps Shift
                // Three frames pass before the release, more than the two frames a short press
                // stays down.
                for (int frame = 0; frame < 3; frame++) XNA.Remote();
                ZXspectrumForm.PcKey(Keys.Left, false);
                Assert.Equal(0xFF, ULA.ReadPort(0xFE, row) & 0x1F | 0xE0);
            }
            finally { ULA.Joystick = ULA.Joystick_Cursor; }
        }

        [Fact]
        public void RemoteTypesKeysOneAtATimeWithCapsShiftHeld()
        {
            XNA.RemoteKeyboard = "qxL";
            XNA.Remote();
            // One frame in, Caps Shift (bit 0 of FE) and Symbol Shift (bit 1 of 7F) are both down.
            Assert.Equal(0xFE, ULA.Keyb_FE);   // Caps Shift
            Assert.Equal(0xFD, ULA.Keyb_7F);   // Symbol Shift
            for (int frame = 0; frame < 10; frame++) XNA.Remote();
            Assert.Equal(0xFF, ULA.Keyb_FE & ULA.Keyb_7F);
            // Ten frames later both shifts are up, L (bit 1 of half-row BF) is down, and the queue
            // is empty.
            Assert.Equal(0xFD, ULA.Keyb_BF);   // L
            Assert.Equal("", XNA.RemoteKeyboard);
            for (int frame = 0; frame < 4; frame++) XNA.Remote();
            Assert.Equal(0xFF, ULA.Keyb_BF);
        }

        [Fact]
        public void VideoSyncHandsOverBorderAndPaper()
        {
            ZXspectrumForm.VideoTablesInit();
            ULA.BorderColor = 2;
            for (int i = 0; i < 6144; i++) Z80.VRAM[0][i] = 0;
            // Attribute bit 3 gives every cell paper colour 1 over an all-zero bitmap, so the
            // whole paper area shows one colour.
            for (int i = 6144; i < 6912; i++) Z80.VRAM[0][i] = 1 << 3;
            // A few frames of beam; each frame's end hands it over through XNA.VideoSync.
            for (int i = 0; i < 300; i++) ULA.Ula_Beam_Sync(1000);

            // With 64 border pixels at each side and 24 rows above, the paper covers rows 24 to
            // 215 and columns 64 to 575, so each of the screen's 256 pixels is two wide.
            Assert.Equal(640, XNA.FrameW);
            Assert.Equal(ULA.ZXColorsUINT[2], XNA.Frame[0]);
            Assert.Equal(0xFFB60000, XNA.Frame[24 * 640 + 64]);
            Assert.Equal(0xFFB60000, XNA.Frame[215 * 640 + 575]);
            Assert.Equal(ULA.ZXColorsUINT[2], XNA.Frame[216 * 640 + 64]);
        }

        [Fact]
        public void RemoteServerKeepsTheSentText()
        {
            RemoteServer.port = 16390;
            Thread server = new Thread(RemoteServer.Run);
            server.Start();
            while (RemoteServer.Working == 0) Thread.Sleep(10);

            using (TcpClient client = new TcpClient("localhost", RemoteServer.port))
            {
                // The text is sent, and the connection is closed at the end of the using block.
                byte[] text = Encoding.ASCII.GetBytes("/tmp/game.tap");
                client.GetStream().Write(text, 0, text.Length);
            }
            for (int i = 0; i < 50 && RemoteServer.Arguments == ""; i++) Thread.Sleep(100);
            RemoteServer.Stop();
            server.Join();
            Assert.Equal("/tmp/game.tap", RemoteServer.Arguments);
        }
    }
}
