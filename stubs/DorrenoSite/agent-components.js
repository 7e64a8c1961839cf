// Stand-in for the Dorreno web site's LLM agent: served as the script of /dashboard by stubs/DorrenoSite
// (--agent agent-components.js --files DIR, DIR holding two_meshes.glb, node_transform.glb, red.png and
// blue.png). Places and wires the six Dorreno components through grasshopperApi, waits for each to
// solve and console.log's what it reads back. The API key is typed by the person on the host
// (ComponentMenu Dorreno "Set API Key" KEY) while the agent waits for it.
var b, files = location.origin + '/files/', ids = {};
function wait(ms) { return new Promise(function (r) { setTimeout(r, ms); }); }
function gh(request) { return b.grasshopperApi(request); }
function log(text) { console.log('agent: ' + text); }
function place(list) {
  return gh({ action: 'createComponents', components: list }).then(function (r) {
    r.created.forEach(function (c) { ids[c.id] = c.instanceGuid; });
    return r.created.map(function (c) { return c.id + (c.error ? ' ' + c.error : ''); }).join(', ');
  });
}
function wires(action, list) {
  return gh({ action: action, connections: list.map(function (w) {
    return { from: { component: ids[w[0]], param: w[1] }, to: { component: ids[w[2]], param: w[3] } };
  }) }).then(function (r) { return r.connections.map(function (c) { return c.error || c.to; }).join(', '); });
}
function read(id) {
  return gh({ action: 'readComponentValues', instanceGuids: [ids[id]] }).then(function (r) { return r.components[0]; });
}
// Reads the component until test(component) holds (about every 0.5 s, up to `seconds`).
function until(id, test, seconds) {
  var end = Date.now() + (seconds || 20) * 1000;
  return (function poll() {
    return read(id).then(function (c) { return test(c) || Date.now() > end ? c : wait(500).then(poll); });
  })();
}
function out(c, name) { return c.outputs.filter(function (p) { return p.name === name; })[0] || { dataCount: 0, values: [] }; }
function messages(c) { return c.runtimeMessages || []; }
function has(c, text) { return messages(c).some(function (m) { return m.indexOf(text) >= 0; }); }
function show(c) {
  return (c.inputs.map(function (p) { return p.name; }).join('+') + ' -> ' + c.outputs.map(function (p) {
    return p.name + '=' + JSON.stringify(p.values);
  }).join(' ') + (messages(c).length ? ' ' + JSON.stringify(messages(c)) : ''));
}
function bake(id) {
  return gh({ action: 'configureComponents', components: [{ instanceGuid: ids[id], bake: true }] })
    .then(function (r) { return JSON.stringify(r.results); });
}

