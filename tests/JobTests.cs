using System.Linq;
using SmsServer.Communication;
using Xunit;

namespace SmsServer.Tests
{
    /// <summary>
    /// One test for each job of the server, run as Main runs it.
    /// </summary>
    [Collection("server")]
    public class JobTests
    {
        private readonly Services m_services;

        public JobTests(Services services)
        {
            m_services = services;
        }

        [Fact]
        public void StartsTheGatewaysMailsAndStops()
        {
            using (Harness h = new Harness(m_services))
            {
                // Checked right after construction, with no waiting: Start must already have left
                // the round robin Started with its one modem active.
                Assert.Equal(StatusValues.Started, h.Server.m_gwnRR.Status);
                Assert.Equal(1, h.Server.m_gwnRR.ActiveModemsCount);
                Assert.True(m_services.MailArrives("Servizio avviato"));
                h.Stop();
                // After Stop, the single modem gateway at index 0 reports Stopped, and the
                // Harness's Dispose does not stop the server again.
                Assert.Equal(StatusValues.Stopped, h.Server.m_gwnRR.GetSender(0).Status);
            }
        }

        [Fact]
        public void SendsAQueuedRowAndMarksItSent()
        {
            using (Harness h = new Harness(m_services))
            {
                // A ten-digit national number, with the row dated one second in the past.
                Services.Db.SecureExecuteSQL("INSERT INTO sms_uscita (destinatario, testo, data) VALUES ('3331234567', 'Ciao dal db', NOW() - INTERVAL 1 SECOND)");
                Assert.True(h.Modems[0].Prints("SENT +393331234567 Ciao dal db"));
                // The sender must be SimNumber, because this modem's IMSI equals the Sim ID in the
                // configuration.
                Assert.True(Services.WaitFor(() => Services.Count("SELECT COUNT(*) FROM sms_uscita WHERE inviato AND NOT erroreInvio AND mittente = '" + Harness.SimNumber + "'") == 1));
            }
        }

        [Fact]
        public void SendsOverHttp()
        {
            using (Harness h = new Harness(m_services))
            {
                // With blocking=1 the answer waits for the send and carries id=1.
                string answer = Harness.Get("numero=3337654321&testo=attesa&blocking=1");
                Assert.StartsWith("200 ", answer);
                Assert.EndsWith("sms inviato con id=1", answer);
                Assert.True(h.Modems[0].Prints("SENT +393337654321 attesa"));
                // %2B is the URL-encoded '+'. Without blocking the answer is still 200 and the
                // send follows.
                Assert.StartsWith("200 ", Harness.Get("numero=%2B393337654321&testo=subito"));
                Assert.True(h.Modems[0].Prints("SENT +393337654321 subito"));
            }
        }

        /// <summary>
        /// Both receive modes must end in the same stored row.
        /// </summary>
        [Theory]
        [InlineData("DIRECT_FOWARD")]
        [InlineData("STORE_AND_FOWARD")]
        public void StoresAReceivedSms(string receiveMode)
        {
            using (Harness h = new Harness(m_services, 1, receiveMode))
            {
                // Accented letters and braces check that the text is stored unchanged. The
                // recipient is expected to be SimNumber.
                h.Modems[0].Type("sms +393339998888 Ciao àè {ok}");
                Assert.True(Services.WaitFor(() => Services.Count("SELECT COUNT(*) FROM sms_entrata WHERE mittente = '+393339998888' AND destinatario = '" + Harness.SimNumber + "' AND testo = 'Ciao àè {ok}'") == 1));
            }
        }

        [Fact]
        public void NotifiesTheWebOfTheStoredId()
        {
            using (Harness h = new Harness(m_services))
            {
                h.Modems[0].Type("sms +393339998888 notifica");
                Assert.True(Services.WaitFor(() => Services.Count("SELECT COUNT(*) FROM sms_entrata") == 1));
                // Count reads the single row's ID here.
                long id = Services.Count("SELECT ID FROM sms_entrata");
                // The WebReceiver Url is .../ricevuto, and the stored ID must arrive as
                // id_messaggio.
                Assert.True(Services.WaitFor(() => { lock (m_services.WebRequests) return m_services.WebRequests.Contains("/ricevuto?id_messaggio=" + id); }));
            }
        }

