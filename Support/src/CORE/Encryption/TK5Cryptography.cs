using System;
using System.Linq;

namespace CORE.Encryption
{
    public static class TK5Cryptography
    {
        //The encoded form is the decimal character codes, each behind a '!': "!115!121!110!99" is "sync"
        public static string DecodeString(string encoded)
        {
            // Empty pieces are dropped, so "!!65" gives "A". A piece that is not an integer makes
            // int.Parse throw.
            var codes = encoded.Split('!', StringSplitOptions.RemoveEmptyEntries);
            return new string(codes.Select(c => (char)int.Parse(c)).ToArray());
        }
    }
}
