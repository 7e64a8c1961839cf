// Stand-in for the Dorreno web site's LLM agent, driving Grasshopper through window.DorrenoBridge.grasshopperApi:
// a Panel wired into a Panel and a slider into a Python 3 script, read back, then every other action once.
// Serve it with: DorrenoSite.exe --port 8803 --agent agent-grasshopper.js --files DIR (DIR holds two_meshes.glb).
var ids = {}, site = location.protocol + '//' + location.host;
var conn = function (a, ap, b, bp) { return { from: { component: ids[a], param: ap }, to: { component: ids[b], param: bp } }; };
var steps = [
  ['searchComponents', function () { return { action: 'searchComponents', query: 'dorreno', limit: 3 }; }],
  ['createComponents', function () { return { action: 'createComponents', components: [
    { id: 'text', name: 'Panel', value: 'hello from the agent', x: 0, y: 0 },
    { id: 'shown', guid: '59e0b89a-e487-49f8-bab8-b5bab16be14c', x: 250, y: 0 },
    { id: 'slider', name: 'Number Slider', min: 0, max: 10, value: 7.25, x: 0, y: 150 },
    { id: 'toggle', name: 'Boolean Toggle', value: true, x: 0, y: 200 },
    { id: 'url', name: 'Panel', value: site + '/files/two_meshes.glb', x: 0, y: 300 },
    { id: 'glb', name: 'LoadGLBs', x: 250, y: 300 } ] }; },
    function (r) { r.created.forEach(function (c) { ids[c.id] = c.instanceGuid; }); }],
  ['createPythonScriptComponents', function () { return { action: 'createPythonScriptComponents', components: [
    { id: 'py', nickName: 'Double', code: 'a = x * 2', x: 250, y: 150, inputs: [{ name: 'x', typeHint: 'float' }], outputs: [{ name: 'a' }] } ] }; },
    function (r) { ids.py = r.created[0].instanceGuid; }],
  ['connectComponents', function () { return { action: 'connectComponents', connections: [
    conn('text', 'Panel', 'shown', 'Panel'), conn('slider', '0', 'py', 'x'), conn('url', 'Panel', 'glb', 'URLs')] }; }, null, 2000],
  ['readComponentValues', function () { return { action: 'readComponentValues', instanceGuids: [ids.shown, ids.slider, ids.py] }; }],
  ['createPythonScriptComponents (update)', function () { return { action: 'createPythonScriptComponents', components: [
    { id: ids.py, code: 'a = [x + i * (step or 1) for i in range(25)]', inputs: [{ name: 'x', typeHint: 'int' }, { name: 'step', typeHint: 'float' }] } ] }; }],
  ['configureComponents', function () { return { action: 'configureComponents', components: [
    { instanceGuid: ids.py, preview: false, outputs: [{ param: 'a', reverse: true }] },
    { instanceGuid: ids.toggle, enabled: false }, { instanceGuid: ids.glb, bake: true } ] }; }],
  ['readComponentValues', function () { return { action: 'readComponentValues', instanceGuids: [ids.py, ids.toggle] }; }],
  ['disconnectComponents', function () { return { action: 'disconnectComponents', connections: [conn('text', 'Panel', 'shown', 'Panel')] }; }],
  ['applyLayout', function () { return { action: 'applyLayout', positions: [{ instanceGuid: ids.shown, x: 400, y: 0 }] }; }],
  ['groupComponents', function () { return { action: 'groupComponents', instanceGuids: [ids.slider, ids.py], label: 'Doubling' }; }],
  ['deleteComponents', function () { return { action: 'deleteComponents', instanceGuids: [ids.toggle] }; }],
  ['readSelection', function () { return { action: 'readSelection' }; }],
  ['readCanvas', function () { return { action: 'readCanvas' }; }],
  ['bad request', function () { return { action: 'readComponentValues' }; }]
];
function step(i) {
  if (i >= steps.length) { console.log('agent done'); return; }
  var s = steps[i];
  window.DorrenoBridge.grasshopperApi(s[1]()).then(
    function (r) { console.log(s[0] + ': ' + JSON.stringify(r)); if (s[2]) s[2](r); },
    function (e) { console.log(s[0] + ' failed: ' + e.message); })
    .then(function () { setTimeout(function () { step(i + 1); }, s[3] || 300); });
}
(function waitForBridge() {
  if (window.DorrenoBridge) step(0); else setTimeout(waitForBridge, 100);
})();
