// Stand-in for WhatsApp Web, which cannot be reached here: a plain HTTP server on 127.0.0.1 with
// the page parts that the program looks for. Until the phone scans, / shows a QR code on a
// canvas[aria-label]; GET /scan stands for the phone scanning the newest code, and the page then
// keeps the session in a cookie (so in the browser profile) and shows the chat list, div#pane-side.
// /send?phone=&text= opens the chat #main for a plain phone number, with the text in the footer's
// editable box and a Send button; sending posts to /messages, which records {phone, text} and
// adds the bubble. GET /messages returns what was sent.
// Usage: node server.js [port, default 8080]
'use strict';
const http = require('http');
const crypto = require('crypto');

const port = Number(process.argv[2] || 8080);
const codes = new Map(); // QR code -> session token once scanned
const sessions = new Set();
const messages = [];
let newestCode = null;

function page(res, body, headers = {}) {
  res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8', ...headers });
  res.end(`<!DOCTYPE html><html><head><title>WhatsApp</title></head><body>${body}</body></html>`);
}

function loggedIn(req) {
  const match = /(?:^|;\s*)wa_session=(\w+)/.exec(req.headers.cookie || '');
  return match !== null && sessions.has(match[1]);
}

function qrPage(res) {
  const code = crypto.randomBytes(16).toString('hex');
  codes.set(code, null);
  newestCode = code;
  page(res, `<canvas aria-label="Scan this QR code to link a device!" width="264" height="264"></canvas>
<script>
const code = ${JSON.stringify(code)};
const ctx = document.querySelector('canvas').getContext('2d');
ctx.fillStyle = '#fff'; ctx.fillRect(0, 0, 264, 264); ctx.fillStyle = '#000';
for (let i = 0; i < 32 * 32; i++) {
  if (parseInt(code[i % 32], 16) >> (i % 4) & 1 ^ (i * 7 % 3 === 0)) ctx.fillRect(4 + (i % 32) * 8, 4 + Math.floor(i / 32) * 8, 8, 8);
}
setInterval(async () => {
  if ((await (await fetch('/status?code=' + code)).text()) === 'linked') location.reload();
}, 500);
</script>`);
}

function chatPage(res, phone, text) {
  page(res, `<div id="app"><div id="pane-side"><div role="listitem">Chats</div></div>
<div id="main">${phone === undefined ? '' : `<header>${phone}</header><div id="messages"></div>
<footer><div contenteditable="true" class="p357zi0d" role="textbox"></div>
<button aria-label="Send"><span data-icon="send">Send</span></button></footer>`}</div></div>
<script>
const box = document.querySelector('footer [contenteditable]');
if (box) {
  box.textContent = ${JSON.stringify(text || '')};
  document.querySelector('button[aria-label="Send"]').onclick = async () => {
    const text = box.textContent;
    if (!text) return;
    box.textContent = '';
    await fetch('/messages', { method: 'POST', body: JSON.stringify({ phone: ${JSON.stringify(phone)}, text }) });
    const bubble = document.createElement('div');
    bubble.className = 'message-out';
    bubble.textContent = text;
    document.getElementById('messages').appendChild(bubble);
  };
}
</script>`);
}

http.createServer((req, res) => {
  const url = new URL(req.url, `http://${req.headers.host}`);
  if (url.pathname === '/scan') {
    if (newestCode === null || codes.get(newestCode) !== null) { res.writeHead(404); return res.end('no code to scan'); }
    const token = crypto.randomBytes(16).toString('hex');
    sessions.add(token);
    codes.set(newestCode, token);
    res.writeHead(200); return res.end('scanned');
  }
  if (url.pathname === '/status') {
    const token = codes.get(url.searchParams.get('code'));
    if (!token) { res.writeHead(200); return res.end('waiting'); }
    res.writeHead(200, { 'Set-Cookie': `wa_session=${token}; Path=/; Max-Age=31536000` });
    return res.end('linked');
  }
  if (url.pathname === '/messages' && req.method === 'POST') {
    let body = '';
    req.on('data', chunk => { body += chunk; });
    return req.on('end', () => {
      if (!loggedIn(req)) { res.writeHead(401); return res.end(); }
      const { phone, text } = JSON.parse(body);
      messages.push({ phone, text });
      res.writeHead(200); res.end('sent');
    });
  }
  if (url.pathname === '/messages') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    return res.end(JSON.stringify(messages));
  }
  if (url.pathname !== '/' && url.pathname !== '/send') { res.writeHead(404); return res.end(); }
  if (!loggedIn(req)) return qrPage(res);
  if (url.pathname === '/send') {
    const phone = url.searchParams.get('phone') || '';
    if (!/^\+?\d{6,15}$/.test(phone)) return page(res, '<div id="app"><div id="pane-side"></div><div role="dialog">Phone number shared via url is invalid.</div></div>');
    return chatPage(res, phone, url.searchParams.get('text'));
  }
  return chatPage(res);
}).listen(port, '127.0.0.1', () => console.log(`WhatsApp Web stand-in on http://127.0.0.1:${port}`));
