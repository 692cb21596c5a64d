// Stand-in replacement for the outside library ATSerialModem: SMS PDUs (3GPP TS 23.040) in the GSM
// 7-bit default alphabet and UCS2 (3GPP TS 23.038), written from what the server calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ATSerialModem.Sms
{
    /// <summary>
    /// Un SMS da inviare, come PDU SMS-SUBMIT.
    /// </summary>
    public class OutboundMessage
    {
        private string m_number;
        private string m_text;

        public bool FlashSms { get; set; }

        public OutboundMessage(string number, string text)
        {
            m_number = number;
            m_text = text;
        }

        /// <summary>
        /// La PDU in esadecimale, preceduta dal centro servizi predefinito della SIM (00).
        /// </summary>
        public string ToPdu()
        {
            string digits = m_number.TrimStart('+');
            List<byte> pdu = new List<byte> { 0x00, 0x01, 0x00, (byte)digits.Length, (byte)(m_number.StartsWith("+") ? 0x91 : 0x81) };
            pdu.AddRange(PduCoding.EncodeSemiOctets(digits));
            int septets;
            byte[] userData = PduCoding.EncodeGsm7(m_text, out septets);
            // PID 0; DCS 0 per l'alfabeto predefinito, 0x10 per la classe 0 (flash)
            pdu.AddRange(new byte[] { 0x00, (byte)(FlashSms ? 0x10 : 0x00), (byte)septets });
            pdu.AddRange(userData);
            return PduCoding.ToHex(pdu);
        }

        /// <summary>
        /// La lunghezza in ottetti della TPDU, senza il centro servizi.
        /// </summary>
        public int TpduLength
        {
            get { return ToPdu().Length / 2 - 1; }
        }
    }

    /// <summary>
    /// Un SMS ricevuto.
    /// </summary>
    public class InboundMessage
    {
        public DateTime Date { get; private set; }
        public string Originator { get; private set; }
        public string Text { get; private set; }
        public int Index { get; private set; }
        public string ServiceCenter { get; private set; }

        public InboundMessage(DateTime date, string originator, string text, int index, string serviceCenter)
        {
            Date = date;
            Originator = originator;
            Text = text;
            Index = index;
            ServiceCenter = serviceCenter;
        }

        /// <summary>
        /// Legge una PDU SMS-DELIVER in esadecimale, preceduta dal centro servizi.
        /// </summary>
        public static InboundMessage FromPdu(string hex)
        {
            byte[] pdu = PduCoding.FromHex(hex);
            int pos = 0;
            int scaLength = pdu[pos++];
            string serviceCenter = scaLength > 1 ? PduCoding.DecodeAddress(pdu[pos], pdu, pos + 1, (scaLength - 1) * 2) : "";
            pos += scaLength;
            byte firstOctet = pdu[pos++];
            int oaDigits = pdu[pos++];
            byte oaType = pdu[pos++];
            string originator = PduCoding.DecodeAddress(oaType, pdu, pos, oaDigits);
            pos += (oaDigits + 1) / 2;
            pos++; // PID
            byte dcs = pdu[pos++];
            string ts = PduCoding.DecodeSemiOctets(pdu, pos, 12);
            DateTime date = DateTime.ParseExact(ts, "yyMMddHHmmss", CultureInfo.InvariantCulture);
            pos += 7;
            int udl = pdu[pos++];
            bool header = (firstOctet & 0x40) != 0;
            int headerOctets = header ? pdu[pos] + 1 : 0;
            string text;
            if ((dcs & 0x0C) == 0x08)
                text = Encoding.BigEndianUnicode.GetString(pdu, pos + headerOctets, udl - headerOctets);
            else if ((dcs & 0x0C) == 0x04)
                text = Encoding.GetEncoding(28591).GetString(pdu, pos + headerOctets, udl - headerOctets);
            else
                text = PduCoding.DecodeGsm7(pdu, pos, udl, (headerOctets * 8 + 6) / 7);
            return new InboundMessage(date, originator, text, 0, serviceCenter);
        }
    }

    internal static class PduCoding
    {
        // L'alfabeto GSM predefinito; 0x1B introduce la tabella di estensione
        private const string Basic = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\x1bÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
            "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        private const string Extension = "\f^{}\\[~]|€";
        private static readonly byte[] ExtensionCodes = { 0x0A, 0x14, 0x28, 0x29, 0x2F, 0x3C, 0x3D, 0x3E, 0x40, 0x65 };

        public static string ToHex(IEnumerable<byte> data)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in data) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        public static byte[] FromHex(string hex)
        {
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
            return data;
        }

        public static byte[] EncodeSemiOctets(string digits)
        {
            if (digits.Length % 2 == 1) digits += "F";
            byte[] data = new byte[digits.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = byte.Parse(digits.Substring(i * 2 + 1, 1) + digits.Substring(i * 2, 1), NumberStyles.HexNumber);
            return data;
        }

        public static string DecodeSemiOctets(byte[] data, int offset, int digits)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < digits; i++)
            {
                int nibble = (data[offset + i / 2] >> (i % 2 * 4)) & 0x0F;
                if (nibble != 0x0F) sb.Append("0123456789*#abc"[nibble]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Un indirizzo: alfanumerico in 7 bit, altrimenti cifre, con + se internazionale.
        /// </summary>
        public static string DecodeAddress(byte type, byte[] data, int offset, int digits)
        {
            if ((type & 0x70) == 0x50)
                return DecodeGsm7(data, offset, digits * 4 / 7, 0);
            return ((type & 0x70) == 0x10 ? "+" : "") + DecodeSemiOctets(data, offset, digits);
        }

        public static byte[] EncodeGsm7(string text, out int septets)
        {
            List<int> codes = new List<int>();
            foreach (char c in text)
            {
                int code = Basic.IndexOf(c);
                int ext = Extension.IndexOf(c);
                if (code < 0 && ext >= 0)
                {
                    codes.Add(0x1B);
                    code = ExtensionCodes[ext];
                }
                codes.Add(code < 0 ? Basic.IndexOf('?') : code);
            }
            septets = codes.Count;
            byte[] data = new byte[(septets * 7 + 7) / 8];
            for (int i = 0; i < septets; i++)
            {
                int bit = i * 7;
                data[bit / 8] |= (byte)(codes[i] << (bit % 8));
                if (bit % 8 > 1)
                    data[bit / 8 + 1] |= (byte)(codes[i] >> (8 - bit % 8));
            }
            return data;
        }

        /// <summary>
        /// Legge septets caratteri da offset, saltando i primi skip (l'intestazione).
        /// </summary>
        public static string DecodeGsm7(byte[] data, int offset, int septets, int skip)
        {
            StringBuilder sb = new StringBuilder();
            bool escape = false;
            for (int i = skip; i < septets; i++)
            {
                int bit = i * 7;
                int value = data[offset + bit / 8] >> (bit % 8);
                if (bit % 8 > 1)
                    value |= data[offset + bit / 8 + 1] << (8 - bit % 8);
                value &= 0x7F;
                if (escape)
                {
                    int ext = Array.IndexOf(ExtensionCodes, (byte)value);
                    sb.Append(ext >= 0 ? Extension[ext] : ' ');
                    escape = false;
                }
                else if (value == 0x1B)
                    escape = true;
                else
                    sb.Append(Basic[value]);
            }
            return sb.ToString();
        }
    }
}
