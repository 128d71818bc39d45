// Stand-in for the Photoshop bridge (local-sd-bridge/server.js) on 127.0.0.1:7868: answers GET /health with whether
// ComfyUI answers on 8188 now, and whether the main.py it runs lies under PELRERIX_ROOT.
const http = require('http');
const path = require('path');

process.stdout.on('error', () => {});
process.stderr.on('error', () => {});

function comfyStats(done) {
  const request = http.get({ host: '127.0.0.1', port: 8188, path: '/system_stats', timeout: 1500 }, (response) => {
    let body = '';
    response.on('data', (chunk) => { body += chunk; });
    response.on('end', () => {
      try { done(response.statusCode === 200, JSON.parse(body).system.argv[0]); } catch (e) { done(false, ''); }
    });
  });
  request.on('timeout', () => request.destroy());
  request.on('error', () => done(false, ''));
}

http.createServer((req, res) => {
  if (req.method !== 'GET' || req.url !== '/health') {
    res.writeHead(404, { 'Content-Type': 'application/json' });
    res.end('{"ok":false}');
    return;
  }
  comfyStats((ok, mainPy) => {
    const root = process.env.PELRERIX_ROOT ? path.resolve(process.env.PELRERIX_ROOT) : '';
    const rootMatches = ok && root !== '' && path.resolve(mainPy).startsWith(root + path.sep);
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ ok: true, comfy: { ok }, rootMatches }));
  });
}).listen(7868, '127.0.0.1', () => console.log('bridge stand-in listening on 127.0.0.1:7868'));
