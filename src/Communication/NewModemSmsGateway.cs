using System;
using System.Text;
using System.Threading;

using ATSerialModem;
using ATSerialModem.ATCommands;
using ATSerialModem.Sms;

using LoggingLib;
using SmsServer.Communication.CommunicationExceptions;

namespace SmsServer.Communication
{    
    /// <summary>
    /// This class represents a communication channel able to communicate with a GSM modem connected to a serial port on the local machine.
    /// </summary>
    public class NewModemSmsGateway : ISmsSender, ISmsReceiver, ISmsGateway, IDisposable, ICloneable
    {
        private const int CHECK_TIMEOUT = 10000;

        #region Private Fields

        /// <summary>
        /// The provider for every log
        /// </summary>
        private ILogger m_logger;
        /// <summary>
        /// The serial port communication settings
        /// </summary>
        private PortSettings m_comSettings;
        /// <summary>
        /// The modem
        /// </summary>
        private SerialModem m_modem;
        /// <summary>
        /// Represents the status of the network available for the modem
        /// </summary>
        private volatile NetworkStatusValues m_NetworkStatus;
        /// <summary>
        /// Represents the status of the communication with the modem
        /// </summary>
        private volatile ModemLinkStatusValues m_ModemLinkStatus;
        /// <summary>
        /// Represents the status of the modem
        /// </summary>
        private volatile ModemStatusValues m_ModemStatus;
        /// <summary>
        /// Represents the current status of the gateway
        /// </summary>
        private volatile StatusValues m_Status;
        /// <summary>
        /// Represents the ID  of the SIM card used with this modem
        /// </summary>
        private volatile string m_ModemID;
        /// <summary>
        /// Represents the operator's code of the SIM card
        /// </summary>
        private volatile MobileNetworkOperatorCode m_SIMOperator;
        /// <summary>
        /// Represents the current SIM card's phone number
        /// </summary>
        private volatile PhoneNumber m_ModemPhoneNumber;
        /// <summary>
        /// Indicates if you can send messages
        /// </summary>
        private volatile bool m_SendEnabled;
        /// <summary>
        /// The number of sms sent
        /// </summary>
        private ulong m_SmsSent;
        /// <summary>
        /// The last AT Command sent to the modem
        /// </summary>
        private volatile AOutboundATCommand m_LastSentCommand;
        /// <summary>
        /// Used to block the sending process until the response is received
        /// </summary>
        private AutoResetEvent m_areWaitingForResponse;
        /// <summary>
        /// The response to the last command sent
        /// </summary>
        private volatile IInboundATCommand m_ReceivedResponse;
        /// <summary>
        /// The unsolicited at command receiver
        /// </summary>
        SmsServer.Utility.AsyncRunner m_asrUnsolicitedCommands;
        /// <summary>
        /// The thread that checks periodically the status of the modem
        /// </summary>
        private Timer m_tmrCheckModem;
        /// <summary>
        /// Indicate if someone is sending the ATH command
        /// </summary>
        private volatile bool m_athSending;
        /// <summary>
        /// Modem IMEI
        /// </summary>
        private ulong m_IMEI;
        /// <summary>
        /// Modem's model
        /// </summary>
        private string m_ModemModel;
        /// <summary>
        /// Indicate if convert a call to an sms
        /// </summary>
        private bool m_CallToSms;
        /// <summary>
        /// The text of the dummy sms created after a call is received
        /// </summary>
        private string m_CallToSmsText;
        /// <summary>
        /// The object used to synchronize the ModemStatus
        /// </summary>
        private object m_ModemStatusSync = new object();
        /// <summary>
        /// The object used to send one AT command at a time
        /// </summary>
        private object m_SendATCommandSync = new object();
        /// <summary>
        /// Represent the operational mode of the modem during the receiving of the sms
        /// </summary>
        private ReceiveSmsMode m_ReceiveSmsMode = ReceiveSmsMode.DIRECT_FOWARD;
        /// <summary>
        /// Indicate if receive messages
        /// </summary>
        private bool m_ReceiveEnabled;
        /// <summary>
        /// Indicate if receive calls
        /// </summary>
        private bool m_ReceiveCallEnabled;

        #endregion // Private Fields

        #region Public Properties And Events

        public ulong ModemIMEI
        {
            get
            {
                return m_IMEI;
            }
        }

