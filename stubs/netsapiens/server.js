// Stand-in for a NetSapiens PBX (REST /sapi/ and socket.io), used by the example and the tests.
// One HTTP server on 127.0.0.1 serves the REST API and socket.io (Engine.IO 3 clients allowed).
// State lives in memory, loaded afresh from the data file at each start; nothing is written back.
// Usage: node server.js [PORT]   env: PORT (default 8001), DATA (default ./data.json), EXPIRES_IN (token seconds, 3600)
'use strict';
const http = require('http'), fs = require('fs'), path = require('path'), crypto = require('crypto');
const { Server } = require('socket.io');

const PORT = Number(process.env.PORT || process.argv[2] || 8001);
const DATA = process.env.DATA || path.join(__dirname, 'data.json');
const TTL = Number(process.env.EXPIRES_IN || 3600);
const REPLY_DELAY = 100; // call actions: events go out first, the HTTP answer follows
const db = JSON.parse(fs.readFileSync(DATA, 'utf8'));
for (const k of ['oauth_clients', 'subscribers', 'devices', 'uiconfigs', 'ndpservers', 'callqueues', 'agents', 'contacts', 'cdrs']) db[k] = db[k] || [];

const tokens = new Map(), refreshes = new Map(), mfaTx = new Map(), subs = new Map(), calls = [];
const rnd = (n = 16) => crypto.randomBytes(n).toString('hex');
const now = () => Math.floor(Date.now() / 1000);
const stamp = () => new Date().toISOString().replace('T', ' ').slice(0, 19);
const userOf = v => String(v || '').replace(/^sip:/i, '').split('@')[0];
const domOf = (v, t) => String(v || '').split('@')[1] || t.domain;
const findSub = (user, domain) => db.subscribers.find(s => s.user === userOf(user) && s.domain === domain);
const fullName = s => (s ? `${s.first_name || ''} ${s.last_name || ''}`.trim() : '');
const aorOf = (v, dom) => { const a = /^sip:/i.test(v) ? v : 'sip:' + v; return (a.includes('@') ? a : a + '@' + dom).toLowerCase(); };
const fail = (status, message) => { throw Object.assign(new Error(message), { status }); };

// ---- OAuth: POST /sapi/token ----
function issue(s) {
  const t = { access_token: rnd(), refresh_token: rnd(), expires_in: TTL, domain: s.domain, apiversion: '44.0',
    token_type: 'Bearer', user: s.user, scope: s.scope };
  tokens.set(t.access_token, { user: s.user, domain: s.domain, exp: Date.now() + TTL * 1000 });
  refreshes.set(t.refresh_token, { user: s.user, domain: s.domain, access: t.access_token });
  return t;
}
function token(p) {
  if (!db.oauth_clients.some(c => c.client_id === p.client_id && c.client_secret === p.client_secret)) fail(401, 'invalid_client');
  if (p.grant_type === 'password') {
    const login = String(p.username || '').toLowerCase();
    const s = db.subscribers.find(s => s.subscriber_login.toLowerCase() === login && s.password === p.password);
    if (!s) fail(401, 'invalid_grant');
    if (!s.mfa_code) return issue(s);
    const tx = rnd();
    mfaTx.set(tx, { s, exp: Date.now() + 300e3 });
    return { mfa: 'required', mfa_type: 'totp', mfa_vendor: 'google', access_token: tx };
  }
  if (p.grant_type === 'mfa') {
    const tx = mfaTx.get(p.mfa_token);
    if (!tx || tx.exp < Date.now() || p.mfa_type !== 'totp' || p.mfa_vendor !== 'google' || p.mfa_code !== tx.s.mfa_code) fail(401, 'invalid_grant');
    mfaTx.delete(p.mfa_token);
    return issue(tx.s);
  }
  if (p.grant_type === 'refresh_token') {
    const r = refreshes.get(p.refresh_token);
    if (!r) fail(401, 'invalid_grant');
    refreshes.delete(p.refresh_token);
    tokens.delete(r.access);
    return issue(findSub(r.user, r.domain));
  }
  fail(400, 'unsupported_grant_type');
}
function validToken(bearer) {
  const t = tokens.get(bearer);
  if (t && t.exp < Date.now()) tokens.delete(bearer);
  return t && t.exp >= Date.now() ? t : null;
}

