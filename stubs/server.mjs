// Stand-in for the application's own Node server (server.mjs beside launcher.exe): not the real one.
// Listens on 127.0.0.1:PORT; GET /api/state answers its own state, any other GET a small page.
import http from 'node:http';
const port = Number(process.env.PORT) || 7777, started = Date.now();
http.createServer((req, res) => {
  if (req.url === '/api/state') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    return res.end(JSON.stringify({ pid: process.pid, port, uptime: (Date.now() - started) / 1000 }));
  }
  res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
  res.end('<!doctype html><title>VALLANIA</title><p>VALLANIA stand-in server</p>');
}).listen(port, '127.0.0.1', () => console.log(`server on http://127.0.0.1:${port}/ QUARERA_NO_OPEN=${process.env.QUARERA_NO_OPEN}`));
