/*
 * Emulates a serial Wi-Fi module that answers AT commands. Bytes written through Write_TX gather
 * into a command line. Once the line ends in CR LF it is matched, and the reply is queued into the
 * 2 KB ring buffer RBuff. The host drains that buffer byte by byte with Read_RX and polls its
 * state with Read_TX. Reset must run before use: it empties the ring, creates the access point
 * record that AT+CWLAP and AT+CWJAP? read, and queues an initial OK.
 */
using System;
using LordeNo;

namespace LordeNo
{
    class esp8266
    {
        public static bool Enable = false;

        private static int Status = 0;

        private static byte[] WriteBuffer;
        /// <summary>
        /// A ring of 0x800 bytes indexed with the mask 0x7FF. One slot always stays empty, so equal
        /// indices mean empty and RBuff_ReadEnd+1 equal to the read position means full.
        /// </summary>
        private static byte[] RBuff = new byte[0x800];
        private static int RBuff_ReadPosition=0;
        private static int RBuff_ReadEnd=0;

        private static string AT_Command_buffer = "";
        private static bool AT_Command = true;
        /// <summary>
        /// When set, each completed command line is echoed back before its reply.
        /// </summary>
        private static bool ATE1 = false;

        private static int CIPMUX = 0;
        private static int CWMODE = 1;

        /// <summary>
        /// Set by IsCommand to the length of the matched prefix, or to -1 when there is no match.
        /// </summary>
        private static int PosOfData = -1;

        private static AP_def AP;
        
        //=============================
        public static void ShowBuffer()
        {
            // Walks up to 30 queued bytes using a local copy of the read index, so nothing is
            // consumed.
            int pos = RBuff_ReadPosition;
            for (int cnt = 0; cnt < 30; cnt++)
            {
                if (pos == RBuff_ReadEnd)
                    return;
                char c = (char)RBuff[pos++]; pos &= 0x7FF;
                if (c=='\r')
                    c = '<';
                if (c == '\n')
                    c = '>';
            }    
        }
        public static byte Read_RX()
        {
            // An empty ring returns 0, which looks the same as a queued zero byte.
            if (RBuff_ReadPosition != RBuff_ReadEnd)
            {
                int pos = RBuff_ReadPosition++;
                RBuff_ReadPosition &= 0x7ff;
                return RBuff[pos];
            }
            return 0;
        }

        public static void BufferErase()
        {
            RBuff_ReadPosition = RBuff_ReadEnd = 0;
        }

        public static void Write_RX(int Value)
        {

        }

        public static byte Read_TX()
        {
            // Bits 0 and 2 are cleared and then recomputed: bit 2 is set when the ring is full and
            // bit 0 when data is waiting. For example, read position 5 and end 4 mean full and not
            // empty, giving 0x05.
            Status &= 0xFA;
            int IN_End = (RBuff_ReadEnd + 1) & 0x7FF;
            Status |= RBuff_ReadPosition == IN_End ? 0x04 : 0x00;
            Status |= RBuff_ReadPosition == RBuff_ReadEnd ? 0x00 : 0x01;
            return (byte)Status;
        }

