// Stand-in for Rhino 8's "Python 3 Script" Grasshopper component (RhinoCodePluginGH), shipped with the
// Grasshopper stand-in: it holds its code and variable parameters and runs the code with python3,
// each input bound to a variable (converted to its type hint) and each output read back from the variable of its name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace RhinoCodePluginGH.Components
{
    /// <summary>
    /// Rhino 8 runs the script inside its own embedded Python 3 runtime. This stub instead writes
    /// the script to a temporary file and starts an external python3 process, passing inputs and
    /// outputs as encoded text.
    /// </summary>
    public class Python3Component : GH_Component, IGH_VariableParameterComponent
    {
        private const string Epilogue = @"
import base64 as _gh_b64, sys as _gh_sys
def _gh_enc(v):
    if v is None: return 'z:'
    if isinstance(v, bool): return 'b:' + ('1' if v else '0')
    if isinstance(v, int): return 'i:' + str(v)
    if isinstance(v, float): return 'n:' + repr(v)
    return 's:' + _gh_b64.b64encode(str(v).encode('utf-8')).decode('ascii')
with open(_gh_sys.argv[1], 'w') as _gh_f:
    for _gh_n in _gh_outputs:
        _gh_v = globals().get(_gh_n)
        _gh_l = isinstance(_gh_v, (list, tuple))
        _gh_f.write(_gh_n + '\t' + ('L' if _gh_l else 'I') + ''.join('\t' + _gh_enc(x) for x in (_gh_v if _gh_l else [_gh_v])) + '\n')
";

        public Python3Component() : base("Python 3 Script", "Py3", "A Python 3 script component", "Maths", "Script") { }

        public override Guid ComponentGuid => new Guid("719467e6-7cf5-4848-99b0-c5dd57e5442c");
        public string Code { get; set; } = "";

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            Params.RegisterInputParam(Variable("x"));
            Params.RegisterInputParam(Variable("y"));
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("out", "out", "The script's printed output and errors", GH_ParamAccess.item);
            Params.RegisterOutputParam(Variable("a"));
        }

        private static IGH_Param Variable(string name) =>
            new ScriptVariableParam { Name = name, NickName = name, Description = "Script variable " + name, Optional = true, Access = GH_ParamAccess.item };

        private static bool IsScript(IGH_Param p) => p.Name.Equals("script", StringComparison.OrdinalIgnoreCase);
        private static bool IsOut(IGH_Param p) => p.Name == "out";

        public bool CanRemoveParameter(GH_ParameterSide side, int index) =>
            side == GH_ParameterSide.Input ? index >= 0 && index < Params.Input.Count : index >= 0 && index < Params.Output.Count && !IsOut(Params.Output[index]);

        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            var used = (side == GH_ParameterSide.Input ? Params.Input : Params.Output).Select(p => p.NickName).ToList();
            var names = side == GH_ParameterSide.Input ? "xyzuvwpqrst" : "abcdefghijk";
            var name = names.Select(c => c.ToString()).FirstOrDefault(n => !used.Contains(n)) ?? (side == GH_ParameterSide.Input ? "x" : "a") + used.Count;
            return Variable(name);
        }

        /// <summary>A variable whose nickname was cleared takes its name again.</summary>
        public void VariableParameterMaintenance()
        {
            foreach (var p in Params.Input.Concat(Params.Output).Where(p => string.IsNullOrWhiteSpace(p.NickName))) p.NickName = p.Name;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputs = Params.Input;
            string code = Code, source = null;
            int scriptIndex = inputs.FindIndex(IsScript);
            if (scriptIndex >= 0 && DA.GetData(scriptIndex, ref source) && !string.IsNullOrWhiteSpace(source)) code = source;
            if (string.IsNullOrWhiteSpace(code)) return;

            var script = new StringBuilder("import base64 as _gh_b64\n_gh_s = lambda s: _gh_b64.b64decode(s).decode('utf-8')\n");
            for (int i = 0; i < inputs.Count; i++)
            {
                if (i == scriptIndex) continue;
                object value = null;
                if (inputs[i].Access == GH_ParamAccess.tree)
                {
                    DA.GetDataTree(i, out GH_Structure<IGH_Goo> tree);
                    value = tree.Paths.ToDictionary(p => p.ToString(), p => (object)tree.get_Branch(p).Select(g => Plain(inputs[i], g)).ToList());
                }
                else if (inputs[i].Access == GH_ParamAccess.list)
                {
                    var list = new List<IGH_Goo>();
                    DA.GetDataList(i, list);
                    value = list.Select(g => Plain(inputs[i], g)).ToList();
                }
                else
                {
                    IGH_Goo goo = null;
                    if (DA.GetData(i, ref goo)) value = Plain(inputs[i], goo);
                }
                script.Append(inputs[i].NickName).Append(" = ").Append(Literal(value)).Append('\n');
            }
            var outputs = Params.Output.Where(p => !IsOut(p)).Select(p => Literal(p.NickName));
            script.Append(code).Append("\n_gh_outputs = [").Append(string.Join(", ", outputs)).Append("]\n").Append(Epilogue);
            Run(DA, script.ToString());
        }

        private void Run(IGH_DataAccess DA, string script)
        {
            string file = Path.GetTempFileName(), results = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, script);
                var info = new ProcessStartInfo("python3", $"\"{file}\" \"{results}\"")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                info.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                string output, errors;
                using (var process = Process.Start(info))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    errors = error.Result;
                    if (process.ExitCode != 0)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errors.Split('\n').LastOrDefault(l => l.Trim().Length > 0) ?? "python3 failed");
                }
                int outIndex = Params.Output.FindIndex(IsOut);
                if (outIndex >= 0) DA.SetData(outIndex, output + errors);
                foreach (var line in File.ReadAllLines(results))
                {
                    var fields = line.Split('\t');
                    int index = Params.Output.FindIndex(p => !IsOut(p) && p.NickName == fields[0]);
                    if (index < 0) continue;
                    var values = fields.Skip(2).Select(Decode).ToList();
                    if (fields[1] == "L" || Params.Output[index].Access != GH_ParamAccess.item) DA.SetDataList(index, values);
                    else DA.SetData(index, values.FirstOrDefault());
                }
            }
            finally
            {
                File.Delete(file);
                File.Delete(results);
            }
        }

        /// <summary>The item as the script sees it: a plain value, converted to the input's type hint.</summary>
        private object Plain(IGH_Param param, IGH_Goo goo)
        {
            var value = goo?.ScriptVariable();
            // Any value other than null, text, bool, int or double reaches the script only as its
            // ToString text. Rhino 8 passes the .NET or RhinoCommon object itself.
            if (!(value == null || value is string || value is bool || value is int || value is double)) value = goo.ToString();
            var hint = (param as ScriptVariableParam)?.Converter;
            if (value == null || hint == null || hint.Type == typeof(object)) return value;
            if (GooConvert.TryChange(value, hint.Type, out var converted)) return converted;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{param.NickName}: cannot convert '{value}' to {hint.TypeName}");
            return null;
        }

        private static string Literal(object value)
        {
            switch (value)
            {
                case null: return "None";
                case bool b: return b ? "True" : "False";
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                case double d: return "float('" + d.ToString("R", CultureInfo.InvariantCulture) + "')";
                case string s: return "_gh_s('" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "')";
                case IDictionary<string, object> tree: return "{" + string.Join(", ", tree.Select(kv => Literal(kv.Key) + ": " + Literal(kv.Value))) + "}";
                case IEnumerable list: return "[" + string.Join(", ", list.Cast<object>().Select(Literal)) + "]";
                default: return Literal(value.ToString());
            }
        }

        /// <summary>
        /// Results come back only as None, bool, whole number (a long, or the digits as text when
        /// they don't fit), float or text. Other Python objects arrive as their str text, whereas
        /// Rhino 8 hands the objects themselves to Grasshopper.
        /// </summary>
        private static object Decode(string field)
        {
            string text = field.Substring(2);
            switch (field[0])
            {
                case 'b': return text == "1";
                case 'i': return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? (object)l : text;
                case 'n': return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
                case 's': return Encoding.UTF8.GetString(Convert.FromBase64String(text));
                default: return null;
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("Code", Code);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("Code")) Code = reader.GetString("Code");
            return base.Read(reader);
        }
    }

    /// <summary>A script variable; the type hint selected in its TypeHints converts each item before the script sees it.</summary>
    public class ScriptVariableParam : Param_GenericObject
    {
        public ScriptVariableParam() { TypeHints = new TypeHintList(this); }

        public TypeHintList TypeHints { get; }
        public TypeHint Converter { get; internal set; }
    }

    public sealed class TypeHint
    {
        /// <summary>
        /// Only these five hints exist here, and Rhino 8 also offers geometry and other RhinoCommon
        /// type hints.
        /// </summary>
        internal static readonly TypeHint[] All =
        {
            new TypeHint("object", typeof(object)), new TypeHint("int", typeof(int)), new TypeHint("float", typeof(double)),
            new TypeHint("str", typeof(string)), new TypeHint("bool", typeof(bool)),
        };

        private TypeHint(string name, Type type) { TypeName = name; Type = type; }

        public string TypeName { get; }
        public Type Type { get; }
    }

    /// <summary>The hints a script variable offers; selecting one (by type or by name) expires the variable.</summary>
    public sealed class TypeHintList
    {
        private readonly ScriptVariableParam m_param;

        internal TypeHintList(ScriptVariableParam param) { m_param = param; }

        public bool Select(Type type) => Use(TypeHint.All.FirstOrDefault(h => h.Type == type));
        public bool Select(string name) => Use(TypeHint.All.FirstOrDefault(h => h.TypeName.Equals(name, StringComparison.OrdinalIgnoreCase)));

        private bool Use(TypeHint hint)
        {
            if (hint == null) return false;
            m_param.Converter = hint;
            m_param.ExpireSolution(false);
            return true;
        }
    }
}
