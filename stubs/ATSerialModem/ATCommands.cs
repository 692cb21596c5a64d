// Stand-in replacement for the outside library ATSerialModem: the AT commands that the server sends
// and receives (3GPP TS 27.005 and 27.007), written from what the server calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ATSerialModem.Sms;

namespace ATSerialModem.ATCommands
{
    /// <summary>
    /// POSITIVE: la risposta finale al comando; UNSOLICITED: una riga che appartiene al comando.
    /// </summary>
    public enum RESPONSE_TYPE { NONE, POSITIVE, UNSOLICITED }

    public enum MESSAGE_FORMAT { PDU_MODE = 0 }

    public enum AT_OPERATION_DIRECTION { MANUAL = 1 }

    public interface IInboundATCommand
    {
        bool IsUnsolicited { get; }
    }

    public abstract class AOutboundATCommand
    {
        public string Text { get; private set; }
        public int MessageTimeout { get; private set; }

        protected AOutboundATCommand(string command) : this(command + "\r", 5000) { }

        protected AOutboundATCommand(string text, int messageTimeout)
        {
            Text = text;
            MessageTimeout = messageTimeout;
        }

        public bool HasResponse()
        {
            return true;
        }

        /// <summary>
        /// OK ed errori chiudono ogni comando; le altre righe non sollecitate appartengono al
        /// comando se Keep le accetta.
        /// </summary>
        public virtual RESPONSE_TYPE IsPossibleResponse(IInboundATCommand inbound)
        {
            if (inbound is AT_OK || inbound is AT_ERROR) return RESPONSE_TYPE.POSITIVE;
            if (inbound is AT_RESPONSE && Keep(((AT_RESPONSE)inbound).Text)) return RESPONSE_TYPE.UNSOLICITED;
            return RESPONSE_TYPE.NONE;
        }

        protected virtual bool Keep(string line)
        {
            return false;
        }

        public override string ToString()
        {
            return Text.TrimEnd('\r', '\x1A');
        }
    }

    public class AT_AT : AOutboundATCommand { public AT_AT() : base("AT") { } }
    public class AT_ATH : AOutboundATCommand { public AT_ATH() : base("ATH") { } }
    public class AT_ATD : AOutboundATCommand { public AT_ATD(string number) : base("ATD" + number + ";") { } }
    public class AT_CMGD : AOutboundATCommand { public AT_CMGD(ushort index) : base("AT+CMGD=" + index) { } }
    public class AT_CMGF : AOutboundATCommand { public AT_CMGF(MESSAGE_FORMAT format) : base("AT+CMGF=" + (int)format) { } }
    public class AT_CPMS : AOutboundATCommand { public AT_CPMS() : base("AT+CPMS=\"SM\",\"SM\",\"SM\"") { } }
    public class AT_COPS : AOutboundATCommand { public AT_COPS(AT_OPERATION_DIRECTION mode) : base("AT+COPS=" + (int)mode) { } }

    public class AT_ECHO : AOutboundATCommand
    {
        public enum ECHO_MODE { OFF = 0 }
        public AT_ECHO(ECHO_MODE mode) : base("ATE" + (int)mode) { }
    }

    public class AT_CMEE : AOutboundATCommand
    {
        public enum ResultCodesStatus { EXTENDED = 1 }
        public AT_CMEE(ResultCodesStatus status) : base("AT+CMEE=" + (int)status) { }
    }

    public class AT_CCLK : AOutboundATCommand
    {
        public AT_CCLK(DateTime time)
            : base("AT+CCLK=\"" + time.ToString("yy/MM/dd,HH:mm:ss", CultureInfo.InvariantCulture) + Zone(time) + "\"") { }

        // Il fuso in quarti d'ora
        private static string Zone(DateTime time)
        {
            int quarters = (int)(TimeZone.CurrentTimeZone.GetUtcOffset(time).TotalMinutes / 15);
            return (quarters < 0 ? "-" : "+") + Math.Abs(quarters).ToString("00");
        }
    }

    public class AT_CNMI : AOutboundATCommand
    {
        public enum CNMI_MODE { FORWARD_WHEN_ONLINE = 2 }
        public enum CNMI_STORING_RULES { INDICATION_STORE = 1, FORWARD_DIRECTLY = 2 }
        public enum CNMI_BROADCAST_MESSAGE_ROULES { FORWARD_IND_NO_SAVE = 2 }
        public enum CNMI_DELIVERY_STATUS { NO_DELIVERY_INDICATION = 0 }

