using System;
using System.Text;

namespace SRODL.ClassDefinition.SMS
{
    /// <summary>
    /// SMS a enviar: gera a PDU SMS-SUBMIT (3GPP TS 23.040), inteira ou em partes concatenadas
    /// </summary>
    public class OutgoingMessage
    {
        /// <summary>
        /// A text of exactly 160 GSM characters, or 70 in UCS-2, still goes as one message; only
        /// longer ones are split.
        /// </summary>
        private const int MAX_SEPTETS = 160;
        private const int MAX_UCS2 = 70;
        // numa parte, o cabeçalho de concatenação (7 octetos) ocupa 8 septetos ou 7 octetos
        private const int PART_SEPTETS = 152;
        /// <summary>
        /// In UCS-2 a part holds (140 - 7) / 2 = 66 characters, rounded down.
        /// </summary>
        private const int PART_UCS2 = 66;

        public OutgoingMessage(string recipient, string text)
        {
            Recipient = recipient;
            Text = text;
        }

        public string Recipient { get; private set; }
        public string Text { get; private set; }
        public int RefNo { get; set; }
        public DateTime DispatchDate { get; set; }

        public bool IsBig()
        {
            return Text.Length > (Pdu.IsGsm7(Text) ? MAX_SEPTETS : MAX_UCS2);
        }

        public int GetNoOfParts()
        {
            if (!IsBig())
                return 1;

            // For example, 300 GSM characters give part starts 0, 152 and 304, so the count is 2.
            int partSize = Pdu.IsGsm7(Text) ? PART_SEPTETS : PART_UCS2;
            int parts = 1;
            while (PartStart(parts + 1, partSize) < Text.Length)
                parts++;
            return parts;
        }

        // início da parte partNo: um par de substitutos (emoji) não fica dividido entre duas partes
        private int PartStart(int partNo, int partSize)
        {
            int start = 0;
            for (int i = 1; i < partNo; i++)
            {
                start += partSize;
                // When a boundary falls on a low surrogate, the part starts one character earlier
                // so the high surrogate goes with it, and the part before is one character
                // shorter.
                if (start < Text.Length && char.IsLowSurrogate(Text[start]))
                    start--;
            }
            return start;
        }

        /// <summary>
        /// PDU em hexadecimal: o SMSC e a TPDU. partNo 0 é a mensagem inteira; 1..n a parte n,
        /// com o cabeçalho de concatenação de referência mpRefNo.
        /// </summary>
        public string GetPDU(string smscNumber, int mpRefNo, int partNo)
        {
            StringBuilder pdu = new StringBuilder();
            bool gsm7 = Pdu.IsGsm7(Text);

            // SMSC
            if (string.IsNullOrEmpty(smscNumber))
                pdu.Append("00");
            else
            {
                string smsc = Pdu.SemiOctets(smscNumber.TrimStart('+'));
                // The SMSC length counts octets: the semi-octet digits plus the type-of-address
                // octet. For example, 12 digits give 6 + 1 = 07.
                pdu.AppendFormat("{0:X2}{1}{2}", smsc.Length / 2 + 1, Pdu.AddressType(smscNumber), smsc);
            }

            // SMS-SUBMIT com pedido de relatório, sem período de validade; UDHI nas partes
            pdu.Append(partNo == 0 ? "21" : "61");
            pdu.Append("00");   // TP-MR

            string number = Recipient.TrimStart('+');
            // The destination length counts digits, not octets, unlike the SMSC field. For
            // example, "+351912345678" gives 0C.
            pdu.AppendFormat("{0:X2}{1}{2}", number.Length, Pdu.AddressType(Recipient), Pdu.SemiOctets(number));

            pdu.Append("00");   // TP-PID
            pdu.Append(gsm7 ? "00" : "08");   // TP-DCS

            string text = Text;
            string header = "";
            if (partNo > 0)
            {
                int partSize = gsm7 ? PART_SEPTETS : PART_UCS2;
                int start = PartStart(partNo, partSize);
                // The last part is cut at the end of the text.
                text = Text.Substring(start, Math.Min(PartStart(partNo + 1, partSize), Text.Length) - start);
                // The header length 06 holds only while mpRefNo fits in four hex digits and the
                // part counts in two.
                header = string.Format("060804{0:X4}{1:X2}{2:X2}", mpRefNo, GetNoOfParts(), partNo);
            }

            if (gsm7)
            {
                int headerBits = header.Length / 2 * 8;
                int headerSeptets = (headerBits + 6) / 7;
                // In 7-bit the UDL counts septets, including the header padded to a septet
                // boundary. A 7-octet header is 56 bits, which is exactly 8 septets with no fill
                // bits.
                pdu.AppendFormat("{0:X2}", headerSeptets + text.Length);
                pdu.Append(header);
                pdu.Append(Pdu.Pack7(text, headerSeptets * 7 - headerBits));
            }
            else
            {
                byte[] ucs2 = Encoding.BigEndianUnicode.GetBytes(text);
                // In UCS-2 the UDL counts octets. For example, a 66-character part gives 7 + 132 =
                // 139.
                pdu.AppendFormat("{0:X2}", header.Length / 2 + ucs2.Length);
                pdu.Append(header);
                pdu.Append(Convert.ToHexString(ucs2));
            }

            return pdu.ToString();
        }
    }
}
