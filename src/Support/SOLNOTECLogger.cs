/*
 * Passes logged messages to displayMessage while started; drops them while stopped.
 */
using System;

namespace SOLNOTEC.Support
    {
    /// <summary>Message sink that is on between Start and Stop.</summary>
    public class SOLNOTECLogger
        {
        /// <summary>Shows a logged message.</summary>
        public Action<string> displayMessage;

        private volatile bool _started;

        public void Start() { _started = true; }

        public void Stop() { _started = false; }

        /// <summary>Hands the message to displayMessage while started.</summary>
        public void Log(string message) { if( _started ) displayMessage?.Invoke( message ); }
        }
    }