// ---- calls ----
const leg = (user, domain, type, match, call_info, dir) => ({ callid: rnd(), user, domain, type, match, call_info, dir, start: now(), answer: 0 });
function legTo(dst, domain) { // a new leg being rung: a subscriber (by extension or caller-id number) or an outside number
  const n = userOf(dst).replace(/^\+/, '');
  const s = db.subscribers.find(s => s.domain === domain && (s.user === n || s.callid_nmbr === n));
  if (!s) return leg(userOf(dst), domain, 'gateway', `sip:${userOf(dst)}@${domain}`, 'ringing', 1);
  const d = db.devices.find(d => d.subscriber_name === s.user && d.subscriber_domain === domain && d.user_agent);
  return leg(s.user, domain, 'device', d ? d.aor : `sip:${s.user}@${domain}`, 'ringing', 1);
}
function ev(c, remove) { // the socket.io "call" event (also the HTTP answer of call actions)
  const o = c.orig, t = c.term, d = c.domain;
  const e = { sessionId: c.sessionId, hostname: c.hostname, by_callid: c.by_callid, ani: o.user, dnis: c.dnis,
    orig_callid: o.callid, orig_user: o.user, orig_domain: o.domain, orig_type: o.type, orig_match: o.match,
    orig_from_uri: `sip:${o.user}@${d}`, orig_from_user: o.user, orig_from_name: fullName(findSub(o.user, d)) || o.user,
    orig_logi_uri: `sip:${o.user}@${d}`, orig_req_user: c.dnis, orig_to_uri: `sip:${c.dnis}@${d}`, orig_call_info: o.call_info,
    term_callid: t.callid, term_user: t.user, term_domain: t.domain, term_type: t.type, term_match: t.match,
    term_to_uri: `sip:${c.dnis}@${d}`, term_uri: `sip:${t.user}@${d}`, term_logi_uri: `sip:${t.user}@${d}`, term_id: t.user,
    term_call_info: t.call_info, time_start: c.time_start };
  return remove ? { ...e, remove: 'YES' } : e;
}
function emitTo(keys, payload) { // each socket once, whatever it subscribed to
  for (const [sock, set] of subs) if (keys.some(k => set.has(k))) sock.emit('call', payload);
}
const keysOf = (...legs) => legs.map(l => `${l.user}@${l.domain}`);
const emitCall = (c, remove) => emitTo(keysOf(c.orig, c.term), ev(c, remove));
const findCall = id => calls.find(c => id && (c.sessionId === id || c.orig.callid === id || c.term.callid === id));
const need = id => findCall(id) || fail(404, 'no such call');
const slot = (c, me) => (c.orig.type === 'device' && c.orig.user === me ? 'orig' : c.term.type === 'device' && c.term.user === me ? 'term' : fail(400, 'user is not in that call'));
const other = k => (k === 'orig' ? 'term' : 'orig');
function cdr(c, l) { // the record of leg l leaving call c
  if (l.type !== 'device') return;
  const o = l === c.orig ? c.term : c.orig, t = now();
  db.cdrs.push({ cdr_id: rnd(12), uid: `${l.user}@${l.domain}`, domain: l.domain, type: l.dir === 0 ? 0 : l.answer ? 1 : 2,
    time_start: l.start, time_answer: l.answer || null, time_release: t, duration: l.answer ? t - l.answer : 0,
    orig_to_uri: `sip:${c.dnis}@${c.domain}`, number: o.user, name: fullName(findSub(o.user, c.domain)) || o.user });
}
const callApi = {
  call(p, t) {
    const domain = domOf(p.user, t), me = findSub(p.user, domain) || fail(404, 'no such subscriber');
    const dst = userOf(p.dst || p.update_user) || fail(400, 'dst required');
    const c = { sessionId: rnd(), hostname: 'core1', by_callid: p.cfg_uuid || rnd(), domain, dnis: dst, time_start: stamp(),
      orig: leg(me.user, domain, 'device', p.cfg_origination || `sip:${me.user}@${domain}`, 'progressing', 0), term: legTo(dst, domain) };
    calls.push(c);
    emitCall(c);
    return ev(c);
  },
  answer(p) {
    const c = need(p.cfg_uuid);
    for (const l of [c.orig, c.term]) { l.call_info = 'active'; l.answer = l.answer || now(); }
    emitCall(c);
    return ev(c);
  },
  disconnect(p) {
    const c = need(p.cfg_uuid);
    calls.splice(calls.indexOf(c), 1);
    emitCall(c, true);
    cdr(c, c.orig); cdr(c, c.term);
    return ev(c, true);
  },
  hold_orig: p => hold(p, 'orig'),
  hold_term: p => hold(p, 'term'),
  unhold(p) {
    const c = need(p.cfg_uuid);
    for (const l of [c.orig, c.term]) if (l.call_info === 'held') l.call_info = 'active';
    emitCall(c);
    return ev(c);
  },
  xfer(p) {
    const h = need(p.cfg_uuid), me = userOf(p.user), k = slot(h, me), gone = ev(h, true);
    if (!p.cfg_uuid_join) { // blind transfer / deflect: a new leg to update_user takes the acting user's place
      const dest = userOf(p.update_user) || fail(400, 'update_user required');
      emitTo(keysOf(h[k]), gone);
      cdr(h, h[k]);
      h[k] = legTo(dest, h.domain);
      if (k === 'term') h.dnis = h[k].user;
      emitCall(h);
      return ev(h);
    }
    // attended transfer: the other party of the consult call C takes the acting user's place in the held call H
    const c = findCall(p.cfg_uuid_join) || fail(404, 'no such call');
    if (c === h) fail(400, 'cfg_uuid_join is the held call');
    const kc = slot(c, me), x = c[other(kc)];
    calls.splice(calls.indexOf(c), 1);
    emitCall(c, true);
    cdr(c, c[kc]);
    emitTo(keysOf(h[k]), gone);
    cdr(h, h[k]);
    if (h[other(k)].call_info === 'held') h[other(k)].call_info = 'active';
    h[k] = x;
    if (k === 'term') h.dnis = x.user;
    emitCall(h);
    return ev(h);
  },
};
function hold(p, k) {
  const c = need(p.cfg_uuid);
  c[k].call_info = 'held';
  emitCall(c);
  return ev(c);
}

