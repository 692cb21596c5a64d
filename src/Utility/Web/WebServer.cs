/*
 * HttpRequestEventArgs carries the listener context of one request. WebServer owns an HttpListener
 * bound to a single prefix. Start launches a background thread that blocks on GetContext and
 * raises IncomingRequest synchronously, so a slow handler delays accepting the next request. Stop
 * ends listening, which lets that loop exit, and Dispose closes the listener.
 */
using System;
using System.Net;
using System.Threading;

namespace SmsServer.Utility.Web
{
    public class HttpRequestEventArgs : EventArgs
    {
        public HttpListenerContext RequestContext { get; private set; }

        public HttpRequestEventArgs(HttpListenerContext requestContext)
        {
            RequestContext = requestContext;
        }
    }

    /// <summary>
    /// Server HTTP su HttpListener: passa ogni richiesta all'evento IncomingRequest e lascia aperta la
    /// risposta, che chi gestisce l'evento chiude anche più tardi.
    /// </summary>
    public class WebServer : IDisposable
    {
        public enum State { Stopped, Stopping, Starting, Started }

        private HttpListener m_listener;

        public State RunState { get; private set; }

        public event EventHandler<HttpRequestEventArgs> IncomingRequest;

        public WebServer(Uri prefix)
        {
            m_listener = new HttpListener();
            m_listener.Prefixes.Add(prefix.ToString());
            RunState = State.Stopped;
        }

        public void Start()
        {
            RunState = State.Starting;
            // The listener is started before the thread, so IsListening is already true when
            // Listen checks it; otherwise the loop would end immediately.
            m_listener.Start();
            Thread thread = new Thread(Listen);
            // A background thread does not keep the process alive after Main returns.
            thread.IsBackground = true;
            thread.Start();
            RunState = State.Started;
        }

        private void Listen()
        {
            while (m_listener.IsListening)
            {
                try
                {
                    // The catch below also swallows exceptions thrown by event handlers, and the
                    // loop then goes on to the next request.
                    HttpListenerContext context = m_listener.GetContext();
                    // The handler is copied to a local so that an unsubscription between the null
                    // check and the call cannot cause a NullReferenceException.
                    EventHandler<HttpRequestEventArgs> handler = IncomingRequest;
                    if (handler != null)
                        handler(this, new HttpRequestEventArgs(context));
                }
                catch (Exception)
                {
                    // Stop chiude il listener mentre GetContext è in attesa
                }
            }
        }

        public void Stop()
        {
            RunState = State.Stopping;
            // This makes the blocked GetContext throw and IsListening become false, so Listen
            // leaves its loop.
            m_listener.Stop();
            RunState = State.Stopped;
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }
}
