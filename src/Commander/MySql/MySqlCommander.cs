/*
 * Polls the outgoing-SMS table on a timer and marks each due row as in progress. It then hands the
 * message to every SendSms subscriber, each on its own thread. Subscribers report back through
 * SendComplete or SendFailed, which update the row's sent and error flags and its attempt counter.
 * Incoming messages arrive through SmsReceived: the sender is checked against the
 * unauthorized-numbers table, the message is inserted into the incoming table, and the new row ID
 * is read back into the caller's variable. Table names are put into the SQL templates when
 * NomiTabelle is set. Start connects the database and starts polling; Stop only stops the timer.
 */
using System;
using System.Collections.Generic;
using SmsServer.Communication;
using System.Timers;
using DatabaseLib;
using LoggingLib;
using System.Threading;
namespace SmsServer.Commander.MySql
{
    public class MySqlCommander : ICommanderSender, ICommanderReceiver
    {

        #region Costanti

        /// <summary>
        /// Selects rows that are not sent, not in progress, dated in the past and below the attempt
        /// limit. The limit number is appended when the NomiTabelle setter builds the final string.
        /// </summary>
        private const string SQLQINUSCITA = "SELECT " +
            "* FROM % d " +
            "WHERE inviato = FALSE " +
            "AND invioInCorso = FALSE " +
            "AND data < now() " +
            "AND tentativi < ";
        /// <summary>
        /// Filled by MarcaMessaggioInviato: {0} is the send date, {1} the sender number, {2} the
        /// row ID.
        /// </summary>
        private const string SQLUINVIATI = "UPDATE % " +
        "SET inviato=TRUE, " +
        "invioInCorso=FALSE, " +
        "data='{0}', " +
        "mittente='{1}', " +
        "erroreInvio=FALSE " +
        "WHERE ID={2}";
        /// <summary>
        /// The row ID is appended by concatenation. The failed row becomes eligible again at the
        /// next poll while its attempt count stays below the limit.
        /// </summary>
        private const string SQLUERROREINVIO = "UPDATE % SET inviato = FALSE, " +
            "invioInCorso = FALSE, " +
            "erroreInvio = TRUE, tentativi= tentativi + 1 WHERE ID=";
        private const string SQLSTENTATIVI = "SELECT tentativi FROM % d WHERE ID = ";
        /// <summary>
        /// The priorita &gt; 0 condition keeps the priority from going below zero.
        /// </summary>
        private const string SQLUPRIORITAINVIO = "UPDATE % SET priorita = priorita - 1 WHERE priorita > 0 AND ID = ";
        private const string SQLUINVIOINCORSO = "UPDATE % SET invioInCorso = TRUE WHERE ID = ";
        private const string SQLIRICEVUTI = "INSERT INTO % (destinatario, testo, mittente, data) VALUES('{0}','{1}','{2}','{3}')";
        private const string SQLURICEVUTI = "UPDATE % SET letto = TRUE WHERE ID = ";
        /// <summary>
        /// Count form of the due-row selection; the timer reads the full rows only when this
        /// returns more than zero.
        /// </summary>
        private const string SQLQNEWINUSCITA = "SELECT COUNT(ID) " +
           "FROM % WHERE inviato = FALSE " +
           "AND invioInCorso = FALSE " +
           "AND data < now() " +
           "AND tentativi < ";
        /// <summary>
        /// Recovers the ID of a just-inserted incoming row by matching its text, sender and date.
        /// </summary>
        private const string SQLQNEWID = "SELECT ID FROM % WHERE testo='{0}' AND mittente='{1}' AND data='{2}'";
        /// <summary>
        /// A count above zero for the sender number means the message is not authorized and is not
        /// stored.
        /// </summary>
        private const string SQLNUMERINONAUTORIZZATI = "SELECT COUNT(*) AS tot FROM % WHERE Numero='{0}'";

        #endregion

        #region Proprietà

        /// <summary>
        /// Ready-to-run SQL with table names already substituted, rebuilt each time NomiTabelle is
        /// assigned.
        /// </summary>
        private string m_sqlqinuscita;
        private string m_sqluinviati;
        private string m_sqluerroreinvio;
        private string m_sqlstentativi;
        private string m_sqluprioritainvio;
        private string m_sqliricevuti;
        private string m_sqluricevuti;
        private string m_sqlqnewinuscita;
        private string m_sqluinvioincorso;
        private string m_sqlqnewid;

