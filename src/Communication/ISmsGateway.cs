/*
 * Defines what every SMS gateway exposes: the network, modem-link and modem states, each with its
 * own change event, plus an overall lifecycle state, a modem ID, a phone number, and Start and
 * Stop. It also holds the status enums and the delegates that gateways and their listeners share.
 * ISmsReceiver and ISmsSender extend this contract for receiving and sending.
 */
using System;

namespace SmsServer.Communication
{
    public interface ISmsGateway : ICloneable, IDisposable
    {
        event StatusChanged NetStatusChanged;

        event StatusChanged ModemLinkStatusChanged;

        event StatusChanged ModemStatusChanged;
        
        NetworkStatusValues NetworkStatus { get; }

        ModemLinkStatusValues ModemLinkStatus { get; }

        ModemStatusValues ModemStatus { get; }

        StatusValues Status { get; }

        string ModemID { get; }
        PhoneNumber ModemPhoneNumber { get; set; }
        void Start();
        void Stop();
    }

    public enum StatusValues
    {
        Starting,
        Started,
        Stopping,
        Stopped
    }
    /// <summary>
    /// Maps mobile network operator names to numeric codes.
    /// </summary>
    public enum MobileNetworkOperatorCode
    {
        NoOperator = 00000,
        TIM = 22201,
        Elsacom = 22202,
        Vodafone = 22210,
        RFI = 22230,
        Wind = 22288,
        Tre = 22299
    }
    public enum ModemStatusValues
    {
        OK = 0,
        Busy = 1,
        KO = 2,
        Unknown = 3,
        NoSim = 4
    }
    public enum NetworkStatusValues
    {
        Registered = 0,
        Unregistered = 1,
        Error = 2,
        Unknown = 3,
    }
    public enum ModemLinkStatusValues
    {
        Connected = 0,
        Disconnected = 1
    }

    

    public delegate void QueueReceivedMessageDelegate<T>(T msg);
    /// <summary>
    /// Status is passed as object, so handlers must cast it to the enum matching the event that
    /// fired.
    /// </summary>
    public delegate void StatusChanged(object sender, object status);
}
