using System;

namespace SmsServer.Configuration.Exceptions
{
	/// <summary>
	/// Rappresenta l'eccezione in caso di creazione di un oggetto ICommander (del pool)
	/// </summary>
	[Serializable]
	public class CommanderGenerationException : ConfigurationException
	{
		/// <summary>
		/// Inizializza una nuova istanza della classe.
		/// </summary>
		public CommanderGenerationException(Exception inner)
			: base("Un errore è avvenuto durante la creazione di un commander", inner) { }
	}
}
