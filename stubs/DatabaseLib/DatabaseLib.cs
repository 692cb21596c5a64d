// Stand-in replacement for the outside library DatabaseLib, over System.Data.Odbc, written from
// what the server calls. Every call opens a connection of its own, so calls may run concurrently.
using System;
using System.Data;
using System.Data.Odbc;
using System.Globalization;

namespace DatabaseLib
{
    public class DBBoundary
    {
        private string m_connectionString;

        public DBBoundary(string connectionString)
        {
            m_connectionString = connectionString;
        }

        /// <summary>
        /// Apre e chiude una connessione: fallisce se il database non è raggiungibile.
        /// </summary>
        public void Connect()
        {
            using (OdbcConnection connection = new OdbcConnection(m_connectionString))
            {
                connection.Open();
            }
        }

        /// <summary>
        /// Restituisce il primo valore del risultato così come lo dà il driver.
        /// </summary>
        public object GetScalar(string sql)
        {
            using (OdbcConnection connection = new OdbcConnection(m_connectionString))
            using (OdbcCommand command = new OdbcCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public int SecureExecuteSQL(string sql)
        {
            using (OdbcConnection connection = new OdbcConnection(m_connectionString))
            using (OdbcCommand command = new OdbcCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Carica tutte le righe prima di chiudere la connessione.
        /// </summary>
        public SmartDataReader GetSmartReader(string sql)
        {
            DataTable table = new DataTable();
            using (OdbcConnection connection = new OdbcConnection(m_connectionString))
            using (OdbcDataAdapter adapter = new OdbcDataAdapter(sql, connection))
            {
                adapter.Fill(table);
            }
            return new SmartDataReader(table);
        }
    }

    /// <summary>
    /// Scorre le righe caricate e legge le colonne per nome.
    /// </summary>
    public class SmartDataReader
    {
        private DataTable m_table;
        private int m_row = -1;

        public SmartDataReader(DataTable table)
        {
            m_table = table;
        }

        public bool Read()
        {
            m_row++;
            return m_row < m_table.Rows.Count;
        }

        private object Value(string column)
        {
            return m_table.Rows[m_row][column];
        }

        /// <summary>
        /// Rilascia le righe caricate: dopo Close il reader non si legge più.
        /// </summary>
        public void Close()
        {
            m_table.Dispose();
            m_table = null;
        }

        public string ReadString(string column)
        {
            return Convert.ToString(Value(column));
        }

        public byte ReadByte(string column)
        {
            return Convert.ToByte(Value(column));
        }

        public bool ReadBool(string column)
        {
            return Convert.ToBoolean(Value(column));
        }

        public ulong ReadULongFromDecimal(string column)
        {
            return Convert.ToUInt64(Value(column));
        }

        /// <summary>
        /// Un valore NULL dà DateTime.MinValue.
        /// </summary>
        public DateTime ReadDateTimeSecure(string column)
        {
            object value = Value(column);
            return value is DateTime ? (DateTime)value : DateTime.MinValue;
        }
    }

    public static class Utils
    {
        /// <summary>
        /// La data nella forma che MariaDB confronta con un DATETIME.
        /// </summary>
        public static string GetSQLDate(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Protegge backslash e apice per una stringa SQL tra apici.
        /// </summary>
        public static string GetSQLCleanString(string text)
        {
            return text.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
