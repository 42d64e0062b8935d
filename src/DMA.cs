/*
 * Emulates a DMA controller that is programmed through one port and then moves or scans bytes one
 * step at a time. WritePort is a byte-driven parser: a command byte sets options and raises flag
 * bits in DMA_previous_WR that announce parameter bytes, and DMA_Processing records which parser
 * state consumes them. DMA_tact runs one read, and optionally one write, per call between the
 * working addresses DMA_Port_A_c and DMA_Port_B_c. Those working addresses take the programmed
 * addresses when command 0xCF arrives. Command 0x87 then sets the enable bit that DMA_tact checks.
 */
namespace LordeNo
{
	class DMA
	{
		/// <summary>
		/// Programmed start addresses, assembled a byte at a time by WritePort; DMA_tact never
		/// reads them directly.
		/// </summary>
		private static int DMA_Port_A = 0, DMA_Port_B = 0;
		/// <summary>
		/// Working addresses that DMA_tact reads from, writes to and steps, wrapped back into
		/// 0..0xFFFF at the end of each step.
		/// </summary>
		public static int DMA_Port_A_c = 0, DMA_Port_B_c = 0;
		
		/// <summary>
		/// The counter is compared with the length before it is incremented, so a length of 2
		/// allows steps at counts 0, 1 and 2 (three bytes) before the enable bit clears.
		/// </summary>
		public static int DMA_Block_len = 0, DMA_Block_counter = 0;
		
		private static bool DMA_Port_A_Device_is_memory = true, DMA_Port_B_Device_is_memory = true;
		/// <summary>
		/// Each holds DMA_Port_Increment, DMA_Port_Decrement or DMA_Port_Fixed.
		/// </summary>
		private static int DMA_Port_A_increment = 0, DMA_Port_B_increment = 0;
		/// <summary>
		/// A read byte matches when (byte &amp; mask) == search byte; mask 0x0F with search byte
		/// 0x05 matches 0x35.
		/// </summary>
		private static byte DMA_Search_Mask = 0;
		private static byte DMA_Search_Byte = 0;
		
		public static byte DMA_IN = 0;
		
		private static bool DMA_enable_bit = false;
		private static bool DMA_Stop_On_Match = false;
		private static byte DMA_tacts_port_A = 3, DMA_tacts_port_B = 3;
		/// <summary>
		/// True makes port A the source and port B the destination; false reverses them.
		/// </summary>
		private static bool DMA_direction = false;
		
		/// <summary>
		/// Parser state: 0 expects a command byte; 1, 4 and 5 collect the announced parameter
		/// bytes; 2 and 3 take a timing byte; 6 and 7 consume bytes without keeping them.
		/// </summary>
		private static int DMA_Processing = 0;
		
		/// <summary>
		/// Pending flag bits for the current command's parameter bytes; each consumed byte clears
		/// its flag, and the parser returns to state 0 once none remain.
		/// </summary>
		private static int DMA_previous_WR;
		
		/// <summary>
		/// Bit 0 enables the write (transfer) phase and bit 1 the compare (search) phase; the value
		/// 3 does both.
		/// </summary>
		private static int DMA_Mode = 0;
		
		/// <summary>
		/// DMA_tact does nothing while this is false; a 0x81-group command sets it only when bits
		/// 6..5 equal 01.
		/// </summary>
		private static bool DMA_Continuous = true;
		private static bool DMA_Ready_Active_High = true;
		private static bool DMA_Auto_Restart = false;
		
		public static bool DMA_enable = true;
		/// <summary>
		/// Set by 0x87, and cleared by 0x83, DMA_Reset, the end of a block and a stop on match.
		/// </summary>
		public static bool DMA_Busy = false;
		
		public static int DMA_speed = 0;
		
		const byte RR0_Status_byte = 0;
		const byte RR1_Byte_counter_L = 1;
		const byte RR2_Byte_counter_H = 2;
		const byte RR3_Port_A_L = 3;
		const byte RR4_Port_A_H = 4;
		const byte RR5_Port_B_L = 5;
		const byte RR6_Port_B_H = 6;
		
		const int DMA_Search_mode = 2;
		const int DMA_Transfer_mode = 1;
		
		const byte RR0_D0_Operation_occured = 1;
		const byte RR0_D1_Read_active = 2;
		const byte RR0_D3_Interrupr_pending = 8;
		const byte RR0_D4_Match_found = 16;
		const byte RR0_D5_EndOfBlock = 32;
		
