/*
 * Decides whether a driver's debug output is on by OR-ing four sources: the start flag, the cached
 * result of the alsoOn callback, and two flag files in the debug folder (one named after the
 * assembly, one named ALL). The constructor applies only the start flag; Start must follow to read
 * the driver version, start both file watchers and begin polling alsoOn. Every change funnels into
 * evaluate, which computes the combined state under a lock, prints, starts the Logger when it
 * turns on and stops it when it turns off, and then calls onChanged. Dispose sets a flag first so
 * late poll or file callbacks return without acting.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
    {
    /// <summary>
    /// Debug switch for a driver. Debug is on while the driver asked for it at start, while <see cref="alsoOn"/> returns true,
    /// or while the driver's own or the <see cref="SOLNOTECLicensePaths.cAll"/> flag file exists in <see cref="SOLNOTECLicensePaths.cDebug"/>.
    /// While on, console output is mirrored through <see cref="Logger"/>.
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
        {
        /// <summary>The debug state changed.</summary>
        public Action<bool> onChanged;

        /// <summary>A worker step threw an exception.</summary>
        public Action<string, Exception> onException;

        /// <summary>Diagnostic tracing.</summary>
        public Action<string> onConsole;

        /// <summary>
        /// An additional logging condition, polled periodically after <see cref="Start"/>. Returns true while logging is required.
        /// </summary>
        public Func<bool> alsoOn;

        private bool    _isOn       = false;            // SOLNOTECDebugSwitch.isOn
        /// <summary>
        /// Used only in Start, for the flag file name and the version lookup.
        /// </summary>
        private Assembly _assembly;
        private string  _module     = string.Empty;     // driver name for the console telegraph
        /// <summary>
        /// Stays in the OR for the whole life of the switch, so while it is true evaluate can never
        /// report off.
        /// </summary>
        private bool    _start      = false;            // driver flag to start debugging
        /// <summary>
        /// Both flags are null until Start. evaluate reads them with ?. so an evaluation before
        /// Start treats them as unset.
        /// </summary>
        private SOLNOTECFileFlag  _fileAll;
        private SOLNOTECFileFlag  _fileSelf;
        private object  _lockObject = new object();     // guards the on/off transition boundary

        //auxiliary variables
        private SOLNOTECPolling  _poll;
        /// <summary>
        /// Starts false, so a first poll that returns false causes no evaluation.
        /// </summary>
        private bool          _alsoState = false;       // last evaluated alsoOn state
        private bool          _disposed  = false;       // set first in Dispose() to end polling

        /// <summary>Receives the messages passed to <see cref="Log"/>; started when debug turns on.</summary>
        public SOLNOTECLogger Logger { get; private set; } = new SOLNOTECLogger();

        /// <summary>True while debug is on.</summary>
        public bool isOn { get { return _isOn; } private set { _isOn = value; } }

        /// <summary>
        /// Driver version read from the assembly's embedded license block at <see cref="Start"/>.
        /// </summary>
        public string driverVersion { get; private set; } = SOLNOTECLicensePaths.cNoKey;

        public void Dispose()
            {
            onConsole?.Invoke("Dispose(...)");
            // Set before anything is disposed, so a poll or flag callback that arrives during
            // teardown returns early in pollAlsoOn or evaluate.
            _disposed = true;
            _poll?.Dispose();
            _fileSelf?.Dispose();
            _fileAll?.Dispose();
            // Stops the Logger even if debug was never turned on.
            Logger?.Stop();
            }

        /// <summary>
        /// Constructor for the debug switch.
        /// </summary>
        /// <param name="assembly">The driver assembly (Assembly.GetExecutingAssembly()) — it provides the version.</param>
        /// <param name="module">The driver short name (e.g. "SOLNOTEC.Device.Lutron.HWQSX.WallStation") used for telegraphs.</param>
        /// <param name="atStart">True if debug is required when the driver is loaded.</param>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
            {
            _assembly = assembly;
            _module   = module;
            _start    = atStart;

            // Assigned directly rather than through evaluate, so onChanged is not called for the
            // initial state.
            isOn = atStart;

            if( isOn ) logOn();
            }

        /// <summary>Starts the driver's debug. Prints the version so the log identifies the loaded build.</summary>
        public void Start()
            {
            // The driver's own flag file is named after the assembly name, not after the module
            // text used in console lines.
            string driver = _assembly.GetName().Name;
            driverVersion = SOLNOTECLicenseFiles.driverVersion( _assembly );
            // An empty version is shown as the no-key token, so the console line never has empty
            // parentheses.
            if( driverVersion == string.Empty ) driverVersion = SOLNOTECLicensePaths.cNoKey;

            onConsole?.Invoke( $"Start({driver})" );
            if( _start ) CrestronConsole.PrintLine( $"{_module}({driverVersion}) debug initially on" );

            _fileSelf = new SOLNOTECFileFlag( SOLNOTECLicensePaths.cDebug, driver );
            _fileAll = new SOLNOTECFileFlag( SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll );

            // Both flags get the same handlers, and any change re-reads both flags in evaluate, so
            // either file is enough to switch debug on.
            SOLNOTECFileFlag[] candidates = { _fileSelf, _fileAll };
            foreach( var candidate in candidates )
                {
                candidate.onException = ( label, ex ) => flagException( label, ex );
                candidate.onChanged   = ( present ) => flagChanged( present );   // any change re-evaluates the combined state
                // Handlers are assigned before Start, so any change the flag reports from then on
                // reaches evaluate.
                candidate.Start();
                }

            // Without an alsoOn callback no poll is created and _alsoState stays false.
            if( alsoOn == null ) return;

            // poll alsoOn periodically
            _poll = new SOLNOTECPolling()
                {
                lowPriority = false,
                onException = ( label, ex ) => pollException( label, ex ),
                onTimedout  = () => pollAlsoOn(),
                };
            // pollAlsoOn runs on every timeout of this poll.
            _poll.Start( 30 );

            // Reads alsoOn once right away, so its first state does not wait for a whole poll
            // period.
            pollAlsoOn();
            }

        private void pollAlsoOn()
            {
            if( _disposed ) return;                                         // driver unloading — no further reads
            bool now = false;
            // A throwing callback counts as false, so a failing alsoOn turns its share of the
            // condition off.
            try { now = alsoOn?.Invoke() ?? false; }
            catch( Exception ex ) { onException?.Invoke( "reading the driver log request", ex ); }
            // evaluate is reached only when the polled value flips, not on every poll.
            if( now == _alsoState ) return;                                 // steady state — no transition
            _alsoState = now;
            evaluate();                                                     // alsoOn changed — re-evaluate the combined state
            }

        /// <summary>
        /// Passes a message to <see cref="Logger"/>.
        /// </summary>
        public void Log(string message) { Logger.Log( message ); }

        //auxiliary methods
        private void evaluate()
            {
            onConsole?.Invoke( "file(...)" );
            if( _disposed ) return;                                 // driver unloading — leave the Logger/polling alone
            lock( _lockObject )                                     // serialize re-evaluation and transition
                {
                // Example: with _start false, alsoOn false and only the ALL flag file present, on
                // is true.
                bool on = _start || _alsoState ||                   // startup flag, cached poll, or file flag may enable logging
                    ( _fileSelf?.isSet ?? false ) ||
                    ( _fileAll?.isSet ?? false );
                // This return leaves the method, so onChanged fires only on a real transition.
                if( on == isOn ) return;                            // steady state — no transition

                CrestronConsole.PrintLine( $"{_module}({driverVersion}) debug now {(on ? "on" : "off")}" );
                isOn = on;
                // Logger.Start is only reached on an off-to-on transition, so it is not called
                // again while debug stays on.
                if( on ) { logOn(); }       // off → on: start capturing
                else { Logger.Stop(); }     // on → off: stop capturing
                }

            // Called after the lock is released, so a slow handler does not hold up other
            // evaluations.
            onChanged?.Invoke( isOn );                              // notify the driver of the new state
            }

        private void logOn()
            {
            Logger.Start();
            // Assigned only when unset, so a display handler set by the driver is kept.
            if( Logger.displayMessage == null ) Logger.displayMessage = print;   // logger output goes to the console
            }

        //auxiliary
        private void flagException( string label, Exception ex ) { onException?.Invoke( label, ex ); }
        private void flagChanged( bool present )  { evaluate(); }
        private void pollException( string label, Exception ex ) { onException?.Invoke( label, ex ); }
        /// <summary>
        /// Console lines read as "module | message".
        /// </summary>
        private void print( string line ) { CrestronConsole.PrintLine( $"{_module} | {line}" ); }

        }
    }
