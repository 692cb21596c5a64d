/*
 * Root exception type for the server; the communication and configuration exceptions shown derive
 * from it.
 */
using System;
using System.Runtime.Serialization;

namespace SmsServer.Exceptions
{
    [Serializable]
    public class SmsServerException : Exception
    {
        public SmsServerException()
        { }
        public SmsServerException(string message)
            : base(message)
        { }
        public SmsServerException(string message, Exception inner)
            : base(message, inner)
        { }
        /// <summary>
        /// Allows deserialization of the Serializable type.
        /// </summary>
        protected SmsServerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