        public string ModemModel
        {
            get
            {
                return m_ModemModel;
            }
        }

        /// <summary>
        /// Gets or sets if convert a call into an sms
        /// </summary>
        public bool CallToSms
        {
            get
            {
                return m_CallToSms;
            }
            set
            {
                if (value != m_CallToSms)
                {
                    RaiseModemStatusChanged(ModemStatusValues.Busy);
                    SetCallToSmsConvert(value);
                    RaiseModemStatusChanged(ModemStatusValues.OK);
                }
            }
        }

        public string CallToSmsText
        {
            get
            {
                return m_CallToSmsText;
            }
            set
            {
                m_CallToSmsText = value;
            }
        }

        /// <summary>
        /// USSD Message Received
        /// </summary>
        public event Action<object, int, string, int> USSDMEssageReceived;

        /// <summary>
        /// Gets the current communication's port settings
        /// </summary>
        public PortSettings Port
        {
            get
            {
                return m_comSettings;
            }
        }

        #endregion // Public Properties And Events

        #region Constructor And Controlled Instantiation

        /// <summary>
        /// The constructor of the gateway.<br/>
        /// It creates a <see cref="DebugLogger"/> named after the port.
        /// </summary>
        /// <param name="settings">The communication settings such as the port name, the baudrate etc...</param>
        public NewModemSmsGateway(PortSettings settings)
            : this(settings, new LoggingLib.Dummy.DebugLogger("NewModemSmsGateway(" + settings.PortName + ")"))
        {
        }

        /// <summary>
        /// The constructor of the gateway.
        /// </summary>
        /// <param name="settings">The communication settings such as the port name, the baudrate etc...</param>
        public NewModemSmsGateway(PortSettings settings, ILogger logger)
        {
            m_logger = logger;
            m_comSettings = settings;
            m_Status = StatusValues.Stopped;
            m_ModemLinkStatus = ModemLinkStatusValues.Disconnected;
            m_ModemStatus = ModemStatusValues.Unknown;
            m_NetworkStatus = NetworkStatusValues.Unknown;
            m_SendEnabled = true;
            m_CallToSms = true;
            m_ReceiveEnabled = true;
        }

        #endregion // Controlled Instantiation

        public void MakeCall(string telephone_number)
        {
            lock (this)
            {
                try
                {
                    RaiseModemStatusChanged(ModemStatusValues.Busy);
                    SendATCommand(new AT_ATD(telephone_number));
                    RaiseModemStatusChanged(ModemStatusValues.OK);
                }
                catch (Exception ex)
                {
                    RaiseModemStatusChanged(ModemStatusValues.OK);
                    throw ex;
                }
            }
        }

        public bool ReceiveEnabled
        {
            get
            {
                return m_ReceiveEnabled;
            }
            set
            {
                m_ReceiveEnabled = value;
            }
        }

        public bool ReceiveCallEnabled
        {
            get
            {
                return m_ReceiveCallEnabled;
            }
            set
            {
                m_ReceiveCallEnabled = value;
            }
        }

        /// <summary>
        /// The operational mode of the modem during the receiving of the sms
        /// </summary>
        public ReceiveSmsMode ReceiveMode
        {
            get
            {
                return m_ReceiveSmsMode;
            }
            set
            {
                if (m_ReceiveSmsMode != value)
                {
                    RaiseModemStatusChanged(ModemStatusValues.Busy);
                    SetReceiveSmsMode(value);
                    RaiseModemStatusChanged(ModemStatusValues.OK);
                }
            }
        }

        public void ReadAllMessage()
        {
            RaiseModemStatusChanged(ModemStatusValues.Busy);
            SendATCommand(new AT_CMGL(MESSAGE_FORMAT.PDU_MODE, AT_CMGL.MESSAGE_STATUS.ALL));
            RaiseModemStatusChanged(ModemStatusValues.OK);
        }

        #region Public Events

        /// <summary>
        /// An event that occurs when a new sms is received
        /// </summary>
        public event SmsReceivedDelegate SmsReceived;

        /// <summary>
        /// An event that occurs when the network's status changes.
        /// </summary>
        /// <remarks>The owner of this gateway must keep track of this event to understand if the sending of sms message can be enqueued.</remarks>
        public event StatusChanged NetStatusChanged;

        /// <summary>
        /// An event that occurs when the modem's link status changes.
        /// </summary>
        /// <remarks>The owner of this gateway must keep track of this event to understand if the sending of sms message can be enqueued.</remarks>
        public event StatusChanged ModemLinkStatusChanged;

