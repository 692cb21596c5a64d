/*
 * Checks, mostly one unit at a time, the rules the jobs depend on: phone number parsing, reading
 * the configuration, building commanders, retry counting, the unauthorised-sender filter and the
 * HTTP answers of WebCommanderSender. Further tests cover a gateway and round robin used directly,
 * failure reporting, and a modem that comes back after being lost. Units are built from their
 * constructors or ConfigReader with DummyLogger, which discards events, and Services.Db; tests
 * that need the running server use a Harness. Being in the server collection, they run one at a
 * time with JobTests, so direct use of port 8088 or a modem path never overlaps a Harness.
 */
using System;
using System.Collections;
using System.IO;
using LoggingLib.Dummy;
using SmsServer.Commander.MySql;
using SmsServer.Commander.Web;
using SmsServer.Communication;
using SmsServer.Communication.CommunicationExceptions;
using SmsServer.Configuration;
using SmsServer.Configuration.Exceptions;
using Xunit;

namespace SmsServer.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    [Collection("server")]
    public class RuleTests
    {
        private readonly Services m_services;

        public RuleTests(Services services)
        {
            m_services = services;
        }

        [Fact]
        public void PhoneNumbersAreParsedAndValidated()
        {
            // A ten-digit national number without a country prefix.
            PhoneNumber national = new PhoneNumber("3331234567");
            Assert.Equal("+393331234567", national.CompleteNumber);
            // The first three digits of the national number.
            Assert.Equal("333", national.OperatorPrefix);
            Assert.Equal("+393331234567", new PhoneNumber("+393331234567").CompleteNumber);
            // CUSTOM keeps the text exactly as given.
            Assert.Equal("TIM", new PhoneNumber("TIM", PhoneNumber.CountryNumber.CUSTOM).CompleteNumber);
            Assert.Equal("", PhoneNumber.NoNumber.CompleteNumber);
            // Letters in a number throw rather than yield an invalid number.
            Assert.Throws<CommunicationException>(() => new PhoneNumber("33312ab567"));
            Assert.True(PhoneNumber.isValidNumber("+393331234567"));
            // Five digits and an empty string are both judged invalid.
            Assert.False(PhoneNumber.isValidNumber("12345"));
            Assert.False(PhoneNumber.isValidNumber(""));
        }

        [Fact]
        public void TheConfigurationIsReadBySection()
        {
            // Two gateways that give only a port, and two Sims, one written on a single line.
            // There is no Commander section.
            XmlConfigurationReader config = new XmlConfigurationReader(Harness.WriteConfig(Harness.Gateway("/tmp/a") + Harness.Gateway("/tmp/b") + @"
  <Sim>
    <ID>1</ID>
    <Number>3330000000</Number>
  </Sim>
  <Sim><ID>2</ID><Number>3330000002</Number></Sim>"));
            config.ReadConfiguration();
            Assert.Equal("log", config.GlobalSettings["LogTable"]);
            // An empty element gives an empty string, not a missing key.
            Assert.Equal("", config.GlobalSettings["AlertMailSmtpPassword"]);
            // GatewayConfigs keep the order of the file.
            Assert.Equal(new[] { "/tmp/a", "/tmp/b" }, config.GatewayConfigs.ConvertAll(g => (string)g["PortName"]));
            Assert.Empty(config.CommanderConfig);
            // GetSims turns Number 3330000000 into +393330000000.
            SimSettings sim = ConfigReader.GetSims(config.SimConfig)[0];
            Assert.Equal("+393330000000", sim.Number.CompleteNumber);
            // A Sim without a CallService gets an empty string.
            Assert.Equal("", sim.CallService);
            // The raw SimConfig entries keep the ID as a string.
            Assert.Equal("2", config.SimConfig[1]["ID"]);
        }

        [Fact]
        public void AMissingOrMalformedConfigurationCannotBeRead()
        {
            // A file that does not exist.
            Assert.Throws<CannotReadConfigFileException>(() => new XmlConfigurationReader("/tmp/smsserver-test-none.xml").ReadConfiguration());
            string path = Path.Combine(Path.GetTempPath(), "smsserver-test-bad.xml");
            // Malformed XML: <LogTable> is closed by </Settings>, and </Configuration> never
            // comes.
            File.WriteAllText(path, "<Configuration>\n  <Settings>\n    <LogTable>log</Settings>");
            Assert.Throws<CannotReadConfigFileException>(() => new XmlConfigurationReader(path).ReadConfiguration());
        }

        [Fact]
        public void ACommanderThatCannotBeBuiltOrParsedIsAConfigurationError()
        {
            // A Type that is not one of the known commanders.
            Hashtable unknown = new Hashtable { { "Type", "Fax" } };
            Assert.Throws<CommanderGenerationException>(() => ConfigReader.GetCommander(unknown, new DummyLogger(), Services.Db));
            // A known Type with a non-numeric Timeout gives SintaxErrorException, not
            // CommanderGenerationException.
            Hashtable badTimeout = new Hashtable { { "Type", "WebReceiver" }, { "Url", "http://127.0.0.1:8099/" }, { "Timeout", "dieci" } };
            Assert.Throws<SintaxErrorException>(() => ConfigReader.GetCommander(badTimeout, new DummyLogger(), Services.Db));
        }

        [Fact]
        public void AFailedSendIsRetriedUntilTheAttemptsRunOut()
        {
            using (Harness h = new Harness(m_services))
            {
                // The empty recipient makes every attempt fail. The priority starts at 10.
                Services.Db.SecureExecuteSQL("INSERT INTO sms_uscita (destinatario, testo, data, priorita) VALUES ('', 'senza numero', NOW() - INTERVAL 1 SECOND, 10)");
                // Three attempts matches NumeroTentativiInvio in the Harness configuration.
                Assert.True(Services.WaitFor(() => Services.Count("SELECT tentativi FROM sms_uscita") == 3));
                // Two seconds is four read cycles at 500 ms, enough to expose a fourth attempt.
                System.Threading.Thread.Sleep(2000);
                // The row ends at priority 7, three below the 10 it started with, marked failed,
                // unsent and not in progress.
                Assert.Equal(1, Services.Count("SELECT COUNT(*) FROM sms_uscita WHERE tentativi = 3 AND priorita = 7 AND erroreInvio AND NOT inviato AND NOT invioInCorso"));
                Assert.Equal(0, h.Modems[0].Printed("SENT"));
            }
        }

        [Fact]
        public void AnUnauthorisedSenderIsNotStored()
        {
            // With no Harness, this test clears only the two tables it uses.
            Services.Db.SecureExecuteSQL("TRUNCATE TABLE sms_entrata");
            Services.Db.SecureExecuteSQL("TRUNCATE TABLE numeri_non_autorizzati");
            Services.Db.SecureExecuteSQL("INSERT INTO numeri_non_autorizzati (Numero) VALUES ('+393330001111')");
            // Built directly from the three table names, with no server running.
            MySqlCommander commander = new MySqlCommander(Services.Db, new MySqlCommander.ImpostazioniCommander("sms_uscita", "sms_entrata", "numeri_non_autorizzati"), new DummyLogger());
            EntitySms refused = new EntitySms("no", DateTime.Now, new PhoneNumber("+393330001111"), PhoneNumber.NoNumber, 0, EntitySms.TipoSms.In_Entrata);
            // Passed by ref so the commander can write the stored ID back.
            commander.SmsReceived(ref refused);
            EntitySms stored = new EntitySms("l'ok", DateTime.Now, new PhoneNumber("+393330002222"), PhoneNumber.NoNumber, 0, EntitySms.TipoSms.In_Entrata);
            commander.SmsReceived(ref stored);
            // The refused sms keeps ID 0 and adds no row.
            Assert.Equal(0UL, refused.ID);
            // 'l''ok' is the SQL literal for l'ok. The ID written back must equal the row's ID.
            Assert.Equal((long)stored.ID, Services.Count("SELECT ID FROM sms_entrata WHERE mittente = '+393330002222' AND testo = 'l''ok'"));
            Assert.Equal(1, Services.Count("SELECT COUNT(*) FROM sms_entrata"));
        }

        [Fact]
        public void EveryHttpRequestIsAnswered()
        {
            // A standalone sender on the same 8088 URL as the Harness, with a 1000 ms timeout.
            WebCommanderSender sender = new WebCommanderSender(new Uri("http://127.0.0.1:8088/sms/"), 1000, new DummyLogger());
            sender.Start();
            try
            {
                // A five-digit number, a missing testo and a 161-character text must each give
                // 400.
                foreach (string query in new[] { "numero=33312&testo=ciao", "numero=3331234567", "numero=3331234567&testo=" + new string('a', 161) })
                {
                    string answer = Harness.Get(query);
                    Assert.StartsWith("400 ", answer);
                    Assert.EndsWith("Errore nei parametri", answer);
                }
                // A gateway that never answers: the configured timeout answers 500.
                sender.SendSms += (commander, sms) => { };
                // Blocks for about the 1000 ms timeout before the 500 answer.
                string timeout = Harness.Get("numero=3331234567&testo=ciao&blocking=1");
                Assert.StartsWith("500 ", timeout);
                Assert.EndsWith("timeout di risposta dal gateway.", timeout);
                // With a second handler that sends, the same request is answered by it.
                sender.SendSms += (commander, sms) => { sms.SentSimID = 9; commander.SendComplete(sms, 9); };
                // The id in the answer is the 9 passed to SendComplete. The first, silent handler
                // does not prevent it.
                Assert.EndsWith("200 OK: sms inviato con id=9", Harness.Get("numero=3331234567&testo=ciao&blocking=1"));
            }
            finally
            {
                // In finally so port 8088 is released even when an assertion fails.
                sender.Stop();
            }
        }

        [Fact]
        public void AGatewayAndARoundRobinWorkWithNobodySubscribed()
        {
            using (ModemStandIn modem = new ModemStandIn("/tmp/smsserver-test-modem0", Harness.Imsi[0]))
            {
                // Only port and baud are given; the cast checks that GetGateway builds a
                // NewModemSmsGateway.
                NewModemSmsGateway gateway = (NewModemSmsGateway)ConfigReader.GetGateway(new DummyLogger(), new Hashtable { { "PortName", modem.Port }, { "BaudRate", "115200" } });
                // Dispose before any Start must not stop the gateway from starting afterwards.
                gateway.Dispose();
                gateway.Start();
                Assert.Equal(StatusValues.Started, gateway.Status);
                EntitySms sms = new EntitySms("da solo", DateTime.Now, PhoneNumber.NoNumber, new PhoneNumber("3331234567"), 100, EntitySms.TipoSms.In_Uscita);
                // Sends with nobody subscribed to any gateway event.
                gateway.SendSms(ref sms);
                Assert.True(modem.Prints("SENT +393331234567 da solo"));
                gateway.Stop();
                Assert.Equal(StatusValues.Stopped, gateway.Status);
                // Disposed again after Stop, then reused below by the round robin.
                gateway.Dispose();

                RoundRobinNewISmsSender roundRobin = new RoundRobinNewISmsSender();
                roundRobin.Add(gateway);
                // Starting the round robin must start the gateway that was stopped and disposed.
                roundRobin.Start();
                Assert.Equal(StatusValues.Started, roundRobin.Status);
                sms = new EntitySms("in giro", DateTime.Now, PhoneNumber.NoNumber, new PhoneNumber("3331234567"), 100, EntitySms.TipoSms.In_Uscita);
                roundRobin.SendSms(ref sms);
                Assert.True(modem.Prints("SENT +393331234567 in giro"));
                roundRobin.Stop();
                // Stopping the round robin must also stop its gateway.
                Assert.Equal(StatusValues.Stopped, gateway.Status);
            }
        }

        [Fact]
        public void ASendThatFailsAfterTheDequeueIsReportedToTheCommander()
        {
            // No modems at all: FailingSender is the only sender.
            using (Harness h = new Harness(m_services, 0, "DIRECT_FOWARD", "", new FailingSender()))
            {
                Services.Db.SecureExecuteSQL("INSERT INTO sms_uscita (destinatario, testo, data) VALUES ('3331234567', 'mai', NOW() - INTERVAL 1 SECOND)");
                // A throwing send must leave the row marked as a send error with at least one
                // attempt counted.
                Assert.True(Services.WaitFor(() => Services.Count("SELECT COUNT(*) FROM sms_uscita WHERE erroreInvio AND tentativi > 0") == 1));
            }
        }

        /// <summary>
        /// A sender that is always ready and whose every send throws InvalidOperationException.
        /// </summary>
        private class FailingSender : ISmsSender
        {
            /// <summary>
            /// Handlers are neither stored nor ever raised.
            /// </summary>
            public event StatusChanged NetStatusChanged { add { } remove { } }
            public event StatusChanged ModemLinkStatusChanged { add { } remove { } }
            public event StatusChanged ModemStatusChanged { add { } remove { } }
            public NetworkStatusValues NetworkStatus { get { return NetworkStatusValues.Registered; } }
            public ModemLinkStatusValues ModemLinkStatus { get { return ModemLinkStatusValues.Connected; } }
            public ModemStatusValues ModemStatus { get { return ModemStatusValues.OK; } }
            /// <summary>
            /// Always reports Stopped, even after Start.
            /// </summary>
            public StatusValues Status { get { return StatusValues.Stopped; } }
            public string ModemID { get { return ""; } }
            public PhoneNumber ModemPhoneNumber { get; set; }
            public bool SendEnabled { get; set; }
            public ulong SmsSent { get { return 0; } }
            public void Start() { }
            public void Stop() { }
            /// <summary>
            /// Every send throws InvalidOperationException.
            /// </summary>
            public int SendSms(ref EntitySms sms) { throw new InvalidOperationException(); }
            /// <summary>
            /// Returns the same instance, not a copy.
            /// </summary>
            public object Clone() { return this; }
            public void Dispose() { }
        }

        [Fact]
        public void ADeadModemIsBlacklistedAndTakenBackWhenItAnswersAgain()
        {
            using (Harness h = new Harness(m_services))
            {
                // Kills the only modem.
                h.Modems[0].Dispose();
                Assert.True(Services.WaitFor(() => h.Server.m_gwnRR.ActiveModemsCount == 0));
                h.Modems.Add(new ModemStandIn(h.Modems[0].Port, Harness.Imsi[0]));
                Assert.True(Services.WaitFor(() => h.Server.m_gwnRR.ActiveModemsCount == 1));
                Services.Db.SecureExecuteSQL("INSERT INTO sms_uscita (destinatario, testo, data) VALUES ('3331234567', 'di nuovo', NOW() - INTERVAL 1 SECOND)");
                Assert.True(h.Modems[1].Prints("SENT +393331234567 di nuovo"));
            }
        }
    }
}