		const int DMA_Port_Increment = 0;
		const int DMA_Port_Decrement = 1;
		const int DMA_Port_Fixed = 2;
		
		/// <summary>
		/// Drops any partly received parameter sequence so the next byte is read as a command;
		/// programmed registers stay as they are.
		/// </summary>
		public static void DMA_Reset()
		{
			DMA_Processing = 0;
			DMA_Busy = false;
		}
		
		public static void WritePort(byte Value)
		{
			switch (DMA_Processing)
			{
				case 0:
					// Bits 7, 1 and 0 pick the command group. The default branch takes the
					// values 1, 2 and 3, that is the patterns with bit 7 clear and a nonzero
					// low pair.
					switch (Value & 0x83)
					{
						// Port setup: bit 2 picks port A (set) or B (clear), bit 3 selects I/O
						// instead of memory, and bits 5..4 give 1x fixed, 01 increment, 00
						// decrement. For example, 0x14 makes port A memory with increment. Bit 6
						// announces a timing byte.
						case 0:
							if ((Value & 4) == 0) {
								if ((Value & 8) == 0) {
									DMA_Port_B_Device_is_memory = true;
								} else {
									DMA_Port_B_Device_is_memory = false;
								}
								
								if ((Value & 32) == 0) {
									if ((Value & 16) == 0) {
										DMA_Port_B_increment = DMA_Port_Decrement;
									} else {
										DMA_Port_B_increment = DMA_Port_Increment;
									}
								} else {
									DMA_Port_B_increment = DMA_Port_Fixed;
								}
								
								if ((Value & 64) != 0) {
									DMA_Processing = 3;
								}
							} else {
								if ((Value & 8) == 0) {
									DMA_Port_A_Device_is_memory = true;
								} else {
									DMA_Port_A_Device_is_memory = false;
								}
								
								if ((Value & 32) == 0) {
									if ((Value & 16) == 0) {
										DMA_Port_A_increment = DMA_Port_Decrement;
									} else {
										DMA_Port_A_increment = DMA_Port_Increment;
									}
								} else {
									DMA_Port_A_increment = DMA_Port_Fixed;
								}
								
								if ((Value & 64) != 0) {
									DMA_Processing = 2;
								}
							}
							break;
						// Bit 2 sets stop on match and bit 6 the enable bit; bits 3 and 4 announce
						// the mask byte and the match byte, which state 4 takes in that order.
						case 128:
							if ((Value & 4) == 0) {
								DMA_Stop_On_Match = false;
							} else {
								DMA_Stop_On_Match = true;
							}
							
							if ((Value & 64) == 0) {
								DMA_enable_bit = false;
							} else {
								DMA_enable_bit = true;
							}
							
							DMA_previous_WR = Value & 0x18;
							if (DMA_previous_WR != 0) {
								DMA_Processing = 4;
							}
							break;
						// For example, 0xAD gives 0x0C here, so the port B low and high bytes
						// follow, and its bits 6..5 = 01 turn on continuous mode.
						case 129:
							DMA_previous_WR = (Value & 0x1c);
							if (DMA_previous_WR != 0) {
								DMA_Processing = 5;
							}
							
							if (((Value >> 5) & 3) == 1) {
								DMA_Continuous = true;
							} else {
								DMA_Continuous = false;
							}
							break;
						case 130:
							// Only bit 3 is used, and no parameter byte follows.
							if ((Value & 8) == 0) {
								DMA_Ready_Active_High = false;
							} else {
								DMA_Ready_Active_High = true;
							}
							break;
						case 131:
							// Whole-byte commands; any code not listed here changes nothing.
							switch (Value)
							{
								case 0x8B:
								case 0xA3:
								case 0xA7:
								case 0xAB:
								case 0xAF:
								case 0xB3:
								case 0xB7:
									break;
								case 0xC3:
									DMA_Auto_Restart = false;
									break; //Page 47 Load DMA
								case 0xC7:
									DMA_tacts_port_A = 3; break; //Page 47 Port A Timing
								case 0xCB:
									DMA_tacts_port_B = 3; break; //Page 47 Port B Timing
								case 0xCF:
									//Page 48 Disable DMA
									DMA_Port_A_c = DMA_Port_A;
									DMA_Port_B_c = DMA_Port_B;
									DMA_Block_counter = 0;
									break;
								case 0xD3:
									DMA_Block_counter = 0; break; //Page 48 Reset Bytecounter
								case 0xBB:
									DMA_Processing = 7; break;
								case 0x87:
									DMA_enable_bit = true;
									DMA_Busy = true;
									XNA.DMA_indicatorTimer = 2;
									break;
								case 0x83:
									DMA_enable_bit = false;
									DMA_Busy = false;
									break;
							}
							break;
						// Bits 3..6 announce port A low, port A high, length low and length high,
						// in that order. For example, 0x7D selects transfer mode, sets the A-to-B
						// direction and announces all four bytes.
						default:
							DMA_Mode = Value & 3;
							DMA_previous_WR = Value & 0x78;
							if (DMA_previous_WR!= 0) {
								DMA_Processing = 1;
							}
							if ((Value & 4) == 0) {
								DMA_direction = false;
							} else {
								DMA_direction = true;
							}
							break;
					}
					break;
				case 1:
					// Bytes are taken in order of the lowest pending flag; the final else handles
					// the only flag left, 0x40.
					if ((DMA_previous_WR & 8) != 0)
					{
						DMA_previous_WR &= ~8;
						// Replaces the low byte and keeps the high byte.
						DMA_Port_A = (DMA_Port_A & 0xFF00) + Value;
						if (DMA_previous_WR == 0)
						{
							DMA_Processing = 0;
						}
					}
					else if ((DMA_previous_WR & 0x10) != 0)
					{
						DMA_previous_WR &= ~0x10;
						DMA_Port_A = (DMA_Port_A & 0xFF) + (Value << 8);
						if (DMA_previous_WR == 0)
						{
							DMA_Processing = 0;
						}
					}
					else if ((DMA_previous_WR & 0x20) != 0)
					{
						DMA_previous_WR &= ~0x20;
						DMA_Block_len = (DMA_Block_len & 0xFF00) + Value;
						if (DMA_previous_WR == 0)
						{
							DMA_Processing = 0;
						}
					}
					else
					{
						DMA_Block_len = (DMA_Block_len & 0xFF) + (Value << 8);
						DMA_Processing = 0;
					}
					break;
				case 2:
					// Only the low two bits count: 1 gives 3 T-states, 2 gives 2, and 0 or 3 gives
					// 4.
					switch (Value & 3)
					{
						default: DMA_tacts_port_A = 4; break;
						case 1: DMA_tacts_port_A = 3; break;
						case 2: DMA_tacts_port_A = 2; break;
					}
					DMA_Processing = 0;
					break;
				case 3:
					switch (Value & 3)
					{
						default: DMA_tacts_port_B = 4; break;
						case 1: DMA_tacts_port_B = 3; break;
						case 2: DMA_tacts_port_B = 2; break;
					}
					DMA_Processing = 0;
					break;
				case 4:
					// When only bit 4 was announced, the first byte goes straight to the match
					// byte.
					if ((DMA_previous_WR & 8) != 0)
					{
						DMA_previous_WR &= ~8;
						DMA_Search_Mask = Value;
						if (DMA_previous_WR == 0)
						{
							DMA_Processing = 0;
						}
					}
					else
					{
						DMA_Search_Byte = Value;
						DMA_Processing = 0;
					}
					break;
				case 5:
					if ((DMA_previous_WR & 4) != 0)
					{
						DMA_previous_WR &= ~4;
						DMA_Port_B = (DMA_Port_B & 0xFF00) + Value;
						if (DMA_previous_WR == 0)
						{
							DMA_Processing = 0;
						}
					}
					else if ((DMA_previous_WR & 8) != 0)
					{
						DMA_previous_WR &= ~8;
						DMA_Port_B = (DMA_Port_B & 0xFF) + (Value << 8);
						if (DMA_previous_WR == 0)
						{
							DMA_Processing = 0;
						}
					}
					else
					{
						// This byte starts a second stage whose flags are taken from bits 3 and 4.
						// Case 6 consumes those bytes without storing them; with neither flag the
						// next byte is a command again.
						DMA_previous_WR = Value & 24;
						DMA_Processing = DMA_previous_WR != 0 ? 6 : 0;
					}
					break;
				case 6:
					if ((DMA_previous_WR & 8) != 0)
					{
						DMA_previous_WR &= ~8;
						if (DMA_previous_WR == 0)
						{
							DMA_Processing = 0;
						}
					}
					else
					{
						DMA_Processing = 0;
					}
					break;
				case 7:
					// The read mask that command 0xBB announces; it is not kept.
					DMA_Processing = 0;
					break;
			}
		}
		