        private string m_sqlqnumerinonautorizzati;

        /// <summary>
        /// Attempt limit, also baked into m_sqlqinuscita and m_sqlqnewinuscita when those strings
        /// are built.
        /// </summary>
        private byte m_numeroTentativiInvio;
        private ImpostazioniCommander nomiTabelleDB;

        public ImpostazioniCommander NomiTabelle
        {
            get { return nomiTabelleDB; }
            // Reads m_numeroTentativiInvio at this moment. The limit must therefore be set before
            // assigning, and a later change to the limit reaches the queries only after a new
            // assignment. A null value throws before any field changes.
            set
            {

                // Example: with a limit of 3 the query ends in "tentativi < 3", so rows with 0, 1
                // or 2 attempts are picked up.
                m_sqlqinuscita = SQLQINUSCITA.Replace("%", value.NomeTabellaSmsInUscita) + m_numeroTentativiInvio;
                m_sqluinviati = SQLUINVIATI.Replace("%", value.NomeTabellaSmsInUscita);
                m_sqluinvioincorso = SQLUINVIOINCORSO.Replace("%", value.NomeTabellaSmsInUscita);
                m_sqluerroreinvio = SQLUERROREINVIO.Replace("%", value.NomeTabellaSmsInUscita);
                m_sqlstentativi = SQLSTENTATIVI.Replace("%", value.NomeTabellaSmsInUscita);
                m_sqluprioritainvio = SQLUPRIORITAINVIO.Replace("%", value.NomeTabellaSmsInUscita);
                m_sqlqnewinuscita = SQLQNEWINUSCITA.Replace("%", value.NomeTabellaSmsInUscita) + m_numeroTentativiInvio;
                m_sqluricevuti = SQLURICEVUTI.Replace("%", value.NomeTabellaSmsInEntrata);
                m_sqliricevuti = SQLIRICEVUTI.Replace("%", value.NomeTabellaSmsInEntrata);
                m_sqlqnewid = SQLQNEWID.Replace("%", value.NomeTabellaSmsInEntrata);
                m_sqlqnumerinonautorizzati= SQLNUMERINONAUTORIZZATI.Replace("%", value.NomeTabellaNumeriNonAutorizzati);

                this.nomiTabelleDB = value;
            }
        }
        private ILogger m_logger;
        private System.Timers.Timer m_tmrCheckTable;
        
        /// <summary>
        /// Poll interval in milliseconds, read and written directly on the timer.
        /// </summary>
        public double tempoAggiornamento
        {
            get { return m_tmrCheckTable.Interval; }
            set
            {
                m_tmrCheckTable.Interval = value;
            }
        }
        private DBBoundary m_db;
        public MySqlCommander(DBBoundary db, ImpostazioniCommander nomiTabelleDB, ILogger logger)
        {
            m_logger = logger;
            // Must come before the NomiTabelle assignment below, because the setter appends this
            // limit to the selection queries.
            m_numeroTentativiInvio = nomiTabelleDB.NumeroTentativiInvio;
            this.NomiTabelle = nomiTabelleDB;
           
            m_db = db;

            // The timer is created but not started; polling begins only in Start. With the default
            // settings it ticks every 5000 ms.
            m_tmrCheckTable = new System.Timers.Timer(nomiTabelleDB.TempoAggiornamentoLettura);
            m_tmrCheckTable.Elapsed += new ElapsedEventHandler(m_tmrCheckTable_Elapsed);
            m_logger.LogEvents(new LogDebugEvent("Commander inizializzato", GetType()));
            m_status = CommanderStatusValues.Stopped;
        }



