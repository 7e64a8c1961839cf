/*
 * Reassembles a payload that arrives as indexed string chunks and turns it back into a UTF-8
 * string. AddChunk fills slots in any order and counts each slot once. Decode then joins the
 * slots, checks the total length and maps the URL-safe base64 alphabet back before decoding.
 */
using System;
using System.Text;

namespace Dorreno.Rhino
{
    /// <summary>
    /// Collects the string chunks of a chunked request and decodes them back
    /// into the original UTF-8 string.
    ///
    /// URL-safe base64 may contain '+', '/' and '=', which Rhino's command
    /// pickers would otherwise split on, so the alphabet is remapped and the
    /// '=' padding stripped before sending; this restores it.
    /// </summary>
    public class ChunkedDataReceiver
    {
        /// <summary>
        /// One slot per expected chunk; a null slot means that chunk has not arrived yet.
        /// </summary>
        private readonly string[] _chunks;
        private readonly int _expectedLength;
        /// <summary>
        /// Counts distinct filled slots, so a resent chunk is not counted twice and IsComplete
        /// stays exact.
        /// </summary>
        private int _received;

        public string CommandName { get; }
        public string RequestId { get; }
        public DateTime LastActivity { get; private set; }

        public ChunkedDataReceiver(string commandName, int expectedChunks, int expectedLength, string requestId)
        {
            if (expectedChunks <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(expectedChunks), "A chunked request needs at least one chunk");
            }
            CommandName = commandName;
            RequestId = requestId;
            _chunks = new string[expectedChunks];
            _expectedLength = expectedLength;
            LastActivity = DateTime.Now;
        }

        public bool IsComplete => _received == _chunks.Length;

        public void AddChunk(int index, string data)
        {
            if (index < 0 || index >= _chunks.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"Chunk {index} is outside the expected 0-{_chunks.Length - 1}");
            }
            if (_chunks[index] == null)
            {
                _received++;
            }
            _chunks[index] = data;
            LastActivity = DateTime.Now;

            // Logs on the first chunk and each time progress crosses a 25% step. With 8 chunks,
            // the 2nd gives 25 against 12, so it logs, while the 3rd gives 37 against 25 and does
            // not.
            var progress = (_received * 100) / _chunks.Length;
            var previous = ((_received - 1) * 100) / _chunks.Length;
            if (progress / 25 > previous / 25 || _received == 1)
            {
                global::Rhino.RhinoApp.WriteLine($"[{CommandName}] Receiving script... {progress}%");
            }
        }

        public string Decode()
        {
            // string.Concat treats unfilled null slots as empty, so missing chunks show up as a
            // short length below; a negative expected length skips that check.
            var encoded = string.Concat(_chunks);
            if (_expectedLength >= 0 && encoded.Length != _expectedLength)
            {
                throw new FormatException($"received {encoded.Length} of {_expectedLength} encoded characters");
            }
            return DecodeUrlSafeBase64(encoded);
        }

        public static string DecodeUrlSafeBase64(string encoded)
        {
            var standard = encoded.Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding: a length of 6 gets "==" and 7 gets "=". A remainder
            // of 1 is left as is, so FromBase64String rejects it and control reaches the catch.
            switch (standard.Length % 4)
            {
                case 2: standard += "=="; break;
                case 3: standard += "="; break;
            }

            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(standard));
            }
            catch (FormatException error)
            {
                // A damaged script must never be executed.
                throw new FormatException("Rhino received a corrupted request from Dorreno (" + error.Message + "). Nothing was run — resend it.", error);
            }
        }
    }
}
