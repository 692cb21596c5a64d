/*
 * Wraps a parse failure of the XML configuration file, keeping the original exception as the inner
 * one.
 */
using System;
using System.Security.Permissions;

namespace SmsServer.Configuration.Exceptions
{
    [Serializable()]
    public class SintaxErrorException  : ConfigurationException
    {
        public SintaxErrorException(Exception inner)
            : base("Errore di sintassi nel file xml", inner)
        {}
    }
}
