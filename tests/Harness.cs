using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DatabaseLib;
using SmsServer.Communication;
using SmsServer.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmsServer.Tests
{
    /// <summary>
    /// xUnit builds one Services for all classes marked [Collection("server")] and disposes it
    /// after the last of their tests.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<Services> { }

    /// <summary>
    /// What every test shares: MariaDB, the SMTP stand-in (Debian's aiosmtpd) and a web endpoint
    /// that records the requests of WebCommanderReceiver.
    /// </summary>
    public class Services : IDisposable
    {
        /// <summary>
        /// WriteConfig puts this same string into the server's configuration, so the server and the
        /// tests' own queries use one database.
        /// </summary>
        public const string ConnectionString = "Driver={MariaDB Unicode};Server=127.0.0.1;Port=3306;Database=smsserver;Uid=smsserver;Pwd=smsserver;";
        public static readonly DBBoundary Db = new DBBoundary(ConnectionString);
        /// <summary>
        /// Mail holds single output lines of the SMTP process, not whole messages. Readers lock it
        /// because lines are added on the process output thread.
        /// </summary>
        public readonly List<string> Mail = new List<string>();
        public readonly List<string> WebRequests = new List<string>();
        private readonly Process m_smtp;
        private readonly HttpListener m_web = new HttpListener();

        public Services()
        {
            // -u makes Python write its output unbuffered, so each line reaches Mail as soon as it
            // is printed.
            m_smtp = Run("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:25", Mail);
            // Blocks until port 25 accepts a TCP connection, so the first server start does not
            // race the listener. A SocketException just means it is not listening yet.
            Assert.True(WaitFor(() => { try { new TcpClient("127.0.0.1", 25).Close(); return true; } catch (SocketException) { return false; } }));
            m_web.Prefixes.Add("http://127.0.0.1:8099/");
            m_web.Start();
            // A background thread, so it does not keep the test process alive. An
            // HttpListenerException from one request is swallowed and the loop goes on while
            // IsListening.
            new Thread(() =>
            {
                while (m_web.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = m_web.GetContext();
                        lock (WebRequests) WebRequests.Add(context.Request.RawUrl);
                        // Closing the response answers with the default status 200 and an empty
                        // body.
                        context.Response.Close();
                    }
                    catch (HttpListenerException) { }
                }
            }) { IsBackground = true }.Start();
        }

        public bool MailArrives(string text)
        {
            // Matches any collected line that contains the text, within WaitFor's default 20
            // seconds.
            return WaitFor(() => { lock (Mail) return Mail.Any(l => l.Contains(text)); });
        }

        public void Dispose()
        {
            m_smtp.Kill();
            m_web.Stop();
        }

        /// <summary>
        /// stdin is redirected so ModemStandIn.Type can write commands. Each stdout line is
        /// appended to output under a lock on that same list, since the handler runs on another
        /// thread.
        /// </summary>
        public static Process Run(string file, string arguments, List<string> output)
        {
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // A null Data marks the end of the stream and is not stored.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Checks the condition first, then every 100 ms, and gives false only when a check fails
        /// after the deadline. With the default 20 seconds that is about 200 checks.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static long Count(string sql)
        {
            // ExecuteScalar returns null when there are no rows, and Convert.ToInt64(null) gives
            // 0. The tests also use this to read a single ID or tentativi value, not only counts.
            return Convert.ToInt64(Db.GetScalar(sql));
        }
    }

    /// <summary>
    /// The GSM modem stand-in (stubs/modem/modem.py) on a pseudo-terminal linked at Port.
    /// </summary>
    public class ModemStandIn : IDisposable
    {
        public readonly string Port;
        public readonly List<string> Output = new List<string>();
        private readonly Process m_process;

        public ModemStandIn(string port, string imsi)
        {
            Port = port;
            // The script path is resolved four directories above the test assembly's base
            // directory.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/modem/modem.py"));
            m_process = Services.Run("python3", script + " " + port + " " + imsi, Output);
            Assert.True(Prints("READY"));
        }

        public void Type(string line)
        {
            m_process.StandardInput.WriteLine(line);
            m_process.StandardInput.Flush();
        }

        public int Printed(string line)
        {
            // A line counts if it equals the text or starts with the text plus a space. So "SENT"
            // matches "SENT +393331234567 ciao" but not "SENTX".
            lock (Output) return Output.Count(l => l == line || l.StartsWith(line + " "));
        }

        public bool Prints(string line, int seconds = 20)
        {
            return Services.WaitFor(() => Printed(line) > 0, seconds);
        }

        public void Dispose()
        {
            if (!m_process.HasExited) m_process.Kill();
            m_process.WaitForExit();
        }
    }

    /// <summary>
    /// The server as Main builds it: modem stand-ins, a configuration file that points at them, at
    /// MariaDB and at the local SMTP and web endpoints, XmlConfigurationReader, NewSmsServer, Start.
    /// </summary>
    public class Harness : IDisposable
    {
        /// <summary>
        /// Number of the single Sim section, whose ID is Imsi[0], so only the first modem matches
        /// it.
        /// </summary>
        public const string SimNumber = "+393330000000";
        /// <summary>
        /// Modem i gets Imsi[i], so a Harness can start at most two modems.
        /// </summary>
        public static readonly string[] Imsi = { "222011234567890", "222101234567891" };
        public readonly List<ModemStandIn> Modems = new List<ModemStandIn>();
        public readonly NewSmsServer Server;
        private bool m_stopped;

        /// <summary>
        /// extraGateway XML goes before the modem gateways. extraSender joins the round robin after
        /// the configuration is read and before Start.
        /// </summary>
        public Harness(Services services, int modems = 1, string receiveMode = "DIRECT_FOWARD", string extraGateway = "", ISmsSender extraSender = null)
        {
            foreach (string table in new[] { "sms_uscita", "sms_entrata", "numeri_non_autorizzati", "log" })
                Services.Db.SecureExecuteSQL("TRUNCATE TABLE " + table);
            lock (services.Mail) services.Mail.Clear();
            lock (services.WebRequests) services.WebRequests.Clear();
            string gateways = extraGateway;
            for (int i = 0; i < modems; i++)
            {
                Modems.Add(new ModemStandIn("/tmp/smsserver-test-modem" + i, Imsi[i]));
                gateways += Gateway(Modems[i].Port, receiveMode);
            }
            // The MySql commander reads every 500 ms and allows three send attempts. WebReceiver
            // calls the recording endpoint on 8099, and WebSender listens on 8088, where Get sends
            // its requests.
            string path = WriteConfig(gateways + @"
  <Commander>
    <Type>MySql</Type>
    <NomeTabellaSmsInUscita>sms_uscita</NomeTabellaSmsInUscita>
    <NomeTabellaSmsInEntrata>sms_entrata</NomeTabellaSmsInEntrata>
    <NomeTabellaNumeriNonAutorizzati>numeri_non_autorizzati</NomeTabellaNumeriNonAutorizzati>
    <TempoAggiornamentoLettura>500</TempoAggiornamentoLettura>
    <NumeroTentativiInvio>3</NumeroTentativiInvio>
  </Commander>
  <Commander>
    <Type>WebReceiver</Type>
    <Url>http://127.0.0.1:8099/ricevuto</Url>
    <Timeout>5</Timeout>
  </Commander>
  <Commander>
    <Type>WebSender</Type>
    <Url>http://127.0.0.1:8088/sms/</Url>
    <Timeout>60000</Timeout>
  </Commander>
  <Sim>
    <ID>" + Imsi[0] + @"</ID>
    <Number>" + SimNumber + @"</Number>
    <CheckCallNumbers>+393331111111</CheckCallNumbers>
    <CallService>Chiamata ricevuta</CallService>
  </Sim>");
            XmlConfigurationReader config = new XmlConfigurationReader(path);
            config.ReadConfiguration();
            Server = new NewSmsServer(config);
            // Added before Start, so the extra sender is started with the configured ones.
            if (extraSender != null) Server.m_gwnRR.Add(extraSender);
            Server.Start();
        }

        public static string Gateway(string port, string receiveMode = "DIRECT_FOWARD")
        {
            return @"
  <Gateway>
    <PortName>" + port + @"</PortName>
    <BaudRate>115200</BaudRate>
    <ReceiveCallEnabled>true</ReceiveCallEnabled>
    <ReceiveMode>" + receiveMode + @"</ReceiveMode>
  </Gateway>";
        }

        public static string WriteConfig(string body)
        {
            // One fixed path, rewritten by every Harness. This works only because tests never run
            // in parallel.
            string path = Path.Combine(Path.GetTempPath(), "smsserver-test.xml");
            File.WriteAllText(path, @"<?xml version=""1.0""?>
<Configuration>
  <Settings>
    <DbConnectionString>" + Services.ConnectionString + @"</DbConnectionString>
    <LogTable>log</LogTable>
    <AlertMailFrom>smsserver@localhost</AlertMailFrom>
    <AlertMailTo>admin@localhost</AlertMailTo>
    <AlertMailSmtpHost>127.0.0.1</AlertMailSmtpHost>
    <AlertMailSmtpUsername></AlertMailSmtpUsername>
    <AlertMailSmtpPassword></AlertMailSmtpPassword>
  </Settings>" + body + @"
</Configuration>");
            return path;
        }

        /// <summary>
        /// Query strings go to the WebSender URL. Error statuses raise WebException, whose Response
        /// is read instead, so any status comes back as "code body", for example "400 Errore nei
        /// parametri".
        /// </summary>
        public static string Get(string query)
        {
            WebRequest request = WebRequest.Create("http://127.0.0.1:8088/sms/?" + query);
            request.Timeout = 30000;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
                return (int)response.StatusCode + " " + new StreamReader(response.GetResponseStream()).ReadToEnd();
        }

        public void Stop()
        {
            // The flag stops Dispose from stopping the server a second time after a test called
            // Stop itself.
            m_stopped = true;
            Server.Stop();
        }

        public void Dispose()
        {
            if (!m_stopped) Stop();
            // Modems are disposed only after the server has stopped, including any that a test
            // already disposed.
            foreach (ModemStandIn modem in Modems) modem.Dispose();
        }
    }
}
