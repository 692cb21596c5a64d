/*
 * Turns the string tables read from configuration into the server's objects: the database
 * boundary, the database logger, the SIM settings, one modem gateway per table and one commander
 * per table. Every value arrives as a string in a Hashtable and is cast or parsed here. Keys read
 * without a ContainsKey check are required. Optional keys, when absent, leave the built object's
 * own default in place. Failures are wrapped by kind: GetGateway wraps any failure in
 * SintaxErrorException, while GetCommander wraps only FormatException that way and everything else
 * in CommanderGenerationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ATSerialModem;
using DatabaseLib;
using LoggingLib;
using LoggingLib.Database;
using SmsServer.Commander;
using SmsServer.Commander.MySql;
using SmsServer.Commander.Web;
using SmsServer.Communication;
using SmsServer.Configuration.Exceptions;

namespace SmsServer.Configuration
{
    /// <summary>
    /// Costruisce gli oggetti del server dalle tabelle lette da XmlConfigurationReader.
    /// </summary>
    public static class ConfigReader
    {
        public static DBBoundary GetDb(Hashtable settings)
        {
            // A missing DbConnectionString key gives null here, because the Hashtable indexer
            // returns null for an absent key and does not throw.
            return new DBBoundary((string)settings["DbConnectionString"]);
        }

        /// <summary>
        /// Il logger che scrive ogni evento nella tabella indicata da LogTable.
        /// </summary>
        public static ILogger GetDBLogger(Hashtable settings)
        {
            // Reads the same DbConnectionString key as GetDb, so the log table is reached through
            // the same connection string.
            return new DatabaseLogger((string)settings["DbConnectionString"], (string)settings["LogTable"]);
        }

        /// <summary>
        /// Builds one SimSettings per table, in input order; an empty input list gives an empty
        /// result.
        /// </summary>
        public static List<SimSettings> GetSims(List<Hashtable> simConfigs)
        {
            List<SimSettings> sims = new List<SimSettings>();
            foreach (Hashtable config in simConfigs)
            {
                SimSettings sim = new SimSettings();
                // Each missing key becomes an empty string instead of null. For example, a SIM
                // with no Number still gets a PhoneNumber, built from "".
                sim.ID = (string)config["ID"] ?? "";
                sim.Number = new PhoneNumber((string)config["Number"] ?? "");
                sim.CheckCallNumbers = (string)config["CheckCallNumbers"] ?? "";
                sim.CallService = (string)config["CallService"] ?? "";
                sims.Add(sim);
            }
            return sims;
        }

        /// <summary>
        /// Un gateway modem sulla porta PortName a BaudRate; SendEnabled, ReceiveEnabled,
        /// ReceiveCallEnabled e ReceiveMode sono applicati se presenti.
        /// </summary>
        public static ISmsGateway GetGateway(ILogger logger, Hashtable config)
        {
            try
            {
                // PortName and BaudRate are required. A missing BaudRate makes int.Parse(null)
                // throw ArgumentNullException, and "abc" throws FormatException; both end up
                // wrapped by the catch below.
                NewModemSmsGateway gateway = new NewModemSmsGateway(new PortSettings((string)config["PortName"], int.Parse((string)config["BaudRate"])), logger);
                // bool.Parse accepts only "true" or "false", in any case and with surrounding
                // spaces, so a value such as "1" or "yes" throws.
                if (config.ContainsKey("SendEnabled"))
                    gateway.SendEnabled = bool.Parse((string)config["SendEnabled"]);
                if (config.ContainsKey("ReceiveEnabled"))
                    gateway.ReceiveEnabled = bool.Parse((string)config["ReceiveEnabled"]);
                if (config.ContainsKey("ReceiveCallEnabled"))
                    gateway.ReceiveCallEnabled = bool.Parse((string)config["ReceiveCallEnabled"]);
                // Enum.Parse is case-sensitive here, and it also accepts a numeric string, even
                // one that matches no named value.
                if (config.ContainsKey("ReceiveMode"))
                    gateway.ReceiveMode = (ReceiveSmsMode)Enum.Parse(typeof(ReceiveSmsMode), (string)config["ReceiveMode"]);
                return gateway;
            }
            catch (Exception e)
            {
                // Every failure while building the gateway, including null casts and bad parses,
                // reaches callers as SintaxErrorException with the original as inner exception.
                throw new SintaxErrorException(e);
            }
        }

        /// <summary>
        /// Il commander indicato da Type: MySql, WebReceiver o WebSender.
        /// </summary>
        public static ICommander GetCommander(Hashtable config, ILogger logger, DBBoundary db)
        {
            try
            {
                // The match is exact and case-sensitive. A missing Type gives null and falls to
                // default, so "mysql" or no Type at all ends in CommanderGenerationException.
                switch ((string)config["Type"])
                {
                    case "MySql":
                        // The three table names are passed as they are read, so a missing key
                        // passes null to the settings.
                        MySqlCommander.ImpostazioniCommander impostazioni = new MySqlCommander.ImpostazioniCommander(
                            (string)config["NomeTabellaSmsInUscita"], (string)config["NomeTabellaSmsInEntrata"], (string)config["NomeTabellaNumeriNonAutorizzati"]);
                        // An overflow is not a FormatException. For example, NumeroTentativiInvio
                        // "300" makes byte.Parse throw OverflowException, which reaches the
                        // general catch and becomes CommanderGenerationException rather than
                        // SintaxErrorException.
                        if (config.ContainsKey("TempoAggiornamentoLettura"))
                            impostazioni.TempoAggiornamentoLettura = int.Parse((string)config["TempoAggiornamentoLettura"]);
                        if (config.ContainsKey("NumeroTentativiInvio"))
                            impostazioni.NumeroTentativiInvio = byte.Parse((string)config["NumeroTentativiInvio"]);
                        return new MySqlCommander(db, impostazioni, logger);
                    case "WebReceiver":
                        // The receiver takes Url as a string, while the sender builds a Uri. A
                        // malformed Url for WebSender throws UriFormatException, which derives
                        // from FormatException and so becomes SintaxErrorException.
                        return new WebCommanderReceiver((string)config["Url"], int.Parse((string)config["Timeout"]), logger);
                    case "WebSender":
                        return new WebCommanderSender(new Uri((string)config["Url"]), int.Parse((string)config["Timeout"]), logger);
                    default:
                        throw new ArgumentException("Tipo di commander sconosciuto: " + config["Type"]);
                }
            }
            catch (FormatException e)
            {
                // This catch must stay ahead of the general one; otherwise every format error
                // would be reported as CommanderGenerationException.
                throw new SintaxErrorException(e);
            }
            catch (Exception e)
            {
                // This also receives the ArgumentException thrown for an unknown Type, and an
                // ArgumentNullException from a missing Timeout.
                throw new CommanderGenerationException(e);
            }
        }
    }
}
