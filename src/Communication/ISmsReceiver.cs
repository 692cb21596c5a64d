/*
 * Extends the gateway contract with receive settings and an event raised for each incoming SMS,
 * such as one fed to a commander's SmsReceived.
 */
namespace SmsServer.Communication
{
    public interface ISmsReceiver : ISmsGateway
    {
        ReceiveSmsMode ReceiveMode { get; set; }
        bool ReceiveEnabled { get; set; }
        bool ReceiveCallEnabled { get; set; }

        /// <summary>
        /// Legge tutti i nuovi messaggi ricevuti rimanenti
        /// </summary>
        void ReadAllMessage();

        event SmsReceivedDelegate SmsReceived;
    }

    public enum ReceiveSmsMode
    {
        STORE_AND_FOWARD = 0,
        DIRECT_FOWARD = 1
    }

    public delegate void SmsReceivedDelegate(EntitySms sms);
}
