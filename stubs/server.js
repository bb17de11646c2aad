/*
 * Stand-in for the ZenriVik service (`node server.js`, whose source is not in this repository).
 *
 * Plain Node.js, no packages. It serves, on 127.0.0.1, the HTTP endpoints that the tray and the
 * desktop call, and does the work behind them: scans files for the EICAR test signature, moves
 * each detection into the quarantine folder, opens an incident and adds a notice, and watches
 * folders in real time with fs.watch while protection runs.
 *
 * Settings (environment):
 *   ZENRIVIK_HTTP_PORT  port to listen on (default 4711, the tray's default URL)
 *   ZENRIVIK_WATCH      folders to watch, separated by the path delimiter (":" here, ";" on Windows)
 *   ZENRIVIK_DATA       data folder (default data/ under the working folder); the quarantine is
 *                       its quarantine/ folder, beside the service host's logs/
 */
'use strict';
const fs = require('fs');
const http = require('http');
const path = require('path');

const port = Number(process.env.ZENRIVIK_HTTP_PORT || 4711);
const dataDir = process.env.ZENRIVIK_DATA || path.join(process.cwd(), 'data');
const quarantineDir = path.join(dataDir, 'quarantine');
const watchPaths = (process.env.ZENRIVIK_WATCH || '').split(path.delimiter).filter(Boolean);
// The signature is kept in two pieces so that this file itself is not a test file.
const signature = Buffer.from('X5O!P%@AP[4\\PZX54(P^)7CC)7}$' + 'EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*');

const detections = [];
const incidents = [];
const notices = [];
const quarantine = [];
let totalScans = 0;
let sequence = 0;
let watchers = [];

function nextId(prefix) {
  sequence += 1;
  return prefix + '-' + Date.now().toString(36) + '-' + sequence;
}

function addNotice(level, kind, title, body, target, quarantineId) {
  notices.unshift({
    id: nextId('n'), time: new Date().toISOString(), level, kind, title, body,
    target: target || null, quarantineId: quarantineId || null, read: false,
  });
}

function moveFile(from, to) {
  try {
    fs.renameSync(from, to);
  } catch (error) {
    if (error.code !== 'EXDEV') throw error;
    fs.copyFileSync(from, to);
    fs.unlinkSync(from);
  }
}

// Scans one file; a detection goes to the quarantine. Returns true for a detection.
function scanFile(file) {
  let content;
  try {
    content = fs.readFileSync(file);
  } catch (error) {
    return false;
  }
  if (content.indexOf(signature) < 0) return false;
  const quarantineId = nextId('q');
  fs.mkdirSync(quarantineDir, { recursive: true });
  moveFile(file, path.join(quarantineDir, quarantineId));
  const time = new Date().toISOString();
  detections.push({ path: file, time });
  quarantine.unshift({ id: quarantineId, path: file, threat: 'EICAR-Test-File', time });
  incidents.unshift({ id: nextId('i'), status: 'open', path: file, threat: 'EICAR-Test-File', quarantineId, time });
  addNotice('critical', 'threat-quarantined', 'Amenințare pusă în carantină',
    'Fișierul conținea EICAR-Test-File și a fost mutat în carantină.', file, quarantineId);
  return true;
}

// Scans a file, or a folder (its subfolders too when deep).
function scan(target, deep) {
  const summary = { files: 0, malicious: 0 };
  const visit = (entry, top) => {
    let info;
    try {
      info = fs.statSync(entry);
    } catch (error) {
      return;
    }
    if (info.isDirectory()) {
      if (!top && !deep) return;
      for (const name of fs.readdirSync(entry)) visit(path.join(entry, name), false);
    } else if (info.isFile()) {
      summary.files += 1;
      if (scanFile(entry)) summary.malicious += 1;
    }
  };
  visit(target, true);
  totalScans += 1;
  return summary;
}

function startWatching() {
  if (watchers.length > 0) return;
  for (const folder of watchPaths) {
    const pending = new Map();
    const onEvent = (event, name) => {
      if (!name) return;
      const file = path.join(folder, name.toString());
      // Waits for the writer to finish before the file is read.
      clearTimeout(pending.get(file));
      pending.set(file, setTimeout(() => {
        pending.delete(file);
        if (fs.existsSync(file) && fs.statSync(file).isFile()) scan(file, false);
      }, 250));
    };
    try {
      watchers.push(fs.watch(folder, { recursive: true }, onEvent));
    } catch (error) {
      console.error('watch ' + folder + ': ' + error.message);
    }
  }
  if (watchers.length === 0) watchers.push({ close() {} });
}

