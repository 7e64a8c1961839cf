using System;

namespace Dorreno.Rhino
{
    public static class BridgeEncoding
    {
        /// <summary>
        /// Decodes a UTF-8 base64url payload (RFC 4648 §5: '-'/'_', no padding) from Dorreno
        /// into standard base64 before handing it to .NET.
        /// </summary>
        public static string DecodeUrlSafeBase64(string encoded)
        {
            string s = encoded.Replace('-', '+').Replace('_', '/');
            // Base64url omits padding; a remainder of 2 needs "==" and 3 needs "=", so "YQ"
            // becomes "YQ==". A remainder of 1 is never valid and is left for the decoder to
            // reject.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }

            try
            {
                var bytes = Convert.FromBase64String(s);
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch (FormatException ex)
            {
                throw new FormatException(
                    $"Rhino received a corrupted request from Dorreno ({ex.Message}). " +
                    "Nothing was run — resend it.", ex);
            }
        }
    }
}
