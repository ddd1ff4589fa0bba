/*
 * Watches whether one file exists, checking once a second through SOLNOTECPolling, so the folder
 * may appear and vanish while it watches. Start checks at once: a file present then counts as a
 * change to set. onChanged is called with the new state on each change.
 */
using System;

namespace SOLNOTEC.Support
    {
    /// <summary>A flag that is set while a file exists.</summary>
    public class SOLNOTECFileFlag : IDisposable
        {
        /// <summary>The file appeared (true) or vanished (false).</summary>
        public Action<bool>                 onChanged;

        /// <summary>A check threw an exception.</summary>
        public Action<string, Exception>    onException;

        private readonly string     _folder;
        private readonly string     _name;
        private readonly object     _lockObject = new object();   // guards the change of isSet
        private SOLNOTECPolling     _poll;

        /// <summary>True while the file exists.</summary>
        public bool isSet { get; private set; }

        public SOLNOTECFileFlag(string folder, string name)
            {
            _folder = folder;
            _name   = name;
            }

        /// <summary>Begins watching.</summary>
        public void Start()
            {
            _poll = new SOLNOTECPolling() { onTimedout = check, onException = ( label, ex ) => onException?.Invoke( label, ex ) };
            _poll.Start( 1 );
            check();
            }

        private void check()
            {
            bool present;
            try { present = SOLNOTECFile.Exists( _folder, _name ); }
            catch( Exception ex ) { onException?.Invoke( "check()", ex ); return; }
            lock( _lockObject )
                {
                if( present == isSet ) return;
                isSet = present;
                }
            onChanged?.Invoke( present );
            }

        public void Dispose() { _poll?.Dispose(); }
        }
    }
