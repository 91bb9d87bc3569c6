/*
 * Decodes one received SMS from a hexadecimal PDU into sender, text and concatenation fields. The
 * public constructor reads the fields in PDU order through a PduReader. When a user-data header is
 * present, it takes the part reference, total and sequence number from it, then decodes the text
 * as 7-bit, UCS2 or 8-bit according to the data coding scheme. The protected constructor only
 * records the memory position, so StatusReportMessage can parse its own layout.
 */
using System.Text;

namespace SRODL.ClassDefinition.SMS
{
    /// <summary>
    /// SMS recebido: descodifica a PDU SMS-DELIVER (3GPP TS 23.040), com o SMSC à cabeça
    /// </summary>
    public class IncomingMessage
    {
        protected IncomingMessage(int memIndex, string memLocation)
        {
            MemIndex = memIndex;
            MemLocation = memLocation;
            // MpMemIndex starts as an empty string rather than null.
            MpMemIndex = "";
        }

        public IncomingMessage(string pdu, int memIndex, string memLocation)
            : this(memIndex, memLocation)
        {
            PduReader reader = new PduReader(pdu);
            // The first octet gives the length of the SMSC information in octets, so skipping that
            // many lands on the first TPDU octet.
            reader.Skip(reader.Octet());   // SMSC

            int firstOctet = reader.Octet();
            Sender = reader.Address();
            reader.Octet();                // TP-PID
            int dcs = reader.Octet();
            reader.Skip(7);                // TP-SCTS
            // UDL counts septets for 7-bit text and octets otherwise, and in both cases it
            // includes the header.
            int udl = reader.Octet();
            byte[] ud = reader.Rest();

            // cabeçalho (UDHI): elemento de concatenação com referência de 8 (00) ou 16 bits (08)
            int headerLength = 0;
            // Bit 0x40 of the first octet is TP-UDHI. Without it, headerLength stays 0 and the Mp
            // fields keep their default of 0.
            if ((firstOctet & 0x40) != 0)
            {
                // ud[0] is the header length without itself, so 1 is added. For example, header 05
                // 00 03 2A 02 01 gives headerLength 6, and the loop reads IEI 00 at i=1 (reference
                // 0x2A, total 2, part 1), then steps to i=1+2+3=6 and stops.
                headerLength = ud[0] + 1;
                for (int i = 1; i < headerLength; i += 2 + ud[i + 1])
                {
                    if (ud[i] == 0x00)
                    {
                        MpRefNo = ud[i + 2];
                        MpMaxNo = ud[i + 3];
                        MpSeqNo = ud[i + 4];
                    }
                    else if (ud[i] == 0x08)
                    {
                        // The 16-bit reference is stored high octet first: 0x12 then 0x34 gives
                        // 0x1234, which is 4660.
                        MpRefNo = (ud[i + 2] << 8) | ud[i + 3];
                        MpMaxNo = ud[i + 4];
                        MpSeqNo = ud[i + 5];
                    }
                }
            }

            switch (Alphabet(dcs))
            {
                case 0:     // 7 bits: o cabeçalho e os bits de enchimento ocupam septetos inteiros
                    // The skip value rounds the header bits up to whole septets: a 6-octet header
                    // is 48 bits, and (48+6)/7 gives 7 septets, which covers the single fill bit.
                    Text = Pdu.Unpack7(ud, udl, (headerLength * 8 + 6) / 7);
                    break;
                case 2:     // UCS2
                    // UDL counts octets including the header here, so subtracting headerLength
                    // leaves only the text bytes.
                    Text = Encoding.BigEndianUnicode.GetString(ud, headerLength, udl - headerLength);
                    break;
                default:    // 8 bits
                    Text = Encoding.Latin1.GetString(ud, headerLength, udl - headerLength);
                    break;
            }
        }

        public string Sender { get; private set; }
        public string Text { get; set; }
        public int MemIndex { get; set; }
        public string MemLocation { get; private set; }
        public int MpRefNo { get; private set; }
        public int MpSeqNo { get; set; }
        public int MpMaxNo { get; private set; }
        public string MpMemIndex { get; set; }

        /// <summary>
        /// Alfabeto do TP-DCS (3GPP TS 23.038): 0 = 7 bits, 1 = 8 bits, 2 = UCS2
        /// </summary>
        private static int Alphabet(int dcs)
        {
            // Coding group 00: bits 3..2 select the alphabet; the reserved value 3 comes back as 3
            // and falls through to the 8-bit branch.
            if ((dcs & 0xC0) == 0x00)
                return (dcs >> 2) & 0x03;
            // Group 0xF0: bit 2 alone selects between 7-bit (0) and 8-bit (1).
            if ((dcs & 0xF0) == 0xF0)
                return (dcs >> 2) & 0x01;
            if ((dcs & 0xF0) == 0xE0)
                return 2;
            // Every other coding group is decoded as 7-bit.
            return 0;
        }
    }
}
