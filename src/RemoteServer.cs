using System;
using System.IO;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using System.Net;

namespace LordeNo
{
    class RemoteServer
    {
        /// <summary>
        /// Read each time a listener is created, so a change takes effect on the next round of Run.
        /// </summary>
        public static int port = 16384;

        static TcpListener listener;
        static TcpClient client;
        static StreamWriter writer;
        static BinaryReader reader;

        public static bool Close = false;
        public static int Working = 0;
        /// <summary>
        /// Holds the last non-empty message; rounds that receive nothing leave it unchanged.
        /// </summary>
        public static string Arguments = "";

        public static void Run()
        {
            while (!Close)
            {
                // Idle seconds allowed before data arrives: with 2, a client that sends nothing is
                // dropped after two one-second sleeps.
                int TimeOutAccess = 2;
                MemoryStream Received = new MemoryStream();
             
                try
                {
                    listener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
                    listener.Start();
                    // Stop may have come before this listener existed.
                    if (Close) { listener.Stop(); break; }
                }
                catch
                {
                    // If Start throws, for example because the port is in use, Run ends entirely
                    // instead of retrying.
                    Working = 2;
                    break;
                }

                try
                {
                    Working = 1;

                    client = listener.AcceptTcpClient();//cekam na pripojeni

                    NetworkStream stream = client.GetStream();

                    while (!Close && client.Connected && TimeOutAccess > 0)
                    {
                        if (client.Available > 0)
                        {
                            reader = new BinaryReader(stream);

                            // Once data has started, this loop has no exit of its own: it ends
                            // only when ReadByte throws at end of stream or on a closed socket,
                            // which jumps to the catch below.
                            while (!Close)
                            {
                                Byte read = reader.ReadByte();

                                //kazdy novy byte resetuje cely timeout
                                TimeOutAccess = 10;
                                Received.WriteByte(read);
                            }
                        }
                        else
                        {
                            Thread.Sleep(1000);
                            if (TimeOutAccess > 0) TimeOutAccess--;
                        } 
                    }

                    listener.Stop();
                    client.Close();
                    reader.Close();
                }
                catch
                {
                    //vypadnu sem kvůli vypnutí...
                }
                // The sender closes the connection after the text, which ends the reading above.
                if (Received.Length > 0) Arguments = System.Text.Encoding.UTF8.GetString(Received.ToArray());

                // This cleanup runs on every path, including after an exception, so the port is
                // free for the next round's listener.
                if (listener != null) listener.Stop();
                if (client != null) client.Close();
                if (reader != null) reader.Close();
            }
        }

        public static void Stop()
        {
            // Set first, so that Run does not start listening again after the closes below.
            Close = true;
            //vše zavřít jakmile skončí 'Run'
            if (listener != null) listener.Stop();
            if (client != null) client.Close();
            if (reader != null) reader.Close();
        }
    }
}
