using System;

namespace LordeNo
{
    /// <summary>
    /// Shows the emulated screen: the frame buffers that ULA draws into, on-screen messages and
    /// activity indicators, the remote keyboard and the software-library browser.
    /// </summary>
    public class XNA
    {
        public const string VERZE = "1.0";

        // Pixels as 0xAABBGGRR. ULA writes them from the CPU thread before XNA exists.
        public static uint[] colorData = new uint[640 * 240];
        public static uint[] colorDataUHD = new uint[640 * 480];
        public static uint[] colorDataUHDtemp = new uint[640 * 480];
        public static uint[] colorDataPALtemp = new uint[720 * 576];

        public static bool Flash, Multicolor_pageB, Multicolor_change, ScreenshotPlease;
        public static string Message = "";
        /// <summary>Keys still to be typed, one a frame, by Remote().</summary>
        public static string RemoteKeyboard = "";
        public static int indicatorTimer_IDEr, indicatorTimer_IDEw, indicatorTimer_SDr, indicatorTimer_SDw;
        public static int DMA_indicatorTimer, FDMA_indicatorTimer, LCU_indicatorTimer;
        public static string[] GameListName = new string[0];
        public static string[] GameListFilenameName = new string[0];
        public static ExecuteProgramDef ExecuteProgram;

        public XNA(IntPtr drawSurface) { throw new NotImplementedException(); }
        public void Run() { throw new NotImplementedException(); }
        public static void VideoSync() { throw new NotImplementedException(); }
        public static void Remote() { throw new NotImplementedException(); }
        public static void Info(string text) { throw new NotImplementedException(); }
        public void ZXScreenshotPng(string path) { throw new NotImplementedException(); }
        public void ZXScreenshotJpg(string path) { throw new NotImplementedException(); }
    }
}
