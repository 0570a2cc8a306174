#!/usr/bin/env node
// Stand-in for the desktop EDA client's command line (the client itself, a CAD host program, is
// not rebuilt). It answers only the calls that EdaCli makes: open, invoke, doctor, session list and
// session close --destroy, each printing one JSON line {"ok":...}. Sessions are kept in a JSON file between
// calls (EDA_STUB_SESSIONS, or .eda-cli-stub/sessions.json under HOME); "open --path P" stands
// for a project that a user has open in the client. "invoke" runs the code file as the body of an
// async function, with "eda" holding the library calls that the lookup script makes, over the
// model library in library.json beside this file, or the file named by EDA_STUB_LIBRARY.
'use strict';
const fs = require('fs');
const os = require('os');
const path = require('path');
const crypto = require('crypto');

const args = process.argv.slice(2);
const option = name => { const at = args.indexOf(name); return at >= 0 ? args[at + 1] : undefined; };
const sessionsFile = process.env.EDA_STUB_SESSIONS || path.join(os.homedir(), '.eda-cli-stub', 'sessions.json');
const readSessions = () => fs.existsSync(sessionsFile) ? JSON.parse(fs.readFileSync(sessionsFile, 'utf8')) : [];
const writeSessions = sessions => {
  fs.mkdirSync(path.dirname(sessionsFile), {recursive: true});
  fs.writeFileSync(sessionsFile, JSON.stringify(sessions));
};
const openSession = id => {
  const session = readSessions().find(item => item.sessionId === id);
  if (!session) throw new Error('No open session ' + id);
  return session;
};

function library() {
  const file = process.env.EDA_STUB_LIBRARY || path.join(__dirname, 'library.json');
  const data = JSON.parse(fs.readFileSync(file, 'utf8'));
  const same = (a, b) => String(a).toLowerCase() === String(b).toLowerCase();
  const inLibrary = libraryUuid => data.models.filter(model => same(model.libraryUuid, libraryUuid));
  return {
    sys_Timer: {setTimeoutTimer: (id, ms, callback) => { setTimeout(callback, ms); return true; }},
    lib_LibrariesList: {
      getLibrariesReadyState: async () => 'ready',
      getSystemLibraryUuid: async () => data.systemLibraryUuid
    },
    lib_3DModel: {
      get: async (uuid, libraryUuid) => inLibrary(libraryUuid).find(model => same(model.uuid, uuid)),
      search: async (keyword, libraryUuid, classification, itemsOfPage, page) => {
        const hits = inLibrary(libraryUuid).filter(model => model.name.toLowerCase().includes(String(keyword).toLowerCase()));
        const size = itemsOfPage || 10, first = ((page || 1) - 1) * size;
        return hits.slice(first, first + size);
      }
    }
  };
}

async function answer() {
  const command = args[0];
  if (command === 'open') {
    const session = {sessionId: crypto.randomBytes(8).toString('hex'), status: 'open',
      path: option('--path') || null, headless: option('--headless') === 'true'};
    writeSessions(readSessions().concat([session]));
    return {sessionId: session.sessionId};
  }
  if (command === 'invoke') {
    openSession(option('--session'));
    const code = fs.readFileSync(option('--code-file'), 'utf8');
    const body = new (Object.getPrototypeOf(async () => {}).constructor)('eda', code);
    return await body(library());
  }
  if (command === 'doctor') return {connected: true};
  if (command === 'session' && args[1] === 'list') return readSessions();
  if (command === 'session' && args[1] === 'close') {
    const id = openSession(option('--session')).sessionId;
    writeSessions(readSessions().filter(item => item.sessionId !== id));
    return null;
  }
  throw new Error('Unknown command: ' + args.join(' '));
}

answer().then(value => {
  console.log(JSON.stringify({ok: true, value: value === undefined ? null : value}));
  process.exit(0);
}, error => {
  console.log(JSON.stringify({ok: false, error: String(error && error.message || error)}));
  process.exit(1);
});