        public AT_CNMI(CNMI_MODE mode, CNMI_STORING_RULES mt, CNMI_BROADCAST_MESSAGE_ROULES bm, CNMI_DELIVERY_STATUS ds)
            : base("AT+CNMI=" + (int)mode + "," + (int)mt + "," + (int)bm + "," + (int)ds) { }
    }

    /// <summary>
    /// Un comando la cui risposta è un numero su una riga (IMSI, IMEI).
    /// </summary>
    public abstract class ANumberQuery : AOutboundATCommand
    {
        protected ulong Number;

        protected ANumberQuery(string command) : base(command) { }

        protected override bool Keep(string line)
        {
            return ulong.TryParse(line, out Number);
        }
    }

    public class AT_CIMI : ANumberQuery
    {
        public ulong IMSI { get { return Number; } }
        public AT_CIMI() : base("AT+CIMI") { }
    }

    public class AT_GSN : ANumberQuery
    {
        public ulong IMEI { get { return Number; } }
        public AT_GSN() : base("AT+CGSN") { }
    }

    public class AT_CGMM : AOutboundATCommand
    {
        public string ModemModel { get; private set; }
        public AT_CGMM() : base("AT+CGMM") { }

        protected override bool Keep(string line)
        {
            ModemModel = line;
            return true;
        }
    }

    /// <summary>
    /// L'invio di un SMS in PDU mode: AT+CMGS=&lt;lunghezza&gt;, poi la PDU dopo il prompt.
    /// </summary>
    public class AT_CMGS
    {
        private OutboundMessage m_message;

        public AT_CMGS(OutboundMessage message)
        {
            m_message = message;
        }

        public AT_CMGS_SN GetAT_CMGS_SN()
        {
            return new AT_CMGS_SN(m_message.TpduLength);
        }

        public AT_CMGS_SM GetAT_CMGS_SM()
        {
            return new AT_CMGS_SM(m_message.ToPdu());
        }
    }

    public class AT_CMGS_SN : AOutboundATCommand
    {
        public AT_CMGS_SN(int tpduLength) : base("AT+CMGS=" + tpduLength) { }

        public override RESPONSE_TYPE IsPossibleResponse(IInboundATCommand inbound)
        {
            return inbound is AT_PROMPT ? RESPONSE_TYPE.POSITIVE : base.IsPossibleResponse(inbound);
        }
    }

    public class AT_CMGS_SM : AOutboundATCommand
    {
        public byte MessageReference { get; private set; }
        public AT_CMGS_SM(string pdu) : base(pdu + "\x1A", 60000) { }

        protected override bool Keep(string line)
        {
            Match m = Regex.Match(line, @"^\+CMGS:\s*(\d+)");
            if (m.Success) MessageReference = byte.Parse(m.Groups[1].Value);
            return m.Success;
        }
    }

    /// <summary>
    /// Comando in uscita (AT+CREG? e AT+CREG=n) e notifica in entrata (+CREG:).
    /// </summary>
    public class AT_CREG : AOutboundATCommand, IInboundATCommand
    {
        public enum NET_REG_UNSOLICITED { REPORTING = 1 }
        public enum NET_STATUS
        {
            NOT_REGISTERED = 0, REGISTERED_HOME_NETWORK = 1, NOT_REGISTERED_SEARCHING_OPERATOR = 2,
            REGISTRATION_DENIED = 3, UNKNOWN = 4, REGISTERED_ROAMING = 5
        }

        public NET_STATUS Status { get; private set; }
        public bool IsUnsolicited { get { return true; } }

        public AT_CREG() : base("AT+CREG?") { }
        public AT_CREG(NET_REG_UNSOLICITED mode) : base("AT+CREG=" + (int)mode) { }

        // +CREG: <n>,<stat> risponde alla domanda, +CREG: <stat> è la notifica
        internal AT_CREG(Match m) : base(m.Value)
        {
            Status = (NET_STATUS)int.Parse(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value);
        }
    }

    public class AT_CLIP : AOutboundATCommand, IInboundATCommand
    {
        public enum CLIP_MODE { NOT_CONNECTED_ELSEWHERE = 0, CONNECTED_ELSEWHERE = 1 }

