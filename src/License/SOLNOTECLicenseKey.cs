/*
 * Derives a driver's license key from the assembly name and the controller's MAC address. MAC
 * reads adapter 0 through CrestronEthernetHelper. getKey uppercases both inputs, joins them around
 * a fixed salt text, encodes the result as UTF-16LE bytes, turns those into hex with
 * CPLLCMD5.computeHex, and formats the first 28 hex characters as seven dash-separated groups.
 * Every failure is reported through onException and yields an empty string instead of an
 * exception.
 */
using System;
using System.Text;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
    {
    /// <summary>Key derivation: MD5 of the UTF-16LE text assemblyName.ToUpper() + salt + MAC().ToUpper(); MAC from
    /// CrestronEthernetHelper.</summary>
    public static class SOLNOTECLicenseKey
        {

        /// <summary>Called before each source operation begins, so the panel console identifies the running step.</summary>
        public static Action<string>                onConsole;

        /// <summary>
        /// Called when an operation failed. Label names the operation; Exception carries the cause. Best-effort; never thrown.
        /// </summary>
        public static Action<string, Exception>     onException;

        // text placed between the assembly name and the MAC before hashing
        private const string cKeySalt = "<KEY-SALT>";

        // MARK: - MAC

        /// <summary>
        /// Controller MAC address of adapter 0, trimmed and uppercased; empty if unavailable.
        /// </summary>
        public static string MAC()
            {
            onConsole?.Invoke( "MAC()" );
            try
                {
                // Only adapter 0 is read, so the key is tied to that adapter's address; a null
                // reply becomes "".
                string b = ( CrestronEthernetHelper.GetEthernetParameter( CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0 ) ?? string.Empty ).Trim().ToUpperInvariant();
                // An empty MAC is only logged and is still returned, so getKey would hash the name
                // and salt alone.
                if( b == string.Empty ) onConsole?.Invoke( "In MAC, MAC() is string.Empty;");
                return b;
                }
            catch( Exception ex )
                {
                onException?.Invoke( "MAC()", ex );
                return string.Empty;
                }
            }

        // MARK: - key

        /// <summary>Key: the first 28 hex digits of the hash in seven dash-separated groups of four; empty on failure.</summary>
        public static string getKey(string dll, string mac)
            {
            onConsole?.Invoke( $"getKey(dll = { dll })" );
            try
                {
                // Deterministic: the same DLL name and MAC always give the same key, and the case
                // of either input does not matter.
                return dllFormatted( dllCanonical( dll, mac ) );
                }
            catch( Exception ex ) { onException?.Invoke( "getKey(...)", ex ); }
            return string.Empty;
            }

        /// <summary>Uppercase hex MD5 of the UTF-16LE text DLL·salt·MAC, both uppercased.</summary>
        private static string dllCanonical(string dll, string mac)
            {
            onConsole?.Invoke( $"dllCanonical(dll = { dll })" );
            // A null dll or mac throws here; getKey catches it and returns "".
            string h = dll.ToUpperInvariant() + cKeySalt + mac.ToUpperInvariant();
            var    e = Encoding.Unicode.GetEncoder();
            // Encoding.Unicode writes 2 bytes per UTF-16 char, so e.g. 10 chars need a 20-byte
            // buffer.
            var    b = new byte[h.Length * 2];
            // flush is true so the encoder writes out all of its state into the buffer in this one
            // call.
            e.GetBytes( h.ToCharArray(), 0, h.Length, b, 0, true );
            return CPLLCMD5.computeHex( b, true );
        }

        /// <summary>Canonical → display format: first 28 characters in 7 groups of 4 separated by '-'.</summary>
        private static string dllFormatted(string canonical)
            {
            onConsole?.Invoke( "dllFormatted(...)" );
            var d = new StringBuilder();
            // Example: canonical "0123456789ABCDEF0123456789ABCDEF" gives
            // "0123-4567-89AB-CDEF-0123-4567-89AB", which is 34 characters. A canonical string
            // shorter than 28 characters throws on indexing, and getKey then returns "".
            for( int i = 0; i < 28; i += 4 )                       // 7 segments of 4
                {
                int i1        = 0;
                for( i1 =  i; i1 < 4 + i; i1++ ) d.Append( canonical[i1] );
                // After the seventh group i1 is 28; breaking here stops a trailing dash from being
                // added.
                if( i1 == 28 ) break;
                d.Append( '-' );
                }
            return d.ToString();
            }
        }
    }