        /// <summary>
        /// An event that occurs when the modem's status changes.
        /// </summary>
        /// <remarks>The owner of this gateway must keep track of this event to understand if the sending of sms message can be enqueued.</remarks>
        public event StatusChanged ModemStatusChanged;

        #endregion // Public Events

        #region Public Properties

        /// <summary>
        /// Gets the status of the network as seen by the modem.
        /// </summary>
        public NetworkStatusValues NetworkStatus
        {
            get
            {
                return m_NetworkStatus;
            }
        }

        /// <summary>
        /// Gets the status of the connection set up with the modem.
        /// </summary>
        public ModemLinkStatusValues ModemLinkStatus
        {
            get
            {
                return m_ModemLinkStatus;
            }
        }

        /// <summary>
        /// Gets the status of the modem
        /// </summary>
        public ModemStatusValues ModemStatus
        {
            get
            {
                return m_ModemStatus;
            }
        }

        /// <summary>
        /// Gets the current status of the gateway
        /// </summary>
        public StatusValues Status
        {
            get
            {
                return m_Status;
            }
        }

        /// <summary>
        /// Gets the ID of the SIM card used with this modem
        /// </summary>
        public string ModemID
        {
            get
            {
                return m_ModemID;
            }
        }

        /// <summary>
        /// Gets the operator of the SIM card.
        /// </summary>
        public MobileNetworkOperatorCode SIMOperator
        {
            get
            {
                return m_SIMOperator;
            }
        }

        /// <summary>
        /// Gets or sets the phone number of the SIM card.
        /// </summary>
        public PhoneNumber ModemPhoneNumber
        {
            get
            {
                return m_ModemPhoneNumber;
            }
            set
            {
                m_ModemPhoneNumber = value;
            }
        }

        #endregion // Public Properties

        #region Public Methods

