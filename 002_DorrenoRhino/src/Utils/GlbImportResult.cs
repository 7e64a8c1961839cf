/*
 * Holds a GLB import's outcome: success flag, message and created object IDs.
 */
using System;
using System.Collections.Generic;

namespace Dorreno.Rhino.Utils
{
    public class GlbImportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Starts empty, so callers can add IDs without creating the list first.
        /// </summary>
        public List<Guid> CreatedObjectIds { get; set; } = new List<Guid>();
    }
}
