/*
 * Signals that no SIM card is inserted. It provides the standard exception constructors, including
 * the protected one that rebuilds the exception from serialized data.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace SmsServer.Communication.CommunicationExceptions
{
    [Serializable()]
    public class NoSimInsertedException : CommunicationException
    {
        public NoSimInsertedException()
            : base() { }
        public NoSimInsertedException(string message)
            : base(message) { }

        public NoSimInsertedException(string message, System.Exception inner)
            : base(message, inner) { }

        protected NoSimInsertedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
