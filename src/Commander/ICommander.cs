/*
 * Defines the contracts between the SMS server and its commanders, the components that supply
 * messages to send and store messages received. A sender raises SendSms for each message and is
 * called back with the outcome through SendComplete or SendFailed.
 */
using System;
using SmsServer.Communication;

namespace SmsServer.Commander
{
    public interface ICommander : IDisposable
    {
        /// <summary>
        /// Fixed ranking value reported by each commander implementation.
        /// </summary>
        byte Priority { get; }
        CommanderStatusValues Status { get; }
        void Start();
        void Stop();
    }

    public interface ICommanderReceiver : ICommander
    {
        /// <summary>
        /// Passed by ref so the receiver can write the stored record's ID back into the caller's
        /// variable.
        /// </summary>
        void SmsReceived(ref EntitySms sms);
    }
    public interface ICommanderSender : ICommander
    {

        /// <summary>
        /// Raised once per outgoing message; handlers report the outcome through SendComplete or
        /// SendFailed.
        /// </summary>
        event SendSmsDelegate SendSms;

        void SendComplete(EntitySms sms, int confirm);
        void SendFailed(EntitySms sms, FailureCause cause);
        void SendFailed(EntitySms sms, FailureCause cause, Exception ex);
    }

    public delegate void SendSmsDelegate(ICommanderSender sender, EntitySms sms);

    public enum CommanderStatusValues
    {
        Started,
        Stopped
    }
    public enum FailureCause
    {
        Modem,
        Network,
        Unknown
    }


}