// ---- the other objects ----
const dom = (p, t) => p.domain || t.domain;
const noSecrets = ({ password, mfa_code, ...s }) => s;
const devicesOf = (p, t) => db.devices.filter(d => d.subscriber_domain === dom(p, t) && (!p.user || d.subscriber_name === userOf(p.user))
  && (!p.device || d.aor.toLowerCase() === aorOf(p.device, dom(p, t))));
const deviceOut = d => { const s = findSub(d.subscriber_name, d.subscriber_domain);
  return { ...d, mode: d.user_agent ? 'registered' : 'unregistered', sub_fullname: fullName(s), sub_login: s ? s.subscriber_login : '', sub_scope: s ? s.scope : '' }; };
const agentsOf = (p, t) => db.agents.filter(a => a.domain === dom(p, t) && (!p.device || a.device.toLowerCase() === aorOf(p.device, dom(p, t)))
  && (!p.cfg_queue || a.queue_list === p.cfg_queue));
const contactFields = { first_name: 'first_name', last_name: 'last_name', cfg_hphone: 'home_phone', cfg_cphone: 'cell_phone', cfg_wphone: 'work_phone', cfg_email: 'email', cfg_fax: 'fax' };
const setContact = (c, p) => { for (const [k, f] of Object.entries(contactFields)) if (p[k] !== undefined) c[f] = p[k]; return c; };
const ownContact = (p, t) => db.contacts.find(c => c.domain === dom(p, t) && c.user === userOf(p.user)
  && (p.cfg_uuid ? c.contact_id === p.cfg_uuid : c.first_name === p.first_name && c.last_name === p.last_name)) || fail(404, 'no such contact');
