/*
 * Manages a page index and a table of 16-byte allocation records in memory reached through
 * Element.ReadESRAM and WriteESRAM in 8192-byte pages. Reset puts the records in the four pages
 * starting six below Element.ElementMaxPages_protected and the index two below it, stores both
 * page numbers in the last page, and marks index entries free or reserved. Allocate then takes an
 * unused record and a run of free entries, marks the run and fills the record. Failures return -1
 * with a message in Error_text.
 */
using Microsoft.Xna.Framework;



namespace LordeNo
{
    public class ExtMem
    {
        public static string Error_text = "";
        public static int _map = 0;
        public static int _id0 = 0;
        public static byte _gid = 0;

        /// <summary>
        /// Index entries are two bytes; high byte 0x40 marks free and 0x80 reserved. Entries below
        /// _id0 start free and the rest up to 2560 reserved, covering the record pages, the index
        /// page and the last page.
        /// </summary>
        public static bool Reset()
        {
            _map = Element.ElementMaxPages_protected - 2;
            _id0 = Element.ElementMaxPages_protected - 6;

            int lastpageoffset = (Element.ElementMaxPages_protected - 1) * 8192;
            // Both page numbers are stored little-endian at offsets 122 to 125 of the last page.
            Element.WriteESRAM(lastpageoffset + 122, (byte)(_map & 0xFF));
            Element.WriteESRAM(lastpageoffset + 123, (byte)(_map >> 8));
            Element.WriteESRAM(lastpageoffset + 124, (byte)(_id0 & 0xFF));
            Element.WriteESRAM(lastpageoffset + 125, (byte)(_id0 >> 8));

            int i,ix;
            int memaddr;

            //clearing index
            memaddr = _id0;
            ix = _map * 8192;
            for (i = 0; i < memaddr; i++)
            {
                Element.WriteESRAM(ix++, 0);
                Element.WriteESRAM(ix++, 0x40);
            }

            for (; i < (160 * 16); i++)
            {
                Element.WriteESRAM(ix++, 0);
                Element.WriteESRAM(ix++, 0x80);
            }

            //clearing fat
            memaddr = _id0 * 8192;
            ix = memaddr;
            // All 2048 records are filled with 0xFF; a record whose first two bytes read 0xFFFF is
            // unused.
            for (i = 0; i < (4*8192); i++)
                Element.WriteESRAM(ix++, 0xFF);

            return true;
        }

        /// <summary>
        /// Returns the value written into the allocated index entries, with RPG_Start set to the
        /// first page number; on failure returns -1.
        /// </summary>
        public static int Allocate(int Size,string Sign,out int RPG_Start)
        {
            RPG_Start=-1;

            //== find free space in fat
            int fat_ad = _id0 * 8192;
            int fat_offset = 0;
            int val;
            while(fat_offset < (4*8192))
            {
                val = Element.ReadESRAM(fat_ad + fat_offset);
                val |= Element.ReadESRAM(fat_ad + fat_offset+1)<<8;
                if (val == 0xFFFF) break;
                fat_offset += 16;
            }
            if (fat_offset >= (4*8192))
            {
                Error_text = "ExtMem: No free space (0x0102)";
                return -1;
            }

            //== find free space in index
            int id_offset;
            int id_ad = _map * 8192;
            id_offset = 0;

            int FreeFind = 0;
            int PageForAlloc = 0;

            // Looks for Size consecutive entries whose top two bits are 01; any other entry
            // restarts the run. A Size of 0 never matches and ends in the 0x0101 error.
            while(id_offset < (160 * 16 * 2))
            {
                val = Element.ReadESRAM(id_ad + id_offset + 1);

                if ((val&0xC0)== 0x40) 
                {
                    //free page	
                    if (RPG_Start==-1) RPG_Start=id_offset;
                    FreeFind++;
                    id_offset+=2;
                    if (FreeFind == Size) 
                    { 
                        break;
                    }
                }
                else
                {
                    //data page or system page
                    RPG_Start=-1;
                    FreeFind=0;
                    id_offset+=2;
                }
            }
	
            if (id_offset >= (160 * 16 * 2))
            {
                Error_text = "ExtMem: No free space (0x0101)";
                return -1;
            }

            int a;
            // For record offsets below 8192, a equals the offset, e.g. 48 for the fourth record;
            // its top bits are clear, so the marked entries no longer read as free.
            a = fat_offset & 0x1FFF;
            a |= fat_offset >> 13;

            for (int i = (id_ad + RPG_Start); i < (id_ad + RPG_Start + (Size * 2)); i += 2)
            {
                Element.WriteESRAM(i, (byte)(a & 0xFF));
                Element.WriteESRAM(i + 1, (byte)((a >> 8) & 0xFF));
            }

            // The byte offset is halved to a page number, e.g. offset 10 becomes page 5.
            RPG_Start = (RPG_Start >> 1); // only for return value

            int record = fat_ad + fat_offset;

            // First page and Size as little-endian 16-bit values around _gid and a zero byte, then
            // 10 name bytes, filling exactly the 16-byte step of the record scan.
            Element.WriteESRAM(record++, (byte)(RPG_Start & 0xFF));
            Element.WriteESRAM(record++, (byte)((RPG_Start >> 8) & 0xFF));
            Element.WriteESRAM(record++, _gid);
            Element.WriteESRAM(record++, 0);
            Element.WriteESRAM(record++, (byte)(Size & 0xFF));
            Element.WriteESRAM(record++, (byte)((Size >> 8) & 0xFF));

            Sign = Sign.Left(10);
            // The name is padded with '\0' to 10 characters and each is written as its low byte.
            Sign += new string('\0', 10 - Sign.Length);
            for (int i = 0; i < 10; i++) Element.WriteESRAM(record++, (byte)Sign[i]);


            Error_text = "";
            return a;
        }
    }
}
