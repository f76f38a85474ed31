// Runs extension/background.js against a minimal chrome object whose native port is the built host.
const { test } = require('node:test');
const assert = require('node:assert');
const { spawn } = require('node:child_process');
const fs = require('node:fs'), os = require('node:os'), path = require('node:path'), vm = require('node:vm');

const exe = path.join(__dirname, '../src/bin/Debug/net48/FocusLock.exe');
const data = fs.mkdtempSync(path.join(os.tmpdir(), 'focuslock-extension-'));
fs.mkdirSync(path.join(data, 'FocusLock'));
function save(active) { fs.writeFileSync(path.join(data, 'FocusLock', 'sessions.json'), JSON.stringify({ Active: active })); }
function session(id, rules) { const now = Date.now() * 10000 + 621355968000000000; return { Id: id, Name: 'Essay', App: 'chrome', Start: now, End: now + 6e8, Minutes: 1, Rules: rules }; }
const until = async done => { for (let i = 0; i < 100 && !done(); i++) await new Promise(r => setTimeout(r, 50)); assert.ok(done()); };

test('the extension filters sites and locks the tab while the host reports a session', async () => {
  let tabs = [{ id: 1, url: 'https://www.example.com/a', active: true }, { id: 2, url: 'https://docs.rs/' }, { id: 3, url: 'chrome://newtab/' }];
  const on = {}, timers = [], hosts = [];
  let replies = 0;
  const event = name => ({ addListener: f => { on[name] = f; } });
  const chrome = {
    runtime: {
      onStartup: event('startup'), onInstalled: event('installed'),
      connectNative(name) {
        assert.strictEqual(name, 'site.focuslock.session');
        const host = spawn('mono', [exe, 'chrome-extension://fmonogidchjhciholnlmoghpghmlnjid/'], { env: { ...process.env, XDG_DATA_HOME: data } });
        let buffer = Buffer.alloc(0);
        host.stdout.on('data', d => {
          for (buffer = Buffer.concat([buffer, d]); buffer.length >= 4 && buffer.length >= 4 + buffer.readUInt32LE(0); replies++) {
            const size = buffer.readUInt32LE(0), reply = JSON.parse(buffer.subarray(4, 4 + size));
            buffer = buffer.subarray(4 + size); on.message(reply);
          }
        });
        hosts.push(host);
        return { onMessage: event('message'), onDisconnect: event('disconnect'), postMessage(m) { const body = Buffer.from(JSON.stringify(m)), size = Buffer.alloc(4); size.writeUInt32LE(body.length); host.stdin.write(Buffer.concat([size, body])); } };
      }
    },
    tabs: {
      onCreated: event('created'), onUpdated: event('updated'),
      query: async q => tabs.filter(t => !q.active || t.active),
      update: async (id, change) => { tabs.find(t => t.id === id).url = change.url; },
      remove: async id => { tabs = tabs.filter(t => t.id !== id); }
    }
  };
  const open = (id, url) => { const tab = { id, url }; tabs.push(tab); on.created(tab); return tab; };
  const go = (tab, url) => { tab.url = url; on.updated(tab.id, { url }, tab); return tab.url; };
  const next = async () => { const seen = replies; await until(() => replies > seen); await new Promise(r => setTimeout(r, 100)); };

  save(session('s1', { SingleTab: true, FilterSites: true, AllowSites: false, SitesBlocked: 'example.com' }));
  vm.runInNewContext(fs.readFileSync(path.join(__dirname, '../extension/background.js'), 'utf8'), { chrome, URL, console, setTimeout, setInterval: (f, ms) => timers.push(setInterval(f, ms)) });
  try {
    await until(() => tabs.length === 1);
    assert.deepStrictEqual(tabs, [{ id: 1, url: 'about:blank', active: true }]);
    open(4, 'https://docs.rs/');
    assert.deepStrictEqual(tabs.map(t => t.id), [1]);
    assert.strictEqual(go(tabs[0], 'https://docs.rs/'), 'https://docs.rs/');
    assert.strictEqual(go(tabs[0], 'http://example.com/'), 'about:blank');

    save(session('s2', { FilterSites: true, AllowSites: true, SitesAllowed: 'docs.rs' }));
    await next();
    const tab = open(5, 'https://docs.rs/x');
    assert.strictEqual(tab.url, 'https://docs.rs/x');
    assert.strictEqual(go(tab, 'https://en.example.org/'), 'about:blank');

    save(null);
    await next();
    assert.strictEqual(go(tab, 'https://www.example.com/'), 'https://www.example.com/');
    assert.strictEqual(open(6, 'https://example.com/').url, 'https://example.com/');
  } finally { timers.forEach(clearInterval); hosts.forEach(h => h.kill()); }
});