const when = s => { s = String(s || '').trim(); if (!s) return null; if (/^\d+$/.test(s)) return Number(s);
  const ms = Date.parse(s.replace(' ', 'T')); return isNaN(ms) ? null : Math.floor(ms / 1000); }; // local time, as the client sends

const api = {
  call: callApi,
  subscriber: {
    read: (p, t) => { const key = String(p.cfg_login || p.user || '').toLowerCase();
      return db.subscribers.filter(s => s.domain === dom(p, t) && (!key || s.subscriber_login.toLowerCase() === key || s.user === userOf(key))).map(noSecrets); },
  },
  device: {
    read: (p, t) => devicesOf(p, t).map(deviceOut),
    create(p, t) {
      const domain = dom(p, t);
      if (!p.device) fail(400, 'device required');
      if (!findSub(p.user, domain)) fail(404, 'no such subscriber');
      const aor = aorOf(p.device, domain);
      let d = db.devices.find(d => d.aor.toLowerCase() === aor);
      if (!d) db.devices.push(d = { aor, aor_user: aor.slice(4).split('@')[0], subscriber_name: userOf(p.user), subscriber_domain: domain, authentication_key: rnd(8) }); // never registered: no user_agent
      return deviceOut(d);
    },
  },
  uiconfig: {
    read(p, t) { // user-level first, else domain-level (user "*")
      const u = userOf(p.user), found = new Map();
      for (const c of db.uiconfigs) if (c.domain === dom(p, t) && (c.user === u || c.user === '*') && (!p.cfg_name || c.config_name === p.cfg_name)
        && (!found.has(c.config_name) || c.user !== '*')) found.set(c.config_name, c);
      return [...found.values()].map(c => ({ config_name: c.config_name, config_value: c.config_value }));
    },
    update(p, t) {
      if (!p.cfg_name || p.cfg_blob === undefined) fail(400, 'cfg_name and cfg_blob required');
      const u = userOf(p.user) || '*';
      let c = db.uiconfigs.find(c => c.domain === dom(p, t) && c.user === u && c.config_name === p.cfg_name);
      if (!c) db.uiconfigs.push(c = { domain: dom(p, t), user: u, config_name: p.cfg_name });
      c.config_value = p.cfg_blob;
      return [{ config_name: c.config_name, config_value: c.config_value }];
    },
  },
  ndpserver: { read: p => db.ndpservers.filter(n => !p.cfg_ndpserver || n.name === p.cfg_ndpserver) },
  callqueue: { list: (p, t) => db.callqueues.filter(q => q.domain === dom(p, t)) },
  agent: {
    read: agentsOf,
    update(p, t) { // cfg_queue empty = every queue of that device
      if (!p.device) fail(400, 'device required');
      const r = agentsOf(p, t);
      for (const a of r) { if (p.entry_action) a.entry_action = p.entry_action; if (p.entry_option) a.entry_option = p.entry_option; }
      return r;
    },
  },
  cdr2: {
    read(p, t) {
      const uid = `${userOf(p.user)}@${domOf(p.user, { domain: dom(p, t) })}`, from = when(p.start_date), to = when(p.end_date);
      const r = [...db.cdrs].reverse().filter(c => c.uid === uid && (from === null || c.time_start >= from) && (to === null || c.time_start <= to))
        .sort((a, b) => b.time_start - a.time_start);
      return Number(p.limit) > 0 ? r.slice(0, Number(p.limit)) : r;
    },
  },
  contact: {
    read(p, t) {
      const domain = dom(p, t), out = [];
      if (/^y/i.test(p.show_domain || '')) for (const s of db.subscribers.filter(s => s.domain === domain))
        out.push({ uid: `${s.user}@${s.domain}`, user: s.user, domain, first_name: s.first_name, last_name: s.last_name,
          email: s.email, group: s.group, site: s.site, work_phone: s.callid_nmbr });
      return out.concat(db.contacts.filter(c => c.domain === domain && c.user === userOf(p.user)));
    },
    create(p, t) {
      if (!findSub(p.user, dom(p, t))) fail(404, 'no such subscriber');
      const c = setContact({ contact_id: rnd(12), domain: dom(p, t), user: userOf(p.user), first_name: '', last_name: '',
        home_phone: '', cell_phone: '', work_phone: '', email: '', fax: '' }, p);
      db.contacts.push(c);
      return c;
    },
    update: (p, t) => setContact(ownContact(p, t), p),
    delete(p, t) { const c = ownContact(p, t); db.contacts.splice(db.contacts.indexOf(c), 1); return c; },
  },
};

