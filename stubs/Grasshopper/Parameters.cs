// Stand-in for Grasshopper (Grasshopper.Kernel.Parameters): the parameter types the plug-ins and the
// stand-in's own components register.
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    /// <summary>
    /// Each of these derives straight from GH_Param. Grasshopper's versions are persistent
    /// parameters, so unlike them these hold no internalised (persistent) data of their own.
    /// </summary>
    public class Param_GenericObject : GH_Param<IGH_Goo>
    {
        public Param_GenericObject() : base("Generic Data", "Generic", "Contains a collection of generic data", "Params", "Primitive", GH_ParamAccess.item) { }
    }

    public class Param_String : GH_Param<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive", GH_ParamAccess.item) { }
    }

    public class Param_Boolean : GH_Param<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive", GH_ParamAccess.item) { }
    }

    public class Param_Mesh : GH_Param<GH_Mesh>
    {
        public Param_Mesh() : base("Mesh", "Mesh", "Contains a collection of polygon meshes", "Params", "Geometry", GH_ParamAccess.item) { }
    }

    public class Param_FilePath : GH_Param<GH_String>
    {
        public Param_FilePath() : base("File Path", "File", "Contains a collection of file paths", "Params", "Primitive", GH_ParamAccess.item) { }
        public override string TypeName => "File Path";
    }
}
