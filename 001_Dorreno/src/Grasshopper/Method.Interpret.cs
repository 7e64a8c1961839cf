/*
 * Declares a value type that groups meshes, display materials, material names, bitmaps, an info
 * text and a RequestState into one result.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Display;
using Rhino;
using Dorreno.Templates;
using System.Drawing; // Needed for Bitmap



namespace Dorreno.Grasshopper
{
    // Result of processing a loaded glTF model
    internal struct ModelProcessingOutput
    {
        /// <summary>
        /// Copies of this struct share the same list objects.
        /// </summary>
        public List<Mesh> Meshes;
        public List<DisplayMaterial> Materials;
        public List<string> MaterialNames;
        public List<Bitmap> LoadedBitmapsForThisGltf;
        public string Info;
        public RequestState OutcomeState;
    }
}
