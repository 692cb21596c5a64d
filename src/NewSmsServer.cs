/*
 * Builds a send-and-receive server from the configuration's gateways, commanders and SIM entries.
 * Sending commanders raise an event that queues a (commander, SMS) pair, and one SmsLoop worker
 * per round-robin sender takes pairs off the queue, sends through the round robin and reports
 * completion or failure to the commander that queued them. A ManualResetEvent gates the workers:
 * it is set only while the queue holds items and the round robin reports OK, and it is recomputed
 * after each enqueue, each failed dequeue and each round-robin status change. Incoming SMS pass
 * from receiver gateways to the multi-commander. A gateway whose modem turns KO while its link is
 * connected is restarted or dropped with an alert mail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LoggingLib;
using DatabaseLib;
using SmsServer.Communication;
using SmsServer.Communication.CommunicationExceptions;
using SmsServer.Commander;
using SmsServer.Configuration.Exceptions;
using SmsServer.Utility;
using SmsServer.Utility.Mail;

namespace SmsServer
{
    public class NewSmsServer
    {
        #region Variabili d'istanza

        /// <summary>
        /// Every worker sends through this round robin, and its ModemStatus decides whether the
        /// send gate may open.
        /// </summary>
        public RoundRobinNewISmsSender m_gwnRR;
        /// <summary>
        /// Holds receivers that had SMS or call receiving enabled when added; Start drops the ones
        /// that fail to start, and RefreshGateway removes and re-adds them.
        /// </summary>
        private List<ISmsReceiver> m_receiverGateways;

        private MultipleCommanderReceiver m_multiCommander;
        private List<ICommanderSender> m_senderCommanders;

        private ILogger m_logger;
        private DBBoundary m_db;

        private List<SmsServer.Configuration.SimSettings> m_sims;

        /// <summary>
        /// Shared by the commander event handlers and the worker threads; every access locks on the
        /// queue itself, and the same lock surrounds every Set and Reset of m_smsToSendEvent so the
        /// event state follows the count.
        /// </summary>
        private Queue<KeyValuePair<ICommanderSender, EntitySms>> m_smsToSendQueue;
        private AsyncRunner m_asrSendLoopThreads;
        /// <summary>
        /// Signaled means workers may try to dequeue; it stays set while items remain, so several
        /// workers can pass at once.
        /// </summary>
        private ManualResetEvent m_smsToSendEvent;
        /// <summary>
        /// Volatile so that workers see Stop's write without taking a lock.
        /// </summary>
        private volatile bool m_smsLoopExit;

        private AlertMail mail;

        #endregion

        public int QueueCount
        {
            get
            {
                // Takes the same lock as the workers, because Queue<T> is read and written from
                // several threads.
                lock (m_smsToSendQueue)
                {
                    return m_smsToSendQueue.Count;
                }
            }
        }

        /// <summary>
        /// config.ReadConfiguration must already have run; otherwise GlobalSettings is null and the
        /// settings lookups here throw.
        /// </summary>
        public NewSmsServer(Configuration.XmlConfigurationReader config)
        {
            m_logger = Configuration.ConfigReader.GetDBLogger(config.GlobalSettings);
            m_db = Configuration.ConfigReader.GetDb(config.GlobalSettings);

            m_sims = Configuration.ConfigReader.GetSims(config.SimConfig);

            m_receiverGateways = new List<ISmsReceiver>();
            m_senderCommanders = new List<ICommanderSender>();
            m_gwnRR = new RoundRobinNewISmsSender(m_logger);
            m_gwnRR.ModemStatusChanged += new StatusChanged(m_gwnRR_ModemStatusChanged);
            m_multiCommander = new MultipleCommanderReceiver();

            m_smsToSendQueue = new Queue<KeyValuePair<ICommanderSender, EntitySms>>();
            m_smsLoopExit = false;
            m_smsToSendEvent = new ManualResetEvent(false);

            foreach (System.Collections.Hashtable gatewayConfig in config.GatewayConfigs)
            {
                AddGateway(gatewayConfig);
            }

            ICommander commander;
            foreach (System.Collections.Hashtable commanderConfig in config.CommanderConfig)
            {
                commander = Configuration.ConfigReader.GetCommander(commanderConfig, m_logger, m_db);
                // A commander that is both receiver and sender goes into both collections, so
                // these two checks are independent.
                if (commander is ICommanderReceiver)
                {
                    m_multiCommander.Add((ICommanderReceiver)commander);
                }
                if (commander is ICommanderSender)
                {
                    ((ICommanderSender)commander).SendSms += new SendSmsDelegate(commander_SendSms);
                    m_senderCommanders.Add((ICommanderSender)commander);
                }
            }

            // All five keys must exist in Settings, since a missing key yields null and ToString
            // throws. Mail is activated only when sender, recipient and SMTP host are non-empty;
            // username and password may be empty.
            mail = new AlertMail(config.GlobalSettings["AlertMailFrom"].ToString(), config.GlobalSettings["AlertMailTo"].ToString(), config.GlobalSettings["AlertMailSmtpHost"].ToString(), config.GlobalSettings["AlertMailSmtpUsername"].ToString(), config.GlobalSettings["AlertMailSmtpPassword"].ToString());
            if (config.GlobalSettings["AlertMailFrom"].ToString() != "" && config.GlobalSettings["AlertMailTo"].ToString() != "" && config.GlobalSettings["AlertMailSmtpHost"].ToString() != "")
            {
                mail.Active();
            }
        }

        /// <summary>
        /// Worker body, one instance per round-robin sender. Each pass blocks on the gate, refuses
        /// to send unless the round robin is OK, dequeues under the lock, sends, and calls
        /// SendComplete with the count returned by the round robin. Known send exceptions are
        /// mapped to a FailureCause and reported back through SendFailed. A pair with a null member
        /// ends this worker for good.
        /// </summary>
        private void SmsLoop(object state)
        {
            while (!m_smsLoopExit)
            {
                EntitySms sms = null;
                ICommanderSender commander = null;
                KeyValuePair<ICommanderSender, EntitySms>? pair = null;

                try
                {


                    // Blocks until CheckSendAvailable or an earlier dequeue leaves the event
                    // signaled.
                    m_smsToSendEvent.WaitOne();

                    // Thrown deliberately so that this case shares the catch below with an
                    // empty-queue dequeue.
                    if (m_gwnRR.ModemStatus != ModemStatusValues.OK)
                        throw new InvalidOperationException();

                    lock (m_smsToSendQueue)
                    {
                        // Queue<T>.Dequeue throws InvalidOperationException when the queue is
                        // empty. That happens when several workers pass the gate for a single
                        // item, and the catch below handles it.
                        pair = m_smsToSendQueue.Dequeue();
                        // Reset inside the lock so that a concurrent commander_SendSms, whose
                        // CheckSendAvailable must wait for this lock, sets the event again after
                        // this Reset.
                        if (m_smsToSendQueue.Count == 0)
                            m_smsToSendEvent.Reset();
                    }
                    
                    sms = pair.Value.Value;
                    commander = pair.Value.Key;

                    if (sms == null || commander == null)
                    {
                        Console.WriteLine("Dequeued null SMS!");
                        break;
                    }

                    Console.WriteLine("SMS dequeued." + sms.ToString().Replace("\n\r", " - "));

                    // The SMS goes by ref, so the instance that reaches SendComplete is whatever
                    // the round robin left in sms.
                    int count = m_gwnRR.SendSms(ref sms);
                    commander.SendComplete(sms, count);

                }
                catch (InvalidOperationException e)
                {
                    // Recomputes the gate: with an empty queue or a round robin that is not OK the
                    // event is reset, so workers block instead of looping on the exception. An SMS
                    // already dequeued failed in the send or in SendComplete, and its commander is
                    // told so.
                    CheckSendAvailable();
                    if (sms != null)
                        commander.SendFailed(sms, FailureCause.Unknown, e);
                    else
                        Console.WriteLine("Impossibile effettuare il dequeue!");
                }
                catch (NoNetworkRegistrationException e)
                {
                    // Network registration and congestion errors are reported as Network causes, a
                    // disconnected modem as Modem, and anything else as Unknown.
                    commander.SendFailed(sms, FailureCause.Network, e);
                }
                catch (ModemNotConnectedException e)
                {
                    commander.SendFailed(sms, FailureCause.Modem, e);
                }
                catch (NetworkCongestionException e)
                {
                    commander.SendFailed(sms, FailureCause.Network, e);
                }
                catch (Exception e)
                {
                    commander.SendFailed(sms, FailureCause.Unknown, e);
                }
            }
        }

        /// <summary>
        /// Example: two queued items with status OK give Set. If the status then turns KO, this
        /// gives Reset, and workers wait until m_gwnRR_ModemStatusChanged calls here again.
        /// </summary>
        private void CheckSendAvailable()
        {
            lock (m_smsToSendQueue)
            {
                if (m_smsToSendQueue.Count > 0 && m_gwnRR.ModemStatus == ModemStatusValues.OK)
                    m_smsToSendEvent.Set();
                else
                    m_smsToSendEvent.Reset();
            }
        }

        /// <summary>
        /// Every gateway gets its three status handlers. It joins the round robin only if sending
        /// is enabled at this moment, and only such modem senders get the USSD handler. It is kept
        /// as a receiver if SMS or call receiving is enabled.
        /// </summary>
        private void AddGateway(object config)
        {
            ISmsGateway gateway = Configuration.ConfigReader.GetGateway(m_logger, (System.Collections.Hashtable)config);
            gateway.ModemLinkStatusChanged += new StatusChanged(gateway_ModemLinkStatusChanged);
            gateway.ModemStatusChanged += new StatusChanged(gateway_ModemStatusChanged);
            gateway.NetStatusChanged += new StatusChanged(gateway_NetStatusChanged);

            if (gateway is ISmsSender && ((ISmsSender)gateway).SendEnabled)
            {
                m_gwnRR.Add((ISmsSender)gateway);
                if (gateway is NewModemSmsGateway)
                {
                    ((NewModemSmsGateway)gateway).USSDMEssageReceived += new Action<object, int, string, int>(gateway_USSDMEssageReceived);
                }
            }
            if (gateway is ISmsReceiver)
            {
                if (((ISmsReceiver)gateway).ReceiveEnabled || ((ISmsReceiver)gateway).ReceiveCallEnabled)
                {
                    m_receiverGateways.Add((ISmsReceiver)gateway);
                    ((ISmsReceiver)gateway).SmsReceived += new SmsReceivedDelegate(gateway_SmsReceived);
                }
            }
        }

        /// <summary>
        /// Only NewModemSmsGateway instances subscribe here, which is why the cast for the port
        /// name holds. The USSD text is logged and mailed.
        /// </summary>
        void gateway_USSDMEssageReceived(object sender, int arg2, string message, int arg4)
        {            
            string port = ((NewModemSmsGateway)sender).Port.PortName;
            m_logger.LogEvents(new LogInformationEvent("Ricevuto messaggio USSD su " + port + ": " + message));
            mail.Send("Information", "Ricevuto messaggio USSD su " + port + ": " + message);
        }

        /// <summary>
        /// Order matters: start the round robin, place check calls, start receivers, launch
        /// workers, push SIM numbers to the started receivers, then start commanders and send the
        /// start-up mail.
        /// </summary>
        public void Start()
        {
            m_gwnRR.Start();

            // Any exception here is swallowed, which skips every check call still pending.
            try
            {
                for (int i = 0; i < m_gwnRR.ActiveModemsCount; i++)
                {
                    ISmsSender gateway = m_gwnRR.GetSender(i);

                    if (gateway is NewModemSmsGateway)
                    {
                        NewModemSmsGateway gatewayModem = (NewModemSmsGateway)gateway;

                        if (gatewayModem.Status == StatusValues.Started)
                        {
                            foreach (SmsServer.Configuration.SimSettings sim in m_sims)
                            {
                                if (gateway.ModemID == sim.ID)
                                {
                                    // A started modem gateway whose ModemID matches a SIM ID calls
                                    // each number in that SIM's CheckCallNumbers.
                                    if (sim.CheckCallNumbers != "")
                                    {
                                        // "a,b" gives MakeCall("a") then MakeCall("b"). Pieces are
                                        // not trimmed, so "a, b" dials " b".
                                        foreach (string number in sim.CheckCallNumbers.Split(','))
                                        {
                                            gatewayModem.MakeCall(number);
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception)
            { }

            int gwRPos;
            ISmsReceiver gwR;
            for (gwRPos = 0; gwRPos < m_receiverGateways.Count; gwRPos++)
            {
                gwR = m_receiverGateways[gwRPos];

                try
                {
                    gwR.Start();
                }
                catch (Exception e)
                {
                    m_logger.LogEvents(new LogNormalErrorEvent("Impossibile avviare il seguente gateway receiver " + gwR.ToString() + " - " + (gwR as NewModemSmsGateway)?.Port.PortName, e));
                    m_receiverGateways.Remove(gwR);
                    // Remove shifts later items down, and this step makes up for it. Example: a
                    // failure at index 1 of 3 sets gwRPos to 0, and the loop increment revisits
                    // index 1, which now holds the former index 2.
                    gwRPos--;
                    mail.Send("Impossibile avviare il seguente gateway receiver " + gwR.ToString() + " - " + (gwR as NewModemSmsGateway)?.Port.PortName);
                }
            }

            // Cleared again so that a Start after Stop runs the workers.
            m_smsLoopExit = false;
            m_asrSendLoopThreads = new AsyncRunner();

            // The number of workers is fixed by m_gwnRR.Count at this point; later Add or Remove
            // calls do not change it.
            for (int i = 0; i < m_gwnRR.Count; i++)
            {
                m_asrSendLoopThreads.AsyncStart(new AsyncRunner.OneParamFunction(SmsLoop), new object());
            }

            // Only gateways with Started status are updated, so this has to run after the
            // receivers are started.
            UpdateTelephoneNumber(m_receiverGateways);


            m_multiCommander.Start();

            foreach (ICommanderSender commander in m_senderCommanders)
            {
                commander.Start();
            }

            mail.Send("Information", "Servizio avviato");
        }

        /// <summary>
        /// Stops the round robin first, then raises the exit flag and waits two seconds so that
        /// workers reach the top of their loop before the runner is disposed.
        /// </summary>
        public void Stop()
        {
            m_gwnRR.Stop();

            m_smsLoopExit = true;
            Thread.Sleep(2000);
            m_asrSendLoopThreads.Dispose();

            foreach (ISmsReceiver gw in m_receiverGateways)
            {
                gw.Stop();
            }
            
            m_multiCommander.Stop();
            foreach (ICommanderSender commander in m_senderCommanders)
            {
                commander.Stop();
            }
        }

        /// <summary>
        /// For every SIM and gateway pair with a matching non-empty ModemID and Started status,
        /// copies the SIM number into the gateway. A modem gateway gets CallToSms with the SIM's
        /// CallService text only when call receiving is enabled and the text is non-empty;
        /// otherwise CallToSms is turned off.
        /// </summary>
        private void UpdateTelephoneNumber(System.Collections.IEnumerable gatewayCollection)
        {
            foreach (SmsServer.Configuration.SimSettings sim in m_sims)
            {
                foreach (ISmsGateway gateway in gatewayCollection)
                {
                    if (gateway.Status == StatusValues.Started)
                    {
                        if (gateway.ModemID != "")
                        {
                            if (gateway.ModemID == sim.ID)
                            {
                                gateway.ModemPhoneNumber = sim.Number;
                                //a questo punto si possono gestire le check notifies e callToSms

                                if (gateway is NewModemSmsGateway)
                                {
                                    if (((ISmsReceiver)gateway).ReceiveCallEnabled && sim.CallService != "")
                                    {
                                        ((NewModemSmsGateway)gateway).CallToSms = true;
                                        ((NewModemSmsGateway)gateway).CallToSmsText = sim.CallService;
                                    }
                                    else
                                    {
                                        ((NewModemSmsGateway)gateway).CallToSms = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void commander_SendSms(ICommanderSender sender, EntitySms sms)
        {
            // A null SMS or sender throws back into the commander that raised the event, and
            // nothing is queued.
            if (sms == null || sender == null) throw new Exception();
            lock (m_smsToSendQueue)
            {
                m_smsToSendQueue.Enqueue(new KeyValuePair<ICommanderSender, EntitySms>(sender, sms));
            }
            // Called after the lock is released, because CheckSendAvailable takes the lock itself.
            CheckSendAvailable();
        }

        private void gateway_SmsReceived(EntitySms sms)
        {
            m_logger.LogEvents(new LogInformationEvent("Messaggio in ricezione: " + sms.Mittente + " - " + sms.Testo));
            // Passed by ref, so the commanders may replace the instance.
            m_multiCommander.SmsReceived(ref sms);
        }

        private void gateway_NetStatusChanged(object sender, object status)
        {
            // Events raised by the round robin itself are ignored. A gateway's own network change
            // only toggles SendEnabled, and its round-robin membership stays as it is.
            if (sender is ISmsSender && !(sender is RoundRobinNewISmsSender))
            {
                switch ((NetworkStatusValues)status)
                {
                    case NetworkStatusValues.Registered:
                        ((ISmsSender)sender).SendEnabled = true;
                        m_logger.LogEvents(new LogInformationEvent("Il gateway " + sender.ToString() + " - " + ((NewModemSmsGateway)sender).Port.PortName + " è registrato alla rete ed è stato abilitato"));
                        break;
                    case NetworkStatusValues.Unregistered:
                        ((ISmsSender)sender).SendEnabled = false;
                        m_logger.LogEvents(new LogWarningEvent("Il gateway " + sender.ToString() + " - " + ((NewModemSmsGateway)sender).Port.PortName + " non è registrato alla rete ed è stato disabilitato"));
                        break;
                }
            }
        }

        private void gateway_ModemStatusChanged(object sender, object status)
        {
            ISmsGateway gateway = (ISmsGateway)sender;

            // Only the transition to KO with the link still connected triggers a restart; every
            // other combination is ignored.
            if ((ModemStatusValues)status == ModemStatusValues.KO && gateway.ModemLinkStatus == ModemLinkStatusValues.Connected)
            {
                m_logger.LogEvents(new LogNormalErrorEvent("Il gateway " + sender.ToString() + " - " + ((NewModemSmsGateway)sender).Port.PortName + " è morto."));
                if (RefreshGateway(ref gateway))
                {
                    m_logger.LogEvents(new LogInformationEvent("Il gateway " + gateway.ToString() + " - " + ((NewModemSmsGateway)sender).Port.PortName + " è stato riavviato correttamente in seguito alla morte."));
                }
                else
                {
                    m_logger.LogEvents(new LogFatalErrorEvent("Il gateway " + sender.ToString() + " - " + ((NewModemSmsGateway)sender).Port.PortName + " non è più funzionante ed è stato eliminato."));
                    mail.Send("Il gateway " + sender.ToString() + " - " + ((NewModemSmsGateway)sender).Port.PortName + " non è più funzionante ed è stato eliminato.");
                }
            }
        }

        private void gateway_ModemLinkStatusChanged(object sender, object status)
        {
        }

        /// <summary>
        /// Every round-robin status change recomputes the send gate. A started round robin with no
        /// active modem is logged as fatal and mailed.
        /// </summary>
        private void m_gwnRR_ModemStatusChanged(object sender, object status)
        {
            m_logger.LogEvents(new LogDebugEvent("Round robin status changed: " + status));

            CheckSendAvailable();

            if (m_gwnRR.Status == StatusValues.Started && m_gwnRR.ActiveModemsCount == 0)
            {
                m_logger.LogEvents(new LogFatalErrorEvent("Nessun gatway attivo per l'invio", new NoGatewayAvailableException()));
                mail.Send("Nessun gatway attivo per l'invio");
            }
        }

        /// <summary>
        /// Returns true if at least one restart succeeded. Example: a gateway that is both sender
        /// and receiver is removed from the round robin, restarted once, and re-added to both
        /// collections. If the sender restart fails, it returns false at once and leaves the
        /// receiver list untouched. A gateway found in neither collection returns false.
        /// </summary>
        private bool RefreshGateway(ref ISmsGateway gateway)
        {
            bool restartedOut = false;
            bool restartedIn = false;

            // Keeps the original reference, because RestartGateway takes the gateway by ref and
            // the receiver test should use the gateway as it was.
            ISmsGateway MyGateway = gateway;

            if (gateway is ISmsSender)
            {
                if (m_gwnRR.Contains((ISmsSender)gateway))
                {
                    m_gwnRR.Remove((ISmsSender)gateway);

                    restartedOut = RestartGateway(ref gateway);

                    if (restartedOut)
                    {
                        m_gwnRR.Add((ISmsSender)gateway);
                    }
                    else
                    {
                        return restartedOut;
                    }
                }
            }

            if (MyGateway is ISmsReceiver)
            {
                if (m_receiverGateways.Contains((ISmsReceiver)MyGateway))
                {
                    m_receiverGateways.Remove((ISmsReceiver)gateway);

                    
                    // Skips a second restart when the sender branch already restarted this
                    // gateway.
                    if (!restartedOut)
                    {
                        restartedIn = RestartGateway(ref gateway);
                    }
                    //se il gateway è già stato riavviato allora questo if viene saltato, altrimenti riavvio!

                    if (restartedOut || restartedIn)
                    {
                        m_receiverGateways.Add((ISmsReceiver)gateway);
                    }
                }
            }
            
            if (restartedOut == false && restartedIn == false)
            {
                return restartedIn;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Stops the gateway, waits ten seconds and starts it again, which blocks the calling event
        /// thread for that time. Any exception from Stop or Start is logged and mailed, and the
        /// result is false.
        /// </summary>
        private bool RestartGateway(ref ISmsGateway gateway)
        {
            bool result;

            try
            {
                m_logger.LogEvents(new LogInformationEvent("Riavvio del gateway " + gateway.ToString() + " in corso ..."));
                gateway.Stop();
                System.Threading.Thread.Sleep(10000);
                gateway.Start();
                m_logger.LogEvents(new LogInformationEvent("Il gateway " + gateway.ToString() + " è stato riavviato"));
                result = true;
            }
            catch (Exception e)
            {
                m_logger.LogEvents(new LogNormalErrorEvent("Il gateway " + gateway.ToString() + " - " + ((NewModemSmsGateway)gateway).Port.PortName + " non è funzionante e non è stato possibile riavviarlo"));
                mail.Send("Il gateway " + gateway.ToString() + " - " + ((NewModemSmsGateway)gateway).Port.PortName + " non è funzionante e non è stato possibile riavviarlo");
                result = false;
            }

            return result;
        }
    }
}
