/*
 * Signals a modem that is not connected; unlike the two communication exceptions, it derives
 * directly from SmsServerException.
 */
using System;
using System.Runtime.Serialization;

namespace SmsServer.Exceptions
{
    [Serializable]
    public class ModemNotConnectedException : SmsServerException
    {
        public ModemNotConnectedException()
        { }
        public ModemNotConnectedException(string message)
            : base(message)
        { }
        public ModemNotConnectedException(string message, Exception inner)
            : base(message, inner)
        { }
        /// <summary>
        /// Deserialization constructor, used with the Serializable attribute to rebuild the
        /// exception from serialized data.
        /// </summary>
        protected ModemNotConnectedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