        /// <summary>
        /// Starts the gateway if it isn't alrady started or starting
        /// </summary>
        public void Start()
        {
            if (m_Status != StatusValues.Stopped) return;

            lock (this)
            {
                try
                {
                    m_modem = new SerialModem(m_comSettings, m_logger);
                    m_modem.ATCommandReceived += new ATCommands.ATGenerators.ATCommandReceivedDelegate(m_modem_ATCommandReceived);
                    m_LastSentCommand = null;
                    m_areWaitingForResponse = new AutoResetEvent(false);
                    m_asrUnsolicitedCommands = new SmsServer.Utility.AsyncRunner(30000);
                    m_athSending = false;
                    m_tmrCheckModem = new Timer(m_tmrCheckModem_Tick);

                    RaiseStatusChanged(StatusValues.Starting);
                    m_modem.Connect();
                    Thread.Sleep(100);
                    RaiseLinkStatusChanged(ModemLinkStatusValues.Connected);
                    RaiseModemStatusChanged(ModemStatusValues.Busy);
                    InitializeModem();
                    RaiseModemStatusChanged(ModemStatusValues.OK);
                    RaiseStatusChanged(StatusValues.Started);
                    m_tmrCheckModem.Change(CHECK_TIMEOUT, CHECK_TIMEOUT);
                }
                catch (Exception ex)
                {
                    // Releases the port, the timer, the wait event and the runner opened above
                    Dispose();
                    RaiseStatusChanged(StatusValues.Stopped);
                    RaiseLinkStatusChanged(ModemLinkStatusValues.Disconnected);
                    RaiseModemStatusChanged(ModemStatusValues.KO);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Stops the gateway if it isn't alrady stopped or stopping
        /// </summary>
        public void Stop()
        {
            if (m_Status != StatusValues.Started) return;

            lock (this)
            {
                Console.WriteLine("Modem stopping in " + m_comSettings.PortName);
                RaiseStatusChanged(StatusValues.Stopping);
                m_tmrCheckModem.Change(Timeout.Infinite, Timeout.Infinite);
                m_asrUnsolicitedCommands.Dispose();
                try { m_modem.Disconnect(); }
                catch (Exception) { }
                try
                {
                    m_modem.ATCommandReceived -= new ATCommands.ATGenerators.ATCommandReceivedDelegate(m_modem_ATCommandReceived);
                    m_modem.Dispose();
                    m_modem = null;
                    System.GC.Collect();
                }
                catch (Exception) { }
                RaiseLinkStatusChanged(ModemLinkStatusValues.Disconnected);
                RaiseStatusChanged(StatusValues.Stopped);
                RaiseModemStatusChanged(ModemStatusValues.Unknown);
            }
        }

        public void Dispose()
        {
            if (m_tmrCheckModem != null) m_tmrCheckModem.Dispose();
            if (m_asrUnsolicitedCommands != null) m_asrUnsolicitedCommands.Dispose();
            if (m_areWaitingForResponse != null) m_areWaitingForResponse.Close();
            if (m_modem != null) m_modem.Dispose();
        }

        #endregion // Public Methods

        #region Private Methods

        /// <summary>
        /// Executes all the commands needed to initialize the modem.
        /// </summary>
        private void InitializeModem()
        {
            // AT -> Modem ready?
            SendATCommand(new AT_AT());

            // disable echo
            SendATCommand(new AT_ECHO(AT_ECHO.ECHO_MODE.OFF));

            // Get the IMSI and operator of the SIM card
            try
            {
                ulong IMSI = ((AT_CIMI)SendATCommand(new AT_CIMI())).IMSI;
                m_ModemID = IMSI.ToString();
                m_logger.LogEvents(new LogInformationEvent(m_comSettings.PortName + " - IMSI: " + m_ModemID));
                m_SIMOperator = GetOperatorNameFromIMSI(m_ModemID);
                m_logger.LogEvents(new LogInformationEvent(m_comSettings.PortName + " - Operatore: " + m_SIMOperator));

                m_IMEI = ((AT_GSN)(SendATCommand(new AT_GSN()))).IMEI;
                m_logger.LogEvents(new LogInformationEvent(m_comSettings.PortName + " - IMEI: " + m_IMEI));

                m_ModemModel = ((AT_CGMM)SendATCommand(new AT_CGMM())).ModemModel;
                m_logger.LogEvents(new LogInformationEvent(m_comSettings.PortName + " - Modello: " + m_ModemModel));
            }
            catch (Exception ex)
            {
                m_logger.LogEvents(new LogErrorEvent(m_comSettings.PortName + " - Non è stato possibile reperire informazioni di base del modem.", ex, DateTime.Now, LogEventType.NormalError));
                throw new CommunicationExceptions.CommunicationException("Non è stato possibile reperire informazioni di base del modem su " + m_comSettings.PortName + ".", ex);
            }

            // Sets ME errors to extended
            if (!SafeSendATCommand(new AT_CMEE(AT_CMEE.ResultCodesStatus.EXTENDED)))
            {
                m_logger.LogEvents(new LogWarningEvent(m_comSettings.PortName + " - Non è stato possibile impostare i messaggi di errore estesi."));
            }

            // Sets the modem clock
            if (!SafeSendATCommand(new AT_CCLK(DateTime.Now)))
            {
                m_logger.LogEvents(new LogWarningEvent(m_comSettings.PortName + " - Non è stato possibile impostare l'orologio del modem."));
            }

            // Sets network registration messages
            if (!SafeSendATCommand(new AT_CREG()))
            {
                m_logger.LogEvents(new LogWarningEvent(m_comSettings.PortName + " - Non è possibile ottenere informazioni sullo stato della rete, che verrà sempre considerato registered."));
                RaiseNetworkStatusChanged(NetworkStatusValues.Registered);
            }
            else if (!SafeSendATCommand(new AT_CREG(AT_CREG.NET_REG_UNSOLICITED.REPORTING)))
            {
                m_logger.LogEvents(new LogWarningEvent(m_comSettings.PortName + " - Non è possibile ottenere aggiornamenti periodici sullo stato della rete."));
                RaiseNetworkStatusChanged(NetworkStatusValues.Registered);
            }

            // Set message format
            SendATCommand(new AT_CMGF(MESSAGE_FORMAT.PDU_MODE));

            // Enable or disable notification of incoming messages
            SetReceiveSmsMode(m_ReceiveSmsMode);
            SetCallToSmsConvert(m_CallToSms);

            //set operator to manual
            SafeSendATCommand(new AT_COPS(AT_OPERATION_DIRECTION.MANUAL));
            m_logger.LogEvents(new LogDebugEvent(m_comSettings.PortName + " - Il modem è stato inizializzato", GetType()));
        }

        private void m_tmrCheckModem_Tick(object state)
        {
            if (m_ModemStatus == ModemStatusValues.Busy) return;
            else CheckModem();
        }

        /// <summary>
        /// Handles the event of receiving an AT command
        /// </summary>
        /// <param name="atCommand">The AT Command received</param>
        private void m_modem_ATCommandReceived(IInboundATCommand atCommand)
        {
            if (atCommand.IsUnsolicited)
            {
                m_logger.LogEvents(new LogDebugEvent(m_comSettings.PortName + " - Ricevuto un unsolicited at command: " + atCommand));

                m_asrUnsolicitedCommands.AsyncStart(OnUnsolicitedCommandReceived, atCommand);
                return;
            }
            else if (m_LastSentCommand != null && m_LastSentCommand.HasResponse() && m_LastSentCommand.IsPossibleResponse(atCommand) == RESPONSE_TYPE.POSITIVE)
            {
                m_logger.LogEvents(new LogDebugEvent(m_comSettings.PortName + " - Ricevuto il comando di cui si attendeva la risposta " + atCommand));

                m_ReceivedResponse = atCommand;
                m_areWaitingForResponse.Set();
            }
            else if (m_LastSentCommand != null && m_LastSentCommand.HasResponse() && m_LastSentCommand.IsPossibleResponse(atCommand) == RESPONSE_TYPE.UNSOLICITED)
            {
                // Pass
            }
            else
            {
                m_logger.LogEvents(new LogDebugEvent(m_comSettings.PortName + " - Ricevuta una risposta non attesa " + atCommand));
            }
        }

        private void SetCallToSmsConvert(bool value)
        {
            if (m_modem != null && m_modem.IsConnected())
            {
                if (SafeSendATCommand(new AT_CLIP(value ? AT_CLIP.CLIP_MODE.CONNECTED_ELSEWHERE : AT_CLIP.CLIP_MODE.NOT_CONNECTED_ELSEWHERE)))
                {
                    m_CallToSms = value;
                }
            }
            else
            {
                m_CallToSms = value;
            }
        }

        private ReceiveSmsMode SetReceiveSmsMode(ReceiveSmsMode mode)
        {
            if (m_modem != null && m_modem.IsConnected())
            {
                switch (mode)
                {
                    case ReceiveSmsMode.STORE_AND_FOWARD:
                        SendATCommand(new AT_CPMS());
                        SendATCommand(new AT_CNMI(AT_CNMI.CNMI_MODE.FORWARD_WHEN_ONLINE,
                            AT_CNMI.CNMI_STORING_RULES.INDICATION_STORE,
                            AT_CNMI.CNMI_BROADCAST_MESSAGE_ROULES.FORWARD_IND_NO_SAVE,
                            AT_CNMI.CNMI_DELIVERY_STATUS.NO_DELIVERY_INDICATION));

                        m_ReceiveSmsMode = ReceiveSmsMode.STORE_AND_FOWARD;
                        break;

                    case ReceiveSmsMode.DIRECT_FOWARD:
                        bool success = SafeSendATCommand(new AT_CNMI(AT_CNMI.CNMI_MODE.FORWARD_WHEN_ONLINE,
                            AT_CNMI.CNMI_STORING_RULES.FORWARD_DIRECTLY,
                            AT_CNMI.CNMI_BROADCAST_MESSAGE_ROULES.FORWARD_IND_NO_SAVE,
                            AT_CNMI.CNMI_DELIVERY_STATUS.NO_DELIVERY_INDICATION));
                        if (!success)
                        {
                            SetReceiveSmsMode(ReceiveSmsMode.STORE_AND_FOWARD);
                        }
                        else m_ReceiveSmsMode = ReceiveSmsMode.DIRECT_FOWARD;
                        break;
                }

                m_logger.LogEvents(new LogDebugEvent("Il modem è stato impostato nella modalità " + m_ReceiveSmsMode, GetType()));
            }
            else
            {
                m_ReceiveSmsMode = mode;
            }
            return m_ReceiveSmsMode;
        }

        /// <summary>
        /// Sends and AT Command to the modem.
        /// </summary>
        /// <param name="atCommand">The command to send</param>
        /// <returns>The command with the response setting</returns>
        private AOutboundATCommand SendATCommand(AOutboundATCommand atCommand)
        {
            if (m_ModemLinkStatus != ModemLinkStatusValues.Connected)
            {
                throw new ModemNotConnectedException(m_comSettings);
            }
            if (!m_modem.IsConnected())
            {
                this.Stop();
                throw new ModemNotConnectedException(m_comSettings);
            }
            lock (m_SendATCommandSync)
            {
                try
                {
                    m_LastSentCommand = atCommand;

                    if (atCommand.HasResponse())
                    {
                        m_modem.Send(atCommand);

                        if (!m_areWaitingForResponse.WaitOne(atCommand.MessageTimeout))
                        {
                            throw new ResponseTimeoutException(atCommand);
                        }
                        if (m_ReceivedResponse is AT_ERROR)
                        {
                            throw new ATErrorReceivedException(atCommand, m_ReceivedResponse);
                        }
                    }
                    else
                    {
                        m_modem.Send(atCommand);
                    }

                    m_LastSentCommand = null;
                }
                catch (Exception ex)
                {
                    m_LastSentCommand = null;
                    throw ex;
                }
            }

            return atCommand;
        }

        private bool SafeSendATCommand(AOutboundATCommand atCommand)
        {
            try
            {
                SendATCommand(atCommand);
                return true;
            }
            catch (Exception ex)
            {
                m_logger.LogEvents(new LogErrorEvent("Errore durante l'esecuzione di un comando del modem: " + atCommand, ex, DateTime.Now, LogEventType.NormalError));
                return false;
            }
        }

        #region RaiseEvents

        /// <summary>
        /// Updates and logs the status of the gateway
        /// </summary>
        private void RaiseStatusChanged(StatusValues statusValues)
        {
            if (statusValues != m_Status)
            {
                m_Status = statusValues;
                m_logger.LogEvents(new LogInformationEvent(string.Format("Modem {0}: {1}.", m_comSettings.PortName, statusValues)));
            }
        }

        /// <summary>
        /// Raise the <see cref="ModemLinkStatusChanged"/> event
        /// </summary>
        private void RaiseLinkStatusChanged(ModemLinkStatusValues modemLinkStatusValues)
        {
            if (modemLinkStatusValues != m_ModemLinkStatus)
            {
                m_ModemLinkStatus = modemLinkStatusValues;
                if (ModemLinkStatusChanged != null)
                    ModemLinkStatusChanged(this, modemLinkStatusValues);
            }
        }

        /// <summary>
        /// Raise the <see cref="NetStatusChanged"/> event
        /// </summary>
        private void RaiseNetworkStatusChanged(NetworkStatusValues networkStatusValues)
        {
            if (networkStatusValues != m_NetworkStatus)
            {
                m_NetworkStatus = networkStatusValues;
                if (NetStatusChanged != null)
                    NetStatusChanged(this, networkStatusValues);
            }
        }

        /// <summary>
        /// Raise the <see cref="ModemStatusChanged"/> event
        /// </summary>
        private void RaiseModemStatusChanged(ModemStatusValues modemStatusValues)
        {
            lock (m_ModemStatusSync)
            {
                if (modemStatusValues != m_ModemStatus)
                {
                    m_ModemStatus = modemStatusValues;
                    if (ModemStatusChanged != null)
                        ModemStatusChanged(this, modemStatusValues);
                }
            }
        }

        private void RaiseUSSDMessage(AT_CUSD aT_CUSD)
        {
            if (USSDMEssageReceived != null)
            {
                USSDMEssageReceived(this, aT_CUSD.Mode, aT_CUSD.Message, aT_CUSD.Encoding);
            }
            m_logger.LogEvents(new LogDebugEvent(m_comSettings.PortName + " - Unstructured supplementary service data message ricevuto: " + aT_CUSD.Message + "."));
        }


        /// <summary>
        /// Convert the <see cref="InboundMessage"/> received from the modem into an <see cref="EntitySms"/> instance and raises the event <see cref="SmsReceived"/>
        /// </summary>
        private void RaiseSmsReceived(InboundMessage _sms)
        {
            EntitySms sms = new EntitySms(_sms.Text,
                            _sms.Date,
                            new PhoneNumber(_sms.Originator, PhoneNumber.CountryNumber.CUSTOM),
                            new PhoneNumber("", PhoneNumber.CountryNumber.CUSTOM),
                            0,
                            EntitySms.TipoSms.In_Entrata);
            sms.Destinatario = m_ModemPhoneNumber;

            m_logger.LogEvents(new LogDebugEvent("Sms ricevuto, esecuzione eventi in corso...", GetType()));
            if (m_ReceiveEnabled && SmsReceived != null)
            {
                SmsReceived(sms);
                m_logger.LogEvents(
                    new LogInformationEvent("Sms ricevuto correttamente.")
                );
            }
        }

        #endregion // RaiseEvents

        private bool CheckModem()
        {
            try
            {
                SendATCommand(new AT_AT());
                RaiseModemStatusChanged(ModemStatusValues.OK);
                return true;
            }
            catch (Exception ex)
            {
                m_logger.LogEvents(new LogErrorEvent("Errore durante il controllo del modem - " + Port.PortName + ".", ex, DateTime.Now, LogEventType.NormalError));
                RaiseModemStatusChanged(ModemStatusValues.KO);
                return false;
            }
        }

        #region Unsolicited At Commands Management

        private void OnUnsolicitedCommandReceived(object UnsolicitedCommand)
        {
            if (UnsolicitedCommand is AT_CREG)
            {
                CREG_Received((AT_CREG)UnsolicitedCommand);
            }
            else if (UnsolicitedCommand is AT_CLIP)
            {
                CLIP_Received((AT_CLIP)UnsolicitedCommand);
            }
            else if (UnsolicitedCommand is AT_CMT)
            {
                CMT_Received((AT_CMT)UnsolicitedCommand);
            }
            else if (UnsolicitedCommand is AT_CMTI)
            {
                CMTI_Received((AT_CMTI)UnsolicitedCommand);
            }
            else if (UnsolicitedCommand is AT_CMGL)
            {
                CMGL_Received((AT_CMGL)UnsolicitedCommand);
            }
            else if (UnsolicitedCommand is AT_CUSD)
            {
                CUSD_Received((AT_CUSD)UnsolicitedCommand);
            }
            else if (UnsolicitedCommand is AT_RING)
            {
                RING_Received((AT_RING)UnsolicitedCommand);
            }
        }

        private void CUSD_Received(AT_CUSD aT_CUSD)
        {
            RaiseUSSDMessage(aT_CUSD);
        }

        private void CMGL_Received(AT_CMGL aT_CMGL)
        {
            foreach (AT_CMGL.ModemResponse response in aT_CMGL.Responses)
            {
                RaiseSmsReceived(response.Sms);
                DeleteMessage(response.Index);
            }
        }

        private void CMTI_Received(AT_CMTI aT_CMTI)
        {
            ReadAllMessage();
        }

        private void CMT_Received(AT_CMT aT_CMT)
        {
            RaiseSmsReceived(aT_CMT.Sms);
        }

        private void CREG_Received(AT_CREG aT_CREG)
        {
            switch (aT_CREG.Status)
            {
                case AT_CREG.NET_STATUS.NOT_REGISTERED:
                    RaiseNetworkStatusChanged(NetworkStatusValues.Unregistered);
                    break;
                case AT_CREG.NET_STATUS.REGISTERED_HOME_NETWORK:
                    RaiseNetworkStatusChanged(NetworkStatusValues.Registered);
                    break;
                case AT_CREG.NET_STATUS.NOT_REGISTERED_SEARCHING_OPERATOR:
                    RaiseNetworkStatusChanged(NetworkStatusValues.Unregistered);
                    break;
                case AT_CREG.NET_STATUS.REGISTRATION_DENIED:
                    RaiseNetworkStatusChanged(NetworkStatusValues.Error);
                    break;
                case AT_CREG.NET_STATUS.UNKNOWN:
                    RaiseNetworkStatusChanged(NetworkStatusValues.Unknown);
                    break;
                case AT_CREG.NET_STATUS.REGISTERED_ROAMING:
                    RaiseNetworkStatusChanged(NetworkStatusValues.Registered);
                    break;
            }
        }

        private void CLIP_Received(AT_CLIP aT_CLIP)
        {
            if (m_athSending) return;
            m_athSending = true;

            if (!SafeSendATCommand(new AT_ATH()))
            {
                m_logger.LogEvents(new LogWarningEvent("Impossibile rifiutare la chiamata."));
            }
            m_athSending = false;

            InboundMessage sms = new InboundMessage(DateTime.Now, aT_CLIP.CallerNumber, m_CallToSmsText, 0, "0");

            RaiseSmsReceived(sms);
        }

        private void RING_Received(AT_RING aT_RING)
        {
            if (m_athSending || m_CallToSms) return;
            m_athSending = true;

            if (!SafeSendATCommand(new AT_ATH()))
            {
                m_logger.LogEvents(new LogWarningEvent("Impossibile rifiutare la chiamata."));
            }
            m_athSending = false;
        }

        #endregion // Unsolicited At Commands Management

        private void DeleteMessage(ushort index)
        {
            SendATCommand(new AT_CMGD(index));
        }

        private static void IncreaseCounter(ref ulong counter)
        {
            if ((counter + 1) > ulong.MaxValue)
            {
                counter = 0;
            }
            else
            {
                counter++;
            }
        }

        private static MobileNetworkOperatorCode GetOperatorNameFromIMSI(string sim_imsi)
        {
            int code;
            if (int.TryParse(sim_imsi.Substring(0, 5), out code))
            {
                return (MobileNetworkOperatorCode)code;
            }
            else
            {
                return MobileNetworkOperatorCode.NoOperator;
            }
        }

        #endregion // Private Methods

        #region ISmsGateway Members

        public bool SendEnabled
        {
            get
            {
                return m_SendEnabled;
            }
            set
            {
                m_SendEnabled = value;
            }
        }

        public UInt64 SmsSent
        {
            get
            {
                return m_SmsSent;
            }
        }
        /// <summary>
        /// Attempt to send the sms to the destination
        /// </summary>
        /// <param name="sms">The <see cref="EntitySms"/> to be sent</param>
        public int SendSms(ref EntitySms sms)
        {
            DateTime startSendTime = DateTime.Now;
            TimeSpan tempoSend;
            int reference = -1;

            lock (this)
            {
                m_logger.LogEvents(new LogDebugEvent(m_comSettings.PortName + " - Invio sms in corso...\r\n" + sms.ToString(), GetType()));

                //Proviamo ad inviare il messaggio
                try
                {
                    if (!m_SendEnabled) throw new SendingNotEnabledException();
                    if (m_ModemStatus != ModemStatusValues.OK) throw new ModemNotReadyException();
                    if (NetworkStatus != NetworkStatusValues.Registered) throw new NoNetworkRegistrationException();
                    if (!m_modem.IsConnected()) throw new ModemNotConnectedException(m_comSettings);
                    if (sms.Destinatario.CompleteNumber == "") throw new CommunicationExceptions.CommunicationException("Il numero del destinatario non è valido");

                    OutboundMessage message = new OutboundMessage(sms.Destinatario.CompleteNumber, sms.Testo);
                    message.FlashSms = sms.FlashSms;
                    RaiseModemStatusChanged(ModemStatusValues.Busy);
                    AT_CMGS command = new AT_CMGS(message);
                    //Invio il comando in due parti
                    SendATCommand(command.GetAT_CMGS_SN());
                    reference = (int)((AT_CMGS_SM)SendATCommand(command.GetAT_CMGS_SM())).MessageReference;
                    sms.Timestamp = DateTime.Now;
                    sms.Mittente = m_ModemPhoneNumber;
                    tempoSend = DateTime.Now - startSendTime;
                    RaiseModemStatusChanged(ModemStatusValues.OK);
                }
                catch (Exception ex)
                {
                    m_logger.LogEvents(new LogNormalErrorEvent(m_comSettings.PortName + " - Errore durante l'invio di un sms: " + ex.Message, ex));
                    sms.Error = ex;
                    CheckModem();
                    if (ex is ATErrorReceivedException && ((AT_ERROR)((ATErrorReceivedException)ex).ErrorReceived).ErrorCode == 42)
                    {
                        throw new NetworkCongestionException(((AT_ERROR)((ATErrorReceivedException)ex).ErrorReceived).ToString(), ex);
                    }
                    throw ex;
                }

                m_logger.LogEvents(
                        new LogInformationEvent(string.Format("{0} - Sms inviato correttamente in {1:N2} sec. ID={2}", 
                            m_comSettings.PortName,
                            tempoSend.TotalMilliseconds / 1000,
                            sms.ID))
                        );

                IncreaseCounter(ref m_SmsSent);

                if (reference >= 0)
                    sms.SentSimID = (byte)reference;
                return reference;
            }
        }

        #endregion

        #region ICloneable Members

        public object Clone()
        {
            return this;
        }

        #endregion
    }
}
