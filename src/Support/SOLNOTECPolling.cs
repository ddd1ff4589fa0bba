/*
 * Calls onTimedout every period on a thread of its own. PollNow wakes the thread to run it at once
 * and restarts the period. Failed doubles the next wait, up to backoffMaximum seconds, and
 * Succeeded goes back to the period. A throwing callback is reported through onException and the
 * polling goes on. Dispose ends the thread.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
    {
    /// <summary>Recurring callback on a thread of its own, with back-off.</summary>
    public class SOLNOTECPolling : IDisposable
        {
        /// <summary>Called at every period.</summary>
        public Action                       onTimedout;

        /// <summary>The callback threw an exception.</summary>
        public Action<string, Exception>    onException;

        /// <summary>Diagnostic tracing.</summary>
        public Action<string>               onConsole;

        /// <summary>Runs the thread below normal priority.</summary>
        public bool                         lowPriority = true;

        /// <summary>Longest wait, in seconds, that Failed doubles up to.</summary>
        public int                          backoffMaximum = 60 * 60;

        private readonly AutoResetEvent _wake = new AutoResetEvent( false );
        private Thread                  _thread;
        private int                     _period;            // seconds between calls
        private int                     _wait;              // seconds before the next call
        private volatile bool           _disposed;

        /// <summary>Starts calling onTimedout every <paramref name="seconds"/>.</summary>
        public void Start(int seconds)
            {
            onConsole?.Invoke( $"Start({seconds})" );
            _period = seconds;
            _wait   = seconds;
            _thread = new Thread( run ) { IsBackground = true, Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal };
            _thread.Start();
            }

        /// <summary>Runs the callback at once and restarts the period.</summary>
        public void PollNow()
            {
            onConsole?.Invoke( "PollNow()" );
            _wake.Set();
            }

        /// <summary>Doubles the next wait, up to backoffMaximum.</summary>
        public void Failed()
            {
            onConsole?.Invoke( "Failed()" );
            _wait = Math.Max( Math.Min( _wait * 2, backoffMaximum ), _period );
            }

        /// <summary>Goes back to the period.</summary>
        public void Succeeded()
            {
            onConsole?.Invoke( "Succeeded()" );
            _wait = _period;
            }

        private void run()
            {
            while( true )
                {
                _wake.WaitOne( TimeSpan.FromSeconds( _wait ) );
                if( _disposed ) return;
                try { onTimedout?.Invoke(); }
                catch( Exception ex ) { onException?.Invoke( "onTimedout()", ex ); }
                }
            }

        public void Dispose()
            {
            onConsole?.Invoke( "Dispose()" );
            _disposed = true;
            _wake.Set();
            // The callback itself may dispose its poller; it must not wait for its own thread.
            if( _thread != null && _thread != Thread.CurrentThread ) _thread.Join();
            }
        }
    }
