using System.Collections.Generic;
using SmsServer.Communication;

namespace SmsServer.Commander
{
    /// <summary>
    /// Passa ogni sms ricevuto ai commander receiver in ordine di priorità: il MySqlCommander (1)
    /// lo salva e ne imposta l'ID prima che il WebCommanderReceiver (200) lo notifichi.
    /// </summary>
    public class MultipleCommanderReceiver
    {
        private List<ICommanderReceiver> m_receivers = new List<ICommanderReceiver>();

        public void Add(ICommanderReceiver receiver)
        {
            lock (m_receivers)
            {
                m_receivers.Add(receiver);
                m_receivers.Sort(new CommanderReceiverPriorityComparer());
            }
        }

        public void Start()
        {
            foreach (ICommanderReceiver receiver in m_receivers)
                receiver.Start();
        }

        public void Stop()
        {
            foreach (ICommanderReceiver receiver in m_receivers)
                receiver.Stop();
        }

        public void SmsReceived(ref EntitySms sms)
        {
            lock (m_receivers)
            {
                foreach (ICommanderReceiver receiver in m_receivers)
                    receiver.SmsReceived(ref sms);
            }
        }
    }
}
