// Stand-in replacement for the outside library LoggingLib: the loggers that the server builds.
using System;
using System.Data.Odbc;

namespace LoggingLib.Dummy
{
    /// <summary>
    /// Scarta ogni evento.
    /// </summary>
    public class DummyLogger : ILogger
    {
        public void LogEvents(LogEvent logEvent) { }
    }

    /// <summary>
    /// Scrive ogni evento sulla console, preceduto dal nome del logger.
    /// </summary>
    public class DebugLogger : ILogger
    {
        private string m_name;

        public DebugLogger(string name)
        {
            m_name = name;
        }

        public void LogEvents(LogEvent logEvent)
        {
            Console.WriteLine(m_name + " " + logEvent);
        }
    }
}

namespace LoggingLib.Database
{
    /// <summary>
    /// Scrive ogni evento come riga della tabella di log (data, tipo, messaggio, eccezione), con una
    /// connessione ODBC per evento. Non lancia mai eccezioni: se la scrittura fallisce, l'evento
    /// finisce sulla console.
    /// </summary>
    public class DatabaseLogger : ILogger
    {
        private string m_connectionString;
        private string m_table;

        public DatabaseLogger(string connectionString, string table)
        {
            m_connectionString = connectionString;
            m_table = table;
        }

        public void LogEvents(LogEvent logEvent)
        {
            try
            {
                using (OdbcConnection connection = new OdbcConnection(m_connectionString))
                using (OdbcCommand command = new OdbcCommand("INSERT INTO " + m_table + " (data, tipo, messaggio, eccezione) VALUES (?, ?, ?, ?)", connection))
                {
                    command.Parameters.Add("data", OdbcType.DateTime).Value = logEvent.Time;
                    command.Parameters.Add("tipo", OdbcType.VarChar).Value = logEvent.Type.ToString();
                    command.Parameters.Add("messaggio", OdbcType.Text).Value = logEvent.Message ?? "";
                    command.Parameters.Add("eccezione", OdbcType.Text).Value = logEvent.Exception == null ? (object)DBNull.Value : logEvent.Exception.ToString();
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Log non scritto nel database (" + ex.Message + "): " + logEvent);
            }
        }
    }
}
