using SmsServer.Communication;

namespace SmsServer.Configuration
{
    /// <summary>
    /// Le impostazioni di una SIM: l'IMSI (confrontato con il ModemID del gateway), il suo numero,
    /// i numeri da chiamare all'avvio (separati da virgola) e il testo dell'sms creato da una chiamata.
    /// </summary>
    public class SimSettings
    {
        public string ID;
        public PhoneNumber Number;
        public string CheckCallNumbers;
        public string CallService;
    }
}
