/*
 * Base type for communication errors, built on SmsServerException and offering the usual four
 * exception constructors.
 */
using System;
using System.Runtime.Serialization;
using SmsServer.Exceptions;

namespace SmsServer.Communication.CommunicationExceptions
{
    [Serializable]
    public class CommunicationException : SmsServerException
    {
        public CommunicationException()
        { }
        public CommunicationException(string message)
            : base(message)
        { }
        public CommunicationException(string message, Exception inner)
            : base(message, inner)
        { }
        /// <summary>
        /// Lets the Serializable type be rebuilt from serialized data.
        /// </summary>
        protected CommunicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
