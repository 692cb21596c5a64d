using System;
using LoggingLib;
using System.Net;
using SmsServer.Communication;

namespace SmsServer.Commander.Web
{
    public class WebCommanderReceiver : ICommanderReceiver
    {
        private String m_url;
        private Int32 m_timeoutInSec;
        private ILogger m_logger;
        private CommanderStatusValues m_status;
        /// <summary>
        /// Costruttore completo
        /// </summary>
        /// <param name="url">Url a cui inviare la richiesta. *COMPLETO*</param>
        /// <param name="timeoutInSec">Tempo di richiesta</param>
        /// <param name="logger">Logger da utilizzare</param>
        public WebCommanderReceiver(String url,Int32 timeoutInSec, ILogger logger)
        {
            m_logger = logger;
            m_timeoutInSec = timeoutInSec;
            m_url = url;
            m_status = CommanderStatusValues.Stopped;
        }
        /// <summary>
        /// Metodo per la ricezione di un sms. Init della srt per l'invio del sms
        /// </summary>
        /// <param name="sms">Sms ricevuto</param>
        public void SmsReceived(ref EntitySms sms)
        {
            //La richeista al web si effettua solo i sms che derivano da modem (ID!=0)
            if (sms.ID != 0)
            {
                String url = m_url + "?id_messaggio=" + sms.ID;//Come query ci mettiamo l'id
                try
                {
                    HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                    m_logger.LogEvents(new LogDebugEvent("HttpRequest all'indirizzo " + url, GetType()));
                    request.Method = "GET";
                    request.Timeout = m_timeoutInSec * 1000;//*1000 valore in millisecondi
                    DateTime start = DateTime.Now;
                    HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                    response.Close();//Tolgo la risposta
                    DateTime end = DateTime.Now;
                    TimeSpan elapsed = end.Subtract(start);
                    m_logger.LogEvents(new LogInformationEvent("Richiesta all'indirizzo " + url + " completata in " + elapsed));
                }
                catch (WebException w)
                {
                    if (w.Response != null)
                        w.Response.Close();//Anche la risposta di errore va chiusa
                    m_logger.LogEvents(new LogNormalErrorEvent("L'url " + url + " non è raggiungibile. sms.ID=" + sms.ID + ". Errore=" + w.Message, w));
                }
                catch (Exception ex)
                {
                    m_logger.LogEvents(new LogNormalErrorEvent("Errore durante la ricezione.Url: " + url + ". sms.ID=" + sms.ID + ". Errore=" + ex.Message,ex));
                }
            }
            else
                m_logger.LogEvents(new LogInformationEvent("sms con ID 0 non elaborato"));
        }

        public byte Priority
        {
            get { return 200; }
        }

        public CommanderStatusValues Status
        {
            get { return m_status; }
        }

        public void Start()
        {
            if (m_status == CommanderStatusValues.Started)
                return;
            m_status = CommanderStatusValues.Started;
            m_logger.LogEvents(new LogInformationEvent("WebCommander correttamente avviato."));
        }
        public void Stop()
        {
            if (m_status == CommanderStatusValues.Stopped)
                return;
            m_status = CommanderStatusValues.Stopped;
            m_logger.LogEvents(new LogInformationEvent("WebCommander correttamente arrestato."));
        }

        public void Dispose()
        {

        }
    }
}