        public static void Write_TX(int Value)
        {
            if (AT_Command)
            {
                AT_Command_buffer += System.Convert.ToChar(Value);
                // Zpracuji ukellý příkaz
                if (AT_Command_buffer.Length > 1 && AT_Command_buffer.Right(2) == "\r\n")
                {
                    // The echoed line still holds its CR LF, and WriteAnswerCrLf wraps it in
                    // another pair.
                    if (ATE1)
                        WriteAnswerCrLf(AT_Command_buffer);
                    AT_Command_buffer = AT_Command_buffer.Left(AT_Command_buffer.Length - 2);
                    // The key runs up to and including the first '=', or else the first '?'.
                    // "AT+CIPMUX=1" and "AT+CIPMUX?" both give ten-character keys that match their
                    // cases, while the argument stays in AT_Command_buffer for GetValue.
                    int POS = AT_Command_buffer.IndexOf("=");
                    if (POS == -1)
                        POS = AT_Command_buffer.IndexOf("?");
                    if (POS == -1)
                        POS = AT_Command_buffer.Length;
                    string Command = AT_Command_buffer.Left(POS + 1);
                    int Number;
                    switch (Command)
                    {
                        case "AT+RFPOWER=":
                            WriteAnswerCrLf("OK");
                            break;
                        case "AT+CIPMUX=":
                            Number = GetValue(Command.Length);
                            if (Number == -1)
                                WriteAnswerCrLf("ERROR");
                            else
                            {
                                CIPMUX = Number;
                                WriteAnswerCrLf("OK");
                            }
                            break;
                        case "AT+CIPMUX?":
                            WriteAnswerCrLf("\r\n+CIPMUX:" + CIPMUX.ToString() + "\r\nOK");
                            break;
                        case "AT+CWMODE=":
                            Number = GetValue(Command.Length);
                            if (Number == -1)
                                WriteAnswerCrLf("ERROR");
                            else
                            {
                                CWMODE = Number;
                                WriteAnswerCrLf("OK");
                            }
                            break;
                        case "AT+CWLAP":
                            WriteAnswer("\r\n+CWLAP:("+AP.ECN+",\""+AP.SSID+"\","+AP.RSSI+",\""+AP.MAC+"\","+AP.CHAN+")\r\nOK\r\n");
                            break;
                        case "AT+CWQAP":
                            AP.Connected = false; 
                            WriteAnswerCrLf("OK");
                            break;
                        case "AT+CWJAP?":
                            if (AP.Connected)
                                WriteAnswer("\r\n+CWJAP:"+AP.SSID+"\r\nOK\r\n");
                            else
                                WriteAnswerCrLf("OK");
                            break;
                        // The parsed number is not kept; OK is sent whatever the argument is.
                        case "AT+CWAUTOCONN=":
                            Number = GetValue(Command.Length);
                            WriteAnswerCrLf("OK");
                            break;
                        case "AT":
                            WriteAnswerCrLf("OK");
                            break;
                        case "ATE0":
                            ATE1 = false;
                            WriteAnswerCrLf("OK");
                            break;
                        case "ATE1":
                            // This command line itself is echoed here unless the echo was already on
                            // and has echoed it.
                            if (!ATE1) WriteAnswerCrLf(AT_Command_buffer);
                            ATE1 = true; WriteAnswerCrLf("OK");
                            break;
                        default:
                            WriteAnswerCrLf("ERROR");
                            break;
                    }
                    // The buffer is cleared only after a complete line, so partial input carries
                    // over between calls.
                    AT_Command_buffer = "";
                }
            }
        }


        private static void WriteAnswer(string Text)
        {
            foreach (char c in Text)
                WriteAnswerByte((byte)c);
        }
        private static void WriteAnswerCrLf(string Text)
        {
            Text = "\r\n" + Text + "\r\n";
            foreach (char c in Text)
                WriteAnswerByte((byte)c);
        }
        private static void WriteAnswerByte(byte Value)
        {
            // A byte that arrives while the ring is full is dropped without notice.
            if (((RBuff_ReadEnd + 1) & 0x7FF) != RBuff_ReadPosition)
            {
                RBuff[RBuff_ReadEnd++] = Value;
                RBuff_ReadEnd &= 0x7FF;
            }
        }

        private static int GetValue(int Pos)
        {
            // Reads from Pos up to the next comma or the end of the line; "AT+CWMODE=3" with Pos
            // 10 gives 3. Nothing after Pos, or text that does not parse, gives -1, so an argument
            // of -1 is also answered with ERROR.
            if (Pos >= AT_Command_buffer.Length)
                return -1;
            int End = AT_Command_buffer.IndexOf(",", Pos);
            if (End == -1)
                End = AT_Command_buffer.Length;
            string Value = AT_Command_buffer.Substring(Pos, End - Pos);
            if (int.TryParse(Value, out End))
                return End;
            return -1;
        }

        private static bool IsCommand(string Command)
        {
            if ((Command.Length <= AT_Command_buffer.Length) && (AT_Command_buffer.Left(Command.Length) == Command))
            {
                PosOfData = Command.Length;
                return true;
            }
            PosOfData = -1; return false;
        }

        public static void Reset()
        {
            AT_Command_buffer = "";
            RBuff_ReadPosition=0;
            RBuff_ReadEnd=0;
            AP = new AP_def();
            // WriteAnswerCrLf adds its own pair, so this queues two CR LF pairs on each side of
            // OK.
            WriteAnswerCrLf("\r\nOK\r\n");
        }
    }

    /// <summary>
    /// These are the values reported by AT+CWLAP. Connected starts false and AT+CWQAP sets it false
    /// again.
    /// </summary>
    class AP_def
    {
        public string SSID = "LordeNo AP";
        public int ECN = 0; // bez zabezpečení
        public int RSSI = -76;
        public bool Connected = false;
        public string MAC = "f1:d4:bf:6b:7a:3f";
        public int CHAN = 7;
    }
}