function stopWatching() {
  for (const watcher of watchers) watcher.close();
  watchers = [];
}

function threatsToday() {
  const today = new Date().toDateString();
  return detections.filter((d) => new Date(d.time).toDateString() === today).length;
}

function escapeHtml(text) {
  return String(text).replace(/[&<>"']/g, (c) => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' })[c]);
}

function consolePage() {
  const open = incidents.filter((incident) => incident.status === 'open');
  const rows = (list, cells) => list.length === 0
    ? '<li>Nimic de afișat.</li>'
    : list.map((item) => '<li>' + cells(item).map(escapeHtml).join(' · ') + '</li>').join('');
  return '<!DOCTYPE html><html lang="ro"><head><meta charset="utf-8"><title>ZenriVik — Consolă</title></head><body>'
    + '<main>'
    + '<h1>ZenriVik</h1>'
    + '<section id="stats"><h2>Sumar</h2><p>Amenințări azi: ' + threatsToday()
    + ' · total detectate: ' + detections.length + ' · scanări: ' + totalScans + '</p></section>'
    + '<section id="protection"><h2>Protecție în timp real</h2><p>'
    + (watchers.length > 0 ? 'Activă' : 'Oprită') + ' · ' + watchPaths.length + ' locații urmărite</p></section>'
    + '<section id="incidents"><h2>Incidente deschise</h2><ul>' + rows(open, (i) => [i.time, i.threat, i.path]) + '</ul></section>'
    + '<section id="quarantine"><h2>Carantină</h2><ul>' + rows(quarantine, (q) => [q.id, q.threat, q.path]) + '</ul></section>'
    + '</main></body></html>';
}

function send(response, status, body, type) {
  const text = typeof body === 'string' ? body : JSON.stringify(body);
  response.writeHead(status, { 'Content-Type': (type || 'application/json') + '; charset=utf-8', 'Cache-Control': 'no-store' });
  response.end(text);
}

function readJson(request) {
  return new Promise((resolve) => {
    let text = '';
    request.on('data', (chunk) => { text += chunk; });
    request.on('end', () => {
      try {
        resolve(text ? JSON.parse(text) : {});
      } catch (error) {
        resolve(null);
      }
    });
  });
}

async function handle(request, response) {
  const url = new URL(request.url, 'http://127.0.0.1');
  const route = request.method + ' ' + url.pathname;
  switch (route) {
    case 'GET /api/health':
      return send(response, 200, { ok: true });
    case 'GET /api/stats':
      return send(response, 200, {
        threatsToday: threatsToday(),
        malicious: detections.length,
        totalScans,
      });
    case 'GET /api/watch':
      return send(response, 200, { running: watchers.length > 0, paths: watchPaths });
    case 'POST /api/watch/stop':
      await readJson(request);
      if (watchers.length > 0) {
        stopWatching();
        addNotice('warning', 'protection-stopped', 'Protecția în timp real a fost oprită',
          'Fișierele noi nu mai sunt verificate automat.');
      }
      return send(response, 200, { running: false });
    case 'POST /api/watch/start':
      await readJson(request);
      if (watchers.length === 0) {
        startWatching();
        addNotice('info', 'protection-started', 'Protecția în timp real a pornit',
          'Locațiile urmărite sunt verificate din nou.');
      }
      return send(response, 200, { running: true });
    case 'POST /api/scan': {
      const body = await readJson(request);
      if (!body || typeof body.path !== 'string' || !fs.existsSync(body.path)) {
        return send(response, 400, { error: 'Calea de scanat lipsește sau nu există.' });
      }
      return send(response, 200, { summary: scan(body.path, body.deep === true) });
    }
    case 'GET /api/incidents': {
      const status = url.searchParams.get('status');
      return send(response, 200, { incidents: incidents.filter((i) => !status || i.status === status) });
    }
    case 'GET /api/notices': {
      const limit = Number(url.searchParams.get('limit')) || 50;
      return send(response, 200, { notices: notices.slice(0, limit) });
    }
    case 'POST /api/notices/read':
      await readJson(request);
      for (const notice of notices) notice.read = true;
      return send(response, 200, { unread: 0 });
    case 'GET /web':
    case 'GET /web/':
      return send(response, 200, consolePage(), 'text/html');
    default:
      return send(response, 404, { error: 'Nu există.' });
  }
}

startWatching();
http.createServer((request, response) => {
  handle(request, response).catch((error) => send(response, 500, { error: error.message }));
}).listen(port, '127.0.0.1', () => {
  console.log('zenrivik service stand-in on http://127.0.0.1:' + port);
});
