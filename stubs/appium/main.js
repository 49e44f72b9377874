// Stand-in for an Appium server with WhatsApp Desktop for Windows behind it, neither of which can
// run here. AppiumServiceBuilder starts it when APPIUM_BINARY_PATH names this file
// (node main.js --address A --port P). It answers the W3C WebDriver calls that the program makes
// and keeps the app's state: typing into "Search or start new chat" lists the chats whose number
// holds the text, then, for a plain phone number that has no chat yet, a new one; clicking a listed
// chat opens it, and text typed into "Type a message" is sent with "Send" and recorded as a JSON
// line {phone, text} in the file that WHATSAPP_DESKTOP_MESSAGES names (else
// whatsapp-desktop-messages.jsonl in the current folder).
'use strict';
const http = require('http');
const fs = require('fs');
const crypto = require('crypto');

const option = (name, fallback) => { const i = process.argv.indexOf(name); return i > 0 ? process.argv[i + 1] : fallback; };
const address = option('--address', '127.0.0.1');
const port = Number(option('--port', 4723));
const messagesFile = process.env.WHATSAPP_DESKTOP_MESSAGES || 'whatsapp-desktop-messages.jsonl';
const ELEMENT = 'element-6066-11e4-a52e-4f735466cecf';
const sessions = new Map();
const chats = []; // the app's chats, newest first

function listed(app) {
  const found = chats.filter(chat => app.search !== '' && chat.includes(app.search));
  if (/^\+?\d{6,15}$/.test(app.search) && !chats.includes(app.search)) found.push(app.search);
  return found;
}

// The chat list's items, found by //*[@Name='Chat list'][count(*)=N]/*[I] (the count optional).
function listedAt(app, xpath) {
  const match = /^\/\/\*\[@Name='Chat list'\](?:\[count\(\*\)=(\d+)\])?\/\*\[(\d+)\]$/.exec(xpath);
  const list = listed(app);
  return match && (!match[1] || list.length === Number(match[1])) ? list[match[2] - 1] : undefined;
}

// The elements of the app's window, each found while its condition holds; a chat's id is
// 'chat-' and its number.
const elements = {
  search: { accessibilityId: 'Search or start new chat', shown: () => true },
  compose: { accessibilityId: 'Type a message', shown: app => app.chat !== null },
  send: { accessibilityId: 'Send', shown: app => app.chat !== null && app.compose !== '' },
};

function act(app, id, action, text) {
  if (action === 'value') {
    if (id === 'search') { app.search += text; app.chat = null; }
    if (id === 'compose') app.compose += text;
  } else if (id.startsWith('chat-')) {
    app.chat = id.slice(5);
  } else if (id === 'send') {
    fs.appendFileSync(messagesFile, JSON.stringify({ phone: app.chat, text: app.compose }) + '\n');
    if (chats.includes(app.chat)) chats.splice(chats.indexOf(app.chat), 1);
    chats.unshift(app.chat);
    app.compose = '';
  } else if (id === 'search') {
    app.search = '';
  }
}

function reply(res, status, value) {
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8' });
  res.end(JSON.stringify({ value }));
}

function error(res, status, name, message) {
  reply(res, status, { error: name, message, stacktrace: '' });
}

http.createServer((req, res) => {
  let body = '';
  req.on('data', chunk => { body += chunk; });
  req.on('end', () => {
    const data = body ? JSON.parse(body) : {};
    const path = req.url.replace(/^.*?(?=\/(session|status)\b)/, '');
    if (path === '/status') return reply(res, 200, { ready: true, message: 'WhatsApp Desktop stand-in' });
    if (path === '/session' && req.method === 'POST') {
      const requested = data.capabilities || {};
      const caps = { ...requested.alwaysMatch, ...(requested.firstMatch || [])[0] };
      if (String(caps.platformName).toLowerCase() !== 'windows' || !caps['appium:app']) {
        return error(res, 500, 'session not created', 'platformName Windows and appium:app are required');
      }
      const sessionId = crypto.randomUUID();
      sessions.set(sessionId, { search: '', chat: null, compose: '' });
      return reply(res, 200, { sessionId, capabilities: caps });
    }
    const match = /^\/session\/([^/]+)(?:\/(timeouts|element)(?:\/([^/]+)\/(displayed|enabled|click|value))?)?$/.exec(path);
    const app = match && sessions.get(match[1]);
    if (!app) return error(res, 404, 'invalid session id', 'No such session');
    const [, sessionId, command, id, action] = match;
    if (!command && req.method === 'DELETE') { sessions.delete(sessionId); return reply(res, 200, null); }
    if (command === 'timeouts') return reply(res, 200, null);
    if (command === 'element' && !id) {
      const chat = data.using === 'xpath' ? listedAt(app, data.value) : undefined;
      const found = chat !== undefined ? 'chat-' + chat : Object.keys(elements).find(name =>
        elements[name].accessibilityId === data.value && data.using === 'accessibility id' && elements[name].shown(app));
      return found ? reply(res, 200, { [ELEMENT]: found }) : error(res, 404, 'no such element', `No element ${data.using} ${data.value}`);
    }
    if (command === 'element' && id) {
      const chat = id.startsWith('chat-') ? id.slice(5) : undefined;
      if (chat !== undefined ? !listed(app).includes(chat) : !(elements[id] && elements[id].shown(app))) {
        return error(res, 404, 'stale element reference', `${id} is gone`);
      }
      if (action === 'displayed' || action === 'enabled') return reply(res, 200, true);
      act(app, id, action, data.text);
      return reply(res, 200, null);
    }
    return error(res, 404, 'unknown command', `${req.method} ${req.url}`);
  });
}).listen(port, address, () => console.log(`Appium stand-in on http://${address}:${port}`));
