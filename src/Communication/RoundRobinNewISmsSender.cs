/*
 * Spreads outgoing SMS over a pool of ISmsSender gateways: working ones sit in a whitelist, failed
 * ones in a blacklist, and each send uses the first whitelisted gateway after sorting. Start runs
 * every gateway's Start on its own AsyncRunner thread and polls a counter that the runner's
 * completion and error handlers decrement; a gateway whose start fails is blacklisted. Once
 * running, a timer retries blacklisted gateways every five seconds, and member status events drive
 * CheckModemStatus, which folds member states into the pool's own status and events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ATSerialModem;
using DatabaseLib;
using LoggingLib;
using LoggingLib.Dummy;
using SmsServer.Communication.CommunicationExceptions;
using SmsServer.Utility;

namespace SmsServer.Communication
{
    public class RoundRobinNewISmsSender : ISmsSender, ISmsGateway, IDisposable, ICloneable
    {
        /// <summary>
        /// Milliseconds before the first blacklist retry and between later retries.
        /// </summary>
        private const int BLACKLIST_TIMEOUT = 5000;

        /// <summary>
        /// Sorts the best candidate first: ready gateways (modem OK and network Registered) before
        /// OK-only ones before the rest, and within the same state the one with fewer SmsSent.
        /// </summary>
        private class SmsSenderUsageComparer : IComparer<ISmsSender>
        {
            private MobileNetworkOperatorCode m_network_operator;

            public SmsSenderUsageComparer(MobileNetworkOperatorCode network_operator = MobileNetworkOperatorCode.NoOperator)
            {
                m_network_operator = network_operator;
            }

            /// <summary>
            /// The operator branch applies only when an operator is given and both are
            /// NewModemSmsGateway instances; it also prefers a ready gateway whose SIM belongs to
            /// that operator. Ties on SmsSent use an unsigned difference that wraps, and the
            /// unchecked int cast keeps its low 32 bits, so 4 - 10 still returns -6 while the
            /// counts differ by less than 2^31.
            /// </summary>
            public int Compare(ISmsSender x, ISmsSender y)
            {
                if (m_network_operator != MobileNetworkOperatorCode.NoOperator && x is NewModemSmsGateway && y is NewModemSmsGateway)
                {
                    NewModemSmsGateway gateX = (NewModemSmsGateway) x;
                    NewModemSmsGateway gateY = (NewModemSmsGateway) y;
                    if (x.ModemStatus == y.ModemStatus && x.NetworkStatus == y.NetworkStatus && gateX.SIMOperator == gateY.SIMOperator)
                    {
                        return (int) (x.SmsSent - y.SmsSent);
                    }

                    if (x.ModemStatus == ModemStatusValues.OK && x.NetworkStatus == NetworkStatusValues.Registered && gateX.SIMOperator == m_network_operator)
                    {
                        return -1;
                    }
                    if (y.ModemStatus == ModemStatusValues.OK && y.NetworkStatus == NetworkStatusValues.Registered && gateY.SIMOperator == m_network_operator)
                    {
                        return 1;
                    }
                    if (x.ModemStatus == ModemStatusValues.OK)
                    {
                        return -1;
                    }
                    if (y.ModemStatus == ModemStatusValues.OK)
                    {
                        return 1;
                    }

                    return 0;
                }

                // Example: x OK/Registered with 10 sent and y OK/Registered with 4 sent gives 6,
                // so y sorts first; x OK/Unregistered against y KO/Unknown reaches the OK-only
                // rule and returns -1.
                if (x.ModemStatus == y.ModemStatus && x.NetworkStatus == y.NetworkStatus)
                {
                    return (int) (x.SmsSent - y.SmsSent);
                }
                if (x.ModemStatus == ModemStatusValues.OK && x.NetworkStatus == NetworkStatusValues.Registered)
                {
                    return -1;
                }
                if (y.ModemStatus == ModemStatusValues.OK && y.NetworkStatus == NetworkStatusValues.Registered)
                {
                    return 1;
                }
                if (x.ModemStatus == ModemStatusValues.OK)
                {
                    return -1;
                }
                if (y.ModemStatus == ModemStatusValues.OK)
                {
                    return 1;
                }

                return 0;
            }
        }

        #region Private Members
        private bool m_SendEnabled;
        private ulong m_SmsSent;
        private volatile StatusValues m_status;
        private List<ISmsSender> m_WhiteList;
        private List<ISmsSender> m_BlackList;
        private Timer m_BlackListTimer;
        private ILogger m_Logger;
        private volatile ModemStatusValues m_RrStatus;
        private volatile NetworkStatusValues m_RrNetworkStatus;
        private AsyncRunner m_asrModemsStart;
        /// <summary>
        /// Gateway starts still outstanding during Start; the runner handlers decrement it only
        /// while Status is Starting.
        /// </summary>
        private Int32 m_modems_to_start = 0;
        #endregion

        #region Initialization
        public RoundRobinNewISmsSender()
            : this(new DummyLogger())
        {
        }

        public RoundRobinNewISmsSender(ILogger logger)
        {
            m_SendEnabled = true;
            m_status = StatusValues.Stopped;
            m_RrStatus = ModemStatusValues.Unknown;
            m_RrNetworkStatus = NetworkStatusValues.Unregistered;
            m_SmsSent = 0;
            m_WhiteList = new List<ISmsSender>();
            m_BlackList = new List<ISmsSender>();
            // Created disarmed; Start arms it once the pool is up, and Stop disarms it.
            m_BlackListTimer = new Timer(BlackListCheck, null, Timeout.Infinite, Timeout.Infinite);
            m_Logger = logger;
            m_asrModemsStart = new AsyncRunner();
            m_asrModemsStart.ActionComplete += new Action<object>(m_asrModemsStart_ActionComplete);
            m_asrModemsStart.ErrorReceived += new Action<object, Exception>(m_asrModemsStart_ErrorReceived);
        }

        /// <summary>
        /// The runner reports the function argument as sender, which is the gateway passed to
        /// StartModem, so the cast yields the gateway whose start threw. This runner is built
        /// without a timeout, so its timer never aborts a start.
        /// </summary>
        void m_asrModemsStart_ErrorReceived(object sender, Exception arg2)
        {
            if (Status == StatusValues.Starting)
            {
                Interlocked.Decrement(ref m_modems_to_start);
            }
            SwitchToBlacklist((ISmsSender)sender);
        }

        void m_asrModemsStart_ActionComplete(object obj)
        {
            if (Status == StatusValues.Starting)
            {
                Interlocked.Decrement(ref m_modems_to_start);
            }
        }

        /// <summary>
        /// Runs on a timer thread and holds the blacklist lock for the whole pass, so
        /// SwitchToBlacklist and RemoveGateway wait until it ends. With an empty blacklist it
        /// returns and the periodic timer keeps running; otherwise the timer is paused while each
        /// gateway is retried, so a slow pass can't overlap the next tick.
        /// </summary>
        private void BlackListCheck(object state)
        {
            lock (m_BlackList)
            {
                if (m_BlackList.Count == 0)
                    return;
                m_BlackListTimer.Change(Timeout.Infinite, Timeout.Infinite);
                for (int i = 0; i < m_BlackList.Count; i++)
                {
                    ISmsSender modem = m_BlackList[i];
                    //avvia connessione
                    try
                    {
                        modem.Start();
                        // Removing shifts later entries down one place, so the index steps back to
                        // visit the element that moved into slot i.
                        m_BlackList.Remove(modem);
                        i--;
                        // Takes the whitelist lock while the blacklist lock is held, the same
                        // order RemoveGateway uses, and subscribes the gateway's events again.
                        AddGateway(modem);
                        CheckModemStatus();
                        m_Logger.LogEvents(new LogInformationEvent("Il gateway " + modem.ModemID + " è stato spostato nella whitelist"));
                    }
                    catch (Exception)
                    {
                        // A gateway that fails to start is stopped and stays in the blacklist for
                        // the next pass; errors from Stop are swallowed.
                        try
                        {
                            modem.Stop();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            // Rearms only if the pool is still Started, so a Stop during the pass leaves the timer
            // off.
            if (m_status == StatusValues.Started)
                m_BlackListTimer.Change(BLACKLIST_TIMEOUT, BLACKLIST_TIMEOUT);
        }

        /// <summary>
        /// Unsubscribes the gateway and removes it from whichever list holds it, stops it while
        /// ignoring errors, then adds it to the blacklist. The sender must be a NewModemSmsGateway,
        /// because the log message reads its port through a cast.
        /// </summary>
        protected void SwitchToBlacklist(ISmsSender sender)
        {
            RemoveGateway(sender);
            try
            {
                sender.Stop();
            }
            catch (Exception)
            {
            }
            lock (m_BlackList)
            {
                m_BlackList.Add(sender);
            }
            m_Logger.LogEvents(
                new LogWarningEvent("Il gateway " + sender.ModemID + " - " +
                                    ((NewModemSmsGateway) sender).Port.PortName + " è stato spostato in blacklist"));
        }

        /// <summary>
        /// Reports are ignored unless the pool is Started; during Start the aggregate is computed
        /// once, after all gateways have reported.
        /// </summary>
        void sender_NetStatusChanged(object sender, object status)
        {
            Console.WriteLine(string.Format("Modem {0} - status {1}", ((NewModemSmsGateway) sender).ModemID, status.ToString()));
            if (Status != StatusValues.Started)
            {
                return;
            }

            CheckModemStatus();

            return;
        }

        void sender_ModemStatusChanged(object sender, object status)
        {
            Console.WriteLine(string.Format("Modem {0} - status {1}", ((NewModemSmsGateway)sender).ModemID, status.ToString()));
            if (Status != StatusValues.Started)
            {
                return;
            }
            //controlliamo l'errore
            if (((ModemStatusValues)status) == ModemStatusValues.KO || ((ModemStatusValues)status) == ModemStatusValues.Unknown)
            {
                // A KO or Unknown report from a whitelisted gateway blacklists it, and the
                // aggregate below is then recomputed without it.
                if (m_WhiteList.Contains((ISmsSender)sender))
                {
                    SwitchToBlacklist((ISmsSender)sender);
                }
            }
            CheckModemStatus();
        }

        /// <summary>
        /// Returns at the first whitelisted gateway that is OK and Registered, raising
        /// OK/Registered. Otherwise the modem result is the state of the last gateway seen that was
        /// OK or Busy, or KO if only KO gateways were seen, and OK is then demoted to Busy. The
        /// pool therefore reports OK only when some gateway can send now. Example:
        /// [OK/Unregistered, KO/Error] records OK and Unregistered, ignores KO, lets Error replace
        /// Unregistered, and ends as Busy/Error; an empty whitelist gives Unknown/Unknown.
        /// </summary>
        private void CheckModemStatus()
        {
            ModemStatusValues likelyStatus = ModemStatusValues.Unknown;
            NetworkStatusValues networkStatus = NetworkStatusValues.Unknown;
            lock (m_WhiteList)
            {
                foreach (ISmsSender ssender in m_WhiteList)
                {
                    switch (ssender.ModemStatus)
                    {
                        case ModemStatusValues.OK:
                            if (ssender.NetworkStatus == NetworkStatusValues.Registered)
                            {
                                RaiseModemStatusChanged(ModemStatusValues.OK);
                                RaiseNetworkStatusChanged(NetworkStatusValues.Registered);
                                return;
                            }
                            likelyStatus = ModemStatusValues.OK;
                            break;

                        case ModemStatusValues.Busy:
                            likelyStatus = ModemStatusValues.Busy;
                            break;

                        case ModemStatusValues.KO:
                            if (likelyStatus == ModemStatusValues.Unknown)
                            {
                                likelyStatus = ModemStatusValues.KO;
                            }
                            break;
                        case ModemStatusValues.Unknown:
                        case ModemStatusValues.NoSim:
                        default:
                            break;
                    }

                    // Unregistered is taken as soon as it is seen, and Error replaces it only
                    // after an Unregistered was recorded, so Error alone leaves Unknown. The outer
                    // test means the Registered case is never reached.
                    if (ssender.NetworkStatus != NetworkStatusValues.Registered && networkStatus != NetworkStatusValues.Registered)
                    {
                        switch (ssender.NetworkStatus)
                        {
                            case NetworkStatusValues.Registered:
                            case NetworkStatusValues.Unknown:
                                continue;
                            case NetworkStatusValues.Unregistered:
                                networkStatus = ssender.NetworkStatus;
                                break;
                            case NetworkStatusValues.Error:
                                if (networkStatus == NetworkStatusValues.Unregistered)
                                {
                                    networkStatus = ssender.NetworkStatus;
                                }
                                break;
                        }
                    }
                }
            }
            if (likelyStatus == ModemStatusValues.OK)
            {
                likelyStatus = ModemStatusValues.Busy;
            }
            RaiseModemStatusChanged(likelyStatus);
            RaiseNetworkStatusChanged(networkStatus);
        }


        void sender_ModemLinkStatusChanged(object sender, object status)
        {
            return;
        }
        #endregion

        #region Properties
        public List<ISmsSender> WhiteList
        {
            get { return m_WhiteList; }
        }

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

        public ulong SmsSent
        {
            get { return m_SmsSent; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// The checks run cheapest first: the send flag, a non-empty whitelist, then the aggregate
        /// ModemStatus, which is OK only if CheckModemStatus last found a ready gateway. The
        /// counter is incremented only after the gateway returns without throwing.
        /// </summary>
        public int SendSms(ref EntitySms sms)
        {
            if (!m_SendEnabled)
            {
                throw new NoGatewayAvailableException("Send is disabled!");
            }
            if (m_WhiteList.Count < 1)
            {
                throw new NoGatewayAvailableException("No available gateway.");
            }
            
            if (ModemStatus != ModemStatusValues.OK)
            {
                throw new ModemNotReadyException();
            }

            ISmsSender Gateway;
            lock (m_WhiteList)
            {
                // Sorting under the whitelist lock reorders the shared list in place, so index 0
                // is the least-used ready gateway; with no operator the comparer applies its
                // general rules.
                m_WhiteList.Sort(new SmsSenderUsageComparer(MobileNetworkOperatorCode.NoOperator));
                Gateway = m_WhiteList[0];
            }

            // The aggregate can be stale, so the chosen gateway is checked again; if no gateway is
            // ready the send fails here even when ModemStatus says OK.
            if (Gateway.ModemStatus != ModemStatusValues.OK ||
                Gateway.NetworkStatus != NetworkStatusValues.Registered)
            {
                throw new NoGatewayAvailableException("No available gateway.");
            }

            try
            {
                int ret = Gateway.SendSms(ref sms);
                m_SmsSent++;
                return ret;
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Events
        public event StatusChanged NetStatusChanged;
        public event StatusChanged ModemLinkStatusChanged;
        public event StatusChanged ModemStatusChanged;
        #endregion

        #region Interface Properties
        /// <summary>
        /// Fixed values; the pool's tracked network state is published only through
        /// NetStatusChanged.
        /// </summary>
        public NetworkStatusValues NetworkStatus
        {
            get { return NetworkStatusValues.Registered; }
        }

        public ModemLinkStatusValues ModemLinkStatus
        {
            get { return ModemLinkStatusValues.Connected; }
        }

        public ModemStatusValues ModemStatus
        {
            get { return m_RrStatus; }
        }

        public StatusValues Status
        {
            get { return m_status; }
        }

        public string ModemID
        {
            get { throw new NotImplementedException(); }
        }

        public PhoneNumber ModemPhoneNumber
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        #endregion

        #region Interface Methods
        /// <summary>
        /// Blocks the caller until every gateway's start has completed or failed, polling every 500
        /// ms. Member status events are ignored while Starting, so the aggregate is computed
        /// explicitly once all reports are in.
        /// </summary>
        public void Start()
        {
            RaiseStatusChanged(StatusValues.Starting);
            try
            {
                //una copia: un modem che fallisce subito esce dalla whitelist durante il ciclo
                ISmsSender[] modems = m_WhiteList.ToArray();
                // Set before any start is launched; otherwise an early decrement would be
                // overwritten and the wait below would never end.
                m_modems_to_start = modems.Length;

                for (int i=0; i < modems.Length; i++)
                {
                    m_asrModemsStart.AsyncStart(StartModem, modems[i]);
                }

                while (m_modems_to_start > 0)
                {
                    //giochiamo con l'altro thread
                    Thread.Sleep(500);
                }

                CheckModemStatus();
                // OK here means at least one gateway is ready; otherwise Stop stops the members of
                // both lists and leaves the pool Stopped.
                if (ModemStatus == ModemStatusValues.OK)
                {
                    //lancia il thread check blacklist
                    m_BlackListTimer.Change(BLACKLIST_TIMEOUT, BLACKLIST_TIMEOUT);
                    RaiseStatusChanged(StatusValues.Started);
                }
                else
                {
                    //non c'erano modem disponibili
                    this.Stop();
                    return;
                }
            }
            catch(ThreadAbortException te)
            {
                // An abort of the starting thread leaves the pool Stopped before the exception
                // continues up.
                RaiseStatusChanged(StatusValues.Stopped);
                throw te;
            }
        }

        /// <summary>
        /// Members stay in their lists. The first member whose Stop throws ends the loop and the
        /// rest are not stopped, but the pool still reports Unknown/Stopped before rethrowing.
        /// </summary>
        public void Stop()
        {
            RaiseStatusChanged(StatusValues.Stopping);
            m_BlackListTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                for (int i = 0; i < m_WhiteList.Count;i++)
                {
                    m_WhiteList[i].Stop();
                }
                for (int i = 0; i < m_BlackList.Count; i++)
                {
                    m_BlackList[i].Stop();
                }
            }
            catch (Exception excStop)
            {
                RaiseModemStatusChanged(ModemStatusValues.Unknown);
                RaiseStatusChanged(StatusValues.Stopped);
                throw excStop;
            }

            RaiseModemStatusChanged(ModemStatusValues.Unknown);
            RaiseStatusChanged(StatusValues.Stopped);
        }

        /// <summary>
        /// Runs on a runner thread; any exception reaches AsyncRunner, which raises ErrorReceived
        /// with this gateway.
        /// </summary>
        private void StartModem(object modem)
        {
            try
            {
                ISmsSender md = (ISmsSender) modem;
                md.Start();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Helpers to raise events
        /// <summary>
        /// Only stores the state; no event is raised for the pool status.
        /// </summary>
        private void RaiseStatusChanged(StatusValues statusValues)
        {
            if (m_status != statusValues)
            {
                m_status = statusValues;
            }
        }

        private void RaiseModemStatusChanged(ModemStatusValues newState)
        {
            if (m_RrStatus != newState)
            {
                m_RrStatus = newState;
                if (ModemStatusChanged != null)
                    ModemStatusChanged(this, newState);
            }
        }

        private void RaiseNetworkStatusChanged(NetworkStatusValues lastNetState)
        {
            if (m_RrNetworkStatus != lastNetState)
            {
                m_RrNetworkStatus = lastNetState;
                if (NetStatusChanged != null)
                    NetStatusChanged(this, lastNetState);
            }
        }
        #endregion

        #region ICloneable Members

        public void Dispose()
        {
            throw new NotImplementedException();
        }

        public object Clone()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region ICollection<ISmsSender> Members

        /// <summary>
        /// Gateways may be added only while both the pool and the new gateway are Stopped.
        /// </summary>
        public void Add(ISmsSender item)
        {
            if (Status != StatusValues.Stopped || item.Status != StatusValues.Stopped)
            {
                throw new CommunicationException("Impossibile aggiungere gateway quando il round robin è avviato.");
            }

            AddGateway(item);

            m_Logger.LogEvents(new LogDebugEvent("Aggiunto nuovo sms gateway:" + item.ToString()));

            return;
        }

        /// <summary>
        /// A gateway already in the whitelist is ignored, so its handlers are never subscribed
        /// twice.
        /// </summary>
        private void AddGateway(ISmsSender item)
        {
            lock (m_WhiteList)
            {
                if (m_WhiteList.Contains(item))
                {
                    return;
                }
                m_WhiteList.Add(item);

                item.ModemLinkStatusChanged += new StatusChanged(sender_ModemLinkStatusChanged);
                item.ModemStatusChanged += new StatusChanged(sender_ModemStatusChanged);
                item.NetStatusChanged += new StatusChanged(sender_NetStatusChanged);
            }
        }

        /// <summary>
        /// Only whitelisted gateways are unsubscribed and removed; blacklisted ones stay, so Count
        /// can remain above zero.
        /// </summary>
        public void Clear()
        {
            foreach (ISmsSender item in m_WhiteList.ToArray())
            {
                RemoveGateway(item);
            }

            lock (m_WhiteList)
            {
                m_WhiteList.Clear();
            }

            m_Logger.LogEvents(new LogDebugEvent("Svuotata la lista gateway."));

            return;
        }

        /// <summary>
        /// Handlers are detached first, so a removed gateway no longer drives the pool's status.
        /// The || stops at the first list that held the item, and the result is false if neither
        /// list did.
        /// </summary>
        private bool RemoveGateway(ISmsSender item)
        {
            try
            {
                item.ModemLinkStatusChanged -= sender_ModemLinkStatusChanged;
                item.ModemStatusChanged -= sender_ModemStatusChanged;
                item.NetStatusChanged -= sender_NetStatusChanged;
            }
            catch (Exception)
            {
            }

            bool result;
            //stesso ordine di BlackListCheck, che aggiunge alla whitelist tenendo la blacklist
            lock (m_BlackList)
            {
                lock(m_WhiteList)
                {
                    result = (m_WhiteList.Remove(item) || m_BlackList.Remove(item));
                }
            }

            return result;
        }

        public bool Contains(ISmsSender item)
        {
            return (m_WhiteList.Contains(item) || m_BlackList.Contains(item));
        }

        public int Count
        {
            get { return (m_WhiteList.Count + m_BlackList.Count); }
        }

        public int ActiveModemsCount
        {
            get { return m_WhiteList.Count; }
        }

        /// <summary>
        /// Indexes the whitelist first, then the blacklist: with 3 whitelisted and 2 blacklisted
        /// gateways, index 4 returns blacklist entry 1 and index 5 throws. Whitelist order changes
        /// with every send.
        /// </summary>
        public ISmsSender GetSender(int i)
        {
            if (i > (Count - 1) || i < 0)
            {
                throw new IndexOutOfRangeException();
            }
            if (i < m_WhiteList.Count)
            {
                return m_WhiteList[i];
            }
            else
            {
                return m_BlackList[i - m_WhiteList.Count];
            }
        }

        public bool Remove(ISmsSender item)
        {
            return RemoveGateway(item);
        }

        #endregion

    }
}