// ---- HTTP ----
function send(res, status, body) {
  res.writeHead(status, { 'content-type': 'application/json' });
  res.end(JSON.stringify(body));
}
const readBody = req => new Promise((ok, ko) => { const b = []; req.on('data', x => b.push(x)).on('end', () => ok(Buffer.concat(b).toString('utf8'))).on('error', ko); });
function parseBody(type = '', text = '') {
  const out = {}, m = /multipart\/form-data.*boundary="?([^";]+)"?/i.exec(type);
  if (m) {
    for (const part of text.split('--' + m[1])) { // each part: headers, blank line, content (a file part's content is its text)
      const i = part.indexOf('\r\n\r\n'), name = i > 0 && /[;\s]name="?([^";\r\n]+)"?/i.exec(part.slice(0, i));
      if (name) out[name[1]] = part.slice(i + 4).replace(/\r\n$/, '');
    }
  } else for (const [k, v] of new URLSearchParams(text)) out[k] = v;
  return out;
}
const server = http.createServer(async (req, res) => {
  try {
    const url = new URL(req.url, 'http://localhost');
    const p = { ...Object.fromEntries(url.searchParams), ...parseBody(req.headers['content-type'], await readBody(req)) };
    if (/^\/sapi\/token\/?$/.test(url.pathname)) return send(res, 200, token(p));
    if (!/^\/sapi\/?$/.test(url.pathname)) fail(404, 'not found');
    const m = /^Bearer\s+(\S+)/i.exec(req.headers.authorization || ''), t = m && validToken(m[1]);
    if (!t) fail(401, 'invalid or expired token');
    const handler = Object.hasOwn(api, p._object) && Object.hasOwn(api[p._object], p._action) && api[p._object][p._action];
    if (!handler) fail(400, `unknown object/action ${p._object}/${p._action}`);
    const out = handler(p, t);
    if (p._object === 'call') setTimeout(() => send(res, 200, out), REPLY_DELAY); else send(res, 200, out);
  } catch (e) {
    if (!e.status) console.error(e);
    send(res, e.status || 500, { error: e.message });
  }
});

// ---- socket.io: "subscribe" {domain, filter (user), type, bearer} registers the socket for that user's calls ----
const io = new Server(server, { allowEIO3: true });
io.on('connection', sock => {
  sock.on('subscribe', (a, ack) => {
    if (typeof a === 'string') try { a = JSON.parse(a); } catch { a = null; }
    const t = a && validToken(a.bearer), ok = !!(t && t.domain === a.domain && a.filter);
    if (ok) { if (!subs.has(sock)) subs.set(sock, new Set()); subs.get(sock).add(`${a.filter}@${a.domain}`); }
    if (typeof ack === 'function') ack(ok);
  });
  sock.on('disconnect', () => subs.delete(sock));
});

server.listen(PORT, '127.0.0.1', () => console.log(`listening on http://127.0.0.1:${server.address().port}`));
