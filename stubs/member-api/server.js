// Stand-in for the GALVIRIA member API: node server.js <port> <data folder>, on 127.0.0.1.
// The member check stays in force: every sign-in and every activation code is refused, and status says "not a member".
// Announcements come from <data>/announcement.json; the latest plug-in and launcher versions from the newest
// *plugin*<version>.zip and *launcher*<version>.zip in <data>, which it also serves under /files/.
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const path = require('path');

const port = Number(process.argv[2] || 8790);
const dataDir = path.resolve(process.argv[3] || 'data');

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8' });
  res.end(typeof body === 'string' ? body : JSON.stringify(body));
}

function compareVersions(a, b) {
  const x = a.split('.').map(Number);
  const y = b.split('.').map(Number);
  for (let i = 0; i < Math.max(x.length, y.length); i++) {
    if ((x[i] || 0) !== (y[i] || 0)) return (x[i] || 0) - (y[i] || 0);
  }
  return 0;
}

function latest(kind) {
  const files = fs.existsSync(dataDir) ? fs.readdirSync(dataDir) : [];
  let best = null;
  for (const name of files) {
    const match = new RegExp(kind + '.*?v?(\\d+(?:\\.\\d+)+)\\.zip$', 'i').exec(name);
    if (match && (!best || compareVersions(match[1], best.version) > 0)) best = { name, version: match[1] };
  }
  if (!best) return { ok: true, version: '' };
  const sha256 = crypto.createHash('sha256').update(fs.readFileSync(path.join(dataDir, best.name))).digest('hex');
  return { ok: true, version: best.version, download_url: `http://127.0.0.1:${port}/files/${encodeURIComponent(best.name)}`, sha256 };
}

http.createServer((req, res) => {
  const url = decodeURIComponent(req.url.split('?')[0]);
  req.resume();
  if (req.method === 'POST' && url === '/api/auth/login') return send(res, 200, { ok: false, message: '账号不是会员，登录被拒绝。' });
  if (req.method === 'POST' && url === '/api/activation/redeem') return send(res, 200, { ok: false, message: '激活码无效。' });
  if (req.method !== 'GET') return send(res, 404, { ok: false, message: 'not found' });
  if (url === '/api/member/status') return send(res, 200, { ok: true, member: false, message: 'not a member' });
  if (url === '/api/announcements') {
    const file = path.join(dataDir, 'announcement.json');
    return fs.existsSync(file) ? send(res, 200, fs.readFileSync(file, 'utf8')) : send(res, 404, { ok: false, message: 'no announcement' });
  }
  if (url === '/api/plugin/version/latest') return send(res, 200, latest('plugin'));
  if (url === '/api/launcher/version/latest') return send(res, 200, latest('launcher'));
  const file = path.join(dataDir, path.basename(url));
  if (url.startsWith('/files/') && fs.existsSync(file)) {
    res.writeHead(200, { 'Content-Type': 'application/zip' });
    return fs.createReadStream(file).pipe(res);
  }
  return send(res, 404, { ok: false, message: 'not found' });
}).listen(port, '127.0.0.1', () => console.log(`member API stand-in on 127.0.0.1:${port}, data ${dataDir}`));
