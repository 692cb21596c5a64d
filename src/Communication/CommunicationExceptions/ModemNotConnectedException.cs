/*
 * Signals a modem that is not connected, naming the serial port from the given settings in the
 * message.
 */
using System;
using System.Security.Permissions;
using ATSerialModem;

namespace SmsServer.Communication.CommunicationExceptions
{
    [Serializable()]
    public class ModemNotConnectedException : CommunicationException
    {
        public ModemNotConnectedException(PortSettings com)
            : base("Modem non connesso su " + com.PortName)
        { }
    }
}
