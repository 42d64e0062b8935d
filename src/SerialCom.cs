/*
 * Emulates a serial port that carries a small packet protocol between the emulated machine and the
 * host file system. Bytes the guest writes go through the SendByte setter into OneByte, which
 * assembles a packet in Sbuffer and, once it is complete, verifies it and queues a reply. Replies
 * go into a 2048-byte ring that the guest drains with RX_read, while TX_read reports status bits.
 * The synchronized methods lock on the type, so packet assembly, reads and the timeout handler
 * never overlap.
 */
using System.Text;
using System.Timers;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Runtime.CompilerServices;
using System;


namespace LordeNo
{
    class SerialCom
    {
        static DateTime SpeedTimer = DateTime.Now;
        const int ByteResieveTimeOut = 100000;
        static string esxPath = "\\";
        static public string ServerPath = "c:\\temp";
        string[] esxFiles = { "", "", "", "", "", "", "", "" };


        public static bool SendProgress = false;
        /// <summary>
        /// Receive ring: Wpos is the next write slot and Rpos the next read slot, both wrapped with
        /// &amp; 2047. Equal positions mean empty, so at most 2047 bytes are held.
        /// </summary>
        private static byte[] buffer = new byte[2048];
        private static int Wpos = 0;
        private static int Rpos = 0;

        /// <summary>
        /// The incoming packet being assembled. Spos counts the bytes received so far, and
        /// PacketSize is the expected total, which stays 2048 until the header is complete.
        /// </summary>
        private static byte[] Sbuffer = new byte[2048];
        private static int Spos = 0;
        private static int PacketSize = 2048;

        private static System.Timers.Timer ServerTimer;
        private static Stopwatch SW = new Stopwatch();
        private static byte _SendByte;
        private static byte LastRead = 0;

        /// <summary>
        /// Every packet in both directions starts with these six bytes.
        /// </summary>
        static private byte[] LnxMessage = { 0x4c, 0x4e, 0x58, 0x43, 0x30, 0x4d }; // LNXC0M
        static private bool Handshaked = false;

        //Address    Value (hex)    Meaning of bits in data byte when read
        //#A7 $FF    Bit 0: set if receive byte available 
        //           Bit 1: set if transmit byte sent, indicates we can instantly send a new value to transmit
        //           Bit 2: set if receiver overrun error
        //           Bit 3: set if receiver framing error 
        //           Bit 4: set if transmitter overrun error
        //           Bits 5-7: reserved

        static private bool ReTime()
        {
            if (DateTime.Now.Ticks-SpeedTimer.Ticks>1)
            {
                SpeedTimer = DateTime.Now;
                return true;
            }
            return false;
        }

