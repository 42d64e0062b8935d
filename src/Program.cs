/*
 * Starts the emulator, optionally as a single instance. With SingleInstance set, a RemoteServer
 * thread is started first and its Working flag is polled. A second copy forwards its first
 * argument over a local TCP connection and exits. Otherwise the main form is shown, the XNA loop
 * runs only when sound was initiated, and RemoteServer.Stop is called once that loop returns.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;

namespace LordeNo
{
    static class Program
    {
        public static XNA game;
        /// <summary>
        /// Hlavní vstupní bod aplikace
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Thread RemoteMain;
            int cycle;
            if (Properties.Settings.Default.SingleInstance)
            {
                RemoteMain = new Thread(new ThreadStart(RemoteServer.Run));
                RemoteMain.Start();
                // waiting for startup socket or error
                for (cycle = 10; RemoteServer.Working == 0 && cycle > 0; )
                {
                    Thread.Sleep(100);
                    cycle--;
                    if (cycle == 0) RemoteServer.Working = 2;
                }
                if (RemoteServer.Working == 2) // port already used - Second copy
                {
                    if (args.Length > 0) SendToFirst(args[0]);
                    return;// command line were send, end program
                }
            }
            ZXspectrumForm zx = new ZXspectrumForm();
            if (args.Length > 0) RemoteServer.Arguments = args[0];
            zx.Show();
            if (ZXspectrumForm.SoundInitiated)
            {
                game = new XNA(zx.getDrawSurface());
                game.Run();
            }
            RemoteServer.Stop();
        }


        static void SendToFirst(string text)
        {
            TcpClient client = new TcpClient("localhost", RemoteServer.port);
            NetworkStream cs = client.GetStream();
            byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
            cs.Write(data, 0, data.Length);
            cs.Close();
            client.Close();
        }
    }
}