        /// <summary>
        /// Stops the timer first so a slow pass cannot overlap the next tick. It restarts the timer
        /// only if the commander is still Started, so a Stop during a pass ends polling.
        /// </summary>
        private void m_tmrCheckTable_Elapsed(object sender, ElapsedEventArgs e)
        {

            m_tmrCheckTable.Stop();

            try
            {
                //Controlla esistenza sms da inviare
                if ((long)m_db.GetScalar(m_sqlqnewinuscita) > 0)
                {
                    List<EntitySms> sms = LeggiMessaggiDaInviare();

                    for (int i = 0; i < sms.Count; i++)
                    {
                        EntitySms s = sms[i];

                        m_logger.LogEvents(new LogInformationEvent("Trovato sms da inviare:\r\n" + s));

                        // Flagging the row before raising the event keeps the next poll from
                        // selecting it again while subscriber threads are still sending it.
                        MarcaMessaggioInvioInCorso(s);

                        // Returns without waiting, because each subscriber runs on its own thread.
                        this.RaiseSendSms(s);

                        m_logger.LogEvents(new LogDebugEvent("Evento SendSms scatenato per sms.ID=" + s.ID, this.GetType()));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure ends this pass, including any remaining messages in the list. The
                // timer is still restarted below.
                m_logger.LogEvents(new LogFatalErrorEvent("Errore durante il controllo di nuovi sms da inviare:" + ex.Message, ex));
            }

            if (m_status == CommanderStatusValues.Started)
                m_tmrCheckTable.Start();
        }
        #endregion

        #region Func per sms in uscita

        /// <summary>
        /// Builds one EntitySms per due row, tagged as outgoing. The reader is closed in finally on
        /// both success and error, and errors are logged and rethrown to the timer handler.
        /// </summary>
        private List<EntitySms> LeggiMessaggiDaInviare()
        {
            List<EntitySms> sms = new List<EntitySms>(1);
            SmartDataReader reader = null;

            try
            {
                //ottiene sms da inviare                
                reader = m_db.GetSmartReader(m_sqlqinuscita);

                while (reader.Read())
                {
                    sms.Add(new EntitySms(reader.ReadULongFromDecimal("ID"),
                        reader.ReadString("testo"),
                        reader.ReadDateTimeSecure("data"),
                        new PhoneNumber(reader.ReadString("mittente")),
                        new PhoneNumber(reader.ReadString("destinatario")),
                        reader.ReadByte("priorita"),
                        EntitySms.TipoSms.In_Uscita, reader.ReadBool("flash")));
                }

            }
            catch (Exception ex)
            {
                m_logger.LogEvents(new LogFatalErrorEvent("Errore durante la lettura di nuovi messaggi da inviare", ex));
                throw ex;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return sms;
        }
        private void MarcaMessaggioInviato(EntitySms sms)
        {
            try
            {
                // Stores the message's Timestamp as the send date and its sender number, or an
                // empty string when Mittente is null. A subscriber can therefore set these fields
                // before calling SendComplete.
                m_db.SecureExecuteSQL(String.Format(m_sqluinviati, Utils.GetSQLDate(sms.Timestamp), sms.Mittente == null ? "" : Utils.GetSQLCleanString(sms.Mittente.CompleteNumber), sms.ID));

                m_logger.LogEvents(new LogDebugEvent("Sms marcato come inviato. sms.ID=" + sms.ID, GetType()));
            }
            catch (Exception ex)
            {
                m_logger.LogEvents(new LogFatalErrorEvent("Errore durante la marcatura come inviato del messaggio: " + sms, ex));
                throw ex;
            }
        }
        private void MarcaMessaggioInvioInCorso(EntitySms sms)
        {
            try
            {
                // The ID is appended directly to the UPDATE text.
                m_db.SecureExecuteSQL(m_sqluinvioincorso + sms.ID);

                m_logger.LogEvents(new LogDebugEvent("Sms marcato come invioInCorso. sms.ID=" + sms.ID, GetType()));
            }
            catch (Exception ex)
            {
                m_logger.LogEvents(new LogFatalErrorEvent("Errore durante la marcatura come invioInCorso del messaggio: " + sms, ex));
                throw ex;
            }
        }

        /// <summary>
        /// Bumps the attempt count and clears the in-progress flag, then lowers priority while
        /// attempts are within the limit. Example with limit 3: the first failure gives tentativi
        /// 1, priority drops, and 1 &lt; 3 keeps the row eligible. The third failure gives 3;
        /// priority still drops, but 3 &lt; 3 fails, so the row is never selected again.
        /// </summary>
        private void MarcaMessaggioFallito(EntitySms sms)
        {
            try
            {
                m_db.SecureExecuteSQL(m_sqluerroreinvio + sms.ID);

                // The cast needs the scalar boxed as a byte, then widens it to int.
                int tentativi = (byte)m_db.GetScalar(m_sqlstentativi + sms.ID);

                if (tentativi <= m_numeroTentativiInvio)
                {
                    m_db.SecureExecuteSQL(m_sqluprioritainvio + sms.ID);
                }

                m_logger.LogEvents(new LogDebugEvent("Sms marcato come invioFallito. sms.ID=" + sms.ID, GetType()));
            }
            catch (Exception ex)
            {
                m_logger.LogEvents(new LogFatalErrorEvent("Errore durante la marcatura come invioFallito del messaggio: " + sms, ex));
                throw ex;
            }
        }

        #endregion

        #region Implementazione ICommanderReceiver

        /// <summary>
        /// Mittente must be non-null because its number is read unconditionally, while Destinatario
        /// may be null and is stored as an empty string. Any database error is logged and rethrown
        /// to the caller.
        /// </summary>
        public void SmsReceived(ref EntitySms sms)
        {
            m_logger.LogEvents(new LogDebugEvent("Ricevuto nuovo messaggio. sms.ID:" + sms.ID, GetType()));

            try
            {
                // Convert.ToInt32 accepts whichever numeric type the COUNT comes back as.
                if (Convert.ToInt32(m_db.GetScalar(String.Format(m_sqlqnumerinonautorizzati, Utils.GetSQLCleanString(sms.Mittente.CompleteNumber)))) == 0)
                {
                    m_db.SecureExecuteSQL(String.Format(m_sqliricevuti,
                        sms.Destinatario != null ? Utils.GetSQLCleanString(sms.Destinatario.CompleteNumber) : "",
                            Utils.GetSQLCleanString(sms.Testo),
                            Utils.GetSQLCleanString(sms.Mittente.CompleteNumber),
                            Utils.GetSQLDate(sms.Timestamp)));

                    // Writes the stored row's ID into the ref argument; the scalar is unboxed as
                    // decimal, then converted to ulong.
                    sms.ID = (ulong)(decimal)m_db.GetScalar(String.Format(m_sqlqnewid, Utils.GetSQLCleanString(sms.Testo), Utils.GetSQLCleanString(sms.Mittente.CompleteNumber), Utils.GetSQLDate(sms.Timestamp)));

                    m_logger.LogEvents(new LogInformationEvent("Nuovo sms ricevuto correttamente e salvato nel db. sms:" + sms));
                }
                else
                {
                    // An unauthorized message is only logged: nothing is stored, sms.ID is left
                    // unchanged and no exception is thrown.
                    m_logger.LogEvents(new LogInformationEvent("Sms Non Autorizzato. sms:" + sms));
                    
                }
            }
            catch (Exception ex)
            {
                m_logger.LogEvents(new LogFatalErrorEvent("Errore durante il salvataggio del messaggio: " + sms, ex));
                throw;
            }
        }
        #endregion

        #region Implementazione ICommander



        public byte Priority
        {
            get { return 1; }
        }

        CommanderStatusValues m_status;
        public CommanderStatusValues Status
        {
            get { return m_status; }
        }

        /// <summary>
        /// Does nothing if already Started. The status changes only after the connection and the
        /// timer both succeed, so a failure leaves the commander Stopped and a later call can
        /// retry.
        /// </summary>
        public void Start()
        {
            if (m_status == CommanderStatusValues.Started)
                return;

            try
            {
                m_db.Connect();

                m_tmrCheckTable.Start();

                m_logger.LogEvents(new LogInformationEvent("MySqlCommander avviato correttamente."));

                m_status = CommanderStatusValues.Started;
            }
            catch (Exception ex)
            {
                m_logger.LogEvents(new LogFatalErrorEvent("Errore l'avvio del MySqlCommander", ex));
                throw ex;
            }
        }
        /// <summary>
        /// Does nothing if already Stopped. The database connection is left open. A pass already
        /// running finishes but does not restart the timer.
        /// </summary>
        public void Stop()
        {
            if (m_status == CommanderStatusValues.Stopped)
                return;

            try
            {
                m_tmrCheckTable.Stop();
                m_logger.LogEvents(new LogInformationEvent("MySqlCommander arrestato correttamente."));

                m_status = CommanderStatusValues.Stopped;
            }
            catch (Exception ex)
            {
                m_logger.LogEvents(new LogFatalErrorEvent("Errore l'arresto del MySqlCommander", ex));
                this.m_status = CommanderStatusValues.Stopped;

                throw ex;
            }

        }
        #endregion

        #region Implemetazione di ICommanderSender

        public event SendSmsDelegate SendSms;
        /// <summary>
        /// Splits the multicast event and starts one thread per subscriber for each message. All
        /// the threads share the same EntitySms instance, and exceptions thrown by subscribers are
        /// not caught here.
        /// </summary>
        private void RaiseSendSms(EntitySms sms)
        {
            if (SendSms == null)
                return;

            foreach (Delegate d in SendSms.GetInvocationList())
            {
                SendSmsDelegate sd = (SendSmsDelegate)d;

                Thread t = new Thread(new ParameterizedThreadStart(StartSmsSend));

                SendSmsState o = new SendSmsState { sms = sms, smsDelegate = sd };

                t.Start(o);
            }
        }
        /// <summary>
        /// Thread entry point. It passes this commander as the sender so the subscriber can call
        /// SendComplete or SendFailed on it.
        /// </summary>
        private void StartSmsSend(object s)
        {
            var o = (SendSmsState)s;
            o.smsDelegate.Invoke(this, o.sms);
        }
        public void SendComplete(EntitySms sms, int confirm)
        {
            m_logger.LogEvents(new LogDebugEvent("Invio completato del messaggio: sms.ID:" + sms.ID, this.GetType()));

            // Marks the row sent; the confirm value is not used here.
            MarcaMessaggioInviato(sms);
        }
        public void SendFailed(EntitySms sms, FailureCause cause)
        {
            // Same as the three-argument overload, with no exception to log.
            SendFailed(sms, cause, null);
        }
        public void SendFailed(EntitySms sms, FailureCause cause,Exception ex)
        {
            m_logger.LogEvents(new LogDebugEvent("Invio fallito del messaggio: sms.ID:" + sms.ID + " causa: " + cause.ToString(), GetType(), ex));

            // Exceptions from the database update are logged and rethrown to the subscriber that
            // reported the failure.
            MarcaMessaggioFallito(sms);
        }
        #endregion

        public void Dispose()
        {

            // Releases only the timer; the DBBoundary passed to the constructor is not disposed
            // here.
            this.m_tmrCheckTable.Dispose();

        }

        /// <summary>
        /// Table names and polling settings handed to the MySqlCommander constructor.
        /// </summary>
        public class ImpostazioniCommander
        {
            public string NomeTabellaSmsInUscita;
            public string NomeTabellaSmsInEntrata;
            public string NomeTabellaNumeriNonAutorizzati;
            public int TempoAggiornamentoLettura;
            public bool LeggiSubito;
            public byte NumeroTentativiInvio;

            public ImpostazioniCommander(string nomeTabellaSmsInUscita, string nomeTabellaSmsInEntrata, string nomeTabellaNumeriNonAutorizzati)
            {
                NomeTabellaSmsInUscita = nomeTabellaSmsInUscita;
                NomeTabellaSmsInEntrata = nomeTabellaSmsInEntrata;
                NomeTabellaNumeriNonAutorizzati = nomeTabellaNumeriNonAutorizzati;

                // Defaults: poll every 5000 ms and allow 3 send attempts per message.
                TempoAggiornamentoLettura = 5000;
                LeggiSubito = true;
                NumeroTentativiInvio = 3;
            }
        }

        /// <summary>
        /// Bundles the delegate and the message because ParameterizedThreadStart accepts a single
        /// object.
        /// </summary>
        private struct SendSmsState
        {
            public SendSmsDelegate smsDelegate;
            public EntitySms sms;
        }
    }
}
