// Stand-in for the Dorreno web site's LLM agent: served as the script of /dashboard by stubs/DorrenoSite
// (--agent agent-bridge.js --files DIR, DIR holding two_meshes.glb, shape.svg and picture.png). Calls
// every bridge command but grasshopperApi in turn and console.log's each answer; after "Reload Dorreno"
// (read from Rhino's console) it only checks that the new page's bridge answers.
var b, files = location.origin + '/files/';
function run(script, more) { return b.sendToBridge(Object.assign({ type: 'runScript', script: script }, more)); }
function wait(ms) { return new Promise(function (r) { setTimeout(r, ms); }); }
function pngHeader(base64) { // "PNG <width>x<height>"
  var s = atob(base64.slice(0, 32)), n = function (i) { return s.charCodeAt(i) * 256 + s.charCodeAt(i + 1); };
  return s.slice(1, 4) + ' ' + n(18) + 'x' + n(22) + ' (' + base64.length + ' base64 characters)';
}
var steps = [
  ['loadFromBridge', function () { return b.loadFromBridge(); }],
  ['runScript python3', function () { return run('print("hello from python 3")', { language: 'python3' }); }],
  ['runScript #! python 3, saved', function () { return run('#! python 3\nprint(6 * 7)', { workflowName: 'Demo', label: 'answer' }); }],
  ['runScript #! python 3, saved again', function () { return run('#! python 3\nprint(6 * 7)', { workflowName: 'Demo', label: 'answer' }); }],
  ['runScript python', function () { return run('import sys\nprint("python", sys.version_info[0])', { language: 'python' }); }],
  ['runScript raising', function () { return run('raise ValueError("bad value")', { language: 'python3' }); }],
  ['runScript macro', function () { return run('_SelNone'); }],
  ['runScript unknown macro', function () { return run('_SelAl'); }],
  ['importGlb', function () { return b.sendToBridge({ type: 'importGlb', url: files + 'two_meshes.glb' }); }],
  ['SelAll after the import', function () { return wait(2000).then(function () { return run('_SelAll'); }); }],
  ['loadFromBridge', function () { return b.loadFromBridge(); }],
  ['importSvg', function () { return b.sendToBridge({ type: 'importSvg', url: files + 'shape.svg' }); }],
  ['captureViewport', function () { return wait(1000).then(function () { return b.captureViewport(); }).then(function (r) { return pngHeader(r.base64Image); }); }],
  ['captureSvg', function () { return b.captureSvg(); }],
  ['readConsole(3)', function () { return b.readConsole(3); }],
  ['downloadImage', function () { return b.downloadImage(files + 'picture.png', 'picture.png'); }]
];
var afterReload = [
  ['loadFromBridge', function () { return b.loadFromBridge(); }],
  ['runScript python3', function () { return run('print("bridge works after the reload")', { language: 'python3' }); }]
];
function go(list, i) {
  if (i >= list.length) return console.log('agent: done');
  var name = list[i][0];
  Promise.resolve().then(list[i][1]).then(function (r) {
    console.log('agent: ' + name + ' -> ' + (typeof r === 'string' ? r : JSON.stringify(r)));
  }, function (e) { console.log('agent: ' + name + ' failed: ' + e.message); }).then(function () { go(list, i + 1); });
}
(function waitForBridge() {
  if (!window.DorrenoBridge) return setTimeout(waitForBridge, 100);
  b = window.DorrenoBridge;
  b.readConsole(20).then(function (text) { go(text.indexOf('Dorreno restarted') >= 0 ? afterReload : steps, 0); });
})();