        public static void TX_write(byte value)
        {
            if (SendProgress)
            {
                return;
            }
            SendByte = value;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void RX_write(int value)
        {
            foreach (var h in Encoding.ASCII.GetBytes("Megaturbo testovací text"))
                WriteToBuffer(h);

        }

        /// <summary>
        /// Builds the status from the ring fill level. For example, Wpos 5 and Rpos 2040 give pos
        /// 2053 and size 13, so only bit 0 is set. Bits 2 to 4 follow the fill thresholds 2047, 256
        /// and 1024.
        /// </summary>
        public static byte TX_read()
        {
            int v = SendProgress ? 2 : 0; //BUSY
            int pos = Wpos < Rpos ? Wpos + 2048 : Wpos;
            int size = pos - Rpos;
            if (size > 0) v |= 1; //RX Byte Received!
            if (size == 2047) v |= 4; //Overrun
            if (size >= 256) v |= 8; //Framing
            if (size >= 1024) v |= 16; //Transfer Overrun
            return (byte)v;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static byte RX_read()
        {
            // Any guest read abandons a half-received incoming packet.
            Spos = 0;
            if (Wpos != Rpos)
            {
                LastRead = buffer[Rpos++];
                Rpos &= 2047;
            }
            // When the ring is empty, the previous byte is returned again.
            return LastRead;
        }

        static void WriteToBuffer(byte value)
        {
            int pos = Wpos < Rpos ? Wpos + 2048 : Wpos;
            int size = pos - Rpos;
            if (size < 2047)
            {
                buffer[Wpos++] = value;
                Wpos &= 2047;
            }
        }

        /// <summary>
        /// Reply layout: six signature bytes, length low, length high, chk, chk2, instruction, then
        /// the payload. With no data, the length and both checks are zero. For data {1, 2}, chk
        /// becomes 1 then 3 and chk2 becomes 1 then 4.
        /// </summary>
        static void SendData(byte Instruction, byte[] data)
        {
            int i;
            for (i = 0; i < 6; i++) WriteToBuffer(LnxMessage[i]);
            if (data == null)
            {
                WriteToBuffer(0);
                WriteToBuffer(0);
                WriteToBuffer(0);
                WriteToBuffer(0);
                WriteToBuffer(Instruction);
            }
            else
            {
                int size = data.Length;
                byte chk = 0;
                byte chk2 = 0;
                for (int j = 0; j < size; j++)
                {
                    chk ^= data[j];
                    chk2 += chk;
                }
                WriteToBuffer((byte)(size & 0xff));
                WriteToBuffer((byte)((size >> 8) & 0xff));
                WriteToBuffer(chk);
                WriteToBuffer(chk2);
                WriteToBuffer(Instruction);
                for (int j = 0; j < size; j++) WriteToBuffer(data[j]);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void OneByte(byte SendByte)
        {
            SendProgress = false;
            if (ServerTimer == null) ServerTimeInit();
            ServerTimer.Start();
            // While still inside the signature, a byte that does not match at its position
            // discards the packet, and matching restarts with the next byte.
            if (Spos < 6 && LnxMessage[Spos] != SendByte)
            {
                ServerTimer.Stop();
                Spos = 0;
                return;
            }
            if (Spos < Sbuffer.Length)
            {
                Sbuffer[Spos++] = SendByte;
            }
            else if (Spos == Sbuffer.Length)
            {
                Spos++;
                SendData(0x77, null);
                return;
            }
            
            // After the 11-byte header, bytes 6 and 7 give the little-endian payload length; a
            // length of 5 gives PacketSize 16. Totals of 2048 or more are refused.
            if (Spos == 11)
            {
                PacketSize = 11 + (Sbuffer[6] + 256 * Sbuffer[7]);
                if (PacketSize >= 2048)
                {
                    ServerTimer.Stop();
                    SendData(0x77, null);
                    return;
                }
            }
            if (Spos == PacketSize)
            {
                ServerTimer.Stop();
                PacketSize = 2048;

                if (PacketSize != 11)
                {
                    // Recomputes both checks over the payload exactly as SendData builds them and
                    // compares them with header bytes 8 and 9. A mismatch replies 0x77 and skips
                    // execution.
                    byte chk = 0;
                    byte chk2 = 0;
                    for (int j = 11; j < Spos; j++)
                    {
                        chk ^= Sbuffer[j];
                        chk2 += chk;
                    }
                    if (Sbuffer[8] != chk || Sbuffer[9] != chk2)
                    {
                        SendData(0x77, null);
                        return;
                    }
                }

                //Execution
                switch (Sbuffer[10])
                {
                    case 0x7e:
                        byte[] cmd = new byte[] { 0x00, 0x01, 0x00, 0x0e, 0x02, 0x17 };
                        SendData(0x76, cmd);
                        break;
                    case 0x7a:
                        // For 0x7a, byte 11 is a subcommand and a zero-terminated path follows
                        // from byte 12.
                        switch (Sbuffer[11])
                        {
                            case 0xac: //Change drive - lnxdv
                                {
                                    string path = getText(12);
                                    if (path.Right(1) == "/")
                                    {
                                        // A path passing the Left(1) slash test replaces esxPath;
                                        // any other path is appended to it. The result is kept
                                        // only if ServerPath plus it exists; otherwise 0x77 is
                                        // sent and no 0x79 follows.
                                        string newpath = path.Left(1) == "/" ? path : esxPath + path;
                                        if (!Directory.Exists(ServerPath + newpath))
                                        {
                                            SendData(0x77, null);
                                            return;
                                        }
                                        esxPath = newpath;
                                    }
                                }
                                break;
                        }
                        break;
                }
                SendData(0x79, null);
            }
        }

        /// <summary>
        /// Turns bytes from Pos into characters, one byte per char, stopping at the first zero
        /// byte.
        /// </summary>
        static private string getText(int Pos)
        {
            string text = "";
            for (int i = Pos; i < 2048; i++)
            {
                if (Sbuffer[Pos] == 0) break;
                text += (char)Sbuffer[Pos++];
            }
            return text;
        }

        static public void ServerTimeInit()
        {
            // A one-shot 100000 ms timer, started on every received byte and stopped when a packet
            // ends or is rejected. If it fires, the partial packet is dropped and 0x77 is sent.
            ServerTimer = new System.Timers.Timer();
            ServerTimer.Interval = ByteResieveTimeOut;
            ServerTimer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            ServerTimer.AutoReset = false; //Trigger only once
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        static private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Spos = 0;
            SendData(0x77, null);
        }

        public static byte SendByte
        {
            get
            {
                return _SendByte;
            }
            set
            {
                _SendByte = value;
                OneByte(value);
            }
        }

    }


}
