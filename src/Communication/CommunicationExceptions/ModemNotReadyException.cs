/*
 * Signals a modem that is not ready, as a CommunicationException built with no text, a message, or
 * a message plus an inner cause.
 */
using System;
using System.Runtime.Serialization;

namespace SmsServer.Communication.CommunicationExceptions
{
    [Serializable]
    public class ModemNotReadyException : CommunicationException
    {
        public ModemNotReadyException()
        { }
        public ModemNotReadyException(string message)
            : base(message)
        { }
        public ModemNotReadyException(string message, Exception inner)
            : base(message, inner)
        { }
        /// <summary>
        /// Deserialization constructor, which works with the Serializable attribute so the
        /// exception can be rebuilt from serialized data.
        /// </summary>
        protected ModemNotReadyException(SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
