/*
 * Grasshopper component that runs a remote workflow in two request phases. With no schema loaded,
 * it reads a workflow ID and sends a GET for that workflow's schema. Once the schema parses,
 * UpdateParameters rebuilds the inputs and outputs from it. Later solutions POST every input tree
 * as JSON and write the returned values to the matching outputs. A pass with _shouldExpire set
 * consumes _response according to _currentState, and the flags _schemaLoaded and
 * _parametersUpdated pick which phase runs; the context menu, Read and Write reset or restore
 * these flags along with _id, the schema and the instance ID.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Rhino;
using System.Windows.Forms;
using System.Windows;
using System.Collections;
using Dorreno.Grasshopper.Properties;
using Point = System.Drawing.Point;
using System.Drawing;

namespace Dorreno.Grasshopper
{
    /// <summary>
    /// GETAsync, POSTAsync, _currentState, _response and _shouldExpire come from this base template
    /// and drive the request cycle used by SolveInstance.
    /// </summary>
    public class DorreNoComponent : Dorreno.Templates.GH_Component_HTTPAsync
    {
        /// <summary>
        /// Workflow ID used in the API URLs and in the editor and gallery links; a reload keeps it,
        /// while OnResetComponent clears it.
        /// </summary>
        private string _id;
        private string _apiKey;
        /// <summary>
        /// While false, SolveInstance only resolves an ID and requests the schema; it becomes true
        /// only after a schema response passes the format check.
        /// </summary>
        private bool _schemaLoaded;
        /// <summary>
        /// Instance ID returned by the last execution and sent back with the next POST; a new ID, a
        /// reset or a reload sets it to null, so the next request carries null.
        /// </summary>
        private string _dorreno_instance_id;
        private SchemaDefinition _schema;
        /// <summary>
        /// Set only inside UpdateParameters once the schema parameters exist; execution requests
        /// are sent only while it is true.
        /// </summary>
        private bool _parametersUpdated;
        private const string ENV_VAR_NAME = "DORRENO_API_KEY";
        private const string GH_SETTING_NAME = "DorrenoComponent:ApiKey";
        /// <summary>
        /// Base address for every API call and browser link, read once when the type initialises;
        /// the environment variable overrides the built-in default.
        /// </summary>
        private static readonly string SITE_URL = Environment.GetEnvironmentVariable("DORRENO_SITE_URL") ?? "https://dorreno.com";

        public DorreNoComponent()
          : base("Dorreno", "Dorreno",
              "Execute a Dorreno workflow",
              "Dorreno", "Dorreno")
        {
            _schemaLoaded = false;
            _parametersUpdated = false;

            // Load API Key on initialization
            LoadApiKey();
        }

        public override void CreateAttributes()
        {
            // Default attributes, so the component is drawn with the standard layout.
            m_attributes = new GH_ComponentAttributes(this);
        }

        /// <summary>
        /// Resolves _apiKey in a fixed order: Grasshopper persistent settings first, then the
        /// user-level environment variable. A key found in the environment is copied into the
        /// settings, so later loads take the first branch. If neither source gives a non-empty
        /// value, _apiKey stays null and the user is told to set it from the menu.
        /// </summary>
        private void LoadApiKey()
        {
            // 1. Try Grasshopper settings first --default way for GH components
            string storedKey = global::Grasshopper.Instances.Settings.GetValue(GH_SETTING_NAME, string.Empty);

            if (!string.IsNullOrEmpty(storedKey))
            {
                _apiKey = storedKey;
                Message = "API Key loaded from GH settings";
                return;
            }

            // 2. Migration: Try environment variable --Importantly used for migration based on old versions.
            try 
            {
                string envKey = Environment.GetEnvironmentVariable(ENV_VAR_NAME, EnvironmentVariableTarget.User);
                if (!string.IsNullOrEmpty(envKey))
                {
                    _apiKey = envKey;
                    Message = "API Key migrated from env";
                    
                    // Save to GH settings immediately to "lock" it in
                    global::Grasshopper.Instances.Settings.SetValue(GH_SETTING_NAME, _apiKey);
                    global::Grasshopper.Instances.Settings.WritePersistentSettings();

                    return;
                }
            }
            catch (System.Exception) 
            {
                // Likely no permission to read user env vars (rare).
            }
            
            Message = "API Key not set";
            RhinoApp.WriteLine("Dorreno API key not found. Please add it via the component right-click menu.");
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Only allow ID input initially.
            // If schema is loaded, parameters are managed manually by UpdateParameters,
            // and this method won't be called for subsequent parameter changes.
            if (!_schemaLoaded)
            {
                pManager.AddTextParameter("ID", "ID", "Dorreno workflow ID", GH_ParamAccess.item);
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs are added dynamically, so register none initially.
        }

        /// <summary>
        /// Rebuilds the parameter lists from _schema and carries wires across by parameter Name,
        /// which holds the schema Id. Connections are recorded before Clear because the old
        /// parameter objects are discarded. Example: an input with Id "width" wired to a slider
        /// keeps that slider if the new schema still has "width"; an Id that left the schema loses
        /// its wires. Does nothing while _schema is null.
        /// </summary>
        private void UpdateParameters()
        {
            if (_schema == null) return;

            // --- Store existing connections ---
            var inputConnections = new Dictionary<string, List<IGH_Param>>();
            var outputConnections = new Dictionary<string, List<IGH_Param>>();

            foreach (var param in Params.Input)
            {
                if (param.Sources != null && param.Sources.Count > 0)
                {
                    // A copy of the source list is stored, so the later RemoveAllSources on the
                    // old parameter cannot empty the saved list.
                    inputConnections[param.Name] = new List<IGH_Param>(param.Sources);
                }
            }

            foreach (var param in Params.Output)
            {
                if (param.Recipients != null && param.Recipients.Count > 0)
                {
                    outputConnections[param.Name] = new List<IGH_Param>(param.Recipients);
                }
            }

            // The old parameter objects are kept so the scheduled callback can detach their wires
            // after they leave the component.
            var oldInputParams = new List<IGH_Param>(Params.Input);
            var oldOutputParams = new List<IGH_Param>(Params.Output);

            // --- Clear and Re-register Parameters ---
            Params.Input.Clear();
            Params.Output.Clear();

            foreach (var inputParam in _schema.Inputs)
            {
                // Inputs take generic objects with tree access, so any data type and branch
                // structure reaches ParseDataTreeInputToJson unchanged.
                var param = new Param_GenericObject
                {
                    Name = inputParam.Id, // Keep Name as ID for data mapping
                    NickName = inputParam.Label, // Use Label for display
                    Description = inputParam.Description,
                    Access = GH_ParamAccess.tree
                };
                Params.RegisterInputParam(param);
            }

            foreach (var outputParam in _schema.Outputs)
            {
                // Outputs use list access, matching the flat SetDataList calls that SolveInstance
                // makes for each output.
                var param = new Param_GenericObject
                {
                    Name = outputParam.Id, // Keep Name as ID for data mapping
                    NickName = outputParam.Label, // Use Label for display
                    Description = outputParam.Description,
                    Access = GH_ParamAccess.list
                };
                Params.RegisterOutputParam(param);
            }

            // Grasshopper is told that the parameter set changed so the component layout refreshes
            // before the rewiring runs.
            Params.OnParametersChanged();
            _parametersUpdated = true; // Mark that runtime data still needs to be fetched

            // --- Schedule reconnection AFTER solution ---
            var doc = OnPingDocument();
            if (doc != null)
            {
                // Schedule with a short delay so it runs after the current solution
                doc.ScheduleSolution(10, d =>
                {
                    // Detach the old parameters
                    foreach (var param in oldInputParams)
                    {
                        param.RemoveAllSources();
                    }
                    foreach (var param in oldOutputParams)
                    {
                        // ToList iterates over a snapshot, so removing sources cannot disturb the
                        // loop.
                        foreach (var recipient in param.Recipients.ToList())
                        {
                            recipient.RemoveSource(param);
                        }
                    }

                    // Re-wire connections
                    foreach (var param in Params.Input)
                    {
                        // Matching is by Name only; a new parameter with no stored entry stays
                        // unwired.
                        if (inputConnections.TryGetValue(param.Name, out var sources))
                        {
                            foreach (var source in sources)
                            {
                                param.AddSource(source);
                            }
                        }
                    }

                    foreach (var param in Params.Output)
                    {
                        if (outputConnections.TryGetValue(param.Name, out var recipients))
                        {
                            foreach (var recipient in recipients)
                            {
                                // Output wires are restored from the downstream side, since
                                // AddSource is called on each recipient.
                                recipient.AddSource(param);
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Builds the context menu: two reset commands, browser links built from SITE_URL and _id,
        /// then either the masked stored key or a signup link, and a text box for entering a new
        /// key.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Load New Dorreno", OnResetComponent);
            Menu_AppendItem(menu, "Reset Dorreno", OnReloadSchema);

            Menu_AppendSeparator(menu);

            Menu_AppendItem(menu, "Edit Dorreno", (s, e) => {
                // With _id null the link still opens, with an empty id query value.
                Process.Start(new ProcessStartInfo { FileName = $"{SITE_URL}/editor?id={_id}", UseShellExecute = true });
            });

            Menu_AppendItem(menu, "View Gallery", (s, e) => {
                Process.Start(new ProcessStartInfo { FileName = $"{SITE_URL}/dashboard/gallery?id={_id}", UseShellExecute = true });
            });

            Menu_AppendItem(menu, "Open Documentation", (s, e) => {
                Process.Start(new ProcessStartInfo { FileName = "https://docs.dorreno.com/node-reference/plugins", UseShellExecute = true });
            });
            Menu_AppendSeparator(menu);

            if (_apiKey != null)
            {
                // The last argument disables the item, so the masked key is shown for display
                // only.
                Menu_AppendItem(menu, $"Current Key: {GetMaskedApiKey(_apiKey)}", null, false);
            }
            else
            {
                Menu_AppendItem(menu, "Get an API Key", (s, e) => {
                    Process.Start(new ProcessStartInfo { FileName = $"{SITE_URL}/signup/grasshopper", UseShellExecute = true });
                });
            }

            // The key is applied only when Return is pressed; the empty second handler ignores
            // other text changes, and true keeps the menu open while the box has focus.
            Menu_AppendTextItem(menu, "Set API Key", (sender, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    var box = sender as GH_MenuTextBox;
                    if (box != null)
                    {
                        // The new key is in memory at once, so it is used by the next solution
                        // even if saving below fails.
                        _apiKey = box.Text;
                        
                        // Save to Grasshopper settings and the user environment
                        try
                        {
                            global::Grasshopper.Instances.Settings.SetValue(GH_SETTING_NAME, _apiKey);
                            global::Grasshopper.Instances.Settings.WritePersistentSettings();
                            
                            // The key is also written to the user environment variable, which
                            // LoadApiKey falls back to when the settings entry is empty.
                            Environment.SetEnvironmentVariable(ENV_VAR_NAME, _apiKey, EnvironmentVariableTarget.User);
                            
                            Message = "API Key Set & Saved";
                        }
                        catch (Exception ex)
                        {
                            Message = "API Key Set (Failed to Save)";
                            RhinoApp.WriteLine($"Failed to save API key to environment: {ex.Message}");
                        }

                        // Re-solving lets an execution that stopped on a missing key run now with
                        // the new one.
                        ExpireSolution(true);
                    }
                }
            }, (sender, e) => { }, true);
        }

        /// <summary>
        /// Shows the first and last four characters, e.g. "abcd1234wxyz" becomes "abcd...wxyz";
        /// null, empty and keys shorter than eight characters show only asterisks.
        /// </summary>
        private string GetMaskedApiKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length < 8) return "********";
            return key.Substring(0, 4) + "..." + key.Substring(key.Length - 4);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // The description shown once the component sits in a document points users to the
            // documentation menu item.
            Description = "Execute a Dorreno workflow. For detailed documentation, right-click and select 'Open Documentation'.";
        }

        /// <summary>
        /// Returns the component to its first state. All schema and instance state is cleared,
        /// every input is unwired and replaced by a single string ID parameter, and the outputs are
        /// detached and removed. Because _id is now null, the new solution waits for an ID.
        /// </summary>
        private void OnResetComponent(object sender, EventArgs e)
        {
            _schemaLoaded = false;
            _schema = null;
            _id = null;
            _dorreno_instance_id = null;
            _parametersUpdated = false;

            // The removed parameters are unwired first, so no other component keeps a wire to them.
            foreach (var input in Params.Input) input.RemoveAllSources();
            Params.Input.Clear();

            var param = new Param_String
            {
                Name = "ID",
                NickName = "ID",
                Description = "ID of the Dorreno to execute. Look for your Dorreno ID in the editor url https://dorreno.com/editor?id=",
                Access = GH_ParamAccess.item
            };
            Params.RegisterInputParam(param);

            foreach (var output in Params.Output) foreach (var recipient in output.Recipients.ToList()) recipient.RemoveSource(output);
            Params.Output.Clear();
            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        /// <summary>
        /// Keeps _id but clears the phase flags and the instance ID, so the next solution requests
        /// the schema again for the same ID. _schema stays until a new response replaces it, and an
        /// empty _id falls back to a full reset. The final Message text is the one SolveInstance
        /// checks so it can keep the reload wording.
        /// </summary>
        private void OnReloadSchema(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_id))
            {
                OnResetComponent(sender, e);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No ID set. Please provide a Dorreno ID.");
                return;
            }

            _dorreno_instance_id = null;
            Message = "Cleared History";
            _schemaLoaded = false;
            _parametersUpdated = false;
            Message = "Reloading Schema...";
            ExpireSolution(true);
        }

        /// <summary>
        /// Serializes a tree input into a JSON object keyed by branch path, with the path indices
        /// joined by colons and each item turned into text. Example: two items in branch {0;1} and
        /// one in {2} give keys "0:1" and "2" holding string lists of two and one entries. An
        /// unreadable tree gives "{}", with a warning only when the parameter actually holds data.
        /// A serialization failure gives null, which makes SolveInstance stop.
        /// </summary>
        public static string ParseDataTreeInputToJson(IGH_DataAccess DA, string paramName, GH_Component component = null)
        {
            var treeInput = new GH_Structure<IGH_Goo>();

            if (!DA.GetDataTree(paramName, out treeInput) || treeInput == null)
            {
                if (component != null)
                {
                    bool hasInputData = false;
                    // The parameter is looked up by Name or NickName to see whether it holds data
                    // the tree read missed.
                    int inputIndex = component.Params.Input.FindIndex(p => p.Name == paramName || p.NickName == paramName);
                    if (inputIndex >= 0 && component.Params.Input[inputIndex].VolatileData.DataCount > 0)
                    {
                        hasInputData = true;
                    }

                    if (hasInputData)
                    {
                        component.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input '{paramName}' could not be read as a DataTree. Ensure data has a tree structure.");
                    }
                }
                return "{}";
            }

            var jsonDictionary = new Dictionary<string, List<string>>();

            foreach (var path in treeInput.Paths)
            {
                string pathStr = string.Join(":", path.Indices);
                // Every item goes through GetStringifiedValue, so the JSON holds only strings and
                // the original data types are not kept.
                if (treeInput.get_Branch(path) is IList<IGH_Goo> branch)
                {
                    var stringifiedBranch = branch
                        .Select(goo => GetStringifiedValue(goo))
                        .ToList();
                    jsonDictionary[pathStr] = stringifiedBranch;
                }
            }
            try
            {
                return JsonConvert.SerializeObject(jsonDictionary, Formatting.None);
            }
            catch (Exception jsonEx)
            {
                RhinoApp.WriteLine($"Error serializing data tree '{paramName}' to JSON: {jsonEx.Message}");
                if (component != null) { component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to serialize input '{paramName}' to JSON: {jsonEx.Message}"); }
                return null;
            }
        }

        /// <summary>
        /// Reads one item by parameter name and converts it with the same precedence as the object
        /// overload; it returns null when the read fails or yields no value.
        /// </summary>
        private static string GetStringifiedValue(IGH_DataAccess DA, string paramName)
        {
            object rawData = null;

            if (!DA.GetData(paramName, ref rawData))
            {
                return null;
            }

            if (rawData == null) return null;

            if (rawData is GH_ObjectWrapper wrapper)
                return wrapper.Value?.ToString();

            if (rawData is IGH_Goo goo)
                return goo.ToString();

            var valueProp = rawData.GetType().GetProperty("Value");
            if (valueProp != null)
                return valueProp.GetValue(rawData)?.ToString();

            return rawData.ToString();
        }

        /// <summary>
        /// Converts a value to text in a fixed order: a wrapper's inner value, then a goo's own
        /// ToString, then any public Value property read by reflection, and finally plain ToString.
        /// The wrapper test must come first because a wrapper is also goo. A null input, or a null
        /// wrapped value or Value property, gives null.
        /// </summary>
        private static string GetStringifiedValue(object data)
        {
            if (data == null) return null; 

            if (data is GH_ObjectWrapper wrapper)
                return wrapper.Value?.ToString();

            if (data is IGH_Goo goo)
                return goo.ToString();

            var valueProp = data.GetType().GetProperty("Value");
            if (valueProp != null)
                return valueProp.GetValue(data)?.ToString();


            return data.ToString();
        }

        /// <summary>
        /// Works in three modes. With _shouldExpire set, it only consumes the last response.
        /// Without a loaded schema, it resolves an ID and sends a schema GET. With the schema
        /// loaded and the parameters rebuilt, it gathers every input into JSON and sends the
        /// execution POST.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (_shouldExpire)
            {
                switch (_currentState)
                {
                    case Templates.RequestState.Off:
                        Message = "Inactive";
                        _currentState = Templates.RequestState.Idle;
                        break;
                    // The error text in _response becomes the runtime message, and the state goes
                    // back to Idle for the next attempt.
                    case Templates.RequestState.Error:
                        Message = "ERROR";
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _response);
                        _currentState = Templates.RequestState.Idle;
                        break;
                    case Templates.RequestState.Done:
                        Message = "Complete!";

                        // A Done response is read as a schema or as an execution result depending
                        // on the phase, told apart by _schemaLoaded.
                        if (!_schemaLoaded)
                        {
                            try
                            {
                                _schema = JsonConvert.DeserializeObject<SchemaDefinition>(_response);
                                // A missing Inputs or Outputs array counts as a bad format, so the
                                // flag is never set for a partial schema.
                                if (_schema == null || _schema.Inputs == null || _schema.Outputs == null) { throw new Exception("Schema response is not in the expected format."); }
                                _schemaLoaded = true;
                                Message = "Schema Loaded.";
                                // Parameter changes run on the UI thread; _parametersUpdated
                                // becomes true only inside UpdateParameters, not here.
                                RhinoApp.InvokeOnUiThread(new Action(() => { UpdateParameters(); }));
                            }
                            catch (Exception ex)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to parse schema: " + ex.Message + ". Response: " + _response);
                                _schemaLoaded = false;
                                _schema = null;
                            }
                        }
                        else if (_parametersUpdated)
                        {
                            try
                            {
                                // An execution response carries metadata as a JSON string, the
                                // instance ID to send next time, and one entry per output with Id
                                // and Data.
                                var responseData = JsonConvert.DeserializeObject<DorrenoResponse>(_response);
                                if (responseData == null || responseData.data == null) { throw new Exception("Dorreno execution response is not in the expected format."); }

                                if (!string.IsNullOrEmpty(responseData.metadata))
                                {
                                    try
                                    {
                                        // Metadata that does not parse into this shape is shown
                                        // raw as a remark instead of failing the response.
                                        var calcMetadata = JsonConvert.DeserializeObject<CalculationMetadata>(responseData.metadata);
                                        if (!string.IsNullOrEmpty(calcMetadata?.statusMessage))
                                        {
                                            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, calcMetadata.statusMessage);
                                        }
                                        if (!string.IsNullOrEmpty(calcMetadata?.errorMessage))
                                        {
                                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, calcMetadata.errorMessage);
                                        }
                                    }
                                    catch { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Metadata: " + responseData.metadata); }
                                }

                                // Stored so the next POST sends it back; Write persists it with
                                // the document.
                                _dorreno_instance_id = responseData.dorreno_instance_id;

                                foreach (var outputParam in responseData.data)
                                {
                                    // Outputs the component no longer has are skipped with a
                                    // warning, and the rest of the response is still written.
                                    if (Params.IndexOfOutputParam(outputParam.Id) == -1)
                                    {
                                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Output parameter '{outputParam.Id}' not found in component. Schema might be outdated. Try right-clicking the node and choosing 'Reset Dorreno' to reload it.");
                                        continue;
                                    }

                                    // A JSON array becomes a flat list on the output, and any
                                    // other value becomes a one-item list; array items that are
                                    // themselves arrays or objects stay as JSON tokens.
                                    if (outputParam.Data is JArray jArray)
                                    {
                                        var flatList = jArray.ToObject<List<object>>();
                                        DA.SetDataList(outputParam.Id, flatList);
                                    }
                                    else
                                    {
                                        DA.SetDataList(outputParam.Id, new List<object> { outputParam.Data });
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to process Dorreno response: " + ex.Message + ". Response: " + _response);
                            }
                        }
                        // Idle is set even when parsing failed, so the component is ready for the
                        // next request.
                        _currentState = Templates.RequestState.Idle;
                        break;
                }
                // With the flag cleared, the next solution goes to the request branches instead of
                // reprocessing this response.
                _shouldExpire = false;
                return;
            }

            // Schema phase: the ID comes either from the ID input or from the stored _id.
            if (!_schemaLoaded)
            {
                string idInput = null;
                var idParam = Params.Input.Any(p => p.Name == "ID");
                bool idInputAccessed = false;

                if (idParam)
                {
                    idInputAccessed = DA.GetData("ID", ref idInput);
                }

                string idToUse = null;

                // A non-empty input that differs from _id wins and resets the instance state;
                // otherwise a stored _id is reused, which is how a reload or a loaded document
                // requests the schema again without input.
                if (idInputAccessed && !string.IsNullOrEmpty(idInput) && idInput != _id)
                {
                    _id = idInput;
                    idToUse = _id;
                    _dorreno_instance_id = null; // Clear history on new ID
                    _schema = null;
                    _parametersUpdated = false;
                    Message = "New ID detected. Fetching schema...";
                }
                else if (!string.IsNullOrEmpty(_id))
                {
                    idToUse = _id;
                    // Keeps the wording set by OnReloadSchema.
                    if (Message != "Reloading Schema...") { Message = "Fetching Schema..."; }
                }
                else if (idInputAccessed && !string.IsNullOrEmpty(idInput))
                {
                    _id = idInput;
                    idToUse = _id;
                    _dorreno_instance_id = null;
                    _schema = null;
                    _parametersUpdated = false;
                    Message = "Fetching Schema...";
                }

                if (!string.IsNullOrEmpty(idToUse))
                {
                    string schemaUrl = $"{SITE_URL}/api/v1/{idToUse}/schema";
                    _currentState = Templates.RequestState.Requesting;

                    // The schema request sends a bearer header only when a key is set, so it can
                    // go out without one.
                    string authHeader = !string.IsNullOrEmpty(_apiKey) ? $"Bearer {_apiKey}" : null;
                    GETAsync(schemaUrl, authHeader, 10000);
                    return;
                }
                else if (idParam)
                {
                    // The warning is shown only while the ID parameter exists; without an ID,
                    // nothing is sent.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Please provide a Dorreno workflow ID.");
                }
                return;
            }

            // Execution phase: runs only after the rebuilt parameters are in place, and unlike the
            // schema request it requires a key.
            if (_parametersUpdated)
            {
                if (string.IsNullOrEmpty(_apiKey))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "API Key not set. Please set it in the right-click menu.");
                    return;
                }

                if (_schema == null || _schema.Inputs == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Schema is not loaded correctly. Try reloading the schema via 'Clear History'.");
                    return;
                }

                var inputs = new Dictionary<string, object>();
                // Each schema input found on the component becomes an entry keyed by its Id. A
                // null from ParseDataTreeInputToJson aborts the whole request, since that call has
                // already reported the error.
                foreach (var input in _schema.Inputs)
                {
                    if (Params.Input.All(p => p.Name != input.Id))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter '{input.Id}' from schema not found on component. Schema might be outdated. Try 'Clear History'.");
                        continue;
                    }

                    string paramJson = ParseDataTreeInputToJson(DA, input.Id, this);

                    if (paramJson == null)
                    {
                        return;
                    }
                    try
                    {
                        // The JSON text is parsed back into a token so the payload nests a real
                        // object rather than an escaped string; for example, input "width" with
                        // branch {0} appears as data.width with key "0".
                        inputs[input.Id] = JsonConvert.DeserializeObject(paramJson);
                    }
                    catch (JsonException jsonEx)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to deserialize JSON for input '{input.Id}': {jsonEx.Message}. JSON: {paramJson}");
                        return;
                    }
                }

                // dorreno_instance_id is null on the first run after a new ID, a reset or a
                // reload.
                var requestData = new
                {
                    dorreno_instance_id = _dorreno_instance_id,
                    data = inputs
                };

                string url = $"{SITE_URL}/api/v1/{_id}";
                string jsonPayload = JsonConvert.SerializeObject(requestData);
                string authHeader = $"Bearer {_apiKey}";

                _currentState = Templates.RequestState.Requesting;
                Message = "Executing DorreNo...";
                POSTAsync(url, jsonPayload, "application/json", authHeader, 180000);
            }
        }

        /// <summary>
        /// Persists the phase flag, the schema as a JSON string and the instance ID. _id is written
        /// only together with a schema, so a document saved before any schema loaded keeps no ID.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {

            writer.SetBoolean("SchemaLoaded", _schemaLoaded);
            if (_schema != null)
            {
                var serializedSchema = JsonConvert.SerializeObject(_schema);
                writer.SetString("Schema", serializedSchema);
                writer.SetString("ID", _id);
            }
            if (_dorreno_instance_id != null)
            {
                writer.SetString("InstanceID", _dorreno_instance_id);
            }
            return base.Write(writer);
        }

        /// <summary>
        /// Restores what Write stored. A stored schema queues UpdateParameters on the UI thread,
        /// which rebuilds the parameters and sets _parametersUpdated, so execution can run without
        /// a new schema request.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            _schemaLoaded = reader.GetBoolean("SchemaLoaded");

            if (reader.ItemExists("Schema"))
            {
                var serializedSchema = reader.GetString("Schema");
                _schema = JsonConvert.DeserializeObject<SchemaDefinition>(serializedSchema);

                RhinoApp.InvokeOnUiThread(new Action(() => { UpdateParameters(); }));
            }

            if (reader.ItemExists("ID"))
            {
                var id = reader.GetString("ID");
                _id = id;
            }

            if (reader.ItemExists("InstanceID"))
            {
                var instanceId = reader.GetString("InstanceID");
                _dorreno_instance_id = instanceId;
            }

            return base.Read(reader);
        }

        #region Schema class
        /// <summary>
        /// Shape of the schema response; SolveInstance requires both arrays to be present.
        /// </summary>
        public class SchemaDefinition
        {
            public SchemaParameter[] Inputs { get; set; }
            public SchemaParameter[] Outputs { get; set; }
        }
        /// <summary>
        /// One parameter entry: Id becomes the parameter Name used for data mapping, and Label
        /// becomes its NickName. In execution responses, Data holds the output value.
        /// </summary>
        public class SchemaParameter
        {
            public string Id { get; set; }
            public string Label { get; set; }
            public string Type { get; set; }
            public string Description { get; set; }
            public object Data { get; set; }
        }

        /// <summary>
        /// Parsed from the metadata string of an execution response; each non-empty message becomes
        /// a runtime message.
        /// </summary>
        public class CalculationMetadata
        {
            public string errorMessage { get; set; }
            public string statusMessage { get; set; }
        }

        /// <summary>
        /// Execution response; metadata is itself a JSON string that is parsed in a second step.
        /// </summary>
        public class DorrenoResponse
        {
            public string metadata { get; set; }
            public string dorreno_instance_id { get; set; }
            public SchemaParameter[] data { get; set; }
        }

        private class OutputResult
        {
            public string Id { get; set; }
            public object Data { get; set; }
        }
        #endregion
        /// <summary>
        /// Fixed identity that Grasshopper uses to match saved components to this class, so
        /// existing documents load this type only while it stays the same.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6125324b-7552-4360-9185-59582e0c09b3");

        /// <summary>
        /// The embedded icon bytes are decoded into a new bitmap on every access.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The copy keeps its own pixels, so it outlives the stream it was decoded from.
                using (var ms = new MemoryStream(Resources.DorrenoIcon))
                using (var decoded = new System.Drawing.Bitmap(ms))
                {
                    return new System.Drawing.Bitmap(decoded);
                }
            }
        }
    }
}
