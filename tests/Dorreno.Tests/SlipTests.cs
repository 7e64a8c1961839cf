using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace DorrenoTests
{
    /// <summary>The slips of issue 7, each through the job that showed it.</summary>
    public class SlipTests
    {
        [Fact]
        public void FileImportPlacesANodeTranslatedGlbInCentimetres()
        {
            TestHost.Start();
            string file = Path.Combine(SiteFixture.Files, "node_transform.glb");
            var doc = RhinoDoc.ActiveDoc;
            var units = doc.ModelUnitSystem;
            doc.ModelUnitSystem = UnitSystem.Centimeters;
            try
            {
                int before = doc.Objects.Count;
                TestHost.Type($"_-Import \"{file}\"");
                var mesh = (Mesh)doc.Objects.Skip(before).Single().Geometry;
                // The vertex at the node's origin: glTF (1, 2, 3) m is Rhino (1, -3, 2) m.
                Assert.Contains(mesh.Vertices, v => System.Math.Abs(v.X - 100) < 1e-3 && System.Math.Abs(v.Y + 300) < 1e-3 && System.Math.Abs(v.Z - 200) < 1e-3);
            }
            finally { doc.ModelUnitSystem = units; }
        }
    }
}
