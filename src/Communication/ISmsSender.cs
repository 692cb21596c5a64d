namespace SmsServer.Communication
{
    public interface ISmsSender : ISmsGateway
    {
        bool SendEnabled { get; set; }
        ulong SmsSent { get; }

        /// <summary>
        /// Invia un messaggio sms
        /// </summary>
        /// <param name="sms">sms da inviare</param>
        /// <returns>Intero di conferma</returns>
        int SendSms(ref EntitySms sms);
    }
}
