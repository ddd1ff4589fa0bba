/*
 * MD5 of a byte array as hex text.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
    {
    /// <summary>MD5 hashing.</summary>
    public static class CPLLCMD5
        {
        /// <summary>MD5 of the bytes as hex, upper or lower case.</summary>
        public static string computeHex(byte[] bytes, bool upper)
            {
            string hex = Convert.ToHexString( MD5.HashData( bytes ) );
            return upper ? hex : hex.ToLowerInvariant();
            }
        }
    }
