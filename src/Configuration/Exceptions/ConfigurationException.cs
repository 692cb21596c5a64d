using System;
using SmsServer.Exceptions;

namespace SmsServer.Configuration.Exceptions
{
	/// <summary>
	/// Rappresenta un errore nella configurazione
	/// </summary>
	[Serializable]
	public class ConfigurationException : SmsServerException
	{
		public ConfigurationException(string message, Exception inner)
			: base(message, inner) { }
	}
}
