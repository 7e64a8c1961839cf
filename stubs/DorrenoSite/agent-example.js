// Stand-in for the Dorreno web site's LLM agent: served as the script of /dashboard by stubs/DorrenoSite.
function show(name, p) {
  return p.then(function (r) { console.log(name + ': ' + JSON.stringify(r)); },
                function (e) { console.log(name + ' failed: ' + e.message); });
}
function run() {
  var b = window.DorrenoBridge;
  show('loadFromBridge', b.loadFromBridge())
    .then(function () {
      return show('runScript', b.sendToBridge({ type: 'runScript', language: 'python3', script: 'print("hello from the agent")' }));
    });
}
(function waitForBridge() {
  if (window.DorrenoBridge) run(); else setTimeout(waitForBridge, 100);
})();
