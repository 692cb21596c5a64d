using System;
using System.Text;

namespace SmsServer.Communication
{
    /// <summary>
    /// Rappresenta un Short Message Service.
    /// Un Sms è caratterizzato da un mittente, un destinatario, un testo e da altri parametri di gestione, come l'id dell'oggetto
    /// e la priorità di spedizione.
    /// </summary>
    public class EntitySms
    {
        public enum TipoSms { In_Entrata, In_Uscita }

        private string      m_testo;
        private DateTime    m_timestamp;
        private PhoneNumber m_mittente;
        private PhoneNumber m_destinatario;
        private byte        m_priorita;
        private TipoSms     m_tipoSms;

        /// <summary>
        /// Proprietà di gestione inerente la chiave primaria associata all'oggetto nello storage.
        /// Se non è stato ancora inserito nessun id, la proprietà restituisce 0.
        /// </summary>
        private ulong m_id;
        public ulong ID  { get { return m_id; } set { m_id = value; } }

        /// <summary>
        /// Indica il testo dell'sms
        /// </summary>
        public string Testo  { get { return m_testo; } }

        /// <summary>
        /// Timestamp di partenza
        /// </summary>
        public DateTime Timestamp { get { return m_timestamp; } set { m_timestamp = value; } }

        /// <summary>
        /// Indica il mittente. Usato esclusivamente per la ricezione dell'sms.
        /// </summary>
        public PhoneNumber Mittente { get { return m_mittente; } set { m_mittente = value; } }

        /// <summary>
        /// Indica il destinatario. Per la ricezione, dovrebbe essere sempre null, il ricevente è da identificare localmente
        /// </summary>
        public PhoneNumber Destinatario { get { return m_destinatario; } set { m_destinatario = value; } }

        public byte Priorita { get { return m_priorita; } }
        public TipoSms Tipo { get { return m_tipoSms; } }

        private bool m_FlashSms;
        /// <summary>
        /// Identifica un Flash SMS.
        /// Un flash SMS viene visualizzato immediatamente per motivi di sicurezza o per visualizzare testi
        /// dinamici, è un SMS che sparisce immediatamente, non viene salvato al suo arrivo.
        /// </summary>
        public bool FlashSms { get { return m_FlashSms; } set { m_FlashSms = value; } }

        private byte m_SentSimID;
        /// <summary>
        /// Identifica la SIM per l'invio dell'SMS
        /// </summary>
        public byte SentSimID { get { return m_SentSimID; } set { m_SentSimID = value; } }

        private string m_guid;
        /// <summary>
        /// E' il GUID univoco generato dall'oggetto, può essere usato per identificare una uscita senza conoscere l'id nello storage
        /// </summary>
        public string ObjectGuid { get { return m_guid; } }

        /// <summary>
        /// Nel caso di sms uscita, questa proprietà contiene le eccezioni eventualmente sollevate durante il processo di spedizione.
        /// </summary>
        private Exception m_Error;
        public Exception Error { get { return m_Error; } set { m_Error = value; } }

        public EntitySms(string testo, DateTime timestamp, PhoneNumber mittente, PhoneNumber destinatario, byte priorita, TipoSms tipoSms)
            : this(0, testo, timestamp, mittente, destinatario, priorita, tipoSms, false) { }

        public EntitySms(string testo, DateTime timestamp, PhoneNumber mittente, PhoneNumber destinatario, byte priorita, TipoSms tipoSms, bool flash)
            : this(0, testo, timestamp, mittente, destinatario, priorita, tipoSms, flash) { }

        public EntitySms(ulong id, string testo, DateTime timestamp, PhoneNumber mittente, PhoneNumber destinatario, byte priorita, TipoSms tipoSms, bool flash)
        {
            m_id            = id;
            m_testo         = testo;
            m_timestamp     = timestamp;
            m_mittente      = mittente;
            m_destinatario  = destinatario;
            m_priorita      = priorita;
            m_tipoSms       = tipoSms;
            m_FlashSms      = flash;
            m_guid          = Guid.NewGuid().ToString();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Messaggio {0}:\r\nTesto: {1}\r\nMittente: {2}\r\nDestinatario: {3}\r\nData: {4}\r\nPriorità: {5}",
                m_tipoSms.ToString(), m_testo, m_mittente != null ? m_mittente.CompleteNumber : "", m_destinatario != null ? m_destinatario.CompleteNumber : "",
                m_timestamp, m_priorita);
            return sb.ToString();
        }
    }
}
