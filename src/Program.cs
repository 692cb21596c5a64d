/*
 * Console entry point. It builds the server from the first argument's file or SmsServer.xml, runs
 * it until a line is read, then stops it. It returns 1 on a configuration error and 0 after a
 * normal stop.
 */
using System;
using SmsServer.Configuration;
using SmsServer.Configuration.Exceptions;

namespace SmsServer
{
    public static class Program
    {
        /// <summary>
        /// Avvia il server con il file di configurazione indicato e lo arresta alla pressione di Invio.
        /// </summary>
        public static int Main(string[] args)
        {
            NewSmsServer server;
            try
            {
                XmlConfigurationReader config = new XmlConfigurationReader(args.Length > 0 ? args[0] : "SmsServer.xml");
                config.ReadConfiguration();
                server = new NewSmsServer(config);
            }
            catch (ConfigurationException e)
            {
                // Only ConfigurationException is handled. It prints the message followed by the
                // inner message, if there is one, to standard error; any other exception
                // propagates.
                Console.Error.WriteLine(e.Message + (e.InnerException == null ? "" : ": " + e.InnerException.Message));
                return 1;
            }
            // Start is outside the try, so its failures are not turned into exit code 1.
            server.Start();
            Console.WriteLine("Servizio avviato. Premere Invio per arrestarlo.");
            // ReadLine returns null at end of input, so with empty redirected input the server
            // stops at once.
            Console.ReadLine();
            server.Stop();
            return 0;
        }
    }
}
