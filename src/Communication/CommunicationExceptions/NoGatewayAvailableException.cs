/*
 * Signals that no SMS gateway is available, with a default or caller-supplied message.
 */
using System;
using System.Security.Permissions;

namespace SmsServer.Communication.CommunicationExceptions
{
    [Serializable()]
    public class NoGatewayAvailableException : CommunicationException
    {
        public NoGatewayAvailableException()
            : base("Nessun gateway disponibile.")
        {
        }
        public NoGatewayAvailableException(string message)
            : base(message)
        {
        }

    }
}
