/*
 * Signals network congestion, as a CommunicationException with an optional message and an optional
 * inner cause.
 */
using System;
using System.Runtime.Serialization;

namespace SmsServer.Communication.CommunicationExceptions
{
    [Serializable]
    public class NetworkCongestionException : CommunicationException
    {
        public NetworkCongestionException()
        { }
        public NetworkCongestionException(string message)
            : base(message)
        { }
        public NetworkCongestionException(string message, Exception inner)
            : base(message, inner)
        { }
        /// <summary>
        /// Deserialization constructor that restores the exception's state from serialized data,
        /// paired with the Serializable attribute.
        /// </summary>
        protected NetworkCongestionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
