/*
 * Models a controller's register interface reached through numbered ports, with a small state
 * machine driven by elapsed tacts. Write stores a command, track or sector value; a command write
 * sets Stav to 1 so a later Sync decodes it through WD_Command. Sync either counts down WaitTacts
 * or advances Stav, and after a force-interrupt command it raises DRQ three times, the second and
 * third only after the previous one was cleared by a status read. Reading port 0 returns the
 * status byte, refreshing the track-zero bit first and clearing DRQ afterwards. Both Read and
 * Write act only while DriveSelect is 1.
 */
namespace LordeNo
{
    unsafe class WD2797
    {
        public static byte Read(int port)
        {
            // Ports other than 0 read as 0x00, as does every port while DriveSelect is not 1.
            if (DriveSelect != 1)
                return 0x00;

            switch (port)
            {
                case 0x00://stav
                    byte state;

                    if (Reg_Stopa == 0)
                        Track0(true);
                    else
                        Track0(false);

                    // State is captured before ClearDRQ, so this read still reports a pending DRQ
                    // and the next one does not; Sync's states 3 and 4 wait for this clearing.
                    state = Reg_Status;
                    ClearDRQ();
                    return state;
            }
            return 0x00;
        }

        public static void Write(int port, byte value)
        {
            if (DriveSelect != 1)
                return;

            switch (port)
            {
                case 0x00://povely
                    WD_Log_command(value);
                    Reg_Command = value;
                    // Decoding is deferred: the command runs on the first Sync call whose
                    // WaitTacts is not positive.
                    Stav = 1;
                    break;
                case 0x01://stopy
                    Reg_Stopa = value;
                    break;
                case 0x02://sektory
                    Reg_Sektor = value;
                    break;
            }
        }

        private static void WD_Log_command(int value)
        {
        }

        public static void Reset()
        {
            i0 = false;
            i1 = false;
            i2 = false;
            i3 = false;
            DriveSelect = 0x00;
            MotorRunning = 0x00;
            NMI_enable = false;

            Reg_Status = 0x00;
            Reg_Stopa = 0x00;
            Reg_Sektor = 0x00;
            Reg_Data = 0x00;
            Reg_Command = 0x00;
            Stav = 0x00;
            // -1 means no wait is pending, so the next Sync goes straight to the state switch.
            WaitTacts = -1;
        }

        /// <summary>
        /// Tacts between DRQ steps; for example, with Sync(30) calls, 100 becomes 70, 40, 10 and
        /// -20, and the fifth call runs the next state.
        /// </summary>
        const int DefaultWait = 100;

        static bool i0 = false;
        static bool i1 = false;
        static bool i2 = false;
        static bool i3 = false;
        internal static int DriveSelect = 0x00;
        internal static int MotorRunning = 0x00;
        internal static bool NMI_enable = false;

        /// <summary>
        /// Status bits used here: 0x01 busy, 0x02 DRQ, 0x04 track zero.
        /// </summary>
        static byte Reg_Status = 0x00;
        static byte Reg_Stopa = 0x00;
        static byte Reg_Sektor = 0x00;
        static byte Reg_Data = 0x00;
        static byte Reg_Command = 0x00;

        /// <summary>
        /// 0 idle, 1 command pending, 2 to 4 the DRQ sequence after a force interrupt.
        /// </summary>
        static int Stav = 0x00;
        static int WaitTacts = -1;

        private static void Busy(bool State)
        {
            if (State)
                Reg_Status |= 0x01;
            else
                Reg_Status &= 0xFE;
        }
        private static void Track0(bool State)
        {
            if (State)
                Reg_Status |= 0x04;
            else
                Reg_Status &= 0xFB;
        }
        private static void SetDRQ()
        {
            // Each DRQ also calls Z80.Nmi when NMI_enable is set.
            Reg_Status |= DRQ;
            if (NMI_enable)
                Z80.Nmi();
        }
        private static void ClearDRQ()
        {
            Reg_Status &= 0xFD;
        }
        private static void WD_Command(int value)
        {
            // Only the high nibble selects the command. For 0xD0 the low nibble's four bits are
            // copied into i0 to i3, so 0xD5 sets i0 and i2 and clears i1 and i3. Other high
            // nibbles leave Stav at 1, so the same value is decoded again on each Sync.
            int command = value & 0xF0;
            switch (command)
            {
                case 0x00://RESTORE
                    Reg_Stopa = 0;
                    Busy(false);
                    Stav = 0;
                    break;
                case 0xD0://Force interrupt
                    if ((value & 0x01) == 0)
                        i0 = false;
                    else
                        i0 = true;

                    if ((value & 0x02) == 0)
                        i1 = false;
                    else
                        i1 = true;

                    if ((value & 0x04) == 0)
                        i2 = false;
                    else
                        i2 = true;

                    if ((value & 0x08) == 0)
                        i3 = false;
                    else
                        i3 = true;

                    Busy(false);
                    Stav = 2;
                    break;
                case 0x10://SEEK
                    Busy(false);
                    Stav = 0;
                    break;
            }
        }

        public static void Sync(int Tacts)
        {
            // A wait of exactly 0 counts as finished, and the countdown may overshoot below zero;
            // in both cases the state runs on the next call.
            if (WaitTacts > 0)
            {
                WaitTacts -= Tacts;
                return;
            }

            switch (Stav)
            {
                case 0x01://puvodni stav 0x01
                    WD_Command(Reg_Command);
                    break;
                case 0x02://puvodni stav 0x03
                    SetDRQ();
                    WaitTacts = DefaultWait;
                    Stav++;
                    break;
                case 0x03://puvodni stav 0x05
                    WaitTacts = DefaultWait;
                    // While the previous DRQ is still set, the wait restarts and Stav stays, so
                    // this step repeats every DefaultWait tacts until a status read clears it.
                    if ((Reg_Status & DRQ) != 0)
                        break;
                    SetDRQ();
                    Stav++;
                    break;
                case 0x04://puvodni stav 0x07
                    WaitTacts = DefaultWait;
                    if ((Reg_Status & DRQ) != 0)
                        break;
                    SetDRQ();
                    // After the third DRQ the sequence returns to idle without waiting for that
                    // DRQ to be read.
                    Stav = 0;
                    break;
            }
        }

        const int WriteToPort = 0x01;//zapis v brube
        const int DvakratDRQ = 0x02;//delam dvakrat
        const int DRQ = 0x02;//nastav data request
    }
}
