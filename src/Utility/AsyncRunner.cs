/*
 * Runs a one-argument function on a new thread for each call, with a timer that aborts the thread
 * once the timeout elapses. It reports the outcome through ActionComplete or ErrorReceived, both
 * keyed by the function's argument. Each running thread and its timer are kept in a dictionary so
 * Dispose can abort whatever is still running, and every thread removes its own entry when done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SmsServer.Utility
{
    public class AsyncRunner : IDisposable
    {
        public delegate void OneParamFunction(object param);

        private class MethodContainer
        {
            #region Properties
            public OneParamFunction Function { get; private set; }

            public object FunctionParameter { get; private set; }

            public Thread MethodThread { get; private set; }

            public Timer ThreadTimer { get; private set; }
            #endregion
            public MethodContainer(OneParamFunction function, object functionParameter, Thread methodThread, Timer tmr)
            {
                Function = function;
                FunctionParameter = functionParameter;
                MethodThread = methodThread;
                ThreadTimer = tmr;
            }
        }

        #region Properties
        /// <summary>
        /// Running threads mapped to their timeout timers; guarded by locking the dictionary
        /// itself.
        /// </summary>
        private Dictionary<Thread, Timer> m_Threads;

        private int m_DefaultTimeout;

        public event Action<object, Exception> ErrorReceived;
        public event Action<object> ActionComplete;

        public int DefaultTimeout { get { return m_DefaultTimeout; } private set { m_DefaultTimeout = value; } }
        #endregion

        #region Constructors
        /// <summary>
        /// A timeout of -1 is Timeout.Infinite for the timer, so calls started this way are never
        /// aborted by it.
        /// </summary>
        public AsyncRunner() : this(-1)
        {
        }

        public AsyncRunner(int defaultTimeout)
        {
            DefaultTimeout = defaultTimeout;
            m_Threads = new Dictionary<Thread, Timer>();
        }
        #endregion

        #region Methods
        public void AsyncStart(OneParamFunction function, object parameter)
        {
            AsyncStart(function, parameter, this.DefaultTimeout);
        }

        public void AsyncStart(OneParamFunction function, object parameter, int timeout)
        {
            Thread futureThread = new Thread(ThreadStart);
            futureThread.Name = "Async runner " + function.Method.Name;
            // Due time and period are both the timeout, so after expiry the abort is repeated each
            // period until the thread disposes the timer.
            Timer tmr = new Timer(TimerTick, futureThread, timeout, timeout);
            MethodContainer container = new MethodContainer(function, parameter, futureThread, tmr);
            // Il thread toglie sé stesso dal dizionario sotto lo stesso lock, quindi solo dopo l'Add
            lock (m_Threads)
            {
                futureThread.Start(container);

                m_Threads.Add(futureThread, tmr);
            }
        }

        private void TimerTick(object state)
        {
            try
            {
                Thread t = (Thread)state;
                // Any error from Abort is swallowed.
                t.Abort();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Events receive the function's argument, not the runner, as their first parameter. An
        /// abort, whether it comes from the timer or from Dispose, is reported as a
        /// TimeoutException.
        /// </summary>
        private void ThreadStart(object method)
        {
            MethodContainer mc = (MethodContainer)method;
            try
            {
                mc.Function(mc.FunctionParameter);
                if (ActionComplete != null)
                {
                    ActionComplete(mc.FunctionParameter);
                }
            }
            catch (ThreadAbortException)
            {
                // Senza ResetAbort l'eccezione ripartirebbe a fine catch e salterebbe la pulizia qui sotto
                Thread.ResetAbort();
                if (ErrorReceived != null)
                {
                    ErrorReceived(mc.FunctionParameter, new TimeoutException());
                }
            }
            catch (Exception ex)
            {
                if (ErrorReceived != null)
                {
                    ErrorReceived(mc.FunctionParameter, ex);
                }
            }
            // Cleanup runs after success, failure or abort: the timer is halted and disposed, then
            // the thread drops its own entry.
            try
            {
                Timer tmr = mc.ThreadTimer;
                tmr.Change(Timeout.Infinite, Timeout.Infinite);
                tmr.Dispose();

                lock (m_Threads)
                {
                    m_Threads.Remove(Thread.CurrentThread);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Aborts are issued outside the lock, from a snapshot, since each aborted thread takes the
        /// lock to remove itself; those threads raise ErrorReceived with a TimeoutException and
        /// dispose their own timers.
        /// </summary>
        public void Dispose()
        {
            Thread[] threads;
            lock (m_Threads)
            {
                threads = m_Threads.Keys.ToArray();
            }

            for (int i = 0; i < threads.Length; i++)
            {
                if (threads[i].IsAlive)
                {
                    threads[i].Abort();
                }
            }
        }
        #endregion
    }
}
