using System;
using ATSerialModem.ATCommands;

namespace SmsServer.Communication.CommunicationExceptions
{
    /// <summary>
    /// Eccezione lanciata se il modem non risulta connesso a nessuna rete
    /// </summary>
    [Serializable]
    public class NoNetworkRegistrationException : CommunicationException
    {
        public NoNetworkRegistrationException()
            : base("Il modem non è connesso a nessuna rete.")
        {
        }
    }
}
