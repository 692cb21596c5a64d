using System;

namespace SmsServer.Configuration.Exceptions
{
	/// <summary>
	/// Rappresenta l'eccezione in caso di accesso ai dati di configurazione
	/// </summary>
	[Serializable]
	public class CannotReadConfigFileException : ConfigurationException
	{
		/// <summary>
		/// Inizializza una nuova istanza della classe.
		/// </summary>
		public CannotReadConfigFileException(string message, Exception inner): base(message, inner) { }
	}
}