		public static int DMA_tact()
		{
			// Returns 0 without touching any state when the controller is switched off, continuous
			// mode is off, or the enable bit is clear.
			if ((DMA_enable == false) || (DMA_Continuous == false) || (DMA_enable_bit == false))
			{
				return 0;
			}
			
			int TStates = 0;
			byte TempByte = 0;
			
			// Read phase: fetch from the source port, then step its address unless it is fixed.
			if (DMA_direction == true)
			{
				if (DMA_Port_A_Device_is_memory == true)
				{
					TempByte = (byte)Z80.peekb(DMA_Port_A_c);
				}
				else
				{
					TempByte = ULA.ReadPort(DMA_Port_A_c, 0);
				}
				if (DMA_Port_A_increment != DMA_Port_Fixed)
				{
					if (DMA_Port_A_increment == DMA_Port_Increment)
					{
						DMA_Port_A_c++;
					}
					else
					{
						DMA_Port_A_c--;
					}
				}
				TStates += DMA_tacts_port_A;
			}
			else
			{
				if (DMA_Port_B_Device_is_memory == true)
				{
					TempByte = (byte)Z80.peekb(DMA_Port_B_c);
				}
				else
				{
					TempByte = ULA.ReadPort(DMA_Port_B_c, 0);
				}
				if (DMA_Port_B_increment != DMA_Port_Fixed)
				{
					if (DMA_Port_B_increment == DMA_Port_Increment)
					{
						DMA_Port_B_c++;
					}
					else
					{
						DMA_Port_B_c--;
					}
				}
				TStates += DMA_tacts_port_B;
			}
			
			// A match with stop on match clears DMA_Busy only; the enable bit that gates this
			// method keeps its value.
			if (((DMA_Mode & DMA_Search_mode) != 0))
			{
				if ((TempByte & DMA_Search_Mask) == DMA_Search_Byte) //Match found
				{
					if (DMA_Stop_On_Match == true)
					{
						DMA_Busy = false;
					}
				}
			}
			
			// Write phase to the other port; in search-only mode (DMA_Mode 2), the bytes are read
			// but never stored.
			if ((DMA_Mode & DMA_Transfer_mode) != 0)
			{
				if (DMA_direction == true)
				{
					if (DMA_Port_B_Device_is_memory == true)
					{
						Z80.WriteToMemory(DMA_Port_B_c, TempByte);
					}
					else
					{
						ULA.WritePort(DMA_Port_B_c, TempByte, 0);
					}
					if (DMA_Port_B_increment != DMA_Port_Fixed)
					{
						if (DMA_Port_B_increment == DMA_Port_Increment)
						{
							DMA_Port_B_c++;
						}
						else
						{
							DMA_Port_B_c--;
						}
					}
					TStates += DMA_tacts_port_B;
				}
				else
				{
					if (DMA_Port_A_Device_is_memory == true)
					{
						Z80.WriteToMemory(DMA_Port_A_c, TempByte);
					}
					else
					{
						ULA.WritePort(DMA_Port_A_c, TempByte, 0);
					}
					if (DMA_Port_A_increment != DMA_Port_Fixed)
					{
						if (DMA_Port_A_increment == DMA_Port_Increment)
						{
							DMA_Port_A_c++;
						}
						else
						{
							DMA_Port_A_c--;
						}
					}
					TStates += DMA_tacts_port_A;
				}
			}

			// Ends the block on the step whose count equals the length; that step's byte has
			// already been moved.
			if (DMA_Block_counter == DMA_Block_len)
			{
				if (DMA_Auto_Restart == true)
				{
					// With auto restart on, the end of the block also sets Z80.PC to 0.
					Z80.PC = 0;
				}
				DMA_Busy = false;
				DMA_enable_bit = false;
			}
			DMA_Block_counter++;
			
			// Wraps addresses into 16 bits, so a decrement from 0 (-1) becomes 0xFFFF and 0x10000
			// becomes 0.
			if (DMA_Port_A_c < 0)
			{
				DMA_Port_A_c += 0x10000;
			}
			if (DMA_Port_B_c < 0)
			{
				DMA_Port_B_c += 0x10000;
			}
			if (DMA_Port_A_c > 0xFFFF)
			{
				DMA_Port_A_c -= 0x10000;
			}
			if (DMA_Port_B_c > 0xFFFF)
			{
				DMA_Port_B_c -= 0x10000;
			}
			
			// Keeps this step's T-state cost readable after the call as well as returning it.
			DMA_speed = TStates;
			return TStates;
		}
	}
}