var steps = [
  // 1. Dorreno: ID -> schema -> inputs a, b -> (key typed on the host) -> execution.
  ['place Dorreno and its ID', function () { return place([{ id: 'id', name: 'Panel', value: 'join-upper', x: 0, y: 0 }, { id: 'dor', name: 'Dorreno', x: 250, y: 0 }]); }],
  ['wire the ID', function () { return wires('connectComponents', [['id', '0', 'dor', 'ID']]); }],
  ['Dorreno after the schema', function () { return until('dor', function (c) { return c.inputs.some(function (p) { return p.name === 'a'; }); }).then(show); }],
  ['place A (two values) and B', function () { return place([{ id: 'a1', name: 'Panel', value: 'hello', x: 0, y: 150 }, { id: 'a2', name: 'Panel', value: 'big', x: 0, y: 250 }, { id: 'b', name: 'Panel', value: 'world', x: 0, y: 350 }]); }],
  ['wire A and B', function () { return wires('connectComponents', [['a1', '0', 'dor', 'a'], ['a2', '0', 'dor', 'a'], ['b', '0', 'dor', 'B']]); }],
  ['Dorreno without a key', function () { return until('dor', function (c) { return has(c, 'API Key') || out(c, 'text').dataCount > 0; }).then(show); }],
  ['Dorreno once the key is set (type: ComponentMenu Dorreno "Set API Key" KEY)', function () {
    return until('dor', function (c) { return out(c, 'text').dataCount > 0; }, 60).then(show);
  }],
  // 5. Save Viewport.
  ['place Save Viewport with Save=true', function () { return place([{ id: 'save', name: 'Boolean Toggle', value: true, x: 0, y: 500 }, { id: 'view', name: 'Save Viewport', x: 250, y: 500 }]); }],
  ['wire Save', function () { return wires('connectComponents', [['save', '0', 'view', 'Save']]); }],
  ['Save Viewport', function () { return until('view', function (c) { return out(c, 'FilePath').values[0]; }).then(show); }],
  // 2. Upload Image: the saved PNG uploaded.
  ['place Upload Image with Upload=true', function () { return place([{ id: 'up', name: 'Boolean Toggle', value: true, x: 250, y: 600 }, { id: 'upload', name: 'Upload Image', x: 500, y: 500 }]); }],
  ['wire the PNG path and Upload', function () { return wires('connectComponents', [['view', 'FilePath', 'upload', 'File Path'], ['up', '0', 'upload', 'Upload']]); }],
  ['Upload Image', function () { return until('upload', function (c) { return out(c, 'URL').values[0] || messages(c).length > 0; }).then(show); }],
  ['Upload=false', function () {
    return place([{ id: 'noUp', name: 'Boolean Toggle', value: false, x: 250, y: 650 }])
      .then(function () { return wires('disconnectComponents', [['up', '0', 'upload', 'Upload']]); })
      .then(function () { return wires('connectComponents', [['noUp', '0', 'upload', 'Upload']]); })
      .then(function () { return wait(1000); }).then(function () { return read('upload'); }).then(show);
  }],
  // 3. Image Preview Grid: two site images, the upload, and one that is not a URL.
  ['place Image Preview Grid', function () { return place([{ id: 'red', name: 'Panel', value: files + 'red.png', x: 500, y: 700 }, { id: 'blue', name: 'Panel', value: files + 'blue.png', x: 500, y: 800 }, { id: 'bad', name: 'Panel', value: 'not a url', x: 500, y: 900 }, { id: 'grid', name: 'Image Preview Grid', x: 750, y: 700 }]); }],
  ['wire the URLs', function () { return wires('connectComponents', [['red', '0', 'grid', 'URLs'], ['blue', '0', 'grid', 'URLs'], ['upload', 'URL', 'grid', 'URLs'], ['bad', '0', 'grid', 'URLs']]); }],
  ['Image Preview Grid', function () { return until('grid', function (c) { return out(c, 'Image Paths').dataCount >= 3; }).then(show); }],
  ['blue.png removed', function () {
    return wires('disconnectComponents', [['blue', '0', 'grid', 'URLs']])
      .then(function () { return until('grid', function (c) { return out(c, 'Image Paths').dataCount === 2; }); }).then(show);
  }],
  // 6. Load GLBs: two .glb files, then baked.
  ['place Load GLBs', function () { return place([{ id: 'glb1', name: 'Panel', value: files + 'two_meshes.glb', x: 0, y: 1000 }, { id: 'glb2', name: 'Panel', value: files + 'node_transform.glb', x: 0, y: 1100 }, { id: 'glbs', name: 'Load GLBs from URLs', x: 250, y: 1000 }]); }],
  ['wire the .glb URLs', function () { return wires('connectComponents', [['glb1', '0', 'glbs', 'URLs'], ['glb2', '0', 'glbs', 'URLs']]); }],
  ['Load GLBs', function () { return until('glbs', function (c) { return out(c, 'Meshes').dataCount > 0 && out(c, 'Materials').dataCount > 0; }).then(show); }],
  ['bake Load GLBs', function () { return bake('glbs'); }],
  // 4. Projected Texture: the one mesh of node_transform.glb and red.png, then baked.
  ['place Projected Texture', function () { return place([{ id: 'glb3', name: 'Panel', value: files + 'node_transform.glb', x: 0, y: 1300 }, { id: 'oneGlb', name: 'Load GLBs from URLs', x: 250, y: 1300 }, { id: 'tex', name: 'Panel', value: files + 'red.png', x: 250, y: 1400 }, { id: 'proj', name: 'Projected Texture', x: 500, y: 1300 }]); }],
  ['wire mesh and image URL', function () { return wires('connectComponents', [['glb3', '0', 'oneGlb', 'URLs'], ['oneGlb', 'Meshes', 'proj', 'Mesh'], ['tex', '0', 'proj', 'Image URL']]); }],
  ['Projected Texture', function () { return until('proj', function (c) { return out(c, 'Material').values[0]; }).then(show); }],
  ['bake Projected Texture', function () { return bake('proj'); }],
  // Dorreno's menu is used on the host from here on ("Reset Dorreno", "Load New Dorreno", ...).
  ['watch Dorreno for 30 s', function () {
    var last = '', end = Date.now() + 30000;
    return (function poll() {
      return read('dor').then(function (c) {
        var now = show(c);
        if (now !== last) log('Dorreno now ' + now);
        last = now;
        return Date.now() > end ? 'done' : wait(500).then(poll);
      });
    })();
  }]
];
function go(i) {
  if (i >= steps.length) return log('done');
  var name = steps[i][0];
  Promise.resolve().then(steps[i][1]).then(function (r) { log(name + ' -> ' + r); }, function (e) { log(name + ' failed: ' + e.message); })
    .then(function () { go(i + 1); });
}
(function waitForBridge() {
  if (!window.DorrenoBridge) return setTimeout(waitForBridge, 100);
  b = window.DorrenoBridge;
  go(0);
})();
