/*
 * Reads the controller's OS version once per program run by sending the "version" console command
 * and taking the number after the CpuVersion label, or failing that the Version label. version and
 * atLeast both take one lock and call ensureVersion. ensureVersion returns at once once a version
 * is cached; otherwise it allows three tries and after that at most one more try per minute.
 * atLeast compares major and minor as integers and returns the caller's default while the version
 * is unresolved.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
    {
    /// <summary>
    /// Control system (CP3/MC3) OS version, parsed once from the control command "version" (CpuVersion) — "3.031.0015.013".
    /// Lets drivers detect platform features that vary with the running OS. Session-cached.
    /// </summary>
    public static class SOLNOTECHomeVersion
        {
        /// <summary>Called for diagnostic tracing of the CP3/MC3 version query and comparison.</summary>
        public static Action<string>                                onConsole;

        /// <summary>Called when the CPU could not provide the system version query result.</summary>
        public static Action<string, Exception>                     onException;

        // label followed by the version; group 1 = whole version, group 2 = major, group 3 = minor
        private const string            cVersionPattern = @"\D*((\d+)\.(\d+)(?:\.\d+)*)";

        /// <summary>
        /// One lock serialises the cache check, the attempt count and the parse, so concurrent
        /// callers send the console command at most once at a time.
        /// </summary>
        private static readonly object  _lock  = new object();      // guards parse + count + session flag
        private static string           _version = string.Empty;    // "3.031.0015.013" once parsed; empty until then
        /// <summary>
        /// Valid only once _version is non-empty; atLeast never reads them before that.
        /// </summary>
        private static int              _major;
        private static int              _minor;
        /// <summary>
        /// Never reset, so once three attempts have failed, every further try waits on the
        /// one-minute gate.
        /// </summary>
        private static int              _attempts;                 // parse attempts this session
        /// <summary>
        /// Milliseconds from Environment.TickCount, compared against 60000 below.
        /// </summary>
        private static int              _attemptAt;                 // tick of the last parse attempt

        /// <summary>
        /// The control system's OS version, empty until parsed (and empty on failure — after three failed attempts retried at most once a minute).
        /// Session-cached; the CPU version does not change while a program runs.
        /// </summary>
        public static string version()
            {
            onConsole?.Invoke("version()");
            lock( _lock )
                {
                ensureVersion();                                                // parse once; cached for the session (best effort)
                return _version;
                }
            }

        /// <summary>True iff the control system is at least major.minor; false if not; <paramref name="unknown"/> while the version is unresolved.</summary>
        public static bool atLeast( int major, int minor, bool unknown = false )
            {
            onConsole?.Invoke( $"atLeast(major = {major}, minor = {minor})" );
            lock( _lock )
                {
                ensureVersion();                                                // parse once; cached for the session (best effort)
                // Example: atLeast(3, 0, true) returns true while the version is still unknown,
                // and atLeast(3, 0) returns false.
                if( _version == string.Empty ) return unknown;                  // caller's default while version unresolved (retried per throttle)
                // Example: from "3.031.0015.013", major is 3 and minor is 31, because "031" parses
                // as 31. atLeast(3, 31) is true, atLeast(3, 32) is false and atLeast(2, 99) is
                // true.
                return _major > major || ( _major == major && _minor >= minor );
                }
            }

        private static void ensureVersion()
            {
            if( _version != string.Empty ) return;                              // already parsed this session — nothing more to do
            // Example: after 3 failed attempts with the last one 20000 ms ago, this returns
            // without trying; once 60000 ms have passed, attempt 4 runs.
            if( _attempts >= 3 && Environment.TickCount - _attemptAt < 60000 ) return;  // throttle retries after 3 consecutive failures
            // Counted before the try, so an attempt that throws still counts toward the throttle.
            _attempts++;
            _attemptAt = Environment.TickCount;

            onConsole?.Invoke($"ensureVersion(): on attempt {_attempts} (max 3)");
            try
                {
                string result = string.Empty;
                // ok is only logged; the reply text is parsed whatever the command returned.
                bool  ok     = CrestronConsole.SendControlSystemCommand( "version", ref result );
                Match match  = parse( result );
                onConsole?.Invoke( $"success: { ok }; match success is { match.Success }" );
                // No match leaves _version empty, so a later call tries again, subject to the
                // throttle.
                if( !match.Success ) return;                                    // CpuVersion unparseable — atLeast returns the caller's default
                // The groups hold only digits, so int.Parse fails only on a number too large for
                // int; that exception is caught below and counts as a failed attempt.
                _major   = int.Parse( match.Groups[2].Value );
                _minor    = int.Parse( match.Groups[3].Value );
                // Assigned last, so if either parse throws, _version stays empty and the partly
                // set _major/_minor are never used.
                _version = match.Groups[1].Value;
                }
            catch( Exception ex )
                {
                onException?.Invoke( "CpuVersion(...)", ex );
                }
            }

        private static Match parse(string response)
            {
            onConsole?.Invoke("SendControlSystemCommand(...)");
            // Match.Empty has Success false, so a response with neither label reads as
            // unparseable.
            Match match = Match.Empty;              // when nothing matches
            // CpuVersion is tried first, so its number wins when the reply also carries other
            // "Version" labels.
            foreach( var label in new[] { "CpuVersion", "Version" } )
                {
                // Example: "Version: 3.031.0015.013" — \D* skips ": ", group 1 is the whole
                // version, group 2 is "3" and group 3 is "031". A null response is matched as
                // empty text.
                match = Regex.Match( response ?? string.Empty, $@"{Regex.Escape( label )}{cVersionPattern}" );
                if( match.Success ) break;
                }
            return match;
            }
        }
    }
