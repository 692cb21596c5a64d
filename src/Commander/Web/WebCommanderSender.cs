/*
 * Receives HTTP requests asking for an SMS to be sent, checks the query parameters, builds an
 * outgoing EntitySms and hands it asynchronously to every SendSms subscriber. For blocking
 * requests, the open HTTP response is kept in a mutex-guarded hashtable keyed by the SMS
 * ObjectGuid, along with an optional one-shot timer. Whichever of SendComplete, SendFailed or
 * SendTimeout removes that entry first writes the reply, and the later ones find nothing to
 * answer. Start must run before any request or callback, because it creates the table, the mutex
 * and the server.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using SmsServer.Utility.Web;
using System.Collections;
using LoggingLib;
using LoggingLib.Dummy;
using SmsServer.Communication;

namespace SmsServer.Commander.Web
{
	public class WebCommanderSender : ICommanderSender
	{
		private WebServer server;
		private Uri m_urlListen;

		/// <summary>
		/// Maps an SMS ObjectGuid to an object[] of { HttpListenerResponse, Timer or null } for
		/// blocking requests still waiting for a gateway outcome.
		/// </summary>
		private Hashtable m_sms_request_hash;
		/// <summary>
		/// Every read and write of the hashtable takes this mutex, since entries are added on
		/// request threads and removed from timer and gateway callbacks.
		/// </summary>
		private Mutex m_sms_request_hash_mutex;

		/// <summary>
		/// Milliseconds to wait for a gateway outcome; Start turns zero or a negative value into
		/// int.MaxValue, which raiseSMSSend treats as no timer at all.
		/// </summary>
		public int Timeout { get; set; }

		#region ICommander Membri di

		public ILogger Logger { get; set; }

		/// <summary>
		/// Inizializza una nuova istanza del <see cref="WebCommanderSender"/>.
		/// </summary>
		public WebCommanderSender(Uri urlWhereListen)
		{
			m_urlListen = urlWhereListen;
			Logger = new DummyLogger();
		}

		/// <summary>
		/// Inizializza una nuova istanza del <see cref="WebCommanderSender"/>.
		/// </summary>
		public WebCommanderSender(Uri urlWhereListen, int timeout)
			: this(urlWhereListen)
		{
			Timeout = timeout;
		}

		/// <summary>
		/// Inizializza una nuova istanza del <see cref="WebCommanderSender"/>.
		/// </summary>
		public WebCommanderSender(Uri urlWhereListen, int timeout, ILogger logger)
			: this(urlWhereListen, timeout)
		{
			Logger = logger;
		}

		private void server_IncomingRequest(object sender, HttpRequestEventArgs e)
		{
			HttpListenerRequest req = e.RequestContext.Request;
			HttpListenerResponse res = e.RequestContext.Response;

			// The request needs both numero and testo, a number accepted by isValidNumber and text
			// of at most 160 characters; anything else gets 400.
			ArrayList k = new ArrayList(req.QueryString.Keys);
			if (k.Contains("numero") && k.Contains("testo")
				&& PhoneNumber.isValidNumber(req.QueryString["numero"])
				&& req.QueryString["testo"].Length <= 160)
			{
				Logger.LogEvents(new LogInformationEvent("Ricevuta una richiesta di invio messaggio da " + req.RemoteEndPoint.ToString()));
				// Only blocking=1 exactly keeps the response open until the gateway answers;
				// otherwise 200 is sent right after dispatch, even when no subscriber exists.
				if (k.Contains("blocking") && req.QueryString["blocking"] == "1")
				{
					EntitySms sms = new EntitySms(
					req.QueryString["testo"], DateTime.Now,
					PhoneNumber.NoNumber,
					new PhoneNumber(req.QueryString["numero"]),
					100, EntitySms.TipoSms.In_Uscita);
					raiseSMSSend(sms, res);
				}
				else
				{
					raiseSMSSend(new EntitySms(
						req.QueryString["testo"], DateTime.Now,
						PhoneNumber.NoNumber,
						new PhoneNumber(req.QueryString["numero"]),
						100, EntitySms.TipoSms.In_Uscita));

					SendHttpResponse(res, HttpStatusCode.OK);
				}
			}
			else
			{
				SendHttpResponse(res, HttpStatusCode.BadRequest, "Errore nei parametri", Logger);
			}
		}

		private void SendHttpResponse(HttpListenerResponse response, HttpStatusCode code)
		{
			SendHttpResponse(response, code, "", Logger);
		}
		private static void SendHttpResponse(HttpListenerResponse response, HttpStatusCode code, string description)
		{
			SendHttpResponse(response, code, description, null);
		}
		/// <summary>
		/// Builds a plain-text body such as "time - 400 Bad Request: Errore nei parametri" from the
		/// status code and the response's status description. Write errors are logged only when a
		/// logger is passed; the static overloads pass null, so their failures are silently
		/// dropped.
		/// </summary>
		private static void SendHttpResponse(HttpListenerResponse response, HttpStatusCode code, string description, ILogger logger)
		{
			try
			{
				response.StatusCode = (int)code;
				Byte[] buffer = Encoding.UTF8.GetBytes(
					DateTime.Now.ToLongTimeString() + " - "
					+ response.StatusCode + " " + response.StatusDescription +  (description == "" ? "" : ": " + description));
				response.ContentLength64 = buffer.Length;
				response.ContentEncoding = Encoding.UTF8;
				response.OutputStream.Write(buffer, 0, buffer.Length);
				response.OutputStream.Close();
				response.Close();
			}
			catch (Exception e)
			{
				if (logger != null)
					logger.LogEvents(new LogWarningEvent("WebCommanderSender: Impossibile inviare il responso http. StatusCode=" + response.StatusCode.ToString(), e));
			}

		}


		private void raiseSMSSend(EntitySms entitySms)
		{
			raiseSMSSend(entitySms, null);
		}
		/// <summary>
		/// Each subscriber is started with BeginInvoke, so the request thread never waits for the
		/// gateway. With a response, the entry is rewritten under the same guid for every
		/// subscriber, so only one entry, and one reply, survives. With no subscribers, a waiting
		/// client gets 500 at once.
		/// </summary>
		private void raiseSMSSend(EntitySms entitySms, HttpListenerResponse response)
		{
			if (SendSms != null)
			{
				foreach (Delegate d in SendSms.GetInvocationList())
				{
					SendSmsDelegate m = (SendSmsDelegate)d;
					if (response != null)
					{
						Timer t = null;
						// int.MaxValue is excluded because Start uses it to mean no limit; for
						// example, Timeout 5000 arms a single 5-second timer that never repeats.
						if (Timeout > 0 && Timeout < int.MaxValue)
						{
							t = new Timer(SendTimeout, new object[] { entitySms, response }, Timeout, System.Threading.Timeout.Infinite);
						}
						// The entry is stored before BeginInvoke, so a gateway that finishes very
						// quickly still finds it in SendComplete.
						m_sms_request_hash_mutex.WaitOne();
						m_sms_request_hash[entitySms.ObjectGuid] = new object[] { response, t };
						m_sms_request_hash_mutex.ReleaseMutex();
						m.BeginInvoke(this, entitySms, null, null);
					}
					else
						m.BeginInvoke(this, entitySms, null, null);
				}
			}
			else if (response != null)
				SendHttpResponse(response, HttpStatusCode.InternalServerError, "errore invio sms: nessun gateway in ascolto.");
		}

		/// <summary>
		/// Timer callback. It answers with a timeout only if the entry is still present, so a
		/// request already answered by SendComplete or SendFailed is not answered twice.
		/// </summary>
		private void SendTimeout(object state)
		{
			object[] o = (object[])state;
			EntitySms e = (EntitySms)o[0];
			HttpListenerResponse r = (HttpListenerResponse)o[1];
			m_sms_request_hash_mutex.WaitOne();
			bool remove = m_sms_request_hash.ContainsKey(e.ObjectGuid);
			if (remove)
				m_sms_request_hash.Remove(e.ObjectGuid);
			m_sms_request_hash_mutex.ReleaseMutex();
			if (remove)
			{
				SendHttpResponse(r, HttpStatusCode.InternalServerError, "errore invio sms: timeout di risposta dal gateway.");
				Logger.LogEvents(new LogErrorEvent("Timeout di risposta dal gateway.", new TimeoutException("Timeout di risposta dal gateway."), DateTime.Now, LogEventType.External));
			}
		}

		public event SendSmsDelegate SendSms;

		/// <summary>
		/// Takes the entry out under the mutex, then stops its timer so it cannot fire. A missing
		/// entry, from a non-blocking or already timed-out request, means no reply is written.
		/// </summary>
		public void SendComplete(EntitySms sms, int confirm)
		{
			HttpListenerResponse response = null;
			Timer t = null;
			m_sms_request_hash_mutex.WaitOne();
			if (m_sms_request_hash.ContainsKey(sms.ObjectGuid))
			{
				object[] k = (object[])m_sms_request_hash[sms.ObjectGuid];
				response = (HttpListenerResponse)k[0];
				t = (Timer)k[1];
				m_sms_request_hash.Remove(sms.ObjectGuid);
			}
			m_sms_request_hash_mutex.ReleaseMutex();
			if (response != null)
			{
				if (t != null)
					t.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
				SendHttpResponse(response, HttpStatusCode.OK, "sms inviato con id=" + sms.SentSimID);
			}            
		}

		public void SendFailed(EntitySms sms, FailureCause cause)
		{
			SendFailed(sms, cause, null);
		}
		/// <summary>
		/// Uses the same lookup as SendComplete. sms.Error and ex are logged only when a client was
		/// still waiting for this SMS.
		/// </summary>
		public void SendFailed(EntitySms sms, FailureCause cause, Exception ex)
		{
			HttpListenerResponse response = null;
			Timer t = null;
			m_sms_request_hash_mutex.WaitOne();
			if (m_sms_request_hash.ContainsKey(sms.ObjectGuid))
			{
				object[] k = (object[])m_sms_request_hash[sms.ObjectGuid];
				response = (HttpListenerResponse)k[0];
				t = (Timer)k[1];
				m_sms_request_hash.Remove(sms.ObjectGuid);
			}
			m_sms_request_hash_mutex.ReleaseMutex();
			if (response != null)
			{
				if (t != null)
					t.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

				string s = "";
				if (sms.Error != null)
					s = sms.Error.ToString();
				SendHttpResponse(response, HttpStatusCode.InternalServerError, "errore invio sms " + s);
				Logger.LogEvents(new LogErrorEvent("Errore nell'invio dell'sms.", sms.Error, DateTime.Now, LogEventType.External));
				if (ex != null)
					Logger.LogEvents(new LogErrorEvent("Errore nell'invio dell'sms.", ex, DateTime.Now, LogEventType.External));
			}
		}

		public byte Priority
		{
			get { return 100; }
		}

		/// <summary>
		/// Starting counts as Started and Stopping as Stopped; a null server, before Start or after
		/// Stop, reports Stopped.
		/// </summary>
		public CommanderStatusValues Status
		{
			get
			{
				if (server == null)
					return CommanderStatusValues.Stopped;
				switch (server.RunState)
				{
					case WebServer.State.Stopped: return CommanderStatusValues.Stopped;
					case WebServer.State.Stopping: return CommanderStatusValues.Stopped;
					case WebServer.State.Starting: return CommanderStatusValues.Started;
					case WebServer.State.Started: return CommanderStatusValues.Started;                    
				}
				return CommanderStatusValues.Stopped;
			}
		}

		/// <summary>
		/// Creating a new table and mutex discards any entries left from an earlier run.
		/// </summary>
		public void Start()
		{   
			m_sms_request_hash = new Hashtable();
			m_sms_request_hash_mutex = new Mutex();
			server = new WebServer(m_urlListen);            
			server.IncomingRequest += new EventHandler<HttpRequestEventArgs>(server_IncomingRequest);
			if (Timeout <= 0)
				Timeout = int.MaxValue;
			server.Start();
		}

		/// <summary>
		/// Requires a prior Start. Afterwards Status reports Stopped and Dispose has nothing to
		/// release.
		/// </summary>
		public void Stop()
		{
			server.Stop();
			server.IncomingRequest -= server_IncomingRequest;
			server = null;
		}
		#endregion

		#region IDisposable Membri di

		public void Dispose()
		{
			if (server != null)
				server.Dispose();
		}

		#endregion
    
	}
}
