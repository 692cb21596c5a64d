// Stand-in replacement for the outside library ATSerialModem: the serial link to a GSM modem,
// written from what the server calls. It reads on a thread of its own (Mono's SerialPort never
// raises DataReceived) and turns each inbound line, or group of lines, into an inbound AT command.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using ATSerialModem.ATCommands;
using LoggingLib;

namespace ATCommands.ATGenerators
{
    public delegate void ATCommandReceivedDelegate(IInboundATCommand atCommand);
}

namespace ATSerialModem
{
    public class PortSettings
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }

        public PortSettings(string portName, int baudRate)
        {
            PortName = portName;
            BaudRate = baudRate;
        }
    }

    public class SerialModem : IDisposable
    {
        private PortSettings m_settings;
        private ILogger m_logger;
        private SerialPort m_port;
        private Thread m_reader;
        private volatile bool m_reading;
        // L'intestazione +CMT: o +CMGL: la cui PDU è sulla riga seguente
        private string m_header;
        private List<AT_CMGL.ModemResponse> m_listed = new List<AT_CMGL.ModemResponse>();

        public event global::ATCommands.ATGenerators.ATCommandReceivedDelegate ATCommandReceived;

        public SerialModem(PortSettings settings, ILogger logger)
        {
            m_settings = settings;
            m_logger = logger;
        }

        public void Connect()
        {
            m_port = new SerialPort(m_settings.PortName, m_settings.BaudRate, Parity.None, 8, StopBits.One);
            m_port.ReadTimeout = 500;
            m_port.Open();
            m_reading = true;
            m_reader = new Thread(ReadLoop);
            m_reader.IsBackground = true;
            m_reader.Start();
        }

        public void Disconnect()
        {
            m_reading = false;
            if (m_port != null && m_port.IsOpen)
                m_port.Close();
        }

        public bool IsConnected()
        {
            return m_port != null && m_port.IsOpen && m_reading;
        }

        public void Send(AOutboundATCommand command)
        {
            byte[] data = Encoding.ASCII.GetBytes(command.Text);
            m_port.BaseStream.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            Disconnect();
        }

        private void ReadLoop()
        {
            Decoder decoder = Encoding.UTF8.GetDecoder();
            StringBuilder pending = new StringBuilder();
            byte[] buffer = new byte[1024];
            char[] chars = new char[1024];
            try
            {
                while (m_reading)
                {
                    int read;
                    try
                    {
                        read = m_port.BaseStream.Read(buffer, 0, buffer.Length);
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    if (read <= 0) break;
                    pending.Append(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));

                    string text = pending.ToString();
                    int end;
                    while ((end = text.IndexOf('\n')) >= 0)
                    {
                        HandleLine(text.Substring(0, end).Trim('\r', ' '));
                        text = text.Substring(end + 1);
                    }
                    // Il prompt "> " di AT+CMGS non ha fine riga
                    if (text.Trim('\r') == "> ")
                    {
                        Raise(new AT_PROMPT());
                        text = "";
                    }
                    pending.Clear().Append(text);
                }
            }
            catch (Exception ex)
            {
                if (m_reading)
                    m_logger.LogEvents(new LogWarningEvent(m_settings.PortName + " - Lettura interrotta", ex));
            }
            m_reading = false;
        }

        private void HandleLine(string line)
        {
            if (line.Length == 0) return;
            try
            {
                if (m_header != null)
                {
                    string header = m_header;
                    m_header = null;
                    if (header.StartsWith("+CMT:"))
                        Raise(new AT_CMT(line));
                    else
                        m_listed.Add(new AT_CMGL.ModemResponse(header, line));
                    return;
                }
                if (line.StartsWith("+CMT:") || line.StartsWith("+CMGL:"))
                {
                    m_header = line;
                    return;
                }
                IInboundATCommand command = InboundATCommand.Parse(line);
                if ((command is AT_OK || command is AT_ERROR) && m_listed.Count > 0)
                {
                    Raise(new AT_CMGL(m_listed));
                    m_listed = new List<AT_CMGL.ModemResponse>();
                }
                Raise(command);
            }
            catch (Exception ex)
            {
                m_logger.LogEvents(new LogWarningEvent(m_settings.PortName + " - Riga non interpretata: " + line, ex));
            }
        }

        private void Raise(IInboundATCommand command)
        {
            global::ATCommands.ATGenerators.ATCommandReceivedDelegate handler = ATCommandReceived;
            if (handler != null)
                handler(command);
        }
    }
}
