using System;

namespace SmsServer.Communication.CommunicationExceptions
{
    /// <summary>
    /// Eccezione lanciata se l'invio è disabilitato sul gateway
    /// </summary>
    [Serializable]
    public class SendingNotEnabledException : CommunicationException
    {
        public SendingNotEnabledException()
            : base("L'invio non è abilitato su questo gateway.")
        {
        }
    }
}
