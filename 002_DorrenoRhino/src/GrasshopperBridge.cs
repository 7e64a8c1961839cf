/*
 * Runs on the Grasshopper side of a JSON request channel: HandleRequest reads an "action" string,
 * makes sure a canvas and document exist, and sends the request to one handler per action. Each
 * handler returns an anonymous object that echoes the action name with per-item results, so one
 * bad entry is reported in place and does not abort its siblings. Read actions summarise
 * components, parameters, wires, groups and volatile data. Write actions create, wire, move,
 * group, configure or delete objects, and then coalesce recomputation through ScheduleSolve and
 * its shared PendingSolves set. The Python script path uses reflection because the script
 * component's members are probed by name at runtime rather than bound at compile time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using Grasshopper.GUI.Canvas;
using GH_Doc = Grasshopper.Kernel.GH_Document;

namespace Dorreno.Rhino
{
    public static class GrasshopperBridge
    {
        /// <summary>
        /// Maps type-hint aliases from a request, matched case-insensitively, to the CLR type
        /// passed to a parameter's TypeHints.Select(Type); for example "Float" and "number" both
        /// become double. A hint that is not a key here is instead selected by its raw name in
        /// ApplyInputHint.
        /// </summary>
        private static readonly Dictionary<string, Type> SCRIPT_HINT_TYPES = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            ["int"] = typeof(int),
            ["integer"] = typeof(int),
            ["float"] = typeof(double),
            ["double"] = typeof(double),
            ["number"] = typeof(double),
            ["str"] = typeof(string),
            ["string"] = typeof(string),
            ["text"] = typeof(string),
            ["bool"] = typeof(bool),
            ["boolean"] = typeof(bool),
            ["none"] = typeof(object),
            ["object"] = typeof(object),
        };

        // Documents with a solve already scheduled on Rhino.Idle; avoids duplicate handlers.
        private static readonly HashSet<GH_Doc> PendingSolves = new HashSet<GH_Doc>();

        /// <summary>
        /// Validates the action, then dispatches. Every array-taking action checks only that its
        /// array is present; the contents are validated per entry inside the handler, and an
        /// unknown or missing action throws ArgumentException to the caller.
        /// </summary>
        public static object HandleRequest(JObject request)
        {
            var action = request.Value<string>("action");
            if (string.IsNullOrEmpty(action))
            {
                throw new ArgumentException("Missing 'action' field");
            }

            // This runs before every action, so even read-only requests can open the Grasshopper
            // window when no canvas exists yet.
            EnsureGrasshopperOpen();

            switch (action)
            {
                case "readCanvas":
                    return ReadCanvas();

                case "searchComponents":
                    // A missing query becomes an empty string, which SearchComponents treats as
                    // "list everything"; paging defaults to the first 15 results.
                    var query = request.Value<string>("query") ?? "";
                    var category = request.Value<string>("category"); // optional
                    var limit = request.Value<int?>("limit") ?? 15;
                    var offset = request.Value<int?>("offset") ?? 0;
                    return SearchComponents(query, category, limit, offset);

                case "readComponentValues":
                    var readInstances = request.Value<JArray>("instanceGuids");
                    if (readInstances == null)
                    {
                        throw new ArgumentException("Missing 'instanceGuids' array");
                    }
                    return ReadComponentValues(readInstances);

                case "createComponents":
                    var compSpecs = request.Value<JArray>("components");
                    if (compSpecs == null)
                    {
                        throw new ArgumentException("Missing 'components' array");
                    }
                    return CreateComponents(compSpecs);

                case "createPythonScriptComponents":
                    var pythonCompSpecs = request.Value<JArray>("components");
                    if (pythonCompSpecs == null)
                    {
                        throw new ArgumentException("Missing 'components' array");
                    }
                    return CreatePythonScriptComponents(pythonCompSpecs);

                case "connectComponents":
                    var connections = request.Value<JArray>("connections");
                    if (connections == null)
                    {
                        throw new ArgumentException("Missing 'connections' array");
                    }
                    return ConnectComponents(connections);

                case "deleteComponents":
                    var deleteGuids = request.Value<JArray>("instanceGuids");
                    if (deleteGuids == null)
                    {
                        throw new ArgumentException("Missing 'instanceGuids' array");
                    }
                    return DeleteComponents(deleteGuids);

                case "disconnectComponents":
                    var disconnections = request.Value<JArray>("connections");
                    if (disconnections == null)
                    {
                        throw new ArgumentException("Missing 'connections' array");
                    }
                    return DisconnectComponents(disconnections);

                case "applyLayout":
                    var layoutPositions = request.Value<JArray>("positions");
                    if (layoutPositions == null)
                    {
                        throw new ArgumentException("Missing 'positions' array");
                    }
                    return ApplyLayout(layoutPositions);

                case "configureComponents":
                {
                    var configs = request.Value<JArray>("components");
                    if (configs == null)
                    {
                        throw new ArgumentException("Missing 'components' array");
                    }
                    return ConfigureComponents(configs);
                }

                case "groupComponents":
                {
                    var groupGuids = request.Value<JArray>("instanceGuids");
                    if (groupGuids == null)
                    {
                        throw new ArgumentException("Missing 'instanceGuids' array");
                    }
                    var label = request.Value<string>("label");
                    return GroupComponents(groupGuids, label);
                }

                case "readSelection":
                    return ReadSelection();

                default:
                    throw new ArgumentException("Unknown action: " + action);
            }
        }

        /// <summary>
        /// Walks the whole document once. Groups are summarised separately, and every component or
        /// standalone parameter is summarised and contributes the wires that CollectConnectionsFrom
        /// records for it. Objects that BuildComponentSummary does not recognise contribute neither
        /// a summary nor wires.
        /// </summary>
        private static object ReadCanvas()
        {
            var doc = GetActiveDocument();
            var components = new List<object>();
            var connections = new List<object>();
            var groups = new List<object>();

            foreach (var obj in doc.Objects)
            {
                // Groups are diverted here because they are neither components nor parameters, so
                // BuildComponentSummary would return null for them.
                if (obj is GH_Group group)
                {
                    groups.Add(BuildGroupSummary(group));
                    continue;
                }

                var componentInfo = BuildComponentSummary(obj);
                if (componentInfo == null)
                {
                    continue;
                }

                components.Add(componentInfo);
                // Wires are collected from the object being visited, and CollectConnectionsFrom
                // records each wire from only one of its ends, so the list has no double entries.
                CollectConnectionsFrom(obj, connections);
            }

            return new
            {
                action = "readCanvas",
                components,
                connections,
                groups
            };
        }

        /// <summary>
        /// Reports only objects whose attributes are marked selected. A null Attributes counts as
        /// not selected, and selected groups drop out because BuildComponentSummary returns null
        /// for them.
        /// </summary>
        private static object ReadSelection()
        {
            var doc = GetActiveDocument();
            var selected = new List<object>();

            foreach (var obj in doc.Objects)
            {
                if (obj.Attributes?.Selected != true)
                {
                    continue;
                }

                var componentInfo = BuildComponentSummary(obj);
                if (componentInfo != null)
                {
                    selected.Add(componentInfo);
                }
            }

            return new
            {
                action = "readSelection",
                count = selected.Count,
                components = selected
            };
        }

        /// <summary>
        /// Produces one uniform record for both components and standalone parameters, so callers
        /// can treat every canvas object alike. A parameter is shaped like a component with no
        /// inputs and a single output that describes itself; any other object yields null.
        /// </summary>
        private static object BuildComponentSummary(IGH_DocumentObject obj)
        {
            if (obj is IGH_Component comp)
            {
                var inputs = new List<object>();
                foreach (var param in comp.Params.Input)
                {
                    inputs.Add(BuildParamSummary(param, false));
                }
                var outputs = new List<object>();
                foreach (var param in comp.Params.Output)
                {
                    outputs.Add(BuildParamSummary(param, true));
                }

                return new
                {
                    instanceGuid = comp.InstanceGuid.ToString(),
                    name = comp.Name,
                    nickName = comp.NickName,
                    category = comp.Category,
                    subCategory = comp.SubCategory,
                    x = comp.Attributes.Pivot.X,
                    y = comp.Attributes.Pivot.Y,
                    width = comp.Attributes.Bounds.Width,
                    height = comp.Attributes.Bounds.Height,
                    enabled = !comp.Locked,
                    preview = comp is IGH_PreviewObject prev ? (bool?)!prev.Hidden : null,
                    bakeable = comp is IGH_BakeAwareObject bake && bake.IsBakeCapable,
                    inputs,
                    outputs
                };
            }
            else if (obj is IGH_Param param)
            {
                // For standalone parameters, the category field carries a kind label rather than a
                // ribbon category: slider, panel, toggle, or the generic "parameter".
                string paramType = "parameter";
                if (obj is GH_NumberSlider) paramType = "slider";
                else if (obj is GH_Panel) paramType = "panel";
                else if (obj is GH_BooleanToggle) paramType = "toggle";

                // Preview is reported as null rather than false when the object cannot preview at
                // all, so callers can tell "hidden" apart from "not applicable".
                var preview = param as IGH_PreviewObject;
                return new
                {
                    instanceGuid = param.InstanceGuid.ToString(),
                    name = param.Name,
                    nickName = param.NickName,
                    category = paramType,
                    subCategory = "",
                    x = param.Attributes.Pivot.X,
                    y = param.Attributes.Pivot.Y,
                    width = param.Attributes.Bounds.Width,
                    height = param.Attributes.Bounds.Height,
                    enabled = !param.Locked,
                    preview = preview != null ? (bool?)!preview.Hidden : null,
                    bakeable = (param as IGH_BakeAwareObject)?.IsBakeCapable ?? false,
                    inputs = new List<object>(),
                    outputs = new List<object> { BuildParamSummary(param, true) }
                };
            }

            return null;
        }

        /// <summary>
        /// Lists the member guids of the group with their count and the group frame. A group
        /// without attributes reports an all-zero frame, because RectangleF.Empty has zero position
        /// and size.
        /// </summary>
        private static object BuildGroupSummary(GH_Group group)
        {
            var containedGuids = new List<string>();
            foreach (var objectId in group.ObjectIDs)
            {
                containedGuids.Add(objectId.ToString());
            }

            // RectangleF.Empty stands in for missing attributes, so the x, y, width and height
            // below stay readable numbers instead of throwing.
            var bounds = group.Attributes != null ? group.Attributes.Bounds : RectangleF.Empty;

            return new
            {
                instanceGuid = group.InstanceGuid.ToString(),
                nickName = group.NickName,
                contained = containedGuids.Count,
                instanceGuids = containedGuids,
                x = bounds.X,
                y = bounds.Y,
                width = bounds.Width,
                height = bounds.Height
            };
        }

        /// <summary>
        /// Records each wire from exactly one end. Component inputs record wires whose source
        /// belongs to a component. A standalone parameter records everything that feeds it, plus
        /// the wires it sends into component inputs. Together these cover component-to-component,
        /// component-to-param, param-to-param and param-to-component wires without overlap.
        /// </summary>
        private static void CollectConnectionsFrom(IGH_DocumentObject obj, List<object> connections)
        {
            if (obj is IGH_Component comp)
            {
                foreach (var param in comp.Params.Input)
                {
                    foreach (var source in param.Sources)
                    {
                        // GetTopLevel turns an output parameter into the component that owns it.
                        // When the source is a standalone parameter the cast fails and the wire is
                        // skipped here, because that parameter records it through its own
                        // Recipients loop.
                        var sourceComp = source.Attributes?.GetTopLevel?.DocObject as IGH_Component;
                        if (sourceComp == null)
                        {
                            continue;
                        }

                        connections.Add(new
                        {
                            from = new
                            {
                                component = sourceComp.InstanceGuid.ToString(),
                                param = source.Name
                            },
                            to = new
                            {
                                component = comp.InstanceGuid.ToString(),
                                param = param.Name
                            }
                        });
                    }
                }
            }
            else if (obj is IGH_Param param)
            {
                // Wires ending at this standalone param, from a component output or another param.
                foreach (var source in param.Sources)
                {
                    // A source with no top-level owner is reported under its own guid, so wires
                    // from loose parameters still name a real canvas object.
                    var sourceObj = source.Attributes?.GetTopLevel?.DocObject ?? source;
                    connections.Add(new
                    {
                        from = new { component = sourceObj.InstanceGuid.ToString(), param = source.Name },
                        to = new { component = param.InstanceGuid.ToString(), param = param.Name }
                    });
                }
                // Only recipients owned by a component are recorded here. A recipient that is
                // itself a standalone parameter records the same wire through its Sources loop.
                foreach (var recipient in param.Recipients)
                {
                    var recipientComp = recipient.Attributes?.GetTopLevel?.DocObject as IGH_Component;
                    if (recipientComp == null)
                    {
                        continue;
                    }

                    connections.Add(new
                    {
                        from = new
                        {
                            component = param.InstanceGuid.ToString(),
                            param = param.Name
                        },
                        to = new
                        {
                            component = recipientComp.InstanceGuid.ToString(),
                            param = recipient.Name
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Ranks the installed component proxies against a space-separated query and returns one
        /// page of them. Each result lists the parameters of a freshly created instance. Ranking is
        /// by summed term score, with ties broken by name; totalMatched counts every hit before
        /// paging.
        /// </summary>
        private static object SearchComponents(string query, string categoryFilter, int limit, int offset)
        {
            var server = Grasshopper.Instances.ComponentServer;
            var allProxies = new List<KeyValuePair<int, IGH_ObjectProxy>>();

            // Terms are lower-cased and split on spaces only, so "number slider" gives two terms
            // and tabs or punctuation stay inside a term.
            var queryTerms = string.IsNullOrWhiteSpace(query)
                ? new string[0]
                : query.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var proxy in server.ObjectProxies)
            {
                if (proxy.Obsolete)
                {
                    continue;
                }

                // Only compiled object proxies are considered, so other proxy kinds never appear
                // in search results even though FindComponentByName can still create them by name.
                if (proxy.Kind != GH_ObjectType.CompiledObject)
                {
                    continue;
                }

                var desc = proxy.Desc;

                if (!string.IsNullOrEmpty(categoryFilter))
                {
                    if (!desc.Category.Equals(categoryFilter, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                // With no query, every proxy passing the filters is kept with score 0, and the
                // sort below then orders them purely by name.
                if (queryTerms.Length == 0)
                {
                    allProxies.Add(new KeyValuePair<int, IGH_ObjectProxy>(0, proxy));
                    continue;
                }

                var name = desc.Name.ToLowerInvariant();
                var nick = desc.NickName.ToLowerInvariant();
                var description = (desc.Description ?? "").ToLowerInvariant();
                var cat = desc.Category.ToLowerInvariant();
                var subcat = desc.SubCategory.ToLowerInvariant();

                var score = 0;
                var allMatch = true;

                foreach (var term in queryTerms)
                {
                    var matched = false;

                    // Each term scores only its best tier: exact name 100, name prefix 80, name
                    // substring 60, nickname 50, category or subcategory 30, description 10. For
                    // the query "num slider" against the name "number slider", "num" is a prefix
                    // (80) and "slider" a substring (60), giving 140.
                    if (name == term) { score += 100; matched = true; }
                    else if (name.StartsWith(term)) { score += 80; matched = true; }
                    else if (name.Contains(term)) { score += 60; matched = true; }
                    else if (nick.Contains(term)) { score += 50; matched = true; }
                    else if (cat.Contains(term) || subcat.Contains(term)) { score += 30; matched = true; }
                    else if (description.Contains(term)) { score += 10; matched = true; }

                    if (!matched)
                    {
                        allMatch = false;
                        break;
                    }
                }

                // A term that matches nothing rejects the proxy, so all terms must hit somewhere.
                // Each matched term adds at least 10, which keeps score above zero whenever
                // allMatch holds.
                if (allMatch && score > 0)
                {
                    allProxies.Add(new KeyValuePair<int, IGH_ObjectProxy>(score, proxy));
                }
            }

            // Sorts by descending score, then by name ignoring case, so equal scores come out in a
            // stable alphabetical order between calls.
            allProxies.Sort((a, b) =>
            {
                var scoreComp = b.Key.CompareTo(a.Key);
                if (scoreComp != 0) return scoreComp;
                return string.Compare(a.Value.Desc.Name, b.Value.Desc.Name, StringComparison.OrdinalIgnoreCase);
            });

            var totalMatched = allProxies.Count;
            // Skip and Take clamp at the ends of the list. With 40 matches, offset 30 and limit
            // 15, this page holds items 30 to 39 and hasMore is false, because 30 + 15 is not
            // below 40.
            var paged = allProxies.Skip(offset).Take(limit).ToList();
            var results = new List<object>();

            foreach (var item in paged)
            {
                var proxy = item.Value;
                var desc = proxy.Desc;

                List<object> inputs = null;
                List<object> outputs = null;
                try
                {
                    // A throwaway instance is created only to read its parameter lists.
                    // Instantiation failures are swallowed, and for a proxy that is not a
                    // component, inputs and outputs stay null in the result rather than empty.
                    var instance = proxy.CreateInstance() as IGH_Component;
                    if (instance != null)
                    {
                        inputs = new List<object>();
                        foreach (var p in instance.Params.Input)
                        {
                            inputs.Add(new { name = p.Name, nickName = p.NickName, type = p.TypeName });
                        }
                        outputs = new List<object>();
                        foreach (var p in instance.Params.Output)
                        {
                            outputs.Add(new { name = p.Name, nickName = p.NickName, type = p.TypeName });
                        }
                    }
                }
                catch
                {
                }

                results.Add(new
                {
                    guid = proxy.Guid.ToString(),
                    name = desc.Name,
                    nickName = desc.NickName,
                    category = desc.Category,
                    subCategory = desc.SubCategory,
                    description = desc.Description,
                    inputs,
                    outputs
                });
            }

            // hasMore compares the end of the requested window with the total, so callers can
            // request the next page at offset + limit.
            return new
            {
                action = "searchComponents",
                totalMatched = totalMatched,
                offset = offset,
                limit = limit,
                hasMore = offset + limit < totalMatched,
                results
            };
        }

        /// <summary>
        /// Reports live data per requested guid. Bad guid strings, missing objects and exceptions
        /// each become an error entry for that guid alone. A found object that is neither a
        /// component nor a parameter, such as a group, adds no entry at all.
        /// </summary>
        private static object ReadComponentValues(JArray instanceGuids)
        {
            var doc = GetActiveDocument();
            var results = new List<object>();

            foreach (var guidToken in instanceGuids)
            {
                var guidStr = guidToken.Value<string>();
                try
                {
                    var guid = Guid.Parse(guidStr);
                    // The second argument restricts the lookup to top-level objects, so the guid
                    // of a component's own input or output parameter is not found here.
                    var obj = doc.FindObject(guid, true);
                    if (obj == null)
                    {
                        results.Add(new { instanceGuid = guidStr, error = "Not found" });
                        continue;
                    }

                    // Components report every input and output with its volatile data, followed by
                    // any error and warning messages; standalone parameters report only their own
                    // data.
                    var comp = obj as IGH_Component;
                    if (comp != null)
                    {
                        var inputValues = new List<object>();
                        foreach (var param in comp.Params.Input)
                        {
                            inputValues.Add(new
                            {
                                name = param.Name,
                                nickName = param.NickName,
                                type = param.TypeName,
                                dataCount = param.VolatileDataCount,
                                values = ExtractParamValues(param)
                            });
                        }

                        var outputValues = new List<object>();
                        foreach (var param in comp.Params.Output)
                        {
                            outputValues.Add(new
                            {
                                name = param.Name,
                                nickName = param.NickName,
                                type = param.TypeName,
                                dataCount = param.VolatileDataCount,
                                values = ExtractParamValues(param)
                            });
                        }

                        results.Add(new
                        {
                            instanceGuid = guidStr,
                            name = comp.Name,
                            runtimeMessages = GetRuntimeMessages(comp),
                            inputs = inputValues,
                            outputs = outputValues
                        });
                    }
                    else if (obj is IGH_Param param)
                    {
                        results.Add(new
                        {
                            instanceGuid = guidStr,
                            name = param.Name,
                            type = param.TypeName,
                            dataCount = param.VolatileDataCount,
                            values = ExtractParamValues(param)
                        });
                    }
                }
                catch (Exception ex)
                {
                    results.Add(new { instanceGuid = guidStr, error = ex.Message });
                }
            }

            return new
            {
                action = "readComponentValues",
                components = results
            };
        }

        /// <summary>
        /// Flattens a parameter's volatile data tree into a list in branch order. Primitive values
        /// are kept where the goo converts to one, and everything else becomes its display string.
        /// Output stops after 20 items and ends with a marker that carries the full item count.
        /// </summary>
        private static List<object> ExtractParamValues(IGH_Param param)
        {
            var values = new List<object>();

            var structure = param.VolatileData;
            if (structure == null || structure.IsEmpty)
            {
                return values;
            }

            // The cap bounds the response size for large trees. At most 20 real values are ever
            // returned, whatever the branch count.
            var maxValues = 20;
            var count = 0;

            foreach (var path in structure.Paths)
            {
                var branch = structure.get_Branch(path);
                if (branch == null) continue;

                foreach (var item in branch)
                {
                    // The marker is added only when a 21st item exists, so a tree of exactly 20
                    // items returns 20 values with no marker, while one of 25 returns 20 values
                    // followed by { _truncated, totalCount = 25 }.
                    if (count >= maxValues)
                    {
                        values.Add(new { _truncated = true, totalCount = structure.DataCount });
                        return values;
                    }

                    if (item == null)
                    {
                        values.Add(null);
                        count++;
                        continue;
                    }

                    object itemValue;
                    if (item is Grasshopper.Kernel.Types.IGH_Goo goo)
                    {
                        object converted = null;
                        // ScriptVariable unwraps the goo to its underlying value, and only the
                        // five primitive types are passed through as JSON scalars. Geometry and
                        // other types, or a throwing conversion, fall back to the goo's ToString.
                        try { converted = goo.ScriptVariable(); } catch { }
                        if (converted is double || converted is int || converted is float || converted is bool || converted is string)
                        {
                            itemValue = converted;
                        }
                        else
                        {
                            itemValue = goo.ToString();
                        }
                    }
                    else
                    {
                        itemValue = item.ToString();
                    }

                    // When the tree has more than one branch, each value is wrapped with its path
                    // string, such as {0;1}, so the branch structure stays recoverable. A
                    // single-branch tree returns bare values.
                    values.Add(structure.PathCount > 1 ? (object)new { path = path.ToString(), value = itemValue } : itemValue);
                    count++;
                }
            }

            return values;
        }

        /// <summary>
        /// Errors are listed before warnings, each with a level prefix. Remarks are not included.
        /// </summary>
        private static List<string> GetRuntimeMessages(IGH_Component comp)
        {
            var messages = new List<string>();

            foreach (var msg in comp.RuntimeMessages(GH_RuntimeMessageLevel.Error))
            {
                messages.Add("Error: " + msg);
            }
            foreach (var msg in comp.RuntimeMessages(GH_RuntimeMessageLevel.Warning))
            {
                messages.Add("Warning: " + msg);
            }

            // Returns null instead of an empty list, so components without messages serialise with
            // a null runtimeMessages field.
            return messages.Count > 0 ? messages : null;
        }

        /// <summary>
        /// Creates plain components or special objects from a guid or a name, places them, applies
        /// slider, panel and toggle values, and adds them to the document. A single deferred solve
        /// then covers the whole batch. The caller's id is echoed back so it can be mapped to the
        /// new instanceGuid.
        /// </summary>
        private static object CreateComponents(JArray components)
        {
            var doc = GetActiveDocument();
            var results = new List<object>();

            foreach (var compToken in components)
            {
                var id = compToken.Value<string>("id");
                var guidStr = compToken.Value<string>("guid");
                var name = compToken.Value<string>("name");
                float x = compToken.Value<float>("x");
                float y = compToken.Value<float>("y");

                IGH_DocumentObject newObj = null;

                // A proxy guid takes precedence over a name. With neither given, newObj stays null
                // and the entry is reported as not found.
                if (!string.IsNullOrEmpty(guidStr))
                {
                    var guid = Guid.Parse(guidStr);
                    newObj = Instances.ComponentServer.EmitObject(guid);
                }
                else if (!string.IsNullOrEmpty(name))
                {
                    newObj = FindComponentByName(name);
                }

                if (newObj == null)
                {
                    results.Add(new { id, error = "Component not found: " + (guidStr ?? name) });
                    continue;
                }

                // Attributes must exist before the pivot can be set; objects emitted from the
                // component server start without them.
                newObj.CreateAttributes();
                newObj.Attributes.Pivot = new PointF(x, y);

                // Minimum and maximum are applied before the value, so the value is set against
                // the new range rather than the slider's default one.
                if (newObj is GH_NumberSlider slider)
                {
                    var minVal = compToken.Value<decimal?>("min");
                    var maxVal = compToken.Value<decimal?>("max");
                    var value = compToken.Value<decimal?>("value");
                    if (minVal.HasValue) slider.Slider.Minimum = minVal.Value;
                    if (maxVal.HasValue) slider.Slider.Maximum = maxVal.Value;
                    if (value.HasValue) slider.SetSliderValue(value.Value);
                }

                if (newObj is GH_Panel panel)
                {
                    var text = compToken.Value<string>("value");
                    if (text != null) panel.SetUserText(text);
                }

                if (newObj is GH_BooleanToggle toggle)
                {
                    var val = compToken.Value<bool?>("value");
                    if (val.HasValue) toggle.Value = val.Value;
                }

                // The object is added only after it has been fully configured, so the document
                // never holds a half-set-up object from this path.
                doc.AddObject(newObj, false, int.MaxValue);

                results.Add(new
                {
                    id,
                    instanceGuid = newObj.InstanceGuid.ToString(),
                    name = newObj.Name
                });
            }

            // Solving is deferred to Rhino's idle event instead of running per object, so one
            // solve covers everything added in this batch.
            ScheduleSolve(doc);

            return new { action = "createComponents", created = results };
        }

        /// <summary>
        /// Creates Python 3 script components, or edits existing ones when the id is the
        /// instanceGuid of a component. Code goes in through an embedded setter when the component
        /// offers one; otherwise a text panel is wired into a "script" input. Parameters are then
        /// shaped to the requested inputs and outputs. If anything throws after objects were added,
        /// the added panel and component are removed again before the error is reported.
        /// </summary>
        private static object CreatePythonScriptComponents(JArray components)
        {
            var doc = GetActiveDocument();
            var results = new List<object>();

            foreach (var compToken in components)
            {
                var item = compToken as JObject;
                if (item == null)
                {
                    results.Add(new { error = "Component entry must be an object" });
                    continue;
                }

                var id = item.Value<string>("id");

                // Update mode: an id that parses as the instanceGuid of an existing
                // component edits it in place instead of placing a new one.
                if (!string.IsNullOrWhiteSpace(id) && Guid.TryParse(id, out var existingGuid)
                    && doc.FindObject(existingGuid, true) is IGH_Component)
                {
                    results.Add(UpdateExistingPythonScript(doc, item, id));
                    continue;
                }

                IGH_DocumentObject newObj = null;
                IGH_DocumentObject sourcePanel = null;
                var createdComponent = false;
                var createdSourcePanel = false;
                try
                {
                    // Python 3 script components need a Rhino major version of 8 or higher, so
                    // older hosts get a per-entry error and nothing is added.
                    if (global::Rhino.RhinoApp.Version.Major < 8)
                    {
                        results.Add(new { id, error = "Python 3 Grasshopper script components require Rhino 8 or newer." });
                        continue;
                    }

                    // Normalisation returns null only for null input. A missing "code" therefore
                    // reaches this error, while an empty string gains the header line and passes.
                    var code = NormalizePython3Script(item.Value<string>("code"));
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        results.Add(new { id, error = "Missing 'code' for Python script component." });
                        continue;
                    }

                    // The component is found by scoring every proxy in the component server, so
                    // null here means no candidate could be created as a component.
                    newObj = CreateRhino8PythonScriptComponent();
                    var comp = newObj as IGH_Component;
                    if (newObj == null || comp == null)
                    {
                        results.Add(new
                        {
                            id,
                            error = "Could not create a Rhino 8 Python 3 Script component. Ensure Rhino 8's scripting components are available in Grasshopper."
                        });
                        continue;
                    }

                    // Unlike CreateComponents, missing coordinates default to 0 through nullable
                    // reads.
                    var x = item.Value<float?>("x") ?? 0;
                    var y = item.Value<float?>("y") ?? 0;
                    newObj.CreateAttributes();
                    newObj.Attributes.Pivot = new PointF(x, y);
                    ApplyScriptComponentMetadata(newObj, item);
                    // The component is added before its source is set, and the flag is raised so
                    // the catch block knows to remove it if any later step throws.
                    doc.AddObject(newObj, false, int.MaxValue);
                    createdComponent = true;

                    string sourceMode;
                    string sourceGuid = null;
                    var warnings = new List<string>();
                    // The embedded route is tried first. On failure its last message becomes a
                    // warning, explaining why the panel fallback was used.
                    if (TrySetEmbeddedScriptSource(comp, code, out var sourceMessage))
                    {
                        sourceMode = "embedded";
                    }
                    else
                    {
                        sourceMode = "scriptInput";
                        if (!string.IsNullOrEmpty(sourceMessage))
                        {
                            warnings.Add(sourceMessage);
                        }

                        // EnsureScriptInputParameter may enable or register a "script" input. Null
                        // means no route worked, and the throw triggers the rollback below.
                        var scriptParam = EnsureScriptInputParameter(comp);
                        if (scriptParam == null)
                        {
                            throw new InvalidOperationException("Could not enable the Rhino 8 Script component 'script' input for source code.");
                        }

                        // The source panel is placed 260 units to the left of the component at the
                        // same height, so it sits beside its consumer on the canvas.
                        sourcePanel = CreateSourcePanel(code, x - 260, y);
                        doc.AddObject(sourcePanel, false, int.MaxValue);
                        createdSourcePanel = true;

                        var sourcePanelParam = FindParam(sourcePanel, sourcePanel.Name, true);
                        if (sourcePanelParam == null)
                        {
                            throw new InvalidOperationException("Could not find source panel output parameter.");
                        }

                        // Wiring the panel's single output to the script input gives the component
                        // its code through data flow instead of an embedded property.
                        scriptParam.AddSource(sourcePanelParam);
                        sourceGuid = sourcePanel.InstanceGuid.ToString();
                    }

                    // Shapes the parameters first, then finalises hints. FinalizeScriptComponent
                    // matches type hints by parameter name, so the names from the specs must
                    // already be applied.
                    ConfigureScriptComponentParameters(
                        comp,
                        item.Value<JArray>("inputs"),
                        item.Value<JArray>("outputs"));
                    FinalizeScriptComponent(comp, item.Value<JArray>("inputs"));
                    comp.ExpireSolution(false);

                    results.Add(new
                    {
                        id,
                        instanceGuid = newObj.InstanceGuid.ToString(),
                        name = newObj.Name,
                        nickName = newObj.NickName,
                        language = "python3",
                        inputs = SummarizeScriptParams(comp.Params.Input, false),
                        outputs = SummarizeScriptParams(comp.Params.Output, true),
                        sourceMode,
                        sourceInstanceGuid = sourceGuid,
                        warnings = warnings.Count > 0 ? warnings : null
                    });
                }
                catch (Exception ex)
                {
                    // Rollback removes only objects this iteration added, in reverse order of
                    // creation, so a failure leaves the canvas as it was before this entry.
                    if (createdSourcePanel && sourcePanel != null)
                    {
                        doc.RemoveObject(sourcePanel, false);
                    }
                    if (createdComponent && newObj != null)
                    {
                        doc.RemoveObject(newObj, false);
                    }
                    results.Add(new { id, error = ex.Message });
                }
            }

            // One deferred solve covers every script component created or updated in the batch.
            ScheduleSolve(doc);

            return new { action = "createPythonScriptComponents", created = results };
        }

        /// <summary>
        /// Edits an existing component in place. Metadata, position, code and parameters each
        /// change only when the request supplies them, and the "changed" list names what was
        /// touched. Any exception is returned as an error for this guid alone, and nothing is
        /// rolled back.
        /// </summary>
        private static object UpdateExistingPythonScript(GH_Doc doc, JObject item, string guidStr)
        {
            try
            {
                if (!Guid.TryParse(guidStr, out var guid))
                {
                    return new { instanceGuid = guidStr, error = "Invalid instanceGuid." };
                }
                var obj = doc.FindObject(guid, true);
                if (obj == null)
                {
                    return new { instanceGuid = guidStr, error = "Not found" };
                }
                var comp = obj as IGH_Component;
                if (comp == null)
                {
                    return new { instanceGuid = guidStr, error = "Target is not a component." };
                }

                // A code change is requested only by a non-null "code" token. Without one, the
                // edit proceeds on metadata, position and parameters, even for components that are
                // not scripts.
                var wantsCodeChange = item["code"] != null && item["code"].Type != JTokenType.Null;
                if (wantsCodeChange && !IsScriptComponent(comp))
                {
                    return new
                    {
                        instanceGuid = guidStr,
                        name = comp.Name,
                        error = "Component '" + comp.Name + "' is not a Python script component; cannot update its code."
                    };
                }

                var updated = new List<string>();
                var warnings = new List<string>();

                // --- metadata ---
                if (!string.IsNullOrWhiteSpace(item.Value<string>("name"))
                    || !string.IsNullOrWhiteSpace(item.Value<string>("nickName"))
                    || !string.IsNullOrWhiteSpace(item.Value<string>("description")))
                {
                    // ApplyScriptComponentMetadata skips blank fields individually, so supplying
                    // only a nickname leaves the name and description unchanged.
                    ApplyScriptComponentMetadata(comp, item);
                    updated.Add("metadata");
                }

                // --- position ---
                var xToken = item["x"];
                var yToken = item["y"];
                // Both coordinates must be present and non-null, so a request carrying only x
                // leaves the component where it is.
                if (xToken != null && yToken != null
                    && xToken.Type != JTokenType.Null && yToken.Type != JTokenType.Null)
                {
                    if (comp.Attributes == null)
                    {
                        comp.CreateAttributes();
                    }
                    comp.Attributes.Pivot = new PointF(item.Value<float>("x"), item.Value<float>("y"));
                    // ExpireLayout makes the canvas recompute the bounds around the new pivot.
                    comp.Attributes.ExpireLayout();
                    updated.Add("position");
                }

                string sourceMode = null;
                string sourceGuid = null;
                if (wantsCodeChange)
                {
                    var code = NormalizePython3Script(item.Value<string>("code"));
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        warnings.Add("Empty 'code' ignored.");
                    }
                    else
                    {
                        // UpdateScriptSource reuses an already wired source panel where it can, so
                        // repeated edits do not pile up new panels.
                        UpdateScriptSource(doc, comp, code, out sourceMode, out sourceGuid, warnings);
                        updated.Add("code");
                    }
                }

                var inputSpecs = item.Value<JArray>("inputs");
                var outputSpecs = item.Value<JArray>("outputs");
                // "inputs" and "outputs" are reported as changed whenever their arrays are
                // present, even if the specs match what is already there.
                if (inputSpecs != null)
                {
                    updated.Add("inputs");
                }
                if (outputSpecs != null)
                {
                    updated.Add("outputs");
                }

                // Null specs leave their side untouched, and finalisation runs either way, so the
                // hints are refreshed even on a metadata-only edit.
                ConfigureScriptComponentParameters(comp, inputSpecs, outputSpecs);
                FinalizeScriptComponent(comp, inputSpecs);
                comp.ExpireSolution(false);

                return new
                {
                    instanceGuid = guidStr,
                    name = comp.Name,
                    nickName = comp.NickName,
                    updated = true,
                    changed = updated,
                    sourceMode,
                    sourceInstanceGuid = sourceGuid,
                    inputs = SummarizeScriptParams(comp.Params.Input, false),
                    outputs = SummarizeScriptParams(comp.Params.Output, true),
                    warnings = warnings.Count > 0 ? warnings : null
                };
            }
            catch (Exception ex)
            {
                return new { instanceGuid = guidStr, error = ex.Message };
            }
        }

        /// <summary>
        /// Replaces a script's source by the same order of routes as creation: embedded setter,
        /// then the first panel already wired into the script input, then a new panel wired there.
        /// sourceMode and sourceGuid tell the caller which route was taken; messages from a failed
        /// embedded attempt are added to the given list.
        /// </summary>
        private static void UpdateScriptSource(
            GH_Doc doc,
            IGH_Component comp,
            string code,
            out string sourceMode,
            out string sourceGuid,
            List<string> errors)
        {
            sourceGuid = null;

            if (TrySetEmbeddedScriptSource(comp, code, out var sourceMessage))
            {
                sourceMode = "embedded";
                return;
            }

            sourceMode = "scriptInput";
            if (!string.IsNullOrEmpty(sourceMessage))
            {
                errors.Add(sourceMessage);
            }

            var scriptParam = EnsureScriptInputParameter(comp);
            if (scriptParam == null)
            {
                throw new InvalidOperationException("Could not enable the script component 'script' input for source code.");
            }

            // Looks through the script input's sources for the first one whose owner is a panel.
            // Its text is overwritten instead of adding a second panel.
            var existingPanel = scriptParam.Sources
                .Select(s => s.Attributes?.GetTopLevel?.DocObject as GH_Panel)
                .FirstOrDefault(p => p != null);
            if (existingPanel != null)
            {
                existingPanel.SetUserText(code);
                existingPanel.ExpireSolution(false);
                sourceGuid = existingPanel.InstanceGuid.ToString();
                return;
            }

            // Without attributes the component is treated as sitting at the origin, so the new
            // panel lands at (-260, 0).
            var pivot = comp.Attributes != null ? comp.Attributes.Pivot : new PointF(0, 0);
            var sourcePanel = CreateSourcePanel(code, pivot.X - 260, pivot.Y);
            doc.AddObject(sourcePanel, false, int.MaxValue);

            var sourcePanelParam = FindParam(sourcePanel, sourcePanel.Name, true);
            if (sourcePanelParam == null)
            {
                throw new InvalidOperationException("Could not find source panel output parameter.");
            }

            scriptParam.AddSource(sourcePanelParam);
            sourceGuid = sourcePanel.InstanceGuid.ToString();
        }

        /// <summary>
        /// Decides whether code may be written to a component using three tests, any of which is
        /// enough: a type name containing "Python" or "Script", an input named "script", or a
        /// public writable string property from the same candidate list TrySetEmbeddedScriptSource
        /// uses.
        /// </summary>
        private static bool IsScriptComponent(IGH_Component comp)
        {
            if (comp == null)
            {
                return false;
            }

            var typeName = comp.GetType().FullName ?? "";
            if (typeName.IndexOf("Python", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (comp.Params.Input.Any(IsScriptSourceParam))
            {
                return true;
            }

            // The Rhino 8 Python 3 component may carry the source as an embedded member.
            var candidateProps = new[] { "Code", "ScriptSource", "Source" };
            foreach (var propName in candidateProps)
            {
                var prop = comp.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
                if (prop != null && prop.CanWrite && prop.PropertyType == typeof(string))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ensures the code begins with a Python 3 header line. Leading whitespace is ignored for
        /// the check only; when the header is already present the original string, whitespace
        /// included, is returned. For example, "print(1)" becomes "#! python 3" followed by a
        /// newline and "print(1)".
        /// </summary>
        private static string NormalizePython3Script(string code)
        {
            if (code == null)
            {
                return null;
            }

            var trimmed = code.TrimStart();
            if (trimmed.StartsWith("#! python 3", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("#! python3", StringComparison.OrdinalIgnoreCase))
            {
                return code;
            }

            return "#! python 3" + Environment.NewLine + code;
        }

        /// <summary>
        /// Scores every non-obsolete proxy and tries them from the highest score down, returning
        /// the first instance that is a component. A proxy that throws while being created is
        /// skipped, and the next candidate is tried.
        /// </summary>
        private static IGH_DocumentObject CreateRhino8PythonScriptComponent()
        {
            var server = Grasshopper.Instances.ComponentServer;
            var proxies = new List<KeyValuePair<int, IGH_ObjectProxy>>();
            foreach (var proxy in server.ObjectProxies)
            {
                if (proxy.Obsolete)
                {
                    continue;
                }

                var score = ScorePythonScriptProxy(proxy);
                if (score > 0)
                {
                    proxies.Add(new KeyValuePair<int, IGH_ObjectProxy>(score, proxy));
                }
            }

            // OrderByDescending is stable, so proxies with equal scores are tried in
            // component-server order.
            foreach (var candidate in proxies.OrderByDescending(x => x.Key))
            {
                try
                {
                    var instance = candidate.Value.CreateInstance();
                    if (instance is IGH_Component)
                    {
                        return instance;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Ranks how likely a proxy is to be the Python 3 script component. The first matching rule
        /// decides: exact type name 1000, type name containing Python3Component 950, exact display
        /// names 900 and 890, a name containing both Python and Script 850, a Py3 or Python3
        /// nickname 800, and a generic Script in Maths with a scripting subcategory 500. Anything
        /// else scores 0 and is never tried.
        /// </summary>
        private static int ScorePythonScriptProxy(IGH_ObjectProxy proxy)
        {
            var desc = proxy.Desc;
            var typeName = proxy.Type?.FullName ?? "";
            var name = desc?.Name ?? "";
            var nick = desc?.NickName ?? "";
            var category = desc?.Category ?? "";
            var subCategory = desc?.SubCategory ?? "";

            if (typeName.Equals("RhinoCodePluginGH.Components.Python3Component", StringComparison.OrdinalIgnoreCase))
            {
                return 1000;
            }

            if (typeName.IndexOf("Python3Component", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 950;
            }

            if (name.Equals("Python 3 Script", StringComparison.OrdinalIgnoreCase))
            {
                return 900;
            }

            if (name.Equals("Python3 Script", StringComparison.OrdinalIgnoreCase))
            {
                return 890;
            }

            if (name.IndexOf("Python", StringComparison.OrdinalIgnoreCase) >= 0
                && name.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 850;
            }

            if (nick.Equals("Py3", StringComparison.OrdinalIgnoreCase)
                || nick.Equals("Python3", StringComparison.OrdinalIgnoreCase))
            {
                return 800;
            }

            if (name.Equals("Script", StringComparison.OrdinalIgnoreCase)
                && category.Equals("Maths", StringComparison.OrdinalIgnoreCase)
                && subCategory.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 500;
            }

            return 0;
        }

        /// <summary>
        /// A blank nickname leaves the existing one in place. Name and description are written only
        /// if the runtime type exposes a public writable string property for them.
        /// </summary>
        private static void ApplyScriptComponentMetadata(IGH_DocumentObject obj, JObject item)
        {
            var nickName = item.Value<string>("nickName");
            if (!string.IsNullOrWhiteSpace(nickName))
            {
                obj.NickName = nickName;
            }

            SetWritableStringProperty(obj, "Name", item.Value<string>("name"));
            SetWritableStringProperty(obj, "Description", item.Value<string>("description"));
        }

        /// <summary>
        /// Writes a string property through reflection. It returns false without writing when the
        /// target is null, the value is blank, or the type has no public writable string property
        /// of that name.
        /// </summary>
        private static bool SetWritableStringProperty(object target, string propertyName, string value)
        {
            if (target == null || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var prop = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null || !prop.CanWrite || prop.PropertyType != typeof(string))
            {
                return false;
            }

            prop.SetValue(target, value, null);
            return true;
        }

        /// <summary>
        /// Tries to store code directly in the component: first a writable string property (Code,
        /// ScriptSource, Source), then public methods with those names in the listed signatures. It
        /// returns true on the first success. On failure, message holds the last attempt's error,
        /// or a default note when nothing applicable was found.
        /// </summary>
        private static bool TrySetEmbeddedScriptSource(IGH_Component comp, string code, out string message)
        {
            message = null;
            var candidateProps = new[] { "Code", "ScriptSource", "Source" };
            foreach (var propName in candidateProps)
            {
                try
                {
                    var prop = comp.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
                    if (prop != null && prop.CanWrite && prop.PropertyType == typeof(string))
                    {
                        prop.SetValue(comp, code, null);
                        message = "source set via " + propName;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    message = propName + ": " + ex.Message;
                }
            }

            // Method names match case-insensitively, and every overload is tried. Only three
            // shapes are invoked: (string), (string, string) with "python3" as the second
            // argument, and (string, bool) with true.
            var candidateMethods = new[]
            {
                "SetSource",
                "TrySetSource",
                "SetScriptSource",
                "SetScript",
                "SetText"
            };
            foreach (var methodName in candidateMethods)
            {
                foreach (var method in comp.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        var parameters = method.GetParameters();
                        object[] args;
                        if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                        {
                            args = new object[] { code };
                        }
                        else if (parameters.Length == 2
                            && parameters[0].ParameterType == typeof(string)
                            && parameters[1].ParameterType == typeof(string))
                        {
                            args = new object[] { code, "python3" };
                        }
                        else if (parameters.Length == 2
                            && parameters[0].ParameterType == typeof(string)
                            && parameters[1].ParameterType == typeof(bool))
                        {
                            args = new object[] { code, true };
                        }
                        else
                        {
                            continue;
                        }

                        var result = method.Invoke(comp, args);
                        // A bool return of false counts as failure and the search continues.
                        // Methods returning anything else count as success as soon as they do not
                        // throw.
                        if (method.ReturnType == typeof(bool) && result is bool ok && !ok)
                        {
                            message = method.Name + " returned false";
                            continue;
                        }

                        message = "source set via " + method.Name;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Reflection wraps errors thrown by the called method in
                        // TargetInvocationException, so the inner message is preferred as the more
                        // useful text.
                        message = method.Name + ": " + (ex.InnerException?.Message ?? ex.Message);
                    }
                }
            }

            // When no candidate existed at all, message is still null here, and this default
            // explains the switch to the panel route.
            if (message == null)
            {
                message = "No public embedded-source setter was available; using script input source.";
            }
            return false;
        }

        /// <summary>
        /// Returns the component's "script" input, creating it if needed. Order: an existing input,
        /// a component-provided toggle, then a new parameter registered at index 0. The final
        /// lookup by name is what is returned, so null means even registration did not produce a
        /// matching input.
        /// </summary>
        private static IGH_Param EnsureScriptInputParameter(IGH_Component comp)
        {
            var existing = comp.Params.Input.FirstOrDefault(IsScriptSourceParam);
            if (existing != null)
            {
                return existing;
            }

            // A toggle may report success without producing the input, so the lookup is repeated
            // before falling through to manual creation.
            if (TryInvokeScriptInputToggle(comp))
            {
                existing = comp.Params.Input.FirstOrDefault(IsScriptSourceParam);
                if (existing != null)
                {
                    return existing;
                }
            }

            // Components that do not support variable parameters cannot take a new input, so the
            // search ends here with null.
            var variableComp = comp as IGH_VariableParameterComponent;
            if (variableComp == null)
            {
                return null;
            }

            IGH_Param scriptParam = null;
            try
            {
                scriptParam = variableComp.CreateParameter(GH_ParameterSide.Input, 0);
            }
            catch
            {
            }

            // When the component cannot create its own parameter type, a plain string parameter is
            // used instead. Renaming it "script" below is what makes IsScriptSourceParam find it.
            if (scriptParam == null)
            {
                scriptParam = new Param_String();
            }
            scriptParam.Name = "script";
            scriptParam.NickName = "script";
            scriptParam.Description = "Python 3 source code.";
            scriptParam.Optional = false;
            scriptParam.Access = GH_ParamAccess.item;

            // Index 0 puts the source input first. Maintenance and OnParametersChanged follow so
            // the component's parameter layout is refreshed.
            comp.Params.RegisterInputParam(scriptParam, 0);
            variableComp.VariableParameterMaintenance();
            comp.Params.OnParametersChanged();

            return comp.Params.Input.FirstOrDefault(IsScriptSourceParam);
        }

        /// <summary>
        /// Turns on a component's built-in script input. It tries a writable bool property first
        /// and sets it true, then public methods with no arguments or a single bool, which receives
        /// true. It returns true after the first member that does not throw, without checking that
        /// an input actually appeared.
        /// </summary>
        private static bool TryInvokeScriptInputToggle(IGH_Component comp)
        {
            var boolPropNames = new[] { "HasScriptInput", "ShowScriptInput", "ScriptInput" };
            foreach (var propName in boolPropNames)
            {
                try
                {
                    var prop = comp.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
                    if (prop != null && prop.CanWrite && prop.PropertyType == typeof(bool))
                    {
                        prop.SetValue(comp, true, null);
                        return true;
                    }
                }
                catch
                {
                }
            }

            var methodNames = new[]
            {
                "EnableScriptInputParameter",
                "ShowScriptInputParameter",
                "SetScriptInputParameter",
                "ToggleScriptInputParameter"
            };
            foreach (var methodName in methodNames)
            {
                foreach (var method in comp.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        var parameters = method.GetParameters();
                        if (parameters.Length == 0)
                        {
                            method.Invoke(comp, new object[0]);
                            return true;
                        }

                        if (parameters.Length == 1 && parameters[0].ParameterType == typeof(bool))
                        {
                            method.Invoke(comp, new object[] { true });
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Identifies the source-code input purely by a Name or NickName of "script", ignoring
        /// case; everything else counts as a user parameter.
        /// </summary>
        private static bool IsScriptSourceParam(IGH_Param param)
        {
            if (param == null)
            {
                return false;
            }

            return param.Name.Equals("script", StringComparison.OrdinalIgnoreCase)
                || param.NickName.Equals("script", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The panel is built with attributes and text but is not added to a document; callers add
        /// it and then wire its output.
        /// </summary>
        private static IGH_DocumentObject CreateSourcePanel(string code, float x, float y)
        {
            var panel = new GH_Panel();
            panel.CreateAttributes();
            panel.Attributes.Pivot = new PointF(x, y);
            panel.NickName = "Python Source";
            panel.SetUserText(code);
            return panel;
        }

        /// <summary>
        /// Inputs are shaped before outputs. A null spec array leaves its side exactly as it was.
        /// </summary>
        private static void ConfigureScriptComponentParameters(
            IGH_Component comp,
            JArray inputSpecs,
            JArray outputSpecs)
        {
            ConfigureScriptParamSide(comp, GH_VarParamSide.Input, inputSpecs);
            ConfigureScriptParamSide(comp, GH_VarParamSide.Output, outputSpecs);
        }

        /// <summary>
        /// Makes the user parameters on one side match the spec list in count, then applies each
        /// spec by position. Parameters are appended at the end or removed from the end, so the
        /// existing leading ones keep their wires. The script input and the standard "out" output
        /// are never counted or touched.
        /// </summary>
        private static void ConfigureScriptParamSide(
            IGH_Component comp,
            GH_VarParamSide side,
            JArray specs)
        {
            if (specs == null)
            {
                return;
            }

            // Non-object entries are dropped, so the target count is the number of JSON objects in
            // the array.
            var desired = specs.OfType<JObject>().ToList();
            var variableComp = comp as IGH_VariableParameterComponent;

            // New parameters go after every existing one, including the script input. For example,
            // inputs [script, x] with three specs gain two parameters at indices 2 and 3.
            while (GetUserScriptParams(comp, side).Count < desired.Count)
            {
                int index = GetParamList(comp, side).Count;
                IGH_Param param = null;
                if (variableComp != null)
                {
                    try
                    {
                        param = variableComp.CreateParameter(ToParameterSide(side), index);
                    }
                    catch
                    {
                    }
                }

                if (param == null)
                {
                    param = new Param_GenericObject();
                }

                RegisterParam(comp, side, param, index);
                if (variableComp != null)
                {
                    variableComp.VariableParameterMaintenance();
                }
            }

            // Removes user parameters from the end. For example, inputs [script, x, y] with one
            // spec lose y at index 2. If the component refuses the removal, the loop stops and the
            // extra parameters stay.
            while (GetUserScriptParams(comp, side).Count > desired.Count)
            {
                var user = GetUserScriptParams(comp, side);
                var param = user[user.Count - 1];
                var actualIndex = GetParamList(comp, side).IndexOf(param);
                // CanRemoveParameter takes the index within the full list, so the parameter's
                // position is looked up again instead of using its position among the user
                // parameters.
                if (variableComp != null && !variableComp.CanRemoveParameter(ToParameterSide(side), actualIndex))
                {
                    break;
                }

                UnregisterParam(comp, side, param);
                if (variableComp != null)
                {
                    variableComp.VariableParameterMaintenance();
                }
            }

            var userParams = GetUserScriptParams(comp, side);
            // Specs pair with user parameters by position, not by name. When removal was refused,
            // the surplus parameters keep their old settings.
            for (int i = 0; i < desired.Count && i < userParams.Count; i++)
            {
                ApplyScriptParamSpec(userParams[i], desired[i], side);
            }

            if (variableComp != null)
            {
                variableComp.VariableParameterMaintenance();
            }
        }

        private static GH_ParameterSide ToParameterSide(GH_VarParamSide side)
        {
            return side == GH_VarParamSide.Output ? GH_ParameterSide.Output : GH_ParameterSide.Input;
        }

        private static IList<IGH_Param> GetParamList(IGH_Component comp, GH_VarParamSide side)
        {
            return side == GH_VarParamSide.Output ? comp.Params.Output : comp.Params.Input;
        }

        /// <summary>
        /// Filters out the parameters the script machinery owns: the "script" input, and on the
        /// output side the string "out" parameter. What remains is what the specs describe.
        /// </summary>
        private static List<IGH_Param> GetUserScriptParams(IGH_Component comp, GH_VarParamSide side)
        {
            var all = GetParamList(comp, side);
            return side == GH_VarParamSide.Output
                ? all.Where(p => !IsStandardOutputParam(p)).ToList()
                : all.Where(p => !IsScriptSourceParam(p)).ToList();
        }

        /// <summary>
        /// Only a string parameter named or nicknamed "out" counts, so a user output called "out"
        /// of another type is still treated as a user parameter.
        /// </summary>
        private static bool IsStandardOutputParam(IGH_Param param)
        {
            return param is Param_String
                && (param.Name.Equals("out", StringComparison.OrdinalIgnoreCase)
                    || param.NickName.Equals("out", StringComparison.OrdinalIgnoreCase));
        }

        private static void RegisterParam(
            IGH_Component comp,
            GH_VarParamSide side,
            IGH_Param param,
            int index)
        {
            if (side == GH_VarParamSide.Output)
            {
                comp.Params.RegisterOutputParam(param, index);
            }
            else
            {
                comp.Params.RegisterInputParam(param, index);
            }
        }

        private static void UnregisterParam(IGH_Component comp, GH_VarParamSide side, IGH_Param param)
        {
            if (side == GH_VarParamSide.Output)
            {
                comp.Params.UnregisterOutputParameter(param, true);
            }
            else
            {
                comp.Params.UnregisterInputParameter(param, true);
            }
        }

        /// <summary>
        /// Applies one spec to a parameter. The name comes from "name" or "param", and the nickname
        /// defaults to the name. Blank values leave fields unchanged, and an unknown "access"
        /// throws, which aborts the whole entry in its caller.
        /// </summary>
        private static void ApplyScriptParamSpec(
            IGH_Param param,
            JObject spec,
            GH_VarParamSide side)
        {
            var name = spec.Value<string>("name") ?? spec.Value<string>("param");
            var nickName = spec.Value<string>("nickName") ?? name;
            var description = spec.Value<string>("description");

            if (!string.IsNullOrWhiteSpace(name))
            {
                param.Name = name;
            }
            if (!string.IsNullOrWhiteSpace(nickName))
            {
                param.NickName = nickName;
            }
            if (!string.IsNullOrWhiteSpace(description))
            {
                param.Description = description;
            }

            if (side == GH_VarParamSide.Input)
            {
                // Inputs become optional unless the spec says otherwise, so a script runs even
                // with unwired inputs. Outputs never receive the flag.
                param.Optional = spec.Value<bool?>("optional") ?? true;
            }

            var access = spec.Value<string>("access");
            if (!string.IsNullOrWhiteSpace(access))
            {
                param.Access = ParseParamAccess(access);
            }
        }

        private static void FinalizeScriptComponent(IGH_Component comp, JArray inputSpecs)
        {
            // Runs the component's own script-sync method, if it exists, before type hints are
            // applied. Any failure is ignored. Without an inputs array the hints stay as they are.
            SyncParametersToScript(comp);

            // With a spec array present, every non-script input is re-hinted. An input that no
            // spec names falls back to the object hint inside ApplyInputHint.
            foreach (var param in comp.Params.Input)
            {
                if (inputSpecs != null && !IsScriptSourceParam(param))
                {
                    ApplyInputHint(param, inputSpecs);
                }
            }

            // Raised once after all hints, so the component rebuilds its parameter display a
            // single time.
            comp.Params.OnParametersChanged();
        }

        /// <summary>
        /// Calls the component's public parameterless SetParametersToScript when it exists; absence
        /// and failure are both silent.
        /// </summary>
        private static void SyncParametersToScript(IGH_Component comp)
        {
            try
            {
                var method = comp.GetType().GetMethod(
                    "SetParametersToScript",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);
                method?.Invoke(comp, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chooses how to select a hint. A known alias selects by type, such as "int" selecting
        /// int, while an unknown hint such as "Point3d" is passed by name. No hint resets the
        /// parameter to object.
        /// </summary>
        private static void ApplyInputHint(IGH_Param param, JArray inputSpecs)
        {
            var hint = FindInputTypeHint(inputSpecs, param);
            if (!string.IsNullOrWhiteSpace(hint))
            {
                if (SCRIPT_HINT_TYPES.TryGetValue(hint, out var type))
                {
                    SelectHintByType(param, type);
                }
                else
                {
                    SelectHintByName(param, hint);
                }
                return;
            }

            SelectHintByType(param, typeof(object));
        }

        /// <summary>
        /// Returns the typeHint of the first object spec naming this parameter. "name" or "param"
        /// may match either the Name or the NickName, and "nickName" matches only the NickName. It
        /// returns null when nothing matches or the match has no typeHint.
        /// </summary>
        private static string FindInputTypeHint(JArray inputSpecs, IGH_Param param)
        {
            if (inputSpecs == null)
            {
                return null;
            }

            foreach (var spec in inputSpecs.OfType<JObject>())
            {
                var name = spec.Value<string>("name") ?? spec.Value<string>("param");
                var nickName = spec.Value<string>("nickName");
                if ((name != null && (name.Equals(param.Name, StringComparison.OrdinalIgnoreCase)
                    || name.Equals(param.NickName, StringComparison.OrdinalIgnoreCase)))
                    || (nickName != null && nickName.Equals(param.NickName, StringComparison.OrdinalIgnoreCase)))
                {
                    return spec.Value<string>("typeHint");
                }
            }
            return null;
        }

        private static void SelectHintByType(IGH_Param param, Type hintType)
        {
            InvokeHintSelect(param, hintType, typeof(Type));
        }

        private static void SelectHintByName(IGH_Param param, string hintName)
        {
            InvokeHintSelect(param, hintName, typeof(string));
        }

        /// <summary>
        /// Finds a public "TypeHints" object on the parameter and calls its single-argument Select
        /// overload whose parameter type is exactly argType. Parameters without hints, or without a
        /// fitting overload, are left as they are, and all errors are swallowed.
        /// </summary>
        private static void InvokeHintSelect(IGH_Param param, object arg, Type argType)
        {
            try
            {
                var hintsProp = param.GetType().GetProperty("TypeHints", BindingFlags.Instance | BindingFlags.Public);
                var hints = hintsProp?.GetValue(param, null);
                if (hints == null)
                {
                    return;
                }

                // Exact parameter-type matching keeps the Select(Type) and Select(string)
                // overloads apart, so a type is never passed where a name is expected.
                var selectMethod = hints.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == "Select" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == argType);
                selectMethod?.Invoke(hints, new object[] { arg });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the hint name back through a public Converter.TypeName chain. Any missing link or
        /// exception yields null, which shows up as a null typeHint in summaries.
        /// </summary>
        private static string ReadHintName(IGH_Param param)
        {
            try
            {
                var convProp = param.GetType().GetProperty("Converter", BindingFlags.Instance | BindingFlags.Public);
                var conv = convProp?.GetValue(param, null);
                var nameProp = conv?.GetType().GetProperty("TypeName", BindingFlags.Instance | BindingFlags.Public);
                return nameProp?.GetValue(conv, null) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches case-insensitively; "List", for example, gives list access. Anything other than
        /// item, list or tree, null included, throws ArgumentException.
        /// </summary>
        private static GH_ParamAccess ParseParamAccess(string access)
        {
            switch (access?.ToLowerInvariant())
            {
                case "item":
                    return GH_ParamAccess.item;
                case "list":
                    return GH_ParamAccess.list;
                case "tree":
                    return GH_ParamAccess.tree;
                default:
                    throw new ArgumentException("Unsupported parameter access '" + access + "'. Expected item, list, or tree.");
            }
        }

        /// <summary>
        /// Describes parameters with their access and current hint. The script input is left out on
        /// the input side only, so outputs keep "out".
        /// </summary>
        private static List<object> SummarizeScriptParams(IList<IGH_Param> parameters, bool isOutput)
        {
            var results = new List<object>();
            foreach (var param in parameters)
            {
                if (!isOutput && IsScriptSourceParam(param))
                {
                    continue;
                }

                results.Add(new
                {
                    name = param.Name,
                    nickName = param.NickName,
                    type = param.TypeName,
                    access = param.Access.ToString(),
                    typeHint = ReadHintName(param)
                });
            }
            return results;
        }

        /// <summary>
        /// Returns a new instance of the first non-obsolete proxy, in server order, whose name or
        /// nickname equals the given text ignoring case. Unlike search, the proxy kind is not
        /// filtered here.
        /// </summary>
        private static IGH_DocumentObject FindComponentByName(string name)
        {
            var server = Grasshopper.Instances.ComponentServer;
            foreach (var proxy in server.ObjectProxies)
            {
                if (proxy.Obsolete)
                {
                    continue;
                }

                if (proxy.Desc.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                    || proxy.Desc.NickName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return proxy.CreateInstance();
                }
            }

            return null;
        }

        /// <summary>
        /// Wires pairs of parameters given as from/to component guid plus parameter name. Each
        /// entry is handled inside its own try, so a missing from or to object, a bad guid or a
        /// failed lookup is reported for that entry alone. One deferred solve follows the batch.
        /// </summary>
        private static object ConnectComponents(JArray connections)
        {
            var doc = GetActiveDocument();
            var results = new List<object>();

            foreach (var connToken in connections)
            {
                try
                {
                    var from = connToken["from"];
                    var to = connToken["to"];

                    var fromComp = from.Value<string>("component");
                    var fromParam = from.Value<string>("param");
                    var toComp = to.Value<string>("component");
                    var toParam = to.Value<string>("param");

                    var fromGuid = Guid.Parse(fromComp);
                    var toGuid = Guid.Parse(toComp);

                    var fromObj = doc.FindObject(fromGuid, true);
                    var toObj = doc.FindObject(toGuid, true);

                    if (fromObj == null)
                    {
                        results.Add(new { error = "Source component not found: " + fromComp });
                        continue;
                    }
                    if (toObj == null)
                    {
                        results.Add(new { error = "Target component not found: " + toComp });
                        continue;
                    }

                    // The source is looked up among outputs and the target among inputs. A
                    // standalone parameter stands for itself on either side.
                    var sourceParam = FindParam(fromObj, fromParam, true);
                    if (sourceParam == null)
                    {
                        results.Add(new { error = "Output param '" + fromParam + "' not found on " + fromObj.Name });
                        continue;
                    }

                    var targetParam = FindParam(toObj, toParam, false);
                    if (targetParam == null)
                    {
                        results.Add(new { error = "Input param '" + toParam + "' not found on " + toObj.Name });
                        continue;
                    }

                    // AddSource wires the target input to read from the source output.
                    targetParam.AddSource(sourceParam);

                    results.Add(new
                    {
                        success = true,
                        from = fromObj.Name + "." + fromParam,
                        to = toObj.Name + "." + toParam
                    });
                }
                catch (Exception ex)
                {
                    results.Add(new { error = ex.Message });
                }
            }

            // The solve is scheduled even when every entry failed; ScheduleSolve still coalesces
            // it with other pending requests.
            ScheduleSolve(doc);

            return new { action = "connectComponents", connections = results };
        }

        /// <summary>
        /// Removes objects by guid one at a time. Missing objects and unparsable guids are reported
        /// per entry, and one deferred solve follows.
        /// </summary>
        private static object DeleteComponents(JArray instanceGuids)
        {
            var doc = GetActiveDocument();
            var results = new List<object>();

            foreach (var guidToken in instanceGuids)
            {
                var guidStr = guidToken.Value<string>();
                try
                {
                    var guid = Guid.Parse(guidStr);
                    var obj = doc.FindObject(guid, true);
                    if (obj == null)
                    {
                        results.Add(new { instanceGuid = guidStr, error = "Not found" });
                        continue;
                    }

                    var name = obj.Name;
                    doc.RemoveObject(obj, false);
                    results.Add(new { instanceGuid = guidStr, name, deleted = true });
                }
                catch (Exception ex)
                {
                    results.Add(new { instanceGuid = guidStr, error = ex.Message });
                }
            }

            ScheduleSolve(doc);

            return new { action = "deleteComponents", results };
        }

        /// <summary>
        /// Moves objects to new pivots. No solve is scheduled, because moving changes only the
        /// canvas and not the data; a redraw is forced instead.
        /// </summary>
        private static object ApplyLayout(JArray positions)
        {
            var doc = GetActiveDocument();
            var results = new List<object>();

            foreach (var posToken in positions)
            {
                var guidStr = posToken.Value<string>("instanceGuid");
                float x = posToken.Value<float>("x");
                float y = posToken.Value<float>("y");

                try
                {
                    var guid = Guid.Parse(guidStr);
                    var obj = doc.FindObject(guid, true);
                    if (obj == null)
                    {
                        results.Add(new { instanceGuid = guidStr, error = "Not found" });
                        continue;
                    }

                    if (obj.Attributes == null)
                    {
                        obj.CreateAttributes();
                    }
                    obj.Attributes.Pivot = new PointF(x, y);
                    obj.Attributes.ExpireLayout();
                    results.Add(new { instanceGuid = guidStr, name = obj.Name, x, y, moved = true });
                }
                catch (Exception ex)
                {
                    results.Add(new { instanceGuid = guidStr, error = ex.Message });
                }
            }

            // The active canvas is refreshed and invalidated when present, and the global redraw
            // runs either way, so the new positions appear without user interaction.
            var canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas != null)
            {
                canvas.Refresh();
                canvas.Invalidate();
            }
            Grasshopper.Instances.RedrawCanvas();

            return new { action = "applyLayout", results };
        }

        /// <summary>
        /// Groups existing objects under an optional label. Unresolvable guids are skipped, and an
        /// existing group already holding every member is returned instead of a duplicate. If the
        /// new frame would overlap the bounding box of all other objects, the members are shifted
        /// downward before the group is created.
        /// </summary>
        private static object GroupComponents(JArray instanceGuids, string label)
        {
            var doc = GetActiveDocument();
            // Resolve the provided ids to the selected set.
            var members = new List<IGH_DocumentObject>();
            var memberGuids = new List<Guid>();
            foreach (var guidToken in instanceGuids)
            {
                var guidStr = guidToken.Value<string>();
                if (string.IsNullOrWhiteSpace(guidStr) || !Guid.TryParse(guidStr, out var guid))
                {
                    continue;
                }

                var obj = doc.FindObject(guid, true);
                if (obj == null)
                {
                    continue;
                }

                // Fresh attributes for any object lacking them, BEFORE the group references it.
                if (obj.Attributes == null)
                {
                    obj.CreateAttributes();
                }
                members.Add(obj);
                memberGuids.Add(obj.InstanceGuid);
            }

            // Only an empty resolved set is an error; a request with some bad guids still groups
            // the good ones.
            if (members.Count == 0)
            {
                throw new ArgumentException("groupComponents: no valid components found for the provided instanceGuids.");
            }

            // Already grouped: an existing group that already contains every member — don't stack duplicates.
            foreach (var existing in doc.Objects.OfType<GH_Group>())
            {
                // The existing group may contain more than the requested members, since only
                // inclusion is tested; such a group is still reused.
                var ids = new HashSet<Guid>(existing.ObjectIDs);
                if (memberGuids.All(id => ids.Contains(id)))
                {
                    return new
                    {
                        action = "groupComponents",
                        created = false,
                        group = BuildGroupSummary(existing)
                    };
                }
            }

            // Clear of any component that is NOT in the group, so the group frame can't enmesh other work.
            var memberSet = new HashSet<Guid>(memberGuids);
            // Builds one bounding box over every non-member object that has attributes, existing
            // groups included, so empty space inside that box counts as occupied too.
            var occupied = RectangleF.Empty;
            foreach (var obj in doc.Objects)
            {
                if (obj.Attributes != null && !memberSet.Contains(obj.InstanceGuid))
                {
                    occupied = UnionRect(occupied, obj.Attributes.Bounds);
                }
            }

            var bounds = UnionBounds(members.Select(m => m.Attributes.Bounds));
            var frame = RectangleF.Inflate(bounds, 10f, 10f);
            // The 10-unit inflation matches the margin used for the reported frame, so the overlap
            // test checks the frame rather than the bare member bounds.
            if (!occupied.IsEmpty && frame.IntersectsWith(occupied))
            {
                // Shifts the members so that their top lies 30 units below everything else. For
                // example, occupied bottom 400 and member top 120 give dy = 310 and a new top of
                // 430.
                var dy = occupied.Bottom + 30f - bounds.Top;
                foreach (var member in members)
                {
                    var pivot = member.Attributes.Pivot;
                    member.Attributes.Pivot = new PointF(pivot.X, pivot.Y + dy);
                    member.Attributes.ExpireLayout();
                }
                bounds = UnionBounds(members.Select(m => m.Attributes.Bounds));
            }

            var group = new GH_Group();
            group.CreateAttributes();
            if (!string.IsNullOrWhiteSpace(label))
            {
                group.NickName = label;
            }
            group.Colour = Color.FromArgb(75, 130, 170, 210);
            foreach (var id in memberGuids)
            {
                group.AddObject(id);
            }
            // The group is added after its member ids are set, and its layout is expired so its
            // frame is recomputed around the members.
            doc.AddObject(group, false, int.MaxValue);
            group.Attributes.ExpireLayout();
            var canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas != null)
            {
                canvas.Refresh();
                canvas.Invalidate();
            }
            Grasshopper.Instances.RedrawCanvas();

            // The reported frame is derived from the member bounds plus the 10-unit margin, not
            // read from the group's own attributes.
            var committedBounds = RectangleF.Inflate(bounds, 10f, 10f);
            return new
            {
                action = "groupComponents",
                created = true,
                group = new
                {
                    instanceGuid = group.InstanceGuid.ToString(),
                    nickName = group.NickName,
                    contained = memberGuids.Count,
                    instanceGuids = memberGuids.Select(g => g.ToString()).ToList(),
                    x = committedBounds.X,
                    y = committedBounds.Y,
                    width = committedBounds.Width,
                    height = committedBounds.Height
                }
            };
        }

        /// <summary>
        /// Treats an empty rectangle as no rectangle. RectangleF.Union with Empty would otherwise
        /// stretch the result to the origin; for example, Empty with (100, 100, 50, 20) would give
        /// (0, 0, 150, 120) instead of the second rectangle.
        /// </summary>
        private static RectangleF UnionRect(RectangleF a, RectangleF b)
        {
            if (a.IsEmpty) return b;
            if (b.IsEmpty) return a;
            return RectangleF.Union(a, b);
        }

        private static RectangleF UnionBounds(IEnumerable<RectangleF> rects)
        {
            var result = RectangleF.Empty;
            foreach (var r in rects)
            {
                result = UnionRect(result, r);
            }
            return result;
        }

        /// <summary>
        /// Applies enable, preview, parameter and bake settings per guid. Each entry's errors are
        /// kept in its own payload, and a solve is scheduled only when at least one entry reported
        /// a data-affecting change.
        /// </summary>
        private static object ConfigureComponents(JArray configs)
        {
            var doc = GetActiveDocument();
            var results = new List<object>();
            var anyChanged = false;

            foreach (var configToken in configs)
            {
                var guidStr = configToken.Value<string>("instanceGuid");
                try
                {
                    var guid = Guid.Parse(guidStr);
                    var obj = doc.FindObject(guid, true);
                    if (obj == null)
                    {
                        results.Add(new { instanceGuid = guidStr, error = "Not found" });
                        continue;
                    }

                    // The entry is cast to JObject, so a non-object entry throws and is reported
                    // through the catch for that guid.
                    var outcome = ApplyComponentConfig(obj, (JObject)configToken);
                    if (outcome.changed)
                    {
                        anyChanged = true;
                    }
                    results.Add(outcome.payload);
                }
                catch (Exception ex)
                {
                    results.Add(new { instanceGuid = guidStr, error = ex.Message });
                }
            }

            // Preview-only changes do not set changed, so they never trigger a solve.
            if (anyChanged)
            {
                ScheduleSolve(doc);
            }

            return new
            {
                action = "configureComponents",
                results
            };
        }

        /// <summary>
        /// Carries whether the entry changed data, together with the payload reported for it.
        /// </summary>
        private struct ConfigOutcome
        {
            public bool changed;
            public object payload;
        }

        /// <summary>
        /// Applies one configuration entry. Enabled and preview flip Locked and Hidden; parameter
        /// specs change mapping, simplify and reverse; bake copies geometry into the active Rhino
        /// document. Failures in one field are collected, and the remaining fields are still
        /// applied.
        /// </summary>
        private static ConfigOutcome ApplyComponentConfig(IGH_DocumentObject obj, JObject entry)
        {
            var guid = obj.InstanceGuid;
            var guidStr = guid.ToString();
            var applied = new List<string>();
            var errors = new List<string>();
            var changed = false;

            if (entry["enabled"] != null)
            {
                // Enabled maps to the inverse of Locked. Components are active objects too, so the
                // first branch handles them and the second covers other active objects.
                var enabled = entry.Value<bool>("enabled");
                if (obj is IGH_Component compForToggle)
                {
                    compForToggle.Locked = !enabled;
                    applied.Add($"enabled={enabled}");
                    changed = true;
                }
                else if (obj is IGH_ActiveObject activeForToggle)
                {
                    activeForToggle.Locked = !enabled;
                    applied.Add($"enabled={enabled}");
                    changed = true;
                }
                else
                {
                    errors.Add("enabled: object is not an active object");
                }
            }

            if (entry["preview"] != null)
            {
                // Preview is recorded as applied but never marks the entry as changed, since
                // hiding geometry does not alter data.
                var preview = entry.Value<bool>("preview");
                if (obj is IGH_PreviewObject previewObj)
                {
                    previewObj.Hidden = !preview;
                    applied.Add($"preview={preview}");
                }
                else
                {
                    errors.Add("preview: object does not support preview");
                }
            }

            if (entry["inputs"] is JArray inputConfigs)
            {
                foreach (var inputConfig in inputConfigs.OfType<JObject>())
                {
                    var paramChange = ApplyParamConfig(obj, inputConfig, false);
                    if (paramChange.changed) changed = true;
                    if (paramChange.applied != null) applied.AddRange(paramChange.applied);
                    if (paramChange.error != null) errors.Add(paramChange.error);
                }
            }

            if (entry["outputs"] is JArray outputConfigs)
            {
                foreach (var outputConfig in outputConfigs.OfType<JObject>())
                {
                    var paramChange = ApplyParamConfig(obj, outputConfig, true);
                    if (paramChange.changed) changed = true;
                    if (paramChange.applied != null) applied.AddRange(paramChange.applied);
                    if (paramChange.error != null) errors.Add(paramChange.error);
                }
            }

            // Only a true "bake" does anything; false or absent skips baking without an error.
            if (entry["bake"] != null && entry.Value<bool>("bake"))
            {
                if (!(obj is IGH_BakeAwareObject bakeable && bakeable.IsBakeCapable))
                {
                    errors.Add("bake: object is not bakeable");
                }
                else
                {
                    // Pending parameter changes are solved synchronously first, so the bake reads
                    // output computed with the new settings. The flag is then cleared because that
                    // solve already happened.
                    if (changed)
                    {
                        obj.OnPingDocument()?.NewSolution(false);
                        changed = false;
                    }

                    var rhinoDoc = global::Rhino.RhinoDoc.ActiveDoc;
                    if (rhinoDoc == null)
                    {
                        errors.Add("bake: no active Rhino document");
                    }
                    else
                    {
                        // Baking uses default object attributes, and the reported count is the
                        // number of objects the utility created in the Rhino document.
                        var bakeUtility = new Grasshopper.Kernel.GH_BakeUtility(obj.OnPingDocument());
                        bakeUtility.BakeObject(obj, new global::Rhino.DocObjects.ObjectAttributes(), rhinoDoc);
                        applied.Add($"baked ({bakeUtility.BakedCount} objects)");
                        changed = true;
                    }
                }
            }

            // Expiring the layout redraws the object with its new lock or preview state.
            obj.Attributes?.ExpireLayout();

            return new ConfigOutcome
            {
                changed = changed,
                payload = new
                {
                    instanceGuid = guidStr,
                    name = obj.Name,
                    applied = applied,
                    error = errors.Count > 0 ? errors : null
                }
            };
        }

        /// <summary>
        /// Result of one parameter spec: whether a value actually changed, the settings reported as
        /// applied, and at most one error.
        /// </summary>
        private struct ParamConfigResult
        {
            public bool changed;
            public List<string> applied;
            public string error;
        }

        /// <summary>
        /// Applies mapping, simplify and reverse to one named parameter, found among the inputs or
        /// outputs. Each setting is reported as applied when present, but changed is raised only
        /// when the value really differs, so repeating a request does not trigger a solve.
        /// </summary>
        private static ParamConfigResult ApplyParamConfig(IGH_DocumentObject obj, JObject spec, bool isOutput)
        {
            var paramName = spec.Value<string>("param");
            if (string.IsNullOrEmpty(paramName))
            {
                return new ParamConfigResult { error = "param: missing 'param' field" };
            }

            var param = FindParam(obj, paramName, isOutput);
            if (param == null)
            {
                var kind = isOutput ? "output" : "input";
                return new ParamConfigResult { error = $"{kind} param '{paramName}' not found on {obj.Name}" };
            }

            var applied = new List<string>();
            var changed = false;
            var label = (isOutput ? "out." : "in.") + paramName;

            // Mapping is read case-insensitively. An unknown value returns an error at once, so
            // simplify and reverse in the same spec are not applied either.
            if (spec["mapping"] != null)
            {
                var mappingString = spec.Value<string>("mapping");
                GH_DataMapping mapping;
                switch (mappingString?.ToLowerInvariant())
                {
                    case "none": mapping = GH_DataMapping.None; break;
                    case "flatten": mapping = GH_DataMapping.Flatten; break;
                    case "graft": mapping = GH_DataMapping.Graft; break;
                    default:
                        return new ParamConfigResult
                        {
                            error = $"{label}.mapping: expected 'None' | 'Flatten' | 'Graft', got '{mappingString}'"
                        };
                }
                // Writing only on difference keeps changed false for no-op requests, while applied
                // still echoes the requested value.
                if (param.DataMapping != mapping)
                {
                    param.DataMapping = mapping;
                    changed = true;
                }
                applied.Add($"{label}.mapping={mapping}");
            }

            if (spec["simplify"] != null)
            {
                var simplify = spec.Value<bool>("simplify");
                if (param.Simplify != simplify)
                {
                    param.Simplify = simplify;
                    changed = true;
                }
                applied.Add($"{label}.simplify={simplify}");
            }

            if (spec["reverse"] != null)
            {
                var reverse = spec.Value<bool>("reverse");
                if (param.Reverse != reverse)
                {
                    param.Reverse = reverse;
                    changed = true;
                }
                applied.Add($"{label}.reverse={reverse}");
            }

            // Expiring the parameter marks its downstream data stale, so the scheduled solve
            // recomputes it.
            if (changed)
            {
                param.ExpireSolution(false);
            }

            return new ParamConfigResult { changed = changed, applied = applied };
        }

        /// <summary>
        /// Inputs report how many sources feed them and outputs how many recipients they feed; the
        /// other fields are shared.
        /// </summary>
        private static object BuildParamSummary(IGH_Param p, bool isOutput)
        {
            if (isOutput)
            {
                return new
                {
                    name = p.Name,
                    nickName = p.NickName,
                    type = p.TypeName,
                    fanout = p.Recipients.Count,
                    mapping = p.DataMapping.ToString(),
                    simplify = p.Simplify,
                    reverse = p.Reverse
                };
            }
            else
            {
                return new
                {
                    name = p.Name,
                    nickName = p.NickName,
                    type = p.TypeName,
                    sourceCount = p.SourceCount,
                    mapping = p.DataMapping.ToString(),
                    simplify = p.Simplify,
                    reverse = p.Reverse
                };
            }
        }

        /// <summary>
        /// Mirrors ConnectComponents with the same lookup and per-entry error handling, but removes
        /// the wire. One deferred solve follows.
        /// </summary>
        private static object DisconnectComponents(JArray connections)
        {
            var doc = GetActiveDocument();
            var results = new List<object>();

            foreach (var connToken in connections)
            {
                try
                {
                    var from = connToken["from"];
                    var to = connToken["to"];

                    var fromComp = from.Value<string>("component");
                    var fromParam = from.Value<string>("param");
                    var toComp = to.Value<string>("component");
                    var toParam = to.Value<string>("param");

                    var fromGuid = Guid.Parse(fromComp);
                    var toGuid = Guid.Parse(toComp);

                    var fromObj = doc.FindObject(fromGuid, true);
                    var toObj = doc.FindObject(toGuid, true);

                    if (fromObj == null)
                    {
                        results.Add(new { error = "Source component not found: " + fromComp });
                        continue;
                    }
                    if (toObj == null)
                    {
                        results.Add(new { error = "Target component not found: " + toComp });
                        continue;
                    }

                    var sourceParam = FindParam(fromObj, fromParam, true);
                    if (sourceParam == null)
                    {
                        results.Add(new { error = "Output param '" + fromParam + "' not found on " + fromObj.Name });
                        continue;
                    }

                    var targetParam = FindParam(toObj, toParam, false);
                    if (targetParam == null)
                    {
                        results.Add(new { error = "Input param '" + toParam + "' not found on " + toObj.Name });
                        continue;
                    }

                    // RemoveSource drops only the wire from this source output, leaving other
                    // sources of the target input connected.
                    targetParam.RemoveSource(sourceParam);

                    results.Add(new
                    {
                        success = true,
                        from = fromObj.Name + "." + fromParam,
                        to = toObj.Name + "." + toParam
                    });
                }
                catch (Exception ex)
                {
                    results.Add(new { error = ex.Message });
                }
            }

            ScheduleSolve(doc);

            return new { action = "disconnectComponents", connections = results };
        }

        /// <summary>
        /// Resolves a parameter by Name or NickName first, then by a numeric index. For example,
        /// "0" gives the first parameter unless one is named "0". A standalone parameter returns
        /// itself whatever name or side is asked for.
        /// </summary>
        private static IGH_Param FindParam(IGH_DocumentObject obj, string paramName, bool isOutput)
        {
            if (obj is IGH_Component comp)
            {
                var paramList = isOutput ? comp.Params.Output : comp.Params.Input;
                foreach (var param in paramList)
                {
                    if (param.Name.Equals(paramName, StringComparison.OrdinalIgnoreCase) ||
                        param.NickName.Equals(paramName, StringComparison.OrdinalIgnoreCase))
                    {
                        return param;
                    }
                }

                // The index is tried only after the name match fails and must lie within the list;
                // negative or out-of-range numbers give null.
                int index;
                if (int.TryParse(paramName, out index) && index >= 0 && index < paramList.Count)
                {
                    return paramList[index];
                }

                return null;
            }
            else if (obj is IGH_Param p)
            {
                // A standalone parameter is both the output and the input end of its own wires, so
                // it is returned as is.
                return p;
            }
            return null;
        }

        /// <summary>
        /// Schedule a document solve for the next Rhino idle tick. Repeated requests for
        /// the same document before that tick are coalesced into a single solve.
        /// </summary>
        private static void ScheduleSolve(GH_Doc doc)
        {
            if (doc == null)
            {
                return;
            }
            if (!PendingSolves.Add(doc))
            {
                return; // a solve is already scheduled for this document
            }

            // The handler is declared before it is assigned so that the lambda can refer to itself
            // and unsubscribe.
            EventHandler idleHandler = null;
            idleHandler = (s, e) =>
            {
                // The handler unsubscribes and leaves the pending set before solving, so a request
                // arriving during the solve schedules a fresh one. Solve errors are written to the
                // command line, because nothing can catch an exception from an idle event.
                global::Rhino.RhinoApp.Idle -= idleHandler;
                PendingSolves.Remove(doc);
                try
                {
                    doc.NewSolution(false);
                }
                catch (Exception ex)
                {
                    global::Rhino.RhinoApp.WriteLine("[Dorreno] Deferred Grasshopper solve failed: " + ex.Message);
                }
            };
            global::Rhino.RhinoApp.Idle += idleHandler;
        }

        /// <summary>
        /// Opens Grasshopper through the _Grasshopper command, but only when no canvas exists and a
        /// Rhino document is active; otherwise it does nothing.
        /// </summary>
        private static void EnsureGrasshopperOpen()
        {
            var canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas != null)
            {
                return;
            }

            var rhinoDoc = global::Rhino.RhinoDoc.ActiveDoc;
            if (rhinoDoc == null)
            {
                return;
            }

            // The command runs against the active document's serial number, with echo turned off.
            global::Rhino.RhinoApp.RunScript(rhinoDoc.RuntimeSerialNumber, "_Grasshopper", false);
        }

        /// <summary>
        /// Returns the canvas document, then the first document on the server, then a new empty
        /// document. A canvas without a document is given the chosen one, so later canvas
        /// operations act on the same document.
        /// </summary>
        private static GH_Doc GetActiveDocument()
        {
            var canvas = Grasshopper.Instances.ActiveCanvas;
            var doc = canvas?.Document;
            if (doc != null)
            {
                return doc;
            }

            var server = Grasshopper.Instances.DocumentServer;
            if (server != null && server.DocumentCount > 0)
            {
                // The first server document is taken; it is attached to the canvas only when the
                // canvas shows nothing.
                doc = server[0];
                if (canvas != null && canvas.Document == null)
                {
                    canvas.Document = doc;
                }
                return doc;
            }

            // A new document is registered with the server when one exists, and shown on the
            // canvas if there is one.
            doc = new GH_Doc();
            server?.AddDocument(doc);
            if (canvas != null)
            {
                canvas.Document = doc;
            }
            return doc;
        }
    }
}