        public string CallerNumber { get; private set; }
        public bool IsUnsolicited { get { return true; } }

        public AT_CLIP(CLIP_MODE mode) : base("AT+CLIP=" + (int)mode) { }

        internal AT_CLIP(Match m) : base(m.Value)
        {
            CallerNumber = m.Groups[1].Value;
        }
    }

    /// <summary>
    /// Comando in uscita (AT+CMGL=stato) ed elenco in entrata dei messaggi memorizzati.
    /// </summary>
    public class AT_CMGL : AOutboundATCommand, IInboundATCommand
    {
        public enum MESSAGE_STATUS { ALL = 4 }

        public class ModemResponse
        {
            public ushort Index { get; private set; }
            public InboundMessage Sms { get; private set; }

            public ModemResponse(string header, string pdu)
            {
                Index = ushort.Parse(Regex.Match(header, @"^\+CMGL:\s*(\d+)").Groups[1].Value);
                Sms = InboundMessage.FromPdu(pdu);
            }
        }

        public List<ModemResponse> Responses { get; private set; }
        public bool IsUnsolicited { get { return true; } }

        public AT_CMGL(MESSAGE_FORMAT format, MESSAGE_STATUS status) : base("AT+CMGL=" + (int)status) { }

        internal AT_CMGL(List<ModemResponse> responses) : base("+CMGL: " + responses.Count + " messaggi")
        {
            Responses = responses;
        }
    }

    public abstract class InboundATCommand : IInboundATCommand
    {
        private string m_text;

        protected InboundATCommand(string text)
        {
            m_text = text;
        }

        public virtual bool IsUnsolicited { get { return false; } }

        public override string ToString()
        {
            return m_text;
        }

        /// <summary>
        /// Interpreta una riga ricevuta dal modem.
        /// </summary>
        public static IInboundATCommand Parse(string line)
        {
            Match m;
            if (line == "OK") return new AT_OK();
            if (line == "RING") return new AT_RING();
            if ((m = Regex.Match(line, @"^(?:ERROR|\+CM[SE] ERROR:\s*(\d+))")).Success) return new AT_ERROR(line, m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : -1);
            if ((m = Regex.Match(line, @"^\+CREG:\s*(\d+)(?:,(\d+))?")).Success) return new AT_CREG(m);
            if ((m = Regex.Match(line, "^\\+CLIP:\\s*\"([^\"]*)\"")).Success) return new AT_CLIP(m);
            if ((m = Regex.Match(line, "^\\+CUSD:\\s*(\\d+)(?:,\"(.*)\",(\\d+))?")).Success) return new AT_CUSD(m);
            if (line.StartsWith("+CMTI:")) return new AT_CMTI(line);
            return new AT_RESPONSE(line);
        }
    }

    public class AT_OK : InboundATCommand { public AT_OK() : base("OK") { } }
    public class AT_PROMPT : InboundATCommand { public AT_PROMPT() : base("> ") { } }

    public class AT_RESPONSE : InboundATCommand
    {
        public string Text { get; private set; }
        public AT_RESPONSE(string text) : base(text) { Text = text; }
    }

    public class AT_ERROR : InboundATCommand
    {
        public int ErrorCode { get; private set; }
        public AT_ERROR(string text, int errorCode) : base(text) { ErrorCode = errorCode; }
    }

    public class AT_RING : InboundATCommand
    {
        public AT_RING() : base("RING") { }
        public override bool IsUnsolicited { get { return true; } }
    }

    public class AT_CMTI : InboundATCommand
    {
        public AT_CMTI(string text) : base(text) { }
        public override bool IsUnsolicited { get { return true; } }
    }

    public class AT_CMT : InboundATCommand
    {
        public InboundMessage Sms { get; private set; }
        public AT_CMT(string pdu) : base("+CMT: " + pdu) { Sms = InboundMessage.FromPdu(pdu); }
        public override bool IsUnsolicited { get { return true; } }
    }

    public class AT_CUSD : InboundATCommand
    {
        public int Mode { get; private set; }
        public string Message { get; private set; }
        public int Encoding { get; private set; }

        internal AT_CUSD(Match m) : base(m.Value)
        {
            Mode = int.Parse(m.Groups[1].Value);
            Message = m.Groups[2].Value;
            Encoding = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
        }

        public override bool IsUnsolicited { get { return true; } }
    }
}
