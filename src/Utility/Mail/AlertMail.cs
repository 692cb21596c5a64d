/*
 * Sends alert e-mails over SMTP to a fixed recipient. Sending happens only after Active is called
 * and stops after Disactive; a new instance starts inactive. Each send runs asynchronously, and
 * the SMTP client is disposed when the send completes.
 */
using System;
using System.Net.Mail;
using System.Net;

namespace SmsServer.Utility.Mail
{
    class AlertMail
    {

        #region Proprietà
        private string from;
        private string to;
        private string subject;
        private string host;
        private string username;
        private string password;
        private Boolean active;

        /// <summary>
        /// Starts at 1 and is incremented before each use, so the first send is tagged "MSG2".
        /// </summary>
        private int token = 1;
        #endregion

        
        #region Constructor
        public AlertMail(string _from, string _to, string _smtpHost, string _smtpUsername, string _smtpPassword)
        {
            from = _from;
            to = _to;
            subject = "Error";
            host = _smtpHost;
            username = _smtpUsername;
            password = _smtpPassword;


        }
        #endregion
        public void Active()
        {
            active = true;
        }
        public void Disactive()
        {
            active = false;
        }
        /// <summary>
        /// Returns true when the message was only queued or when alerts are inactive and nothing
        /// was sent. A failure during the asynchronous send does not affect the result.
        /// </summary>
        public Boolean Send(string _body)
        {
            try
            {
                // Incremented even when inactive, so tags of sent mails can skip numbers.
                token ++;

                if (active)
                {

                    SmtpClient client = new SmtpClient();
                    client.Host = host;
                    // An empty username means the client connects without credentials.
                    if (username != "")
                    {
                        client.Credentials = new NetworkCredential(username, password);
                    }
                    // The client is disposed only after the asynchronous send completes.
                    client.SendCompleted += delegate { client.Dispose(); };
                    client.SendAsync(from, to, subject, _body, "MSG" + token.ToString());
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Same as Send(string), but with a caller-chosen subject instead of "Error".
        /// </summary>
        public Boolean Send(string _subject, string _body)
        {
            try
            {
                token ++;

                if (active)
                {
                    SmtpClient client = new SmtpClient();
                    client.Host = host;
                    if (username != "")
                    {
                        client.Credentials = new NetworkCredential(username, password);
                    }
                    client.SendCompleted += delegate { client.Dispose(); };
                    client.SendAsync(from, to, _subject, _body, "MSG" + token.ToString());
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
