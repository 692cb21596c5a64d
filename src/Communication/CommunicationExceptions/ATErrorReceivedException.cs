/*
 * Carries a modem error reply together with the AT command that provoked it, so a catcher can
 * inspect both objects through CommandSent and ErrorReceived, while the base message already holds
 * their text.
 */
using System;
using ATSerialModem.ATCommands;

namespace SmsServer.Communication.CommunicationExceptions
{
    [Serializable]
    public class ATErrorReceivedException : CommunicationException
    {
        #region Properties
        private AOutboundATCommand m_CommandSent;
        private IInboundATCommand m_ErrorReceived;
        public AOutboundATCommand CommandSent
        {
            get { return m_CommandSent; }
            private set { m_CommandSent = value; }
        }

        public IInboundATCommand ErrorReceived
        {
            get { return m_ErrorReceived; }
            private set { m_ErrorReceived = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Both arguments are turned into text in the base initializer, before either property is
        /// set; the message puts the error first and the request second.
        /// </summary>
        public ATErrorReceivedException(AOutboundATCommand requestAtCommand, IInboundATCommand errorAtCommand)
            : base("Il modem ha restituito il seguente errore: " + errorAtCommand.ToString()+ "\ndurante la richiesta: " + requestAtCommand.ToString())
        {
            CommandSent = requestAtCommand;
            ErrorReceived = errorAtCommand;
        }
        #endregion
    }
}
