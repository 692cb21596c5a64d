using System;
using ATSerialModem.ATCommands;

namespace SmsServer.Communication.CommunicationExceptions
{
    /// <summary>
    /// Eccezione lanciata se il modem non risponde nei tempi prestabiliti
    /// </summary>
    [Serializable]
    public class ResponseTimeoutException : CommunicationException
    {
        public ResponseTimeoutException(AOutboundATCommand atCommand)
            :
            base(
                "Il modem non ha ricevuto nessuna risposta durante la richiesta: " +
                atCommand
            )
        {
        }
    }
}
