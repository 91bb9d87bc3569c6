using System;
using System.Text;

namespace SRODL.ClassDefinition.SMS
{
    /// <summary>
    /// Codificação das PDU de SMS (3GPP TS 23.040): alfabeto GSM 7 bits por omissão (3GPP TS 23.038),
    /// septetos empacotados e números em semi-octetos
    /// </summary>
    internal static class Pdu
    {
        internal const string Alphabet =
            "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001BÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
            "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

        // tabela de extensão: o septeto que segue o ESC (0x1B) e o caracter que representa
        private const string ExtCodes = "\u000A\u0014\u0028\u0029\u002F\u003C\u003D\u003E\u0040\u0065";
        private const string ExtChars = "\f^{}\\[~]|€";

        internal static bool IsGsm7(string text)
        {
            foreach (char c in text)
            {
                if (c == '\u001B' || Alphabet.IndexOf(c) < 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Empacota o texto em septetos, depois de fillBits bits a zero
        /// </summary>
        internal static string Pack7(string text, int fillBits)
        {
            StringBuilder hex = new StringBuilder();
            int acc = 0;
            int bits = fillBits;

            foreach (char c in text)
            {
                acc |= Alphabet.IndexOf(c) << bits;
                bits += 7;
                while (bits >= 8)
                {
                    hex.AppendFormat("{0:X2}", acc & 0xFF);
                    acc >>= 8;
                    bits -= 8;
                }
            }
            if (bits > 0)
                hex.AppendFormat("{0:X2}", acc & 0xFF);

            return hex.ToString();
        }

        /// <summary>
        /// Lê os septetos empacotados, ignorando os primeiros skip (cabeçalho e bits de enchimento)
        /// </summary>
        internal static string Unpack7(byte[] octets, int septets, int skip)
        {
            StringBuilder text = new StringBuilder();
            bool escape = false;

            for (int i = skip; i < septets; i++)
            {
                int bit = i * 7;
                int idx = bit / 8;
                int shift = bit % 8;
                int value = octets[idx] >> shift;
                if (shift > 1)
                    value |= octets[idx + 1] << (8 - shift);
                value &= 0x7F;

                if (escape)
                {
                    int ext = ExtCodes.IndexOf((char)value);
                    text.Append(ext >= 0 ? ExtChars[ext] : Alphabet[value]);
                    escape = false;
                }
                else if (value == 0x1B)
                    escape = true;
                else
                    text.Append(Alphabet[value]);
            }
            return text.ToString();
        }

        /// <summary>
        /// Número em semi-octetos trocados, completado com F
        /// </summary>
        internal static string SemiOctets(string digits)
        {
            if (digits.Length % 2 != 0)
                digits += "F";

            StringBuilder swapped = new StringBuilder();
            for (int i = 0; i < digits.Length; i += 2)
                swapped.Append(digits[i + 1]).Append(digits[i]);

            return swapped.ToString();
        }

        /// <summary>
        /// Tipo de número: 91 internacional (com '+'), 81 nacional
        /// </summary>
        internal static string AddressType(string number)
        {
            return number.StartsWith("+") ? "91" : "81";
        }
    }

    /// <summary>
    /// Leitura sequencial dos octetos de uma PDU em hexadecimal
    /// </summary>
    internal class PduReader
    {
        private readonly byte[] octets;
        private int pos;

        internal PduReader(string pdu)
        {
            octets = Convert.FromHexString(pdu.Trim());
            pos = 0;
        }

        internal int Octet()
        {
            return octets[pos++];
        }

        internal void Skip(int count)
        {
            pos += count;
        }

        internal byte[] Rest()
        {
            return octets[pos..];
        }

        /// <summary>
        /// Endereço: número de dígitos, tipo e dígitos em semi-octetos, ou texto em 7 bits (alfanumérico)
        /// </summary>
        internal string Address()
        {
            int digits = Octet();
            int type = Octet();
            byte[] value = octets[pos..(pos + (digits + 1) / 2)];
            pos += value.Length;

            if ((type & 0x70) == 0x50)
                return Pdu.Unpack7(value, digits * 4 / 7, 0);

            string number = Pdu.SemiOctets(Convert.ToHexString(value)).TrimEnd('F');
            return ((type & 0x70) == 0x10 ? "+" : "") + number;
        }
    }
}