        [Fact]
        public void HangsUpACallAndStoresItAsSms()
        {
            using (Harness h = new Harness(m_services))
            {
                // The call must be hung up and stored as an incoming sms whose text is the Sim's
                // CallService.
                h.Modems[0].Type("call +393337776666");
                Assert.True(h.Modems[0].Prints("HANGUP"));
                Assert.True(Services.WaitFor(() => Services.Count("SELECT COUNT(*) FROM sms_entrata WHERE mittente = '+393337776666' AND testo = 'Chiamata ricevuta'") == 1));
            }
        }

        [Fact]
        public void DialsTheCheckCallNumbersOfTheMatchingSim()
        {
            using (Harness h = new Harness(m_services))
            {
                // No input is typed: the dial must come from the CheckCallNumbers of the Sim whose
                // ID matches this modem's IMSI.
                Assert.True(h.Modems[0].Prints("DIAL +393331111111"));
            }
        }

        [Fact]
        public void MailsAUssdMessage()
        {
            using (Harness h = new Harness(m_services))
            {
                h.Modems[0].Type("ussd Credito residuo 5 euro");
                // The mail must name the modem's port and the USSD text.
                Assert.True(m_services.MailArrives("Ricevuto messaggio USSD su " + h.Modems[0].Port + ": Credito residuo 5 euro"));
            }
        }

        [Fact]
        public void MailsAGatewayThatCannotStartAndNoGatewayLeft()
        {
            using (Harness h = new Harness(m_services, 1, "DIRECT_FOWARD", Harness.Gateway("/tmp/smsserver-test-missing")))
            {
                // Expected text as the server writes it, including the gateway's class name and
                // port.
                Assert.True(m_services.MailArrives("Impossibile avviare il seguente gateway receiver SmsServer.Communication.NewModemSmsGateway - /tmp/smsserver-test-missing"));
                // Kills the only working modem.
                h.Modems[0].Dispose();
                // Spelled as the server writes it.
                Assert.True(m_services.MailArrives("Nessun gatway attivo per l'invio"));
            }
        }

        [Fact]
        public void SendsThroughTheLeastUsedModemAndKeepsSendingWhenOneDies()
        {
            using (Harness h = new Harness(m_services, 2))
            {
                // One row at a time: the next row is inserted only after i sends in total have
                // been seen. Each modem then having exactly one SENT shows the second row went to
                // the modem that had not sent yet.
                for (int i = 1; i <= 2; i++)
                {
                    Services.Db.SecureExecuteSQL("INSERT INTO sms_uscita (destinatario, testo, data) VALUES ('333123456" + i + "', 'giro', NOW() - INTERVAL 1 SECOND)");
                    Assert.True(Services.WaitFor(() => h.Modems.Sum(m => m.Printed("SENT")) == i));
                }
                Assert.All(h.Modems, m => Assert.Equal(1, m.Printed("SENT")));

                h.Modems[0].Dispose();
                // Waits for the round robin to drop the dead modem before queueing the next row.
                Assert.True(Services.WaitFor(() => h.Server.m_gwnRR.ActiveModemsCount == 1));
                Services.Db.SecureExecuteSQL("INSERT INTO sms_uscita (destinatario, testo, data) VALUES ('3331234563', 'superstite', NOW() - INTERVAL 1 SECOND)");
                Assert.True(h.Modems[1].Prints("SENT +393331234563 superstite"));
            }
        }

        [Fact]
        public void LogsEveryEventToTheDatabase()
        {
            using (Harness h = new Harness(m_services))
            {
                // 'Information' is the LogEventType name that DatabaseLogger stores. Requiring
                // exactly 1 also checks that the event is logged only once.
                Assert.True(Services.WaitFor(() => Services.Count("SELECT COUNT(*) FROM log WHERE tipo = 'Information' AND messaggio = 'Modem " + h.Modems[0].Port + ": Started.'") == 1));
                Assert.True(Services.WaitFor(() => Services.Count("SELECT COUNT(*) FROM log WHERE messaggio = 'MySqlCommander avviato correttamente.'") == 1));
            }
        }
    }
}
